/*
 * Wraps one Hyper-V snapshot settings object together with the machine it belongs to. Disk
 * listings are delegated to the owning machine, and renaming writes the changed ElementName back
 * through the owner's client and the management service.
 */
using System.Management;
using System.Collections.Generic;
using CaldeTia.Virtual.Common;
using CaldeTia.DataModel;

namespace CaldeTia.Virtual.HyperV.V2 {
	public class HyperVVirtualMachineSnapshot : IVirtualMachineSnapshot, INativeHidingInstance {
		IVirtualMachine _Owner;
		ManagementObject _nativeInstance;

		public HyperVVirtualMachineSnapshot( ManagementObject native, IVirtualMachine owner ) {
			this._Owner = owner;
			this._nativeInstance = native;
		} //end: Constructor

		/// <summary>
		/// The name is set on the local object first, then the whole object is sent as WMI DTD 2.0
		/// text; the call's return value is not read and no job is waited for.
		/// </summary>
		public void Rename( string newname ) {
			this._nativeInstance["ElementName"] = newname;
			ManagementObject mgservice = (ManagementObject)_Owner.Client.GetUntypedServiceEntity( "Msvm_VirtualSystemManagementService", string.Empty );
			ManagementBaseObject inParams = mgservice.GetMethodParameters( "ModifySystemSettings");
			inParams["SystemSettings"] = this._nativeInstance.GetText( TextFormat.WmiDtd20 );
			var outParams = mgservice.InvokeMethod( "ModifySystemSettings", inParams, null );
		} //end: Rename

		public void UpdateViewData() {
		} //end: UpdateViewData

		public IEnumerable<IVirtualDisk> GetDiskDevices( IVirtualMachine owner ) {
			return owner.GetDiskDevices();
		} //end: GetDiskDevices

		public IEnumerable<IVirtualDisk> GetDiskDevices() {
			return this._Owner.GetDiskDevices();
		} //end: GetDiskDevices

		/// <summary>
		/// Returns the WMI object path, or an empty string if reading it throws.
		/// </summary>
		public string ReferenceID {
			get {
				try {
					return this._nativeInstance.Path.Path;
				} catch {
					return string.Empty;
				}
			}
		} //end: ReferenceID

		public object GetHiddenNativeInstance() {
			return _nativeInstance;
		} //end: GetHiddenNativeInstance


	} //end: Class
} //end: Namespace
