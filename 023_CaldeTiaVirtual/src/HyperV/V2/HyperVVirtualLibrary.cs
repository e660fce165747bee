/*
 * Disk access works through integer handles. Open wraps a .vhd or .vhdx image with DiscUtils,
 * stores it in _openedDisks under a new number and returns that number as an IntPtr. Read, Write,
 * GetDiskCapacity and Close then look the image up by that number, and all positions and lengths
 * they use count 512-byte sectors. HarvestInventory, SetDiskCapacity, Mount and Unmount each build
 * a fresh WMI client through GetVirtualClient, which also records the node in LastHypervisor.
 * Mount records the drive letters it creates in _mountPoints so that Dispose can detach them all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using CaldeTia.DataModel;
using CaldeTia.DataServices.Client;
using CaldeTia.Virtual.Common;
using DiscUtils;
using DiscUtils.Streams;
using Selriza.Logging.Messaging;

namespace CaldeTia.Virtual.HyperV.V2 {
	/// <summary>
	/// Hyper-V provider. The host is reached through WMI (HyperVVirtualClient); its disks are
	/// image files (.vhd, .vhdx) that are read and written here sector by sector, copied whole
	/// by Backup and mounted on drive letters by the host's image management service.
	/// </summary>
	public class HyperVVirtualLibrary : BaseVirtualEntity, IVirtualAPIProvider {
		/// <summary>
		/// The unit of every position, length and capacity the handle methods use: a read of n
		/// sectors is n * 512 bytes.
		/// </summary>
		const int SECTOR_SIZE = 512;
		/// <summary>
		/// Opened images, keyed by the handle number Open gave out; Open and Close change this
		/// dictionary under a lock on the dictionary itself.
		/// </summary>
		readonly Dictionary<int, VirtualDisk> _openedDisks = new Dictionary<int, VirtualDisk>();
		/// <summary>
		/// Mount points that Mount created and that have not been unmounted yet; UnmountAll walks
		/// this list.
		/// </summary>
		readonly List<VirtualMountPoint> _mountPoints = new List<VirtualMountPoint>();
		/// <summary>
		/// Open increments this before using it, so the first image gets 2 and never collides with
		/// the 1 that ConnectLocal returns; 0 means failure.
		/// </summary>
		int _lastHandle = 1;

		public HyperVVirtualLibrary( InfrastructureNode node ) {
			// Calls that take no node, such as GetVirtualClient(center, mode), IsLocal and the
			// client's Proxy, use this node.
			LastHypervisor = node;
		} //end: Constructor

		public InfrastructureNode LastHypervisor { get; private set; }
		/// <summary>
		/// A value of 1 selects the root\virtualization namespace, the V1 machine wrapper and .vhd
		/// files; any other value selects the v2 namespace and .vhdx.
		/// </summary>
		public uint Major { get; set; }
		public uint Minor { get; set; }
		public byte[] CBTData { get; set; }

		public NodeTechnology Technology {
			get { return NodeTechnology.HyperV; }
		}

		public bool IsLocal {
			get { return LastHypervisor.IsLocalHost; }
		}

		/// <summary>
		/// Reads are in 512-byte sectors, as on VMware.
		/// </summary>
		public FileAccessParameters FileAccessParameters {
			get {
				// A new object is built on each get, and every field not set here stays zero.
				// MaxDiskReadPerCall is 28672 sectors, that is 14 MiB per Read.
				return new FileAccessParameters() {
					HardDisk = Major == 1 ? ".vhd" : ".vhdx",
					MachineConfiguration = ".xml",
					MaxDiskReadPerCall = 28672,
					CRCSampleSizePerCall = 1048576
				};
			}
		}

		/// <summary>
		/// Until this runs, Major is 0, so clients connect to the v2 namespace and use .vhdx.
		/// </summary>
		public void Initialize( InfrastructureNode node, APIInitiLevel level ) {
			LastHypervisor = node;
			Major = node.VLibMajor;
			Minor = node.VLibMinor;
		} //end: Initialize

		/// <summary>
		/// Only mounted images are detached here; disks opened by handle stay open until Close.
		/// </summary>
		public void Dispose() {
			UnmountAll();
		} //end: Dispose

		public string GetNativeLibVersion() {
			return "HyperV(v" + Major + ")";
		}

		public string GetErrorCodeDescription( int errorcode ) {
			// Only codes named in ReturnValue get a name; any other number comes back as its
			// digits, so 5 gives "5".
			return ( (ReturnValue)errorcode ).ToString();
		}

		#region >>Clients<<
		/// <summary>
		/// LastHypervisor is set first because Connect reads IsLocalHost from it. Login comes
		/// before Connect because Connect uses the stored credentials. The port is passed along,
		/// but the WMI path does not use it.
		/// </summary>
		public IVirtualClient GetVirtualClient( InfrastructureNode Node, IVirtualClient previous, IMessageCenter center, ProductDetectionMode mode ) {
			LastHypervisor = Node;
			if( previous != null ) previous.Disconnect();
			var client = new HyperVVirtualClient( this, center );
			client.Login( Node.UserName, Node.Password );
			client.Connect( Node.Name, (ushort)Node.Port, false, mode );
			return client;
		} //end: GetVirtualClient

		public IVirtualClient GetVirtualClient( IMessageCenter center, ProductDetectionMode mode ) {
			return GetVirtualClient( LastHypervisor, null, center, mode );
		}

		/// <summary>
		/// A refresh builds a new client; the old one is disconnected and not reused.
		/// </summary>
		public IVirtualClient RefreshClient( IVirtualClient client, InfrastructureNode node, IMessageCenter center ) {
			return GetVirtualClient( node, client, center, ProductDetectionMode.Automatic );
		}

		public IVirtualClient RefreshClient( IVirtualClient client, IMessageCenter center ) {
			return RefreshClient( client, LastHypervisor, center );
		}

		/// <summary>
		/// Reads the host's virtual machines (Msvm_ComputerSystem of caption "Virtual Machine")
		/// into the list, matched by their Name GUID. Machines the host no longer has come back
		/// with Missing set.
		/// </summary>
		public List<VMachine> HarvestInventory( List<VMachine> machines, IMessageCenter center, VirtualLibraryOptions options ) {
			// Uses a connection of its own, disconnected at the end, rather than any client the
			// caller holds.
			var client = (HyperVVirtualClient)GetVirtualClient( LastHypervisor, null, center, ProductDetectionMode.Automatic );
			var result = new List<VMachine>();
			center.SendMessage( "Retrieving host machines data..." );
			// Every given entry starts as missing. Entries found on the host are removed from
			// machines and rebuilt, so entries still left at the end are appended with Missing
			// true.
			foreach( VMachine vmachine in machines ) vmachine.Missing = true;
			foreach( ManagementObject native in client.Query( "Msvm_ComputerSystem", "Caption = 'Virtual Machine'" ) ) {
				var vm = new HyperVVirtualMachine( native, client );
				// Matched on MachineInternalUniqueId; a matched entry is taken out of machines so
				// it is not appended a second time.
				VMachine machine = machines.Where( x => x.GUID == vm.MachineInternalUniqueId ).FirstOrDefault();
				if( machine != null ) machines.Remove( machine );
				else {
					// No match: a new entry is made under this host, with default indexing
					// settings.
					machine = new VMachine() { ParentID = LastHypervisor.UniqueID, GUID = vm.MachineInternalUniqueId };
					machine.Indexing = VMachineIndexingConfig.GetDefault();
					center.SendMessage( "Adding new machine " + vm.Name + " (Unique ID [" + machine.GUID + "])" );
				}
				machine.Name = vm.Name;
				machine.OSName = vm.OSName;
				machine.ParentTechnology = NodeTechnology.HyperV;
				machine.Missing = false;
				machine.MissingCounter = 0;
				// The disk list is rebuilt from scratch, so disks removed on the host also
				// disappear from the entry.
				machine.Disks.Clear();
				foreach( IVirtualDisk disk in vm.GetDiskDevices() )
					machine.Disks.Add( new VDisk() { GUID = disk.DiskInfo.Uuid, LunFile = disk.DiskInfo.FileName, PhysicalFile = disk.GetBaseFileName(), SizeInKB = disk.CapacityInKB } );
				result.Add( machine );
			}
			// Result order: host machines in query order, then the unmatched entries that are
			// still missing.
			result.AddRange( machines );
			client.Disconnect();
			return result;
		} //end: HarvestInventory
		#endregion

		#region >>Disk access<<
		public void PrepareForAccess( IMessageCenter center, string vmref, InfrastructureNode node ) {
		}

		public void EndAccess( IMessageCenter center, string vmref, InfrastructureNode node ) {
		}

		/// <summary>
		/// Disks are files: a local host's image is copied directly, a remote one through the proxy
		/// service of that host.
		/// </summary>
		public int Backup( IMessageCenter center, IVirtualClient client, InfrastructureNode node, string disk, string localfile, string vmref, string snapref, string logfile, VirtualLibraryOptions options ) {
			center.SendMessage( "Copying disk " + disk + " to " + localfile );
			// An existing localfile is overwritten. The method returns 0 whenever it returns.
			if( node.IsLocalHost ) File.Copy( disk, localfile, true );
			else CaldeTiaProxyServiceClient.Instance.Configure( node.GetProxyUrl() ).Download( disk, localfile );
			return 0;
		} //end: Backup

		public IntPtr ConnectLocal() {
			// A fixed non-zero handle: OpenReadOnly and OpenUnbuffered ignore the connection
			// handle.
			return new IntPtr( 1 );
		}

		/// <summary>
		/// Remote images are not opened in place: Backup copies them whole.
		/// </summary>
		public IntPtr ConnectRemote( string mref, InfrastructureNode node, bool read_only, bool useadvancedmodes ) {
			return IntPtr.Zero;
		}

		public IntPtr ConnectRemoteSnapshot( string mref, string snapref, InfrastructureNode node, bool read_only, bool useadvancedmodes ) {
			return IntPtr.Zero;
		}

		public void Disconnect( IntPtr handle ) {
		}

		/// <summary>
		/// The result is a handle from Open, or zero when the file does not exist.
		/// </summary>
		public IntPtr OpenReadOnly( IntPtr handle, string diskfilename ) {
			return Open( diskfilename, FileAccess.Read );
		}

		/// <summary>
		/// fulloverwrite is not used; the image is simply opened for reading and writing.
		/// </summary>
		public IntPtr OpenUnbuffered( IntPtr handle, string diskfilename, bool fulloverwrite ) {
			return Open( diskfilename, FileAccess.ReadWrite );
		}

		IntPtr Open( string diskfilename, FileAccess access ) {
			if( !File.Exists( diskfilename ) ) return IntPtr.Zero;
			// The format is chosen by extension: ".vhdx" in any case opens as VHDX, and every
			// other extension opens as VHD.
			VirtualDisk disk = Path.GetExtension( diskfilename ).ToLower() == ".vhdx" ? (VirtualDisk)new DiscUtils.Vhdx.Disk( diskfilename, access ) : new DiscUtils.Vhd.Disk( diskfilename, access );
			lock( _openedDisks ) {
				// Incrementing under the lock keeps two concurrent opens from sharing a handle
				// number.
				_openedDisks.Add( ++_lastHandle, disk );
				return new IntPtr( _lastHandle );
			}
		} //end: Open

		public void Close( IntPtr handle ) {
			lock( _openedDisks ) {
				VirtualDisk disk;
				// Unknown or already closed handles are ignored, so calling Close twice does no
				// harm.
				if( !_openedDisks.TryGetValue( handle.ToInt32(), out disk ) ) return;
				_openedDisks.Remove( handle.ToInt32() );
				disk.Dispose();
			}
		} //end: Close

		public ulong GetDiskCapacity( IntPtr handle ) {
			// Capacity is given in whole sectors, rounded down: 10,000 bytes would give 19.
			return (ulong)_openedDisks[handle.ToInt32()].Capacity / SECTOR_SIZE;
		}

		public ulong GetDiskBlockSize( IntPtr handle ) {
			return 1;
		}

		public byte[] Read( IntPtr sourcehandle, IVirtualClient client, ulong hdposition, ulong flushlenght ) {
			// hdposition and flushlenght count sectors: reading 8 sectors at position 16 covers
			// bytes 8192 to 12287.
			var content = _openedDisks[sourcehandle.ToInt32()].Content;
			var buffer = new byte[flushlenght * SECTOR_SIZE];
			// Locking the content stream keeps one call's seek and reads together when several
			// threads share a handle.
			lock( content ) {
				content.Position = (long)hdposition * SECTOR_SIZE;
				int read = 0, r;
				while( read < buffer.Length && ( r = content.Read( buffer, read, buffer.Length - read ) ) > 0 ) read += r;
			}
			return buffer;
		} //end: Read

		public void Write( IntPtr desthandle, IVirtualClient client, ulong hdposition, ulong flushlenght, byte[] buffer ) {
			var content = _openedDisks[desthandle.ToInt32()].Content;
			lock( content ) {
				content.Position = (long)hdposition * SECTOR_SIZE;
				// Writes exactly flushlenght sectors, so buffer must hold at least flushlenght *
				// 512 bytes.
				content.Write( buffer, 0, (int)( flushlenght * SECTOR_SIZE ) );
			}
		} //end: Write

		public int CopyBuffer( IVirtualClient client, IntPtr sourcehandle, IntPtr desthandle, ulong readpos, ulong read_size ) {
			// Reads and writes the same sector range, so source and destination line up sector for
			// sector.
			Write( desthandle, client, readpos, read_size, Read( sourcehandle, client, readpos, read_size ) );
			return 0;
		} //end: CopyBuffer

		/// <summary>
		/// Creates a dynamic VHD of disksize sectors.
		/// </summary>
		public void CreateLocalStorage( string diskfilename, ulong disksize ) {
			// FileMode.Create replaces any existing file. disksize counts sectors, so 2048 gives a
			// 1 MiB disk. With Ownership.None, the outer using closes the stream after the disk.
			using( var stream = new FileStream( diskfilename, FileMode.Create, FileAccess.ReadWrite ) )
			using( DiscUtils.Vhd.Disk.InitializeDynamic( stream, Ownership.None, (long)disksize * SECTOR_SIZE ) ) {
			}
		} //end: CreateLocalStorage

		/// <summary>
		/// Resizes the image through the host's image management service; returns its WMI code.
		/// </summary>
		public int SetDiskCapacity( string diskname, ulong capacity ) {
			var client = GetVirtualClient( null, ProductDetectionMode.Automatic );
			var service = (ManagementObject)client.GetUntypedServiceEntity( "Msvm_ImageManagementService", string.Empty );
			using( var inParams = service.GetMethodParameters( "ResizeVirtualHardDisk" ) ) {
				inParams["Path"] = diskname;
				inParams["MaxInternalSize"] = capacity * SECTOR_SIZE;
				var outParams = HyperVHelper.Invoke( service, "ResizeVirtualHardDisk", inParams, client );
				// A null result from Invoke is reported as JobStarted; otherwise the method's own
				// return value is returned.
				return outParams == null ? (int)ReturnValue.JobStarted : (int)HyperVHelper.GetReturnValue( outParams );
			}
		} //end: SetDiskCapacity

		public void UpdateCBTData( string remotefile, string localfile, IVirtualClient client, IMessageCenter center ) {
		}
		#endregion

		#region >>Mounting<<
		/// <summary>
		/// Attaches the image read-only with drive letters; the letters that appear are its mount
		/// points (all its partitions get one, whatever partitionindex says).
		/// </summary>
		public List<VirtualMountPoint> Mount( string virtualdiskfilename, int partitionindex ) {
			// Drive names are recorded before the attach, and the names that are new afterwards
			// become the result; drives added meanwhile by anything else would be counted too.
			var before = DriveInfo.GetDrives().Select( x => x.Name ).ToList();
			var client = GetVirtualClient( null, ProductDetectionMode.Automatic );
			var service = (ManagementObject)client.GetUntypedServiceEntity( "Msvm_ImageManagementService", string.Empty );
			using( var inParams = service.GetMethodParameters( "AttachVirtualHardDisk" ) ) {
				inParams["Path"] = virtualdiskfilename;
				inParams["AssignDriveLetter"] = true;
				inParams["ReadOnly"] = true;
				HyperVHelper.Invoke( service, "AttachVirtualHardDisk", inParams, client );
			}
			var points = DriveInfo.GetDrives().Where( x => !before.Contains( x.Name ) )
				.Select( x => new VirtualMountPoint() { DiskFile = virtualdiskfilename, Letter = x.Name.Substring( 0, 2 ), SymbolicLink = x.Name } ).ToList();
			_mountPoints.AddRange( points );
			return points;
		} //end: Mount

		public void Unmount( VirtualMountPoint vpoint ) {
			var client = GetVirtualClient( null, ProductDetectionMode.Automatic );
			// The path is escaped as a WQL string literal, so C:\VMs\a.vhdx is written as
			// C:\\VMs\\a.vhdx in the query.
			var image = (ManagementObject)client.GetUntypedServiceEntity( "Msvm_MountedStorageImage", "Name = '" + vpoint.DiskFile.Replace( "\\", "\\\\" ).Replace( "'", "\\'" ) + "'" );
			// An image that is not mounted has nothing to detach, but its recorded points are
			// still removed.
			if( image != null ) image.InvokeMethod( "DetachVirtualHardDisk", null );
			// Every recorded point of the same disk file is removed, because the detach covers the
			// whole image.
			_mountPoints.RemoveAll( x => x.DiskFile == vpoint.DiskFile );
		} //end: Unmount

		/// <summary>
		/// Only DiskFile is used by the Unmount it calls; the letter and the link play no part.
		/// </summary>
		public void Unmount( string mountpointletter, string symboliclink, string virtualdiskfilename ) {
			Unmount( new VirtualMountPoint() { Letter = mountpointletter, SymbolicLink = symboliclink, DiskFile = virtualdiskfilename } );
		}

		public void Unmount( List<VirtualMountPoint> vpoints ) {
			if( vpoints == null ) return;
			foreach( var vpoint in vpoints ) Unmount( vpoint );
		}

		public void UnmountByDisk( string virtualdiskfilename ) {
			Unmount( new VirtualMountPoint() { DiskFile = virtualdiskfilename } );
		}

		public void UnmountAll() {
			// Iterates over a copy because Unmount removes entries from _mountPoints.
			foreach( var vpoint in _mountPoints.ToList() ) Unmount( vpoint );
		}
		#endregion
	} //end: Class
} //end: Namespace
