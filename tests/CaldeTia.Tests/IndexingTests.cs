/*
 * Builds small disk images with DiscUtils in a per-instance temp folder and checks the disk
 * readers and the indexer against them. MakeVhd creates a dynamic VHD with one NTFS partition, and
 * MakeRaw creates a raw image with one FAT partition. Both pass their file list to Fill, which
 * writes each file with its own relative path as ASCII content, so a read-back can be compared
 * with the path string. The first test opens each image through DiskReadersFactory and reads the
 * docs file back. The second indexes the whole folder and queries the result through
 * LuceneDiskIndexService.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CaldeTia.DataModel;
using CaldeTia.Indexing;
using CaldeTia.Indexing.Readers;
using DiscUtils;
using DiscUtils.Fat;
using DiscUtils.Ntfs;
using DiscUtils.Partitions;
using DiscUtils.Streams;
using Xunit;

namespace CaldeTia.Tests
{
    public class IndexingTests : IDisposable
    {
        /// <summary>
        /// A GUID in the name gives each test instance its own folder, so images and indexes from
        /// separate runs never meet.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "caldetia-idx-" + Guid.NewGuid().ToString("N"));

        public IndexingTests() { Directory.CreateDirectory(_folder); }

        /// <summary>
        /// The recursive delete removes the images and the index along with the folder.
        /// </summary>
        public void Dispose() { Directory.Delete(_folder, true); }

        // A dynamic VHD with one MBR partition formatted NTFS; each file holds its own path.
        private string MakeVhd(string name, params string[] files)
        {
            var path = Path.Combine(_folder, name);
            // With Ownership.None the disk leaves the stream open; the outer using closes the file
            // only after the file system and the disk are disposed.
            using (var stream = File.Create(path))
            using (var disk = DiscUtils.Vhd.Disk.InitializeDynamic(stream, Ownership.None, 32 * 1024 * 1024))
            {
                // Writes an MBR holding a single partition of the NTFS type that spans the disk;
                // the volume manager then finds it as the first logical volume.
                BiosPartitionTable.Initialize(disk, WellKnownPartitionType.WindowsNtfs);
                // "T" is the volume label.
                using (var fs = NtfsFileSystem.Format(new VolumeManager(disk).GetLogicalVolumes()[0], "T", new NtfsFormatOptions()))
                    Fill(fs, files);
            }
            return path;
        }

        // A raw image with one MBR partition formatted FAT.
        private string MakeRaw(string name, params string[] files)
        {
            var path = Path.Combine(_folder, name);
            using (var stream = File.Create(path))
            using (var disk = DiscUtils.Raw.Disk.Initialize(stream, Ownership.None, 16 * 1024 * 1024))
            {
                BiosPartitionTable.Initialize(disk, WellKnownPartitionType.WindowsFat);
                // Partition index 0 is the only partition the table above created.
                using (var fs = FatFileSystem.FormatPartition(disk, 0, "T"))
                    Fill(fs, files);
            }
            return path;
        }

        private static void Fill(DiscFileSystem fs, string[] files)
        {
            foreach (var file in files)
            {
                // Creates the parent folders first, so nested paths such as docs/mail/mailbox.edb
                // can be written.
                fs.CreateDirectory(Path.GetDirectoryName(file));
                using (var s = fs.OpenFile(file, FileMode.Create))
                {
                    // The content is the relative path itself, so a read-back can be checked
                    // against the name that was passed in.
                    var bytes = Encoding.ASCII.GetBytes(file);
                    s.Write(bytes, 0, bytes.Length);
                }
            }
        }

        private static string ReadDocsFile(IDiskReader reader, DiscDirectoryInfo root)
        {
            // Single throws unless the root holds exactly one docs folder and that folder holds
            // exactly one file.
            var file = root.GetDirectories().Single(x => x.Name == "docs").GetFiles().Single();
            var output = new MemoryStream();
            using (var input = file.Open(FileMode.Open))
                reader.CopyStream(input, output);
            return Encoding.ASCII.GetString(output.ToArray());
        }

        [Fact]
        public void ReadersBrowseVhdPartitionsAndRawVolumes()
        {
            var report = Path.Combine("docs", "report.txt");
            var vhd = MakeVhd("a.vhd", report);
            var raw = MakeRaw("b.raw", report);
            // A file that is not a disk image yields no reader at all.
            Assert.Null(DiskReadersFactory.GetReader(Path.Combine(_folder, "notes.txt")));

            var reader = DiskReadersFactory.GetReader(vhd);
            var partition = reader.GetPartitions().Single();
            // The two numbers become the disk and partition numbers in the entry name, which is
            // checked on the next line.
            var root = reader.GetRootEntry(partition, 1, 1);
            Assert.Equal("Disk 1 - Partition 1", root.Name);
            Assert.Equal(VFSEType.NTFSDisk, root.EntryType);
            Assert.Equal(report, ReadDocsFile(reader, BaseDiskReader.Open(partition)));
            reader.Close();
            // Once the reader is closed, this process holds no descriptor on the VHD.
            Assert.Equal(0, ServerTests.OpenHandles(vhd));

            reader = DiskReadersFactory.GetReader(raw);
            Assert.Equal(VFSEType.FATDisk, reader.GetRootEntry(reader.GetPartitions().Single(), 2, 1).EntryType);
            var volume = reader.GetLogicalVolumes().Single();
            // A volume, as opposed to a partition, is named "Volume n", here with disk number 2.
            Assert.Equal("Disk 2 - Volume 1", reader.GetRootEntry(volume, 2, 1).Name);
            // Both sides are upper-cased, so the comparison ignores letter case.
            Assert.Equal(report.ToUpperInvariant(), ReadDocsFile(reader, BaseDiskReader.Open(volume)).ToUpperInvariant());
            reader.Close();
        }

        [Fact]
        public void IndexerIndexesDiskFolderAndServiceSearchesIt()
        {
            MakeVhd("a.vhd", Path.Combine("docs", "report.txt"), Path.Combine("docs", "mail", "mailbox.edb"),
                Path.Combine("docs", "cache.tmp"), Path.Combine("docs", "public.edb"));
            MakeRaw("b.raw", Path.Combine("data", "notes.txt"));
            MakeRaw("c.raw", Path.Combine("data", "todo.txt"));
            File.WriteAllText(Path.Combine(_folder, "readme.txt"), "not a disk");
            var index = Path.Combine(_folder, "index");

            // The indexer is given machine "m1", the image folder, the index folder and the single
            // pattern *.tmp, and is committed once indexing ends. The folder also holds a plain
            // text file that is not a disk.
            var indexer = new DiskFilesIndexer().Initialize("m1", _folder, index, new List<string> { "*.tmp" }).Index().Commit();
            Assert.Equal(7, indexer.FinalCount);
            Assert.Equal(1, indexer.SkippedCount);
            // Only mailbox.edb is reported, even though public.edb is also on the VHD.
            Assert.Equal(new[] { "mailbox.edb" }, indexer.EDBFiles.Select(x => x.Name));

            var service = new LuceneDiskIndexService();
            var fields = new[] { "ShortName", "Parent" };
            // This is an exact match on the ShortName field; every hit carries the machine name
            // given to the indexer.
            var report = service.Search(index, "ShortName", "report.txt").Single();
            Assert.Equal("m1", report.Machine);
            // A raw disk's file is reached through its partition and its volume; each disk has its own number.
            var notes = service.Search(index, string.Empty, LuceneDiskIndexService.GetSearchQuery("notes", fields));
            Assert.Equal(2, notes.Count());
            var todo = service.Search(index, "ShortName", "todo.txt").First();
            // Labels begin "Disk n - ", so the first seven characters (for example "Disk 2 "
            // against "Disk 3 ") compare only the disk number.
            Assert.NotEqual(notes.First().ParentDiskLabel.Substring(0, 7), todo.ParentDiskLabel.Substring(0, 7));
            Assert.Equal(new[] { "mailbox.edb" }, service.Search(index, string.Empty, LuceneDiskIndexService.GetSearchQuery("parent:*mail*", fields)).Select(x => x.Name));
            // Passing the further arguments true and 512 makes the *.edb query return both .edb
            // files.
            Assert.Equal(2, service.Search(index, string.Empty, LuceneDiskIndexService.GetSearchQuery("*.edb", fields), true, 512).Count());
            // An unknown name gives an empty result rather than an error.
            Assert.Empty(service.Search(index, "ShortName", "missing.doc"));
        }
    }
}
