/*
 * Holds instance-wide settings as one storable object: concurrency limits, delivery sizes, storage
 * folders, library versions, ports and update and security switches. The constructor sets the
 * defaults, and every member it skips keeps its CLR default, so strings are null and bools are
 * false.
 */
using System.Collections.Generic;
using CaldeTia.DataStore.Model;

namespace CaldeTia.DataModel
{
    public class InstanceConfiguration : StorableObject
    {
        /// <summary>
        /// TransferChannels, ServerArchitecture and all string settings are not set here, so they
        /// start at 0, the enum's default and null respectively. SkipDiskJobsDuringBackup and
        /// AllowStagedUploadOverlapping are set to false, which matches their default.
        /// </summary>
        public InstanceConfiguration()
        {
            this.DelayGracePeriod = 8;
            this.BackupXMLFiles = true;
            this.BackupHistoryDays = 15;
            this.MaxLogBacklogLines = 16384;
            // Evaluates to 2048.
            this.NetworkBlockSplitSize = 2 * 1024;
            // Starts as an empty list so entries can be added without a null check.
            this.AdditionalStorageFolders = new List<Variable>();
            this.VDDKLibMajor = 5;
            this.VDDKLibMinor = 0;            
            this.MaxDeliveryNetworkIdle = 2;
            this.SkipDiskJobsDuringBackup = false;
            this.CRCDataAgingDays = 10;
            this.MaxUploadTasks = 1;
            this.MaxDiskIntensiveTasks = 2;
            this.MaxMaintenanceTasks = 4;
            this.MaxDeliveryPackageSize = 16;
            this.MaxDeliveryQueueSize = 16;
            this.DiskIntensivePriority = 2;
            this.MaxCPUIntensiveTasks = 1;
            this.IndexingFreePercent = 5;
            this.AllowStagedUploadOverlapping = false;
            this.MaxBufferSizeMultiplier = 1;
            this.DetectionMode = ProductDetectionMode.Automatic;
            // Evaluates to 10240.
            this.SectorSizePerRead = 10 * 1024;
            this.DeduplicatedServicePort = 26612;
            // A new SysLogServer is created so SysLog is never null on a freshly built
            // configuration.
            this.SysLog = new SysLogServer();
        }

        public string DedupServiceEndpoint { get; set; }
        public SysLogServer SysLog { get; set; }
        public string APIKey { get; set; }
        public bool BetaPatches { get; set; }
        public ulong SectorSizePerRead { get; set; }
        public string LocalMachineName { get; set; }
        public int DiskIntensivePriority { get; set; }
        public bool SkipDiskJobsDuringBackup { get; set; }
        public int VDDKLibMajor { get; set; }
        public int VDDKLibMinor { get; set; }
        public string VDDKLibDir { get; set; }
        public bool DisableAutomaticUpdates { get; set; }
        public string RunningVersion { get; set; }
        public bool EnableSecurity { get; set; }
        public int BackupHistoryDays { get; set; }
        public bool UseLicenseDataFolder { get; set; }
        public string StorageFolder { get; set; }
        public string SmartFramesFolder { get; set; }
        public List<Variable> AdditionalStorageFolders { get; set; }
        public string CloudToken { get; set; }
        public bool SuppressCloudWorker { get; set; }
        public bool BackupXMLFiles { get; set; }
        public int TransferChannels { get; set; }
        public int MaxLogBacklogLines { get; set; }
        public int DelayGracePeriod { get; set; }
        public ulong NetworkBlockSplitSize { get; set; }
        public string IndexPath { get; set; }
        public int MaxDeliveryNetworkIdle { get; set; }
        public double CRCDataAgingDays { set; get; }
        public int MaxUploadTasks { get; set; }
        public int MaxDiskIntensiveTasks { get; set; }
        public int MaxCPUIntensiveTasks { get; set; }
        public int MaxMaintenanceTasks { get; set; }
        public int MaxDeliveryPackageSize { get; set; }
        public int MaxDeliveryQueueSize { get; set; }
        public int IndexingFreePercent { get; set; }
        public bool AllowStagedUploadOverlapping { get; set; }
        public bool AllowOverlappedPublish { get; set; }
        public ulong MaxBufferSizeMultiplier { get; set; }
        public ProductDetectionMode DetectionMode { get; set; }
        public bool DisableTasksExecution { set; get; }
        public int DeduplicatedServicePort { get; set; }
        public ServerArchitectureType ServerArchitecture { get; set; }
        public bool WaitForDeduplicatedDrive { get; set; }
    }    
}
