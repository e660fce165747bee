/*
 * Storable record of one drive: its letter, name, file system type, total size and used space,
 * with Ready set true when constructed.
 */
using System;
using CaldeTia.DataStore.Model;

namespace CaldeTia.DataModel
{
    public class Drive : StorableObject
    {
        public Drive()
        {
            Ready = true;
        }

        public string Letter { get; set; }
        public string Name { get; set; }
        public FileSystemType FileSystem { get; set; }
        public Int64 Size { get; set; }
        public Int64 UsedSpace { get; set; }
        public Boolean Ready { get; set; }

        public override string ToString()
        {
            return Letter;
        }
    }
}
