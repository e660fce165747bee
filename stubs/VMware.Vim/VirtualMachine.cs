// Stand-in for the vSphere SDK virtual machine views and configuration types (VMware.Vim) that
// CaldeTia.Virtual reads, builds and serializes. Configuration types are plain data; calls that
// would go to a vSphere server fail with VimServerUnavailableException.
using System;

namespace VMware.Vim
{
    public enum VirtualMachinePowerState
    {
        poweredOff,
        poweredOn,
        suspended
    }

    public enum VirtualDeviceConfigSpecOperation
    {
        add,
        remove,
        edit
    }

    public enum VirtualDeviceConfigSpecFileOperation
    {
        create,
        destroy,
        replace
    }

    /// <summary>
    /// Holds only these properties and never fills them, while the SDK view is filled from the
    /// server and has more, such as Guest and Summary.
    /// </summary>
    public class VirtualMachine : ManagedEntity
    {
        public VirtualMachineConfigInfo Config { get; set; }
        public VirtualMachineRuntimeInfo Runtime { get; set; }
        public ManagedObjectReference[] Datastore { get; set; }
        public ResourceConfigSpec ResourceConfig { get; set; }
        public VirtualMachineSnapshotInfo Snapshot { get; set; }

        public EventHistoryCollector GetAllEventsView(EventFilterSpec filter)
        {
            throw new VimServerUnavailableException();
        }

        public ManagedObjectReference CreateSnapshot(string name, string description, bool memory, bool quiesce)
        {
            throw new VimServerUnavailableException();
        }

        public void RemoveAllSnapshots(bool? consolidate)
        {
            throw new VimServerUnavailableException();
        }

        public DiskChangeInfo QueryChangedDiskAreas(ManagedObjectReference snapshot, int deviceKey, long startOffset, string changeId)
        {
            throw new VimServerUnavailableException();
        }

        public void ConsolidateVMDisks()
        {
            throw new VimServerUnavailableException();
        }

        public void PowerOffVM()
        {
            throw new VimServerUnavailableException();
        }

        public void ReconfigVM(VirtualMachineConfigSpec spec)
        {
            throw new VimServerUnavailableException();
        }
    }

    public class VirtualMachineSnapshot : ViewBase
    {
        public VirtualMachineSnapshot(VimClient client, ManagedObjectReference moRef) : base(client, moRef)
        {
        }

        public VirtualMachineConfigInfo Config { get; set; }

        public void RemoveSnapshot(bool removeChildren, bool? consolidate)
        {
            throw new VimServerUnavailableException();
        }

        public void RenameSnapshot(string name, string description)
        {
            throw new VimServerUnavailableException();
        }
    }

    public class VirtualMachineSnapshotInfo
    {
        public ManagedObjectReference CurrentSnapshot { get; set; }
        public VirtualMachineSnapshotTree[] RootSnapshotList { get; set; }
    }

    public class VirtualMachineSnapshotTree
    {
        public string Name { get; set; }
        public ManagedObjectReference Snapshot { get; set; }
        public VirtualMachineSnapshotTree[] ChildSnapshotList { get; set; }
    }

    public class VirtualMachineRuntimeInfo
    {
        public ManagedObjectReference Host { get; set; }
        public VirtualMachinePowerState PowerState { get; set; }
    }

    public class ResourceConfigSpec
    {
        public ManagedObjectReference Entity { get; set; }
    }

    public class DiskChangeExtent
    {
        public long Start { get; set; }
        public long Length { get; set; }
    }

    public class DiskChangeInfo
    {
        public long StartOffset { get; set; }
        public long Length { get; set; }
        public DiskChangeExtent[] ChangedArea { get; set; }
    }

    public class OptionValue
    {
        public string Key { get; set; }
        public object Value { get; set; }
    }

    public class VirtualMachineFileInfo
    {
        public string VmPathName { get; set; }
        public string SnapshotDirectory { get; set; }
    }

    public class ToolsConfigInfo
    {
    }

    public class VirtualMachineConfigInfoDatastoreUrlPair
    {
        public string Name { get; set; }
        public string Url { get; set; }
    }

    public class VirtualHardware
    {
        public int NumCPU { get; set; }
        public int? NumCoresPerSocket { get; set; }
        public int MemoryMB { get; set; }
        public VirtualDevice[] Device { get; set; }
    }

    /// <summary>
    /// Has only these members, while the SDK type has more, such as Annotation.
    /// </summary>
    public class VirtualMachineConfigInfo
    {
        public string Name { get; set; }
        public string Uuid { get; set; }
        public string InstanceUuid { get; set; }
        public string GuestId { get; set; }
        public string GuestFullName { get; set; }
        public string Version { get; set; }
        public VirtualMachineFileInfo Files { get; set; }
        public ToolsConfigInfo Tools { get; set; }
        public VirtualHardware Hardware { get; set; }
        public OptionValue[] ExtraConfig { get; set; }
        public VirtualMachineConfigInfoDatastoreUrlPair[] DatastoreUrl { get; set; }
    }

    public class VirtualMachineConfigSpec
    {
        public string Name { get; set; }
        public string Uuid { get; set; }
        public string GuestId { get; set; }
        public string Version { get; set; }
        public int? NumCPUs { get; set; }
        public int? NumCoresPerSocket { get; set; }
        public long? MemoryMB { get; set; }
        public VirtualMachineFileInfo Files { get; set; }
        public ToolsConfigInfo Tools { get; set; }
        public OptionValue[] ExtraConfig { get; set; }
        public VirtualDeviceConfigSpec[] DeviceChange { get; set; }
    }

    public class VirtualDeviceConfigSpec
    {
        public VirtualDeviceConfigSpecOperation? Operation { get; set; }
        public VirtualDeviceConfigSpecFileOperation? FileOperation { get; set; }
        public VirtualDevice Device { get; set; }
    }

    public class Description
    {
        public string Label { get; set; }
        public string Summary { get; set; }
    }

    public class VirtualDeviceBackingInfo
    {
    }

    public class VirtualDeviceFileBackingInfo : VirtualDeviceBackingInfo
    {
        public string FileName { get; set; }
        public ManagedObjectReference Datastore { get; set; }
    }

    public class VirtualDeviceDeviceBackingInfo : VirtualDeviceBackingInfo
    {
        public string DeviceName { get; set; }
    }

    public class VirtualDeviceRemoteDeviceBackingInfo : VirtualDeviceBackingInfo
    {
        public string DeviceName { get; set; }
    }

    /// <summary>
    /// Lacks members the SDK type carries, such as Connectable, so a device here holds only its
    /// key, description, backing and controller position.
    /// </summary>
    public class VirtualDevice
    {
        public int Key { get; set; }
        public Description DeviceInfo { get; set; }
        public VirtualDeviceBackingInfo Backing { get; set; }
        public int? ControllerKey { get; set; }
        public int? UnitNumber { get; set; }
    }

    public class VirtualController : VirtualDevice
    {
        public int BusNumber { get; set; }
        public int[] Device { get; set; }
    }

    public class VirtualIDEController : VirtualController
    {
    }

    public class VirtualSCSIController : VirtualController
    {
        public int? ScsiCtlrUnitNumber { get; set; }
    }

    public class VirtualBusLogicController : VirtualSCSIController
    {
    }

    public class VirtualLsiLogicController : VirtualSCSIController
    {
    }

    public class VirtualLsiLogicSASController : VirtualSCSIController
    {
    }

    public class VirtualDisk : VirtualDevice
    {
        public long CapacityInKB { get; set; }
    }

    public class VirtualDiskFlatVer2BackingInfo : VirtualDeviceFileBackingInfo
    {
        public string DiskMode { get; set; }
        public bool? ThinProvisioned { get; set; }
        public string Uuid { get; set; }
        public string ChangeId { get; set; }
    }

    public class VirtualDiskRawDiskMappingVer1BackingInfo : VirtualDeviceFileBackingInfo
    {
        public string DiskMode { get; set; }
        public string Uuid { get; set; }
        public string ChangeId { get; set; }
    }

    public class VirtualDiskSparseVer2BackingInfo : VirtualDeviceFileBackingInfo
    {
        public string DiskMode { get; set; }
        public string Uuid { get; set; }
        public string ChangeId { get; set; }
    }

    public class VirtualCdrom : VirtualDevice
    {
    }

    public class VirtualCdromIsoBackingInfo : VirtualDeviceFileBackingInfo
    {
    }

    public class VirtualCdromAtapiBackingInfo : VirtualDeviceDeviceBackingInfo
    {
    }

    public class VirtualCdromPassthroughBackingInfo : VirtualDeviceDeviceBackingInfo
    {
    }

    public class VirtualCdromRemoteAtapiBackingInfo : VirtualDeviceRemoteDeviceBackingInfo
    {
    }

    public class VirtualCdromRemotePassthroughBackingInfo : VirtualDeviceRemoteDeviceBackingInfo
    {
    }

    public class VirtualEthernetCard : VirtualDevice
    {
        public string MacAddress { get; set; }
    }

    public class VirtualPCNet32 : VirtualEthernetCard
    {
    }

    public class VirtualE1000 : VirtualEthernetCard
    {
    }

    public class VirtualE1000e : VirtualEthernetCard
    {
    }

    public class VirtualVmxnet : VirtualEthernetCard
    {
    }

    public class VirtualVmxnet2 : VirtualVmxnet
    {
    }

    public class VirtualVmxnet3 : VirtualVmxnet
    {
    }

    public class VirtualEthernetCardNetworkBackingInfo : VirtualDeviceDeviceBackingInfo
    {
    }

    public class VirtualEthernetCardLegacyNetworkBackingInfo : VirtualDeviceDeviceBackingInfo
    {
    }

    public class DistributedVirtualSwitchPortConnection
    {
        public string SwitchUuid { get; set; }
        public string PortgroupKey { get; set; }
        public string PortKey { get; set; }
    }

    public class DistributedVirtualPort
    {
        public string Key { get; set; }
    }

    public class VirtualEthernetCardDistributedVirtualPortBackingInfo : VirtualDeviceBackingInfo
    {
        public DistributedVirtualSwitchPortConnection Port { get; set; }
    }

    public class VirtualSoundCard : VirtualDevice
    {
    }

    public class VirtualSoundBlaster16 : VirtualSoundCard
    {
    }

    public class VirtualSoundCardDeviceBackingInfo : VirtualDeviceDeviceBackingInfo
    {
    }

    /// <summary>
    /// Holds no fields here, while the SDK fault carries FaultCause and FaultMessage.
    /// </summary>
    public class MethodFault
    {
    }

    public class ConcurrentAccess : MethodFault
    {
    }

    public class FileAlreadyExists : MethodFault
    {
    }

    public class VmToolsUpgradeFault : MethodFault
    {
    }

    public class ToolsImageNotAvailable : VmToolsUpgradeFault
    {
    }
}
