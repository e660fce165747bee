/*
 * Declares the shared enumerations of the data model, covering backup results and start modes,
 * file system kinds, signals, package operations, machine states, priorities and mail settings.
 * Every member has an explicit value, so the numbers stay fixed even if members are reordered.
 * Several enums leave gaps or list values out of order, and casting an unlisted number still
 * compiles but matches no named member.
 */
using System;

namespace CaldeTia.DataModel
{
    /// <summary>
    /// Unknown is 0, so default(BackupOperationResult) and an unset field of this type read as
    /// Unknown rather than as any real outcome.
    /// </summary>
    public enum BackupOperationResult
    {
        Unknown = 0,
        InProgress = 1,
        Successful = 2,
        Failed = 3,
        Canceled = 4,
        Waiting = 5,
        NeverStarted = 6,
        Inactive = 7
    }
    /// <summary>
    /// The member names are lowercase x86 and x64, so Enum.Parse without ignoreCase accepts only
    /// that spelling; for example "X64" throws.
    /// </summary>
    public enum ServerArchitectureType
    {
        x86 = 0,
        x64 = 1
    }
    /// <summary>
    /// None is 0 and is the default; the five run modes use 1 through 5 with no gaps.
    /// </summary>
    public enum DayRunMode
    {
        None = 0,
        Complete = 1,
        Differential = 2,
        SmartCopy = 3,
        Active = 4,
        Manual = 5
    }
    /// <summary>
    /// ASAP is 0, so an unassigned start mode is ASAP, not OnDemand.
    /// </summary>
    public enum BackupSetStartMode
    {
        ASAP = 0,
        OnDemand = 1,
        OnSchedule = 2,
        OnTimer = 3,
        ContinuousDataProtection = 4
    }
    /// <summary>
    /// Value 5 is skipped because VSQFS is 6, so (FileSystemType)5 compiles, but Enum.IsDefined
    /// reports it as undefined and ToString returns "5".
    /// </summary>
    public enum FileSystemType
    {
        Local = 0,
        Network = 1,
        CaldeTiaCloud = 2,
        VirtualDisk = 3,
        DeduplicatedDrive = 4,
        VSQFS = 6
    }
    /// <summary>
    /// Success is 0, so a default-initialized result reads as Success; the three failure kinds are
    /// 1 to 3.
    /// </summary>
    public enum AuthenticationResultType
    {
        Success = 0,
        Failed = 1,
        UserNotFound = 2,
        UserHasNoRights = 3
    }
    /// <summary>
    /// Has a single member, CaldeTia = 0, which is also its default.
    /// </summary>
    public enum DataServiceType
    {
        CaldeTia = 0
    }
    public enum TransferModeEnum
    {
        NetworkStandard = 0,
        FromShare = 1
    }
    public enum ShareStatus
    {
        Ready = 0,
        Mounting = 1,
        Offline = 2
    }
    public enum HistoryModeEnum
    {
        None = 0,
        DateTime = 1,
        Number = 2
    }
    public enum VFSEType
    {
        Unknown = 0,
        File = 1,
        Folder = 2,
        NTFSDisk = 3,
        FATDisk = 4,
        ExtDisk = 5,
        UnsupportedMedia = 6,
        DiskGroup = 7,
        VMDKFile = 8
    }
    public enum VMachineIndexingFilterMode
    {
        None = 0,
        Include = 1,
        Exclude = 2
    }
    public enum TargetElementType
    {
        Backup = 0,
        DisasterRecovery = 1,
        Root = 2,
        VirtualDiskFile = 3,
        RemoteSource = 4,
        FullPackage = 5
    }
    public enum SignalType
    {
        Start = 0,
        Stop = 1,
        Pause = 2,
        Refresh = 3,
        Store = 4,
        Reconfigure = 5,
        UpdateAvailable = 6
    }
    public enum SignalTargetType
    {
        Server = 0,
        Backup = 1,
        Restore = 2,
        Task = 3
    }
    public enum ProductDetectionMode
    {
        Automatic = 0,
        ForceLimited = 1,
        ForceUnlimited = 2
    }
    /// <summary>
    /// Values run from 0 to 40 without gaps, then jump: 41 to 44, 47, 49, 50, 52 and 57 have no
    /// member, so casting any of those numbers gives an unnamed value.
    /// </summary>
    public enum PackageOperationType
    {
        None = 0,
        Store = 1,
        Clone = 2,
        CloudFilesRestore = 3,
        CloudMachineRestore = 4,
        MergeCloud = 5,
        Index = 6,
        ExportChanges = 7,
        DRMachinesCheck = 8,
        Delete = 9,
        CloudIncoming = 10,
        DiskMount = 11,
        DiskUnmount = 12,
        UnmountAll = 13,
        ExchangeMessagesRestore = 14,
        StoreStaging = 15,
        Upload = 16,
        CRCRebuild = 17,
        IndexPathMigration = 18,
        MailReport = 19,
        ADRebuild = 20,
        HostInventoryRefresh = 21,
        LocalFilesRestore = 22,
        LocalFullMachineRestore = 23,
        DiskChecking = 24,
        SystemCleanup = 25,
        BackupCanceledCleanup = 26,
        PatchSeekAndDownload = 27,
        TaskOverwatch = 28,
        DeduplicatedDiskMount = 29,
        DeduplicatedDiskUnMount = 30,
        DeduplicatedFileClone = 31,
        SmartCopyCRC = 32,
        NetworkDriveDelayDisconnect = 33,
        BackupDataPublish = 34,
        DeduplicationMaintenance = 35,
        MachinePowerState = 36,
        ActivateSharedDisk = 37,
        Backup = 38,
        BackupStep = 39,
        CheckForUpdates = 40,
        EventMailReport = 45,
        FileCopy = 46,
        Merge_Catalog = 48,
        PackageCompleted = 51,
        Publish_VirtualServer = 53,
        PublishSnapshot_VirtualServer = 54,
        RepositoryContent = 55,
        Restore_ManualFiles = 56,
        SystemPackageCreation = 58,
        Upload_Staging_CaldeTiaAccount = 59,
        Upload_Staging_DefinableAccount = 60,
        Upload_Staging_DetectedPackage = 61
    }
    public enum NodeProtocol
    {
        HTTP = 0,
        HTTPS = 1
    }
    public enum PermissionEntryType
    {
        User = 0,
        Group = 1
    }
    public enum PermissionTargetType
    {
        Backupset = 0,
        InfrastructureNode = 1,
        InfrastructureList = 2,
        BackupList = 3,
        DisasterRecoveryList = 4,
        DistaterRecovery = 5,
        TasksList = 6,
        ServiceWindow = 7
    }
    /// <summary>
    /// Members are not in numeric order: NormalIdle is 100, Failed is 99 and Unknown is 1000, while
    /// the rest run from 2 to 40 with 30 and 37 unused. No member is 0, so
    /// default(VMachineStatusType) has no name and prints as "0".
    /// </summary>
    public enum VMachineStatusType
    {
        NormalIdle = 100,
        Failed = 99,
        Backup = 2,
        UploadingToCloud = 3,
        ReceivingFromCloud = 4,
        Restoring = 5,
        Merging = 6,
        Indexing = 7,
        FullyMerged = 8,
        Exporting = 9,
        ExchangeRestoring = 10,
        Staging = 11,
        CRCBuilding = 12,
        DiskChecking = 13,
        Publishing = 14,
        Unknown = 1000,
        None = 15,
        Cloud = 16,
        Completed = 17,
        ConsistencyCheck = 18,
        Copying = 19,
        Crashed = 20,
        DirectUploading = 21,
        DisasterRecovery = 22,
        Discovered = 23,
        Downloading = 24,
        EstablishmentFailure = 25,
        FINISHED = 26,
        Interrupted = 27,
        Missing = 28,
        NeedsAttention = 29,
        OnBooting = 31,
        Online = 32,
        Open = 33,
        Operating = 34,
        Ready = 35,
        ReadyForActions = 36,
        UpToDate = 38,
        Updating = 39,
        UploadRollback = 40
    }
    public enum TaskExecutionMode
    {
        Default = 0,
        DeleteOrResetState = 1
    }
    /// <summary>
    /// Critical has the lowest number, so sorting ascending by value puts Critical first and System
    /// (5) last.
    /// </summary>
    public enum OperationPriority
    {
        Critical = 0,
        High = 1,
        Normal = 2,
        Low = 3,
        Trivial = 4,
        System = 5
    }
    public enum ScheduledRefreshStatus
    {
        None = 0,
        Scheduled = 1,
        Refreshing = 2,
        Failed = 3,
        LastSucceeded = 4,
        Stopped = 5
    }
    /// <summary>
    /// Unknown is 0, so an unset technology reads as Unknown.
    /// </summary>
    public enum NodeTechnology
    {
        Unknown = 0,
        VMWare = 1,
        HyperV = 2,
        SingleMachine = 3,
        DesktopAgent = 4
    }
    /// <summary>
    /// Never is 0, so a default-initialized MailingMode is Never.
    /// </summary>
    public enum MailingMode
    {
        Never = 0,
        OnError = 1,
        Always = 2
    }
    /// <summary>
    /// PlainText and Html use the same numbers (0 and 1) as the first two MessageFormat members,
    /// but the two enums are distinct types and need an explicit cast to convert.
    /// </summary>
    public enum BodyContentType
    {
        PlainText = 0,
        Html = 1
    }
}
