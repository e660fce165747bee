/*
 * Presents a desktop agent's machine record as a virtual machine whose disks, snapshot and plugins
 * are handled through the agent. UpdateViewData must run before anything that uses the client's
 * DesktopAgent, because Description, plugin runs, snapshot removal and enumerating disks all read
 * it. Snapshot objects are thin wrappers made afresh on each request. Snapshots themselves are
 * taken per disk by AgentVirtualDisk and AgentVirtualLibrary.Backup, so CreateSnapshot does
 * nothing. Upload streams a local file to the agent in chunks through the disk image plugin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CaldeTia.DataModel;
using CaldeTia.DataServices.Client;
using CaldeTia.Jobs;
using CaldeTia.Virtual.Common;
using Selriza.Plugins;
using Selriza.Windows.Serialization;

namespace CaldeTia.Virtual.Agent
{
    public class AgentVirtualMachine : IVirtualMachine, INativeHidingInstance, IDisposable
    {
        private VMachine _virtualMachine;
        private AgentVirtualClient _Client;

        public AgentVirtualMachine(VMachine machine, AgentVirtualClient client)
        {
            _virtualMachine = machine;
            _Client = client;
        }

        public void Dispose()
        {
            
        }

        public void UpdateViewData()
        {
            if (_Client.DesktopAgent == null)
            {
                // Loads the agent only when none is set. The client keeps it, so later machines
                // wrapped by the same client reuse the first agent loaded.
                _Client.DesktopAgent = CaldeTiaServiceClient.Instance.GetDesktopAgent(_virtualMachine.UniqueID);
            }
        }

        public bool CreateSnapshot(string snapshotname)
        {
            return true;
        }

        public void RemoveSnapshot(string snapshotname, bool removeall)
        {
            // Sends DELETE_SNAPSHOT with no arguments. The snapshotname and removeall arguments
            // are not passed on.
            _Client.SendJobCommand(AgentVirtualLibrary.DISK_IMAGE_CLASS, "DELETE_SNAPSHOT");
        }

        public void Consolidate()
        {
            
        }

        public IVirtualMachineSnapshot GetSnapshotInstance(IVirtualClient client)
        {
            return new AgentVirtualSnapshot(this);
        }

        public IVirtualMachineSnapshot RefreshSnapshotViewData(IVirtualClient client)
        {
            return new AgentVirtualSnapshot(this);
        }

        public void ExportMachineConfig(string targetfolder, VMachine machinedata, InfrastructureNode host)
        {
            // Only the disk list is saved; the host argument is not used.
            Xml.Save(Path.Combine(targetfolder, "disks.xml"), machinedata.Disks);
        }

        public IEnumerable<IVirtualDisk> GetDiskDevices()
        {
            // Evaluated lazily: each enumeration builds new AgentVirtualDisk objects, and
            // DesktopAgent is read at that point.
            return _virtualMachine.Disks.Select(d => new AgentVirtualDisk(d, _Client));
        }

        public void EnableDiskChangesTracking()
        {
            
        }

        public void EnableQuiescing(bool enable)
        {
            
        }

        public bool IsPoweredOn
        {
            get { return true; }
        }

        public string SnapshotReferenceID
        {
            get { return ReferenceID; }
        }

        public string ReferenceID
        {
            get { return _virtualMachine.GUID; }
        }

        public string ReferenceState
        {
            get { return "NA"; }
        }

        public string SnapshotState
        {
            get { return "NA"; }
        }

        public string Version
        {
            // Reports the provider's version, which AgentVirtualLibrary fixes at 1.0.0.
            get { return _Client.APIProvider.GetNativeLibVersion(); }
        }

        public string MachineInternalUniqueId
        {
            get { return _virtualMachine.GUID; }
        }

        public string Name
        {
            get { return _virtualMachine.Name; }
        }

        public string Description
        {
            // Throws if UpdateViewData has not loaded an agent yet.
            get { return _Client.DesktopAgent.Signature; }
        }

        public IVirtualClient Client
        {
            get { return _Client; }
        }

        public IVirtualMachineSnapshot Snapshot
        {
            get { return new AgentVirtualSnapshot(this); }
        }

        public object GetHiddenNativeInstance()
        {
            return _virtualMachine;
        }

        public DateTime LastBoot
        {
            get { return DateTime.MinValue; }
        }

        public bool EndAction(List<IPlugin> plugins)
        {
            // Runs the plugins on the agent with no job. PrepareForAction makes the same call and
            // ignores node.
            return PluginFactory.ExecuteRemotePlugins(_Client.DesktopAgent, (Job)null, _Client.MessageCenter, plugins, true);
        }

        public bool PrepareForAction(InfrastructureNode node, List<IPlugin> plugins)
        {
            return PluginFactory.ExecuteRemotePlugins(_Client.DesktopAgent, (Job)null, _Client.MessageCenter, plugins, true);
        }

        /// <summary>
        /// Copies the stream to remotefile in 8 MB chunks written at offset written. The last chunk
        /// shrinks to the remaining bytes, for example 20 MB gives 8, 8 and 4. A short read sends
        /// only the bytes actually read.
        /// </summary>
        public void Upload(IVirtualClient client, Stream localstream, string remotefile, AuthorizationData auth)
        {
            // With AgentVirtualLibrary's MaxDiskReadPerCall of 1 MiB, this is 8 MiB, the same
            // chunk size that Backup reads.
            var chunksize = (long)client.APIProvider.FileAccessParameters.MaxDiskReadPerCall * 8;
            var written = 0L;
            var total = localstream.Length;
            var buffer = new byte[chunksize];

            while (written < total)
            {
                if (buffer.Length > total - written)
                    buffer = new byte[total - written];

                var read = localstream.Read(buffer, 0, buffer.Length);
                // A read of zero ends the copy, even if fewer than total bytes were sent.
                if (read <= 0)
                    break;
                var data = read == buffer.Length ? buffer : buffer.Take(read).ToArray();
                OnOffNetworkExecution.Write(((AgentVirtualClient)client).DesktopAgent, AgentVirtualLibrary.DISK_IMAGE_CLASS,
                                            remotefile, written, data);
                // Advances by the number of bytes read, so the next chunk lands right after them
                // in the remote file.
                written += read;
            }
        }
    }
}
