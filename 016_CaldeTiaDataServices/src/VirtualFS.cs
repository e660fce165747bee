using System.Collections.Generic;
using System.IO;
using System.Linq;
using DiscUtils;
using CaldeTia.DataModel;
using CaldeTia.Indexing.Readers;

namespace CaldeTia.DataServices
{
    /// <summary>
    /// Reads the entries a restore asks for out of the backed-up disk images, as the browsing
    /// operations listed them (root, folder and file entries of a partition or volume).
    /// </summary>
    public static class VirtualFS
    {
        /// <summary>
        /// Resolves each entry to the files it stands for inside its disk image: a file stands for
        /// itself, a folder or a whole partition for every file below it. An image no longer at its
        /// recorded place is looked for in the source folder.
        /// </summary>
        public static List<VFileSystemEntry> DiveVirtualFSFiles(string sourcefolder, List<VFileSystemEntry> entries)
        {
            var results = new List<VFileSystemEntry>();
            foreach (var entry in entries)
            {
                var diskfile = File.Exists(entry.VDiskFile) ? entry.VDiskFile : Path.Combine(sourcefolder, Path.GetFileName(entry.VDiskFile));
                var reader = DiskReadersFactory.GetReader(diskfile);
                if (reader == null)
                    continue;

                var root = OpenRoot(reader, entry.GetPartitionIndex());
                if (root == null)
                    continue;

                if (entry.Folder == entry.ParentDiskLabel)
                {
                    AddFiles(results, root, entry, diskfile);
                }
                else if (entry.EntryType == VFSEType.Folder)
                {
                    AddFiles(results, root.FileSystem.GetDirectoryInfo(entry.Folder), entry, diskfile);
                }
                else
                {
                    var file = root.FileSystem.GetDirectoryInfo(entry.Folder ?? string.Empty).GetFiles().Where(x => x.Name == entry.Name).FirstOrDefault();
                    if (file != null)
                        results.Add(ToEntry(file, entry, diskfile));
                }
            }
            return results;
        }

        /// <summary>
        /// Copies one file found by DiveVirtualFSFiles into the folder, under its path inside the
        /// disk, and returns that path relative to the folder.
        /// </summary>
        public static string ExtractVMDKFile(string targetfolder, VFileSystemEntry file)
        {
            var reader = DiskReadersFactory.GetReader(file.VDiskFile);
            var root = OpenRoot(reader, file.GetPartitionIndex());
            var source = root.FileSystem.GetDirectoryInfo(file.Folder ?? string.Empty).GetFiles().Where(x => x.Name == file.Name).First();

            var folder = (file.Folder ?? string.Empty).Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar).Trim(Path.DirectorySeparatorChar);
            var name = Path.Combine(folder, file.Name);
            var target = Path.Combine(targetfolder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(target));

            using (var input = source.OpenRead())
            using (var output = File.Create(target))
            {
                reader.CopyStream(input, output);
            }
            reader.Close();
            return name;
        }

        private static DiscDirectoryInfo OpenRoot(IDiskReader reader, int index)
        {
            var partitions = reader.GetPartitions();
            if (index < partitions.Count)
                return BaseDiskReader.Open(partitions[index]);

            var volumes = reader.GetLogicalVolumes();
            if (index < volumes.Count)
                return BaseDiskReader.Open(volumes[index]);

            return null;
        }

        private static void AddFiles(List<VFileSystemEntry> results, DiscDirectoryInfo folder, VFileSystemEntry entry, string diskfile)
        {
            foreach (var file in folder.GetFiles("*.*", SearchOption.AllDirectories))
                results.Add(ToEntry(file, entry, diskfile));
        }

        private static VFileSystemEntry ToEntry(DiscFileInfo file, VFileSystemEntry entry, string diskfile)
        {
            return new VFileSystemEntry
            {
                EntryType = VFSEType.VMDKFile,
                VDiskFile = diskfile,
                ParentDiskLabel = entry.ParentDiskLabel,
                Machine = entry.Machine,
                Folder = file.DirectoryName,
                Name = file.Name,
                Size = file.Length
            };
        }
    }
}
