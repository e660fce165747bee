/*
 * Identifies an Exchange database file inside a virtual disk for a restore request, tagged with a
 * random ClientId.
 */
using System;

namespace CaldeTia.DataModel.Exchange
{
    public class EDBFileRequest
    {
        public EDBFileRequest()
        {
            // The generator is seeded from Environment.TickCount, and the result is a non-negative
            // int below int.MaxValue.
            ClientId = new Random(Environment.TickCount).Next(0, int.MaxValue);
        }

        public EDBFileRequest(VFileSystemEntry vfilesystementry)
            : this()
        {
            this.VirtualDiskFileName = vfilesystementry.VDiskFile;
            this.VirtualDiskPartition = vfilesystementry.GetPartitionIndex();
            // Parent and Name are joined with no separator added, so any separator must already be
            // part of Parent.
            EDBFile = vfilesystementry.Parent + vfilesystementry.Name;
        }

        public string EDBFile = string.Empty;
        public string VirtualDiskFileName = string.Empty;
        public int VirtualDiskPartition = 0;
        public string Id = string.Empty;
        public string TableCode = string.Empty;
        public string WorkFolder = string.Empty;
        public int ClientId = 0;
        public int ParentHostId = 0;
    }
}
