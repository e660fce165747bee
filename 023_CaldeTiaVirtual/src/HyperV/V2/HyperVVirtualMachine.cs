/*
 * Wraps one Hyper-V WMI computer system behind the common virtual-machine interface: it reports
 * names and power state, lazily caches configuration paths, takes and removes snapshots, lists
 * attached virtual hard disks and restores a machine in two steps. Create rewrites an exported
 * configuration XML, imports it as a planned system kept in _plannedVM and records mapped disk
 * paths in _Disks. Realize must then run on the same instance to turn that plan into a real
 * machine. Snapshot creation notes existing snapshot IDs first so the new one is found by
 * difference. Most WMI calls go through HyperVHelper.Invoke, which polls started jobs once a
 * second until they end.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Management;
using System.Threading;
using System.Collections.Generic;
using CaldeTia.IO;
using CaldeTia.Jobs;
using Selriza.Logging;
using Selriza.Logging.Messaging;
using Selriza.Portable.Extensions;
using Selriza.Windows.Serialization;
using CaldeTia.Virtual.Common;
using CaldeTia.DataModel;
using CaldeTia.DataServices.Client;

namespace CaldeTia.Virtual.HyperV.V2 {
	// http://msdn.microsoft.com/en-us/library/cc136994.aspx

	public class HyperVVirtualMachine : CaldeTia.Virtual.Common.IVirtualMachine, CaldeTia.Virtual.Common.INativeHidingInstance, IDisposable {
		/// <summary>
		/// The WMI computer-system object every property reads from; ReferenceID and
		/// CreateSnapshotIntenal check it for null, other members use it directly.
		/// </summary>
		ManagementObject _nativeInstance;
		/// <summary>
		/// During Create this first holds the source XML found in the config folder, then the
		/// import_config.xml path on the host, which Realize deletes on remote hosts.
		/// </summary>
		string _xmlConfig = string.Empty;
		/// <summary>
		/// These five strings are lazy caches filled together by FillExtraSettings; an empty value
		/// means not loaded yet.
		/// </summary>
		string _osName = string.Empty;
		string _configFile = string.Empty;
		string _Folder = string.Empty;
		string _Storage = string.Empty;
		string _fullPath = string.Empty;

		/// <summary>
		/// Last snapshot wrapper set by GetNewSnapshotInstance, GetSnapshotInstance or
		/// RefreshSnapshotViewData; it must be set before SnapshotReferenceID is read.
		/// </summary>
		IVirtualMachineSnapshot _snapshotInstance;
		string _lastSnapshot;
		/// <summary>
		/// Planned system produced by Create and consumed by Realize.
		/// </summary>
		ManagementObject _plannedVM;
		/// <summary>
		/// Null until Create runs; afterwards GetDiskDevices returns these mapped host paths
		/// instead of querying WMI.
		/// </summary>
		List<Variable> _Disks = null;

		public HyperVVirtualMachine() { }

		public HyperVVirtualMachine( ManagementObject nativevm, IVirtualClient client ) {
			_nativeInstance = nativevm;
			this.Client = client;
		}

		/// <summary>
		/// Returns the InstanceID property, a fixed placeholder when no native object is held, or
		/// the Name property when reading InstanceID throws.
		/// </summary>
		public string ReferenceID {
			get {
				if( _nativeInstance == null )
					return "--notset--";
				try {
					return _nativeInstance.Properties["InstanceID"].Value.ToString();
				}
				catch {
					return _nativeInstance.Properties["Name"].ToString();
				}
			}
		} //end: ReferenceID

		public bool IsPoweredOn {
			get {
				// State 3, the value PowerOff requests, and the two other listed codes count as
				// off; any other value, including unlisted ones, counts as powered on.
				ushort state = (ushort)_nativeInstance["EnabledState"];
				return !( state == 3 || state == 32768 || state == 32769 );
			}
		} //end: IsPoweredOn

		public IVirtualMachineSnapshot Snapshot {
			get { return _snapshotInstance; }
		} //end: Snapshot

		public string SnapshotReferenceID {
			get { return _snapshotInstance.ReferenceID; }
		}

		/// <summary>
		/// Records existing snapshot IDs, requests a snapshot and looks for an ID not in that
		/// record; each of up to three attempts issues a new creation request, and failure surfaces
		/// as an exception, never as a false return.
		/// </summary>
		public bool CreateSnapshot( string snapshotname ) {
			_lastSnapshot = snapshotname; //in big environments we saw that obtaining snapshosts like this way are not easy to detect.

			//for aggresive retry... :(
			IVirtualMachineSnapshot snapobj = null;
			// Captured before any request so the new snapshot can be told apart by its InstanceID
			// alone.
			var existing = new List<string>();
			foreach( ManagementObject instance in _nativeInstance.GetRelated( "Msvm_VirtualSystemSettingData", "Msvm_MostCurrentSnapshotInBranch", null, null, "Dependent", "Antecedent", false, null ) )
				existing.Add( instance["InstanceID"].ToString() );
			// After a miss the wait grows with the attempt: 60, then 120, then 180 seconds.
			for( int i = 0; i < 3; i++ ) {
				CreateSnapshotIntenal();
				snapobj = GetNewSnapshotInstance( existing );
				if( snapobj != null ) break;
				Client.MessageCenter.SendMessage( MessageType.Warning, "Snapshot was created but instance was not found. Retrying in " + ( ( i + 1 ) * 60 ) + " seconds." );
				System.Threading.Thread.Sleep( TimeSpan.FromSeconds( ( i + 1 ) * 60 ) );
			}//end: for

			// Once found, the snapshot is renamed to snapshotname through ModifySystemSettings,
			// since the creation request passes empty settings.
			if( snapobj == null )
				throw new Exception( "Could not obtain a snapshot for this virtual machine. Backup log may contain additional information." );

			//work around:
			snapobj.Rename( snapshotname );
			return true;
		} //end: CreateSnapshot

		/// <summary>
		/// Returns the first related snapshot setting whose InstanceID is not in existing, storing
		/// it in _snapshotInstance through the assignment expression; null when none is new.
		/// </summary>
		IVirtualMachineSnapshot GetNewSnapshotInstance( List<string> existing ) {
			foreach( ManagementObject instance in _nativeInstance.GetRelated( "Msvm_VirtualSystemSettingData", "Msvm_MostCurrentSnapshotInBranch", null, null, "Dependent", "Antecedent", false, null ) )
				if( !existing.Contains( instance["InstanceID"].ToString() ) )
					return _snapshotInstance = new HyperVVirtualMachineSnapshot( instance, this );
			return null;
		} //end: GetNewSnapshotInstance

		/// <summary>
		/// The result of the Invoke call is not read, so a failed job only yields a warning
		/// message; CreateSnapshot detects failure by not finding a new snapshot.
		/// </summary>
		void CreateSnapshotIntenal() {
			if( _nativeInstance == null ) throw new Exception( "Empty native instance." );
			if( _nativeInstance.Path == null ) throw new Exception( "Empty [Path] native instance." );
			if( _nativeInstance.Path.Path == null ) throw new Exception( "Empty [Path.Path] native instance." );
			ManagementObject mgservice = (ManagementObject)Client.GetUntypedServiceEntity( "Msvm_VirtualSystemSnapshotService", string.Empty );
			ManagementBaseObject inParams = mgservice.GetMethodParameters( "CreateSnapshot" );
			// The service receives the machine's WMI object path as a string.
			inParams["AffectedSystem"] = _nativeInstance.Path.Path;
			inParams["SnapshotType"] = 2; //application: http://technet.microsoft.com/en-us/library/hh831410.aspx
			inParams["SnapshotSettings"] = "";
			HyperVHelper.Invoke( mgservice, "CreateSnapshot", inParams, Client ); mgservice.Dispose();
		} //end: CreateSnapshotIntenal

		/// <summary>
		/// another guide: http://code.google.com/p/hypervnet/source/browse/trunk/HyperVNet.cs
		/// </summary>
		public void RemoveSnapshot( string snapshotname, bool removeall ) {
			var snapshotentity = GetSnapshotByName( snapshotname, Client );
			if( snapshotentity == null ) return;
			ManagementObject mgservice = (ManagementObject)Client.GetUntypedServiceEntity( "Msvm_VirtualSystemSnapshotService", string.Empty );
			ManagementBaseObject inParams = mgservice.GetMethodParameters( "DestroySnapshotTree" ); inParams["SnapshotSettingData"] = snapshotentity;
			mgservice.InvokeMethod( "DestroySnapshotTree", inParams, null );
		}

		/// <summary>
		/// Returns the first related snapshot setting whose ElementName equals snapshotname in an
		/// exact, case-sensitive comparison, or null.
		/// </summary>
		ManagementObject GetSnapshotByName( string snapshotname, IVirtualClient client ) {
			ManagementObject mgservice = (ManagementObject)Client.GetUntypedServiceEntity( "Msvm_VirtualSystemManagementService", string.Empty ); ManagementBaseObject inParams = mgservice.GetMethodParameters( "ModifySystemSettings" );

			ManagementObjectCollection collection = this._nativeInstance.GetRelated( "Msvm_VirtualSystemSettingData", "Msvm_MostCurrentSnapshotInBranch", null, null, "Dependent", "Antecedent", false, null );
			foreach( ManagementObject instance in collection )
				if( instance["ElementName"].ToString() == snapshotname )
					return instance;
			return null;
		} //end: GetSnapshotByName

		/// <summary>
		/// Wraps and stores the first related snapshot setting; when there is none, returns
		/// whatever _snapshotInstance already held, which may be null.
		/// </summary>
		public IVirtualMachineSnapshot GetSnapshotInstance( IVirtualClient client ) {
			ManagementObject mgservice = (ManagementObject)Client.GetUntypedServiceEntity( "Msvm_VirtualSystemManagementService", string.Empty ); ManagementBaseObject inParams = mgservice.GetMethodParameters( "ModifySystemSettings" );
			ManagementObjectCollection collection = _nativeInstance.GetRelated( "Msvm_VirtualSystemSettingData", "Msvm_MostCurrentSnapshotInBranch", null, null, "Dependent", "Antecedent", false, null );
			foreach( ManagementObject instance in collection ) {
				_snapshotInstance = new HyperVVirtualMachineSnapshot( instance, this );
				break;
			}
			return _snapshotInstance;
		} //end: GetSnapshotInstance

		/// <summary>
		/// Replaces _snapshotInstance with the result of FindSnapshot for an empty name; on an
		/// exception the full text goes to the client's message center when present, null is
		/// returned and the field keeps its old value.
		/// </summary>
		public IVirtualMachineSnapshot RefreshSnapshotViewData( IVirtualClient client ) {
			try {
				_snapshotInstance = FindSnapshot( string.Empty );
				return _snapshotInstance;
			}
			catch( Exception ex ) {
				if( client != null && client.MessageCenter != null ) client.MessageCenter.SendError( ex.ToStringComplete( true ) );
				return null;
			}
		} //end: RefreshSnapshotViewData

		/// <summary>
		/// If no name provided it will pickup the most current snapshot in list (to validate it exists already)
		/// </summary>
		public IVirtualMachineSnapshot FindSnapshot( string snaspshotname ) {
			ManagementObject mgservice = (ManagementObject)Client.GetUntypedServiceEntity( "Msvm_VirtualSystemManagementService", string.Empty ); ManagementBaseObject inParams = mgservice.GetMethodParameters( "ModifySystemSettings" );
			ManagementObjectCollection collection = _nativeInstance.GetRelated( "Msvm_VirtualSystemSettingData", "Msvm_MostCurrentSnapshotInBranch", null, null, "Dependent", "Antecedent", false, null );
			// With an empty name the first related snapshot setting is wrapped in a new object
			// that is not stored in _snapshotInstance.
			foreach( ManagementObject instance in collection )
				if( string.IsNullOrEmpty( snaspshotname ) )
					return new HyperVVirtualMachineSnapshot( instance, this );
			return null;
		} //end: FindSnapshot

		public IEnumerable<IVirtualDisk> GetDiskDevices() {
			// These placeholder disks carry only the mapped host file path recorded by Create.
			if( _Disks != null ) {
				var devices = new List<DummyVirtualDisk>();
				foreach( var v in _Disks )
					devices.Add( new DummyVirtualDisk() { DiskInfo = new VirtualDiskInfo() { FileName = v.Value } } );
				return devices;
			} //end: if

			var list = new List<IVirtualDisk>();
			// Walks every related settings object and, under each, its storage allocation entries.
			foreach( ManagementObject vmsd in _nativeInstance.GetRelated( "Msvm_VirtualSystemSettingData" ) ) {
				foreach( ManagementBaseObject rasd in vmsd.GetRelated( "Msvm_StorageAllocationSettingData", "Msvm_VirtualSystemSettingDataComponent", null, null, null, null, false, null ) ) {
					// Only resource type 31 entries whose subtype contains the virtual hard disk
					// text are kept.
					if( (ushort)rasd["ResourceType"] == 31 && rasd["ResourceSubType"].ToString().IndexOf( "Microsoft:Hyper-V:Virtual Hard Disk" ) != -1 ) {
						HyperVVirtualDisk hdisk = new HyperVVirtualDisk( this.Client , rasd);
						// Disks the disk wrapper flags as unsupported are skipped.
						if( !hdisk.DiskInfo.Unsupported ) {
							// File names containing .avhd after lowering case are skipped, which
							// also excludes .avhdx files.
							if( hdisk.DiskInfo.FileName.ToLower().IndexOf( ".avhd" ) == -1 ) {
								// A disk reached through several settings objects is listed once,
								// keeping the first wrapper with that Uuid.
								if( !list.Where( x => x.DiskInfo.Uuid == hdisk.DiskInfo.Uuid ).Any() ) list.Add( hdisk );
							}//end: if
						}//end: if( supported )
					}//end: if( correct type )
				}//end: foreach
			}//end: foreach
			return list;
		} //end: GetDiskDevices

		#region -Prepare & Restore-

		public void Consolidate() {
		} //end: Consolidate

		public void MoveToPool( string poolname ) {
		} //end: MoveToPool

		public void MoveToFolder( string foldername ) {
		} //end: MoveToFolder

		/// <summary>
		/// Destroys any planned system already using machinename, rewrites the exported
		/// configuration for the new name and disk locations, writes it onto the host and imports
		/// it as a planned system. Returns Failed when the import yields nothing, otherwise
		/// CreatedRequiresRealization; the machine exists only after Realize.
		/// </summary>
		public CreateResult Create( IVirtualClient client, List<Variable> diskspec, string configfolder, string machinename, string hostfolder, string hostdatastore, string hostresourcepool ) {
			client.MessageCenter.SendMessage( "Planning virtual machine." );
			ManagementObject mgservice = (ManagementObject)client.GetUntypedServiceEntity( "Msvm_VirtualSystemManagementService", string.Empty );

			// Runs before the import so a leftover planned system with this name is destroyed
			// first.
			RemovePlannedVM( client, mgservice, machinename );

			//prepare
			ManagementBaseObject inParams = mgservice.GetMethodParameters( "ImportSystemDefinition" );


			//find the main xml
			foreach( string file in Directory.GetFiles( configfolder, "*.xml" ) ) {
				// The first .xml file returned by Directory.GetFiles whose text contains
				// <configuration> becomes the source definition.
				string content = File.ReadAllText( file );
				if( content.IndexOf( "<configuration>" ) != -1 ) { _xmlConfig = file; break; }
			}

			// machine.xml supplies the original machine name and disk list used for the text
			// replacements below.
			var originalMachine = Xml.Load<VMachine>(Path.Combine( configfolder, "machine.xml" ) );

			// Read with the system default encoding and written later as UTF-16; _xmlConfig is
			// then repointed to the import path on the host.
			string modifiedxml = File.ReadAllText( _xmlConfig, Encoding.Default );
			// Every occurrence of the original name in the text is then replaced, inside paths
			// too: with web01 renamed to web01-new, D:\VMs\web01\a.vhdx becomes
			// D:\VMs\web01-new\a.vhdx.
			_xmlConfig = Path.Combine( hostfolder, "import_config.xml" );

			//change name again: (don't use a name containing " (" because he will chop that part of the machine name)
			modifiedxml = modifiedxml.Replace( originalMachine.Name, machinename );

			//fix virtual disks paths.
			_Disks = new List<Variable>();
			// Each original disk is matched to diskspec by the file name of its LunFile. Example:
			// LunFile D:\VMs\web01\disk0.vhdx, key disk0.vhdx, value r_disk0.vhdx, hostfolder
			// E:\Restore: the renamed path D:\VMs\web01-new\disk0.vhdx is replaced with
			// E:\Restore\r_disk0.vhdx. Disks without a key keep their renamed path and are left
			// out of _Disks.
			foreach( VDisk disk in originalMachine.Disks ) {
				// Key comparison is exact and case-sensitive; the first matching entry wins.
				Variable mapped = diskspec.Where( x => x.Key == Path.GetFileName( disk.LunFile ) ).FirstOrDefault();
				if( mapped != null ) {
					modifiedxml = modifiedxml.Replace( disk.LunFile.Replace( originalMachine.Name, machinename ), Path.Combine( hostfolder, mapped.Value ) );
					_Disks.Add( new Variable() { Key = mapped.Value, Value = Path.Combine( hostfolder, mapped.Value ) } );
				}//end: if
			} //end: foreach

			// On the local host the folders and file are written directly; otherwise the proxy
			// creates the folders and the XML goes up through a local temp file to the same path.
			if( client.APIProvider.LastHypervisor.IsLocalHost) {
				if( !Directory.Exists( hostfolder ) )
					Directory.CreateDirectory( hostfolder );
				if( !Directory.Exists( hostfolder + "\\Snapshots" ) )
					Directory.CreateDirectory( hostfolder + "\\Snapshots" );
				File.WriteAllText( _xmlConfig, modifiedxml, Encoding.Unicode );
			}
			else {
				client.Proxy.CreateFolder( hostfolder );
				client.Proxy.CreateFolder( hostfolder + "\\Snapshots" );
				string tempfile = Path.GetTempFileName();
				File.WriteAllText( tempfile, modifiedxml, Encoding.Unicode );
				client.Proxy.Upload( tempfile, _xmlConfig, Encoding.Unicode );
			}

			//execute planning.
			inParams["SystemDefinitionFile"] = _xmlConfig;
			// The Snapshots folder was created above in either branch before it is named here.
			inParams["SnapshotFolder"] = hostfolder + "\\Snapshots";
			inParams["GenerateNewSystemIdentifier"] = true;
			ManagementObject importedsystem = null;
			// Invoke waits for a started job and returns null when it fails, which maps to Failed.
			using( ManagementBaseObject outParams = HyperVHelper.Invoke( mgservice, "ImportSystemDefinition", inParams, client ) ) {
				if( outParams == null )
					return CreateResult.Failed;
				if( (uint)outParams["ReturnValue"] == 0 )
					importedsystem = new ManagementObject( (string)outParams["ImportedSystem"] );
				// In that case the planned system is taken from the job's affected elements;
				// GetFirstObjectFromCollection throws if there is none.
				if( (uint)outParams["ReturnValue"] == 0x1000 )  //with snaphsots, will return an error but an existing machine is planned.
				{
					using( var objJob = new ManagementObject( (string)outParams["Job"] ) ) {
						using( var colSystems = objJob.GetRelated( "Msvm_PlannedComputerSystem", "Msvm_AffectedJobElement", null, null, null, null, false, null ) ) {
							importedsystem = HyperVHelper.GetFirstObjectFromCollection( colSystems );
						}
					}


				}
			}//end: using

			//attach info for realization step.
			if( importedsystem == null )
				return CreateResult.Failed;
			// Kept on this instance; only Realize, called later on the same object, turns it into
			// a real machine.
			_plannedVM = importedsystem;
			client.MessageCenter.SendMessage( "Machine planned. Leaving realization step for restore finalization." );

			// Reports realization pending once a planned system was found.
			return CreateResult.CreatedRequiresRealization; //it needs one extra common step.

		} //end: Create

		void RemovePlannedVM( IVirtualClient client, ManagementObject mgservice, string machinename ) {
			// Backslashes are doubled before quotes are escaped so the added escape characters are
			// not doubled again: a\b"c becomes a\\b\"c; null is treated as empty.
			string escapedname = ( machinename ?? string.Empty ).Replace( "\\", "\\\\" ).Replace( "\"", "\\\"" );
			ManagementObject oldvm = (ManagementObject)client.GetUntypedServiceEntity( "Msvm_PlannedComputerSystem", "ElementName = \"" + escapedname + "\"" );
			// Nothing to remove when no planned system matches.
			if( oldvm == null ) return;
			client.MessageCenter.SendMessage( "Removing previous unrealized virtual machine named '" + machinename + "'." );
			using( ManagementBaseObject inParams = mgservice.GetMethodParameters( "DestroySystem" ) ) {
				inParams["AffectedSystem"] = oldvm.Path;
				HyperVHelper.Invoke( mgservice, "DestroySystem", inParams, client );
			}
		}

		/// <summary>
		/// Does nothing unless Create stored a planned system on this instance. The Invoke result
		/// is not read, so a failed job only yields a warning; on a remote host the uploaded import
		/// XML is deleted afterwards.
		/// </summary>
		public void Realize( IVirtualClient client, string machinename, string hostdatastore ) {
			if( _plannedVM != null ) {
				ManagementObject mgservice = (ManagementObject)client.GetUntypedServiceEntity( "Msvm_VirtualSystemManagementService", string.Empty );
				client.MessageCenter.SendMessage( "Realizing new virtual machine." );
				using( ManagementBaseObject inParams = mgservice.GetMethodParameters( "RealizePlannedSystem" ) ) {
					inParams["PlannedSystem"] = _plannedVM.Path;
					using( ManagementBaseObject outParams = HyperVHelper.Invoke( mgservice, "RealizePlannedSystem", inParams, client ) ) {
					}//end: using
				}//end: using
				if( !client.APIProvider.LastHypervisor.IsLocalHost ) client.Proxy.DeleteFile( _xmlConfig ); //remove remote xml.
			}//end: if

		} //end: Realize

		/// <summary>
		/// Copies the configuration file, resolved lazily through ConfigurationFile, into
		/// targetfolder under its own file name; locally it overwrites, remotely it is downloaded
		/// through the proxy.
		/// </summary>
		public void ExportMachineConfig( string targetfolder, VMachine machinedata, CaldeTia.DataModel.InfrastructureNode host ) {
			string destfilename = Path.Combine( targetfolder, Path.GetFileName( this.ConfigurationFile ) );
			if( host.IsLocalHost )
				File.Copy( this.ConfigurationFile, destfilename, true );
			else {
				if( this.Client.MessageCenter != null ) this.Client.MessageCenter.SendMessage( "Retrieving machine configuration file " + Path.GetFileName( this.ConfigurationFile ) + " from remote agent..." );
				this.Client.Proxy.Download( this.ConfigurationFile, destfilename );
			}
		}
		#endregion

		#region -Protection-
		public void SetSetting( string name, string value ) {
		} //end: SetSetting

		public void EnableDiskChangesTracking() {
		} //end: EnableDiskChangesTracking

		public void EnableQuiescing( bool enable ) {
		} //end: EnableQuiescing

		#endregion

		#region >>Utility methods<<
		/// <summary>
		/// Requests state 3 and, through Invoke, waits for any started job to end.
		/// </summary>
		public void PowerOff() {
			ManagementBaseObject inParams = this._nativeInstance.GetMethodParameters( "RequestStateChange" ); inParams["RequestedState"] = 3;
			HyperVHelper.Invoke( this._nativeInstance, "RequestStateChange", inParams, Client );
		} //end: PowerOff


		/// <summary>
		/// Each of these getters runs FillExtraSettings while its own field is empty, so a value
		/// that stays empty, such as OSName when the guest reports none, repeats the whole lookup
		/// on every read.
		/// </summary>
		public string OSName {
			get {
				if( string.IsNullOrEmpty( _osName ) ) FillExtraSettings();
				return _osName;
			}
		} //end: OSName

		public string FullHostPath {
			get {
				if( string.IsNullOrEmpty( _fullPath ) ) FillExtraSettings();
				return _fullPath;
			}
		} //end: FullHostPath

		public string ConfigurationFile {
			get {
				if( string.IsNullOrEmpty( _configFile ) ) FillExtraSettings();
				return _configFile;
			}
		} //end: ConfigurationFile

		public string Storage {
			get {
				if( string.IsNullOrEmpty( _Storage ) ) FillExtraSettings();
				return _Storage;
			}
		} //end: Storage

		public string Folder {
			get {
				if( string.IsNullOrEmpty( _Folder ) ) FillExtraSettings();
				return _Folder;
			}
		} //end: Folder

		/// <summary>
		/// OSName comes from the guest's intrinsic key-value items; the rest comes from the
		/// settings object whose InstanceID is Microsoft: followed by the machine's Name.
		/// </summary>
		void FillExtraSettings() {
			List<string> raw = Client.GetIntrinsicRawData( this._nativeInstance, "Msvm_KvpExchangeComponent", "GuestIntrinsicExchangeItems" );
			this._osName = HyperVHelper.GetIntrinsicDataValue( raw, "OSName" );

			ManagementObject objSettingData = (ManagementObject)Client.GetUntypedServiceEntity( "msvm_VirtualSystemSettingData", "InstanceID Like 'Microsoft:" + MachineInternalUniqueId + "'" );
			// Example: root C:\VMs\web01 and ConfigurationFile Virtual Machines\A.xml give Folder
			// C:\VMs\web01, Storage Virtual Machines and config path C:\VMs\web01\Virtual
			// Machines\A.xml; _fullPath is the settings object's WMI path, not a file path.
			_Folder = (string)objSettingData["ConfigurationDataRoot"];
			_Storage = Path.GetDirectoryName( (string)objSettingData["ConfigurationFile"] );
			_configFile = Path.Combine( _Folder, (string)objSettingData["ConfigurationFile"] );
			_fullPath = objSettingData.Path.Path;
			var dummy = _nativeInstance.Properties;
		} //end: FillExtraSettings

		#endregion

		#region >>IVirtualMachine<<
		public DateTime LastBoot {
			get { return DateTime.MinValue; }
		} //end: LastBoot

		public string Name {
			get { return _nativeInstance.Properties["ElementName"].Value.ToString(); }
		} //end: Name

		public string ReferenceState {
			get; private set;
		} //end: ReferenceState

		public string SnapshotState {
			get; private set;
		} //end: SnapshotState

		public string Version {
			get { return "HyperV(v2)"; }
		} //end: Version

		/// <summary>
		/// A system with no related settings objects is treated as the host.
		/// </summary>
		public bool IsHost {
			get {
				ManagementObjectCollection objBuilding = this._nativeInstance.GetRelated( "Msvm_VirtualSystemSettingData" );
				return objBuilding == null || objBuilding.Count == 0;
			}
		} //end: IsHost

		public string Description {
			get { return _nativeInstance.Properties["Description"].Value.ToString(); }
		} //end: Description

		/// <summary>
		/// The Name property; FillExtraSettings builds its settings lookup from it.
		/// </summary>
		public string MachineInternalUniqueId {
			get { return _nativeInstance.Properties["Name"].Value.ToString(); }
		} //end: MachineInternalUniqueId

		public IVirtualClient Client {
			get; private set;
		} //end: Client
		#endregion

		public void UpdateViewData() {
			var dummy = this.Client.APIProvider.LastHypervisor.IsCluster;
		} //end: UpdateViewData

		public bool EndAction( List<Selriza.Plugins.IPlugin> plugins ) {
			return true; 
		}//end: EndAction

		/// <summary>
		/// For remote nodes points the shared CaldeTiaProxyServiceClient.Instance at the node's
		/// proxy URL; it always returns true.
		/// </summary>
		public bool PrepareForAction( InfrastructureNode node, List<Selriza.Plugins.IPlugin> plugins ) {
			if( node.IsLocalHost ) return true;
			CaldeTiaProxyServiceClient.Instance.Configure( node.GetProxyUrl() );
			return true;
		}//end: PrepareForAction

		public void Dispose() {
		}//end: Dispose

		public object GetHiddenNativeInstance() {
			return _nativeInstance;
		}//end: GetHiddenNativeInstance

		/// <summary>
		/// Hyper-V offers no copy of a file into a running guest here; restores to a guest need
		/// the agent.
		/// </summary>
		public void Upload( IVirtualClient client, Stream localstream, string remotefile, AuthorizationData auth ) {
			throw new NotSupportedException( "Uploading files into a Hyper-V guest is not supported." );
		}//end: Upload
	} //end: Class
} //end: Namespace
