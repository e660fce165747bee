/*
 * Reads a raw disk image through DiscUtils for indexing. Initialize opens it read-only. Dive walks
 * each partition and then each logical volume a volume manager finds, handing them to the base
 * class. Close disposes the disk. Open failures go to the shared DiscUtils error list rather than
 * being thrown.
 */
using System;
using System.IO;
using DiscUtils.Partitions;
using System.Collections.ObjectModel;
using DiscUtils;
using CaldeTia.IO;

namespace CaldeTia.Indexing.Readers
{
    public class RAWReader : BaseDiskReader
    {
        /// <summary>
        /// Clears the shared error list first, dropping errors left from an earlier image. If
        /// opening fails, the message is added there, CurrentDisk is not assigned, and this is
        /// still returned.
        /// </summary>
        public override IDiskReader Initialize(string diskfile)
        {
            try
            {
                DiscUtils.GlobalFSErrors.Instance.Errors.Clear();

                CurrentFile = diskfile;
                CurrentDisk = new DiscUtils.Raw.Disk(diskfile, FileAccess.Read);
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
            if (CurrentDisk == null)
            {
                return this;
            }

            this.CurrentDiskIndex = assignediskindex;

            for (int i = 0; i < GetPartitions().Count; i++)
            {
                // The stored partition number is one-based while DivePartition gets the zero-based
                // index. The logical volume loop restarts the numbering at 1.
                this.CurrentPartitionIndex = i + 1;

                var p1 = CurrentDisk.Partitions.Partitions[i];
                DivePartition(p1, i);
            }
           

            var volumes = GetLogicalVolumes();

            for (int i = 0; i < volumes.Count; i++)
            {
                this.CurrentPartitionIndex = i + 1;
                var logical = volumes[i];
                DiveVolume(logical, i);
            }

            return this;
        }


        public override void Close()
        {
            if (CurrentDisk != null)
            {
                CurrentDisk.Dispose();
                CurrentDisk = null;
            }
        }

        public override System.Collections.ObjectModel.ReadOnlyCollection<DiscUtils.Partitions.PartitionInfo> GetPartitions()
        {
            if (CurrentDisk == null || CurrentDisk.Partitions == null ||
                CurrentDisk.Partitions.Partitions == null)
            {
                return base.GetPartitions();
            }
            return CurrentDisk.Partitions.Partitions;
        }

        public override System.Collections.ObjectModel.ReadOnlyCollection<DiscUtils.LogicalVolumeInfo> GetLogicalVolumes()
        {

            // A new volume manager is built on each call. A null result falls back to the base
            // list.
            var v = new VolumeManager();
            v.AddDisk(CurrentDisk);
            var volumes = v.GetLogicalVolumes();

            if (volumes == null)
            {
                return base.GetLogicalVolumes();
            }
            return new ReadOnlyCollection<LogicalVolumeInfo>(volumes);
        }

    }
}
