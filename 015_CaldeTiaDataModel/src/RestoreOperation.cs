/*
 * Storable description of one restore job. It records what to restore: the source folder, source
 * machine identifier, selected file entries and disks. It records where the data goes: a folder,
 * pool, datastore, machine, destination node or virtual drive letter. It also holds the job's
 * timing and any error text.
 */
using System;
using System.Collections.Generic;
using CaldeTia.DataStore.Model;

namespace CaldeTia.DataModel
{
    public class RestoreOperation : StorableObject
    {
        public RestoreOperation()
        {
            // Both lists start empty, so callers can add entries to a fresh instance without a
            // null check.
            FileNames = new List<VFileSystemEntry>();
            Disks = new List<Variable>();
        }

        public List<Variable> Disks { get; set; }
        public Boolean DirectToVirtual { get; set; }
        public string VirtualDriveLetter { get; set; }

        public Boolean UseHierarchy { get; set; }
        public AuthorizationData Authorization { get; set; }

        
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public string Name { get; set; }
        public string SourceFolder { get; set; }
        public string SourceMachineGUID { get; set; }
        public string TargetFolder { get; set; }
        public string TargetPool { get; set; }
        public string TargetDatastore { get; set; }
        public string TargetMachine { get; set; }
        public InfrastructureNode DestinationNode { get; set; }
        public List<VFileSystemEntry> FileNames { get; set; }
        public Int32 RealCount { get; set; }
        public Boolean IsDisasterRecovery { get; set; }

        public string Error { get; set; }

        public bool UseMachineName { get; set; }
    }
}
