/*
 * Uploads package data to a remote cloud service and records the result on the machine, as a base
 * for specific cloud workers. ConfigureCloudInformation must run before ConfigureRemoteServer,
 * which uses CloudInfo to check quota, wait for the remote cloud, read the parts index and lock
 * the cloud. InitializePooledUploader must run before EnqueuePackage. Packages are then buffered
 * and handed to the uploader in batches, and the caller blocks when too many batches are pending.
 * Progress events add up the uploaded bytes and report a percentage. FinishTransfer writes the
 * outcome to the machine's cloud status and deletes the parts folder only on success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Selriza.Logging.Messaging;
using CaldeTia.DataModel;
using CaldeTia.DataModel.Extensions;
using CaldeTia.DataServices.Client;
using CaldeTia.Localization;
using CaldeTia.Localization.Helpers;
using CaldeTia.Server.Workers.Backup;
using CaldeTia.Server.Workers.Network;

namespace CaldeTia.Server.Workers.DataPackage.Workers.Cloud {
    public class GenericCloudWorker : GenericPackageTargetWorker {

        #region Work

        /// <summary>
        /// This is overriden by all workers.
        ///  Base type here will just return true.
        /// </summary>
        /// <returns></returns>
        public override bool WorkPackage() { return true; }

        /// <summary>
        /// While this base worker runs, the machine status it reports is Ready.
        /// </summary>
        protected override VMachineStatusType GetOperationMachineStatus() {
            return VMachineStatusType.Ready;
        }

        #endregion

        #region "Common attributes."

        public IPooledUploader Uploader;
        public Thread UploaderThread;
        public bool StagingMode;
        public string CurrentFile = string.Empty;

        public long UploadSize;
        /// <summary>
        /// Last whole percentage that was reported; a new message is sent only when this value
        /// changes or an update is forced.
        /// </summary>
        public long UploadPerc;

        public UploadMode CurrentMode;
        /// <summary>
        /// Set by WaitForPendingUploads so the next progress report is sent even if the percentage
        /// has not moved.
        /// </summary>
        public bool ForcePercUpdate;

        public decimal Speed;
        public decimal LastSpeed;
        /// <summary>
        /// Set when the worker is constructed; the transfer speed in progress messages is measured
        /// from here.
        /// </summary>
        public DateTime UploadStart = DateTime.Now;

        public string SnapshotName = string.Empty;
        public int AddedPackages;

        public CaldeTiaServiceClient RemoteServer;
        public License RemoteLicense;
        public CloudDataInformation CloudInfo;
        public int PartsIndex;
        /// <summary>
        /// Keeps the parts index read from the server, because PartsIndex itself may advance;
        /// AnnounceOperationDetails reports this starting value.
        /// </summary>
        public int PartsIndexStart;

        public List<CloudPackage> Packages = new List<CloudPackage>();
        #endregion

        #region "General"

        /// <summary>
        /// Builds the identity the remote server uses to find this instance's cloud area, from the
        /// instance license and the machine name.
        /// </summary>
        public virtual void ConfigureCloudInformation() {
            //Configure CloudInfo
            CloudInfo = new CloudDataInformation() {
                Serial = InstanceLicense.Serial,
                InstanceName = InstanceLicense.InstanceName,
                MachineName = Machine.Name,
            };
            if (Operation.IsDisasterRecovery) {
                CloudInfo.Type = TargetElementType.RemoteSource;
            }
            else {
                CloudInfo.Type = TargetElementType.FullPackage;
            }
        }
        /// <summary>
        /// Steps run in this order: connect and fetch the license, check quota, wait until the
        /// remote cloud is free, read the parts index, lock the cloud, then stamp the start time.
        /// </summary>
        public virtual void ConfigureRemoteServer() {
            //Configure Remote
            RemoteServer = new CaldeTiaServiceClient();
            RemoteServer.Configure(Url);
            RemoteLicense = RemoteServer.GetLicenseData();

            #region Quota
            Operation.Quota = (long)InstanceLicense.CloudQuota;
            // A CloudQuota of zero means no quota, so the usage check is skipped.
            if (InstanceLicense.CloudQuota != 0) {
                long msize = RemoteServer.GetUsedCloudQuota(CloudInfo.ToAuth(CaldeTia.DataStore.Data.Security.EncryptString(InstanceLicense.ToPackage(), RemoteLicense.UserCompany, RemoteLicense.UserFullName)));
                // Bytes are converted to whole GiB by integer division, so 5.9 GiB becomes 5.
                msize = msize / 1024 / 1024 / 1024;
                // Usage as a percent of quota, for example 150 used of a 200 quota gives 150 / 2.0
                // = 75.
                Operation.UsedQuota = (msize / (InstanceLicense.CloudQuota / 100d));
                // Above 115 percent the job fails for good. From over 100 up to 115 percent it
                // only warns, so a quota of 100 with 110 used still runs.
                if (Operation.UsedQuota > 115) {
                    Operation.DefinitiveFail = true;
                    throw new Exception("Cloud quota exceeded.");
                }
                else if(Operation.UsedQuota > 100) {
                    SendMessage(MessageType.Warning, LocalizationManager.Instance.GetStringFormat("CLOUD_QUOTAWARN", Operation.UsedQuota.ToString("0.00"), InstanceLicense.CloudQuota.ToString("#,###")));
                }
                else {
                    SendMessage(MessageType.Ok, LocalizationManager.Instance.GetStringFormat("CLOUD_GOOD_QUOTA", Operation.UsedQuota.ToString("0.00"), InstanceLicense.CloudQuota.ToString("#,###")));
                }
            }
            else {
                SendMessage(MessageType.Ok, LocalizationManager.Instance["CLOUD_NO_QUOTA"]);
            }
            #endregion

            SendMessage(MessageType.Ok, LocalizationManager.Instance.GetStringFormat("WORKER_FULL_JOB", UserDataPresenter.GetSize(WorkloadSize)));

            #region Wait for remote server
            // After the unlock request, the server is polled every 10 seconds for as long as it
            // reports the cloud as operating, with no time limit.
            RemoteServer.TryUnlockCloud(CloudInfo);
            while (RemoteServer.CloudIsOperating(CloudInfo)) {
                SendMessage(MessageType.Ok, LocalizationManager.Instance["WORKER_WAITING_GREENLIGHT"]);
                Thread.Sleep(10000);
            }
            #endregion

            #region First part index.
            SendMessage(MessageType.Ok, "Retrieving transaction parts index from remote server.");
            PartsIndex = RemoteServer.GetRemoteCloudPartsIndex(CloudInfo);
            PartsIndexStart = PartsIndex;
            #endregion

            SendMessage(MessageType.Ok, "Locking cloud folder to full access.");
            RemoteServer.LockCloud(CloudInfo);
            Operation.Result.Start = DateTime.Now;
        }

        #endregion

        #region "Uploader worker"
        /// <summary>
        /// This method must be called only once during the backup shard life cycle.
        /// </summary>
        public virtual void InitializePooledUploader(CaldeTiaServiceClient targetserver) {
            //Initialize uploader.
            Uploader = new DirectUploader(0, targetserver.EndpointURL);

            // The handler is attached before Run, so events raised once the uploader runs reach
            // OnPoolUploadProgress.
            Uploader.PoolUploadProgress += new PoolProgressHandler(OnPoolUploadProgress);
            // The configured idle value is announced in seconds by AnnounceOperationDetails.
            Uploader.IdleLatency = InstanceConfig.MaxDeliveryNetworkIdle;
            Uploader.IdleLatencyMultiplier = 1000;
            Uploader.MaxPoolPackageSize = InstanceConfig.MaxDeliveryPackageSize;
            Uploader.Run();
        }
        public virtual void OnPoolUploadProgress(IPooledUploader sender, int datagramlength) {
            UploadSize += datagramlength;
            // Bytes are still counted when WorkloadSize is zero, but no percentage is computed.
            if (WorkloadSize == 0) { return; }
            UpdateProgress();
        }
        /// <summary>
        /// Nothing is reported while the machine status is Ready. Otherwise the percentage is
        /// uploaded over workload, for example 250 MB of 1000 MB gives 250 / 10 = 25.
        /// </summary>
        public virtual void UpdateProgress() {
            if (VMachine.GetStatus(Machine) == VMachineStatusType.Ready) {
                return;
            }
            #region Send progress
            double v, c;
            c = UploadSize;
            v = WorkloadSize;
            long o = (long)(c / (v / 100));
            if (o != UploadPerc || ForcePercUpdate) {
                UploadPerc = o;
                SendMessage(MessageType.Ok, LocalizationManager.Instance.GetStringFormat("CLOUD_DATA_UPLOADING", CurrentFile, UserDataPresenter.SplitCamelCase(CurrentMode.ToString()).ToLower(), UserDataPresenter.GetSize(UploadSize), UserDataPresenter.GetSize(WorkloadSize), UserDataPresenter.GetTransferSpeed(UploadSize, DateTime.Now.Subtract(UploadStart))), (int)UploadPerc);
                #region Memory issues
                // Forces a garbage collection on every report whose percentage is a multiple of
                // 10, forced reports included.
                if (UploadPerc % 10 == 0) {
                    GC.Collect();
                }
                #endregion
                ForcePercUpdate = false;
            }
            #endregion
        }
        /// <summary>
        /// Delivery starts once the buffer holds more than MaxPoolPackageSize items, so with a
        /// limit of 10 the 11th package triggers it.
        /// </summary>
        public virtual void EnqueuePackage(CloudPackage package) {
            Packages.Add(package);
            if (Packages.Count > Uploader.MaxPoolPackageSize) {
                DeliverPackages();
            }
        }
        /// <summary>
        /// Hands the whole buffer to the uploader as one batch and empties the buffer.
        /// AddedPackages counts batches, not packages.
        /// </summary>
        public virtual void DeliverPackages() {
            if (Packages.Count == 0) {
                return;
            }
            Uploader.AddWorkItem(CloudInfo, Packages);
            AddedPackages++;
            Packages.Clear();
            // Once more batches than MaxDeliveryQueueSize are pending, the caller blocks until the
            // uploader is idle.
            if (AddedPackages > InstanceConfig.MaxDeliveryQueueSize) {
                WaitForPendingUploads();
            }
        }
        public virtual void WaitForPendingUploads() {
            int i = 0;
            Out.WriteLine("WAIT>>[" + AddedPackages.ToString() + "]");


            // Polls every 2 seconds. Every 15th poll, about 30 seconds, forces the next progress
            // event to send a message even if the percentage is unchanged.
            while (Uploader.IsWorking()) {
                Thread.Sleep(new TimeSpan(0, 0, 2));
                i++;
                #region Memory issues
                if (i % 15 == 0) {
                    ForcePercUpdate = true;
                }
                #endregion
            }
            // The batch count restarts only after the uploader has drained.
            AddedPackages = 0;
            Out.WriteLine("DONE");
            ForcePercUpdate = true;
        }
        public virtual void AnnounceOperationDetails() {
            SendMessage(MessageType.Ok, LocalizationManager.Instance.GetStringFormat("START_POOL_UPLOAD"));
            SendMessage(MessageType.Ok, "Upload parts start index is " + PartsIndexStart.ToString("#,##0") + ".");
            SendMessage(MessageType.Ok, "Upload queue Network Idle will be " + InstanceConfig.MaxDeliveryNetworkIdle.ToString() + " seconds.");
        }

        #endregion

        #region "File system operations"
        /// <summary>
        /// TargetFolder is the folder locked before upload. PartsFolder is deleted after a
        /// successful transfer.
        /// </summary>
        public string TargetFolder = String.Empty;
        public string PartsFolder = String.Empty;

        public virtual void LockFileFolderBeforeUpload() {
            #region QueueLock workfolder
            LockLocalFilesFolder();
            #endregion
        }
        public virtual void LockLocalFilesFolder() {
            SendMessage(LocalizationManager.Instance["WORKER_CHECKING"]);
            // Blocks until any other lock on the folder is released, then locks it with a key
            // built from the operation type and unique ID.
            CaldeTia.IO.Helpers.WaitForUnlockThenLock(TargetFolder, Operation.OperationType + "-" + Operation.UniqueID);
        }
        #endregion

        #region "Finalization"
        /// <summary>
        /// The cloud status entry is chosen by the disaster-recovery flag. Network ID and total
        /// size are written only when Share and Sizes are present.
        /// </summary>
        protected virtual void FinishTransfer(BackupOperationResult result) {
            Machine.Status.GetCloud(Operation.IsDisasterRecovery).Result = result;
            Machine.Status.GetCloud(Operation.IsDisasterRecovery).LastUpdate = DateTime.Now;
            if (Share != null) {
                Machine.Status.GetCloud(Operation.IsDisasterRecovery).NetworkId = Share.UniqueID;
            }
            if (Sizes != null) {
                Machine.Status.GetCloud(Operation.IsDisasterRecovery).Size = (float)Sizes.Sum();
            }

            if (result == BackupOperationResult.Successful) {
                Machine.SetState(VMachineStatusType.Ready);
            }
            else {
                #region Annotate machine
                // On failure the machine is marked Interrupted, and the fail message is attached
                // only when one exists.
                Machine.Status.Current = VMachineStatusType.Interrupted;
                if (!String.IsNullOrEmpty(Operation.FailMessage)) {
                    Machine.Status.Message = ("Cloud : " + Operation.FailMessage);
                }
                #endregion
            }

            DropParts(result);
        }
        /// <summary>
        /// Called upon backupshard end.
        /// </summary>
        protected virtual void DropParts(BackupOperationResult result) {
            // Parts are kept after a failed transfer, but the machine is saved on both paths.
            if (result == BackupOperationResult.Successful) {
                CaldeTia.IO.Helpers.DropFolder(PartsFolder);
            }
            SaveMachine();
        }
        #endregion
    }
}
