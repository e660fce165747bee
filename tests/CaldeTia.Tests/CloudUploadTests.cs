using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CaldeTia.DataModel;
using CaldeTia.DataServices.Client;
using CaldeTia.DataStore;
using CaldeTia.Server.Workers.DataPackage;
using CaldeTia.Server.Workers.Network;
using Xunit;

namespace CaldeTia.Tests
{
    /// <summary>
    /// Cloud replication from the staged folder on: the fixture's server is both the replicating
    /// server and its cloud storage server (registered as cloudy registers it).
    /// </summary>
    public class CloudUploadTests : IClassFixture<DataServicesTests.Host>, IDisposable
    {
        private readonly DataServicesTests.Host _host;
        private readonly string _work = Path.Combine(Path.GetTempPath(), "CaldeTiaCloudUpload_" + Guid.NewGuid().ToString("N"));

        public CloudUploadTests(DataServicesTests.Host fixture)
        {
            _host = fixture;
            StoreManager.Instance.Set(new License { TypeName = "Enterprise", InstanceName = "alpha", Serial = "S-1", UserCompany = "Example", UserFullName = "Ops", Features = new List<string> { "ENTERPRISE_CLOUD", "CLOUD" } });
            CaldeTiaServiceClient.Instance.Configure(_host.Url);
        }

        public void Dispose()
        {
            try { Directory.Delete(_work, true); } catch { }
        }

        /// <summary>
        /// Begins where CloudDataStagingWorker leaves off, past the licence back office's check: a
        /// disk staged by StagingDataWriter in whole 1 MiB blocks, as a first upload stages it,
        /// then compressed by lz4.
        /// </summary>
        [Fact]
        public void StagedFolderIsUploadedAndMergedIntoTheCloudStorage()
        {
            var client = CaldeTiaServiceClient.Instance;
            Assert.Equal(string.Empty, client.SetCloudStoragePath(Path.Combine(_work, "storage")));
            var share = client.GetServerAsCloudShare(client.GetCloudToken());
            share.Signature = _host.Url;
            client.UpdateDisk(share);
            StoreManager.Instance.Set(new VMachine { Name = "vm1", GUID = "vm1" });

            var disk = new byte[5 * 1048576 + 4096];
            new Random(4).NextBytes(disk);
            var staged = Path.Combine(_work, "__frames_staging__", "1-vm1");
            Directory.CreateDirectory(staged);
            var writer = new StagingDataWriter(staged);
            for (int pos = 0; pos < disk.Length; pos += 1048576)
            {
                var part = disk.Skip(pos).Take(1048576).ToArray();
                writer.AddWorkItem(null, new[] { CloudPackage.CreatePackage(part, (ulong)pos, false, false, part.Length, true, "1_disk.vmdk") });
            }
            writer.End();
            // Compressed as CloudDataStagingWorker compresses the staged files.
            foreach (var f in Directory.GetFiles(staged))
            {
                CaldeTia.IO.Helpers.StartProcess(AppDomain.CurrentDomain.BaseDirectory, "lz4", "\"" + f + "\" \"" + f + ".lz4\"", true);
                File.Delete(f);
            }

            client.EnqueueTask(new TaskOperation { OperationType = PackageOperationType.Upload, WorkFolder = staged, MachineName = "vm1", TargetNetwork = client.GetCloudNetworkShares().Single(x => x.Signature == _host.Url).UniqueID, Priority = OperationPriority.Critical, Result = new OperationStatistic { Size = disk.Length } });
            new DataPackageService().Initialize().OperatePackage(client.GetPendingTasks().Single(x => x.OperationType == PackageOperationType.Upload));
            Assert.False(Directory.Exists(staged));
            Assert.Equal(disk.Length, StoreManager.Instance.GetAll<VMachine>().Single(x => x.Name == "vm1").Status.GetCloud(false).Size);

            new DataPackageService().Initialize().OperatePackage(client.GetPendingTasks().Single(x => x.OperationType == PackageOperationType.PackageCompleted));
            var machine = Path.Combine(_work, "storage", "alpha", "vm1");
            Assert.Equal(disk, File.ReadAllBytes(Path.Combine(machine, "1_disk.vmdk")));
            Assert.False(Directory.Exists(Path.Combine(machine, "___packed____")));

            // A later staged folder holding a stray short non-.lz4 file that cannot be read as a
            // diff stream: the job fails, keeps the file and commits nothing.
            var stray = Path.Combine(staged, "notes.txt");
            Directory.CreateDirectory(staged);
            File.WriteAllText(stray, "stray");
            client.EnqueueTask(new TaskOperation { OperationType = PackageOperationType.Upload, WorkFolder = staged, MachineName = "vm1", TargetNetwork = client.GetCloudNetworkShares().Single(x => x.Signature == _host.Url).UniqueID, Priority = OperationPriority.Critical, Result = new OperationStatistic { Size = 5 } });
            new DataPackageService().Initialize().OperatePackage(client.GetPendingTasks().Single(x => x.OperationType == PackageOperationType.Upload));
            Assert.True(File.Exists(stray));
            Assert.DoesNotContain(client.GetPendingTasks(), x => x.OperationType == PackageOperationType.PackageCompleted);
        }
    }
}
