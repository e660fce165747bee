using System.Collections.ObjectModel;
using System.IO;
using DiscUtils;
using DiscUtils.Partitions;
using CaldeTia.DataModel;

namespace CaldeTia.Indexing.Readers
{
    /// <summary>
    /// Raised for each directory entered (file null) and each file found while a reader dives a disk.
    /// </summary>
    public delegate void VirtualDiskDiverHandler(IDiskReader sender, DiscDirectoryInfo parent, DiscFileInfo file);

    /// <summary>
    /// Opens one disk image and walks its partitions and logical volumes.
    /// </summary>
    public interface IDiskReader
    {
        event VirtualDiskDiverHandler NewEntryFound;

        IDiskReader Initialize(string diskfile);
        IDiskReader Dive(int assignediskindex);
        void Close();

        ReadOnlyCollection<PartitionInfo> GetPartitions();
        ReadOnlyCollection<LogicalVolumeInfo> GetLogicalVolumes();
        VFileSystemEntry GetRootEntry(PartitionInfo partition, int diskcounter, int partitioncounter);
        VFileSystemEntry GetRootEntry(LogicalVolumeInfo volumeinfo, int diskcounter, int volumecounter);
        void CopyStream(Stream input, Stream output);

        string CurrentFile { get; set; }
        VirtualDisk CurrentDisk { get; set; }
        string CurrentSource { get; set; }
        int CurrentDiskIndex { get; set; }
        int CurrentPartitionIndex { get; set; }
    }
}
