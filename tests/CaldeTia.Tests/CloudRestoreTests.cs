using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CaldeTia.DataModel;
using CaldeTia.DataServices.Client;
using CaldeTia.DataStore;
using CaldeTia.DataStore.Data;
using CaldeTia.Server.Workers.DataPackage;
using Xunit;

namespace CaldeTia.Tests
{
    /// <summary>
    /// 022's cloud restores. The fixture's server is the cloud storage server, its storage holding
    /// the machine "vm.c1" of instance "alpha" as a finished upload and merge leave it, and it is
    /// also the replicating server that restores from it through its cloud share.
    /// </summary>
    public class CloudRestoreTests : IClassFixture<DataServicesTests.Host>, IDisposable
    {
        private readonly string _work = Path.Combine(Path.GetTempPath(), "CaldeTiaCloudRestore_" + Guid.NewGuid().ToString("N"));
        private readonly string _stored;
        private readonly NetworkShare _share;
        private readonly string _url;

        public CloudRestoreTests(DataServicesTests.Host fixture)
        {
            if (StoreManager.Instance.GetAll<License>().Count == 0)
                StoreManager.Instance.Set(new License { TypeName = "Enterprise", InstanceName = "alpha", Serial = "S-1" });
            if (!StoreManager.Instance.GetAll<VMachine>().Any(x => x.Name == "vm.c1"))
                StoreManager.Instance.Set(new VMachine { Name = "vm.c1", GUID = "vm.c1" });
            CaldeTiaServiceClient.Instance.Configure(_url = fixture.Url);
            CaldeTiaServiceClient.Instance.SetCloudStoragePath(Path.Combine(_work, "storage"));
            _share = StoreManager.Instance.Set(new NetworkShare { FileSystem = FileSystemType.CaldeTiaCloud, Path = "alpha Cloud Facility", Signature = fixture.Url });

            _stored = Path.Combine(_work, "storage", "alpha", "vm_c1");
            Directory.CreateDirectory(Path.Combine(_stored, "___CRC___"));
            File.WriteAllText(Path.Combine(_stored, "___CRC___", "disk1.vhd.chid"), "52");
            DataServicesTests.CreateNtfsDisk(Path.Combine(_stored, "disk1.vhd"), @"Docs\plan.txt", new byte[] { 7, 8, 9 });
        }

        public void Dispose()
        {
            try { Directory.Delete(_work, true); } catch { }
        }

        /// <summary>
        /// Enqueues the task through the service and operates it as the package executor does; the
        /// package is the restore encrypted with the machine's name, as both workers read it. The
        /// executor's client is new, with no cloud shares cached from earlier tasks.
        /// </summary>
        private void Operate(PackageOperationType type, RestoreOperation restore, string folder)
        {
            CaldeTiaServiceClient.Instance.EnqueueTask(new TaskOperation { OperationType = type, MachineName = "vm.c1", TargetNetwork = _share.UniqueID, Source = new List<string> { folder }, Package = Security.EncryptString(StoreManager.Instance.Serialize(restore), "vm.c1", "vm.c1") });
            var task = CaldeTiaServiceClient.Instance.GetPendingTasks().Single(x => x.OperationType == type);
            CaldeTiaServiceClient.ShutDown();
            CaldeTiaServiceClient.Instance.Configure(_url);
            new DataPackageService().Initialize().OperatePackage(task);
        }

        [Fact]
        public void CloudFilesRestoreBringsTheChosenFilesIntoTheFolder()
        {
            var docs = CaldeTiaServiceClient.Instance.GetChildEntries(Assert.Single(CaldeTiaServiceClient.Instance.GetRootEntries(_stored))).Single(x => x.Name == "Docs");
            var target = Path.Combine(_work, "restored");
            Directory.CreateDirectory(target);

            Operate(PackageOperationType.CloudFilesRestore, new RestoreOperation { SourceFolder = _stored, FileNames = new List<VFileSystemEntry> { docs } }, target);

            Assert.Equal(new byte[] { 7, 8, 9 }, File.ReadAllBytes(Path.Combine(target, "Docs", "plan.txt")));
            Assert.Equal(new[] { Path.Combine(target, "Docs") }, Directory.GetFileSystemEntries(target));
            Assert.Empty(CaldeTiaServiceClient.Instance.GetPendingTasks());
        }

        [Fact]
        public void CloudMachineRestoreDownloadsTheStoredDisksAndQueuesTheirRestore()
        {
            // Browsing the cloud copy first leaves its image open in the service.
            Assert.Single(CaldeTiaServiceClient.Instance.GetRootEntries(_stored));
            Operate(PackageOperationType.CloudMachineRestore, new RestoreOperation { Name = "cloud1", TargetMachine = "vm.c1", TargetFolder = Path.Combine(_work, "restored") }, _work);

            var task = Assert.Single(CaldeTiaServiceClient.Instance.GetPendingTasks());
            Assert.Equal(PackageOperationType.LocalFullMachineRestore, task.OperationType);
            var queued = StoreManager.Instance.Deserialize<RestoreOperation>(task.Package);
            Assert.Equal(File.ReadAllBytes(Path.Combine(_stored, "disk1.vhd")), File.ReadAllBytes(Path.Combine(queued.SourceFolder, "disk1.vhd")));
            Assert.Equal(new[] { Path.Combine(queued.SourceFolder, "disk1.vhd") }, Directory.GetFileSystemEntries(queued.SourceFolder));
            CaldeTiaServiceClient.Instance.DeleteTask(task.UniqueID);
            Directory.Delete(Path.Combine(CaldeTia.IO.Helpers.GetBestDriveFolder(), "__caldetia__"), true);
        }
    }
}
