/*
 * Represents one agent volume as a virtual disk and finds which of its blocks changed since the
 * last copy. The local image name comes from the first character of the disk GUID and the agent
 * machine name. GetDiskChanges snapshots the volume on the agent, fetches the snapshot's CRC table
 * and compares it with the .cid table kept beside the earlier copy. It then leaves the snapshot
 * path and the new CRC data on the provider for the reads and for CBTHelper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CaldeTia.DataModel;
using CaldeTia.Jobs;
using CaldeTia.Virtual.Common;
using CaldeTia.Virtual.Common.Helpers;
using Selriza.Logging.Messaging;
using Selriza.Windows.IO;
using LZ4;

namespace CaldeTia.Virtual.Agent
{
    public class AgentVirtualDisk : IVirtualDisk, INativeHidingInstance
    {
        private VDisk _disk;
        private AgentVirtualClient _client;
        private string _physicalFile = string.Empty;

        public AgentVirtualDisk(VDisk disk, AgentVirtualClient client)
        {
            _disk = disk;
            // A GUID starting with C on agent machine web01 gives C_web01.raw. DesktopAgent must
            // already be set on the client.
            _physicalFile = disk.GUID.Substring(0, 1) + "_" + client.DesktopAgent.Machine + ".raw";
            _client = client;
        }

        public long CapacityInKB
        {
            get { return (long)_disk.SizeInKB; }
        }

        public bool HasQueryableChanges
        {
            get { return true; }
        }

        public VirtualDiskInfo DiskInfo
        {
            get
            {
                var info = new VirtualDiskInfo
                {
                    FileSize = (long)_disk.SizeInKB * 1024,
                    FileName = _physicalFile,
                    Uuid = _disk.GUID
                };

                // ChangeId is set only when LocalFolder\cid holds a .cid file whose name contains
                // the image name without .raw, and it gets a new GUID each time. Otherwise it
                // keeps its default.
                if (!string.IsNullOrEmpty(_client.LocalFolder) && Directory.Exists(_client.LocalFolder))
                {
                    var cidfolder = Path.Combine(_client.LocalFolder, "cid");
                    if (Directory.Exists(cidfolder))
                    {
                        foreach (var cidfile in Directory.GetFiles(cidfolder, "*.cid"))
                        {
                            if (Path.GetFileNameWithoutExtension(cidfile).IndexOf(Path.GetFileNameWithoutExtension(_physicalFile)) != -1)
                            {
                                info.ChangeId = Guid.NewGuid().ToString();
                                break;
                            }
                        }
                    }
                }

                return info;
            }
        }

        public List<DiskChange> GetDiskChanges(IVirtualMachine vm, IVirtualClient client, string changeid, string disk, string lastfolder,
            IMessageCenter messagecenter, VirtualLibraryOptions voptions)
        {
            // Null means there is no change list: either there is no cid folder or there is no
            // matching .cid file beside the earlier copy.
            if (!Directory.Exists(Path.Combine(lastfolder, "cid")))
                return null;

            var localfile = DiskChangesOptimizer.GetLocalFile(disk, lastfolder);
            var cidfile = DiskChangesOptimizer.GetLocalFile(disk, Path.Combine(lastfolder, "cid"));

            if (string.IsNullOrEmpty(cidfile) || !File.Exists(cidfile))
                return null;

            var snapshot = client.SendJobCommand(AgentVirtualLibrary.DISK_IMAGE_CLASS, "CREATE_SNAPSHOT",
                                        new VariableCollection().Add("disk", disk.Substring(0, 1)));
            var snapshotpath = snapshot.Results["Path"];
            var size = long.Parse(snapshot.Results["Size"]);

            ((AgentVirtualLibrary)_client.APIProvider).LastSnapshot = snapshotpath;

            var crcjob = new Job
            {
                Method = "GET_DISK_CRCS",
                Target = AgentVirtualLibrary.DISK_IMAGE_CLASS
            };
            crcjob.Arguments.Add("Path", snapshotpath);
            crcjob.Arguments.Add("Size", size);
            crcjob = client.SendJobCommand(crcjob);

            messagecenter.SendMessage("Acquiring CRC data from remote snapshot");

            Files.ShrinkFile(localfile, size);

            var remotecrcs = LZ4Codec.Unwrap(crcjob.Blob, 0);
            var localcrcs = LZ4Codec.Unwrap(File.ReadAllBytes(cidfile), 0);

            // Compares the stored and remote CRC tables over size bytes. The stored table comes
            // from the .cid file written after the earlier copy.
            var changes = DiskChangesOptimizer.GetChanges(localcrcs, remotecrcs, (ulong)size);

            messagecenter.SendMessage("Disk changes enumerated. " + changes.Count.ToString("#,##0") + " disk changes found..");

            // Wrapped again so that CBTHelper.UpdateCBTData can write it out as the next .cid
            // file.
            client.APIProvider.CBTData = LZ4Codec.Wrap(remotecrcs, 0, int.MaxValue);

            return changes;
        }

        public string GetBaseFileName()
        {
            return _physicalFile;
        }

        public object GetHiddenNativeInstance()
        {
            return _disk;
        }
    }
}
