/*
 * Exposes a machine's identity, power and snapshot state, its snapshot operations, its disk
 * devices, configuration export and uploads, and the client it came from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CaldeTia.DataModel;
using Selriza.Plugins;

namespace CaldeTia.Virtual.Common
{
    /// <summary>
    /// One virtual (or agent) machine as its provider sees it.
    /// </summary>
    public interface IVirtualMachine : INativeHidingInstance
    {
        string Name { get; }
        string Description { get; }
        string Version { get; }
        string ReferenceID { get; }
        string ReferenceState { get; }
        string SnapshotReferenceID { get; }
        string SnapshotState { get; }
        /// <summary>
        /// HarvestInventory matches inventory entries on this value through their GUID, so it must
        /// stay the same for a machine from one harvest to the next.
        /// </summary>
        string MachineInternalUniqueId { get; }
        bool IsPoweredOn { get; }
        DateTime LastBoot { get; }
        IVirtualClient Client { get; }
        IVirtualMachineSnapshot Snapshot { get; }

        void UpdateViewData();
        bool CreateSnapshot(string snapshotname);
        void RemoveSnapshot(string snapshotname, bool removeall = false);
        IVirtualMachineSnapshot GetSnapshotInstance(IVirtualClient client);
        IVirtualMachineSnapshot RefreshSnapshotViewData(IVirtualClient client);
        /// <summary>
        /// HarvestInventory turns each disk returned here into a VDisk from its Uuid, file name,
        /// base file name and capacity.
        /// </summary>
        IEnumerable<IVirtualDisk> GetDiskDevices();
        void Consolidate();
        void EnableDiskChangesTracking();
        void EnableQuiescing(bool enable);
        void ExportMachineConfig(string targetfolder, VMachine machinedata, InfrastructureNode host);
        bool PrepareForAction(InfrastructureNode node, List<IPlugin> plugins);
        bool EndAction(List<IPlugin> plugins);
        void Upload(IVirtualClient client, Stream localstream, string remotefile, AuthorizationData auth);
    }
}
