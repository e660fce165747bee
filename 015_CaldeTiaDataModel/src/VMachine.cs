/*
 * Models one virtual machine as a storable record with status, origin, host, disks, indexing and
 * config settings, plus its history of backup operations. The constructor creates every collection
 * and nested object, yet the calculated properties still check those parts for null. Backups is
 * searched by parent backup id, run GUID and result to find earlier operations and per-disk change
 * markers. Markers are stored as "diskguid|changeid" strings that SetDiskChangeIdOnOperation
 * writes and the Get…ChangeId methods read. ToBaseMachine flattens a machine into a VMachineBase
 * summary row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CaldeTia.DataStore.Model;

namespace CaldeTia.DataModel
{
    public class VMachine : StorableObject
    {
        public VMachine()
        {
            Backups = new List<BackupOperation>();
            Disks = new List<VDisk>();
            Host = new VMHost();
            Origin = new VMachineOrigin();
            // The VMachineStatus constructor also creates the Cloud and DisasterRecovery
            // operations that HasCloudBackup and HasDisasterRecoveryBackup read.
            Status = new VMachineStatus { Current = VMachineStatusType.NormalIdle, LastUpdate = DateTime.Now };
            TasksState = new VMachineTasksState();
            Indexing = new VMachineIndexingConfig();
            Configuration = new VMachineConfig();
        }
        #region Properties

        public NodeTechnology ParentTechnology { get; set; }
        
        public VMachineTasksState TasksState { get; set; }

        public VMachineIndexingConfig Indexing { get; set; }

        public VMachineConfig Configuration { get; set; }

        public VMachineStatus Status { get; set; }
        public VMachineOrigin Origin { get; set; }
        public String GUID { get; set; }
        public String LongGUID { get; set; }
        public String Name { get; set; }
        public String Model { get; set; }
        public float PhysicalMemory { get; set; }
        public String NodeFolder { get; set; }
        public Boolean IsDisasterRecovery { get; set; }
        public String OSName { get; set; }
        public List<VDisk> Disks { get; set; }
        public Boolean Missing { get; set; }
        public Int32 MissingCounter { get; set; }
        public List<BackupOperation> Backups { get; set; }
        public VMHost Host { get; set; }
        public String DataStore { get; set; }
        public String ResourcePool { get; set; }
        public Boolean HasDesktopAgent { get; set; }

        #endregion

        #region Calculated Properties

        /// <summary>
        /// Reports false instead of throwing when Status is null.
        /// </summary>
        public Boolean IsInvalidated
        {
            get
            {
                if (Status == null) return false;

                return Status.Invalidated;
            }
        }

        /// <summary>
        /// Both origin properties return an empty string when Origin is null, and OriginSignature
        /// reads Origin.InstanceName.
        /// </summary>
        public String OriginName
        {
            get
            {
                if (Origin == null) return String.Empty;

                return Origin.Name;
            }
        }

        public String OriginSignature
        {
            get
            {
                if (Origin == null) return String.Empty;

                return Origin.InstanceName;
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// The shorter overloads pass empty text and zero progress and max, so calling them clears
        /// any earlier message and progress.
        /// </summary>
        public void SetState(VMachineStatusType state)
        {
            SetState(state, String.Empty, 0, 0);
        }
        public void SetState(VMachineStatusType state, String text)
        {
            SetState(state, text, 0, 0);
        }
        /// <summary>
        /// Overwrites all five status fields and stamps LastUpdate with local time. Status must not
        /// be null here, unlike in the getters that check it.
        /// </summary>
        public void SetState(VMachineStatusType state, String text, int progress, int max)
        {
            Status.Current = state;
            Status.LastUpdate = DateTime.Now;
            Status.Message = text;
            Status.Progress = progress;
            Status.Max = max;
        }
        /// <summary>
        /// Replaces every dot with an underscore, so "web.prod.local" becomes "web_prod_local". It
        /// throws if Name is null.
        /// </summary>
        public String GetBaseName()
        {
            var baseName = Name;
            baseName = baseName.Replace(".", "_");
            return baseName;
        }
        /// <summary>
        /// Only the last entry of Backups is checked, so an InProgress entry earlier in the list
        /// does not count.
        /// </summary>
        public Boolean HasBackupInProgress
        {
            get
            {
                if (Backups == null || Backups.Count == 0) return false;
                return Backups[Backups.Count - 1].Result == BackupOperationResult.InProgress;
            }
        }

        /// <summary>
        /// Falls back to NormalIdle when Status is null, the same rule as the static GetStatus.
        /// </summary>
        public VMachineStatusType CurrentState
        {
            get
            {
                if (Status == null) return VMachineStatusType.NormalIdle;

                return Status.Current;
            }
        }
        
        /// <summary>
        /// A NetworkId of 0 counts as no cloud backup, even when the result is Successful.
        /// </summary>
        public Boolean HasCloudBackup
        {
            get
            {
                if (Status == null || Status.Cloud == null) return false;

                return Status.Cloud.Result == BackupOperationResult.Successful && Status.Cloud.NetworkId != 0;
            }
        }

        /// <summary>
        /// Same rule as HasCloudBackup, applied to the disaster recovery operation.
        /// </summary>
        public Boolean HasDisasterRecoveryBackup
        {
            get
            {
                if (Status == null || Status.DisasterRecovery == null) return false;

                return Status.DisasterRecovery.Result == BackupOperationResult.Successful && Status.DisasterRecovery.NetworkId != 0;
            }
        }
        /// <summary>
        /// Linear search by exact, case-sensitive GUID. The first match wins, and an unknown GUID
        /// gives an empty label.
        /// </summary>
        public String GetDiskName(String guid)
        {
            foreach (var disk in Disks)
            {
                if (disk.GUID == guid)
                    return disk.Label;
            }

            return String.Empty;
        }

        /// <summary>
        /// Walks every match and overwrites result each time, so it returns the last matching
        /// operation in list order, or null when none matches. List order decides here, not
        /// StartDate.
        /// </summary>
        public BackupOperation GetLastSuccessfulBackup(int backupid, string basetype)
        {
            BackupOperation result = null;
            foreach (BackupOperation backupOperation in
                from x in Backups
                where x.ParentID == backupid
                      && x.Result == BackupOperationResult.Successful
                      && x.BaseType == basetype
                select x)
            {
                result = backupOperation;
            }
            return result;
        }
        /// <summary>
        /// Returns the first successful, not-cleaned operation in list order whose TargetFolder
        /// exists for the running process and holds at least one file directly inside it. A folder
        /// with only subfolders does not count, and the disk is checked for each candidate until
        /// one qualifies.
        /// </summary>
        public BackupOperation GetPreviousValidBackup(int backupid)
        {
            foreach (BackupOperation backupOperation in
                from x in Backups
                where x.ParentID == backupid && !x.Cleaned && x.Result == BackupOperationResult.Successful
                select x)
            {
                if (System.IO.Directory.Exists(backupOperation.TargetFolder)
                    && System.IO.Directory.GetFiles(backupOperation.TargetFolder).Length > 0)
                    return backupOperation;
            }
            return null;
        }

        /// <summary>
        /// Sorts successful operations with the same ParentID by StartDate, newest first, and
        /// returns the first one, or null.
        /// </summary>
        public BackupOperation GetPreviousBackupOperation(BackupOperation current)
        {
            var previous = from x in Backups orderby x.StartDate descending where x.ParentID == current.ParentID && x.Result == BackupOperationResult.Successful select x;
            return previous.FirstOrDefault();
        }

        /// <summary>
        /// Start date of the newest successful operation across all parents. Returns
        /// DateTime.MinValue when there is none, and ToBaseMachine passes that on as LastBackup.
        /// </summary>
        private DateTime GetLastBackupDate()
        {
            var last = from x in Backups orderby x.StartDate descending where x.Result == BackupOperationResult.Successful select x;
            var lastbackup = last.FirstOrDefault();
            if (lastbackup == null) return DateTime.MinValue;
            return lastbackup.StartDate;
        }

        public String GetOperationChangeId(String diskguid, BackupOperation operation)
        {
            // An operation without change markers gives an empty result.
            if (operation.ChangeIDs == null) return String.Empty;
            foreach (String id in operation.ChangeIDs)
            {
                // For disk "abc" and entry "abc|52-1", IndexOf finds "abc|" at 0, and the text
                // after the first bar, "52-1", is returned.
                if (id.IndexOf(diskguid + "|") == 0)
                {
                    return id.Substring(id.IndexOf("|") + 1);
                }
            }

            return String.Empty;
        }
        /// <summary>
        /// Takes the last successful operation for this parent in list order, not by date, and
        /// reads that disk's marker the same way GetOperationChangeId does. Returns empty when
        /// there is no such operation, no markers, or no entry for the disk.
        /// </summary>
        public String GetDiskChangeId(String diskguid, int backupid)
        {
            var backups = from x in Backups where x.ParentID == backupid && x.Result == BackupOperationResult.Successful select x;
            var lastbackup = backups.LastOrDefault();
            if ((lastbackup == null) || (lastbackup.ChangeIDs == null) || (lastbackup.ChangeIDs.Count == 0)) return String.Empty;
            
            foreach (String id in lastbackup.ChangeIDs)
            {
                if (id.IndexOf(diskguid + "|") == 0)
                {
                    return id.Substring(id.IndexOf("|") + 1);
                }
            }
            return String.Empty;
        }
        /// <summary>
        /// Uses the last operation with this run GUID in list order; any positive result is the
        /// marker count.
        /// </summary>
        public int GetCurrentOperationChangeIdCount(String backuprunguid)
        {
            var backups = from x in Backups where x.BackupRunGUID == backuprunguid select x;
            var backup = backups.LastOrDefault();
            if (backup == null) return -3; //Backup not found
            if (backup.ChangeIDs == null) return -2; //Change IDs list not found
            if (backup.ChangeIDs.Count == 0) return -1; //Change IDs list is empty

            return backup.ChangeIDs.Count;
        }
        /// <summary>
        /// Replaces the disk's marker on the last operation with this run GUID and creates the list
        /// if needed. Returns false only when no such operation exists.
        /// </summary>
        public Boolean SetDiskChangeIdOnOperation(String guid, String changeid, String backuprunguid)
        {
            var backups = from x in Backups where x.BackupRunGUID == backuprunguid select x;
            var backup = backups.LastOrDefault();
            if (backup == null) return false;

            if (backup.ChangeIDs == null) backup.ChangeIDs = new List<string>();

            for (int i = 0; i < backup.ChangeIDs.Count; i++)
            {
                // Removes the first entry that contains guid + "|" anywhere in it and then stops,
                // so at most one old entry goes per call.
                if (backup.ChangeIDs[i].IndexOf(guid + "|") != -1)
                {
                    backup.ChangeIDs.RemoveAt(i);
                    break;
                }
            }

            // Added after the removal, so the disk's newest marker sits at the end of the list.
            backup.ChangeIDs.Add(guid + "|" + changeid);

            return true;
        }
        public VMachineBase ToBaseMachine()
        {
            // OS drops the text "(64-bit)", so "Windows Server (64-bit)" becomes "Windows Server "
            // with a trailing space, and it shows " - " when the name is empty. Size sums disk
            // sizes in KB. Disks and Backups must not be null.
            var return_value = new VMachineBase
                                   {
                                       UniqueId = UniqueID, 
                                       ParentId = ParentID, 
                                       Name = Name,
                                       Missing = Missing, 
                                       OS = String.IsNullOrEmpty(OSName) ? " - " : OSName.Replace("(64-bit)", String.Empty),
                                       DisksCount = Disks.Count, 
                                       Size = Disks.Sum(x => x.SizeInKB), 
                                       Status = Status,
                                       StatusText = Status != null ? Status.Current.ToString() : "NormalIdle", 
                                       StatusMessage = Status != null ? Status.Message : String.Empty,
                                       LastUpdate = Status != null ? Status.LastUpdate : DateTime.MinValue, 
                                       LastBackup = GetLastBackupDate(),
                                       ParentFolder = NodeFolder, 
                                       ParentHost = Host != null ? Host.Name : String.Empty,
                                       ParentPool = String.IsNullOrEmpty(ResourcePool) ? String.Empty : ResourcePool, 
                                       ParentDatastore = DataStore
                                   };
            // An idle machine never shows a leftover message, whatever Status.Message holds.
            if (return_value.StatusText == VMachineStatusType.NormalIdle.ToString()) return_value.StatusMessage = String.Empty;
            // SortState gives rows the numeric value of the current state to order by, and it
            // stays 0 when Status is null.
            if (return_value.Status !=null) return_value.SortState = (int) return_value.Status.Current;

            return return_value;
        }

        /// <summary>
        /// A null machine or a null status is treated as NormalIdle.
        /// </summary>
        public static VMachineStatusType GetStatus(VMachine vMachine)
        {
            if (vMachine == null || vMachine.Status == null) return VMachineStatusType.NormalIdle;
            return vMachine.Status.Current;
        }


        /// <summary>
        /// False when TasksState is null.
        /// </summary>
        public Boolean HadFullRestore
        {
            get
            {
                if (TasksState == null) return false;

                return TasksState.HadFullRestore;
            }
        }

        /// <summary>
        /// Creates TasksState if it is missing. This method sets HadFullRestore true but never
        /// clears it, so one full restore keeps it true.
        /// </summary>
        public void SetLastRestore(DateTime date, Boolean wasfull)
        {
            if (TasksState != null)
            {
                TasksState.LastRestore = date;
            }
            else
            {
                TasksState = new VMachineTasksState {LastRestore = date};
            }

            if (wasfull) TasksState.HadFullRestore = true;
        }

        #endregion
    }
    /// <summary>
    /// Flat summary of a machine, filled by ToBaseMachine.
    /// </summary>
    public class VMachineBase
    {
        public int UniqueId { get; set; }
        public int ParentId { get; set; }
        public string Name { get; set; }
        public bool Missing { get; set; }
        public string OS { get; set; }
        public int DisksCount { get; set; }
        public float Size { get; set; }
        public DateTime LastBackup { get; set; }
        public string StatusText { get; set; }
        public string StatusMessage { get; set; }
        public int SortState { get; set; }
        public VMachineStatus Status { get; set; }
        public DateTime LastUpdate { get; set; }
        public string ParentFolder { get; set; }
        public string ParentPool { get; set; }
        public string ParentHost { get; set; }
        public string ParentDatastore { get; set; }

        /// <summary>
        /// Joins the name and parent placement into one line. Name "vm1", folder "F", pool "", host
        /// "h1" and datastore "ds" give "vm1;Folder:F;Pool:;Host:h1;DataStore:ds", and a null part
        /// adds nothing.
        /// </summary>
        public string RawData
        {
            get
            {
                return Name + ";Folder:" + ParentFolder + ";Pool:" + ParentPool + ";Host:" + ParentHost + ";DataStore:" + ParentDatastore;
            }
        }
    }
}
