using Selriza.Logging.Messaging;
using Selriza.Windows.IO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using CaldeTia.DataModel;
using CaldeTia.DataStore.Model;
using CaldeTia.Virtual.Common;
using VMware.Vim;

namespace CaldeTia.Virtual.VMWare
{
  /// <summary>
  /// Virtual library wrapper for VM Ware operations.
  /// </summary>
  public abstract class BaseVMWareLib : BaseVirtualEntity, IVirtualAPIProvider
  {
    /// <summary>
    /// DefineDosDevice try to use the drive letter as virtual drive
    /// </summary>
    public const int DDD_RAW_TARGET_PATH = 1;
    /// <summary>
    /// DefineDosDevice reverse any previously defined virtual drive
    /// </summary>
    public const int DDD_REMOVE_DEFINITION = 2;
    /// <summary>
    /// DefineDosDevice do an exact match when a virtual drive is removed
    /// </summary>
    public const int DDD_EXACT_MATCH_ON_REMOVE = 4;

    /// <summary>The handle on the remote open connection</summary>
    private IntPtr _mountConnection = IntPtr.Zero;

    /// <summary>The handle on the remote open file</summary>
    private IntPtr _mountFileHandle = IntPtr.Zero;

    /// <summary>The handle on the remote open diskset</summary>
    private IntPtr _mountDisksetHandle = IntPtr.Zero;

    /// <summary>List of currently available allocated handles to disk files, keyed by drive letter (for example "F:")</summary>
    protected Dictionary<string, VirtualMountPoint> _mountHandles = new Dictionary<string, VirtualMountPoint>();

    [DllImport("kernel32.dll", EntryPoint = "QueryDosDevice")]
    public static extern uint QueryDosDevice(string lpDeviceName, System.Text.StringBuilder lpTargetPath, int ucchMax);
    [DllImport("kernel32.dll", EntryPoint = "DefineDosDevice", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool DefineDosDevice(int flags, string devname, string path);

    /// <summary>
    /// Initializes a new instance of the <see cref="BaseVMWareLib" /> class.
    /// This object serves as API provider
    /// </summary>
    /// <param name="node">the hypervisor node on witch the provider should connect to</param>
    public BaseVMWareLib(InfrastructureNode node)
    {
      this.LastHypervisor = node;
    }

    public byte[] CBTData { get; set; }

    public bool IsLocal { get; private set; }

    /// <summary>
    /// Gets the File access parameters for this provider
    /// </summary>
    /// <value>The VMWare default file access configuration</value>
    public FileAccessParameters FileAccessParameters
    {
      get
      {
        return new FileAccessParameters()
        {
          HardDisk = ".vmdk",
          MachineConfiguration = ".vmx",
          // Transportable arguments
          MaxDiskReadPerCall = 28672,     // 28 kilobytes
          CRCSampleSizePerCall = 1048576, // 1 megabyte
          TransportableMaxReadPerCall = 18432, // 18 kilobytes
        };
      }
    }

    /// <summary>Required major version</summary>
    public uint Major { get; set; }

    /// <summary>The current host node attached to this library</summary>
    public InfrastructureNode LastHypervisor { get; private set; }

    /// <summary>The API is supported by the specified technology</summary>
    public NodeTechnology Technology { get; private set; }

    /// <summary>Required minor version</summary>
    public uint Minor { get; set; }

    /// <summary>If true the API is initialized</summary>
    public bool Initialized { get; set; }

    /// <summary>The last directory or logical folder that has been hosting this library</summary>
    public string LibraryDir { get; set; }

    /// <summary>Internal configuration file used to select dll redirection</summary>
    public string ConfigFile { get; set; }

    /// <summary>Called when a request to initialize is received</summary>
    /// <param name="level">Initialization level to use depending on the current operation mode</param>
    public void Initialize(InfrastructureNode node, APIInitiLevel level)
    {
      LibraryDir = node.VlibDir;
      Major = node.VLibMajor;
      Minor = node.VLibMinor;
      IsLocal = node.IsLocalHost;
      Technology = node.Technology;
      // Without a configured directory, the folder of the running assembly is used.
      if (string.IsNullOrEmpty(LibraryDir)) LibraryDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
      // Ensures temporary working folder exists
      Folders.DropFolder(Path.Combine(LibraryDir, "temp")); Folders.EnsureFolder(Path.Combine(LibraryDir, "temp"));
      // Executes init level using specified internal routine
      InitializeInternal(node,level);
      // LastHypervisor is only set after InitializeInternal, so during that call it still refers
      // to the earlier node.
      this.LastHypervisor = node;
      Initialized = true;
    }

    /// <summary>
    /// Initialize internals
    /// </summary>
    /// <param name="node">Node</param>
    /// <param name="level">Level</param>
    public abstract void InitializeInternal(InfrastructureNode node, APIInitiLevel level);

    /// <summary>
    /// Gets a pointer to the disk dataset instance of Virtual Disk handler
    /// </summary>
    /// <param name="virtualdiskfilename">Selects the virtual disk</param>
    /// <returns>An handle to the internal DiskdSet (NULL if error)</returns>
    public abstract IntPtr GetDisksetPointer(string virtualdiskfilename);

    /// <summary>
    /// Closes the remote file pointer
    /// </summary>
    public abstract void CloseDisksetPointers();

    /// <summary>
    /// Unmounts all currently mounted file disks.
    /// </summary>
    public void UnmountAll() { foreach (VirtualMountPoint vpoint in this._mountHandles.Values.ToList()) Unmount(vpoint); }

    /// <summary>
    /// Mounts the specified virtual disk in the supplied partitionindex
    /// </summary>
    /// <param name="virtualdiskfilename">Disk file to mount</param>
    /// <param name="partitionindex">Partition availability index (starts from 0). If out of bounds the mount point is not created but the virtual disk and partition are opened</param>
    public abstract List<VirtualMountPoint> Mount(string virtualdiskfilename, int partitionindex);

    /// <summary>
    /// Unmounts all allocated disks of the specified virtual disk (there can be more than one partition per disk)
    /// </summary>
    /// <param name="virtualdiskfilename">Keeps only mount points that match this disk filename (all disks if null)</param>
    public void UnmountByDisk(string virtualdiskfilename)
    {
      // Matches on exact string equality; a null virtualdiskfilename selects every disk.
      List<VirtualMountPoint> result = (from x in _mountHandles where virtualdiskfilename == null || x.Value.DiskFile == virtualdiskfilename select x.Value).ToList();
      // The matches are copied to a list first so that derived Unmount implementations can change
      // _mountHandles while this loop runs.
      foreach (VirtualMountPoint vpoint in result) Unmount(vpoint);
    }

    /// <summary>
    /// Unmount the point by virtual point
    /// </summary>
    /// <param name="vpoint">Specify mount point to remove</param>
    public void Unmount(List<VirtualMountPoint> vpoints)
    {
      if (vpoints == null || vpoints.Count == 0) return;
      foreach (var vpoint in vpoints) Unmount(vpoint);
    }

    /// <summary>
    /// Unmount the point by virtual point
    /// </summary>
    /// <param name="vpoint">Specify mount point to remove</param>
    public void Unmount(string mountpointletter, string symboliclink, string virtualdiskfilename)
    {
      // When the letter is not tracked, only the DOS device mapping is removed using the supplied
      // target path, and no disk handle is released.
      if (!_mountHandles.ContainsKey(mountpointletter)) { DefineDosDevice(DDD_REMOVE_DEFINITION, mountpointletter, symboliclink); return; }
      VirtualMountPoint vpoint = _mountHandles[mountpointletter];
      this.Unmount(vpoint);
    }

    /// <summary>
    /// Unmounts the file disk handle
    /// </summary>
    /// <param name="handle">Handle to remove</param>
    public abstract void Unmount(VirtualMountPoint vpoint);

    /// <summary>
    /// Reads the specified array of bytes from the open handle.
    /// It's absolutely necessary to transport the data with sector alignment and
    /// </summary>
    /// <param name="handle">previously opened handle</param>
    /// <param name="start">in byte position of read start</param>
    /// <param name="count">in byte count of data read</param>
    /// <returns>array of bytes read</returns>
    public abstract byte[] Read(IntPtr handle, IVirtualClient client, ulong start, ulong count);

    /// <summary>
    /// Writes the supplied data to the disk 
    /// It's absolutely necessary to transport the data with sector alignment and WRITE or READ THROUGH(!) respectively
    /// Internally, e.g. VixIO_Write use VixDiskLib_WriteMetaAllocated(Disk, RWPos, sectoraligneddata);
    /// </summary>
    /// <param name="handle">previously opened handle</param>
    /// <param name="start">in byte position of write start</param>
    /// <param name="count">in byte count of written data</param>
    /// <param name="buffer">array of byte to write</param>
    public abstract void Write(IntPtr handle, IVirtualClient client, ulong start, ulong count, byte[] buffer);

    /// <summary>
    /// Opens the specifed unbufffered disk for read and write
    /// </summary>
    /// <param name="handle">The effectve handle (returned by &lt;type&gt;ConnectRemote&lt;/type&gt;)</param>
    /// <param name="diskfilename">The disk file to open</param>
    /// <param name="fulloverwrite">If set to true permits to truncate the disk to zero bytes and write directly without additional accesses to underlying storage</param>
    /// <returns>Returns an handle to the disk file</returns>
    /// <seealso cref="Open"/>
    /// <seealso cref="OpenReadOnly" />
    /// <seealso cref="Close" />
    public abstract IntPtr OpenUnbuffered(IntPtr handle, string diskfilename, bool fulloverwrite);

    /// <summary>
    /// Opens the specified disk for read only
    /// </summary>
    /// <param name="handle">The effective handle (returned by ConnectRemote)</param>
    /// <param name="diskfilename">The disk file to open</param>
    /// <param name="fulloverwrite">If set to true permits to truncate the disk to zero bytes and write directly without additional accesses to underlying storage</param>
    /// <returns>Returns an handle to the disk file</returns>
    /// <seealso cref="Open"/>
    /// <seealso cref="OpenUnbuffered" />
    /// <seealso cref="Close" />
    public abstract IntPtr OpenReadOnly(IntPtr handle, string diskfilename);

    /// <summary>
    /// Gets the capacity of the remote open disk.
    /// </summary>
    /// <param name="handle">Previously opened handle of a remote connection to a disk</param>
    /// <returns>Returns the requested info capacity of the handle</returns>
    public abstract ulong GetDiskCapacity(IntPtr handle);

    /// <summary>
    /// Gets the capacity of the remote open disk.
    /// </summary>
    /// <param name="handle">Previously opened handle of a remote connection to a disk</param>
    /// <returns>Returns the requested info capacity of the handle</returns>
    public abstract ulong GetDiskBlockSize(IntPtr handle);

    /// <summary>
    /// Sets the specified capacity of the disk in the given directory
    /// </summary>
    /// <param name="virtualdiskfilename">The disk file to set (relative to current root)</param>
    /// <param name="capacity">The disk size to set</param>
    /// <returns>Returns zero if ok or a specific issue</returns>
    public abstract int SetDiskCapacity(string virtualdiskfilename, ulong capacity);

    /// <summary>
    /// Creates the local storage. Local storage is quick and enables directly buffered operation.
    /// </summary>
    /// <param name="diskfilename">Name of the disk file on local storage</param>
    /// <param name="disksize">Size of disk to create</param>
    public abstract void CreateLocalStorage(string diskfilename, ulong disksize);

    /// <summary>
    /// Closes the specifed handle.
    /// </summary>
    /// <param name="handle">Previously opened handle of a rempote connection to disk</param>
    public abstract void Close(IntPtr handle);

    /// <summary>
    /// Local data access, connects locally to the machine and pulls data
    /// </summary>
    /// <returns>An effective pointer if successful, else an error is thrown</returns>
    public abstract IntPtr ConnectLocal();

    /// <summary>
    /// Makes a disconnect on the specified handle
    /// </summary>
    /// <param name="handle">the connection handle</param>
    public abstract void Disconnect(IntPtr handle);

    /// <summary>
    /// Connects to a VCenter snapshot for remote file adquisition
    /// </summary>
    /// <param name="mref">A string representing a VMWare machine</param>
    /// <param name="snapref">An optional snapshot id string. If set only the snapshot is accessed. If empty the machine itself is connected.</param>
    /// <param name="read_only">A flag setting that specifies if the connection should be openede in read only mode.</param>
    /// <param name="useadvancedmode">Advanced connection is custom pipe for Unix machines (faster, may not work on all)</param>
    /// <returns>Returns an handle to the current connection</returns>
    public abstract IntPtr ConnectRemoteSnapshot(string mref, string snapref, InfrastructureNode node, bool read_only, bool useadvancedmodes);

    /// <summary>
    /// Connects to a VCenter for remote file adquisition
    /// </summary>
    /// <param name="mref">A string representing a VMWare machine</param>
    /// <param name="read_only">A flag setting that specifies if the connection should be openede in read only mode.</param>
    /// <param name="useadvancedmode">Advanced connection is custom pipe for Unix machines (faster, may not work on all)</param>
    /// <returns>Returns an handle to the current connection</returns>
    public abstract IntPtr ConnectRemote(string mref, InfrastructureNode node, bool read_only, bool useadvancedmodes);

    /// <summary>
    /// Performs an internal buffered split backup.
    /// </summary>
    /// <param name="center">Message center for logging</param>
    /// <param name="client">Active API client of the hypervisor connection</param>
    /// <param name="node">Host hypervisor connection related to the client</param>
    /// <param name="disk">Disk remote target</param>
    /// <param name="localfile">Local mirror of remote file/folder</param>
    /// <param name="vmref">Optional machine reference</param>
    /// <param name="snapref">Optional machine snapshot</param>
    /// <param name="logfile">Logfile that will accept trackchange info from the instance</param>
    /// <param name="options">Any additional library option to pass to lower levels</param>
    /// <returns>Returns zero if ok, -1 elseway</returns>
    public abstract int Backup(IMessageCenter center, IVirtualClient client, InfrastructureNode node, string disk, string localfile, string vmref, string snapref, string logfile, VirtualLibraryOptions options);

    /// <summary>
    /// Copies the back buffer from source abstract handle to destination abstract handle
    /// </summary>
    /// <param name="client">Active API client of the hypervisor connection</param>
    /// <param name="sourcehandle">Source handle</param>
    /// <param name="desthandle">Destination handle</param>
    /// <param name="readpos">Position of start of copy</param>
    /// <param name="read_size">Size of data to copy</param>
    /// <returns>Returns zero if ok, otherwise the error code</returns>
    public abstract int CopyBuffer(IVirtualClient client, IntPtr sourcehandle, IntPtr desthandle, ulong readpos, ulong read_size);


    /// <summary>
    /// Updates the CBT data and also downloads the bitmap information
    /// </summary>
    /// <param name="remotefile">Path of the file to track</param>
    /// <param name="localfile">Path of the local disk file</param>
    /// <param name="client">Client</param>
    /// <param name="center">Center</param>
    public virtual void UpdateCBTData(string remotefile, string localfile, IVirtualClient client, IMessageCenter center) { }

    /// <summary>
    /// Opens the specified disk for buffered access
    /// </summary>
    /// <param name="center">Message center to use for logging</param>
    /// <param name="vmref">The virtual machine reference</param>
    /// <param name="node">Hypervisor connection</param>
    public abstract void PrepareForAccess(IMessageCenter center, string vmref, InfrastructureNode node);

    /// <summary>
    /// Closes the session previously opened.
    /// </summary>
    /// <param name="center">Message center to use for logging</param>
    /// <param name="vmref">The virtual machine reference</param>
    /// <param name="node">Hypervisor connection</param>
    public abstract void EndAccess(IMessageCenter center, string vmref, InfrastructureNode node);

    /// <summary>
    /// Ensures the native library is available
    /// </summary>
    public abstract void EnsureVMLib();

    /// <summary>
    /// Gets the version of the native library
    /// </summary>
    /// <returns>The native library version</returns>
    public abstract string GetNativeLibVersion();

    /// <summary>
    /// Gets the description of a native error code
    /// </summary>
    /// <param name="errorcode">The error code</param>
    /// <returns>The error description</returns>
    public abstract string GetErrorCodeDescription(int errorcode);

    #region Harvester, Scanner and Management Routines

    /// <summary>
    /// Harvests the inventory.
    /// </summary>
    /// <param name="machines">The machines as starter list for update</param>
    /// <param name="center">The center to use for communication</param>
    /// <param name="options">The options specified to organize the ool operation</param>    
    /// <returns></returns>
    public List<VMachine> HarvestInventory(List<VMachine> machines, IMessageCenter center, VirtualLibraryOptions options)
    {
      List<int> listedmachines = (from vms in machines orderby vms.UniqueID select vms.UniqueID).ToList();
      List<VMachine> result = new List<VMachine>();
      // Allocates a virtual client                 
      IVirtualClient client = this.GetVirtualClient((LastHypervisor), null, center, ProductDetectionMode.Automatic);
      // Retrieves host data
      center.SendMessage("Retrieving host global data...");

      List<ResourcePool> pools = client.GetServiceEntity<ResourcePool>().Cast<ResourcePool>().ToList();
      List<Folder> folders = client.GetServiceEntity<VMware.Vim.Folder>().Cast<VMware.Vim.Folder>().ToList();
      List<Datastore> stores = client.GetServiceEntity<VMware.Vim.Datastore>().Cast<VMware.Vim.Datastore>().ToList();

      center.SendMessage("Retrieving host machines data...");
      // Every known machine starts out marked Missing; only the ones found on the host are cleared
      // below, and the rest keep the flag.
      foreach (VMachine vmachine in machines) vmachine.Missing = true; // Prepare the collection
      #region Vim API VirtualMachine reading

      foreach (VirtualMachine wmwaremachine in ((VimClient)client.GetHiddenNativeInstance()).FindEntityViews(typeof(VirtualMachine), null, null, null))
      {
        // Find by name or by MoRef
        VMachine machine = machines.Where(x => x.Name.ToLower() == wmwaremachine.Name.ToLower() && String.IsNullOrEmpty(x.GUID)).FirstOrDefault();
        if (machine == null) machine = machines.Where(x => !string.IsNullOrEmpty(x.GUID) && x.GUID.ToLower() == wmwaremachine.MoRef.Value.ToString()).FirstOrDefault();

        if (machine != null)
        {
          // Matched machines are removed from the input list, so whatever is left after the loop
          // is the set of machines the host no longer reports.
          machines.Remove(machine);
          center.SendMessage("Updating " + machine.Name + " (MoRef " + machine.GUID + ")");
          machine = this.UpdateVirtualMachine(machine, wmwaremachine, pools, folders, stores);
          machine.ParentID = this.LastHypervisor.UniqueID;
        }
        else
        {
          machine = this.UpdateVirtualMachine(new VMachine() { ParentID = this.LastHypervisor.UniqueID }, wmwaremachine, pools, folders, stores);
          machine.Indexing = VMachineIndexingConfig.GetDefault();
          center.SendMessage("Adding new machine " + machine.Name + " (Unique ID [" + machine.GUID + "])");
        }
        machine.ParentTechnology = NodeTechnology.VMWare;
        machine.Missing = false;
        machine.MissingCounter = 0;
        result.Add(machine);
      }

      #endregion
      // Machines that were not found are returned with Missing still set, so they are reported as
      // missing and not dropped.
      result.AddRange(machines.ToArray()); // Adds truly missing machines
      #region Vim API Hosts updating

      LastHypervisor.ResourcePools = new List<ParentChild>();
      LastHypervisor.VMFolders = new List<ParentChild>();
      LastHypervisor.DataStores = new List<ParentChild>();
      LastHypervisor.Hosts = new List<ParentChild>();
      foreach (HostSystem hostSystem in client.GetServiceEntity<HostSystem>().Cast<HostSystem>())
      {
        foreach (VMachine machine in result)
        {
          if (machine.Host == null) machine.Host = new VMHost();
          // Host.Key holds the host MoRef set in UpdateVirtualMachine; here the matching host name
          // and product are filled in.
          if (hostSystem.Summary.Host.Value == machine.Host.Key)
          {
            machine.Host.Name = hostSystem.Name;
            machine.Host.Product = hostSystem.Config.Product.FullName;
          }
        }
        LastHypervisor.Hosts.Add(new ParentChild() { Key = hostSystem.MoRef.Value.ToString(), Value = hostSystem.Name });
      }
      try
      {
        LastHypervisor.ProductLineID = client.ProductName;
      }
      catch { LastHypervisor.ProductLineID = string.Empty; }
      foreach (ResourcePool pool in pools)
        if (!(pool is VirtualApp) && pool.Parent.Value.IndexOf("domain") == -1) // vapps seems to be root fakes
        LastHypervisor.ResourcePools.Add(new ParentChild() { Parent = pool.Parent.Value, Key = pool.MoRef.Value.ToString(), Value = pool.Name });
      foreach (VMware.Vim.Folder vmwareFolder in folders)
      {
        bool isvmfolder = false;
        foreach (string childtype in vmwareFolder.ChildType) if (childtype == "VirtualMachine") isvmfolder = true;
        if (isvmfolder) LastHypervisor.VMFolders.Add(new ParentChild() { Parent = vmwareFolder.Parent.Value, Key = vmwareFolder.MoRef.Value.ToString(), Value = vmwareFolder.Name, SubType = (isvmfolder ? 1 : 0) }); // Filters non machine folders
      }
      foreach (Datastore store in stores)
        LastHypervisor.DataStores.Add(new ParentChild() { Parent = store.Parent.Value, Key = store.MoRef.Value.ToString(), Value = store.Name });
      // Any node that has been harvested is flagged local, whatever value Initialize read from it.
      LastHypervisor.IsLocalHost = true;
      center.SendMessage("Datacenter data reading completed. Retrieving license informations.");
      #endregion
      try
      {
        foreach (string licensename in client.GetRegisteredLicenses())
        {
          center.SendMessage("VMWare registered license found:" + licensename);
        }
        LastHypervisor.IsLimitedLicense = client.IsLimitedLicense;
      }
      catch (Exception ex)
      {
        center.SendMessage("Could not read license information. Assuming free version.");
        // If the licence query fails, the node is treated as limited, so features that need a full
        // licence stay off.
        LastHypervisor.IsLimitedLicense = true;
      }
      client.Disconnect();
      return result;
    }

    /// <summary>
    /// Updates the VirtualMachine
    /// </summary>
    public VMachine UpdateVirtualMachine(VMachine vmachine, VirtualMachine wmwaremachine, List<ResourcePool> pools, List<VMware.Vim.Folder> folders, List<VMware.Vim.Datastore> stores)
    {
      // GUID takes the MoRef here, and the lookups in HarvestInventory later match on it.
      vmachine.GUID = wmwaremachine.MoRef.Value;
      vmachine.LongGUID = wmwaremachine.Config.InstanceUuid; // used to test identity
      vmachine.Name = wmwaremachine.Name;
      vmachine.OSName = wmwaremachine.Config.GuestFullName;
      vmachine.Host.Key = wmwaremachine.Runtime.Host.Value;
      // Only the first datastore is kept; the MoRef stored here is turned into a name further
      // down, and it stays a MoRef if no store matches.
      vmachine.DataStore = wmwaremachine.Datastore[0].Value;
      vmachine.Missing = false;
      vmachine.Disks.Clear();
      int vdiskcounter = 0;
      foreach (VirtualDevice device in wmwaremachine.Config.Hardware.Device)
        if (device is VirtualDisk)
        {
          VirtualDiskInfo vdisk = new VMWareVirtualDisk((VirtualDisk)device, new VMWareVirtualMachine(wmwaremachine, null)).DiskInfo;
          // Disks without a Uuid are numbered 0, 1, 2 in device order for each machine, so these
          // ids may not stay the same across runs.
          if (String.IsNullOrEmpty(vdisk.Uuid)) { SendMessage(MessageType.Error, "Disk " + vdisk.OriginalType + " of machine " + vmachine.Name + " has no unique id. Autonumbering."); vdisk.Uuid = (vdiskcounter++).ToString(); }
          try
          {
            // PhysicalFile is the part after the last '/'; for example "[ds1] vm/vm.vmdk" gives
            // "vm.vmdk". Disks without a file name are skipped.
            if (!String.IsNullOrEmpty(vdisk.FileName)) vmachine.Disks.Add(new VDisk() { Label = ((VirtualDisk)device).DeviceInfo.Label, SizeInKB = (float)(((VirtualDisk)device).CapacityInKB), GUID = vdisk.Uuid, UnsupportedMedia = vdisk.Unsupported, LunFile = vdisk.FileName, PhysicalFile = vdisk.FileName.Substring(vdisk.FileName.LastIndexOf("/") + 1), BusNumber = vdisk.BusNumber, DeviceNumber = vdisk.UnitNumber, ControllerType = (vdisk.ControllerTypeString == "scsi" ? VDiskControllerTypeEnum.SCSI : VDiskControllerTypeEnum.IDE) });
          }
          catch (Exception ex)
          {
            SendMessage(MessageType.Error, "Disk " + vdisk.OriginalType + " could not be added to machine list. Skipping entry");
          }
        }
      #region Retrieving external data that couldn't be read from autoread

      string guid = wmwaremachine.ResourceConfig.Entity.Value;
      foreach (VMware.Vim.ResourcePool resourcePool in pools)
      {
        // The inner break only ends the search in the current pool; if the machine appears in
        // several pools, the last one found wins.
        foreach (ManagedObjectReference macref in resourcePool.Vm)
        {
          if (macref.Value == guid)
          {
            vmachine.ResourcePool = resourcePool.Name;
            break;
          }
        }
      }

      guid = vmachine.DataStore;
      foreach (VMware.Vim.Datastore datastore in stores)
      {
        if (datastore.MoRef.Value == guid)
        {
          vmachine.DataStore = datastore.Name;
          break;
        }
      }
      #endregion
      #region VMFolder look up

      if (wmwaremachine.Parent == null) vmachine.NodeFolder = string.Empty;
      else
      {
        string parentid = wmwaremachine.Parent.Value;
        foreach (VMware.Vim.Folder folder in folders)
        {
          if (folder.MoRef.Value == parentid)
          {
            vmachine.NodeFolder = folder.Name;
            break;
          }
        }
      }
      #endregion
      return vmachine;
    }

    #endregion

    #region IVirtualClient

    /// <summary>
    /// Refreshes the API client
    /// </summary>
    /// <param name="client">Previous client</param>
    /// <returns>Returns a new refereshed api client</returns>
    public IVirtualClient RefreshClient(IVirtualClient client, IMessageCenter center) { return this.RefreshClient(client, LastHypervisor, center); }

    /// <summary>
    /// Refreshes the API client for the specified node connection
    /// </summary>
    /// <param name="client">Previous client</param>
    /// <param name="node">Hypervisor node connection</param>
    /// <returns>Returns a new refereshed api client</returns>
    public IVirtualClient RefreshClient(IVirtualClient client, InfrastructureNode node, IMessageCenter center)
    {
      // A client that is already closed can throw when disconnected; this is ignored so a new
      // client can still be made.
      try { if (null != client) this.TryDisconnect(client); }
      catch {/* EntryPoint not found. seems it has been closed yet disconnected.*/}
      return this.GetVirtualClient(node, client, center, ProductDetectionMode.Automatic);
    }

    /// <summary>
    /// Gets an API connection by connection parameters
    /// </summary>
    /// <param name="url">the remote URL host</param>
    /// <param name="user">the remote user name</param>
    /// <param name="password">the remote password</param>
    /// <returns>A client to establish a client to the root node</returns>
    public IVirtualClient GetVirtualClient(string url, string user, string password)
    {
      return this.GetVirtualClient(new InfrastructureNode(url, user, password), null, null, ProductDetectionMode.Automatic);
    }


    /// <summary>
    /// Gets a connection to the given node
    /// </summary>
    /// <param name="node">the remote node to contact</param>
    /// <returns>A client object to the root node</returns>
    public IVirtualClient GetVirtualClient(InfrastructureNode node)
    {
      return this.GetVirtualClient(node, null, null, ProductDetectionMode.Automatic);
    }

    /// <summary>
    /// Gets a connection to the given node
    /// </summary>
    /// <param name="center">Message center for debug</param>
    /// <param name="mode">The detection mode to use</param>
    /// <returns>A client object to the root node</returns>
    public IVirtualClient GetVirtualClient(IMessageCenter center, ProductDetectionMode mode)
    {
      return this.GetVirtualClient(LastHypervisor, null, center, mode);
    }

    /// <summary>
    /// Gets a connection to the given node
    /// </summary>
    /// <param name="node">the remote node to contact</param>
    /// <param name="previous">the previous client to disconnect</param>
    /// <param name="center">The current message center</param>
    /// <param name="mode">The detection mode to use</param>
    /// <returns>A client object to the root node</returns>
    public IVirtualClient GetVirtualClient(InfrastructureNode node, IVirtualClient previous, IMessageCenter center, ProductDetectionMode mode)
    {
      this.LastHypervisor = node;
      // The previous client is disconnected before the connection count goes up, so the counter
      // tracks clients that are open.
      if (previous != null) this.TryDisconnect(previous);
      _connectionsCount++;
      IVirtualClient client = new VMWareVirtualClient(center, this);
      // connect
      client.Connect(node.Name, (ushort)node.Port, node.Protocol == NodeProtocol.HTTPS, mode);
      // int.MaxValue stops long inventory or disk operations from timing out on the service side.
      client.ServiceTimeout = int.MaxValue; // don't timeout ever
      try
      {
        client.Login(node.UserName, node.Password);
      }
      catch (Exception ex)
      {
        // Rethrowing with "throw ex" resets the stack trace to this line.
        throw ex;
      }
      return client;
    }

    /// <summary>
    /// Tries the disconnect.
    /// </summary>
    /// <param name="client">The client.</param>
    /// <returns></returns>
    internal void TryDisconnect(IVirtualClient client)
    {
      if (client == null) return;
      try
      {
        client.Disconnect();
        _connectionsCount--;
      }
      catch { }
    }

    #endregion
    #region IDisposable Members

    /// <summary>Sends a string message to center without specifying the type</summary>
    /// <param name="message">the message to send</param>
    public virtual void SendMessage(string message) { MessageManager.Instance.Send(MessageType.Info, this, message); }

    /// <summary>Sends a string message with the specified type to message center</summary>
    /// <param name="type">the type of message to post</param>
    /// <param name="message">the message to send</param>
    public virtual void SendMessage(MessageType type, string message) { MessageManager.Instance.Send(type, this, message); }

    /// <summary>Disposes the local resources</summary>
    public void Dispose() { this.UnmountAll(); }

    #endregion

    /// <summary>
    /// GetAllocHandlesArray
    /// </summary>
    /// <returns></returns>
    private IntPtr GetAllocHandlesArray()
    {
      int AllocHandles = 16;
      IntPtr[] ConnectHandles = new IntPtr[AllocHandles];

      int ConnectHandlesSize = ConnectHandles.Length;
      // Makes a native block of 16 pointer slots set to zero; the caller has to free it with
      // Marshal.FreeHGlobal.
      IntPtr ConnectPointers = Marshal.AllocHGlobal(IntPtr.Size * ConnectHandlesSize);
      Marshal.Copy(ConnectHandles, 0, ConnectPointers, ConnectHandlesSize);
      return ConnectPointers;
    }

    /// <summary>
    /// GetMessage
    /// </summary>
    /// <param name="format">format</param>
    /// <param name="args">args</param>
    /// <returns>formatted string</returns>
    private string GetMessage(IntPtr format, IntPtr args)
    {
      string msg = Marshal.PtrToStringAnsi(format).Replace("\n", string.Empty);
      if (msg.IndexOf("%") == -1) return msg;

      // The count of '%' characters decides how many pointer-sized arguments are copied from args,
      // so every '%' in the format must have a matching native argument.
      int count = msg.Length - msg.Replace("%", string.Empty).Length;

      IntPtr[] ptrargs = new IntPtr[count];
      Marshal.Copy(args, ptrargs, 0, count);

      int pos = 0;
      for (int t = 0; t < count; t++)
      {
        // Each '%' is taken as the start of a two-character specifier; a '%' as the last character
        // makes Substring throw because only one character remains.
        switch (msg.Substring(msg.IndexOf("%", pos), 2))
        {
          // A "%d" argument is printed as the raw pointer value, which is the integer itself only
          // because each argument takes one pointer-sized slot.
          case "%d":
            msg = this.ReplaceFirst(msg, "%d", ptrargs[t].ToString());
            break;
          case "%s":
            msg = this.ReplaceFirst(msg, "%s", Marshal.PtrToStringAnsi(ptrargs[t]));
            break;
        }
        // The search goes on from pos + 1 in the already replaced text, so '%' characters that
        // came in with a substituted string are also visited.
        pos = msg.IndexOf("%", pos + 1);
        if (pos == -1) break;
      }
      return msg;
    }

    /// <summary>
    /// ReplaceFirst
    /// </summary>
    /// <param name="text">text</param>
    /// <param name="search">search</param>
    /// <param name="replace">replace</param>
    /// <returns>string</returns>
    private string ReplaceFirst(string text, string search, string replace)
    {
      int pos = text.IndexOf(search);
      if (pos < 0)
      {
        return text;
      }
      return text.Substring(0, pos) + replace + text.Substring(pos + search.Length);
    }

    /// <summary>Asserts if pointer is <see cref="IntPtr.Zero"/></summary>
    /// <returns>Returns true if pointer is not NULL else false and spits a console error</returns>
    public virtual bool Assert(IntPtr pointer)
    {
      if (pointer == IntPtr.Zero)
      {
        SendMessage(MessageType.Error, "Assert. Pointer==" + pointer.ToInt64());
        return false;
      }
      return true;
    }

    /// <summary>
    /// Gets the next drive letter.
    /// </summary>
    /// <returns></returns>
    public string GetNextDriveLetter()
    {
      List<String> letterstaken = new List<string>();
      DriveInfo[] drives = DriveInfo.GetDrives();
      // The drive letter is the first character of the root name, e.g. "C:\" gives "C".
      foreach (DriveInfo drive in drives) letterstaken.Add((drive.Name.Substring(0, 1).ToUpper()));
      // Letters A–D and Z are never handed out; null means E through Y are all taken.
      foreach (char letter in "EFGHIJKLMNOPQRSTUVWXY".ToCharArray())
        if (!letterstaken.Contains(letter.ToString()))
          return letter.ToString();
      return null;
    }
  }
}
