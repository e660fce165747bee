/*
 * Writes XML as text into the public Result builder through chained calls, keeping a stack of open
 * element names that sets both the indentation and the closing tags. StartNewDoc clears the buffer
 * and writes the declaration. Start or StartPartial opens an element, AddNode and AddFlat write
 * children, AddValue writes attributes, and Close pops one element. EndDoc closes whatever is
 * still open and can save the text to a file. After StartPartial, attributes must be added before
 * the next Start, which ends the open tag with ">". Names and values are appended unescaped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Selriza.Windows.Serialization
{
    public class Xflow
    {
        public StringBuilder Result = new StringBuilder();
        private List<string> _tagsStack = new List<string>();
        /// <summary>
        /// True while a tag opened by StartPartial still lacks its closing "&gt;". Start is the
        /// only method that finishes such a tag and resets this flag.
        /// </summary>
        private bool _partialStart;
        public Xflow StartNewDoc()
        {
            Result.Clear();
            Result.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n");
            return this;
        }

        public Xflow EndDoc(string filename)
        {
            // Closing from the top of the stack down writes the end tags innermost first.
            while (_tagsStack.Count > 0)
            {
                Close();
            }
            // A null or empty filename leaves the text only in Result.
            if (!string.IsNullOrEmpty(filename))
            {
                File.WriteAllText(filename, Result.ToString());
            }
            return this;
        }

        public Xflow EndDoc()
        {
            return EndDoc(string.Empty);
        }
        public Xflow StartPartial(string nodename)
        {
            _tagsStack.Add(nodename);
            Result.Append(GetIndent() + "<" + nodename);
            _partialStart = true;
            return this;
        }

        public Xflow Start(string nodename)
        {
            if(_partialStart)
            {
                Result.Append(">\r\n");
            }
            _tagsStack.Add(nodename);
            Result.Append(GetIndent() + "<" + nodename + ">\r\n");
            _partialStart = false;
            return this;
        }

        public Xflow AddNode(String value)
        {
            Result.Append(GetIndent() + "\t<" + value + "/>\r\n");
            return this;
        }

        public Xflow AddFlat(String flattext)
        {
            Result.Append(GetIndent() + "\t" + flattext + "\r\n");
            return this;
        }

        public Xflow AddNode(String name, String value)
        {
            // A null or empty value writes no element at all.
            if(string.IsNullOrEmpty(value)) return this;
            Result.Append(GetIndent() + "\t<" + name + ">" + value + "</" + name + ">\r\n");
            return this;
        }

        public Xflow AddNode(String name, DateTime value)
        {
            // DateTime.MinValue counts as no value, so nothing is written.
            if (value == DateTime.MinValue) return this;
            Result.Append(GetIndent() + "\t<" + name + ">" + ToIso(value) + "</" + name + ">\r\n");
            return this;
        }

        public Xflow AddValue(String name, String value)
        {
            Result.Append(" " + name + "=\"" + value + "\"\r\n");
            return this;
        }
        public Xflow AddValue(String name, DateTime value)
        {
            Result.Append(" " + name + "=\"" + ToIso(value) + "\" \r\n");
            return this;
        }

        private String ToIso(DateTime value)
        {
            // Keeps only the year, month, day and hour. Minutes and seconds are always written as
            // 00.
            return value.Year + "-" + value.Month.ToString("00") + "-" + value.Day.ToString("00") + "T" + value.Hour.ToString("00") + ":00:00";
        }

        public Xflow Close()
        {
            // At least one element must be open. On an empty stack the index is -1, and the List
            // indexer throws.
            string name = _tagsStack[_tagsStack.Count - 1];
            // The indent is computed before the pop, so the end tag lines up with its start tag.
            Result.Append(GetIndent() + "</" + name + ">\r\n");
            _tagsStack.RemoveAt(_tagsStack.Count - 1);
            return this;
        }

        private string GetIndent()
        {
            string result = string.Empty;
            // Writes one tab fewer than the stack depth, so the root gets none. Children also get
            // their own extra tab: with two elements open, an AddNode line starts with two tabs.
            for(int n = 0; n < _tagsStack.Count -1 ; n++)
            {
                result += "\t";
            }
            return result;
        } 
    }
}
