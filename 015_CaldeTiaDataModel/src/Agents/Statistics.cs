using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CaldeTia.DataModel.Agents
{
    /// <summary>
    /// Keyed bag of named statistics for a plugin run. Names are case-sensitive and must be unique
    /// within one instance.
    /// </summary>
    public class Statistics
    {
        /// <summary>
        /// Represents the data 
        /// </summary>
        [XmlIgnore]
        public Dictionary<string, StatData> Data = new Dictionary<string, StatData>();
        /// <summary>
        /// Adds a long value based statistic
        /// </summary>
        /// <param name="name">Statistic name</param>
        /// <param name="value">Value of the statistic in bytes</param>
        public void Add(string name, long value, bool isoperationdata)
        {
            // Dictionary.Add throws ArgumentException when the name is already present, so adding
            // the same statistic twice fails instead of overwriting it.
            this.Data.Add(name, new StatData() { LongValue = value, IsOperationData = isoperationdata });
        }

        /// <summary>
        /// Adds a integer value based statistic
        /// </summary>
        /// <param name="name">Statistic name</param>
        /// <param name="value">Value of the statistic in bytes</param>
        public void Add(string name, int value, bool isoperationdata)
        {
            // Only IntValue is set here, so ToValue formats it as an integer, for example 1234567
            // becomes "1,234,567" under a culture that groups with commas.
            this.Data.Add(name, new StatData() { IntValue = value, IsOperationData = isoperationdata });
        }
        /// <summary>
        /// Gets a statistic by index
        /// </summary>
        /// <param name="index">the name of the statistic</param>
        public StatData this[string index]
        {
            // The indexer throws KeyNotFoundException for an unknown name; call Has first when the
            // statistic may be absent.
            get { return this.Data[index]; }
        }
        /// <summary>
        /// Clears all data
        /// </summary>
        public void Clear()
        {
            this.Data.Clear();
        }
        /// <summary>
        /// Determines if the current statistics contains a given element, by name
        /// </summary>
        /// <param name="name">Name of the stat</param>
        /// <returns>True if the stat exists, false otherwise</returns>
        public bool Has(string name)
        {
            return this.Data.ContainsKey(name);
        }
    }
    /// <summary>
    /// Holds one statistic value. Exactly one of the nullable value fields is normally set, and
    /// ToValue picks the first non-null one in the order double, int, long.
    /// </summary>
    public class StatData
    {
        /// <summary>
        /// Key for the backup source size statistic
        /// </summary>
        public const string JOB_SIZE_STAT = "SIZE";
        /// <summary>
        /// Is this statistic related to the operation itself?
        /// </summary>
        public bool IsOperationData { get; set; }
        /// <summary>
        /// Double value
        /// </summary>
        public double? doubleValue { get; set; }
        /// <summary>
        /// Int value
        /// </summary>
        public int? IntValue { get; set; }
        /// <summary>
        /// Long value (usually in bytes)
        /// </summary>
        public long? LongValue { get; set; }
        /// <summary>
        /// Returns the value as a string (given to its original type structure)
        /// </summary>
        /// <returns>The value as a string</returns>
        public string ToValue()
        {
            // The check order matters: if more than one value is set, the double wins. With
            // nothing set the result is an empty string. The format follows the current culture,
            // so 1234.5 gives "1,234.50" with comma grouping.
            if (doubleValue != null)
                return doubleValue.Value.ToString("#,##0.00");
            else if (IntValue != null)
                return IntValue.Value.ToString("#,##0");
            else if (LongValue != null)
                return LongValue.Value.ToString("#,##0");
            else
                return string.Empty;
        }
    }
}
