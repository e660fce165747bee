/*
 * Picks a worker for a task operation from the operation's type, then initializes it with the
 * operation and its target cloud network share. First the share is found by matching the
 * operation's TargetNetwork against UniqueID in the list from the service client, and it may be
 * null when none matches. Each call builds a fresh worker, so no worker state carries over between
 * operations. Some operation types share one worker class. A type with no case leaves the worker
 * null, and null is returned without initialization.
 */
using System.Linq;
using CaldeTia.DataModel;
using CaldeTia.DataServices.Client;
using CaldeTia.Server.Workers.DataPackage.Workers.Disk;
using CaldeTia.Server.Workers.DataPackage.Workers.Restore;
using CaldeTia.Server.Workers.DataPackage.Workers.Cloud;
using CaldeTia.Server.Workers.DataPackage.Workers.Indexing;
using CaldeTia.Server.Workers.DataPackage.Workers.Maintenance;

namespace CaldeTia.Server.Workers.DataPackage
{
    public class PackageTargetFactory
    {
        /// <summary>
        /// Takes one operation and returns the initialized worker for it, or null when its
        /// OperationType has no case below.
        /// </summary>
        public static IPackageTargetWorker GetPackageTargetWorker(TaskOperation operation)
        {

            // The share list is fetched on every call, before the operation type is looked at.
            // FirstOrDefault gives null when no share's UniqueID equals TargetNetwork, and that
            // null is passed on to Initialize unchanged.
            NetworkShare share = CaldeTiaServiceClient.Instance.GetCloudNetworkShares().Where(item => item.UniqueID == operation.TargetNetwork).FirstOrDefault();

            IPackageTargetWorker worker = null;
            // Each case only builds the worker. All setup from the operation and the share happens
            // in Initialize after the switch, so adding a type needs just a new case here.
            switch (operation.OperationType)
            {
                case PackageOperationType.DeduplicationMaintenance:
                    worker = new DeduplicationMaintenanceWorker();
                    break;

                case PackageOperationType.BackupDataPublish:
                    worker = new BackupDataPublishWorker();
                    break;

                case PackageOperationType.NetworkDriveDelayDisconnect:
                    worker = new NetworkDriveDelayDisconnectWorker();
                    break;

                case PackageOperationType.SmartCopyCRC:
                    worker = new SmartCopyCRCWorker();
                    break;

                case PackageOperationType.DeduplicatedFileClone:
                    worker = new DeduplicatedFileCloneWorker();
                    break;

                case PackageOperationType.DeduplicatedDiskMount:
                    worker = new DeduplicatedDiskMountWorker();
                    break;

                case PackageOperationType.DeduplicatedDiskUnMount:
                    worker = new DeduplicatedDiskUnMountWorker();
                    break;
                case PackageOperationType.BackupCanceledCleanup:
                    worker = new BackupCanceledCleanupWorker();
                    break;
                case PackageOperationType.SystemCleanup:
                    worker = new SystemCleanupWorker();
                    break;
                case PackageOperationType.DiskChecking:
                    worker = new DiskFilesystemCheckerWorker();
                    break;
                case PackageOperationType.LocalFullMachineRestore:
                    worker = new LocalFullMachineRestoreWorker();
                    break;

                case PackageOperationType.LocalFilesRestore:
                    worker = new LocalFilesRestoreWorker();
                    break;

                case PackageOperationType.HostInventoryRefresh:
                    worker = new HostInventoryHarvesterWorker();
                    break;

                case PackageOperationType.ADRebuild:
                    worker = new ADWalkerWorker();
                    break;

                case PackageOperationType.MailReport:
                    worker = new MailingReportWorker();
                    break;

                case PackageOperationType.CRCRebuild:
                    worker = new FileCRCBuilderWorker();
                    break;

                case PackageOperationType.Upload:
                    worker = new DirectCloudUploadWorker();
                    break;

                case PackageOperationType.StoreStaging:
                    worker = new CloudDataStagingWorker();
                    break;

                case PackageOperationType.Store:
                    worker = new FullUploadCloudWorker();
                    break;

                case PackageOperationType.CloudFilesRestore:
                    worker = new CloudFileRestorePackageWorker();
                    break;

                case PackageOperationType.CloudMachineRestore:
                    worker = new CloudFullMachineRestorePackageWorker();
                    break;

                // MergeCloud and PackageCompleted both run the sector merger, so a completed
                // package goes through the same merge step as an explicit merge request.
                case PackageOperationType.MergeCloud:
                case PackageOperationType.PackageCompleted:
                    worker = new VirtualDiskSectorsMergerWorker();
                    break;

                case PackageOperationType.Index:
                    worker = new MachineContentIndexerWorker();
                    break;

                case PackageOperationType.ExportChanges:
                    worker = new ChangesExporterWorker();
                    break;

                // This case names the enum through its full namespace, but it is the same
                // PackageOperationType as the other cases.
                case CaldeTia.DataModel.PackageOperationType.MachinePowerState:
                    worker = new MachinePowerStateWorker();
                    break;

                case PackageOperationType.Delete:
                    worker = new CloudStorageMachineDeleteWorker();
                    break;

                case PackageOperationType.DiskMount:
                    worker = new VirtualDiskMountWorker();
                    break;

                case PackageOperationType.DiskUnmount:
                    worker = new VirtualDiskUnmountWorker();
                    break;

                case PackageOperationType.UnmountAll:
                    worker = new VirtualDiskUnmountAllWorker();
                    break;
                case PackageOperationType.ExchangeMessagesRestore:
                    worker = new ExchangeMessagesRestoreWorker();
                    break;
                case PackageOperationType.IndexPathMigration:
                    worker = new IndexPathMigrationWorker();
                    break;

                // Update checks and patch downloads are both handled by one worker class, which
                // tells them apart through the operation it is given.
                case PackageOperationType.PatchSeekAndDownload:
                case PackageOperationType.CheckForUpdates:
                    worker = new PatchSeekAndDownloadWorker();
                    break;
            }

            

            // The caller gets the object Initialize returns, not the constructed one. The guard
            // keeps unknown types from being initialized.
            if (worker != null)
                worker = worker.Initialize(operation, share);

            // Null here means the operation type has no case in the switch, so callers must check
            // before using the result.
            return worker;

        }
    }
}
