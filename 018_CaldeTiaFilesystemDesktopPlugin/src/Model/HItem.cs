/*
 * A node of a folder tree, XML-serializable, whose children list is never null after construction;
 * TypeID 1 marks a file.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
namespace CaldeTia.Filesystem.Desktop.Plugin.Model
{
    public class HItem
    {
        public HItem()
        {
            Childs = new List<HItem>();
        }

        [XmlAttribute()]
        public string Name { get; set; }
        public List<HItem> Childs { get; set; }
        [XmlAttribute()]
        public Int32 TypeID { get; set; }

    }
}
