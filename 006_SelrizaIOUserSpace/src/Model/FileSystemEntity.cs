/*
 * A tree of file and folder entries persisted through Volante. Lookups split a backslash path and
 * match names ignoring case, descending one level per part. Parent and OpenCount are not
 * serialized, so FixParents must be called after loading before FullName is used. The tree also
 * offers helpers to total sizes and counts, remove passthrough entries, and deep-copy a subtree.
 */
using System;
using System.Collections.Generic;
using Selriza.IO.UserSpace;
using CallbackFS;
using System.Xml.Serialization;
using Volante;


namespace Selriza.IO.UserSpace.Model
{
    [Serializable]
    public class FileSystemEntry : Persistent
    {

     
        public FileSystemEntryType Type = FileSystemEntryType.Unknwon;

        public long Id = long.MinValue;

        public int Flags = int.MinValue;
        public bool PassTrough;
        public uint Attributes;
        public long RootId;
      
        public long OpenId = long.MinValue;
        public DateTime AccessTime = DateTime.MinValue;
        public DateTime CreateTime = DateTime.MinValue;
        public DateTime WriteTime = DateTime.MinValue;
        public DateTime ChangeTime = DateTime.MinValue;
        public int EnvIndex;
        public long Size;
        public bool IsFullyStored;
        public string Name = string.Empty;
        public List<FileSystemEntry> Childs = new List<FileSystemEntry>();
        [System.NonSerialized]
        public FileSystemEntry Parent;
        [System.NonSerialized]
        public long OpenCount;

        /// <summary>
        /// Returns the live Childs list of the folder at the path, not a copy; null or empty means
        /// this entry's own children. Null is returned when a part is not found.
        /// </summary>
        public List<FileSystemEntry> GetEntries(string filename)
        {
            if (string.IsNullOrEmpty(filename))
                filename = "\\";
            return GetEntries(filename.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries), 0);
        }

        public List<FileSystemEntry> GetEntries(string[] parts, int partsindex)
        {
            if (partsindex == parts.Length)
            {
                return Childs;
            }

            foreach (var child in Childs)
            {
                if (child.Name.Equals(parts[partsindex], StringComparison.InvariantCultureIgnoreCase))
                {
                    // Stops at the first child whose name matches, case-insensitively.
                    return child.GetEntries(parts, ++partsindex);
                }
            }
            return null;
        }
        
        /// <summary>
        /// Depth-first search of this entry and all its descendants by Id; null if absent.
        /// </summary>
        public FileSystemEntry GetEntry(long fileid)
        {
            if (Id == fileid)
            {
                return this;
            }

            foreach (var child in Childs)
            {
                if (child.Id == fileid)
                {
                    
                    return child;
                }
                var entry = child.GetEntry(fileid);
                if (entry != null)
                {
                    return entry;
                }
            }
            return null;
        }


        public FileSystemEntry GetEntry(string filename)
        {

            return GetEntry(filename.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries), 0);
        }

        /// <summary>
        /// For "\\a\\b" the parts are ["a","b"]; after matching both, the last entry returns
        /// itself. An empty path returns the entry it was called on.
        /// </summary>
        public FileSystemEntry GetEntry(string[] parts, int partsindex)
        {
            if (partsindex == parts.Length)
            {
                if (parts.Length == 0 || Name.Equals(parts[partsindex - 1], StringComparison.InvariantCultureIgnoreCase))
                {
                    return this;
                }
            }
            else
            {
                foreach (var child in Childs)
                {
                    if (child.Name.Equals(parts[partsindex], StringComparison.InvariantCultureIgnoreCase))
                    {
                        return child.GetEntry(parts, ++partsindex);
                    }
                }
            }
            return null;
        }

        public FileSystemEntry GetParentEntry(string parentfolder)
        {
            return GetParentEntry(parentfolder.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries), 0);
     
        }

        /// <summary>
        /// Stops one part before the end, so ["a","b"] returns the entry for "a", and a single-part
        /// path returns the entry it was called on.
        /// </summary>
        public FileSystemEntry GetParentEntry(string[] parts, int partsindex)
        {
            if (partsindex == parts.Length-1)
            {
                return this;
            }

                foreach (var child in Childs)
                {
                    if (child.Name.Equals(parts[partsindex], StringComparison.InvariantCultureIgnoreCase))
                    {
                        return child.GetParentEntry(parts, ++partsindex);
                      
                    }
                }
           
            return null;
        }

        /// <summary>
        /// Rebuilds Parent links for the whole subtree.
        /// </summary>
        public void FixParents()
        {
            foreach (var child in Childs)
            {
                child.Parent = this;
                child.FixParents();
            }
        }

        /// <summary>
        /// Joins names with backslashes up to the top entry, including the top entry's Name. An
        /// entry whose parent has no parent yields just its own Name.
        /// </summary>
        public string FullName
        {
            get
            {
                string parts = Name;
                if (Parent.Parent != null)
                {
                    FileSystemEntry current = Parent;
                    while(current != null)
                    {
                        parts = current.Name + "\\" + parts;
                        current = current.Parent;

                    }
                }
                if (!string.IsNullOrEmpty(parts))
                    return parts;

                return string.Empty;

            }
        }

        /// <summary>
        /// Sums Size over this entry and every descendant.
        /// </summary>
        public long GetFilesUsedSpace()
        {
            long size = Size;
            foreach (var child in Childs)
            {
                size += child.GetFilesUsedSpace();
            }
            return size;
        }

        /// <summary>
        /// Counts descendants only, not this entry itself.
        /// </summary>
        internal long GetFilesCount()
        {
            long size = 0;
            foreach (var child in Childs)
            {
                size++;
                size += child.GetFilesCount();
            }
            return size;
        }

        /// <summary>
        /// True only when no attribute bit other than 0x1 is set: 0 or 1 gives true, while 0x20
        /// gives 0x21, which is not 1.
        /// </summary>
        public bool CanBeDeleted
        {
            get { return ((Attributes | 0x00000001) == 0x00000001) ;
            }
        }

        internal void SetAttributes(uint FileAttributes)
        {
            Attributes = FileAttributes;
            var attribs = (EFileAttributes)Attributes;

            // The directory attribute bit makes the entry a Folder; anything else is treated as a
            // File.
            if ((attribs & EFileAttributes.FILE_ATTRIBUTE_DIRECTORY) == EFileAttributes.FILE_ATTRIBUTE_DIRECTORY)
            {
                Type = FileSystemEntryType.Folder;
                return;
            }
            Type = FileSystemEntryType.File;

        }

        /// <summary>
        /// Removes passthrough children with their whole subtrees; the index is stepped back so the
        /// next child is not skipped.
        /// </summary>
        internal void FlushPasstrough()
        {
            for (int i = 0; i < Childs.Count; i++)
            {
                if(Childs[i].PassTrough)
                {
                    Childs.RemoveAt(i);
                    i--;
                    continue;
                }
                Childs[i].FlushPasstrough();
            }
        }

        /// <summary>
        /// MemberwiseClone copies the fields, then Childs is replaced with deep clones. Parent is
        /// copied unchanged, so the copies still point at parents in the source tree until
        /// FixParents is run.
        /// </summary>
        internal FileSystemEntry Clone()
        {
            var tmpEntry = (FileSystemEntry) MemberwiseClone();
            tmpEntry.Childs = new List<FileSystemEntry>();
            tmpEntry.Modify();
            foreach (var child in Childs)
            {
                tmpEntry.Childs.Add(child.Clone());
            }
            
            return tmpEntry;
        }
    }

    /// <summary>
    /// Simple name/value pair, both defaulting to empty strings.
    /// </summary>
    public class Property
    {
        public string Name = string.Empty;
        public string Value = string.Empty;

    }
}
