using System.Collections.Generic;
using System.IO;
using System.Management;
using CaldeTia.Virtual.Common;
using Selriza.Logging.Messaging;

namespace CaldeTia.Virtual.HyperV.V2 {
	/// <summary>
	/// A virtual hard disk of a machine, read from its Msvm_StorageAllocationSettingData. The image
	/// path stands as the disk's id, since the same disk appears under each setting data.
	/// </summary>
	public class HyperVVirtualDisk : IVirtualDisk, INativeHidingInstance {
		ManagementBaseObject _nativeInstance;
		IVirtualClient _client;
		VirtualDiskInfo _info;

		public HyperVVirtualDisk( IVirtualClient client, ManagementBaseObject rasd ) {
			_client = client;
			_nativeInstance = rasd;
			string[] resources = rasd["HostResource"] as string[];
			string file = resources != null && resources.Length > 0 ? resources[0] : string.Empty;
			_info = new VirtualDiskInfo() {
				FileName = file,
				Uuid = file,
				OriginalType = (string)rasd["ResourceSubType"],
				Unsupported = string.IsNullOrEmpty( file ),
				FileSize = File.Exists( file ) ? new FileInfo( file ).Length : 0
			};
		} //end: Constructor

		public long CapacityInKB {
			get { return _info.FileSize / 1024; }
		}

		/// <summary>
		/// Hyper-V keeps no change list for its disks; every backup reads the whole image.
		/// </summary>
		public bool HasQueryableChanges {
			get { return false; }
		}

		public VirtualDiskInfo DiskInfo {
			get { return _info; }
		}

		public List<DiskChange> GetDiskChanges( IVirtualMachine vm, IVirtualClient client, string changeid, string disk, string lastfolder, IMessageCenter messagecenter, VirtualLibraryOptions voptions ) {
			return null;
		} //end: GetDiskChanges

		public string GetBaseFileName() {
			return Path.GetFileName( _info.FileName );
		} //end: GetBaseFileName

		public object GetHiddenNativeInstance() {
			return _nativeInstance;
		} //end: GetHiddenNativeInstance
	} //end: Class
} //end: Namespace
