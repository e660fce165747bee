using System.Collections.Generic;
using System.Linq;
using System.Management;
using CaldeTia.DataModel;
using CaldeTia.DataServices.Client;
using CaldeTia.Jobs;
using CaldeTia.Virtual.Common;
using Selriza.Logging.Messaging;

namespace CaldeTia.Virtual.HyperV.V2 {
	/// <summary>
	/// A WMI session with a Hyper-V host: its scope is the hidden native instance that HyperVHelper
	/// and the machines query through. Files on a remote host go through the proxy service there.
	/// </summary>
	public class HyperVVirtualClient : BaseVirtualEntity, IVirtualClient {
		ManagementScope _scope;

		public HyperVVirtualClient( IVirtualAPIProvider provider, IMessageCenter center ) {
			APIProvider = provider;
			MessageCenter = center;
		} //end: Constructor

		public IVirtualAPIProvider APIProvider { get; private set; }
		public IMessageCenter MessageCenter { get; set; }
		public string Username { get; private set; }
		public string Password { get; private set; }
		public string ServiceAddress { get; private set; }
		public string SessionFile { get; set; }
		public string LocalFolder { get; set; }
		public int ServiceTimeout { get; set; }
		public bool IsLimitedLicense { get { return false; } }
		public string ProductName { get { return "Microsoft Hyper-V"; } }

		public CaldeTiaProxyServiceClient Proxy {
			get {
				if( APIProvider.LastHypervisor.IsLocalHost ) return null;
				return CaldeTiaProxyServiceClient.Instance.Configure( APIProvider.LastHypervisor.GetProxyUrl() );
			}
		} //end: Proxy

		/// <summary>
		/// Version 1 hosts publish the root\virtualization namespace, later ones root\virtualization\v2.
		/// Credentials are given for remote hosts only: WMI refuses them on a local connection.
		/// </summary>
		public void Connect( string servername, ushort serviceport, bool https, ProductDetectionMode mode ) {
			if( MessageCenter != null ) MessageCenter.SendMessage( "Connecting to " + servername );
			var options = new ConnectionOptions();
			if( !APIProvider.LastHypervisor.IsLocalHost ) {
				options.Username = Username;
				options.Password = Password;
			}
			ServiceAddress = string.Format( @"\\{0}\root\virtualization" + ( APIProvider.Major == 1 ? string.Empty : @"\v2" ), APIProvider.LastHypervisor.IsLocalHost ? "." : servername );
			_scope = new ManagementScope( ServiceAddress, options );
			_scope.Connect();
		} //end: Connect

		public void Login( string username, string password ) {
			Username = username;
			Password = password;
		} //end: Login

		public void Disconnect() {
			_scope = null;
		} //end: Disconnect

		public void Refresh() {
			if( _scope == null || !_scope.IsConnected ) RefreshConnection();
		} //end: Refresh

		public void RefreshConnection() {
			Connect( APIProvider.LastHypervisor.Name, (ushort)APIProvider.LastHypervisor.Port, false, ProductDetectionMode.Automatic );
		} //end: RefreshConnection

		public void EnsureClusterConnection( InfrastructureNode infrastructureNode, VMachine vMachine, IVirtualMachine virtualmachine ) {
		} //end: EnsureClusterConnection

		public object GetHiddenNativeInstance() {
			return _scope;
		} //end: GetHiddenNativeInstance

		public List<string> GetRegisteredLicenses() {
			return new List<string>();
		} //end: GetRegisteredLicenses

		public IEnumerable<object> GetServiceEntity<T>() {
			return null;
		}

		public IEnumerable<object> GetServiceEntity<T>( string filter ) {
			return null;
		}

		public object GetServiceEntityView( object id ) {
			return null;
		}

		public object GetDefaultServiceEntity<T>() {
			return null;
		}

		public object GetDefaultServiceEntity<T>( string filter ) {
			return null;
		}

		/// <summary>
		/// The first instance of the WMI class name that matches the WQL filter (all when empty),
		/// null when none does.
		/// </summary>
		public object GetUntypedServiceEntity( string name, string filter ) {
			return Query( name, filter ).FirstOrDefault();
		} //end: GetUntypedServiceEntity

		/// <summary>
		/// The subtype property (an array of embedded instances as text) of every instance of type
		/// related to sourceitem.
		/// </summary>
		public List<string> GetIntrinsicRawData( object sourceitem, string type, string intrinsicsubtype ) {
			var output = new List<string>();
			foreach( ManagementObject related in ( (ManagementObject)sourceitem ).GetRelated( type ) ) {
				string[] items = related[intrinsicsubtype] as string[];
				if( items != null ) output.AddRange( items );
			}
			return output;
		} //end: GetIntrinsicRawData

		public IVirtualMachine GetVirtualMachine( string filter, VirtualMachineSearchMode searchmode ) {
			string escaped = ( filter ?? string.Empty ).Replace( "\\", "\\\\" ).Replace( "'", "\\'" );
			var native = Query( "Msvm_ComputerSystem", ( searchmode == VirtualMachineSearchMode.UniqueId ? "Name" : "ElementName" ) + " = '" + escaped + "'" ).FirstOrDefault();
			if( native == null ) return null;
			if( APIProvider.Major == 1 ) return new V1.HyperVVirtualMachine( native, this );
			return new HyperVVirtualMachine( native, this );
		} //end: GetVirtualMachine

		internal IEnumerable<ManagementObject> Query( string name, string filter ) {
			Refresh();
			string wql = "SELECT * FROM " + name + ( string.IsNullOrEmpty( filter ) ? string.Empty : " WHERE " + filter );
			using( var searcher = new ManagementObjectSearcher( _scope, new ObjectQuery( wql ) ) )
				return searcher.Get().Cast<ManagementObject>().ToList();
		} //end: Query

		public Job SendJobCommand( string target, string method ) {
			return SendJobCommand( target, method, null, false );
		}

		public Job SendJobCommand( string target, string method, VariableCollection arguments ) {
			return SendJobCommand( target, method, arguments, false );
		}

		public Job SendJobCommand( string target, string method, VariableCollection arguments, bool async ) {
			return SendJobCommand( new Job() { Target = target, Method = method, Arguments = arguments, Async = async } );
		}

		/// <summary>
		/// Hyper-V hosts run no agent jobs; the job comes back as it was sent, as on VMware.
		/// </summary>
		public Job SendJobCommand( Job job ) {
			return job;
		}
	} //end: Class
} //end: Namespace
