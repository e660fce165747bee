/*
 * Wraps a VMware VimClient session. Connect creates the native client and records the server,
 * port, scheme and detection mode. Login authenticates, stores the credentials and saves the
 * session to a temporary file. RefreshConnection and Refresh replay these stored values to rebuild
 * the session. License checks, entity lookups and virtual machine searches all go through the
 * native client's GetView and FindEntityViews, so Connect and Login must run before them. Creating
 * and registering machines is handed to VMWareVirtualMachine, with this client passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Selriza.Portable.Extensions;
using Selriza.Logging;
using CaldeTia.Virtual;
using CaldeTia.Virtual.Common;
using VMware.Vim;
using CaldeTia.DataModel;
using CaldeTia.DataServices.Client;
using CaldeTia.Jobs;
using System.IO;
using System.Collections.Specialized;
using Selriza.Logging.Messaging;

namespace CaldeTia.Virtual.VMWare
{
	public class VMWareVirtualClient 
					: BaseVirtualEntity, 
					  IVirtualClient, 
					  INativeHidingInstance
	{
		#region PROPERTIES

		/// <summary>
		/// Null until Connect runs or the three-argument constructor supplies it; most members
		/// below dereference it without a null check.
		/// </summary>
		private VimClient _nativeClient { get; set; }

		public String LocalFolder { get; set; }
		public String SessionFile { get; set; }
		public DateTime LastLogin { get; set; }
		public IVirtualAPIProvider APIProvider { get; private set; }
		public String Username { get; private set; }
		public String Password { get; private set; }
		public String ServiceAddress { get; private set; }
		public string ServerName { get; set; }
		public UInt16 ServerPort { get; set; }
		public Boolean Secure { get; set; }
		public ProductDetectionMode DetectionMode { get; set; }
		public IMessageCenter MessageCenter { get; set; }
		
		#endregion

		#region CONSTRUCTORS

		/// <summary>
		/// Leaves the native client null, so Connect must run before any member that reaches
		/// through it.
		/// </summary>
		public VMWareVirtualClient(IMessageCenter center, IVirtualAPIProvider parentprovider)
		{
			MessageCenter = center;
			APIProvider = parentprovider;
		}

		public VMWareVirtualClient(VimClient native, IMessageCenter center, IVirtualAPIProvider parentprovider)
		{
			_nativeClient = native;
			MessageCenter = center;
			APIProvider = parentprovider;
		}

		#endregion

		#region METHODS

		/// <summary>
		/// Reuses the values recorded by the last Connect and Login; if those never ran, it passes
		/// their defaults (null names, port 0).
		/// </summary>
		public void RefreshConnection()
		{
			Disconnect();
			Connect(ServerName, ServerPort, Secure, DetectionMode);
			Login(Username, Password);
		}

		public void Disconnect()
		{
			// Nothing has been opened before Connect, so this returns quietly; errors from the
			// native disconnect are swallowed so that RefreshConnection can still reconnect over a
			// dead session.
			if (_nativeClient == null) return;
			if (MessageCenter != null) MessageCenter.SendMessage("Disconnecting from " + ServiceAddress);

			try
			{
				_nativeClient.Disconnect();
			}
			catch  { }
		}

		public void Connect(String servername, UInt16 serviceport, Boolean https, ProductDetectionMode mode)
		{
			if (MessageCenter != null) MessageCenter.SendMessage("Connecting to " + servername);
			// The connection settings are recorded only after the helper returns, so if
			// VMWareHelper.Connect throws, the previous values stay in place.
			_nativeClient = VMWareHelper.Connect(servername, serviceport, https);
			
			DetectionMode = mode;
			ServerName = servername;
			ServerPort = serviceport;
			Secure = https;
			ServiceAddress = _nativeClient.ServiceUrl;
		}

		public void Login(String username, String password)
		{
			if (MessageCenter != null) MessageCenter.SendMessage("Accessing service as " + username);

			VMWareHelper.Login(_nativeClient, username, password);
			Username = username;
			Password = password;
			// Path.GetTempFileName creates an empty temporary file; the session is saved to that
			// name with ".sx" appended, so each login writes to a new path.
			SessionFile = Path.GetTempFileName() + ".sx";
			// Refresh compares the current time against this value.
			LastLogin = DateTime.Now;
			_nativeClient.SaveSession(SessionFile);
		}

		/// <summary>
		/// Example: with LastLogin at 10:00, a call at 10:04 (4 minutes) does nothing, while a call
		/// at 10:06 (6 &gt; 5) reconnects the existing native client instance and logs in again,
		/// which resets LastLogin; unlike RefreshConnection it never calls Disconnect.
		/// </summary>
		public void Refresh()
		{
			//Only refresh if our client's session data is older than 5 minutes
			if (DateTime.Now.Subtract(LastLogin).TotalMinutes > 5)
			{
				if (MessageCenter != null) MessageCenter.SendMessage("Refreshing VMware service connection endpoint.");
				VMWareHelper.Connect(_nativeClient, ServerName, ServerPort, Secure);
				Login(Username, Password);
			}
		}

		public Int32 ServiceTimeout 
		{ 
			get { return _nativeClient.ServiceTimeout;  }
			set { _nativeClient.ServiceTimeout = value; }
		}

		public object GetHiddenNativeInstance()
		{
			return _nativeClient;
		}

		public string ProductName
		{
			get { return _nativeClient.ServiceContent.About.FullName; }
		}

		public List<string> GetRegisteredLicenses()
		{
			var output = new List<string>();
			// Each missing piece of the chain returns an empty list instead of throwing.
			if (_nativeClient == null) return output;
			if (_nativeClient.ServiceContent == null) return output;
			if (_nativeClient.ServiceContent.LicenseManager == null) return output;

			var licenses = (LicenseManager)_nativeClient.GetView(_nativeClient.ServiceContent.LicenseManager, null);
			foreach (var ln in licenses.Licenses)
			{
				// Each entry reads as the license name followed by its edition key in parentheses.
				output.Add(ln.Name + " (" + ln.EditionKey + ")");
			}

			return output;
		}		

		public Boolean IsLimitedLicense
		{
			get
			{
				// The two Force modes answer without contacting the server; any other mode falls
				// through to inspecting the licenses.
				switch (DetectionMode)
				{
					case ProductDetectionMode.ForceLimited:
						return true;
					case ProductDetectionMode.ForceUnlimited:
						return false;
				}

				var licenses = (LicenseManager)_nativeClient.GetView(_nativeClient.ServiceContent.LicenseManager, null);
				// A missing license manager is treated as a limited license.
				if (licenses == null)
				{
					MessageCenter.SendError("No license manager found for this host. Leaving check");
					return true;
				}

				// The first property whose value is a KeyValue with the key "vstorage" ends the
				// search and marks the license as unlimited.
				foreach (var ln in licenses.Licenses)
				{
					if (ln.Properties != null)
					{
						foreach (var a in ln.Properties)
						{
							if (a.Value != null)
							{
								if (a.Value is KeyValue)
								{
									if (((KeyValue)a.Value).Key == "vstorage")
									{
										if (MessageCenter != null)
											MessageCenter.SendMessage("VStorage API found on license [" + ln.Name + "]. Enabling full API mode");
										
										return false;
									}
								}
							}
						}
					}
				}

				if (MessageCenter != null)
					MessageCenter.SendMessage("No VStorage API found. Backup of this datacenter will be forced to vcbmounter mode unless otherwise forced.");

				// Reached only when no license carries that property.
				return true;
			}
		}

		public object GetDefaultServiceEntity<T>()
		{
			// With the "(?i)" prefix added later, "^" becomes a case-insensitive pattern that
			// matches the start of any name, so every entity of type T is returned.
			return GetDefaultServiceEntity<T>("^");
		}

		public object GetDefaultServiceEntity<T>(string filter)
		{
			// First() throws InvalidOperationException when no entity matches.
			return GetServiceEntity<T>(filter).First();
		}

		public IEnumerable< object > GetServiceEntity<T>()
		{
			return GetServiceEntity<T>("^");
		}

		public IEnumerable< object > GetServiceEntity<T>(string filter)
		{
			List<object> results = new List<object>();

			NameValueCollection props = new NameValueCollection();
			// The filter acts as a regular expression on the Name property; the "(?i)" prefix
			// makes it case-insensitive.
			props.Add("Name", "(?i)" + filter);

			foreach (ViewBase entity in _nativeClient.FindEntityViews(typeof(T), null, props, null))
			{
				results.Add(entity);
			}
			return results;
		}

		public object GetServiceEntityView(object id)
		{
			// The id must be a ManagedObjectReference; any other type fails the cast.
			return _nativeClient.GetView((ManagedObjectReference)id, null);
		}

		public List<string> GetIntrinsicRawData(object sourceitem, string type, string intrinsicsubtype)
		{
			return null;
		}

		public object GetUntypedServiceEntity(string name, string filter)
		{
			return null;
		}

		public List<object> GetServiceEntityRef<T>(string filter)
		{
			List<object> results = new List<object>();

			NameValueCollection props = new NameValueCollection();
			// Works the same way as GetServiceEntity, but the pattern is matched against the MoRef
			// property instead of Name.
			props.Add("MoRef", "(?i)" + filter);

			foreach (ViewBase entity in _nativeClient.FindEntityViews(typeof(T), null, props, null))
			{
				results.Add(entity);
			}
			return results;
		}

		public Folder GetFolderReference(string VCenterFolder)
		{
			Folder output = null;

			List<Folder> entities = GetServiceEntity<Folder>().Select((x) => (Folder)x).ToList();

			return output;
		}

		public IVirtualMachine GetVirtualMachine(String filter, VirtualMachineSearchMode searchmode)
		{
			// The lock is held for the whole enumeration and released before the wrapper is built.
			// An exception in the loop still releases the lock.
			WaitForUnlockThenLockForMe();

			VirtualMachine output = null;
			try
			{

			// Scans every virtual machine on the service. Matching is exact and case-insensitive,
			// not a regular expression: UniqueId compares MoRef.Value, and any other mode compares
			// Name. The first match stops the scan.
			foreach (VirtualMachine entity in _nativeClient.FindEntityViews(typeof(VirtualMachine), null, null, null))
			{
				switch (searchmode)
				{
					case VirtualMachineSearchMode.UniqueId:
						if (entity.MoRef.Value.ToLower() == filter.ToLower())
						{
							output = entity;
						}
						break;
					default:
						if (entity.Name.ToLower() == filter.ToLower())
						{
							output = entity;
						}
						break;
				}

				//Break out of this loop.
				if (output != null)
					break;
			}

			}
			finally
			{
				UnLock();
			}

			if (output == null) return null;

			// The wrapper keeps a reference to this client so that later calls can reach the
			// service.
			return new VMWareVirtualMachine(output, this);
		}

		public CreateResult CreateVirtualMachine(List<Variable> diskspec, String configfolder, String machinename, String hostfolder, String hostdatastore, String hostresourcepool)
		{
			// The new machine object starts empty; Create does the work against this client.
			VMWareVirtualMachine vm = new VMWareVirtualMachine();
			return vm.Create(this, diskspec, configfolder, machinename, hostfolder, hostdatastore, hostresourcepool);
		}

		public void RegisterVirtualMachine(String machinename, String hostdatastore)
		{
			VMWareVirtualMachine vm = new VMWareVirtualMachine();
			// Realize does the registration through this client.
			vm.Realize(this, machinename, hostdatastore);
		}

		public void EnsureClusterConnection(InfrastructureNode infrastructureNode, VMachine vMachine, IVirtualMachine virtualmachine)
		{
		}
		#endregion

		#region Job Commands
		public CaldeTiaProxyServiceClient Proxy
		{
			get { return null; }
		}

		public Job SendJobCommand(string target, string method)
		{
			return SendJobCommand(target, method, null, false);
		}

		public Job SendJobCommand(string target, string method, VariableCollection arguments)
		{
			return SendJobCommand(target, method, arguments, false);
		}

		public Job SendJobCommand(string target, string method, VariableCollection arguments, bool async)
		{
			// The shorter overloads fill in null arguments and synchronous mode, then all of them
			// end up in SendJobCommand(Job).
			Job j = new Job() { Target = target, Method = method, Arguments = arguments, Async = async };

			return SendJobCommand(j);
		}

		public Job SendJobCommand(Job job)
		{
			return job;
		}
		#endregion
	}
}
