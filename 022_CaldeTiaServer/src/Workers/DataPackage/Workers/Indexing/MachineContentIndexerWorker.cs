/*
 * Builds a file index for the backup folder that holds the first operation source and stores it
 * under the configured index path. Several pre-checks end the job early, each as completed and
 * successful: no source, a missing folder, a path that is too short, a missing index root, or low
 * free space. After the checks, the target index folder is dropped and recreated and the backup
 * folder is locked. The machine state is set to Indexing while DiskFilesIndexer runs and reports
 * progress through an event. EDB files it finds are written into the stored operation and into the
 * matching backup set. The outer finally always restores Online and releases the lock.
 */
using System;
using System.IO;
using System.Linq;

using DiscUtils;
using Selriza.Logging.Messaging;
using CaldeTia.DataServices.Client;
using CaldeTia.DataModel;
using CaldeTia.Indexing;
using CaldeTia.IO;
using CaldeTia.Localization.Helpers;
using Selriza.Portable.Extensions;

namespace CaldeTia.Server.Workers.DataPackage.Workers.Indexing {
    public class MachineContentIndexerWorker : GenericPackageTargetWorker {

        public override bool WorkPackage() {
            var rootindexfolder = CaldeTiaServiceClient.Instance.GetInstanceConfiguration().IndexPath;
            if (Operation.Source.Count == 0) {
                SendMessage(MessageType.TRACE, "No sources to index. Skipping job.");
                CompleteExecution(true);
                return true;
            }

            // Only the first source is used, and its containing directory is indexed rather than
            // the file itself.
            var folder = Path.GetDirectoryName(Operation.Source[0]);

            SendMessage(MessageType.TRACE, "Indexing contents of " + folder + " to " + rootindexfolder);

            if (!Directory.Exists(folder)) {
                SendMessage(MessageType.WARNING, folder + " was not found. Indexing skipped.");
                CompleteExecution(true);
                return true;
            }
            var sfolder = folder.Split(Path.DirectorySeparatorChar);
            // At least three path segments are needed because the last two name the index
            // subfolder built below.
            if (sfolder.Length < 3) {
                SendMessage(MessageType.ERROR, folder + " does not look like a backup folder. Pushed job?.");
                CompleteExecution(true);
                return true;
            }

            if (!Directory.Exists(rootindexfolder)) {
                SendMessage(MessageType.ERROR, rootindexfolder + " does not exist. No valid index storage folder found.");
                CompleteExecution(true);
                return true;
            }
            // Example: folder D:\Backups\MachineA\Run1 gives the index folder
            // <IndexPath>\MachineA\Run1.
            var targetindex = Path.Combine(rootindexfolder, sfolder[sfolder.Length - 2] + Path.DirectorySeparatorChar + sfolder[sfolder.Length - 1]);

            var di = new DriveInfo(Path.GetPathRoot(targetindex));
            // Free percent is available divided by one hundredth of the total. For example, 50 GB
            // free of 400 GB gives 12.5, which Math.Round's default midpoint-to-even rounding
            // turns into 12.
            var percentage = (Int32)Math.Round(( di.AvailableFreeSpace/(di.TotalSize/100d) ), 0);

            if (percentage < InstanceConfig.IndexingFreePercent) {
                SendMessage(MessageType.WARNING, "Free space on indexing target disk at " + percentage.ToString("0") + "%, below minimum of " + InstanceConfig.IndexingFreePercent.ToString("0") + ". Skipping job.");
                CompleteExecution(true);
                return true;
            }
            
            
            //To ensure some safety, we are going to forcebly drop the index on disk.
            IO.Helpers.DropAndEnsureFolder(targetindex);
            // The code waits for any existing lock on the backup folder before taking its own lock
            // named after this worker.
            IO.Helpers.WaitForUnlock(folder);
            IO.Helpers.LockFolder(folder, nameof(MachineContentIndexerWorker));
            try {
            Machine.SetState(VMachineStatusType.Indexing);
            SaveMachine();

            var needToBeCleanedUp = false;
            

            // The indexer is created before the try so that the catch can read CurrentDiskFile and
            // Commit can run after a failure. Initialize returns the instance that is actually
            // used.
            var indexer = new DiskFilesIndexer();
            var baseTime = DateTime.Now;
            // A read error stops indexing; whatever was indexed so far is committed, then dropped
            // below and the job reports failure.
            try {
                SendMessage(MessageType.TRACE, "Files indexing started on folder " + folder);
                indexer = indexer.Initialize(Machine.Name, folder, targetindex,Machine.Indexing.Filters);
                indexer.IndexingProgressing += OnIndexingProgressing;
                indexer.Index();
            } catch (Exception ex) {
                SendMessage(MessageType.TRACE, "Encountered an error while reading disk " + indexer.CurrentDiskFile + ". Error was :" + ex.ToStringComplete(true));
                needToBeCleanedUp = true;
            }
            indexer.Commit();
            //All done!
            SendMessage(MessageType.TRACE, "Indexing complete. " + indexer.FinalCount.ToString("#,##0") + " files indexed, " + indexer.SkippedCount.ToString("#,##0") + " files skipped and " + indexer.EDBFiles.Count.ToString("#,##0") + " edb found in " + UserDataPresenter.GetTimeLapse(DateTime.Now.Subtract(baseTime)) + ".");

            // EDB references are stored only when files were found, the machine's indexing
            // settings keep them and a parent backup id exists.
            if (indexer.EDBFiles.Count != 0 && Machine.Indexing.KeepEDBFileReference && Operation.ParentBackupId != 0) {
                SendMessage(MessageType.TRACE, indexer.EDBFiles.Count.ToString() + " EDB files found. Marking as possible Exchange Mail restore source.");
                //We will mark the source for reference in earlier indexing.
                //Because we need the dataset to be complete, we will not just drop one edb.
                var operation = Serialization.Load<BackupOperation>(Path.Combine(Operation.WorkFolder, "operation.xml"));
                operation.IndexedEDBFiles = new System.Collections.Generic.List<VFileSystemEntry>();
                var bsop = Machine.Backups.Where(x=>x.BackupRunGUID==operation.BackupRunGUID).FirstOrDefault();

                if(bsop != null) {
                    bsop.IndexedEDBFiles = new System.Collections.Generic.List<VFileSystemEntry>();
                }else {
                    SendMessage(MessageType.WARNING, "No backupset found with guid equal to stored operation. Indexed EDB Files will not be updated.");
                }
                foreach (var edbFile in indexer.EDBFiles) {
                    edbFile.PBI = Operation.ParentBackupId;
                    operation.IndexedEDBFiles.Add(edbFile);
                    if(bsop != null) {
                        bsop.IndexedEDBFiles.Add(edbFile);
                    }
                }
                Serialization.Save(operation, Path.Combine(Operation.WorkFolder, "operation.xml"));
                SaveMachine();
            }

            // The drop happens after Commit and after the EDB references are saved, so those
            // references can point into an index that is deleted here.
            if (needToBeCleanedUp && !string.IsNullOrEmpty(targetindex)) {
                IO.Helpers.DropFolder(targetindex);
            }

            // GlobalFSErrors is a shared instance, and the warning appears only above five
            // recorded errors.
            if (GlobalFSErrors.Instance.Errors.Count > 5) {
                SendMessage(MessageType.WARNING, GlobalFSErrors.Instance.Errors.Count.ToString("#,##0") + " filesystem errors were found during indexing. Use DiskDive tool to check the virtual disk for errors on FS.");
            }
            // needToBeCleanedUp is set when a read error stopped indexing.
            return !needToBeCleanedUp;
            } finally {
                // The nested finally releases the folder lock even if setting the state or saving
                // the machine throws.
                try {
                    Machine.SetState(VMachineStatusType.Online);
                    SaveMachine();
                } finally {
                    IO.Helpers.UnLockFolder(folder);
                }
            }
            
        }



        /// <summary>
        /// The handler casts sender to DiskFilesIndexer to report the running indexed and skipped
        /// counts.
        /// </summary>
        private void OnIndexingProgressing(object sender, EventArgs e) {
            SendMessage(MessageType.TRACE, "Indexing running. " + ((DiskFilesIndexer)sender).FinalCount.ToString("#,##0") + " files indexed so far. " + ((DiskFilesIndexer)sender).SkippedCount.ToString("#,##0") + " files skipped.");
        }

        protected override VMachineStatusType GetOperationMachineStatus() {
            return VMachineStatusType.Indexing;
        }

        
    }
}
