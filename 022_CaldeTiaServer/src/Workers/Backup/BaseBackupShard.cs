/*
 * Runs the shared lifecycle of one backup shard for a single machine. A subclass such as
 * PluginBackupShard implements Run and Stop, calls PrepareForSmartCopy and DeleteOlderBackups
 * before copying, and calls Finish when done. Finish either deletes the target folder on failure
 * or commits a staged FinalFolder. End then writes the final status to the machine record, saves
 * operation.xml and machine.xml on success, enqueues cloud and publish tasks, unlocks the target
 * folder and raises BackupFinished. Progress and messages go through UpdateMachine and
 * SendMessage, which change the shared Machine and save it through CaldeTiaServiceClient.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CaldeTia.DataModel;
using CaldeTia.DataServices.Client;
using CaldeTia.IO;
using CaldeTia.DataModel.Agents;
using CaldeTia.Virtual.Common;
using Selriza.Logging.Messaging;
using Selriza.Portable.Extensions;

namespace CaldeTia.Server.Workers.Backup
{
    public abstract class BaseBackupShard : IBackupShard, IMessageCenter, IMessageReceiver, IMessageSender
    {
        public InfrastructureNode Node;
        public bool Failing;
        /// <summary>
        /// When set, CreateCloudJob passes SmartFramesFolder to the cloud task as its optimization
        /// data.
        /// </summary>
        public bool SmartFramesUsed;
        public bool SmartFramesEnabled;
        /// <summary>
        /// High-water mark of the progress values passed to ReceiveProgress; only increases beyond
        /// it are forwarded, and only as deltas.
        /// </summary>
        public int LastProgress = 0;
        public string SmartFramesFolder = string.Empty;
        public string StagingFolder = string.Empty;

        #region  TaskHandling

        /// <summary>
        /// Fires when the BackupSet Finishes backing up
        /// </summary>
        public event EventHandler BackupFinished;

        public int ThreadIndex { get; set; }

        #endregion

        public bool VCBMode { get; set; }

        public string StartPath { get; set; }
        public BackupSet Backup { get; set; }

        /// <summary>
        /// The running operation (should only be one)
        /// </summary>
        public BackupOperation Operation { get; set; }

        /// <summary>
        /// The machine being backed up
        /// </summary>
        public VMachine Machine { get; set; }

        public abstract void Run();

        public abstract void Stop();

        /// <summary>
        /// Chooses the final result. A failed run has its target folder deleted before End. A good
        /// run is reported Successful only if CommitBackupFolders moves the staged data into
        /// FinalFolder or there is nothing to move; otherwise it is reported Failed and nothing is
        /// deleted.
        /// </summary>
        protected virtual void Finish(bool failed, IVirtualClient client)
        {
            //Cleaning up from failure
            if (failed)
            {
                CleanTargetFolder();

                End(BackupOperationResult.Failed, client);

                return;
            }


            //If there are internal folders to commit, check it
            if (CommitBackupFolders())
            {
                End(BackupOperationResult.Successful, client);
            }
            else
            {
                End(BackupOperationResult.Failed, client);
            }
        }

        public virtual void End(BackupOperationResult result)
        {
            this.End(result, null);
        }

        /// <summary>
        /// Meant as the last call on a shard. It stops message reception and records the final
        /// result. On success it writes operation.xml and machine.xml into TargetFolder before
        /// enqueuing follow-up tasks, so those tasks see the committed folder. The passed client,
        /// if any, is disconnected, and the folder lock is released whatever the result.
        /// </summary>
        public virtual void End(BackupOperationResult result, IVirtualClient currentclient)
        {
            StopReceive = true;
            MessageManager.Instance.Remove(UniqueId);

            if (Machine != null)
            {
                // The non-partial update sets the machine status progress to the full scale of 100
                // per source file. For 3 files that is 300, matching Status.Max, while the per-run
                // record progress is capped at 100.
                UpdateMachine(result, Operation.SourceFiles.Count * 100, false);
            }
            else
            {
                // Without a machine there is no record to update, so only the operation is marked,
                // and it is marked Failed whatever result was passed.
                Operation.Result = BackupOperationResult.Failed;
                Operation.EndDate = DateTime.Now;
            }

            if (this.Backup.Type == TargetElementType.Backup)
            {
                try
                {
                    // Deletion errors, including a missing file, are swallowed so they cannot
                    // interrupt the rest of End.
                    File.Delete(Path.Combine(Operation.TargetFolder, "progress.log"));
                }
                catch { }
            }

            SendMessage("Shard execution completed. Result was:" + result.ToString());

            // A machine already marked Crashed by an error message keeps that state instead of
            // going back to idle.
            if (Machine != null)
                if (Machine.Status.Current != VMachineStatusType.Crashed)
                {
                    SendMessage("Setting back machine to idle state. ChangeID Result is [" + Machine.GetCurrentOperationChangeIdCount(Operation.BackupRunGUID) + "].");
                    this.Machine.SetState(VMachineStatusType.NormalIdle);
                    CaldeTiaServiceClient.Instance.SaveVirtualMachine(Machine);
                }

            //If the operation was successful, save the operation and machine xml files to the target folder
            if (result == BackupOperationResult.Successful)
            {
                CaldeTia.Server.Technologies.Serialization.Save(Path.Combine(Operation.TargetFolder, "operation.xml"), Operation);
                CaldeTia.Server.Technologies.Serialization.Save(Path.Combine(Operation.TargetFolder, "machine.xml"), Machine);

                // Follow-up tasks are enqueued only after a successful run, and they use the
                // TargetFolder as it stands after the commit.
                EnqueueShardJobs();
            }

            if (currentclient != null)
            {
                currentclient.Disconnect();
            }

            Helpers.UnLockFolder(Operation.TargetFolder);

            FireBackupFinished(this);
        }

        /// <summary>
        /// The cloud upload is handled first, then publishing; each method decides from its own
        /// settings whether to enqueue anything.
        /// </summary>
        public virtual void EnqueueShardJobs()
        {
            CreateCloudJob();
            CreatePublishJob();
        }

        /// <summary>
        /// Returns what Machine.GetLastSuccessfulBackup gives for this operation's parent and base
        /// type, and logs the end date when one is found.
        /// </summary>
        protected virtual BackupOperation GetLastGoodBackup()
        {
            var t = this.Machine.GetLastSuccessfulBackup(Operation.ParentID, this.Operation.BaseType);
            if (t != null)
            {
                SendMessage("Last good backup found on " + t.EndDate.ToString() + ".");
            }
            return t;
        }

        /// <summary>
        /// Seeds the new TargetFolder with the previous backup's files so a differential run can
        /// build on them. Returning true means the backup may proceed, which includes every case
        /// where smart copy does not apply. Returning false means the caller should end the run as
        /// failed, either so an automatic retry can happen or because a copy or move threw.
        /// </summary>
        protected virtual bool PrepareForSmartCopy()
        {
            //Smartcopy only makes sense on incremental backup. Skip
            if (Backup.Type == TargetElementType.Root)
                return true;

            // Only Differential runs are seeded; other run modes start from an empty folder.
            if (Operation.RunMode != DayRunMode.Differential)
                return true;

            if (!Operation.SupportsSmartCopy)
            {
                SendMessage("This operation does not support smartcopy. Ignoring directive.");
                return true;
            }

            string target = Operation.TargetFolder;

            // Picks the last matching entry in list order, not by date. A match has the same
            // backup set and base type, succeeded and has not been cleaned up yet.
            var source =
                Machine.Backups.Where(x => x.ParentID == Operation.ParentID && x.Result == BackupOperationResult.Successful 
                    && x.BaseType == this.Operation.BaseType && x.Cleaned == false).LastOrDefault();

            //No previous ful backup so no smart copy
            if (source == null || !Directory.Exists(source.TargetFolder))
            {
                SendMessage("No previous backup to publish for SmartCopy. Skipping.");
                return true;
            }

            //The folder might be still locked for removal. Wait
            if (Directory.Exists(source.TargetFolder) && Helpers.FolderIsLocked(source.TargetFolder))
            {
                // With auto retry, the first two attempts (RetryCount 0 and 1) give up at once so
                // the run is repeated later. From the third attempt on, or without auto retry, the
                // shard blocks here.
                if (Backup.AutoRetry && Operation.RetryCount < 2)
                {
                    this.SendMessage("Forcing repeat while SmartCopy source folder " + source.TargetFolder + " is operating.");
                    return false;
                }
                else 
                {
                    this.SendMessage("Cannot force repeat. Idling until SmartCopy source folder is free.");

                    this.AddMessageNote("Backup entered a wait state. Waiting for " + Helpers.GetLockSource(source.TargetFolder) + " to complete.");

                    var start = DateTime.Now;
                    // Polls every 10 minutes, with no upper limit, until the lock is released.
                    while (Helpers.FolderIsLocked(source.TargetFolder))
                    {
                        System.Threading.Thread.Sleep(new TimeSpan(0, 10, 0));
                        this.SendMessage("Waiting for [" + Helpers.GetLockSource(source.TargetFolder) + "] task to complete operations on target folder (waited " + Localization.Helpers.UserDataPresenter.GetTimeLapse(DateTime.Now.Subtract(start)) + ").");
                    }
                }
            }

            SendMessage("Publishing previous backup data to new SmartCopy folder");

            //transfer on the same drive. The simple way, move it
            if (Backup.Target.HistoryMode == HistoryModeEnum.None)
            {
                //transfer across drives. Move only files and folders
                if (source.TargetFolder.Substring(0, 1) != target.Substring(0, 1))
                {
                    SendMessage("Folder requires rolling but target device has changed. Copying full content before deleting.");
                    try
                    {
                        // Only top-level files are copied, and each is deleted right after its
                        // copy; subfolders stay in the source folder.
                        foreach (var file in Directory.GetFiles(source.TargetFolder))
                        {
                            CopyFile(file, Path.Combine(target, Path.GetFileName(file)));
                            File.Delete(file);
                        }
                    }
                    catch (Exception ex)
                    {
                        this.SendError(ex.Message);
                        return false;
                    }
                }
                else
                {
                    try
                    {
                        //We'll rename the empty target folder and move
                        //but we need to unlock it first
                        Helpers.DropFolder(target);

                        SendMessage("Folder requires rolling. Moving folder " + source.TargetFolder + " to " + target);
                        // Directory.Move needs the destination not to exist, which is why the
                        // target was dropped first; after this the source folder no longer exists
                        // under its old path.
                        Directory.Move(source.TargetFolder, target);
                    }
                    catch (Exception ex)
                    {
                        this.SendError(ex.Message);
                        return false;
                    }
                }

                //Relock for more safety
                Helpers.LockFolder(target, "BackupShard" + Backup.UniqueID);
            }
            else
            {
                // With history kept, the previous folder stays in place for its own retention, so
                // its files are copied instead of moved.
                SendMessage("Folder can keep rolling. Copying folder contents.");
                Helpers.EnsureFolder(target);
                try
                {
                    //A/B are now folders, not only files
                    //this is snude and subejct to error if file changed during operation
                    foreach (var file in Directory.GetFiles(source.TargetFolder))
                    {
                        CopyFile(file, Path.Combine(target, Path.GetFileName(file)));
                    }

                    //Custom ID Mirroring for disaster recovery
                    if (Directory.Exists(Path.Combine(source.TargetFolder, "cid")))
                    {
                        var CIDFolderTarget = Path.Combine(target, "cid");
                        Helpers.EnsureFolder(CIDFolderTarget);
                        foreach (var cidfile in Directory.GetFiles(Path.Combine(source.TargetFolder, "cid")))
                        {
                            CopyFile(cidfile, Path.Combine(CIDFolderTarget, Path.GetFileName(cidfile)));
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.SendError(ex.Message);
                    return false;
                }
            }

            //Cleanup logs
            DirectoryInfo d = new DirectoryInfo(target);
            // Applies after all three transfer paths: log files carried over from the previous
            // backup are removed, except those whose names contain the lowercase text vmware.
            foreach (var f in d.GetFiles("*.log"))
            {
                if (f.Name.IndexOf("vmware") == -1)
                {
                    f.Delete();
                }
            }

            return true;
        }

        /// <summary>
        /// Files under 1,073,741,824 bytes are copied directly, overwriting the destination. Larger
        /// files use the service's deduplicated clone when both paths start with the deduplicated
        /// drive's letter, and a plain overwrite copy otherwise. A file of exactly 1,073,741,824
        /// bytes already takes the large-file path.
        /// </summary>
        private void CopyFile(string source, string destination)
        {
            var si = new FileInfo(source);
            //1gb delegate copy to dedup
            if (si.Length < 1024 * 1024 * 1024)
            {
                File.Copy(source, destination, true);
            }
            else
            {
                var ddd = CaldeTiaServiceClient.Instance.GetDeduplicatedDrive();
                if (ddd == null)
                {
                    // Without a deduplicated drive, a share with letter "0" is used, so the clone
                    // branch applies only if both paths begin with that character.
                    ddd = new NetworkShare() {Letter = "0"};
                }

                //Only available on target drive. clone instead
                if (source.StartsWith(ddd.Letter, StringComparison.OrdinalIgnoreCase) && destination.StartsWith(ddd.Letter, StringComparison.OrdinalIgnoreCase))
                {
                    SendMessage("Deep cloning " + source + " to " + destination);

                    int taskId = CaldeTiaServiceClient.Instance.DeduplicatedClone(source, destination);
                    SendMessage("Clone task accepted. Waiting for ticket " + taskId + " to complete.");

                    var started = DateTime.Now;
                    TaskOperation pending;
                    // Blocks the shard until the pending task returned for the ticket reports
                    // IsNew(). It waits one minute before each check, with no timeout.
                    do
                    {
                        System.Threading.Thread.Sleep(new TimeSpan(0,1,0));
                        SendMessage("Clone task accepted. Waiting for ticket " + taskId + " to complete. Waited " + DateTime.Now.Subtract(started).ToElapsed());
                        pending = CaldeTiaServiceClient.Instance.GetPendingTask(taskId);
                    }
                    while (!pending.IsNew());
                }
                else
                {
                    SendMessage("Filesystem copy of " + source + " to " + destination);
                    File.Copy(source, destination, true);
                }
            }
        }

        /// <summary>
        /// Applies the target's retention to this machine's earlier backup folders: a count limit
        /// when HistoryMode is Number, and age-based removal for any other mode. Every path returns
        /// true; failures to delete are only counted per folder.
        /// </summary>
        protected virtual bool DeleteOlderBackups()
        {
            //Do not do anything if it is a root drive
            if (Backup.Type == TargetElementType.Root)
                return true;

            //No backups for this machine. Forget it
            if (Machine.Backups == null || Machine.Backups.Count == 0)
                return true;

            //Do not make any rolling up when the folder was not definitive yet
            if (!string.IsNullOrEmpty(Operation.FinalFolder))
                return true;

            switch (Backup.Target.HistoryMode)
            {
                case HistoryModeEnum.Number:
                    return this.DeleteOlderBackupNumber();
                default:
                    return this.DeleteOlderBackupsHistory();
            }

        }

        /// <summary>
        /// Walks this base type's records newest first by EndDate and decrements keep for each one;
        /// a folder is deleted once keep has reached zero or below. With KeepOnly 3 the records get
        /// keep values 2, 1, 0, -1 and so on, so the two newest are kept and the rest are removed.
        /// KeepOnly 0 turns the rule off. Records are not filtered by backup set, result or
        /// completion here.
        /// </summary>
        protected virtual bool DeleteOlderBackupNumber()
        {
            int keep = Backup.Target.KeepOnly;

            if (keep == 0)
                return true;

            SendMessage("Rolling backup folders. Keeping only the last " + Backup.Target.KeepOnly + " (" + this.Operation.BaseType + ") backups.");

            var folders = this.Machine.Backups.Where(c => c.BaseType == this.Operation.BaseType).OrderByDescending(c => c.EndDate);

            foreach (var folder in folders)
            {
                keep--;
                if (keep <= 0)
                {
                    if (!folder.Cleaned)
                    {
                        if (this.DeleteBackupFolder(folder.TargetFolder))
                        {
                            folder.Cleaned = true;
                        }
                        else
                        {
                            // A folder that could not be deleted, including one that no longer
                            // exists, is retried on later runs. Once CleanRetry exceeds 10, the
                            // folder is marked cleaned and left alone.
                            folder.CleanRetry++;
                            if (folder.CleanRetry > 10)
                            {
                                this.AddWarningNote("Could not remove history folder " + folder.TargetFolder + " after 10 tries. giving up.");
                                folder.Cleaned = true;
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Removes folders whose EndDate plus RemoveIfOlderThanDays lies in the past. With 7 days,
        /// a backup that ended 8 days ago is removed and one that ended 6 days ago is kept. A value
        /// of 0 removes every eligible earlier folder of this set.
        /// </summary>
        protected virtual bool DeleteOlderBackupsHistory()
        {
            if (Backup.Target.RemoveIfOlderThanDays > 0)
            {
                SendMessage("Rolling [" + this.Operation.BaseType + "] folders older than " + Backup.Target.RemoveIfOlderThanDays + " days.");
            }
            else
            {
                SendMessage("Rolling all previous [" + this.Operation.BaseType + "] folders.");
            }

            var folders = this.Machine.Backups.Where(c => c.BaseType == this.Operation.BaseType);

            foreach (var folder in folders)
            {
                // Skip backups of another set, already cleaned, not successful or never finished
                if (folder.ParentID != Operation.ParentID || folder.Cleaned || folder.Result != BackupOperationResult.Successful || folder.EndDate == DateTime.MinValue)
                {
                    continue;
                }

                if (folder.EndDate.AddDays(Backup.Target.RemoveIfOlderThanDays) < DateTime.Now || Backup.Target.RemoveIfOlderThanDays == 0)
                {
                    if (this.DeleteBackupFolder(folder.TargetFolder))
                    {
                        folder.Cleaned = true;
                    }
                    else
                    {
                        folder.CleanRetry++;
                        if (folder.CleanRetry > 10)
                        {
                            this.AddWarningNote("Could not remove history folder " + folder.TargetFolder + " after 10 tries. giving up.");
                            folder.Cleaned = true;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Returns false both when the folder is missing and when the recursive delete throws; only
        /// the second case records a warning note on the operation.
        /// </summary>
        private bool DeleteBackupFolder(string folder)
        {
            try
            {
                if (!Directory.Exists(folder))
                    return false;

                SendMessage("Deleting backup folder " + folder);
                Directory.Delete(folder, true);

                return true;
            }
            catch (Exception ex)
            {
                AddWarningNote("Failed to delete backup history for folder " + folder + ". Error was:" + ex.ToStringComplete());

                return false;
            }
        }

        /// <summary>
        /// Recursively deletes the whole target folder of a failed run; an error is reported as a
        /// warning note and is not rethrown.
        /// </summary>
        public void CleanTargetFolder()
        {
            try
            {
                SendMessage("Operation failed. Removing folder " + Operation.TargetFolder);
                Directory.Delete(Operation.TargetFolder, true);
            }
            catch (Exception)
            {
                AddWarningNote("Cleaning of backup target folder " + Operation.TargetFolder + " failed. ");
            }
        }

        /// <summary>
        /// Commits the definitive state of folders
        /// </summary>
        protected virtual bool CommitBackupFolders()
        {
            //There is no need to commit. Backup to final place in the first place
            if (string.IsNullOrEmpty(Operation.FinalFolder))
                return true;

            // Data staged in TargetFolder is moved into FinalFolder file by file and then folder
            // by folder, replacing same-named entries, and then the staging folder itself is
            // deleted.
            SendMessage("Moving backup to final folder " + Operation.FinalFolder);
            try
            {
                //Make sure the final folder exists
                if (!Directory.Exists(Operation.FinalFolder))
                {
                    Directory.CreateDirectory(Operation.FinalFolder);
                }
                //Move all files from the temp folder to the final folder
                foreach (string f in Directory.GetFiles(Operation.TargetFolder))
                {
                    string target = Path.Combine(Operation.FinalFolder, Path.GetFileName(f));
                    if (File.Exists(target))
                    {
                        File.Delete(target);
                    }
                    File.Move(f, target);
                }
                // Subfolders, such as cid, move the same way, replacing any of the same name.
                foreach (string d in Directory.GetDirectories(Operation.TargetFolder))
                {
                    string target = Path.Combine(Operation.FinalFolder, Path.GetFileName(d));
                    if (Directory.Exists(target))
                    {
                        Directory.Delete(target, true);
                    }
                    Directory.Move(d, target);
                }
                Directory.Delete(Operation.TargetFolder, true);

                //If the backup was based on temporary files, remove them also
                if (!string.IsNullOrEmpty(this.Backup.Target.TemporaryFolder))
                {
                    // Directory.Delete without the recursive flag removes only an empty folder, so
                    // leftover files in the machine's temporary folder make the commit fail.
                    Directory.Delete(Path.Combine(this.Backup.Target.TemporaryFolder, Machine.Name));
                }

                // TargetFolder now points at the final location and FinalFolder is cleared. The
                // clearing must come before DeleteOlderBackups, which does nothing while
                // FinalFolder is set.
                Operation.TargetFolder = Operation.FinalFolder;

                Operation.FinalFolder = String.Empty;

                //Make sure the history rolling is performed before marking folder as committed
                DeleteOlderBackups();

                return true;
            }
            catch (Exception ex)
            {
                // A failed commit marks the operation failed and, through the Exception message
                // type, marks the machine Crashed; files already moved stay in FinalFolder.
                this.SendError("Backup commit failed. Error was:" + ex.ToStringComplete());
                return false;
            }
        }

        #region  Cloud Job Creation Helpers

        /// <summary>
        /// Builds and enqueues a cloud upload task for the finished folder. A TargetNetworkId of 0
        /// means there is no cloud target, and the machine's SkipCloud flag also suppresses the
        /// task.
        /// </summary>
        protected virtual void CreateCloudJob()
        {
            if (Backup.Target.Cloud.TargetNetworkId == 0)
                return;

            if (Machine.Configuration.SkipCloud)
            {
                SendMessage("Machine SkipCloud flag set to true. Skipping cloud upload job.");
                return;
            }

            var t = new TaskOperation();
            t.RemoveLocalInstance = Backup.Target.Cloud.RemoveLocalFiles;

            if (Backup.Target.Cloud.AllowStaging)
            {
                SendMessage("Submitting data staging cloud upload task.");
                t.OperationType = PackageOperationType.StoreStaging;
            }
            else
            {
                SendMessage("Submitting full cloud upload task.");
                t.OperationType = PackageOperationType.Store;
            }

            t.MachineName = Machine.Name;
            t.ParentID = this.Machine.ParentID;
            t.ParentBackupId = this.Backup.UniqueID;
            t.ParentBackupRunGUID = Backup.BackupRunGUID;
            t.WorkFolder = Operation.TargetFolder;
            t.Package = Backup.Target.Folder;

            // Root backups are uploaded as critical disaster-recovery tasks; all others go as
            // high-priority cloud storage tasks.
            if (this.Backup.Type == TargetElementType.Root)
            {
                t.Priority = OperationPriority.Critical;
                t.IsDisasterRecovery = true;
                t.Name = Machine.Name + " Disaster Recovery Cloud " + (t.OperationType == PackageOperationType.StoreStaging ? "Staging" : "Upload");
            }
            else
            {
                t.Name = Machine.Name + " Cloud Storage";

                t.Priority = OperationPriority.High;
            }

            if (SmartFramesUsed)
            {
                t.OptimizationData = SmartFramesFolder;
            }

            t.AlertMailing = this.Backup.AlertMailing.Clone();

            // Only top-level files of the target folder are added as task sources; subfolders are
            // not added.
            foreach (string f in Directory.GetFiles(Operation.TargetFolder))
            {
                t.Source.Add(f);
            }

            t.TargetNetwork = Backup.Target.Cloud.TargetNetworkId;

            CaldeTiaServiceClient.Instance.EnqueueTask(t);
        }

        /// <summary>
        /// Enqueues a low-priority publish task only when publishing is enabled and
        /// CurrentPublishFrequency is 0 or below. The publishing settings travel in the task's
        /// Package, serialized as XML.
        /// </summary>
        private void CreatePublishJob()
        {
            if (!Backup.Publishing.Enabled)
                return;

            //Publish only happens once a day
            if (Backup.Publishing.CurrentPublishFrequency > 0)
            {
                SendMessage("Still 1 day(s) for publishing job execution.");
                return;
            }

            SendMessage("Enqueuing backup publish job.");
            var t = new TaskOperation();
            t.WorkFolder = this.Operation.TargetFolder;
            t.MachineName = Machine.Name;

            t.Package = Selriza.Windows.Serialization.Xml.ToString(Backup.Publishing);

            t.OperationType = PackageOperationType.BackupDataPublish;

            t.Priority = OperationPriority.Low;
            // ParentID here is the machine's UniqueID, while the cloud task uses the machine's
            // ParentID.
            t.ParentID = Machine.UniqueID;
            t.ParentBackupId = Backup.UniqueID;

            CaldeTiaServiceClient.Instance.EnqueueTask(t);
        }

        #endregion

        #region  Helpers

        /// <summary>
        /// The three note helpers both log the message and store it on the Operation. Mandatory
        /// notes go through AddMandatoryNotes and the other two through AddNote.
        /// </summary>
        public virtual void AddMandatoryNote(string message)
        {
            this.SendMessage(MessageType.Warning, message);
            this.Operation.AddMandatoryNotes(message);
        }

        public virtual void AddMessageNote(string message)
        {
            this.SendMessage(message);
            this.Operation.AddNote(message);
        }

        public virtual void AddWarningNote(string message)
        {
            this.SendMessage(MessageType.Warning, message);
            this.Operation.AddNote(message);
        }

        #endregion

        #region  Messaging center

        public void Receive(MessageType type, string from, string message)
        {
            
        }

        /// <summary>
        /// Turns absolute progress reports into increments. With LastProgress 40, a report of 55
        /// adds 15 to the run record and to the machine status, while a repeated 55 or any lower
        /// value is ignored. Reports are also dropped while the machine is NormalIdle, and
        /// LastProgress is not advanced then.
        /// </summary>
        public void ReceiveProgress(int progress)
        {
            //Prevent zerohiding when the stage is complete
            if (this.LastProgress == progress || progress < this.LastProgress)
                return;

            if (this.Machine != null && this.Machine.CurrentState == VMachineStatusType.NormalIdle)
            {
                return;
            }

            var change = (progress - this.LastProgress);
            this.LastProgress = progress;

            UpdateMachine(BackupOperationResult.Waiting, change, true);
        }

        /// <summary>
        /// Key under which MessageManager tracks this shard; End removes the shard by this id.
        /// </summary>
        public int UniqueId { get; set; }

        public bool StopReceive { get; set; }

        #endregion

        /// <summary>
        /// Sets this instance machine for operation
        /// </summary>
        /// <param name="progress">The progress.</param>
        protected virtual void UpdateMachine(BackupOperationResult result, int progress, bool partial)
        {
            // Synchronizes this run's record in Machine.Backups and the machine status, then saves
            // the machine. When partial is true, progress is added as a delta. Otherwise progress
            // replaces the old value, capped at 100 on the record but not on the status.
            if (this.Machine == null)
                return;

            //Updates machine status record
            bool found = false;
            for (int k = 0; k < Machine.Backups.Count; k++)
            {
                // A run record is matched by this backup set's BackupRunGUID together with the
                // operation's BaseType.
                if (Machine.Backups[k].BackupRunGUID == this.Backup.BackupRunGUID && this.Machine.Backups[k].BaseType == Operation.BaseType)
                {
                    Machine.Backups[k].ParentID = this.Operation.ParentID;
                    Machine.Backups[k].SourceFiles = Operation.SourceFiles;
                    Machine.Backups[k].TargetFolder = Operation.TargetFolder;
                    Machine.Backups[k].Result = result;
                    Machine.Backups[k].MachineWasOff = Operation.MachineWasOff;

                    //This is the normal workflow. Single think. not the same even at the end (polling issues)
                    if (partial)
                    {
                        Machine.Backups[k].Progress += progress;
                    }
                    else
                    {
                        Machine.Backups[k].Progress = progress <= 100 ? progress : 100;
                    }

                    // StartDate is stamped on the first update only, while EndDate is stamped on
                    // every non-Waiting update.
                    if (Machine.Backups[k].StartDate == DateTime.MinValue)
                    {
                        Machine.Backups[k].StartDate = DateTime.Now;
                    }

                    if (result != BackupOperationResult.Waiting)
                    {
                        Machine.Backups[k].EndDate = DateTime.Now;
                    }

                    found = true;
                    break;
                }
            }

            // Operation gets the run GUID before the possible clone below. This lets the cloned
            // record match on the next call instead of being added again.
            Operation.BackupRunGUID = this.Backup.BackupRunGUID;
            Operation.Result = result;

            if (Machine.Status == null)
            {
                Machine.Status = new VMachineStatus();
            }

            if (partial)
            {
                Machine.Status.Progress += progress;
            }
            else
            {
                Machine.Status.Progress = progress;
            }

            Machine.Status.LastUpdate = DateTime.Now;

            if (Operation != null && Operation.SourceFiles != null)
            {
                Machine.Status.Max = Operation.SourceFiles.Count * 100;
            }

            //When the backup is not running anymore, it must finalize.
            if (result != BackupOperationResult.Waiting)
            {
                Operation.EndDate = DateTime.Now;

                //Remove traces that might remotely block folder setting
                if (this.Backup.Type == TargetElementType.Root)
                {
                    // When a Root run finishes, records of the same backup set from other runs are
                    // removed from the machine.
                    this.Machine.Backups.RemoveAll(x => x.ParentID == this.Backup.UniqueID && x.BackupRunGUID != this.Backup.BackupRunGUID);
                }
            }

            if (!found)
            {
                // A clone is stored, so later changes to Operation reach this record only through
                // the field copies above on later calls.
                Machine.Backups.Add((BackupOperation)this.Operation.Clone());
            }

            CaldeTiaServiceClient.Instance.SaveVirtualMachine(Machine);
        }

        public void SendMessage(string message, bool propagate)
        {
            this.SendMessage(MessageType.Information, message, propagate);
        }

        /// <summary>
        /// Sends a message to subscribers and updates machine machine messages
        /// </summary>
        /// <param name="message">The message.</param>
        public void SendMessage(string message)
        {
            this.SendMessage(MessageType.Information, message, true);
        }

        /// <summary>
        /// Sends a message to subscribers and updates machine machine messages
        /// </summary>
        /// <param name="message">The message.</param>
        public void SendMessage(MessageType type, string message)
        {
            this.SendMessage(type, message, true);
        }

        /// <summary>
        /// Records the error on the operation first, then sends it as an Exception message, which
        /// marks the machine Crashed.
        /// </summary>
        public void SendError(string errortext)
        {
            if (this.Operation != null)
            {
                this.Operation.ResultText = errortext;
                this.Operation.Result = BackupOperationResult.Failed;
                this.Operation.EndDate = DateTime.Now;
            }

            this.SendMessage(MessageType.Exception, errortext);
        }

        /// <summary>
        /// Propagated messages get the two-digit thread index and the machine name as a prefix, for
        /// example [07][VM1] text, and are sent to MessageManager. The unprefixed text, with ***
        /// removed and the backup set name in front, becomes the machine's status message.
        /// </summary>
        public void SendMessage(MessageType type, string message, bool propagate)
        {
            if (string.IsNullOrEmpty(message))
                return;

            if (propagate)
            {
                string m = message;
                if (this.Machine != null)
                {
                    m = "[" + this.Machine.Name + "] " + m;
                }

                m = "[" + this.ThreadIndex.ToString("00") + "]" + m;

                MessageManager.Instance.Send(type, this, m);
            }

            // Once the machine is Crashed, later messages no longer overwrite its status, so the
            // error that crashed it stays visible.
            if (this.Machine == null || this.Machine.Status.Current == VMachineStatusType.Crashed)
                return;

            this.Machine.Status.Message = "[" + this.Backup.Name + "] " + message.Replace("***", String.Empty);
            this.Machine.Status.LastUpdate = DateTime.Now;

            // Error and Exception messages mark the machine Crashed, and End checks this before
            // resetting the machine to idle.
            if (type == MessageType.Error || type == MessageType.Exception)
            {
                this.Machine.Status.Current = VMachineStatusType.Crashed;
            }

            // Save failures are swallowed so that a message can never abort the backup.
            try
            {
                CaldeTiaServiceClient.Instance.SaveVirtualMachine(this.Machine);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fires the task complete
        /// </summary>
        /// <param name="sender">The sender.</param>
        protected void FireBackupFinished(IBackupShard sender)
        {
            // Invokes the BackupFinished handlers with this shard as sender and null event args.
            this.BackupFinished(sender, null);
        }
    }
}
