using System;
using System.Collections.Generic;
using System.Linq;
using CaldeTia.DataStore.Model;

namespace CaldeTia.DataModel
{
    /// <summary>
    /// The numeric values are fixed, with SCSI as 0 and IDE as 1, and the default value is SCSI.
    /// </summary>
    public enum VDiskControllerTypeEnum : int { SCSI = 0, IDE = 1 }

    /// <summary>
    /// Repräsentiert ein Virtual Disk der Vmware Infrastruktur des Clients. Dabei werden nicht alle
    /// Eigenschaften einer Virtuellen Disk erfasst nur die wichtigen Eigenschaften!
    /// </summary>
    public class VDisk
    {
        /// <summary>
        /// Virtual Disk GUID
        /// </summary>
        public string GUID { get; set; }

        /// <summary>
        /// Key im VMWare System at
        /// <example>Beispiel:</example>int 2000
        /// </summary>
        public Int32 DiskKey { get; set; }

        /// <summary>
        /// Das Label in der VmWare Infra Struktur
        /// </summary>
        public String Label { get; set; }

        /// <summary>
        /// Größe der Disk im VmWare System in KB
        /// <example>Beispiel:</example> float 1024000
        /// </summary>
        public Single SizeInKB { get; set; }

        /// <summary>
        /// Die änderungs ID der Disk im VmWare System
        /// </summary>
        public String ChangeID { get; set; }

        /// <summary>
        /// Der Dateipfad auf der physikalischen Partition oder Real Raw Storgae
        /// <example>Beispiel:</example> /vmfs/vmhba0:0:9:2dvdb-0-3-24-00-00-000-0_20GB.vmdk
        /// </summary>
        public String PhysicalFile { get; set; }

        /// <summary>
        /// Der Dateipfad auf der physikalischen Partition oder Real Raw Storgae
        /// <example>Beispiel:</example> /vmfs/vmhba0:0:9:2dvdb-0-3-24-00-00-000-0_20GB.vmdk
        /// </summary>
        public String LunFile { get; set; }

        /// <summary>
        /// Flag ob der Device App Zugriff auf den Backendspeicher der Disk hat, dies ist nur bei RAW Disks nicht der Fall!
        /// </summary>
        public bool UnsupportedMedia { get; set; }

        /// <summary>
        /// Device and bus numbers are used in ExtFileName for IDE disks.
        /// </summary>
        public Int32 DeviceNumber { get; set; }

        public Int32 BusNumber { get; set; }

        public VDiskControllerTypeEnum ControllerType { get; set; }

        /// <summary>
        /// Name für diskEXT -> für den Cache prefix.cache file...
        /// </summary>
        public string ExtFileName
        {
            get
            {
                // SCSI disks use PhysicalFile as is. IDE disks on bus 0, device 1 with file
                // "a.vmdk" give "ide0-1-0-a.vmdk".
                if (this.ControllerType == VDiskControllerTypeEnum.SCSI)
                    return PhysicalFile;
                else if (this.ControllerType == VDiskControllerTypeEnum.IDE)
                    return "ide" + this.BusNumber.ToString() + "-" + this.DeviceNumber.ToString() + "-" + this.BusNumber.ToString() + "-" + this.PhysicalFile;
                else
                    return "scsi" + this.BusNumber.ToString() + "-" + this.DeviceNumber.ToString() + "-" + this.BusNumber.ToString() + "-" + this.PhysicalFile;

            }
        }

    }

    /// <summary>
    /// Repräsentiert den Computer, der die VM antreibt unter Vmware
    /// </summary>
    public class VMHost
    {
        /// <summary>
        /// Produktname
        /// </summary>
        public string Product { get; set; }

        /// <summary>
        /// Name
        /// </summary>
        public string Name { get; set; }
        
        /// <summary>
        /// Internal key for the host
        /// </summary>
        public string Key { get; set; }
    }

    /// <summary>
    /// Where the VM came from in the virtual center, and the serial at which the client last
    /// synchronized.
    /// </summary>
    public class VMachineOrigin
    {
        /// <summary>
        /// Der Display Name der VM im Virtual Center
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Der Ordner der VM im Virtual Center
        /// </summary>
        public string Folder { get; set; }
        /// <summary>
        /// Die Synchron Serial der VM bei dem der Client die Daten synchronisiert hat
        /// </summary>
        public string Serial { get; set; }

        /// <summary>
        /// Zuordnung zur Instanz
        /// </summary>
        public string InstanceName { get; set; }

        /// <summary>
        /// the last time the data was updated
        /// </summary>
        public DateTime LastUpdate { get; set; }

    }

    public class VMachineStatus
    {
        public VMachineStatus()
        {
            // Both operations start non-null. They can still be set to null later, which GetCloud
            // handles.
            Cloud = new CloudBackupOperation();
            DisasterRecovery = new CloudBackupOperation();
        }

        /// <summary>
        /// aktuelle Progress Message des Clients
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// aktueller Vorgang
        /// </summary>
        public VMachineStatusType Current { get; set; }

        /// <summary>
        /// aktueller status (Score)
        /// </summary>
        public int Progress { get; set; }

        /// <summary>
        /// Maximaler Wert der 100% Schritten also Max/Score
        /// </summary>
        public int Max { get; set; }

        /// <summary>
        /// Zeitpunkt des letzen Bootups der VM
        /// </summary>
        public DateTime LastBoot { get; set; }

        /// <summary>
        /// the last time the status was updated
        /// </summary>
        public DateTime LastUpdate { get; set; }

        /// <summary>
        /// Der Statusdaten des cloud backup wenn nicht verans. gibt es einen Standard Cloud Objekt
        /// </summary>
        public CloudBackupOperation Cloud { get; set; }

        /// <summary>
        /// Der Statusdaten des Disaster Recovery Operationen falls verans. ja
        /// </summary>
        public CloudBackupOperation DisasterRecovery { get; set; }

        /// <summary>
        /// returns the selected cloud op., creates it if missing
        /// </summary>
        public CloudBackupOperation GetCloud(Boolean disasterrecovery)
        {
            //Null Object
            if (disasterrecovery)
            {
                // Recreates a missing operation and stores it, so later reads of the property see
                // the same object.
                if (this.DisasterRecovery == null)
                    this.DisasterRecovery = new CloudBackupOperation();
                return this.DisasterRecovery;
            }
            else
            {
                // The same lazy recreation applies to the regular cloud operation.
                if (this.Cloud == null)
                    this.Cloud = new CloudBackupOperation();
                return this.Cloud;
            }

        }


        /// <summary>
        /// Set when the web interface has deleted an backup operation from the
        /// history. The service will then eventually call the client to reset its
        /// flags to continue functioning.
        /// </summary>
        public Boolean Invalidated { get; set; }

    }
    
    /// <summary>
    /// Describes the indexing configuration of the selected machine
    /// </summary>
    public class VMachineIndexingConfig
    {
        
        public VMachineIndexingConfig()
        {
             // AutoIndex and KeepEDBFileReference are on, and the filter is an empty exclude list,
             // so nothing is excluded.
             AutoIndex = true;
             KeepEDBFileReference = true;
             FilterMode = VMachineIndexingFilterMode.Exclude;
             Filters = new List<String>();
        }
        /// <summary>
        /// Start indexing after backup process
        /// </summary>
        public Boolean AutoIndex { get; set; }
        /// <summary>
        /// A Switch for the generated index file that keeps a reference of how to
        /// find the associated mail edb file on the production site.
        /// </summary>
        public Boolean KeepEDBFileReference { get; set; }

        /// <summary>
        /// Specifies the filtermode: Backup all but on these, or only backup these.
        /// </summary>
        public VMachineIndexingFilterMode FilterMode { get; set; }

        /// <summary>
        /// A list of patterns for either include / exclude filtering
        /// </summary>
        public List<String> Filters { get; set; }

        /// <summary>
        /// Like the constructor, but excludes WinSxS, log, tmp, pdb, obj and any path containing
        /// "cache".
        /// </summary>
        public static VMachineIndexingConfig GetDefault()
        {
            var filterConfig = new VMachineIndexingConfig();
            filterConfig.KeepEDBFileReference= true;
            filterConfig.AutoIndex = true;
            filterConfig.FilterMode = VMachineIndexingFilterMode.Exclude;
            filterConfig.Filters = new List<String>();
            // Patterns use * as a wildcard on either side of a path fragment.
            filterConfig.Filters.Add(@"*\Windows\WinSxS*");
            filterConfig.Filters.Add(@"*.log");
            filterConfig.Filters.Add("*.tmp");
            filterConfig.Filters.Add("*.pdb");
            filterConfig.Filters.Add("*.obj");
            filterConfig.Filters.Add("*cache*");
            
            return filterConfig;
        }
    }

    /// <summary>
    /// Erweiterte Konfigurationsparameter der VM
    /// </summary>
    public class VMachineConfig
    {
        /// <summary>
        /// UUID and cloud skipping are off. SkipSmartFrames is false by default.
        /// </summary>
        public VMachineConfig()
        {
            EnableUUID = false;
            SkipCloud = false;
        }

        public bool EnableUUID { get; set; }

        public bool SkipCloud { get; set; }

        public Boolean SkipSmartFrames { get; set; }

        public String FileName { get; set; }
    }

    public class VMachineTasksState
    {
        public VMachineTasksState()
        {
            // DateTime.MinValue means no CRC rebuild has happened yet. LastRestore has the same
            // default without being set.
            LastCRCRebuild = DateTime.MinValue;
        }

        public DateTime LastCRCRebuild { get; set; }
        public DateTime LastRestore { get; set; }
        public Boolean HadFullRestore { get; set; }
    }

}
