/*
 * Hosts the service contract over a loopback HTTP endpoint on a store in a temporary folder, and
 * checks it through the service client: configuration round trips, task queue rules, log order,
 * licence and cloud calls, passive job commands, disk image browsing with indexing, and the
 * answers for unknown ids. The Host fixture initialises the process-wide store before it opens the
 * service. On disposal it releases the service's browse handles, closes the host, shuts the store
 * down and clears the cached provider factory and the shared client, so the next class in the same
 * process starts clean. CreateNtfsDisk builds the VHD images that other test classes browse as
 * well.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.Threading;
using System.Xml;
using CaldeTia.DataModel;
using CaldeTia.DataServices;
using CaldeTia.DataServices.Client;
using CaldeTia.DataServices.Interfaces;
using CaldeTia.DataStore;
using CaldeTia.Indexing;
using CaldeTia.Jobs;
using DiscUtils;
using DiscUtils.Ntfs;
using DiscUtils.Partitions;
using Xunit;

// The store and the service clients are process-wide singletons: test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CaldeTia.Tests
{
    /// <summary>
    /// Each test gets the class fixture's host; most open their own client with NewClient and
    /// dispose it, while the log test goes through the shared instance.
    /// </summary>
    public class DataServicesTests : IClassFixture<DataServicesTests.Host>
    {
        /// <summary>
        /// ServiceContract on a store in a temp folder, hosted as CaldeTiaInstance.Start hosts it.
        /// </summary>
        public class Host : IDisposable
        {
            /// <summary>
            /// The GUID suffix gives every fixture its own store folder, so hosts created one after
            /// another in a run never share files; Dispose deletes it.
            /// </summary>
            public readonly string Folder = Path.Combine(Path.GetTempPath(), "CaldeTiaDataServices_" + Guid.NewGuid().ToString("N"));
            /// <summary>
            /// Loopback base address chosen in the constructor; clients, agents and cloud shares'
            /// signatures all point at it.
            /// </summary>
            public readonly string Url;
            private readonly WebServiceHost _host;

            public Host()
            {
                Directory.CreateDirectory(Folder);
                // The store is initialised before the host opens, because the service reads and
                // writes it on every call.
                StoreManager.Instance.Initialize(Folder);

                // Binding port 0 lets the system pick a free port; the listener is stopped at once
                // so the service host can take that port.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();

                _host = new WebServiceHost(typeof(ServiceContract), new Uri(Url));
                // Raising every throttle to Int32.MaxValue removes the limits on concurrent calls,
                // instances and sessions.
                _host.Description.Behaviors.Add(new ServiceThrottlingBehavior() { MaxConcurrentCalls = Int32.MaxValue, MaxConcurrentInstances = Int32.MaxValue, MaxConcurrentSessions = Int32.MaxValue });
                // No transport security and every reader quota and message size at Int32.MaxValue,
                // so large bodies such as package parts and job blobs fit in one message.
                _host.AddServiceEndpoint(typeof(IServiceContract), new WebHttpBinding()
                {
                    Security = new WebHttpSecurity() { Mode = WebHttpSecurityMode.None },
                    ReaderQuotas = new XmlDictionaryReaderQuotas() { MaxArrayLength = Int32.MaxValue, MaxBytesPerRead = Int32.MaxValue, MaxDepth = Int32.MaxValue, MaxNameTableCharCount = Int32.MaxValue, MaxStringContentLength = Int32.MaxValue },
                    MaxBufferSize = Int32.MaxValue,
                    MaxBufferPoolSize = Int32.MaxValue,
                    MaxReceivedMessageSize = Int32.MaxValue
                }, Url).Behaviors.Add(new ServiceContractBehavior());
                _host.Open();
            }

            /// <summary>
            /// A fresh client configured for this host, separate from the shared Instance; the
            /// caller owns it and disposes it.
            /// </summary>
            public CaldeTiaServiceClient NewClient()
            {
                return new CaldeTiaServiceClient().Configure(Url);
            }

            public void Dispose()
            {
                // The service's browse cache is process-wide and keyed by disk label only: drop it as
                // a client does when done browsing, so the next class's disks are read afresh.
                using (var client = NewClient())
                    client.CloseMachineHandles();
                // The host is closed only after CloseMachineHandles, which still needs the service
                // to answer.
                _host.Close();
                StoreManager.Instance.Shutdown();
                // The factory's cached providers keep this store's nodes (an agent library reads
                // its node's machines by id), so the next class's store starts with no cache.
                typeof(CaldeTia.Virtual.VirtualAPIProviderFactory).GetField("_Instance", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
                // The shared service client caches this store's configuration and cloud shares: the
                // next class starts with a new one, as a new executor process does.
                if (CaldeTiaServiceClient.Instance != null)
                    CaldeTiaServiceClient.ShutDown();
                // The folder is deleted last, after the store that keeps its files in it has shut
                // down.
                Directory.Delete(Folder, true);
            }
        }

        private readonly Host _host;

        public DataServicesTests(Host fixture)
        {
            _host = fixture;
        }

        [Fact]
        public void ConfigurationIsSavedAndReadBack()
        {
            using (var client = _host.NewClient())
            {
                var node = client.SaveInfrastructureNode(new InfrastructureNode { Name = "esx01", Technology = NodeTechnology.VMWare });
                Assert.Contains(client.GetInfrastructureNodes(), x => x.UniqueID == node.UniqueID && x.Name == "esx01");

                // A timer start on every day of the week: saving sets NextRun about fifteen
                // minutes ahead, so the check allows from fourteen minutes after the save to
                // fifteen after the read, and expects HasChanged cleared.
                var set = new BackupSet { Name = "nightly" };
                set.Schedule.StartMode = BackupSetStartMode.OnTimer;
                set.Schedule.Days.SetFullWeek();
                var before = DateTime.Now;
                set = client.SaveBackupSet(set, false);
                var stored = client.GetBackupSet(set.UniqueID);
                Assert.InRange(stored.Schedule.NextRun, before.AddMinutes(14), DateTime.Now.AddMinutes(15));
                Assert.False(stored.Schedule.HasChanged);

                client.AddMountPoint(new NetworkShare { Letter = "Q", Path = @"\\nas\backups", FileSystem = FileSystemType.Network });
                Assert.Contains(client.GetAllMountedDisks(), x => x.Letter == "Q" && x.Path == @"\\nas\backups");
                // A mount point is removed by its drive letter alone.
                client.RemoveDrive("Q");
                Assert.DoesNotContain(client.GetAllMountedDisks(), x => x.Letter == "Q");

                var config = client.GetInstanceConfiguration();
                config.StorageFolder = Path.Combine(_host.Folder, "storage");
                client.UpdateConfig(config);
                client.AddConfigAdditionalFolder("branch", Path.Combine(_host.Folder, "branch"));
                var back = client.GetInstanceConfiguration();
                Assert.Equal(config.StorageFolder, back.StorageFolder);
                Assert.Contains(back.AdditionalStorageFolders, x => x.Key == "branch");
                // UpdateConfig replaces the stored configuration, so only one record exists after
                // the update and the added folder.
                Assert.Single(StoreManager.Instance.GetAll<InstanceConfiguration>());
            }
        }

        [Fact]
        public void TaskQueueKeepsItsDuplicateRules()
        {
            using (var client = _host.NewClient())
            {
                // The second CheckForUpdates is dropped while the first is pending, and a task of
                // type None is not queued at all, so a single match remains and it is the first
                // one.
                client.EnqueueTask(new TaskOperation { OperationType = PackageOperationType.CheckForUpdates, Name = "update check" });
                client.EnqueueTask(new TaskOperation { OperationType = PackageOperationType.CheckForUpdates, Name = "second update check" });
                client.EnqueueTask(new TaskOperation { OperationType = PackageOperationType.None, Name = "nothing" });
                var task = Assert.Single(client.GetPendingTasks(), x => x.OperationType == PackageOperationType.CheckForUpdates || x.Name == "nothing");
                Assert.Equal("update check", task.Name);

                task.Progress = 40;
                // UpdateTask persists the progress, read back through GetDataPackage by id.
                client.UpdateTask(task);
                Assert.Equal(40, client.GetDataPackage(task.UniqueID).Progress);

                client.EnqueueCompletedTask(task.ToCompletePackage());
                // The first read returns the completed task and the second comes back empty, so
                // reading the completed list drains it.
                Assert.Contains(client.GetCompletedTasks(), x => x.Name == "update check");
                Assert.Empty(client.GetCompletedTasks());

                client.DeleteTask(task.UniqueID);
                // A deleted id comes back as a new, empty package rather than null.
                Assert.True(client.GetDataPackage(task.UniqueID).IsNew());
            }
        }

        [Fact]
        public void LogEntriesComeBackInOrder()
        {
            // Uses the shared instance, which is shut down in the finally block so that later
            // tests get a new one.
            var client = CaldeTiaServiceClient.Instance.Configure(_host.Url);
            try
            {
                // Highest existing log id, or 0 when the log is empty through DefaultIfEmpty, so
                // only the entries written below are read back.
                var lastid = client.GetLogEntries(0).Select(x => x.UniqueID).DefaultIfEmpty(0).Max();
                client.Log("Info", "LogTest", "first");
                client.Log("Warning", "LogTest", "second");
                client.Log("Info", "LogTest", "third");

                var expected = new[] { "first", "second", "third" };
                var texts = new List<string>();
                // Polls up to 100 times at 100 ms, about ten seconds, until the three entries
                // appear.
                for (var i = 0; i < 100 && texts.Count < 3; i++)
                {
                    Thread.Sleep(100);
                    texts = client.GetLogEntries(lastid).Where(x => x.Source == "LogTest").Select(x => x.Text).ToList();
                }
                Assert.Equal(expected, texts);
                // The same three entries in the same order are expected from the query for today's
                // date.
                Assert.Equal(expected, client.GetLogEntriesByDate(DateTime.Now).Where(x => x.Source == "LogTest").Select(x => x.Text));
            }
            finally
            {
                CaldeTiaServiceClient.ShutDown();
            }
        }

        [Fact]
        public void LicenceAndCloudCallsOfCloudy()
        {
            // Other licences are dropped first, so this one, with its 500GB_QUOTA feature, is the
            // only one the service reads.
            StoreManager.Instance.Drop<License>();
            StoreManager.Instance.Set(new License { TypeName = "Enterprise", InstanceName = "alpha", Serial = "S-1", UserCompany = "Example", UserFullName = "Ops", Features = new List<string> { "ENTERPRISE_CLOUD", "CLOUD", "500GB_QUOTA" } });
            using (var client = _host.NewClient())
            {
                Assert.Equal("alpha", client.GetLicenseData().InstanceName);

                Assert.Equal(string.Empty, client.SetCloudStoragePath(Path.Combine(_host.Folder, "cloud")));
                var token = client.GetCloudToken();
                // The token is digits and dashes in braces, and the second call returns the same
                // value.
                Assert.Matches(@"^\{[0-9-]+\}$", token);
                Assert.Equal(token, client.GetCloudToken());
                // The quota feature gives 500 × 1024³ = 536,870,912,000 bytes.
                Assert.Equal(500L * 1024 * 1024 * 1024, client.GetCloudQuota().AssignedQuota);

                // A token that does not match the server's gets null instead of a share.
                Assert.Null(client.GetServerAsCloudShare("{0}"));
                var share = client.GetServerAsCloudShare(token);
                Assert.Equal("alpha Cloud Facility", share.Path);
                share.Signature = _host.Url;
                client.UpdateDisk(share);
                // After UpdateDisk stores the signature, a fresh client lists the share among the
                // cloud shares with the cloud file system type.
                Assert.Contains(_host.NewClient().GetCloudNetworkShares(), x => x.Signature == _host.Url && x.FileSystem == FileSystemType.CaldeTiaCloud);

                var crc = Path.Combine(_host.Folder, "cloud", "beta", "vm1", "___CRC___");
                Directory.CreateDirectory(crc);
                File.WriteAllBytes(Path.Combine(crc, "disk1.vmdk.diff"), new byte[40]);
                var diff = client.GetCloudDiffData(new CloudDataInformation { InstanceName = "beta", MachineName = "vm1", File = "disk1.vmdk" });
                // A 40-byte zero-filled diff file under ___CRC___ is read as two diffs, both
                // counted as real.
                Assert.Equal(2, diff.RealDiffsCount);
                Assert.Equal(2, diff.Diffs.Count);

                // An upload's part: two complex parameters, the cloud information in the query string.
                var licence = client.GetLicenseData();
                // The machine name holds "&", which must survive the query string; the file name
                // is encrypted with the licence's company and full name, and part 7 is written as
                // "disk1.7" under ___packed____.
                client.WritePackage(new CloudDataInformation { InstanceName = "beta", MachineName = "vm1 & co" }.ToAuth(CaldeTia.DataStore.Data.Security.EncryptString("disk1", licence.UserCompany, licence.UserFullName)), 7, new byte[] { 1, 2, 3 });
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(_host.Folder, "cloud", "beta", "vm1 & co", "___packed____", "disk1.7")));
            }
        }

        [Fact]
        public void JobCommandsQueueForPassiveAgents()
        {
            using (var client = _host.NewClient())
            {
                // A pending job addressed to agent-1 waits in the queue for a passive agent to
                // collect.
                var job = client.EnqueueJobCommand(new Job("CaldeTia.Filesystem.Desktop.Plugin.FilesCopyPlugin", "GET_CONTENTS", new Variable { Key = "path", Value = "C:\\" }) { VMUniqueId = "agent-1", Status = JobStatus.Pending });
                Assert.False(client.JobHasCompleted(job.UniqueID));

                var picked = Assert.Single(client.GetEnqueuedjobCommands("agent-1"));
                Assert.Equal("GET_CONTENTS", picked.Method);
                Assert.Equal("C:\\", picked.Arguments["path"]);
                // Picking a job removes it from the queue, so a second poll returns nothing.
                Assert.Empty(client.GetEnqueuedjobCommands("agent-1"));

                picked.Status = JobStatus.Completed;
                picked.Results.Add("count", 3);
                // The agent reports back by enqueuing the same job again, now marked Completed
                // with its results.
                client.EnqueueJobCommand(picked);
                Assert.True(client.JobHasCompleted(job.UniqueID));

                Assert.Equal(3, client.GetJob(job.UniqueID, true).Results.GetResultLong("count"));
                // The job is found with true and no longer found with false.
                Assert.Null(client.GetJob(job.UniqueID, false));
            }
        }

        /// <summary>
        /// A VHD holding one NTFS partition with the given file, as a backup leaves a disk image;
        /// with more contents, one partition each, all with the file at the same path.
        /// </summary>
        public static void CreateNtfsDisk(string vhd, string name, params byte[][] contents)
        {
            // Dynamic VHD of 16 MiB per content with one 15 MiB partition each, which leaves room
            // for the partition table; two contents give a 32 MiB disk with two partitions. With
            // Ownership.None the disk leaves the stream open, and the outer using closes the file.
            using (var stream = File.Create(vhd))
            using (var disk = DiscUtils.Vhd.Disk.InitializeDynamic(stream, DiscUtils.Streams.Ownership.None, contents.Length * 16 * 1024 * 1024))
            {
                var table = BiosPartitionTable.Initialize(disk);
                foreach (var data in contents)
                {
                    var partition = disk.Partitions[table.Create(15 * 1024 * 1024, WellKnownPartitionType.WindowsNtfs, false)];
                    using (var ntfs = NtfsFileSystem.Format(partition.Open(), "Data", disk.Geometry.Value, 0, partition.SectorCount))
                    {
                        // The name needs a backslash: its folder part is everything before the
                        // last one, and with none LastIndexOf gives -1 and Substring throws.
                        ntfs.CreateDirectory(name.Substring(0, name.LastIndexOf('\\')));
                        using (var file = ntfs.OpenFile(name, FileMode.Create))
                            file.Write(data, 0, data.Length);
                    }
                }
            }
        }

        [Fact]
        public void DiskImagesAreBrowsedAndIndexedFilesFound()
        {
            // The folder name is read as the backup date, as the search result's BackupDate check
            // expects.
            var backupfolder = "13_12_2026_22_45_00";
            var disks = Path.Combine(_host.Folder, "backups", "vm-index", backupfolder);
            Directory.CreateDirectory(disks);
            CreateNtfsDisk(Path.Combine(disks, "disk1.vhd"), @"Docs\quarterly-report.txt", new byte[] { 1, 2, 3 });

            using (var client = _host.NewClient())
            {
                // The single root entry is the image's one NTFS partition.
                var root = Assert.Single(client.GetRootEntries(disks));
                var docs = Assert.Single(client.GetChildEntries(root), x => x.Name == "Docs");
                Assert.Contains(client.GetChildEntries(docs), x => x.Name == "quarterly-report.txt" && x.EntryType == VFSEType.File);

                var config = client.GetInstanceConfiguration();
                config.IndexPath = Path.Combine(_host.Folder, "index");
                client.UpdateConfig(config);
                var machine = new VMachine { Name = "vm-index" };
                machine.Backups.Add(new BackupOperation { TargetFolder = @"D:\backups\vm-index\" + backupfolder });
                client.SaveVirtualMachine(machine);
                // The index goes under IndexPath/machine/backup folder, the layout SearchIndex
                // looks up from the machine name and backup folder.
                new DiskFilesIndexer().Initialize("vm-index", disks, Path.Combine(config.IndexPath, "vm-index", backupfolder), new List<string>()).Index().Commit();

                var found = Assert.Single(client.SearchIndex("vm-index", backupfolder, "quarterly"));
                Assert.Equal("quarterly-report.txt", found.Name);
                Assert.Equal(new DateTime(2026, 12, 13, 22, 45, 0), found.BackupDate);
            }
        }

        [Fact]
        public void UnknownIdsComeBackAsTheServiceIntends()
        {
            using (var client = _host.NewClient())
            {
                Assert.Equal(BackupOperationResult.Inactive, client.GetBackupState(424242).Status);
                Assert.Null(client.GetVirtualMachine(424242));
                // The service's NullReferenceException reaches the caller (Mono's client reports the
                // fault body as an XmlException).
                Assert.ThrowsAny<Exception>(() => client.InvalidateVirtualMachine(424242, true));
                // A wrong API key is refused with this text, and no agent record is stored for the
                // signature.
                Assert.Equal("Invalid API Key specified.", client.AnnounceDesktopAgent("wrong-key", "pc-1", "sig-1", "Workstations", string.Empty, "Windows", "PC", 8, true));
                Assert.DoesNotContain(StoreManager.Instance.GetAll<CaldeTia.DataModel.Agents.DesktopAgent>(), x => x.Signature == "sig-1");
            }
        }
    }
}
