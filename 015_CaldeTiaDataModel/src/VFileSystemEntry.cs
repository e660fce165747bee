/*
 * One entry of a browsable virtual file system taken from a backed-up disk, with its path parts,
 * type, size and dates. GetPartitionIndex turns the parent disk label into a zero-based partition
 * number.
 */
using System;

namespace CaldeTia.DataModel
{
    public class VFileSystemEntry
    {
        public int PBI { get; set; }
        public string Machine { get; set; }
        public string Parent { get; set; }
        public string EncrytedName { get; set; }
        public VFSEType EntryType { get; set; }
        public string VDiskFile { get; set; }
        public string Folder { get; set; }
        public float Size { get; set; }
        public string Name { get; set; }
        public string GUID { get; set; }
        public string BaseTypeString { set; get; }
        public bool CheckedAtLoad { set; get; }
        public bool Traversed { set; get; }
        public string ParentDiskLabel { set; get; }
        public float MatchScore { set; get; }
        public DateTime CreationDate { set; get; }
        public DateTime ModifyDate { set; get; }
        public DateTime BackupDate { get; set; }
        public bool BackupAvailable { get; set; }

        /// <summary>
        /// Returns 0 when the label is missing or lacks "Partition". Otherwise only the last
        /// character is read and reduced by one: "Partition 2" gives 1, "Partition 1" also gives 0,
        /// and "Partition 12" gives 1. A last character that is not a digit throws FormatException.
        /// </summary>
        public int GetPartitionIndex()
        {
            if (string.IsNullOrEmpty(ParentDiskLabel))
                return 0;

            if (ParentDiskLabel.IndexOf("Partition") == -1)
                return 0;

            return int.Parse(ParentDiskLabel.Substring(ParentDiskLabel.Length - 1)) - 1;
        }
    }
}
