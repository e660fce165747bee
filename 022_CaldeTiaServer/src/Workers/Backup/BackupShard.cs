/*
 * Backs up one machine's disks as an image shard. Run looks up the machine and its node, prepares
 * the target folder and older backups, then connects through the node's provider, snapshots the
 * machine and copies each disk whose Uuid is in SourceFiles. On a differential run, a disk that
 * has a stored change id and an existing local image gets only its changed areas, through
 * ExecuteSmart. Any other disk is fully copied by the provider, and SetChangeId then records the
 * snapshot disk's new change id. The provider, client and machine handle are kept in fields so
 * that ExecuteSmart, SetChangeId, RemoveSnapshot and Stop can reuse them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CaldeTia.DataModel;
using CaldeTia.DataServices.Client;
using CaldeTia.Virtual;
using CaldeTia.Virtual.Common;
using Selriza.Logging.Messaging;
using Selriza.Portable.Extensions;

namespace CaldeTia.Server.Workers.Backup
{
    /// <summary>
    /// Image backup of a machine's disks through its hypervisor's virtual API provider. The machine
    /// is snapshotted, each selected disk is copied in full, or only its changed sectors on an
    /// incremental run that has the previous image and change id, and the snapshot is removed.
    /// The client's local folder is the target folder, where the change tracking data (cid) of
    /// the images lies.
    /// </summary>
    public class BackupShard : BaseBackupShard
    {
        /// <summary>
        /// The same fixed name is used to create the snapshot, to store it on the operation and to
        /// remove it again.
        /// </summary>
        public const string SnapshotName = "CALDETIA";

        /// <summary>
        /// Set by Run; ExecuteSmart creates it itself when it is still null.
        /// </summary>
        private IVirtualAPIProvider _provider;
        /// <summary>
        /// Needed by SetChangeId and by the sector reads in ExecuteSmart.
        /// </summary>
        private IVirtualClient _client;
        /// <summary>
        /// Stays null until the machine is found on the node, so RemoveSnapshot does nothing when
        /// the shard failed before that point.
        /// </summary>
        private IVirtualMachine _vm;
        /// <summary>
        /// Set by Stop and checked only at the start of each selected disk, so a disk copy already
        /// under way runs to its end before the loop throws.
        /// </summary>
        private bool _stopped;

        public override void Run()
        {
            MessageManager.Instance.Add(this);
            Operation.StartDate = DateTime.Now;

            Machine = CaldeTiaServiceClient.Instance.GetVirtualMachineByGUID(Operation.NodeId, Operation.VirtualMachineGUID);
            // If no machine is found, Finish gets the failed flag and no client, because nothing
            // has been connected yet.
            if (Machine == null)
            {
                SendError("No machine found by UID:" + Operation.VirtualMachineGUID);
                Finish(true, null);
                return;
            }
            Node = CaldeTiaServiceClient.Instance.GetInfrastructureNode(Operation.NodeId);

            // Because of short-circuit evaluation, DeleteOlderBackups runs only after
            // PrepareForSmartCopy succeeded, and either failure ends the shard before the machine
            // state changes.
            if (!this.PrepareForSmartCopy() || !this.DeleteOlderBackups())
            {
                End(BackupOperationResult.Failed);
                return;
            }

            this.UpdateMachine(BackupOperationResult.Waiting, 0, false);
            Machine.SetState(VMachineStatusType.Backup);

            // Every error inside the try only sets this flag, so snapshot removal and Finish below
            // run on success and failure alike.
            bool failed = false;
            try
            {
                SendMessage("Connecting to " + Node.Name + " (" + Node.Technology + ").");
                _provider = VirtualAPIProviderFactory.Instance.GetProvider(Node, APIInitiLevel.Normal);
                _client = _provider.GetVirtualClient(Node, null, this, CaldeTiaServiceClient.Instance.GetInstanceConfiguration().DetectionMode);
                _client.LocalFolder = Operation.TargetFolder;
                _vm = _client.GetVirtualMachine(Machine.Name, VirtualMachineSearchMode.ByName);
                // The throw is caught below like any other failure, and _vm stays null, so no
                // snapshot removal is attempted.
                if (_vm == null)
                    throw new Exception("Machine " + Machine.Name + " not found on " + Node.Name + ".");

                SendMessage("Creating snapshot " + SnapshotName + ".");
                _vm.CreateSnapshot(SnapshotName);
                // The machine and snapshot views are refreshed after the snapshot is created and
                // before _vm.Snapshot.ReferenceID is read for the copies below.
                _vm.UpdateViewData();
                var snapshot = _vm.GetSnapshotInstance(_client);
                snapshot.UpdateViewData();
                Operation.SnapshotName = SnapshotName;
                Operation.StartOp = DateTime.Now;

                // The index prefixes each local name so that disks with the same file name in
                // different folders get distinct images. For example, "[ds] vm/disk.vmdk" as the
                // first selected disk becomes "1_disk.vmdk", and a name with no separator is used
                // whole, since LastIndexOfAny returns -1 and +1 makes it 0.
                int index = 1;
                foreach (var device in _vm.GetDiskDevices().ToList())
                {
                    var info = device.DiskInfo;
                    // Skipped disks do not consume an index, so a disk's local name depends on how
                    // many selected disks came before it.
                    if (!Operation.SourceFiles.Contains(info.Uuid))
                        continue;
                    if (_stopped)
                        throw new Exception("Backup stopped.");

                    var localfile = Path.Combine(Operation.TargetFolder, index + "_" + info.FileName.Substring(info.FileName.LastIndexOfAny(new[] { '/', '\\' }) + 1));
                    index++;

                    // The change id is taken from the parent operation's record of this disk.
                    var changeid = Machine.GetDiskChangeId(info.Uuid, Operation.ParentID);
                    List<DiskChange> changes = null;
                    // Changes are queried only when all three conditions hold. If any fails, or
                    // GetDiskChanges returns null, the disk gets a full copy instead.
                    if (Operation.RunMode == DayRunMode.Differential && !string.IsNullOrEmpty(changeid) && File.Exists(localfile))
                    {
                        SendMessage("Querying changes of " + info.FileName + " since " + changeid + ".");
                        changes = device.GetDiskChanges(_vm, _client, changeid, info.FileName, Operation.TargetFolder, this, new VirtualLibraryOptions());
                    }

                    if (changes != null)
                    {
                        // The changed sectors are written straight into the existing local image
                        // (no diffgrams), and the disk's change id is updated afterwards.
                        ExecuteSmart(_vm, info.FileName, localfile, changes, false, true);
                    }
                    else
                    {
                        SendMessage("Full copy of " + info.FileName + " to " + localfile + ".");
                        int ret = _provider.Backup(this, _client, Node, info.FileName, localfile, _vm.ReferenceID, _vm.Snapshot.ReferenceID, Path.Combine(Operation.TargetFolder, "progress.log"), new VirtualLibraryOptions() { EnableAdvancedMode = Backup.EnableAdvancedMode, UseCBT = true });
                        // A nonzero return is a provider error code, turned into text for the
                        // failure message.
                        if (ret != 0)
                            throw new Exception("Backup of " + info.FileName + " failed: " + _provider.GetErrorCodeDescription(ret));
                        SetChangeId(info.Uuid);
                    }
                    // The size is added in KiB as a float, using the local file after either path;
                    // a 2 GiB image adds 2,097,152.
                    Operation.FilesTotalSize += new FileInfo(localfile).Length / 1024f;
                }
                // EndOp is only set when every selected disk was copied; a failure jumps past it.
                Operation.EndOp = DateTime.Now;
            }
            catch (Exception ex)
            {
                SendError(ex.ToStringComplete(true));
                failed = true;
            }

            // Runs after the catch, so a snapshot created before a failure is still removed.
            RemoveSnapshot();
            Finish(failed, _client);
        }

        /// <summary>
        /// Copies only the changed sectors of remotedisk, read from the machine's snapshot, either
        /// into the local image or, with diffgrams, as one file per change in the target folder's
        /// ___diffgrams___ (named file.index.start.count, as the sectors merger reads them). With
        /// updatechangeid the provider's change tracking data and the disk's new change id are
        /// recorded.
        /// </summary>
        public void ExecuteSmart(IVirtualMachine vm, string remotedisk, string localfile, List<DiskChange> changes, bool diffgrams, bool updatechangeid)
        {
            // The provider is created here when ExecuteSmart is called without Run having
            // connected.
            if (_provider == null)
                _provider = VirtualAPIProviderFactory.Instance.GetProvider(Node, APIInitiLevel.Normal);

            SendMessage(changes.Count.ToString("#,##0") + " changed areas found on " + remotedisk + ".");
            var source = _provider.ConnectRemoteSnapshot(vm.ReferenceID, vm.Snapshot.ReferenceID, Node, true, false);
            var sourcehandle = _provider.OpenReadOnly(source, remotedisk);
            // Both results are checked only after both calls. If only the handle failed, the
            // snapshot connection is released before throwing.
            if (source == IntPtr.Zero || sourcehandle == IntPtr.Zero)
            {
                if (source != IntPtr.Zero)
                    _provider.Disconnect(source);
                throw new Exception("Invalid VDDK Pointer opening " + remotedisk + ".");
            }

            IntPtr target = IntPtr.Zero;
            IntPtr targethandle = IntPtr.Zero;
            var diffgramsfolder = Path.Combine(Operation.TargetFolder, "___diffgrams___");
            // With diffgrams no local image is opened; each change goes to its own file, and
            // CreateDirectory does nothing if the folder exists.
            if (diffgrams)
            {
                Directory.CreateDirectory(diffgramsfolder);
            }
            else
            {
                target = _provider.ConnectLocal();
                targethandle = _provider.OpenUnbuffered(target, localfile, false);
                if (target == IntPtr.Zero || targethandle == IntPtr.Zero)
                    throw new Exception("Invalid VDDK Pointer opening " + localfile + ".");
            }

            try
            {
                for (int i = 0; i < changes.Count; i++)
                {
                    // Each change is read from the snapshot at its own Start and Len, in list
                    // order.
                    var buffer = _provider.Read(sourcehandle, _client, changes[i].Start, changes[i].Len);
                    if (diffgrams)
                        File.WriteAllBytes(Path.Combine(diffgramsfolder, Path.GetFileName(localfile) + "." + i + "." + changes[i].Start + "." + changes[i].Len), buffer);
                    else
                        _provider.Write(targethandle, null, changes[i].Start, changes[i].Len, buffer);
                    // Integer progress after each change: with 3 changes it reports 33, 66 and
                    // 100.
                    ReceiveProgress((i + 1) * 100 / changes.Count);
                }
            }
            finally
            {
                // Runs even when a read or write throws. The target handles exist only when no
                // diffgrams were written.
                _provider.Close(sourcehandle);
                _provider.Disconnect(source);
                if (!diffgrams)
                {
                    _provider.Close(targethandle);
                    _provider.Disconnect(target);
                }
            }

            if (updatechangeid)
            {
                _provider.UpdateCBTData(remotedisk, localfile, _client, this);
                // The disk is found by remote file name to get its Uuid, while SetChangeId then
                // reads the change id from the snapshot's copy of that disk.
                var disk = vm.GetDiskDevices().Where(x => x.DiskInfo.FileName == remotedisk).FirstOrDefault();
                if (disk != null)
                    SetChangeId(disk.DiskInfo.Uuid);
            }
        }

        /// <summary>
        /// Relies on _vm and _client set by Run. If the snapshot disk has no change id, nothing is
        /// recorded and any earlier entry stays.
        /// </summary>
        private void SetChangeId(string uuid)
        {
            var disk = _vm.GetSnapshotInstance(_client).GetDiskDevices().Where(x => x.DiskInfo.Uuid == uuid).FirstOrDefault();
            if (disk == null || string.IsNullOrEmpty(disk.DiskInfo.ChangeId))
                return;
            // Entries have the form "uuid|changeid", so one disk keeps a single entry: "u1|old" is
            // removed before "u1|new" is added.
            Operation.ChangeIDs.RemoveAll(x => x.IndexOf(uuid + "|") == 0);
            Operation.ChangeIDs.Add(uuid + "|" + disk.DiskInfo.ChangeId);
            Machine.SetDiskChangeIdOnOperation(uuid, disk.DiskInfo.ChangeId, Backup.BackupRunGUID);
        }

        private void RemoveSnapshot()
        {
            if (_vm == null)
                return;
            try
            {
                SendMessage("Removing snapshot " + SnapshotName + ".");
                // Failure to remove the snapshot only adds a warning note and does not fail the
                // backup.
                _vm.RemoveSnapshot(SnapshotName, false);
            }
            catch (Exception ex)
            {
                AddWarningNote("Snapshot " + SnapshotName + " could not be removed: " + ex.Message);
            }
        }

        public override void Stop()
        {
            _stopped = true;
            // The snapshot is removed at once, while the disk loop in Run sees the flag only when
            // it reaches the next disk.
            RemoveSnapshot();
        }
    }
}
