/*
 * Serves the backup, restore, mail, logging and disk-browsing operations of the service contract,
 * with most of them reading and writing records through the shared StoreManager.Instance store.
 * Restore requests are not run here; Restore turns them into TaskOperation entries with the
 * request serialized into the package and hands them to EnqueueTask. Log stores each entry, then
 * forwards it to syslog and, for errors, to the error reporter, while the private LogInfo,
 * LogWarning and LogError helpers only store. Disk browsing shares FSInMemoryCache:
 * GetDirectRootEntries opens image files and caches their file systems, GetDirectChildEntries
 * looks entries up by key and caches subfolders, and CloseMachineHandles drops the cache.
 */
using DiscUtils;

using Newtonsoft.Json;

using Selriza.Logging;

using Selriza.Windows.Errors;

using Selriza.Windows.Security;

using CaldeTia.DataModel;

using CaldeTia.DataServices.Client;

using CaldeTia.DataServices.Interfaces;

using CaldeTia.DataStore;

using CaldeTia.DataStore.Data;

using CaldeTia.IO;

using Selriza.Portable.Extensions;

using CaldeTia.DataStore.Model;

using CaldeTia.Indexing.Readers;

using System;

using System.Collections.Generic;

using System.Globalization;

using System.IO;

using System.Linq;

using System.ServiceModel;


namespace CaldeTia.DataServices
{
    public partial class ServiceContract : IServiceContract
    {
        #region Backup Tasks And Sets

        public List<BackupSet> GetBackupSets()
        {
            return StoreManager.Instance.GetAll<BackupSet>();
        }


        /// <summary>
        /// Builds one state per stored set by calling GetBackupState with its id, which reads the
        /// set again; a set deleted in between yields the Inactive placeholder.
        /// </summary>
        public List<BackupSetState> GetBackupsState()
        {
            var sets = StoreManager.Instance.GetAll<BackupSet>();

            var list = new List<BackupSetState>();
            foreach (var item in sets)
            {
                list.Add(this.GetBackupState(item.UniqueID));
            }

            return list;
        }

        /// <summary>
        /// An unknown id gives a state with Status Inactive and every other field left at its
        /// default, so callers never receive null.
        /// </summary>
        public BackupSetState GetBackupState(Int32 uniqueid)
        {
            var set = StoreManager.Instance.Get<BackupSet>(uniqueid);
            if (set == null)
            {
                return new BackupSetState() { Status = BackupOperationResult.Inactive };
            }

            var state = new BackupSetState()
            {
                UniqueId = set.UniqueID,
                StartMode = set.Schedule.StartMode,
                Status = set.Schedule.Status,
                NextRun = set.Schedule.NextRun,
                LastRun = set.Schedule.LastRun
            };

            return state;
        }

        /// <summary>
        /// Stores the set as given, without the in-progress guard or the run-date handling that
        /// SaveBackupSet applies.
        /// </summary>
        public BackupSet SaveBackupSetForceful(BackupSet backupset)
        {
            return StoreManager.Instance.Set<BackupSet>(backupset);
        }

        /// <summary>
        /// Saves a backup set while keeping its schedule consistent with the stored copy and
        /// refusing changes to a set that is running.
        /// </summary>
        public BackupSet SaveBackupSet(BackupSet backupset)
        {
            var currentset = StoreManager.Instance.Get<BackupSet>(backupset.UniqueID);
            // When the stored copy is InProgress the incoming set is handed back unchanged and
            // nothing is written, so the caller cannot tell from the return value that the save
            // was skipped.
            if (currentset != null && currentset.Schedule.Status == BackupOperationResult.InProgress)
            {
                return backupset;
            }

            // The next run date is recomputed only when the schedule was edited or the set is new;
            // other edits are just logged as data stores.
            if (backupset.Schedule.HasChanged || backupset.IsNew())
            {
                backupset.Schedule.UpdateNextRunDate();
                this.Log(new LogEntry() { Text = "Updating Backupset Run Date: " + backupset.ToString(), SeverityString = "Info", Source = "CaldeTia Server", CreationDate = DateTime.Now });
            }
            else
            {
                this.Log(new LogEntry() { Text = "Storing Backupset Data: " + backupset.ToString(), SeverityString = "Info", Source = "CaldeTia Server", CreationDate = DateTime.Now });
            }

            // With an unedited schedule the stored LastRun and NextRun overwrite whatever the
            // caller sent, so renaming a set does not move its run times. A new set has no stored
            // copy and keeps its own values.
            if (currentset != null && !backupset.Schedule.HasChanged)
            {
                backupset.Schedule.LastRun = currentset.Schedule.LastRun;
                backupset.Schedule.NextRun = currentset.Schedule.NextRun;
            }

            // Clearing the flag before storing means the next save without schedule edits takes
            // the preserve-timestamps path above.
            backupset.Schedule.HasChanged = false;

            return StoreManager.Instance.Set<BackupSet>(backupset);
        }

        public Boolean DeleteBackupSet(Int32 uniqueid)
        {
            return StoreManager.Instance.Delete<BackupSet>(uniqueid);
        }

        public BackupSet GetBackupSet(Int32 uniqueid)
        {
            return StoreManager.Instance.Get<BackupSet>(uniqueid);
        }

        /// <summary>
        /// An unknown id returns a fresh default ScheduleConfiguration instead of null.
        /// </summary>
        public ScheduleConfiguration GetBackupSetScheduleConfiguration(Int32 uniqueid)
        {
            var bset = StoreManager.Instance.Get<BackupSet>(uniqueid);
            if (bset == null)
            {
                return new ScheduleConfiguration();
            }

            return bset.Schedule;
        }

        public Boolean FolderIsWorking(String foldername)
        {
            return Helpers.FolderIsLocked(foldername);
        }

        #endregion Backup Tasks And Sets

        #region Restore Tasks

        /// <summary>
        /// The list must hold at least one entry, and the first entry alone decides the source
        /// folder (the directory of its VDiskFile) and the machine, whose Machine name must match a
        /// virtual machine returned by GetAllVirtualMachines.
        /// </summary>
        public void RestoreFiles(List<VFileSystemEntry> files, String targetfolder)
        {
            this.Log(new LogEntry() { SeverityString = "Info", Source = "CaldeTia Server", Text = "Files restore directive received and scheduled." });

            var vdiskfolder = Path.GetDirectoryName(files[0].VDiskFile);
            var restoreop = new RestoreOperation() { SourceFolder = vdiskfolder, TargetFolder = targetfolder };
            var vmachine = this.GetAllVirtualMachines().Where(x => x.Name == files[0].Machine).FirstOrDefault();

            restoreop.Name = "Restore - " + vmachine.Name;
            restoreop.ParentID = vmachine.UniqueID;

            restoreop.TargetMachine = vmachine.Name;

            restoreop.FileNames.AddRange(files);

            this.Restore(restoreop);
        }

        /// <summary>
        /// Schedules a restore by queuing a task, unless a matching restore is already stored.
        /// </summary>
        public void Restore(RestoreOperation operation)
        {
            // A stored RestoreOperation with the same source machine GUID, target folder, pool and
            // datastore makes this call return silently; the file list and name are not compared.
            var sameops = StoreManager.Instance.GetAll<RestoreOperation>().Where(x =>
                                                                                    x.SourceMachineGUID == operation.SourceMachineGUID

                                                                                    &&

                                                                                    x.TargetFolder == operation.TargetFolder
                                                                                    &&
                                                                                    x.TargetPool == operation.TargetPool
                                                                                    &&
                                                                                    x.TargetDatastore == operation.TargetDatastore);
            if (sameops.Count() != 0)
            {
                return;
            }

            this.Log(new LogEntry() { SeverityString = "Info", Source = "CaldeTia Server", Text = "Restore directive [" + operation.Name + "] received and scheduled." });

            // An empty FileNames list means a full machine restore, otherwise a files restore. For
            // example, three file names with IsDisasterRecovery false give LocalFilesRestore at
            // Normal priority, while disaster recovery always raises priority to High. The whole
            // operation travels serialized in Package.
            var restoretask = new CaldeTia.DataModel.TaskOperation()
            {
                OperationType = operation.FileNames.Count == 0 ? PackageOperationType.LocalFullMachineRestore : PackageOperationType.LocalFilesRestore,
                MachineName = operation.TargetMachine,
                Name = operation.Name,
                Priority = operation.IsDisasterRecovery ? OperationPriority.High : OperationPriority.Normal,
                Package = StoreManager.Instance.Serialize<RestoreOperation>(operation)
            };
            this.EnqueueTask(restoretask);
        }

        /// <summary>
        /// A local node answers from this server's own drives; any other node is asked through a
        /// proxy client built from its proxy URL, and only the drive names are kept.
        /// </summary>
        public List<String> GetRestoreTargetRoots(InfrastructureNode parent)
        {
            if (parent.IsLocalHost)
            {
                return this.GetAllServerDrives();
            }

            var c = new CaldeTiaProxyServiceClient().Configure(parent.GetProxyUrl());

            return c.GetDriveRoots().Select(x => x.Name).ToList();
        }

        /// <summary>
        /// Unlike GetRestoreTargetRoots, the local branch returns the filtered Drive list from
        /// GetDrives rather than every drive name.
        /// </summary>
        public List<CaldeTia.DataModel.Drive> GetRestoreTargetRootFolders(InfrastructureNode parent)
        {
            if (parent.IsLocalHost)
            {
                return this.GetDrives();
            }

            var c = new CaldeTiaProxyServiceClient().Configure(parent.GetProxyUrl());
            return c.GetDriveRoots();
        }

        /// <summary>
        /// Same local-or-proxy split as above, returning child folder names of parentfolder on the
        /// chosen node.
        /// </summary>
        public List<string> GetRestoreTargetChildFolders(InfrastructureNode parent, string parentfolder)
        {
            if (parent.IsLocalHost)
            {
                return this.GetChildFolders(parentfolder);
            }

            var c = new CaldeTiaProxyServiceClient().Configure(parent.GetProxyUrl());
            return c.GetChildFolders(parentfolder);
        }

        /// <summary>
        /// Lists the name of every drive DriveInfo reports, whatever its type or readiness, so
        /// optical or unready drives appear too.
        /// </summary>
        public List<String> GetAllServerDrives()
        {
            var list = new List<String>();
            foreach (var drive in DriveInfo.GetDrives())
            {
                list.Add(drive.Name);
            }

            return list;
        }

        /// <summary>
        /// Picks the first drive whose name is a case-insensitive prefix of the folder, so
        /// "d:\backups" matches "D:\". A path on no local drive, such as a UNC path, gives null.
        /// </summary>
        public Drive GetDrive(String folder)
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (folder.StartsWith(drive.Name, StringComparison.OrdinalIgnoreCase))
                {
                    return this.GetDrive(drive);
                }
            }

            return null;
        }

        /// <summary>
        /// Lists fixed, network and removable drives, replacing or hiding drives that belong to a
        /// Ready network share whose letter prefixes the drive name, for example share letter "E"
        /// against drive "E:\".
        /// </summary>
        public List<Drive> GetDrives()
        {
            var drives = new List<Drive>();

            var shares = StoreManager.Instance.GetAll<NetworkShare>().ToList();

            foreach (var nfo in DriveInfo.GetDrives())
            {
                if (nfo.DriveType == DriveType.Fixed || nfo.DriveType == DriveType.Network || nfo.DriveType == DriveType.Removable)
                {
                    var share = shares.Where(x => !string.IsNullOrEmpty(x.Letter) && nfo.Name.StartsWith(x.Letter, StringComparison.OrdinalIgnoreCase) && x.Status == ShareStatus.Ready).FirstOrDefault();
                    if (share != null)
                    {
                        // Drives of a mounted virtual disk are left out of the list entirely.
                        if (share.FileSystem == FileSystemType.VirtualDisk)
                        {
                            continue;
                        }
                        else if (share.FileSystem == FileSystemType.VSQFS)
                        {
                            // A shared disk is hidden while any ActivateSharedDisk task is still
                            // stored, and once no such task remains it is described from the share
                            // record instead of from DriveInfo.
                            if (StoreManager.Instance.GetAllSafe<TaskOperation>().Where(x => x.OperationType == PackageOperationType.ActivateSharedDisk).Any()) //Task not completed yet
                            {
                                continue;
                            }

                            drives.Add(this.GetDrive(share)); //Shared Disk Mounted Ok
                            continue;
                        }
                    }

                    drives.Add(this.GetDrive(nfo));
                }
            }

            // A shared disk still Mounting has no drive yet, so only the first such share is added
            // as a not-ready entry when no listed drive starts with its letter and no activation
            // task is pending.
            var share_disk = shares.Where(x => x.FileSystem == FileSystemType.VSQFS && x.Status == ShareStatus.Mounting).FirstOrDefault();
            if (share_disk != null && !drives.Where(x => x.Letter.StartsWith(share_disk.Letter, StringComparison.OrdinalIgnoreCase)).Any())
            {
                if (!StoreManager.Instance.GetAllSafe<TaskOperation>().Where(x => x.OperationType == PackageOperationType.ActivateSharedDisk).Any())
                {
                    drives.Add(this.GetDrive(share_disk));
                }
            }

            return drives;
        }

        /// <summary>
        /// Builds the entry from the share record alone: letter "E" becomes "E:\", size comes from
        /// ExpectedSize, used space is 0, and Ready is false while the share is Mounting.
        /// </summary>
        private Drive GetDrive(NetworkShare share)
        {
            var drive = new Drive()
            {
                Letter = share.Letter + @":\",
                Size = share.ExpectedSize,
                UsedSpace = 0,
                Ready = share.Status != ShareStatus.Mounting,
                FileSystem = FileSystemType.VSQFS
            };
            return drive;
        }

        /// <summary>
        /// Fields set before an exception are kept and the rest stay at their defaults; an unready
        /// drive throws on TotalSize, leaving only Letter filled. Every type other than Fixed,
        /// removable ones included, is labelled Network.
        /// </summary>
        private Drive GetDrive(DriveInfo nfo)
        {
            var drive = new Drive();
            try
            {
                drive.Letter = nfo.Name;
                drive.Size = nfo.TotalSize;
                drive.UsedSpace = nfo.TotalSize - nfo.AvailableFreeSpace;

                if (nfo.DriveType == DriveType.Fixed)
                {
                    drive.FileSystem = FileSystemType.Local;
                }
                else
                {
                    drive.FileSystem = FileSystemType.Network;
                }
            }
            catch (Exception)
            {
            }

            return drive;
        }

        /// <summary>
        /// Returns subfolder names only, not full paths, skipping any whose path contains "$". A
        /// missing or unreadable folder makes GetDirectories throw, which yields an empty list.
        /// </summary>
        public List<String> GetChildFolders(String parentfolder)
        {
            var list = new List<String>();

            try
            {
                foreach (var item in Directory.GetDirectories(parentfolder))
                {
                    if (item.IndexOf("$") == -1)
                    {
                        list.Add(Path.GetFileName(item));
                    }
                }
            }
            catch { }
            return list;
        }

        #endregion Restore Tasks

        #region Mail Server Functions

        /// <summary>
        /// Drops every stored MailServer before storing the given one, so only this server remains
        /// as the default.
        /// </summary>
        public void UpdateDefaultMailServer(MailServer server)
        {
            StoreManager.Instance.Drop<MailServer>();
            StoreManager.Instance.Set<MailServer>(server);
        }

        public MailServer GetDefaultMailServer()
        {
            return StoreManager.Instance.GetDefaultOrEmpty<MailServer>();
        }

        #endregion Mail Server Functions

        #region Logging

        /// <summary>
        /// The private log helpers write straight to the store and skip the error reporting and
        /// syslog forwarding done by Log.
        /// </summary>
        private void LogInfo(String message)
        {
            this.LogInfo("Service", message);
        }

        private void LogWarning(String source, String message)
        {
            StoreManager.Instance.Set<LogEntry>(new LogEntry() { SeverityString = "Warning", Source = source, CreationDate = DateTime.Now, Text = message });
        }

        private void LogError(String source, Exception ex)
        {
            StoreManager.Instance.Set<LogEntry>(new LogEntry() { SeverityString = "Error", Source = source, CreationDate = DateTime.Now, Text = ex.ToStringComplete(true) });
        }

        private void LogError(String source, String errorstring)
        {
            StoreManager.Instance.Set<LogEntry>(new LogEntry() { SeverityString = "Error", Source = source, CreationDate = DateTime.Now, Text = errorstring });
        }

        private void LogInfo(String source, String message)
        {
            StoreManager.Instance.Set<LogEntry>(new LogEntry() { SeverityString = "Info", Source = source, CreationDate = DateTime.Now, Text = message });
        }

        /// <summary>
        /// Stores the entry first; Error and CriticalStop entries, or any whose text contains
        /// "[REPORT]", are also sent to ErrorsReporter with license properties attached. Every
        /// entry is then sent to syslog with its severity lowercased.
        /// </summary>
        public void Log(LogEntry entry)
        {
            StoreManager.Instance.Set<LogEntry>(entry);

            if (entry.SeverityString == "Error" || entry.SeverityString == "CriticalStop" || entry.Text.IndexOf("[REPORT]") != -1)
            {
                ErrorsReporter.Report(new Exception(entry.Text), "CaldeTia.Server", this.GetInstanceConfiguration().RunningVersion, new List<Property> {
                    new Property() { Name = "Source", Value=entry.Source},
                    new Property() { Name = "License", Value=this.GetLicenseData().TypeName},
                    new Property() { Name = "Instance", Value=this.GetLicenseData().InstanceName},
                    new Property() { Name = "Company", Value=this.GetLicenseData().UserCompany},
                    new Property() { Name = "Serial", Value=this.GetLicenseData().Serial}
                });
            }

            SysLogClient.Instance.Log(entry.CreationDate, entry.SeverityString.ToLower(), entry.Source, entry.Text);
        }

        /// <summary>
        /// Deletes downward from toindex and stops at the first Delete that returns false or after
        /// index 0. For example, toindex 3 with all entries present deletes 3, 2, 1 and 0.
        /// </summary>
        public void TruncateLog(Int32 toindex)
        {
            while (StoreManager.Instance.Delete<LogEntry>(toindex, true) && toindex > 0)
            {
                toindex--;
            }
        }

        /// <summary>
        /// Returns at most 2500 entries with UniqueID above highestuid, so a caller can pass the
        /// highest id it holds to fetch the next batch.
        /// </summary>
        public List<LogEntry> GetLogEntries(Int32 highestuid)
        {
            return StoreManager.Instance.GetInstanceStorage<LogEntry>().Where(item => item.UniqueID > highestuid).Take(2500).ToList();
        }

        /// <summary>
        /// Entries created at or after the date, capped at 2500 like the other queries.
        /// </summary>
        public List<LogEntry> GetLogEntriesByDate(DateTime date)
        {
            return StoreManager.Instance.GetInstanceStorage<LogEntry>().Where(item => (item.CreationDate >= date)).Take(2500).ToList();
        }

        public List<LogEntry> GetLogEntriesByDateSource(String source, DateTime date)
        {
            // Matches the source exactly, case included, besides the date bound and the 2500 cap.
            return StoreManager.Instance.GetInstanceStorage<LogEntry>().Where(item => (item.CreationDate >= date && item.Source == source)).Take(2500).ToList();
        }

        public void TailLogs(Int32 maxentries)
        {
            StoreManager.Instance.Tail<LogEntry>(maxentries);
        }

        /// <summary>
        /// After dropping all entries one Info entry records who cleared the log and from which
        /// machine, so the log is not empty after a clear.
        /// </summary>
        public void ClearLogs(String username, String machinename)
        {
            StoreManager.Instance.Drop<LogEntry>();
            StoreManager.Instance.Set<LogEntry>(new LogEntry() { SeverityString = "Info", Source = "Scheduler", CreationDate = DateTime.Now, Text = "Log Clear command received from user [" + username + "], machine [" + machinename + "]. All logs have been deleted." });
        }

        #endregion Logging

        #region Variables

        /// <summary>
        /// Keeps variables whose key contains "MAIL" as a case-sensitive substring anywhere in the
        /// key.
        /// </summary>
        public List<Variable> GetTemplateEmailParts()
        {
            var list = new List<Variable>();
            foreach (var item in StoreManager.Instance.GetAll<Variable>())
            {
                if (item.Key.IndexOf("MAIL") != -1)
                {
                    list.Add(item);
                }
            }

            return list;
        }

        #endregion Variables

        #region Pending Mail

        /// <summary>
        /// Stores the mail directly, without the signature check SavePendingMail applies.
        /// </summary>
        public void EnqueueEmail(PendingMail mail)
        {
            StoreManager.Instance.Set<PendingMail>(mail);
        }

        public List<PendingMail> GetPendingMails()
        {
            return StoreManager.Instance.GetAllSafe<PendingMail>();
        }

        /// <summary>
        /// A mail failing verification is dropped with no result to the caller; the reason is only
        /// logged.
        /// </summary>
        public void SavePendingMail(PendingMail mail)
        {
            if (!this.VerifyMailSignature(mail))
            {
                return;
            }

            StoreManager.Instance.Set<PendingMail>(mail);
        }

        /// <summary>
        /// Decrypts the signature with the license serial and machine and splits it on '|'. The
        /// first part must equal the serial and the second part, parsed as an en-US date, must be
        /// no more than 16 minutes old. For example, a stamp of 10:00 passes at 10:16 and fails at
        /// 10:17. Any exception, including a missing part or an unparseable date, rejects the mail.
        /// </summary>
        private Boolean VerifyMailSignature(PendingMail mail)
        {
            if (mail == null || String.IsNullOrEmpty(mail.Signature))
            {
                return false;
            }

            try
            {
                var val = Security.DecryptString(mail.Signature, this.GetLicenseData().Serial, this.GetLicenseData().Machine);
                var parts = val.Split(new char[] { '|' });
                if (parts[0] != this.GetLicenseData().Serial)
                {
                    this.LogError("VerifyMailSignature", "Mail signature base data is invalid. Mail rejected.");
                    return false;
                }

                var left = DateTime.Parse(parts[1], new CultureInfo("en-US"));
                if (DateTime.Now.Subtract(left).TotalMinutes > 16)
                {
                    this.LogError("VerifyMailSignature", "Mail signature is expired. Mail rejected.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                this.LogError("VerifyMailSignature", "Bad Mail signature. Mail rejected. " + ex.ToStringComplete());
                return false;
            }

            return true;
        }

        #endregion Pending Mail

        #region FileSystem

        /// <summary>
        ///     Used for ping functionality.
        /// </summary>
        public Boolean Ping()
        {
            return true;
        }

        /// <summary>
        /// Delegates to GetDirectRootEntries with the folder only.
        /// </summary>
        public List<VFileSystemEntry> GetRootEntries(string virtualdisksfolder, bool usestaticindex)
        {
            return this.GetDirectRootEntries(virtualdisksfolder);
        }

        /// <summary>
        /// Delegates to GetDirectChildEntries with the parent only.
        /// </summary>
        public List<VFileSystemEntry> GetChildEntries(VFileSystemEntry parent, bool usestaticindex)
        {
            return this.GetDirectChildEntries(parent);
        }

        /// <summary>
        /// Builds root entries for every partition, or logical volume, of every readable image file
        /// in the folder, caching each opened file system in FSInMemoryCache under the entry's
        /// Folder.
        /// </summary>
        public List<VFileSystemEntry> GetDirectRootEntries(String virtualdisksfolder)
        {
            this.InitFSInMemoryCache();
            var results = new List<VFileSystemEntry>();

            // A missing folder is logged as an error and gives an empty list rather than an
            // exception.
            if (!Directory.Exists(virtualdisksfolder))
            {
                this.Log(new LogEntry() { SeverityString = "Error", Source = "GetRootEntries", Text = "Missing virtual disk folder " + virtualdisksfolder + ". If the backup folder has been rolled, you can use the merge function to resurrect it." });
                return results;
            }

            var diskFiles = Directory.GetFiles(virtualdisksfolder);
            // diskNumber numbers the image files from 1 in directory order. It only advances for
            // files that open, so the numbers shift when a file is skipped.
            var diskNumber = 1;
            foreach (var filepath in diskFiles)
            {
                var diskFileName = Path.GetFileName(filepath);

                IDiskReader r = null;

                try
                {
                    // Files the factory does not recognise return null and are skipped silently;
                    // read failures are logged together with any collected file-system errors
                    // before moving on.
                    r = DiskReadersFactory.GetReader(filepath);

                    if (r == null)
                    {
                        continue;
                    }
                }
                catch (Exception exr)
                {
                    this.LogError("GetDirectRootEntries", "Disk " + diskFileName + " could not be read. Error was:" + exr.ToStringComplete(true));
                    if (GlobalFSErrors.Instance.Errors.Count != 0)
                    {
                        this.LogError("GetDirectRootEntries", string.Join(";", GlobalFSErrors.Instance.Errors));
                    }

                    continue;
                }

                this.LogInfo("GetDirectRootEntries", "Accessing Disk " + diskFileName + ". " + (r.CurrentDisk != null ? r.CurrentDisk.DiskTypeInfo.Name : "*Unknown*") + " found.");

                int pidx = 1;
                int lidx = 1;

                var parts = r.GetPartitions();
                foreach (var part in parts)
                {
                    // Partition indexes start at 1 per disk and feed into the root entry with the
                    // disk number.
                    var root = r.GetRootEntry(part, diskNumber, pidx);
                    try
                    {
                        var tfs = BaseDiskReader.Open(part);
                        // The first file system cached under a key is kept, so a later disk
                        // producing the same Folder does not replace it. Entries that fail to open
                        // still appear, with the name marked Bad, except DiskGroup entries with no
                        // file system.
                        if (tfs != null && !FSInMemoryCache.ContainsKey(root.Folder))
                        {
                            FSInMemoryCache.Add(root.Folder, tfs);
                        }
                        else if (tfs == null && root.EntryType != VFSEType.DiskGroup)
                        {
                            root.Name += " (Bad)";
                        }
                    }
                    catch (Exception badsubex)
                    {
                        root.Name += " (Bad:" + badsubex.Message + ")";
                    }

                    results.Add(root);
                    pidx++;
                }

                // pidx still at 1 means the disk had no partitions, and only then are logical
                // volumes read, numbered from 1 by lidx.
                if (pidx == 1)
                {
                    //if no partitions, try volumes

                    var lgvolumes = r.GetLogicalVolumes();
                    foreach (var lgvolume in lgvolumes)
                    {
                        var root = r.GetRootEntry(lgvolume, diskNumber, lidx);
                        try
                        {
                            var tfs = BaseDiskReader.Open(lgvolume);
                            if (tfs != null && !FSInMemoryCache.ContainsKey(root.Folder))
                            {
                                FSInMemoryCache.Add(root.Folder, tfs);
                            }
                            else if (tfs == null && root.EntryType != VFSEType.DiskGroup)
                            {
                                root.Name += " (Bad)";
                            }
                        }
                        catch (Exception badsubex)
                        {
                            root.Name += " (Bad:" + badsubex.Message + ")";
                        }

                        results.Add(root);
                        lidx++;
                    }
                }
                diskNumber++;
            }
            return results;
        }

        /// <summary>
        /// Lists the folders and files directly under a cached directory, caching each subfolder so
        /// it can be listed by a later call.
        /// </summary>
        public List<VFileSystemEntry> GetDirectChildEntries(VFileSystemEntry parent)
        {
            var results = new List<VFileSystemEntry>();
            try
            {
                DiscDirectoryInfo dfi = null;

                // A root entry has Folder equal to ParentDiskLabel and is cached under that value
                // alone; deeper entries are keyed by label plus folder, for example "D1" and
                // "\Docs" give "D1\Docs". A key not yet cached throws, which is logged and returns
                // an empty list.
                if (parent.Folder == parent.ParentDiskLabel)
                {
                    dfi = FSInMemoryCache[parent.Folder];
                }
                else
                {
                    dfi = FSInMemoryCache[parent.ParentDiskLabel + parent.Folder];
                }

                var dirs = dfi.GetDirectories();
                foreach (var dir in dirs)
                {
                    var vfse = new VFileSystemEntry();

                    vfse.Folder = dir.FullName;
                    vfse.Name = dir.Name;
                    vfse.EntryType = VFSEType.Folder;
                    vfse.VDiskFile = parent.VDiskFile;
                    vfse.ParentDiskLabel = parent.ParentDiskLabel;
                    results.Add(vfse);

                    // Caching each subfolder under label plus FullName is what lets the next call
                    // for that child find it, so folders can only be browsed after their parent
                    // has been listed.
                    if (!FSInMemoryCache.ContainsKey(parent.ParentDiskLabel + dir.FullName))
                    {
                        FSInMemoryCache.Add(parent.ParentDiskLabel + dir.FullName, dir);
                    }
                }

                var files = dfi.GetFiles();
                foreach (var file in files)
                {
                    var vfse = new VFileSystemEntry();

                    vfse.Folder = file.DirectoryName;
                    vfse.VDiskFile = parent.VDiskFile;

                    // A one-character DirectoryName becomes empty, so files at the volume root
                    // carry an empty Folder.
                    if (vfse.Folder.Length == 1)
                    {
                        vfse.Folder = string.Empty;
                    }

                    vfse.Name = file.Name;
                    vfse.ParentDiskLabel = parent.ParentDiskLabel;

                    vfse.EntryType = VFSEType.File;
                    results.Add(vfse);
                }
            }
            catch (Exception ex)
            {
                this.LogError("GetDirectChildEntries", ex);
            }
            return results;
        }

        /// <summary>
        /// A failed drop is logged, not thrown; after a drop, child entries can only be listed
        /// again once GetDirectRootEntries has rebuilt the cache.
        /// </summary>
        public void CloseMachineHandles()
        {
            this.LogInfo("Dropping FS Cache.");
            try
            {
                this.DropFSInMemoryCache();
            }
            catch (Exception exfs)
            {
                this.LogError("CloseMachineHandles", "Fs cache drop failed. Error was:" + exfs.ToStringComplete(true));
            }
        }

        #endregion FileSystem
    }
}
