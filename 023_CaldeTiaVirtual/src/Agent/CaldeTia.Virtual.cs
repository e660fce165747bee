/*
 * Provides the desktop agent back end: it hands out AgentVirtualClient objects, opens integer
 * handles on disk image paths and moves bytes between the agent and this server. Handles map to
 * paths in _openedFiles. A path starting with two backslashes is read and written through the
 * agent's disk image plugin, and any other path is read and written on the local disk. Backup
 * copies a whole volume snapshot to a local image and can keep CRC data for later change tracking.
 * OpenReadOnly and ConnectRemoteSnapshot rely on LastSnapshot, which
 * AgentVirtualDisk.GetDiskChanges sets. Mounting, capacity and error lookups return empty or fixed
 * values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CaldeTia.Jobs;
using CaldeTia.DataModel;
using CaldeTia.DataModel.Agents;
using CaldeTia.DataServices.Client;
using CaldeTia.Virtual.Common;
using CaldeTia.IO;
using Selriza.Windows.IO;
using LZ4;
using Selriza.Logging.Messaging;
using Selriza.Windows.Serialization;
using Selriza.Plugins;
using Renci.SshNet;
using Selriza.Portable.Extensions;

namespace CaldeTia.Virtual.Agent
{
    public class AgentVirtualLibrary : BaseVirtualEntity, IVirtualAPIProvider
    {
        
        /// <summary>
        /// The plugin class named by every job, read and write that this library sends to the
        /// agent.
        /// </summary>
        public const string DISK_IMAGE_CLASS = "CaldeTia.Filesystem.Desktop.Plugin.DiskImagePlugin";

        /// <summary>
        /// Holds the LZ4-wrapped CRC table from the last GetDiskChanges. CBTHelper writes it out as
        /// a .cid file, or queues a SmartCopy CRC task when it is null.
        /// </summary>
        public byte[] CBTData { get; set; }

        /// <summary>
        /// Path of the snapshot made by the last GetDiskChanges.
        /// </summary>
        public string LastSnapshot { get; set; }

        /// <summary>
        /// Node from Initialize, used to list machines and as the default node for new clients.
        /// </summary>
        public InfrastructureNode LastHypervisor { get; private set; }

        public uint Major { get; set; }

        public uint Minor { get; set; }

        public NodeTechnology Technology
        {
            get { return NodeTechnology.DesktopAgent; }
        }

        public FileAccessParameters FileAccessParameters
        {
            get
            {
                // A new object is built on each read. MaxDiskReadPerCall of 1 MiB, multiplied by
                // 8, gives the chunk size used by Backup and AgentVirtualMachine.Upload.
                return new FileAccessParameters
                {
                    MaxDiskReadPerCall = 1024 * 1024,
                    SectorsSizePerRead = 1,
                    CRCSampleSizePerCall = 1024 * 1024,
                    HardDisk = ".raw",
                    SmartCopyReadSize = 8 * 1024 * 1024,
                    DiskSectorMultiplier = 1
                };
            }
        }

        public bool IsLocal
        {
            get { return false; }
        }

        public void Initialize(InfrastructureNode node, APIInitiLevel level)
        {
            LastHypervisor = node;
        }

        public void Dispose()
        {
            
        }

        public string GetNativeLibVersion()
        {
            return "1.0.0";
        }

        public string GetErrorCodeDescription(int errorcode)
        {
            // There is no lookup table: the code is returned as its decimal text, so 5 gives "5".
            return errorcode.ToString();
        }

        public void PrepareForAccess(IMessageCenter center, string vmref, InfrastructureNode node)
        {
            
        }

        public void EndAccess(IMessageCenter center, string vmref, InfrastructureNode node)
        {
            
        }

        public byte[] Read(IntPtr sourcehandle, IVirtualClient client, ulong hdposition, ulong flushlenght)
        {
            // Throws KeyNotFoundException for a handle that was never opened or is already closed.
            string file = _openedFiles[sourcehandle.ToInt32()];
            if (file.StartsWith("\\\\")) //Must go throught plugin mechanisms
            {
                return OnOffNetworkExecution.Read(((AgentVirtualClient)client).DesktopAgent, DISK_IMAGE_CLASS,
                                                  file, (long)hdposition, (long)flushlenght);
            }
                    
            //Is a local file
            return Files.GetBytes(file, (long)hdposition, (int)flushlenght);
        }

        /// <summary>
        /// One stream is shared by all local write handles. It opens on the first local write, and
        /// a write whose handle names a different file closes it and reopens it on that file.
        /// </summary>
        private FileStream _localWriteStream;
        private string _localWriteFile;
        /// <summary>
        /// Remote paths are written on the agent at hdposition, and local writes go through the
        /// shared stream at the same position. The flushlenght argument is not used; the whole
        /// buffer is always written.
        /// </summary>
        public void Write(IntPtr desthandle, IVirtualClient client, ulong hdposition, ulong flushlenght, byte[] buffer)
        {
            string file = _openedFiles[desthandle.ToInt32()];
            if (file.StartsWith("\\\\"))
            {
                OnOffNetworkExecution.Write(((AgentVirtualClient)client).DesktopAgent, DISK_IMAGE_CLASS,
                                            file, (long)hdposition, buffer);    
            } else
            {
                if (_localWriteStream != null && _localWriteFile != file)
                {
                    _localWriteStream.Dispose();
                    _localWriteStream = null;
                }

                if (_localWriteStream == null)
                {
                    // OpenOrCreate keeps the other bytes of an existing image, so writing one
                    // block leaves the rest in place. Other processes may still read the file.
                    _localWriteStream = new FileStream(file, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);    
                    _localWriteFile = file;
                }

                _localWriteStream.Position = (long)hdposition;
                _localWriteStream.Write(buffer, 0, buffer.Length);
            }
        }

        public IntPtr OpenUnbuffered(IntPtr handle, string diskfilename, bool fulloverwrite)
        {
            // Handles are random non-negative ints, drawn again until an unused one is found, and
            // they only key _openedFiles. Nothing is opened until Read or Write. The handle and
            // fulloverwrite arguments are not used.
            var rnd = new Random(Environment.TickCount);
            var inthandle = rnd.Next(0, Int32.MaxValue);
            while (_openedFiles.ContainsKey(inthandle))
                inthandle = rnd.Next(0, Int32.MaxValue);
            Set(inthandle, diskfilename);
            return new IntPtr(inthandle);
        }

        public IntPtr ConnectLocal()
        {
            return new IntPtr(1);
        }

        public IntPtr OpenReadOnly(IntPtr handle, string diskfilename)
        {
            var rnd = new Random(Environment.TickCount);
            var inthandle = rnd.Next(0, Int32.MaxValue);
            while (_openedFiles.ContainsKey(inthandle))
                inthandle = rnd.Next(0, Int32.MaxValue);
            // For example, C_web01.raw has no backslash and is read from LastSnapshot, while
            // D:\images\C_web01.raw is read from that path.
            if (diskfilename.IndexOf("\\") == -1) //If no folder information is passed (as on CBT operations), use a snapshot
            {
                Set(inthandle, LastSnapshot);    
            } else
            {
                Set(inthandle, diskfilename);
            }
            
            return new IntPtr(inthandle);
        }

        private void Set(int handle, string file)
        {
            // Replaces the path when the handle is already present, so a reused handle points at
            // the newest file.
            if (_openedFiles.ContainsKey(handle))
            {
                _openedFiles[handle] = file;
            } else
            {
                _openedFiles.Add(handle, file);
            }
        }

        public ulong GetDiskCapacity(IntPtr handle)
        {
            return 0;
        }

        public int SetDiskCapacity(string diskname, ulong capacity)
        {
            return 0;
        }

        public void Close(IntPtr handle)
        {
            // IsLocalHandle checks that the handle's path exists as a file. If it does, the shared
            // write stream is closed, whichever file it holds.
            if (IsLocalHandle(handle))
            {
                if (_localWriteStream != null)
                {
                    _localWriteStream.Close();
                    _localWriteStream.Dispose();       
                    _localWriteStream = null;
                }
            }

            // Removing an unknown handle does nothing.
            _openedFiles.Remove(handle.ToInt32());
        }

        public void Disconnect(IntPtr handle)
        {
            
        }

        public IntPtr ConnectRemoteSnapshot(string mref, string snapref, InfrastructureNode node, bool read_only, bool useadvancedmodes)
        {
            // Without a snapshot from GetDiskChanges there is nothing to read, so IntPtr.Zero is
            // returned. Otherwise a dummy handle is returned.
            if (string.IsNullOrEmpty(LastSnapshot))
                return IntPtr.Zero;

            return new IntPtr(1);
        }

        public List<VMachine> HarvestInventory(List<VMachine> machines, IMessageCenter center, VirtualLibraryOptions options)
        {
            return machines;
        }

        public int CopyBuffer(IVirtualClient client, IntPtr sourcehandle, IntPtr desthandle, ulong readpos, ulong read_size)
        {
            // Reads and writes at the same position. The count returned is the length of the
            // buffer that was read.
            var buffer = Read(sourcehandle, client, readpos, read_size);
            Write(desthandle, client, readpos, read_size, buffer);
            return buffer.Length;
        }

        private bool IsLocalHandle(IntPtr handle)
        {
            try
            {
                // Any failure, such as an unknown handle, counts as not local.
                return Files.Exists(_openedFiles[handle.ToInt32()]);    
            } catch {}

            return false;
        }

        public IVirtualClient GetVirtualClient(InfrastructureNode Node, IVirtualClient previous, IMessageCenter center, ProductDetectionMode mode)
        {
            // Each call makes a new client. Node and previous are not used, and DesktopAgent stays
            // empty until a machine's UpdateViewData sets it.
            return new AgentVirtualClient(this) { MessageCenter = center };
        }

        public IVirtualClient GetVirtualClient(IMessageCenter center, ProductDetectionMode mode)
        {
            return GetVirtualClient(LastHypervisor, null, center, mode);
        }

        /// <summary>
        /// An agent client holds no session, so the same client goes on, with the agent it knows.
        /// </summary>
        public IVirtualClient RefreshClient(IVirtualClient client, InfrastructureNode node, IMessageCenter center)
        {
            return client;
        }

        public IVirtualClient RefreshClient(IVirtualClient client, IMessageCenter center)
        {
            return client;
        }

        /// <summary>
        /// Agent volumes are images on this server; nothing of them is mounted on drive letters.
        /// </summary>
        public List<VirtualMountPoint> Mount(string virtualdiskfilename, int partitionindex)
        {
            return new List<VirtualMountPoint>();
        }

        public void Unmount(string mountpointletter, string symboliclink, string virtualdiskfilename)
        {
        }

        public void Unmount(VirtualMountPoint vpoint)
        {
        }

        public void Unmount(List<VirtualMountPoint> vpoints)
        {
        }

        public void UnmountByDisk(string virtualdiskfilename)
        {
        }

        public void UnmountAll()
        {
        }

        /// <summary>
        /// Creates a local image of disksize bytes.
        /// </summary>
        public void CreateLocalStorage(string diskfilename, ulong disksize)
        {
            // An existing file is replaced by one of exactly disksize bytes, for example
            // 10737418240 bytes for 10 GiB.
            using (var stream = new FileStream(diskfilename, FileMode.Create, FileAccess.Write))
                stream.SetLength((long)disksize);
        }

        /// <summary>
        /// A dummy connection, as ConnectLocal: remote files are reached by their UNC path.
        /// </summary>
        public IntPtr ConnectRemote(string mref, InfrastructureNode node, bool read_only, bool useadvancedmodes)
        {
            return new IntPtr(1);
        }

        /// <summary>
        /// Positions and lengths are in bytes.
        /// </summary>
        public ulong GetDiskBlockSize(IntPtr handle)
        {
            return 1;
        }

        /// <summary>
        /// Snapshots the volume named by the first character of disk, for example "C:\\" gives "C".
        /// If the agent has no endpoint, nothing is copied and only a message is sent. The snapshot
        /// is also deleted when the transfer throws; other exceptions skip DELETE_SNAPSHOT.
        /// </summary>
        public int Backup(IMessageCenter center, IVirtualClient client, InfrastructureNode node, string disk, string localfile,
            string vmref, string snapref, string logfile, VirtualLibraryOptions options)
        {
            var createresult = client.SendJobCommand(DISK_IMAGE_CLASS, "CREATE_SNAPSHOT",
                                        new VariableCollection().Add("disk", disk.Substring(0, 1)));

            var size = createresult.Results.GetResultLong("Size");

            if (size == 0)
            {
                throw new Exception("Snapshot size is set to 0. Please verify that source OS supports " +
                    "Win32_ShadowCopy class and that CaldeTia service is set to run with administrative priviledges.");
            }

            center.SendMessage("Retrieved disk snapshot info. Starting backup of disk " + disk + " (" + size.GetSize() + ")");

            var agentclient = ((AgentVirtualClient)client);

            if (string.IsNullOrEmpty(agentclient.DesktopAgent.EndpointURL))
            {
                //There is no hope but to use the old-fashioned pooling method
                center.SendMessage("Entering passive mode backup. Enqueuing job and waiting for remote polling.");
            }
            else
            {
                center.SendMessage("Entering active mode backup. Querying agent directly for disk data.");
                var transfered = 0L;
                var timestart = DateTime.Now;
                // Starting an hour back makes the first pass report progress at once. After that,
                // reports come at most once a minute.
                var timecheckpoint = DateTime.Now.AddHours(-1);
                // The remote snapshot path from CREATE_SNAPSHOT. It is read through the proxy
                // service client, not through an agent job.
                var remotepath = createresult.Results["path"];
                // 8 MiB per read, given the 1 MiB MaxDiskReadPerCall above.
                var read_size = (long)FileAccessParameters.MaxDiskReadPerCall * 8;
                var lastpercentage = 0;

                CRCHolder cbtdata = null;

                // CRCHolder is set up on the local image path and the snapshot size, fed each full
                // buffer and saved after the copy.
                if (options.UseCBT)
                {
                    cbtdata = new CRCHolder();
                    cbtdata.Initialize(localfile);
                    cbtdata.SetSize(size);
                }

                try
                {
                using (var localstream = new FileStream(localfile, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    while (transfered < size)
                    {
                        // Reads read_size bytes from the snapshot at offset transfered, through
                        // the proxy service.
                        var buffer = CaldeTiaProxyServiceClient.Instance.ReadRaw(DISK_IMAGE_CLASS, remotepath, transfered, read_size);
                        localstream.Write(buffer, 0, buffer.Length);
                        // A buffer shorter than read_size marks the end of the snapshot. It is
                        // written, and the loop stops there.
                        if (buffer.Length < read_size)
                            break; //We are done!

                        if (cbtdata != null)
                            cbtdata.Calculate(buffer);

                        var now = DateTime.Now;
                        if (now.Subtract(timecheckpoint).TotalSeconds > 60)
                        {
                            center.SendMessage("Writing disk " + Path.GetFileName(localfile) + ". " + transfered.GetSize() +
                                               " of " + size.GetSize() + " total. " + transfered.GetTransferSpeed(DateTime.Now.Subtract(timestart)), false);

                            // For example, size 1,000,000,000 gives 10,000,000 bytes per percent,
                            // so 250,000,000 bytes transferred reports 25. Progress is sent only
                            // when this number changes.
                            var percentage = (int)(transfered / (size / 100));

                            if (lastpercentage != percentage)
                            {
                                center.ReceiveProgress(percentage);
                                lastpercentage = percentage;
                            }

                            timecheckpoint = DateTime.Now;
                            // Forces a garbage collection once a minute. Every pass gets a new
                            // buffer from ReadRaw.
                            GC.Collect();
                        }

                        transfered += buffer.Length;
                        buffer = null;
                    }
                }
                }
                catch
                {
                    // The snapshot is deleted by the Id that CREATE_SNAPSHOT returned, and then
                    // the same exception is rethrown.
                    client.SendJobCommand(DISK_IMAGE_CLASS, "DELETE_SNAPSHOT",
                        new VariableCollection().Add("id", createresult.Results["Id"]));
                    throw;
                }

                if (cbtdata != null)
                {
                    center.SendMessage("Finalizing. Updating CBT Data locally");
                    // Reached only after a copy that did not throw. In passive mode no CRC data is
                    // made.
                    cbtdata.Save();
                }
            }

            // Runs in both passive and active mode, so the snapshot is removed once the copy ends
            // or when nothing was copied.
            client.SendJobCommand(DISK_IMAGE_CLASS, "DELETE_SNAPSHOT",
                new VariableCollection().Add("id", createresult.Results["Id"]));

            // Returns 0 on every path that does not throw.
            return 0; //Should be 0 if successful. 
        }

        public void UpdateCBTData(string remotefile, string localfile, IVirtualClient client, IMessageCenter center)
        {
            try
            {
                // Failures are reported through center and not rethrown, so the caller sees no
                // exception from the CBT step.
                CBTHelper.UpdateCBTData(remotefile, localfile, this, client, center);
            } catch (Exception ex)
            {
                center.SendError("CBT Data Update failed. Error was:" + ex.ToStringComplete());
            }
        }

        #region Private Stuff

        /// <summary>
        /// Handle-to-path map, filled by OpenUnbuffered and OpenReadOnly and emptied by Close.
        /// </summary>
        private Dictionary<int, string> _openedFiles = new Dictionary<int, string>();
        #endregion
    }
}
