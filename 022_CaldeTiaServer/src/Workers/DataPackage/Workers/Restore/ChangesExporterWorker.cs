/*
 * Exports a virtual machine's changed disk blocks into the operation's work folder. It locks the
 * folder, loads the saved operation and finds the machine whose name matches the folder. It then
 * takes a temporary snapshot and, for each disk with changes since the stored change ID, runs a
 * backup shard over those changes. The snapshot is removed and the folder unlocked even when a
 * step throws. The machine is set to Ready only after all disks succeed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selriza.Logging.Messaging;
using CaldeTia.DataModel;

namespace CaldeTia.Server.Workers.DataPackage.Workers.Restore {
    /// <summary>
    /// This worker generates a target folder for differential changes applied to a target VM Machine.
    /// </summary>
    public class ChangesExporterWorker : GenericPackageTargetWorker {

        public override bool WorkPackage() {

            CaldeTia.IO.Helpers.WaitForUnlockThenLock(Operation.WorkFolder, "ChangesExporterWorker");
            try {

            SendMessage(MessageType.Ok, CaldeTia.Localization.LocalizationManager.Instance["DIFF_FRAMES_START"],0,true);

            // The work folder must already contain operation.xml. The loaded operation is pointed
            // at the work folder before it is passed to each shard.
            BackupOperation bp = CaldeTia.IO.Serialization.Load<BackupOperation>(System.IO.Path.Combine(Operation.WorkFolder, "operation.xml"));
            bp.TargetFolder = Operation.WorkFolder;
            // The machine is matched by the last segment of the work folder path, ignoring case,
            // so a folder named WebVM matches "webvm". If nothing matches, Machine is null and the
            // next line throws.
            Machine = CaldeTia.DataServices.Client.CaldeTiaServiceClient.Instance
                        .GetAllVirtualMachines().Where(x => x.Name.Equals(System.IO.Path.GetFileName(Operation.WorkFolder), StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            InfrastructureNode node = CaldeTia.DataServices.Client.CaldeTiaServiceClient.Instance
                                            .GetInfrastructureNode(Machine.ParentID);

            Virtual.Common.IVirtualAPIProvider provider = Virtual.VirtualAPIProviderFactory.Instance
                                                            .GetProvider(node, Virtual.APIInitiLevel.BaseClient);
            Virtual.Common.IVirtualClient client = provider.GetVirtualClient(this, ProductDetectionMode.Automatic);
            Virtual.Common.IVirtualMachine virtualmachine = client.GetVirtualMachine(Machine.Name, Virtual.Common.VirtualMachineSearchMode.ByName);

            ///Create a DE_CALDETIA snapshot.
            /// This will hold all data until cleanup.
            virtualmachine.CreateSnapshot("DE_CALDETIA");
            try {
            virtualmachine.GetSnapshotInstance(client);

            // Disks are numbered from 1 to keep local file names apart. For example, the second
            // disk "[ds] vm/disk.vmdk" maps to "2_disk.vmdk", and a name without "/" is used
            // whole.
            int index = 1;
            string diskfilename;
            string changeid;
            string diskfileorigin;
            List<Virtual.Common.DiskChange> Changes;
            foreach (CaldeTia.Virtual.Common.IVirtualDisk device in virtualmachine.GetDiskDevices()) {
                Virtual.Common.VirtualDiskInfo info = device.DiskInfo;

                // Change IDs are stored as "uuid|changeid"; the uuid plus the bar picks this
                // disk's entry and the part after the first bar is the change ID passed on. A disk
                // with no entry passes null, for which the provider has no change list.
                changeid = bp.ChangeIDs.Where(x => x.IndexOf(info.Uuid + '|') != -1).FirstOrDefault();
                if (changeid != null)
                    changeid = changeid.Substring(changeid.IndexOf("|")+1);
                diskfilename = info.FileName;
                diskfileorigin = System.IO.Path.Combine(Operation.WorkFolder, index.ToString() + "_" + diskfilename.Substring(diskfilename.LastIndexOf("/") + 1));
                index++;
                Changes = device.GetDiskChanges(virtualmachine, client, changeid, diskfilename, Operation.WorkFolder, this, new Virtual.Common.VirtualLibraryOptions());
                // A disk with no change list only gets a message, and no shard runs for it.
                if (Changes == null || Changes.Count == 0) {
                    SendMessage(MessageType.Ok, CaldeTia.Localization.LocalizationManager.Instance["CLOUD_NO_CHANGES"]);
                }
                else {
                    CaldeTia.Server.Workers.Backup.BackupShard shard = new CaldeTia.Server.Workers.Backup.BackupShard() {
                        Operation = bp,
                        Machine = Machine,
                        Node = node
                    };
                    shard.ExecuteSmart(virtualmachine, diskfilename, diskfileorigin, Changes, true, false);
                }
            }
            } finally {

            // The client is refreshed and the machine looked up again before the snapshot is
            // removed. This also runs when the disk loop has thrown.
            client = provider.RefreshClient(client, this);
            virtualmachine = client.GetVirtualMachine(Machine.Name, Virtual.Common.VirtualMachineSearchMode.ByName);
            virtualmachine.RemoveSnapshot("DE_CALDETIA", false);
            }

            // Reached only if every disk and the snapshot removal succeeded; on an exception the
            // state is left unchanged.
            CaldeTia.DataServices.Client.CaldeTiaServiceClient.Instance.SetVirtualMachineState(Machine.Name, VMachineStatusType.Ready, true);
            } finally {
            // The work folder lock taken at the start is released on every path, including
            // when an exception occurs.
            CaldeTia.IO.Helpers.UnLockFolder(Operation.WorkFolder);
            }
            // Failures are not reported through the return value; they propagate as exceptions.
            return true;
        }

        private void AssertPointer(IntPtr pointer) {
            if (pointer == IntPtr.Zero) {
                throw new Exception("Invalid VDDK Pointer.");
            }
        }

        /// <summary>
        /// While this worker runs, the machine status it reports is Backup.
        /// </summary>
        protected override VMachineStatusType GetOperationMachineStatus() {
            return VMachineStatusType.Backup;
        }

    }
}
