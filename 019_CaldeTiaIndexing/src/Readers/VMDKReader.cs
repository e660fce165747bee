/*
 * Opens a VMDK image read-only through DiscUtils and walks its partition table. It records the
 * disk index and a one-based partition number before handing each partition to the base class.
 * Close disposes the disk. Open failures go to the shared DiscUtils error list instead of being
 * thrown.
 */
using System;
using System.IO;
using System.Collections.ObjectModel;
using CaldeTia.IO;

namespace CaldeTia.Indexing.Readers
{
    public class VMDKReader : BaseDiskReader
    {
 
        public override IDiskReader Initialize(string diskfile)
        {
            
            try
            {
                DiscUtils.GlobalFSErrors.Instance.Errors.Clear();

                CurrentFile = diskfile;
                CurrentDisk = new DiscUtils.Vmdk.Disk(diskfile, FileAccess.Read);
                BlockSize = CurrentDisk.BlockSize;
            }
            catch (Exception ex)
            {
                DiscUtils.GlobalFSErrors.Instance.Errors.Add("Initialize. " + ex.Message);
            }
            return this;
        }

        public override IDiskReader Dive(int assignediskindex)
        {
           

            // A failed open or a missing partition table returns before the disk index is
            // recorded.
            if (
                CurrentDisk == null ||
                CurrentDisk.Partitions == null ||
                CurrentDisk.Partitions.Partitions == null)
            {
                return this;
            }

            this.CurrentDiskIndex = assignediskindex;

            for (int i = 0; i < CurrentDisk.Partitions.Partitions.Count; i++)
            {
                // For example, the first partition is stored as number 1 while DivePartition gets
                // index 0.
                this.CurrentPartitionIndex = i + 1;

                var p1 = CurrentDisk.Partitions.Partitions[i];
                DivePartition(p1, i);
            }
            

            return this;
        }


        public override void Close()
        {
            if (CurrentDisk != null)
            {
                // Nulling after disposal makes a repeated Close do nothing.
                CurrentDisk.Dispose();
                CurrentDisk = null;
            }
        }

        public override System.Collections.ObjectModel.ReadOnlyCollection<DiscUtils.Partitions.PartitionInfo> GetPartitions()
        {
            // Without a disk or partition table the base list is returned.
            if (
                CurrentDisk == null || CurrentDisk.Partitions == null ||
                CurrentDisk.Partitions.Partitions == null)
            {
                return base.GetPartitions();
            }
            return CurrentDisk.Partitions.Partitions;
        }
    }
}
