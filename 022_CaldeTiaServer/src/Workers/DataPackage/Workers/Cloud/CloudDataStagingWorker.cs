/*
 * Stages a backup to local disk instead of sending it to the cloud, then hands the staged files to
 * a later upload task. InitializePooledUploader builds a per-operation folder under the package
 * and points a StagingDataWriter at it, and the base WorkPackage runs with StagingMode on. On
 * success, every staged file is compressed with the lz4 tool and a Critical upload task is queued
 * for the folder, carrying the skipped and total sizes. On failure, the folder is deleted.
 * Progress comes from the writer's callback and is throttled so unchanged percentages are reported
 * only occasionally.
 */
using System;
using System.Linq;
using CaldeTia.DataServices;
using CaldeTia.DataServices.Client;
using CaldeTia.Server.Workers.Network;
using CaldeTia.DataModel;
using System.IO;
using System.Threading;
using CaldeTia.IO;
using CaldeTia.Localization.Helpers;
using System.ServiceModel;
using CaldeTia.DataStore.Data;
using System.Data.SqlTypes;
using CaldeTia.Localization;
using Selriza.Portable.Extensions;

namespace CaldeTia.Server.Workers.DataPackage.Workers.Cloud
{
    public class CloudDataStagingWorker : CaldeTia.Server.Workers.DataPackage.Workers.Cloud.FullUploadCloudWorker
    {
        /// <summary>
        /// Empty until InitializePooledUploader runs; WorkPackage's compression, upload task and
        /// cleanup all use this path.
        /// </summary>
        private string _stagingFolder=string.Empty;
        /// <summary>
        /// Counts progress calls whose percentage did not change, so UpdateProgress can skip most
        /// of them.
        /// </summary>
        private int _updateCount=0;

        public override bool WorkPackage()
        {
            // Must be set before base.WorkPackage runs, which does the actual staging.
            base.StagingMode = true;
            bool result=base.WorkPackage();
            if (result)
            {
                this.SendMessage("Staging successful. Compressing all pending files.");
                FileInfo fi;
                string newdestination;
                long original;
                // GetFiles returns a fixed array before the loop starts, so the new .lz4 files
                // written inside the loop are not compressed again.
                foreach (string f in Directory.GetFiles(this._stagingFolder))
                {
                    fi = new FileInfo(f);
                    original = fi.Length;
                    newdestination = f + ".lz4";
                    this.SendMessage("Compressing " + f);
                    // Runs the lz4 executable from StartupPath, quoting both paths for spaces; the
                    // original file is dropped right after, leaving only the .lz4 copy.
                    CaldeTia.IO.Helpers.StartProcess(base.StartupPath, "lz4", "\"" + f + "\" \"" + newdestination + "\"", true);
                    CaldeTia.IO.Helpers.DropFile(f);
                    this.SendMessage(f + " compressed from " + UserDataPresenter.GetSize(original) + " to " + UserDataPresenter.GetSize(new FileInfo(newdestination).Length) + ".");
                }
                this.SendMessage("Submitting final upload task. " + UserDataPresenter.GetSize(this.SkippedSize) + " of data skipped of " + UserDataPresenter.GetSize(this.WorkloadSize) + " total.");
                CaldeTiaServiceClient client = CaldeTiaServiceClient.Instance;
                // The staging folder becomes the upload task's WorkFolder, and Result carries this
                // run's skipped and total sizes so the later task can report the original figures.
                client.EnqueueTask(new TaskOperation()
                {
                    OperationType = PackageOperationType.Upload,
                    WorkFolder = this._stagingFolder,
                    MachineName = Operation.MachineName,
                    TargetNetwork = Operation.TargetNetwork,
                    ParentBackupId = Operation.ParentBackupId,
                    ParentBackupRunGUID = Operation.ParentBackupRunGUID,
                    OptimizationData = Operation.OptimizationData,
                    IsDisasterRecovery = Operation.IsDisasterRecovery,
                    Priority = OperationPriority.Critical,
                    AlertMailing = Operation.AlertMailing,
                    Source = Operation.Source,
                    Result = new DataModel.OperationStatistic()
                        {
                            SkippedSize = this.SkippedSize,
                            Size = this.WorkloadSize
                        }
                });
            }
            else
            {
                this.SendMessage(Selriza.Logging.Messaging.MessageType.Error, "Staging failed. Removing staging folder " + this._stagingFolder + ".");
                // A failed run leaves no staging folder behind and queues no upload task.
                CaldeTia.IO.Helpers.DropFolder(this._stagingFolder);
            }
            if (result)
            {
                // Execution is completed only when staging succeeded.
                this.CompleteExecution();
            }
            return result;
        }
        protected override void FinishTransfer(CaldeTia.DataModel.BackupOperationResult result)
        {
            // Only drops parts; nothing is sent anywhere at the end of a staging transfer.
            this.DropParts(result);
        }
        public override void AnnounceOperationDetails()
        {
            this.SendMessage(Selriza.Logging.Messaging.MessageType.Message, "Starting staging operations on files");
        }
        public override void InitializePooledUploader(CaldeTiaServiceClient targetserver)
        {
            this._stagingFolder = System.IO.Path.Combine(Operation.Package, "__frames_staging__");
            // Example: Package "D:\pkg", UniqueID "42" and MachineName "vm.host.local" give
            // D:\pkg\__frames_staging__\42-vm_host_local; dots in the machine name become
            // underscores. The targetserver argument is not used.
            this._stagingFolder = System.IO.Path.Combine(this._stagingFolder, Operation.UniqueID + "-" + Operation.MachineName.Replace(".", "_"));

            SendMessage("Creating folder " + this._stagingFolder + ".");
            CaldeTia.IO.Helpers.EnsureFolder(this._stagingFolder);

            this.Uploader = new StagingDataWriter(this._stagingFolder);

            // Every write the staging writer reports feeds UploadSize through this handler.
            this.Uploader.PoolUploadProgress += new PoolProgressHandler(this.OnDiskPoolUploadProgress);

        }

        private void OnDiskPoolUploadProgress(IPooledUploader sender, int datagramlength)
        {
            this.UploadSize += datagramlength;
            // With a zero workload there is no percentage to compute, so only UploadSize grows.
            if (this.WorkloadSize == 0)
            {
                return;
            }
            this.UpdateProgress();
        }
        public override void UpdateProgress()
        {
            // No progress is reported while the machine is in Cloud status.
            if (DataModel.VMachine.GetStatus(Machine) == VMachineStatusType.Cloud)
                return;

            // The workload is divided by 100 first. Example: UploadSize 5,000,000 of WorkloadSize
            // 20,000,000 gives 5,000,000 / 200,000 = 25.
            long currentPerc = this.UploadSize / (this.WorkloadSize / 100);
            // When the percentage is unchanged, only every 256th call gets through. After a
            // message the counter is 1, calls with counts 1 to 255 return, and the call that sees
            // 256 sends and resets it.
            if (currentPerc == this.UploadPerc && (_updateCount++ % 256 != 0))
                return;

            _updateCount = 1;
            this.UploadPerc = (long)currentPerc;
            this.SendMessage(Selriza.Logging.Messaging.MessageType.Message, LocalizationManager.Instance.GetStringFormat("CLOUD_DATA_STAGING", this.CurrentFile, UserDataPresenter.SplitCamelCase(this.CurrentMode.ToString()).ToLower(), UserDataPresenter.GetSize(this.UploadSize), UserDataPresenter.GetSize(this.WorkloadSize), UserDataPresenter.GetTransferSpeed(this.UploadSize, DateTime.Now.Subtract(this.UploadStart))), (int)this.UploadPerc, false);

            // Forces a garbage collection whenever a message is sent at a multiple of ten percent.
            if (this.UploadPerc % 10 == 0)
                GC.Collect();
        }
        /// <summary>
        /// Left empty, so calls during staging return at once.
        /// </summary>
        public override void WaitForPooledThread()
        {
        }
        public override void WaitForPendingUploads()
        {
        }
        public override void ConfigureRemoteServer()
        {
            this.RemoteServer = new CaldeTiaServiceClient();
            this.RemoteServer.Configure(this.Url);
            this.RemoteLicense = this.RemoteServer.GetLicenseData();
            // Unlocks the cloud entry before polling it.
            this.RemoteServer.TryUnlockCloud(this.CloudInfo);

            // Polls every 10 seconds with no limit until the remote server reports the cloud no
            // longer operating.
            while (this.RemoteServer.CloudIsOperating(this.CloudInfo))
            {
                this.SendMessage(Selriza.Logging.Messaging.MessageType.Message, LocalizationManager.Instance["WORKER_WAITING_GREENLIGHT"], 0);
                Thread.Sleep(10000);
            }
        }
        public override void RollbackCloud(CaldeTiaServiceClient targetserver)
        {
        }

        protected override VMachineStatusType GetOperationMachineStatus()
        {
            // Marks the machine as Staging for the duration of this operation.
            return VMachineStatusType.Staging;
        }
    }

}
