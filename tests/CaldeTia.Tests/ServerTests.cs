/*
 * Runs server jobs inside the test process against the hosted service of DataServicesTests.Host,
 * which is shared as a class fixture, with a fresh work folder per test. Operate and Enqueue push
 * a task through CaldeTiaServiceClient.Instance and then run the stored copy with
 * DataPackageService.OperatePackage, as the package executor would. Other tests enqueue work
 * through other client calls such as Restore or UpdateCBTData and pick the pending task by
 * OperationType. Records live in the shared StoreManager.Instance, so tests that count them drop
 * or delete records first or afterwards. OpenHandles counts this process's descriptors on a file
 * through /proc.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using CaldeTia.DataModel;
using CaldeTia.DataServices.Client;
using CaldeTia.DataServices;
using CaldeTia.DataStore;
using CaldeTia.Server;
using CaldeTia.Server.Technologies;
using CaldeTia.Server.Workers.Backup;
using CaldeTia.Server.Workers.DataPackage;
using Selriza.IO.UserSpace;
using Selriza.IO.UserSpace.Implement.Deduplication;
using Xunit;

namespace CaldeTia.Tests
{
    /// <summary>
    /// 022's jobs: tasks created through the hosted service and run as DataPackageServiceExecutor
    /// runs them (DataPackageService.OperatePackage), backup sets run as CaldeTiaBackupExecutor runs
    /// them, and the Scheduler starting both programs.
    /// </summary>
    public class ServerTests : IClassFixture<DataServicesTests.Host>, IDisposable
    {
        private readonly DataServicesTests.Host _host;
        /// <summary>
        /// A GUID in the name keeps each test's files apart.
        /// </summary>
        private readonly string _work = Path.Combine(Path.GetTempPath(), "CaldeTiaServer_" + Guid.NewGuid().ToString("N"));

        public ServerTests(DataServicesTests.Host fixture)
        {
            _host = fixture;
            Directory.CreateDirectory(_work);
            // A License is added only when the store holds none, so repeated construction never
            // stacks them.
            if (StoreManager.Instance.GetAll<License>().Count == 0)
                StoreManager.Instance.Set(new License { TypeName = "Enterprise", InstanceName = "alpha", Serial = "S-1", Features = new List<string> { "CLOUD" } });
            // The client is a static instance; every test points it at the same host URL.
            CaldeTiaServiceClient.Instance.Configure(_host.Url);
        }

        public void Dispose()
        {
            try { Directory.Delete(_work, true); } catch { }
        }

        /// <summary>
        /// Enqueues the task through the service and operates it as the package executor does.
        /// </summary>
        private TaskOperation Operate(TaskOperation task)
        {
            // Runs the copy the service stored rather than the object passed in, so its UniqueID
            // is the one the service assigned.
            var stored = CaldeTiaServiceClient.Instance.GetPendingTask(Enqueue(task));
            new DataPackageService().Initialize().OperatePackage(stored);
            return stored;
        }

        private int Enqueue(TaskOperation task)
        {
            CaldeTiaServiceClient.Instance.EnqueueTask(task);
            // Takes the highest id among pending tasks of the same OperationType; with pending
            // SystemCleanup ids 4 and 9 after the enqueue, for example, 9 is returned.
            return CaldeTiaServiceClient.Instance.GetPendingTasks().Where(x => x.OperationType == task.OperationType).Max(x => x.UniqueID);
        }

        /// <summary>
        /// The mail templates the server ships in its data folder, and a default mail server.
        /// </summary>
        private void SeedMailTemplates()
        {
            // Reads the Variable collection shipped in the build folder's Data file and stores all
            // its items.
            using (var file = File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "CaldeTia.DataModel.Variable.xml")))
                StoreManager.Instance.SetMany(((StoreCollection<Variable>)new XmlSerializer(typeof(StoreCollection<Variable>)).Deserialize(file)).Items);
            // Sets the default mail server; the report mails are addressed to its recipient.
            CaldeTiaServiceClient.Instance.UpdateDefaultMailServer(new MailServer { Address = "127.0.0.1", DefaultRecipient = "ops@example.com" });
        }

        [Fact]
        public void FullMachineRestoreCopiesTheBackedUpDisksToTheTargetFolder()
        {
            var source = Path.Combine(_work, "backups", "vm-full", "run1");
            Directory.CreateDirectory(source);
            // 40000 sectors of 512 bytes (20,480,000 bytes) of random data. Seed 9 keeps the data
            // the same on every run.
            var image = new byte[40000 * 512];
            new Random(9).NextBytes(image);
            File.WriteAllBytes(Path.Combine(source, "1_disk.vmdk"), image);
            File.WriteAllText(Path.Combine(source, "vm-full.vmx"), "config");
            // Set returns the stored record, so the node's UniqueID becomes the machine's
            // ParentID.
            StoreManager.Instance.Set(new VMachine { Name = "vm-full", GUID = "vm-full", ParentID = StoreManager.Instance.Set(new InfrastructureNode { Name = "host2" }).UniqueID });
            SeedMailTemplates();

            // Restore enqueues a LocalFullMachineRestore task, which is picked out by type on the
            // next line.
            CaldeTiaServiceClient.Instance.Restore(new RestoreOperation { Name = "full1", TargetMachine = "vm-full", SourceFolder = source, TargetFolder = Path.Combine(_work, "restored-full") });
            new DataPackageService().Initialize().OperatePackage(CaldeTiaServiceClient.Instance.GetPendingTasks().Single(x => x.OperationType == PackageOperationType.LocalFullMachineRestore));

            Assert.Equal(image, File.ReadAllBytes(Path.Combine(_work, "restored-full", "1_disk.vmdk")));
            Assert.Equal("config", File.ReadAllText(Path.Combine(_work, "restored-full", "vm-full.vmx")));
            // The success mail names the machine, the restored count and the target folder, and
            // its body contains no @.
            Assert.Contains(CaldeTiaServiceClient.Instance.GetPendingMails(), x => x.Subject.StartsWith("[SUCCESSFUL]") && x.Body.Contains("vm-full: 1 restored to " + Path.Combine(_work, "restored-full") + ",") && !x.Body.Contains("@"));
        }

        [Fact]
        public void PublishCopiesAFinishedBackupFolderToItsTarget()
        {
            var machine = StoreManager.Instance.Set(new VMachine { Name = "web01", GUID = "web01" });
            var run = Path.Combine(_work, "backup", "web01", "run1");
            Directory.CreateDirectory(Path.Combine(run, "cid"));
            File.WriteAllBytes(Path.Combine(run, "disk1.bin"), new byte[300000]);
            File.WriteAllText(Path.Combine(run, "cid", "disk1.cid"), "52");
            // With AddToHistory set, the copy is recorded as a backup of the machine, which is
            // checked below.
            var publish = new Publish { TargetFolder = Path.Combine(_work, "published"), AddToHistory = true };

            // The Publish settings travel in Package as serialized XML; WorkFolder is the finished
            // run folder.
            var task = Operate(new TaskOperation { OperationType = PackageOperationType.BackupDataPublish, MachineName = "web01", WorkFolder = run, Package = Selriza.Windows.Serialization.Xml.ToString(publish) });

            // The copy lands under TargetFolder/machine name/run folder name, and the cid
            // subfolder comes along with it.
            var target = Path.Combine(publish.TargetFolder, "web01", "run1");
            Assert.Equal(300000, new FileInfo(Path.Combine(target, "disk1.bin")).Length);
            Assert.Equal("52", File.ReadAllText(Path.Combine(target, "cid", "disk1.cid")));
            // The source run folder is left in place, so this is a copy and not a move.
            Assert.True(File.Exists(Path.Combine(run, "disk1.bin")));
            Assert.Contains(StoreManager.Instance.Get<VMachine>(machine.UniqueID).Backups, x => x.TargetFolder == target);
            // The task record is gone once it has been operated.
            Assert.Null(StoreManager.Instance.Get<TaskOperation>(task.UniqueID));
        }

        [Fact]
        public void SystemCleanupArchivesAndTruncatesOldLogEntries()
        {
            // Dropping the log first means only the three entries below, and whatever the cleanup
            // writes, are present.
            StoreManager.Instance.Drop<LogEntry>();
            // The entries are 40, 31 and 1 days old; only the last is expected to be kept.
            StoreManager.Instance.Set(new LogEntry { Text = "first old", SeverityString = "Info", Source = "test", CreationDate = DateTime.Now.AddDays(-40) });
            StoreManager.Instance.Set(new LogEntry { Text = "second old", SeverityString = "Info", Source = "test", CreationDate = DateTime.Now.AddDays(-31) });
            StoreManager.Instance.Set(new LogEntry { Text = "recent", SeverityString = "Info", Source = "test", CreationDate = DateTime.Now.AddDays(-1) });

            // The work folder ends with a separator, as in the other SystemCleanup tasks.
            Operate(new TaskOperation { OperationType = PackageOperationType.SystemCleanup, WorkFolder = Path.Combine(_work, "bin") + Path.DirectorySeparatorChar });

            var kept = StoreManager.Instance.GetAll<LogEntry>().Select(x => x.Text).ToList();
            Assert.Contains("recent", kept);
            Assert.DoesNotContain(kept, x => x.EndsWith(" old"));
            // Exactly one .log file appears anywhere under the work folder. It has one line per
            // archived entry, oldest first, each ending with a tab and the entry's text.
            var archive = File.ReadAllLines(Directory.GetFiles(_work, "*.log", SearchOption.AllDirectories).Single());
            Assert.Equal(2, archive.Length);
            Assert.EndsWith("\tfirst old", archive[0]);
        }

        [Fact]
        public void DailyReportEnqueuesItsMail()
        {
            SeedMailTemplates();
            // A completed Store task for db01 that took five minutes gives the report one task to
            // list.
            var done = new TaskOperation { OperationType = PackageOperationType.Store, MachineName = "db01" };
            done.Result.Start = DateTime.Now.AddMinutes(-5);
            done.Result.End = DateTime.Now;
            CaldeTiaServiceClient.Instance.EnqueueCompletedTask(done.ToCompletePackage());

            Operate(new TaskOperation { OperationType = PackageOperationType.MailReport });

            var mail = CaldeTiaServiceClient.Instance.GetPendingMails().Single(x => x.Subject.Contains("Task Execution"));
            Assert.StartsWith("[SUCCESSFUL] CaldeTia Task Execution", mail.Subject);
            // The body is HTML whose heading counts the tasks, "1 tasks" here.
            Assert.StartsWith("<html><body><h2>1 tasks</h2>", mail.Body);
            Assert.Contains("<li>db01 (", mail.Body);
            Assert.EndsWith("</ul></body></html>", mail.Body);
            // Apart from the configured recipient's address, the body contains no @.
            Assert.DoesNotContain("@", mail.Body.Replace("ops@example.com", ""));
            Assert.Contains("ops@example.com", mail.To);
        }

        [Fact]
        public void DiskCheckingCountsTheErrorsOfEveryDisk()
        {
            var disks = Path.Combine(_work, "check");
            Directory.CreateDirectory(disks);
            // 4096 zero bytes make an unreadable disk. Two of these around one valid NTFS disk
            // give the count of 2 checked below.
            File.WriteAllBytes(Path.Combine(disks, "broken1.vhd"), new byte[4096]);
            DataServicesTests.CreateNtfsDisk(Path.Combine(disks, "good.vhd"), @"Docs\a.txt", new byte[] { 1 });
            File.WriteAllBytes(Path.Combine(disks, "broken2.vhd"), new byte[4096]);

            // For DiskChecking, Package holds the folder of disks to check.
            var task = Operate(new TaskOperation { OperationType = PackageOperationType.DiskChecking, Package = disks });

            Assert.Equal("2 file system errors found.", task.FailMessage);
        }

        [Fact]
        public void SmartCopyDataIsBuiltForAnImageWhoseProviderHasNone()
        {
            var image = Path.Combine(_work, "PC1", "run", "C_PC1.raw");
            Directory.CreateDirectory(Path.GetDirectoryName(image));
            // One full CRC block plus 4096 bytes, so the image ends with a partial block.
            var data = new byte[CaldeTia.Virtual.Common.Helpers.DiskChangesOptimizer.CRC_BLOCK_SIZE + 4096];
            new Random(5).NextBytes(data);
            File.WriteAllBytes(image, data);

            // The image's provider supplies no change data (null here), so UpdateCBTData enqueues
            // a SmartCopyCRC task, which is run on the next line.
            new CaldeTia.Virtual.Agent.AgentVirtualLibrary().UpdateCBTData("C:\\", image, null, new BackupShard());
            new DataPackageService().Initialize().OperatePackage(CaldeTiaServiceClient.Instance.GetPendingTasks().Single(x => x.OperationType == PackageOperationType.SmartCopyCRC));

            // The same cid as a full copy of the image gathers.
            var holder = new CaldeTia.Virtual.Common.CRCHolder();
            holder.Initialize(Path.Combine(_work, "full", "C_PC1.raw"));
            // The data is fed in two chunks split at the block boundary: the first CRC_BLOCK_SIZE
            // bytes, then the last 4096.
            holder.Calculate(data.Take(data.Length - 4096).ToArray());
            holder.Calculate(data.Skip(data.Length - 4096).ToArray());
            holder.Save();
            // The cid is saved under a cid folder beside the named image and compared byte for
            // byte with the one built beside the real image.
            Assert.Equal(File.ReadAllBytes(Path.Combine(_work, "full", "cid", "C_PC1.cid")), File.ReadAllBytes(Path.Combine(_work, "PC1", "run", "cid", "C_PC1.cid")));
        }

        [Fact]
        public void SectorsMergerWritesDiffgramsIntoTheLocalFlatDisk()
        {
            StoreManager.Instance.Set(new VMachine { Name = "app01", GUID = "app01" });
            var package = Path.Combine(_work, "app01");
            Directory.CreateDirectory(Path.Combine(package, "___diffgrams___"));
            // A flat disk of 64 zero sectors.
            File.WriteAllBytes(Path.Combine(package, "app01.vmdk"), new byte[64 * 512]);
            // Each gram is named disk.order.sector.count. Gram 1 writes 0xAB over sectors 10–11,
            // and gram 2 then rewrites sector 11 with 0xCD, which is what the assertions below
            // expect.
            File.WriteAllBytes(Path.Combine(package, "___diffgrams___", "app01.vmdk.1.10.2"), Enumerable.Repeat((byte)0xAB, 1024).ToArray());
            File.WriteAllBytes(Path.Combine(package, "___diffgrams___", "app01.vmdk.2.11.1"), Enumerable.Repeat((byte)0xCD, 512).ToArray());
            // The capacity file holds 80 sectors, so the merge grows the disk to 80 × 512 = 40960
            // bytes.
            File.WriteAllText(Path.Combine(package, "app01.vmdk.capacity"), "80");
            // A second disk whose name ends with the first one's keeps its own grams.
            File.WriteAllBytes(Path.Combine(package, "data-app01.vmdk"), new byte[64 * 512]);
            File.WriteAllBytes(Path.Combine(package, "___diffgrams___", "data-app01.vmdk.1.20.1"), Enumerable.Repeat((byte)0xEF, 512).ToArray());

            var task = Operate(new TaskOperation { OperationType = PackageOperationType.MergeCloud, MachineName = "app01", Package = package });

            var disk = File.ReadAllBytes(Path.Combine(package, "app01.vmdk"));
            Assert.Equal(80 * 512, disk.Length);
            Assert.True(disk.Skip(10 * 512).Take(512).All(x => x == 0xAB));
            Assert.True(disk.Skip(11 * 512).Take(512).All(x => x == 0xCD));
            // Every sector outside 10–11 stays zero.
            Assert.True(disk.Take(10 * 512).Concat(disk.Skip(12 * 512)).All(x => x == 0));
            Assert.True(File.ReadAllBytes(Path.Combine(package, "data-app01.vmdk")).Skip(20 * 512).Take(512).All(x => x == 0xEF));
            // A successful merge removes the staging folder.
            Assert.False(Directory.Exists(Path.Combine(package, "___diffgrams___")));
            Assert.Null(StoreManager.Instance.Get<TaskOperation>(task.UniqueID));
            // A second merge before the CRC rebuild has run releases the package folder, however it ends.
            Directory.CreateDirectory(Path.Combine(package, "___diffgrams___"));
            // Record.Exception swallows whatever this merge throws; only the state it leaves
            // behind is checked.
            Record.Exception(() => Operate(new TaskOperation { OperationType = PackageOperationType.MergeCloud, MachineName = "app01", Package = package }));
            Assert.False(File.Exists(Path.Combine(package, "000__lock__000.lock")));
            // The merge left exactly one CRCRebuild task for this package folder.
            var rebuild = CaldeTiaServiceClient.Instance.GetPendingTasks().Single(x => x.OperationType == PackageOperationType.CRCRebuild && x.Package == package);
            new DataPackageService().Initialize().OperatePackage(rebuild);
            // The rebuild stores the default HashAlgorithm's hash of the merged disk as
            // app01.vmdk.diff under ___CRC___.
            Assert.Equal(System.Security.Cryptography.HashAlgorithm.Create().ComputeHash(disk), File.ReadAllBytes(Path.Combine(package, "___CRC___", "app01.vmdk.diff")));
            // A gram that can't be written, here one past the disk's end, fails the merge, so the
            // staged folder and the gram stay for a later merge.
            var unwritable = Path.Combine(package, "___diffgrams___", "app01.vmdk.1.90.1");
            // Recreates the staging folder, since the merge above may have removed it.
            Directory.CreateDirectory(Path.GetDirectoryName(unwritable));
            // Sector 90 lies past the 80-sector disk.
            File.WriteAllBytes(unwritable, new byte[512]);
            Operate(new TaskOperation { OperationType = PackageOperationType.MergeCloud, MachineName = "app01", Package = package });
            Assert.True(File.Exists(unwritable));
        }

        [Fact]
        public void DeduplicatedDriveMountsTakesAnInlinePublishClonesItAndUnmounts()
        {
            // A deduplicated drive X of 64 MiB, stored in the work folder; its Signature is a free
            // local URL.
            var share = StoreManager.Instance.Set(new NetworkShare { FileSystem = FileSystemType.DeduplicatedDrive, Letter = "X", Path = Path.Combine(_work, "dedup"), Signature = DesktopAgentTests.FreeUrl() + "/", ExpectedSize = 64 * 1024 * 1024 });
            var persistent = new PesistentDataPackageService();
            // The mount is a persistent task, run by the persistent service, which keeps one
            // worker alive for the drive.
            persistent.OperatePackage(CaldeTiaServiceClient.Instance.GetPendingTask(Enqueue(new TaskOperation { OperationType = PackageOperationType.DeduplicatedDiskMount, Persistent = true })));
            Assert.Equal(ShareStatus.Ready, StoreManager.Instance.Get<NetworkShare>(share.UniqueID).Status);
            Assert.Single(persistent.PersistingWorkers);

            var data = new byte[70000];
            new Random(3).NextBytes(data);
            StoreManager.Instance.Set(new VMachine { Name = "web02", GUID = "web02" });
            var run = Path.Combine(_work, "backup", "web02", "run1");
            Directory.CreateDirectory(run);
            File.WriteAllBytes(Path.Combine(run, "a.bin"), data);
            // With no drive letter here, the worker's folders under X: are made in the working folder.
            Operate(new TaskOperation { OperationType = PackageOperationType.BackupDataPublish, MachineName = "web02", WorkFolder = run, Package = Selriza.Windows.Serialization.Xml.ToString(new Publish { TargetFolder = "X:/published", InlineDeduplication = true }) });
            // Removes the working-folder X: copy that the comment above describes.
            Directory.Delete("X:", true);
            // The mounted drive is registered with the file system engine under X:\.
            var fs = (DeduplicatedFileSystem)FileSystemEngine.Instance.GetFileSystem(@"X:\");
            CaldeTiaServiceClient.Instance.DeduplicatedClone(@"X:\published\web02\run1\a.bin", @"X:\b.bin");
            // The clone request queues a persistent DeduplicatedFileClone task, which the same
            // persistent service runs.
            persistent.OperatePackage(PackageDistributionLists.GetPersistentPendingPackages().Single(x => x.OperationType == PackageOperationType.DeduplicatedFileClone));
            // b.bin holds the original data, so the clone came from the published file on the
            // drive.
            Assert.Equal(data, UserSpaceTests.ReadAll(fs, "b.bin"));

            new ServiceContract().UnmountDeduplicatedDrive(share);
            // The unmount request also arrives as a persistent task.
            persistent.OperatePackage(PackageDistributionLists.GetPersistentPendingPackages().Single(x => x.OperationType == PackageOperationType.DeduplicatedDiskUnMount));
            Assert.Null(FileSystemEngine.Instance.GetFileSystem(@"X:\"));
            Assert.Equal(ShareStatus.Offline, StoreManager.Instance.Get<NetworkShare>(share.UniqueID).Status);
            Assert.Empty(persistent.PersistingWorkers);
            // The share record is deleted, so later tests never see a mounted share.
            StoreManager.Instance.Delete<NetworkShare>(share.UniqueID);
        }

        [Fact]
        public void BackedUpDiskImageIsIndexedAndItsFilesRestored()
        {
            // The run folder's name serves as the run identifier in the index search below.
            var run = "13_12_2026_22_45_00";
            var disks = Path.Combine(_work, "backups", "vm-files", run);
            Directory.CreateDirectory(disks);
            DataServicesTests.CreateNtfsDisk(Path.Combine(disks, "disk1.vhd"), @"Docs\budget-plan.txt", new byte[] { 7, 8, 9 });
            var machine = new VMachine { Name = "vm-files", GUID = "vm-files", ParentID = StoreManager.Instance.Set(new InfrastructureNode { Name = "host1" }).UniqueID };
            // The machine's history points at the run folder that holds the disk.
            machine.Backups.Add(new BackupOperation { TargetFolder = disks });
            StoreManager.Instance.Set(machine);
            var config = CaldeTiaServiceClient.Instance.GetInstanceConfiguration();
            // The index is written under the work folder by way of the instance configuration.
            config.IndexPath = Path.Combine(_work, "index");
            Directory.CreateDirectory(config.IndexPath);
            CaldeTiaServiceClient.Instance.UpdateConfig(config);

            Operate(new TaskOperation { OperationType = PackageOperationType.Index, MachineName = "vm-files", Source = new List<string> { Path.Combine(disks, "disk1.vhd") } });
            // Searching machine, run and the term "budget" finds exactly one entry, the file.
            Assert.Equal("budget-plan.txt", Assert.Single(CaldeTiaServiceClient.Instance.SearchIndex("vm-files", run, "budget")).Name);

            SeedMailTemplates();
            // The run folder yields one root entry, the disk's partition, and its Docs folder is
            // taken as the entry to restore.
            var docs = CaldeTiaServiceClient.Instance.GetChildEntries(Assert.Single(CaldeTiaServiceClient.Instance.GetRootEntries(disks))).Single(x => x.Name == "Docs");
            var restore = new RestoreOperation { Name = "restore1", TargetMachine = "vm-files", TargetFolder = Path.Combine(_work, "restored"), FileNames = new List<VFileSystemEntry> { docs } };
            CaldeTiaServiceClient.Instance.Restore(restore);
            var task = CaldeTiaServiceClient.Instance.GetPendingTasks().Single(x => x.OperationType == PackageOperationType.LocalFilesRestore);
            new DataPackageService().Initialize().OperatePackage(task);

            // The files of a restored folder land directly in TargetFolder/restore name, without a
            // Docs level.
            Assert.Equal(new byte[] { 7, 8, 9 }, File.ReadAllBytes(Path.Combine(_work, "restored", "restore1", "budget-plan.txt")));
            Assert.DoesNotContain(CaldeTiaServiceClient.Instance.GetPendingTasks(), x => x.OperationType == PackageOperationType.LocalFilesRestore);
            Assert.Contains(CaldeTiaServiceClient.Instance.GetPendingMails(), x => x.Subject.StartsWith("[SUCCESSFUL] CaldeTia - Restore Report") && x.Body.Contains("vm-files: 1 restored to " + restore.TargetFolder + " ("));

            // A folder of the first of two partitions comes from that partition alone.
            var two = Path.Combine(_work, "backups", "vm-files", "14_12_2026_22_45_00");
            Directory.CreateDirectory(two);
            // The second disk holds two partitions, and the folder in partition 1 holds 7, 8, 9.
            DataServicesTests.CreateNtfsDisk(Path.Combine(two, "disk1.vhd"), @"Docs\budget-plan.txt", new byte[] { 7, 8, 9 }, new byte[] { 4, 5, 6 });
            var first = CaldeTiaServiceClient.Instance.GetRootEntries(two).Single(x => x.Name.EndsWith("Partition 1"));
            docs = CaldeTiaServiceClient.Instance.GetChildEntries(first).Single(x => x.Name == "Docs");
            CaldeTiaServiceClient.Instance.Restore(new RestoreOperation { Name = "restore2", TargetMachine = "vm-files", TargetFolder = restore.TargetFolder, FileNames = new List<VFileSystemEntry> { docs } });
            // Browsing keeps the disk open; the restore closes what it opens, not the collector.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            var browsing = OpenHandles(Path.Combine(two, "disk1.vhd"));
            new DataPackageService().Initialize().OperatePackage(CaldeTiaServiceClient.Instance.GetPendingTasks().Single(x => x.OperationType == PackageOperationType.LocalFilesRestore));
            // The restore leaves the handle count on the disk where browsing left it.
            Assert.Equal(browsing, OpenHandles(Path.Combine(two, "disk1.vhd")));
            // Only the file from partition 1 is restored, so the second partition's content is not
            // mixed in.
            Assert.Equal(new[] { "budget-plan.txt" }, Directory.GetFiles(Path.Combine(restore.TargetFolder, "restore2")).Select(Path.GetFileName));
            Assert.Equal(new byte[] { 7, 8, 9 }, File.ReadAllBytes(Path.Combine(restore.TargetFolder, "restore2", "budget-plan.txt")));
        }

        /// <summary>
        /// How many handles this process holds open on the file.
        /// </summary>
        internal static int OpenHandles(string file)
        {
            // Lists this process's descriptors in /proc. A line counts when its symlink target
            // equals the given path, so the path must be absolute and written the same way.
            var ls = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ls", "-l /proc/" + System.Diagnostics.Process.GetCurrentProcess().Id + "/fd") { UseShellExecute = false, RedirectStandardOutput = true });
            return ls.StandardOutput.ReadToEnd().Split('\n').Count(x => x.EndsWith(" -> " + file));
        }

        /// <summary>
        /// The machine is this computer through the desktop agent (its disk "X" is the image file
        /// "X" in the work folder), as DesktopAgentTests runs it.
        /// </summary>
        [Fact]
        public void BackupSetRunBacksUpTheMachineRollsHistoryAndEnqueuesItsTasks()
        {
            // A 1 MiB random image named X in the work folder stands for the agent's disk X.
            var image = new byte[1048576];
            new Random(5).NextBytes(image);
            File.WriteAllBytes(Path.Combine(_work, "X"), image);
            CaldeTiaServiceClient.Instance.UpdateConfig(new InstanceConfiguration { APIKey = "key-1" });
            // The agent reports to the host; it is killed in the finally block whatever the
            // outcome.
            var agent = DesktopAgentTests.StartAgent(DesktopAgentTests.FreeUrl(), _host.Url, _work);
            try
            {
                // The agent registers this computer with its machine name as the GUID.
                var machine = StoreManager.Instance.GetAll<VMachine>().Single(x => x.GUID == Environment.MachineName);
                var set = new BackupSet { Name = "nightly" };
                set.Target.Folder = Path.Combine(_work, "backups");
                // Cloud network 7 is checked again on the Store task below.
                set.Target.Cloud.TargetNetworkId = 7;
                set.Publishing = new Publish { Enabled = true, TargetFolder = Path.Combine(_work, "published") };
                set.Source.Items.Add(new BackupSourceItem { NodeId = machine.ParentID, VirtualMachineGUID = machine.GUID, DisksGUID = new List<string> { "X:\\" } });
                set = StoreManager.Instance.Set(set);
                // The old folder belongs to a successful backup of this set from ten days ago; the
                // run is expected to delete the folder and mark that backup Cleaned.
                var old = Path.Combine(_work, "backups", "old");
                Directory.CreateDirectory(old);
                // 1048576 / 1024 gives a size of 1024 KB.
                machine.Disks = new List<VDisk> { new VDisk { GUID = "X:\\", Label = "X", SizeInKB = image.Length / 1024 } };
                machine.Backups.Add(new BackupOperation { ParentID = set.UniqueID, BaseType = "BACKUP", Result = BackupOperationResult.Successful, TargetFolder = old, EndDate = DateTime.Now.AddDays(-10) });
                StoreManager.Instance.Set(machine);

                // The executor runs on its own thread so it can be bounded to four minutes and
                // aborted if it hangs.
                var executor = new Thread(new BackupExecutor(_work, set).Run);
                executor.Start();
                bool ended = executor.Join(TimeSpan.FromMinutes(4));
                if (!ended)
                    executor.Abort();
                Assert.True(ended, "executor still running");

                machine = StoreManager.Instance.Get<VMachine>(machine.UniqueID);
                Assert.False(Directory.Exists(old));
                Assert.True(machine.Backups.Single(x => x.TargetFolder == old).Cleaned);
                // The new run is the successful backup that has a BackupRunGUID; the old record
                // has none.
                var run = machine.Backups.Single(x => x.BackupRunGUID != null && x.Result == BackupOperationResult.Successful);
                // The disk lands as 1_X_machine.raw and matches the image byte for byte.
                Assert.Equal(image, File.ReadAllBytes(Path.Combine(run.TargetFolder, "1_X_" + Environment.MachineName + ".raw")));
                Assert.Equal(set.UniqueID, Serialization.Load<BackupOperation>(Path.Combine(run.TargetFolder, "operation.xml")).ParentID);
                Assert.Equal(machine.Name, Serialization.Load<VMachine>(Path.Combine(run.TargetFolder, "machine.xml")).Name);
                var tasks = CaldeTiaServiceClient.Instance.GetPendingTasks();
                // Store tasks carry the set's cloud network, and both tasks work on the new run
                // folder.
                Assert.Contains(tasks, x => x.OperationType == PackageOperationType.Store && x.WorkFolder == run.TargetFolder && x.TargetNetwork == 7);
                Assert.Contains(tasks, x => x.OperationType == PackageOperationType.BackupDataPublish && x.WorkFolder == run.TargetFolder);
            }
            finally
            {
                agent.Kill();
            }
        }

        /// <summary>
        /// The fixture's server stands as the cloud storage server, asked by a replicating server
        /// (here itself) to drop a machine's storage.
        /// </summary>
        [Fact]
        public void CloudStorageMachineDeleteDropsTheMachineFolder()
        {
            var config = CaldeTiaServiceClient.Instance.GetInstanceConfiguration();
            config.StorageFolder = Path.Combine(_work, "storage");
            CaldeTiaServiceClient.Instance.UpdateConfig(config);
            // The folder is web_02, while the delete names web.02; the assertion shows the dot is
            // matched by the underscore.
            Directory.CreateDirectory(Path.Combine(config.StorageFolder, "web_02"));
            File.WriteAllText(Path.Combine(config.StorageFolder, "web_02", "1_disk.vmdk"), "data");

            // A second client to the same host plays the storage side, and the shared instance is
            // passed as the replicating server.
            using (var storage = new CaldeTiaServiceClient().Configure(_host.Url))
                storage.DeleteRemoteStorageMachine(false, "web.02", CaldeTiaServiceClient.Instance);
            new DataPackageService().Initialize().OperatePackage(CaldeTiaServiceClient.Instance.GetPendingTasks().Single(x => x.OperationType == PackageOperationType.Delete));

            Assert.False(Directory.Exists(Path.Combine(config.StorageFolder, "web_02")));
            // Only the machine's folder goes; the storage folder itself stays.
            Assert.True(Directory.Exists(config.StorageFolder));
        }

        [Fact]
        public void SchedulerStartsDueBackupSetsPendingTasksAndThePersistentExecutor()
        {
            // Recording stand-ins for the three programs: each appends its name and arguments to a file
            // of its own, as they may run at the same time.
            foreach (var name in new[] { "CaldeTiaBackupExecutor", "DataPackageServiceExecutor", "PersistentPackageExecutor" })
            {
                var result = CodeDomProvider.CreateProvider("CSharp").CompileAssemblyFromSource(
                    new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(_work, name + ".exe") },
                    "class P { static void Main(string[] a) { System.IO.File.AppendAllText(@\"" + Path.Combine(_work, name + ".calls") + "\", \"" + name + " \" + string.Join(\" \", a) + \"\\n\"); } }");
                Assert.Empty(result.Errors);
            }

            // Dropping all tasks and sets leaves only the records seeded below for the Scheduler
            // to see.
            StoreManager.Instance.Drop<TaskOperation>();
            StoreManager.Instance.Drop<BackupSet>();
            var due = new BackupSet { Name = "due" };
            due.Schedule.StartMode = BackupSetStartMode.OnSchedule;
            due.Schedule.Days.SetFullWeek();
            due.Schedule.NextRun = DateTime.Now.AddMinutes(-1);
            due = StoreManager.Instance.Set(due);
            // This set's next run is an hour away, so it should not start.
            var later = new BackupSet { Name = "later" };
            later.Schedule.StartMode = BackupSetStartMode.OnSchedule;
            later.Schedule.NextRun = DateTime.Now.AddHours(1);
            later = StoreManager.Instance.Set(later);
            int task = Enqueue(new TaskOperation { OperationType = PackageOperationType.SystemCleanup, Name = "cleanup" });
            // A held task must not be started.
            int held = Enqueue(new TaskOperation { OperationType = PackageOperationType.IndexPathMigration, Hold = true });

            var scheduler = new Scheduler(_host.Url, _work, false);
            var thread = new Thread(scheduler.Run);
            thread.Start();
            // Polls every 250 ms, up to 120 times (30 seconds), until three .calls files each end
            // with a complete line.
            for (int i = 0; i < 120 && Directory.GetFiles(_work, "*.calls").Count(x => File.ReadAllText(x).EndsWith("\n")) < 3; i++)
                Thread.Sleep(250);
            // Abort ends the scheduling loop; Dispose then releases the scheduler.
            thread.Abort();
            scheduler.Dispose();

            var lines = Directory.GetFiles(_work, "*.calls").SelectMany(File.ReadAllLines).ToArray();
            Assert.Contains("CaldeTiaBackupExecutor " + due.UniqueID + " " + _host.Url, lines);
            Assert.Contains("DataPackageServiceExecutor " + task + " 0 " + _host.Url, lines);
            Assert.Contains("PersistentPackageExecutor " + _host.Url, lines);
            // Exactly three lines: the due set, the cleanup task with arguments id, 0 and URL, and
            // one persistent executor. Neither the later set nor the held task starts anything.
            Assert.Equal(3, lines.Length);
            // Starting the due set moves its next run into the future and leaves its status at
            // NeverStarted.
            Assert.True(StoreManager.Instance.Get<BackupSet>(due.UniqueID).NextRun > DateTime.Now);
            Assert.Equal(BackupOperationResult.NeverStarted, StoreManager.Instance.Get<BackupSet>(due.UniqueID).Status);
            // The tasks and sets are removed so they stay out of the shared store for later tests.
            CaldeTiaServiceClient.Instance.DeleteTask(task);
            CaldeTiaServiceClient.Instance.DeleteTask(held);
            StoreManager.Instance.Delete<BackupSet>(due.UniqueID);
            StoreManager.Instance.Delete<BackupSet>(later.UniqueID);
        }
    }
}
