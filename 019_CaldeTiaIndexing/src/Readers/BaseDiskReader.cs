/*
 * Holds the shared walking logic for disk-image readers: a derived class opens an image and calls
 * DivePartition or DiveVolume for each partition or logical volume it finds. These methods record
 * whether the source is a partition or a volume, open the matching DiscUtils file system at its
 * root and pass that root to RecurseDirectory. RecurseDirectory walks the tree depth-first and
 * raises NewEntryFound for each directory, with a null file, and for each file. A directory whose
 * files cannot be listed is logged in GlobalFSErrors instead of throwing. GetRootEntry builds a
 * summary entry for a whole partition or volume, sized and typed from its table entry or its
 * detected file system.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

using DiscUtils;
using CaldeTia.DataModel;
using DiscUtils.Partitions;
using DiscUtils.Ntfs;
using DiscUtils.Fat;
using DiscUtils.Ext;
using System.Linq;

namespace CaldeTia.Indexing.Readers
{
    public abstract class BaseDiskReader : IDiskReader
    {
        /// <summary>
        /// Runs once before any reader is used, so the registration is in place before any
        /// DiveVolume or volume GetRootEntry call.
        /// </summary>
        static BaseDiskReader()
        {
            // The file systems FileSystemManager detects on volumes.
            DiscUtils.Setup.SetupHelper.RegisterAssembly(typeof(NtfsFileSystem).Assembly);
            DiscUtils.Setup.SetupHelper.RegisterAssembly(typeof(FatFileSystem).Assembly);
        }

        /// <summary>
        /// DiveCount rises by one for each call, a null root included, and by one for each file. A
        /// directory whose files cannot be listed is logged under its full path, and neither its
        /// files nor its subdirectories are visited. Files of a directory are reported before any
        /// subdirectory is entered.
        /// </summary>
        protected void RecurseDirectory(DiscDirectoryInfo parent)
        {
            this.DiveCount++;

            if (parent == null) { return; }

            // A null file tells handlers that this event is for the directory itself.
            this.FireNewEntryFound(parent, null);

            DiscFileInfo[] files = null;
            try
            {
                files = parent.GetFiles().ToArray();
            }
            catch (Exception ex)
            {
                GlobalFSErrors.Instance.AddError(parent.FullName, ex.Message);
                return;
            }


            foreach (DiscFileInfo fileInfo in files)
            {
                this.DiveCount++;
                if (this.NewEntryFound != null)
                {
                    this.NewEntryFound(this, parent, fileInfo);
                }

            }


            // GetDirectories is outside the try, so an error while listing subdirectories reaches
            // the caller.
            foreach (var subParent in parent.GetDirectories())
            {
                RecurseDirectory(subParent);
            }
        }

        protected void FireNewEntryFound(DiscDirectoryInfo parent, DiscFileInfo file)
        {
            if (this.NewEntryFound != null) { NewEntryFound(this, parent, file); }
        }

        public abstract void Close();

        public abstract IDiskReader Dive(int assignediskindex);

        public abstract IDiskReader Initialize(string diskfile);

        public event VirtualDiskDiverHandler NewEntryFound;

        public VirtualDisk CurrentDisk { get; set; }
        public int BlockSize { get; protected set; }

        /// <summary>
        /// Decides whether DivePartition goes on. "Windows Dynamic Volume" passes here although
        /// Open(PartitionInfo) returns null for it, so such a partition adds one to DiveCount and
        /// yields no entries.
        /// </summary>
        public static bool IsSupported(PartitionInfo partition)
        {
            switch (partition.TypeAsString)
            {
                case "Windows Basic Data":
                case "Windows Dynamic Volume":
                case "IFS (NTFS or HPFS)":
                case "FAT":
                case "FAT12": case "FAT16 (<32M)": case "FAT16 (>32M)": case "FAT16 (LBA)": case "FAT32 (non-LBA)": case "FAT32 (LBA)":
                case "Linux Native":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Uses the first file system that FileSystemManager detects; First throws
        /// InvalidOperationException when none is detected.
        /// </summary>
        public static DiscUtils.DiscDirectoryInfo Open(LogicalVolumeInfo volume)
        {
            var fileSys = FileSystemManager.DetectFileSystems(volume).First();
          return fileSys.Open(volume).Root;

            
        }

        /// <summary>
        /// Picks the file system from the partition type string rather than by detection; an
        /// unknown type gives null, which RecurseDirectory treats as an empty walk.
        /// </summary>
        public static DiscDirectoryInfo Open(PartitionInfo info)
        {
            switch (info.TypeAsString)
            {
                case "Windows Basic Data":
                case "IFS (NTFS or HPFS)":
                    return new NtfsFileSystem(info.Open()).Root;
                case "FAT":
                case "FAT12": case "FAT16 (<32M)": case "FAT16 (>32M)": case "FAT16 (LBA)": case "FAT32 (non-LBA)": case "FAT32 (LBA)":
                    return new FatFileSystem(info.Open()).Root;
                case "Linux Native":
                    return new ExtFileSystem(info.Open()).Root;
                case "Windows Dynamic Volume":
                    return null;

                default:
                    return null;
            }
        }

        /// <summary>
        /// CurrentSource is set before the support check, so it reads "PARTITION" even for a
        /// partition that is skipped. An unsupported type adds a message to GlobalFSErrors.Errors
        /// and nothing is walked.
        /// </summary>
        protected void DivePartition(PartitionInfo partition, int index)
        {
            this.CurrentSource = "PARTITION";

            if (!IsSupported(partition))
            {
                GlobalFSErrors.Instance.Errors.Add("Dive. " + partition.TypeAsString + " not supported.");
                return;
            }

            // The label counts from one: index 0 gives "Disk 1".
            GlobalFSErrors.Instance.CurrentPartition = "Disk " + (index + 1).ToString();

            RecurseDirectory(Open(partition));

        }

        /// <summary>
        /// There is no support check here, unlike DivePartition; a volume with no detectable file
        /// system makes Open throw.
        /// </summary>
        protected void DiveVolume(LogicalVolumeInfo volume, int index)
        {
            this.CurrentSource = "VOLUME";

            GlobalFSErrors.Instance.CurrentPartition = "Disk " + (index + 1).ToString();

            RecurseDirectory(Open(volume));
        }


        public void CopyStream(System.IO.Stream input, System.IO.Stream output)
        {
            // Copies in 32 KB chunks until Read returns 0; the output is neither flushed nor
            // closed here.
            byte[] buffer = new byte[32 * 1024];
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// Both methods return empty collections by default; they are virtual so a derived reader
        /// can report its own volumes and partitions.
        /// </summary>
        public virtual ReadOnlyCollection<LogicalVolumeInfo> GetLogicalVolumes()
        {
            return new ReadOnlyCollection<LogicalVolumeInfo>(new List<LogicalVolumeInfo>());
        }

        public virtual ReadOnlyCollection<PartitionInfo> GetPartitions()
        {
            return new ReadOnlyCollection<PartitionInfo>(new List<PartitionInfo>());
        }

        /// <summary>
        /// Running count of the directories and files visited by RecurseDirectory; nothing in this
        /// class resets it.
        /// </summary>
        public long DiveCount
        {
            get;
            set;
        }


        public string CurrentFile { get; set; }
        /// <summary>
        /// This index and CurrentPartitionIndex feed the entry label built in DiskFilesIndexer;
        /// nothing in this class sets them.
        /// </summary>
        public int CurrentDiskIndex { get; set; }

        public int CurrentPartitionIndex { get; set; }
        public string CurrentSource { get; set; }

        /// <summary>
        /// Requires CurrentDisk to be set. Size is the sector count times the block size: 2,048
        /// sectors of 512 bytes give 1,048,576. The same label fills ParentDiskLabel, Name and
        /// Folder, and "Windows Dynamic Volume" maps to Unknown.
        /// </summary>
        public VFileSystemEntry GetRootEntry(PartitionInfo partition, int diskcounter, int partitioncounter)
        {
            var diskEntry = new VFileSystemEntry();

            diskEntry.ParentDiskLabel = diskEntry.Name = diskEntry.Folder = "Disk " + diskcounter + " - Partition " + partitioncounter;


            diskEntry.VDiskFile = this.CurrentFile;
            diskEntry.Size = partition.SectorCount * CurrentDisk.BlockSize;
            diskEntry.GUID = partition.GuidType.ToString();
            diskEntry.BaseTypeString = partition.TypeAsString;

            switch (partition.TypeAsString)
            {
                case "IFS (NTFS or HPFS)":
                case "Windows Basic Data":
                    diskEntry.EntryType = VFSEType.NTFSDisk;
                    break;

                case "FAT":
                case "FAT12": case "FAT16 (<32M)": case "FAT16 (>32M)": case "FAT16 (LBA)": case "FAT32 (non-LBA)": case "FAT32 (LBA)":
                    diskEntry.EntryType = VFSEType.FATDisk;
                    break;

                case "Linux Native":
                    diskEntry.EntryType = VFSEType.ExtDisk;
                    break;

                default:
                    diskEntry.EntryType = VFSEType.Unknown;
                    break;

            }

            return diskEntry;
        }
        /// <summary>
        /// Detection runs again here, and First throws if nothing is found. The entry type comes
        /// from the detected file system's Name, while BaseTypeString keeps its Description.
        /// </summary>
        public VFileSystemEntry GetRootEntry(LogicalVolumeInfo volumeinfo, int diskcounter, int volumecounter)
        {
            var diskEntry = new VFileSystemEntry();
            diskEntry.ParentDiskLabel = diskEntry.Name = diskEntry.Folder = "Disk " + diskcounter + " - Volume " + volumecounter;


            diskEntry.VDiskFile = this.CurrentFile;
            diskEntry.Size  =  volumeinfo.Length;
            diskEntry.GUID = volumeinfo.Identity;

            var fs = FileSystemManager.DetectFileSystems(volumeinfo).First();

            diskEntry.BaseTypeString = fs.Description;
           

            switch (fs.Name)
            {
                case "NTFS":
                case "Windows Basic Data":
                    diskEntry.EntryType = VFSEType.NTFSDisk;
                    break;

                case "FAT":
                    diskEntry.EntryType = VFSEType.FATDisk;
                    break;

                case "ext":
                case "Linux Native":
                    diskEntry.EntryType = VFSEType.ExtDisk;
                    break;

                default:
                    diskEntry.EntryType = VFSEType.Unknown;
                    break;

            }

            return diskEntry;
        }
    }
}
