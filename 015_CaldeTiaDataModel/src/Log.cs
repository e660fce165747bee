/*
 * Log records stored as XML attributes with the IStorableObject fields. Subclasses add a machine
 * name or a parent backup id, and the entries can be cloned, tested for newness, flattened to a
 * line or ranked by severity.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using CaldeTia.DataStore.Model;

namespace CaldeTia.DataModel
{
    public class LogEntry : IStorableObject, ICloneable
    {
        #region IStorableObject Membri di

        [XmlAttribute]
        public string Source { get; set; }

        [XmlAttribute]
        public string Text { get; set; }

        [XmlAttribute]
        public string SeverityString { get; set; }

        [XmlAttribute]
        public DateTime CreationDate { get; set; }

        [XmlAttribute]
        public DateTime LastUpdateDate { get; set; }

        [XmlAttribute]
        public int ParentID { get; set; }

        [XmlAttribute]
        public int UniqueID { get; set; }
        
        [XmlAttribute]
        public string UniqueKey { get; set; }

        #endregion

        #region ICloneable Members

        /// <summary>
        /// MemberwiseClone copies the runtime type, so cloning a MachineLogEntry or
        /// BackupinLogEntry keeps the subclass field as well.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }

        #endregion


        /// <summary>
        /// An entry counts as new while UniqueID is still 0.
        /// </summary>
        public bool IsNew()
        {
            return this.UniqueID == 0;
        }

        /// <summary>
        /// The fields are joined with no separators. The '/' in the date format is replaced by the
        /// current culture's date separator.
        /// </summary>
        public string ToLine()
        {
            return this.Source + this.CreationDate.ToString("dd/MM/yyyy HH:mm:ss") + this.SeverityString + this.Text;
        }

        /// <summary>
        /// "Error" maps to 2 and "Warning" to 4. Any other text, including a different letter case,
        /// maps to 6. XmlIgnore keeps this computed value out of the serialized XML.
        /// </summary>
        [XmlIgnore]
        public int Level
        {
            get
            {
                if (SeverityString == "Error")
                    return 2;
                if (SeverityString == "Warning")
                    return 4;
                return 6;
            }
        }
    }

    public class MachineLogEntry : LogEntry
    {
        [XmlAttribute]
        public string Machine { get; set; }
    }

    public class BackupinLogEntry : LogEntry
    {
        [XmlAttribute]
        public int ParentBackupId { get; set; }
    }
}
