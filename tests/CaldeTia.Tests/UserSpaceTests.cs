/*
 * Tests the deduplicating file system mounted through FileSystemEngine: write and read back,
 * harvesting of journals into shared chunks, rewriting a harvested block, the HTTP copy API, and
 * deletion into the trash. Mount unmounts, round-trips the settings through XmlSerializer and
 * mounts again, so every mount works from freshly deserialized settings. The idle flag backdates
 * the private LastAccess field so the harvester begins at once. Tests then poll the journal folder
 * until it is empty before checking harvested data. Dispose unmounts and removes the temp folder
 * after each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;
using Selriza.IO.UserSpace;
using Selriza.IO.UserSpace.HTTP;
using Selriza.IO.UserSpace.Implement.Deduplication;
using Selriza.IO.UserSpace.Model;
using Xunit;

namespace CaldeTia.Tests
{
    /// <summary>
    /// The deduplicating file system on a store in a temp folder, mounted through FileSystemEngine
    /// as the server mounts it. Remounts reload the settings from XML, as a saved configuration.
    /// The HTTP API takes source paths with backslashes, so that test needs MONO_IOMAP=all.
    /// </summary>
    public class UserSpaceTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own store folder.
        /// </summary>
        readonly string _folder = Path.Combine(Path.GetTempPath(), "userspace_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Replaced by a deserialized copy on every Mount, and that copy is what the engine
        /// receives.
        /// </summary>
        EngineSettings _settings;

        public UserSpaceTests()
        {
            _settings = new EngineSettings
            {
                Settings = new List<UserSpaceEngineSettings>
                {
                    new UserSpaceEngineSettings
                    {
                        // The store lives under the temp folder and the disk appears as drive X.
                        ProviderKey = "DeduplicatedFileSystem", StorageFolder = Path.Combine(_folder, "store"), DiskLetter = "X",
                        ExpectedDiskSize = Constants.MBSize64, MaxJournalingFileSize = Constants.MBSize
                    }
                }
            };
        }

        public void Dispose()
        {
            FileSystemEngine.Instance.Unmount();
            // Cleanup errors are swallowed so that a leftover file does not turn a passed test
            // into a failure.
            try { Directory.Delete(_folder, true); } catch { }
        }

        /// <summary>
        /// Unmounts, reloads the saved settings and mounts again; idle says the disk has not been
        /// used for an hour, so the harvester starts on the journals at once.
        /// </summary>
        DeduplicatedFileSystem Mount(bool idle = false, string api = null)
        {
            FileSystemEngine.Instance.Unmount();
            var xml = new XmlSerializer(typeof(EngineSettings));
            var text = new StringWriter();
            xml.Serialize(text, _settings);
            // The copy replaces the field, so the APIMountPoint and LastAccess values set below
            // apply to what is mounted and are carried into the next Mount.
            _settings = (EngineSettings)xml.Deserialize(new StringReader(text.ToString()));
            _settings.APIMountPoint = api;
            if (idle)
                typeof(UserSpaceEngineSettings).GetField("LastAccess", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(_settings.Settings[0], DateTime.Now.AddHours(-1));
            FileSystemEngine.Instance.Mount(_settings, string.Empty);
            // The cast expects the engine to have mounted the DeduplicatedFileSystem provider at
            // the X root.
            return (DeduplicatedFileSystem)FileSystemEngine.Instance.GetFileSystem(@"X:\");
        }

        static byte[] Content(int length)
        {
            var data = new byte[length];
            // The fixed seed of 7 makes each call return the same bytes for the same length.
            new Random(7).NextBytes(data);
            return data;
        }

        /// <summary>
        /// Sizes the buffer from the entry's Size and reads it in one call. A missing name gives a
        /// null entry, so the caller must pass an existing file.
        /// </summary>
        internal static byte[] ReadAll(DeduplicatedFileSystem fs, string name)
        {
            var entry = fs.GetEntry(name);
            var data = new byte[entry.Size];
            fs.Read(entry, data, 0, data.Length);
            return data;
        }

        string Journals
        {
            get { return Path.Combine(_settings.Settings[0].StorageFolder, "journal"); }
        }

        [Fact]
        public void WrittenFilesReadBackBeforeAndAfterHarvestShareChunksAndSurviveRemount()
        {
            var fs = Mount();
            // 3 * 16384 + 1000 = 50152 bytes: three full 16384-byte blocks and a partial fourth,
            // the block size the reference checks below step by.
            var data = Content(3 * 16384 + 1000);
            fs.CreateEntry("dir", (uint)FileAttributes.Directory);
            foreach (var name in new[] { "a.bin", @"dir\b.bin" })
            {
                var entry = fs.CreateEntry(name, (uint)FileAttributes.Archive);
                fs.SetFileSize(name, data.Length);
                // written in two pieces that split a block, so the second merges with the first
                fs.Write(entry, data.Take(20000).ToArray(), 0, 20000);
                // The second piece starts at offset 20000, inside the second block (16384 to
                // 32767), so that block is made from both writes.
                fs.Write(entry, data.Skip(20000).ToArray(), 20000, data.Length - 20000);
                fs.Close(entry);
            }
            Assert.Equal(data, ReadAll(fs, "a.bin"));
            Assert.Equal(data, ReadAll(fs, @"dir\b.bin"));

            // The idle remount starts harvesting, and the loop waits up to 120 × 500 ms, about a
            // minute, for every .journal file to go.
            fs = Mount(idle: true);
            for (int i = 0; i < 120 && Directory.GetFiles(Journals, "*.journal").Length > 0; i++)
                Thread.Sleep(500);
            Assert.Empty(Directory.GetFiles(Journals, "*.journal"));
            Assert.Equal(data, ReadAll(fs, "a.bin"));
            Assert.Equal(data, ReadAll(fs, @"dir\b.bin"));
            long a = fs.GetEntry("a.bin").Id, b = fs.GetEntry(@"dir\b.bin").Id;
            // Offsets 0, 16384, 32768 and 49152 cover every block, including the partial last one.
            // Equal CRC, node id and position mean each block of b.bin refers to the same stored
            // chunk as a.bin.
            for (long offset = 0; offset < data.Length; offset += 16384)
            {
                FileReference ra = fs.FilesystemData.GetFileReference(a, offset), rb = fs.FilesystemData.GetFileReference(b, offset);
                Assert.Equal(ra.CRC, rb.CRC);
                Assert.Equal(ra.NodeId, rb.NodeId);
                Assert.Equal(ra.NodePos, rb.NodePos);
            }

            // a harvested block of a.bin is rewritten with other bytes and harvested again
            var changed = data.ToArray();
            // Inverting every byte of the second block guarantees new content, and changed holds
            // the whole file as expected after the write.
            var other = data.Skip(16384).Take(16384).Select(x => (byte)~x).ToArray();
            Buffer.BlockCopy(other, 0, changed, 16384, 16384);
            var rewritten = fs.GetEntry("a.bin");
            // Overwrites exactly one whole block at offset 16384 in a file whose blocks are
            // already harvested and shared with b.bin.
            fs.Write(rewritten, other, 16384, 16384);
            fs.Close(rewritten);
            fs = Mount(idle: true);
            for (int i = 0; i < 120 && Directory.GetFiles(Journals, "*.journal").Length > 0; i++)
                Thread.Sleep(500);
            Assert.Empty(Directory.GetFiles(Journals, "*.journal"));
            Assert.Equal(changed, ReadAll(fs, "a.bin"));

            // A plain remount shows the rewrite persisted. b.bin still reading its original bytes
            // shows the shared chunk was not overwritten in place.
            fs = Mount();
            Assert.Equal(changed, ReadAll(fs, "a.bin"));
            Assert.Equal(data, ReadAll(fs, @"dir\b.bin"));
        }

        [Fact]
        public void HttpApiSetsModeAndCopiesOutsideFilesIntoTheStore()
        {
            // Port 0 yields a free port, which is released again before the API server is mounted
            // on that URL.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
            listener.Stop();
            var fs = Mount(api: url);
            var client = new UserSpaceAPIClient() { URL = url };
            // 5 * 16384 + 123 = 82043 bytes: five full blocks and a partial sixth.
            var data = Content(5 * 16384 + 123);
            Directory.CreateDirectory(Path.Combine(_folder, "outside"));
            string source = Path.Combine(_folder, "outside", "source.bin");
            File.WriteAllBytes(source, data);

            Assert.Contains("OK", client.SetProcessingMode(ProcessingModeTypes.Active));

            client.InlineDeduplicate(source, @"X:\inline.bin");
            // Each of the three copy kinds is expected to report progress "-1" once its call has
            // returned.
            Assert.Contains("-1", client.GetProcessProgress(@"X:\inline.bin"));
            Assert.Equal(data, ReadAll(fs, "inline.bin"));
            // Only the inline copy is also checked for a file reference at offset 0 straight after
            // copying, without any harvest.
            Assert.NotNull(fs.FilesystemData.GetFileReference(fs.GetEntry("inline.bin").Id, 0));

            client.QuickCopy(source, @"X:\quick.bin");
            Assert.Contains("-1", client.GetProcessProgress(@"X:\quick.bin"));
            Assert.Equal(data, ReadAll(fs, "quick.bin"));

            client.SmartCopy(source, @"X:\smart.bin");
            Assert.Contains("-1", client.GetProcessProgress(@"X:\smart.bin"));
            Assert.Equal(data, ReadAll(fs, "smart.bin"));
        }

        [Fact]
        public void DeletedFileLeavesTheTreeAndItsJournalsAndIsKeptInTheTrash()
        {
            var fs = Mount();
            var data = Content(40000);
            var entry = fs.CreateEntry("gone.bin", (uint)FileAttributes.Archive);
            fs.SetFileSize("gone.bin", data.Length);
            fs.Write(entry, data, 0, data.Length);
            fs.Close(entry);
            // Journal files are found by the entry id followed by an underscore.
            Assert.NotEmpty(Directory.GetFiles(Journals, entry.Id + "_*"));

            fs.DeleteEntry("gone.bin");
            Assert.Null(fs.GetEntry("gone.bin"));
            // Deleting removes the file's journals at once, not at a later harvest.
            Assert.Empty(Directory.GetFiles(Journals, entry.Id + "_*"));

            fs = Mount();
            Assert.Null(fs.GetEntry("gone.bin"));
            // After a remount the first trash entry still holds the deleted file's id and size, so
            // the deletion was stored and not only kept in memory.
            var trash = fs.FilesystemData.GetFirstTrashEntry();
            Assert.Equal(entry.Id, trash.FileId);
            Assert.Equal(data.Length, trash.Size);
        }
    }
}
