/*
 * Runs the desktop agent executable under mono on loopback and drives it as the server does. An
 * active agent gets direct jobs plus raw reads and writes through OnOffNetworkExecution. The
 * agent-backed shards run granular file backups and disk image backups, and a passive agent is
 * reached through the hosted service's job queue. Each test has a temporary work folder holding
 * data/a.txt and an empty data/sub, which is also the agent's working directory, so its disk names
 * resolve to image files there. StartAgent blocks until the agent reports ready; Announced stores
 * a licence and the API key first so the agent's announce leaves a DesktopAgent and its machine on
 * the server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CaldeTia.DataModel;
using CaldeTia.DataModel.Agents;
using CaldeTia.DataServices.Client;
using CaldeTia.DataStore;
using CaldeTia.Jobs;
using CaldeTia.Server.Workers.Backup;
using CaldeTia.Virtual.Agent;
using CaldeTia.Virtual.Common;
using CaldeTia.Virtual.Common.Helpers;
using DiscUtils;
using DiscUtils.Ntfs;
using LZ4;
using Selriza.Logging.Messaging;
using Selriza.Plugins;
using Selriza.Windows.IO;
using Xunit;

namespace CaldeTia.Tests
{
    /// <summary>
    /// The desktop agent program (CaldeTia.Desktop.Agent.exe beside the tests) run on 127.0.0.1 and
    /// driven as the server drives it: OnOffNetworkExecution over 017's proxy client, or the job
    /// queue of the hosted service in passive mode.
    /// </summary>
    public class DesktopAgentTests : IClassFixture<DataServicesTests.Host>, IDisposable
    {
        /// <summary>
        /// Plugin class names used as job targets and plugin class names.
        /// </summary>
        public const string FILES = "CaldeTia.Filesystem.Desktop.Plugin.FilesCopyPlugin";
        public const string DISK = "CaldeTia.Filesystem.Desktop.Plugin.DiskImagePlugin";

        private readonly DataServicesTests.Host _host;
        private readonly string _work = Path.Combine(Path.GetTempPath(), "CaldeTiaAgent_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The one agent process a test starts, kept so Dispose can kill it.
        /// </summary>
        private Process _agent;

        public DesktopAgentTests(DataServicesTests.Host fixture)
        {
            _host = fixture;
            Directory.CreateDirectory(Path.Combine(_work, "data", "sub"));
            File.WriteAllText(Path.Combine(_work, "data", "a.txt"), "hello");
            // The shared client points at this host; Announced and the backup shards use it.
            CaldeTiaServiceClient.Instance.Configure(_host.Url);
        }

        public void Dispose()
        {
            if (_agent != null)
                _agent.Kill();
            try { Directory.Delete(_work, true); } catch { }
        }

        /// <summary>
        /// Starts the agent in the work folder (its disk "X" is the image file "X" there) and
        /// waits until it has loaded its plugins and announced itself.
        /// </summary>
        public static Process StartAgent(string url, string server, string folder)
        {
            // Arguments are the agent's own URL, the server URL and the API key key-1; standard
            // output is redirected so readiness can be detected.
            var agent = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CaldeTia.Desktop.Agent.exe") + "\" " + url + " " + server + " key-1")
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            while (!agent.StandardOutput.ReadLine().StartsWith("Agent ready")) { }
            // Once ready, the rest of the agent's output is drained to Stream.Null in the
            // background so the agent never blocks on a full pipe.
            agent.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
            return agent;
        }

        /// <summary>
        /// Same free-port trick as the host: the port is released before the agent binds it.
        /// </summary>
        public static string FreeUrl()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return url;
        }

        /// <summary>
        /// Starts the agent with the server's API key (a hi-end licence allows it) and returns the
        /// record its announce left on the server.
        /// </summary>
        private DesktopAgent Announced(string url)
        {
            if (StoreManager.Instance.GetAll<License>().Count == 0)
                StoreManager.Instance.Set(new License { TypeName = "Enterprise", InstanceName = "alpha", Serial = "S-1", Features = new List<string>() });
            // The configuration carries only the API key key-1, which the agent was started with.
            CaldeTiaServiceClient.Instance.UpdateConfig(new InstanceConfiguration { APIKey = "key-1" });
            _agent = StartAgent(url, _host.Url, _work);
            // The agent's record is found by its signature, the machine name, since agent and
            // tests run on the same host.
            return StoreManager.Instance.GetAll<DesktopAgent>().Single(x => x.Signature == Environment.MachineName);
        }

        [Fact]
        public void AgentAnswersPluginJobsAndRawReadsAndWrites()
        {
            var image = new byte[3 * 1048576];
            new Random(1).NextBytes(image);
            File.WriteAllBytes(Path.Combine(_work, "X"), image);
            var agent = new DesktopAgent { EndpointURL = FreeUrl(), Signature = "active" };
            _agent = StartAgent(agent.EndpointURL, _host.Url, _work);

            var contents = OnOffNetworkExecution.ExecuteJob(new Job(FILES, "GET_CONTENTS", new Variable { Key = "path", Value = Path.Combine(_work, "data") }), agent);
            Assert.Contains(contents.Results, x => x.Key == "FLD" && x.Value == Path.Combine(_work, "data", "sub"));
            // FLD entries list subfolders and FIL entries list files with their size in Amount:
            // "hello" gives 5.
            Assert.Contains(contents.Results, x => x.Key == "FIL" && x.Value == Path.Combine(_work, "data", "a.txt") && x.Amount == 5);
            // Under mono the drive roots include the Unix root "/".
            Assert.Contains(new CaldeTiaProxyServiceClient().Configure(agent.EndpointURL).GetDriveRoots(), x => x.Name == "/");

            var snapshot = OnOffNetworkExecution.ExecuteJob(new Job { Target = DISK, Method = "CREATE_SNAPSHOT", Arguments = new VariableCollection().Add("disk", "X") }, agent);
            // The snapshot's size is the full image, 3 × 1,048,576 = 3,145,728 bytes.
            Assert.Equal(image.Length, snapshot.Results.GetResultLong("Size"));
            Assert.Equal(image.Skip(1000).Take(64).ToArray(), OnOffNetworkExecution.Read(agent, DISK, snapshot.Results["Path"], 1000, 64));
            OnOffNetworkExecution.Write(agent, DISK, Path.Combine(_work, "written.bin"), 3, new byte[] { 1, 2, 3 });
            // Writing 3 bytes at offset 3 of a new file leaves the gap zero-filled: 0,0,0,1,2,3.
            Assert.Equal(new byte[] { 0, 0, 0, 1, 2, 3 }, File.ReadAllBytes(Path.Combine(_work, "written.bin")));

            var crcs = new Job { Target = DISK, Method = "GET_DISK_CRCS" };
            crcs.Arguments.Add("Path", snapshot.Results["Path"]).Add("Size", image.Length);
            crcs = OnOffNetworkExecution.ExecuteJob(crcs, agent);
            // The agent returns the CRC blocks LZ4-wrapped; they must equal the blocks computed
            // locally over the same image with the same chunk size.
            Assert.Equal(Files.GetFileCRCBlocksData(new MemoryStream(image), image.Length, JobDataConstants.CRC_8MB_CHUNK_SIZE, 1, null), LZ4Codec.Unwrap(crcs.Blob));
            // A second snapshot is read and summed from its own device, not from the stream the first one left open.
            var other = Enumerable.Reverse(image).ToArray();
            // The reversed image differs from the first one, so reading or summing the wrong
            // device fails both checks.
            File.WriteAllBytes(Path.Combine(_work, "Y"), other);
            var second = OnOffNetworkExecution.ExecuteJob(new Job { Target = DISK, Method = "CREATE_SNAPSHOT", Arguments = new VariableCollection().Add("disk", "Y") }, agent);
            Assert.Equal(other.Skip(1000).Take(64).ToArray(), OnOffNetworkExecution.Read(agent, DISK, second.Results["Path"], 1000, 64));
            crcs = new Job { Target = DISK, Method = "GET_DISK_CRCS" };
            crcs.Arguments.Add("Path", second.Results["Path"]).Add("Size", other.Length);
            Assert.Equal(Files.GetFileCRCBlocksData(new MemoryStream(other), other.Length, JobDataConstants.CRC_8MB_CHUNK_SIZE, 1, null), LZ4Codec.Unwrap(OnOffNetworkExecution.ExecuteJob(crcs, agent).Blob));

            var deleted = OnOffNetworkExecution.ExecuteJob(new Job { Target = DISK, Method = "DELETE_SNAPSHOT", Arguments = new VariableCollection().Add("id", snapshot.Results["Id"]) }, agent);
            // Deleting a snapshot by its Id answers with OnSubmitSuccess.
            Assert.Equal(JobStatus.OnSubmitSuccess, deleted.Status);
        }

        [Fact]
        public void GranularFileBackupLeavesTheChosenFilesInBackupDataVhd()
        {
            // 300 KiB of seeded random data, so the copy check is reproducible.
            var data = new byte[300 * 1024];
            new Random(2).NextBytes(data);
            File.WriteAllBytes(Path.Combine(_work, "data", "sub", "big.bin"), data);
            Announced(FreeUrl());
            var machine = StoreManager.Instance.GetAll<VMachine>().Single(x => x.GUID == Environment.MachineName);

            // Builds and runs a plugin shard for the files plugin, backing up the data folder
            // named in the volatile config into its own target folder, so the two runs do not
            // share output.
            Func<string, PluginBackupShard> run = target =>
            {
                var backup = new PluginBackupShard
                {
                    StartPath = AppDomain.CurrentDomain.BaseDirectory,
                    Backup = new BackupSet(),
                    Operation = new BackupOperation
                    {
                        NodeId = machine.ParentID,
                        VirtualMachineGUID = machine.GUID,
                        TargetFolder = Path.Combine(_work, target),
                        Plugin = new BasePlugin
                        {
                            FullName = "Granular File & Folders Backup",
                            ClassName = FILES,
                            AssemblyName = "CaldeTia.Filesystem.Desktop.Plugin.dll",
                            VolatileConfig = new List<DesktopAgentConfigField> { new DesktopAgentConfigField { Value = Path.Combine(_work, "data") } }
                        }
                    }
                };
                Directory.CreateDirectory(backup.Operation.TargetFolder);
                backup.BackupFinished += (sender, e) => { };
                backup.Run();
                return backup;
            };
            var shard = run("target");

            Assert.Equal(PluginExecutionResult.Successful, shard.PluginInstance.LastResult);
            // The backup image holds one NTFS volume, and each file sits under its full source
            // path.
            using (var vhd = new DiscUtils.Vhd.Disk(Path.Combine(shard.Operation.TargetFolder, "backupdata.vhd"), FileAccess.Read))
            using (var ntfs = new NtfsFileSystem(new VolumeManager(vhd).GetLogicalVolumes()[0].Open()))
            {
                Assert.Equal("hello", new StreamReader(ntfs.OpenFile(Path.Combine(_work, "data", "a.txt"), FileMode.Open)).ReadToEnd());
                var copy = new MemoryStream();
                ntfs.OpenFile(Path.Combine(_work, "data", "sub", "big.bin"), FileMode.Open).CopyTo(copy);
                Assert.Equal(data, copy.ToArray());
            }

            // A file that the agent can no longer read after the inventory fails the run.
            var deleter = new DeleteOnMessage { Text = "Remote files inventory finished", File = Path.Combine(_work, "data", "sub", "big.bin") };
            MessageManager.Instance.Add(deleter);
            var failed = run("target2");
            // Setting StopReceive after the run is how the receiver asks to stop getting messages.
            deleter.StopReceive = true;
            Assert.Equal(BackupOperationResult.Failed, failed.Operation.Result);
            Assert.Contains("big.bin", failed.Operation.ResultText);
        }

        private class DeleteOnMessage : IMessageReceiver
        {
            public string Text, File;
            public int UniqueId { get; set; }
            public bool StopReceive { get; set; }
            /// <summary>
            /// Any message containing Text triggers the delete, whatever its type or sender.
            /// </summary>
            public void Receive(MessageType type, string from, string message) { if (message.Contains(Text)) System.IO.File.Delete(File); }
            public void ReceiveProgress(int progress) { }
        }

        [Fact]
        public void DiskImageBackupThroughTheAgentProviderCopiesTheImage()
        {
            var image = new byte[3 * 1048576];
            new Random(3).NextBytes(image);
            File.WriteAllBytes(Path.Combine(_work, "X"), image);
            Announced(FreeUrl());
            var machine = StoreManager.Instance.GetAll<VMachine>().Single(x => x.GUID == Environment.MachineName);
            // One disk, X, whose size in KB is 3,145,728 / 1024 = 3072.
            machine.Disks = new List<VDisk> { new VDisk { GUID = "X:\\", Label = "X", SizeInKB = image.Length / 1024 } };
            StoreManager.Instance.Set(machine);

            // On success the shard moves the result from TargetFolder to FinalFolder and points
            // TargetFolder there, as the checks below expect.
            var operation = new BackupOperation { NodeId = machine.ParentID, VirtualMachineGUID = machine.GUID, TargetFolder = Path.Combine(_work, "image"), FinalFolder = Path.Combine(_work, "final") };
            operation.SourceFiles.Add("X:\\");
            Directory.CreateDirectory(operation.TargetFolder);
            var shard = new BackupShard { StartPath = AppDomain.CurrentDomain.BaseDirectory, Backup = new BackupSet(), Operation = operation };
            shard.BackupFinished += (sender, e) => { };
            shard.Run();

            Assert.Equal(BackupOperationResult.Successful, operation.Result);
            Assert.Equal(Path.Combine(_work, "final"), operation.TargetFolder);
            // The image is named 1_X_ followed by the machine name, with the .raw extension.
            Assert.Equal(image, File.ReadAllBytes(Path.Combine(operation.TargetFolder, "1_X_" + Environment.MachineName + ".raw")));
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(operation.TargetFolder, "cid"), "*.cid"));
        }

        /// <summary>
        /// Two runs of a set on a day its schedule makes differential, each operation as BackupExecutor
        /// gives it to BackupShard. Between them a block of the agent's disk changes and an unchanged
        /// block of the kept image is marked: the second run copies the changed block only, so the
        /// mark stays.
        /// </summary>
        [Fact]
        public void SecondScheduledImageRunTransfersOnlyTheChangedBlocks()
        {
            // Three CRC blocks of seeded random data; the edit below touches only the second one.
            var image = new byte[3 * DiskChangesOptimizer.CRC_BLOCK_SIZE];
            new Random(4).NextBytes(image);
            File.WriteAllBytes(Path.Combine(_work, "X"), image);
            Announced(FreeUrl());
            var machine = StoreManager.Instance.GetAll<VMachine>().Single(x => x.GUID == Environment.MachineName);
            machine.Disks = new List<VDisk> { new VDisk { GUID = "X:\\", Label = "X", SizeInKB = image.Length / 1024 } };
            StoreManager.Instance.Set(machine);
            Func<string> run = () =>
            {
                // Both runs are differential with smart copy under backup set 1; each gets a new
                // run GUID and a new target folder.
                var operation = new BackupOperation { NodeId = machine.ParentID, VirtualMachineGUID = machine.GUID, ParentID = 1, BaseType = "BACKUP",
                    RunMode = DayRunMode.Differential, SupportsSmartCopy = true, TargetFolder = Path.Combine(_work, Guid.NewGuid().ToString("N")) };
                operation.SourceFiles.Add("X:\\");
                Directory.CreateDirectory(operation.TargetFolder);
                var shard = new BackupShard { StartPath = AppDomain.CurrentDomain.BaseDirectory, Backup = new BackupSet { UniqueID = 1, BackupRunGUID = Guid.NewGuid().ToString() }, Operation = operation };
                shard.BackupFinished += (sender, e) => { };
                shard.Run();
                Assert.True(operation.Result == BackupOperationResult.Successful, operation.ResultText);
                return Path.Combine(operation.TargetFolder, "1_X_" + Environment.MachineName + ".raw");
            };

            var first = run();
            Assert.Equal(image, File.ReadAllBytes(first));
            // Flipping byte 5 of the second block changes only that block on the agent.
            image[DiskChangesOptimizer.CRC_BLOCK_SIZE + 5] ^= 0xFF;
            File.WriteAllBytes(Path.Combine(_work, "X"), image);
            // Marks byte 0 of the kept first image, inside a block the agent has not changed;
            // copying that block again would overwrite the mark.
            using (var kept = new FileStream(first, FileMode.Open))
                kept.WriteByte((byte)(image[0] ^ 0xFF));

            var second = File.ReadAllBytes(run());
            // The mark survives, so the unchanged block was not transferred; with byte 0 restored,
            // the rest equals the agent's new disk.
            Assert.Equal(image[0] ^ 0xFF, second[0]);
            second[0] = image[0];
            Assert.Equal(image, second);
        }

        [Fact]
        public void PassiveAgentAnnouncesAndRunsQueuedJobs()
        {
            // "-" as the agent URL starts it in passive mode, so its record has no endpoint.
            var agent = Announced("-");
            Assert.True(string.IsNullOrEmpty(agent.EndpointURL));
            // Both plugins are announced, compared in sorted order.
            Assert.Equal(new[] { DISK, FILES }, agent.Plugins.Select(x => x.ClassName).OrderBy(x => x));

            // With no endpoint the job goes through the service's job queue, and the agent's
            // answer comes back with status Completed.
            var contents = OnOffNetworkExecution.ExecuteJob(new Job(FILES, "GET_CONTENTS", new Variable { Key = "path", Value = Path.Combine(_work, "data") }), agent);
            Assert.Equal(JobStatus.Completed, contents.Status);
            Assert.Contains(contents.Results, x => x.Key == "FIL" && x.Value == Path.Combine(_work, "data", "a.txt") && x.Amount == 5);
        }
    }
}
