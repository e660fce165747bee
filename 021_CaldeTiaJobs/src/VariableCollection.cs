/*
 * A list of key/value Variables with case-insensitive lookup by key. Values are stored as strings
 * and can be read back as raw text, as a parsed long, or deserialized from XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selriza.Windows.Serialization;
using CaldeTia.DataModel;

namespace CaldeTia.Jobs
{
	public class VariableCollection : List<Variable>
	{
		public T GetResult<T>(string key) {
            // A missing key and an empty value both give default(T), because the indexer returns
            // an empty string for a missing key.
            string obj = this[key];

            if (string.IsNullOrEmpty(obj))
            {
                return default(T);
            }

            T res = Xml.FromString<T>(obj);

			return res;
		}

		public long GetResultLong(string key) {
            Variable var = this.Where(i => i.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            if(var == null) {
                return 0;
            }

            // A missing key gives 0; a value that is present must parse as a long.
            return long.Parse(var.Value);
		}
        public string this[string key]
        {
            get
            {
                Variable var = this.Where(i => i.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

                if (var == null)
                {
                    return string.Empty;
                }

                return var.Value;
            }
            set
            {
                // Removes every entry with this key in any casing, then appends one, so the key is
                // left exactly once, at the end of the list.
                this.RemoveAll(i => i.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
                Add(key, value);
            }
        }

        /// <summary>
        /// Returns the collection so calls can be chained. It keeps existing entries with the same
        /// key, and lookups then return the first of them.
        /// </summary>
        public VariableCollection Add(string key, string value)
        {
            this.Add(new Variable() {Key=key, Value=value});
           
            return this;
        }
        public VariableCollection Add(string key, long value)
        {
            this.Add(new Variable() {Key=key, Value=value.ToString() });

            return this;
        }
	}
}
