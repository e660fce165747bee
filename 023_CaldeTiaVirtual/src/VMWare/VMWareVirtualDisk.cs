/*
 * Wraps a VMware VirtualDisk belonging to an owning virtual machine. DiskInfo is built lazily from
 * the disk's backing type, and the bus number and controller type come from matching the disk to
 * its controller among the owner's hardware devices. GetDiskChanges walks the disk from offset
 * zero to its capacity with QueryChangedDiskAreas against the machine's snapshot and turns byte
 * extents into 512-byte sector ranges. GetBaseFileName takes its name from DiskInfo.
 */
using System;
using System.Collections.Generic;
using VMware.Vim;
using CaldeTia.Virtual.Common;
using CaldeTia.Virtual;
using System.Reflection;
using Selriza.Logging.Messaging;
using CaldeTia.DataModel;

namespace CaldeTia.Virtual.VMWare
{
	public class VMWareVirtualDisk : IVirtualDisk, INativeHidingInstance
	{
		#region PROPERTIES

		private VirtualDisk _nativeInstance;
		private IVirtualMachine _Owner;
		/// <summary>
		/// Starts empty, so the first read of DiskInfo fills it.
		/// </summary>
		private VirtualDiskInfo _nfo = new VirtualDiskInfo();

		public Boolean HasQueryableChanges
		{
			get { return true; }
		}

		public long CapacityInKB
		{
			get { return (long)_nativeInstance.CapacityInKB; }
		}

		public VirtualDiskInfo DiskInfo
		{
			get
			{
				// The cache is rebuilt whenever FileName is empty, so a result from the default
				// branch, which has no FileName, is recomputed on every read.
				if (String.IsNullOrEmpty(_nfo.FileName))
					_nfo = GetGenericDiskInfo();

				return _nfo;
			}
		}

		private VirtualDiskInfo GetGenericDiskInfo()
		{
			object backing = _nativeInstance.Backing;

			VirtualControllerInfo vcontroller = this.GetControllerInfo();

			// Keeps the text after the last dot of the type name; for example,
			// "VMware.Vim.VirtualDiskFlatVer2BackingInfo" becomes
			// "VirtualDiskFlatVer2BackingInfo".
			var classtype = backing.GetType().ToString().Substring(backing.GetType().ToString().LastIndexOf(".") + 1);
			switch (classtype)
			{
				// Only flat backings are marked as supported. Raw mappings and sparse disks get
				// the same fields but are flagged Unsupported. A null unit number becomes 0.
				case "VirtualDiskFlatVer2BackingInfo":
					VirtualDiskFlatVer2BackingInfo flat = (VirtualDiskFlatVer2BackingInfo)backing;
					return new VirtualDiskInfo()
					{
						ChangeId = flat.ChangeId,
						FileName = flat.FileName,
						Uuid = flat.Uuid,
						DiskMode = flat.DiskMode,
						Unsupported = false,
						OriginalType = classtype,
						UnitNumber = _nativeInstance.UnitNumber ?? 0,
						BusNumber = vcontroller.BusNumber,
						ControllerTypeString = vcontroller.Type
					};
				case "VirtualDiskRawDiskMappingVer1BackingInfo":
					VirtualDiskRawDiskMappingVer1BackingInfo raw = (VirtualDiskRawDiskMappingVer1BackingInfo)backing;
					return new VirtualDiskInfo()
					{
						ChangeId = raw.ChangeId,
						FileName = raw.FileName,
						Uuid = raw.Uuid,
						DiskMode = raw.DiskMode,
						Unsupported = true,
						OriginalType = classtype,
						UnitNumber = _nativeInstance.UnitNumber ?? 0,
						BusNumber = vcontroller.BusNumber,
						ControllerTypeString = vcontroller.Type
					};
				case "VirtualDiskSparseVer2BackingInfo":
					VirtualDiskSparseVer2BackingInfo sparse = (VirtualDiskSparseVer2BackingInfo)backing;
					return new VirtualDiskInfo()
					{
						ChangeId = sparse.ChangeId,
						FileName = sparse.FileName,
						Uuid = sparse.Uuid,
						DiskMode = sparse.DiskMode,
						Unsupported = true,
						OriginalType = classtype,
						UnitNumber = _nativeInstance.UnitNumber ?? 0,
						BusNumber = vcontroller.BusNumber,
						ControllerTypeString = vcontroller.Type
					};

				// Unknown backings report an error and return only the type and the Unsupported
				// flag, with no file name.
				default:
					MessageManager.Instance.Send(MessageType.Error, "WMWareInfrastructure", "Disk  [" + classtype + "] is not supported.");
					return new VirtualDiskInfo()
					{
						Unsupported = true,
						OriginalType = classtype
					};
			}
		}

		/// <summary>
		/// Returns default values when there is no owner or native machine, or when no device key
		/// equals the disk's ControllerKey.
		/// </summary>
		private VirtualControllerInfo GetControllerInfo()
		{
			VirtualControllerInfo output = new VirtualControllerInfo();
			if (_Owner == null) return output;
			if (_Owner.GetHiddenNativeInstance() == null) return output;

			foreach (var machinedevice in ((VirtualMachine)_Owner.GetHiddenNativeInstance()).Config.Hardware.Device)
			{
				if (machinedevice.Key == _nativeInstance.ControllerKey && _nativeInstance.ControllerKey != null)
				{
					// A device that exposes a ScsiCtlrUnitNumber property counts as SCSI; any
					// other matching controller is labelled IDE.
					if (machinedevice.GetType().GetProperty("ScsiCtlrUnitNumber") != null)
						output.Type = "scsi";
					else
						output.Type = "ide";

					try
					{
						// Read through reflection; if the property is missing or unparsable, the
						// bus number keeps its default.
						output.BusNumber = int.Parse(machinedevice.GetType().GetProperty("BusNumber").GetValue(machinedevice, null).ToString());
					}
					catch { }
					break;
				}
			}

			return output;
		}

		#endregion

		#region CONSTRUCTORS

		public VMWareVirtualDisk(VirtualDisk native, IVirtualMachine owner)
		{
			_nativeInstance = native;
			_Owner = owner;
		}

		#endregion

		#region METHODS

		public List<DiskChange> GetDiskChanges(IVirtualMachine vm, IVirtualClient client, string changeid, string disk, string lastfolder, IMessageCenter messagecenter, VirtualLibraryOptions voptions)
		{
			// A disk with no earlier change ID has no change list.
			if (changeid == null) return null;
			VirtualMachine VMwareVM = (VirtualMachine)vm.GetHiddenNativeInstance();
			VirtualMachineSnapshot snap = (VirtualMachineSnapshot)vm.GetSnapshotInstance(client).GetHiddenNativeInstance();

			List<DiskChange> changelist = new List<DiskChange>();
			long offset = 0;
			// Converts the capacity to bytes; for example, 10485760 KB gives 10737418240 bytes.
			long diskSize = _nativeInstance.CapacityInKB * 1024;

			while (offset < diskSize)
			{
				// Refreshes the owner's view data before each query.
				_Owner.UpdateViewData();
				DiskChangeInfo diskChangeInfo = VMwareVM.QueryChangedDiskAreas(snap.MoRef, _nativeInstance.Key, offset, changeid);

				// A null ChangedArea means no changes in this range, and the scan moves on to the next range.
				if (diskChangeInfo.ChangedArea == null)
				{
					// The next query starts just past the range the server reported, so each call
					// moves the scan forward.
					offset = diskChangeInfo.StartOffset + diskChangeInfo.Length;
				}
				else
				{
					foreach (DiskChangeExtent diskChangeExtent in diskChangeInfo.ChangedArea)
					{
						// Converts bytes to 512-byte sectors; for example, Start 1048576 and
						// Length 65536 become sector 2048 with a count of 128.
						changelist.Add(new DiskChange((ulong)diskChangeExtent.Start / 512, (ulong)diskChangeExtent.Length / 512));
					}
					offset = diskChangeInfo.StartOffset + diskChangeInfo.Length;

					// Progress is reported only while part of the disk remains to be scanned.
					if (offset < diskSize)
					{
						messagecenter.SendMessage("Querying disk changes. " + changelist.Count.ToString("#,##0") + " modified entries found so far.");
					}
				}
			}

			return changelist;
		}
		#endregion

		#region INativeHidingInstance Members

		public object GetHiddenNativeInstance()
		{
			return _nativeInstance;
		}
		#endregion


		public string GetBaseFileName()
		{
			// Keeps only the text after the last "/". When there is no "/", the whole name is
			// returned; a disk with no file name (an unsupported backing) gives null.
			return this.DiskInfo.FileName?.Substring(this.DiskInfo.FileName.LastIndexOf("/") + 1);
		}
	}
}
