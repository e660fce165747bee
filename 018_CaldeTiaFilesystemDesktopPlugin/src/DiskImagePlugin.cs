/*
 * Presents a machine's volumes to the job system as shadow-copy snapshots. Jobs create and delete
 * VSS snapshots and compute chunked CRC data over a snapshot device, and Read serves raw byte
 * ranges from that device. Execute and Read share one cached RawDeviceStream together with the
 * path it was opened for. A request for a different path disposes the old stream and opens a new
 * one, and DELETE_SNAPSHOT closes the stream before it removes snapshots.
 */
using Selriza.Plugins;
using Selriza.Portable.Extensions;
using Selriza.Windows.IO;
using Selriza.Windows.IO.VSS;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using CaldeTia.DataModel;
using CaldeTia.DataModel.Agents;
using CaldeTia.Jobs;
namespace CaldeTia.Filesystem.Desktop.Plugin
{
    public class DiskImagePlugin : BasePluginInstance
    {
        [DllImport("LibElabs.dll", EntryPoint = "?crc64@@YA_KPEBE_K@Z", CallingConvention = CallingConvention.Cdecl)]
        public static extern ulong crc64(byte[] data, ulong len);

        public DiskImagePlugin()
        {
            this.Settings.FullName = "Shadow Copy Disk Image";
            this.Settings.Mode = PluginActivationModeEnum.ByUser;
            this.Settings.Visibility = PluginVisibility.Hidden;
            this.Settings.Storage = PluginStorage.Remote;
            this.Settings.ExecutionOrder = 0;
            this.Settings.SupportsSmartCopy = true;
        }

        public override Selriza.Plugins.IPluginUserInterface UserInterface
        {
            get
            {
                // The plugin is hidden and has no user interface.
                return null;
            }
        }


        public override IPlugin Initialize()
        {
            return this;
        }

        /// <summary>
        /// These two fields move together: the stream is always the one opened on the recorded
        /// path, so a call naming the same path reuses it.
        /// </summary>
        private RawDeviceStream _rawStream;
        private string _rawStreamPath;
        public override IPlugin Execute(Job job)
        {
            job.Status = JobStatus.Executing;
            switch (job.Method) {
                case "GET_DISK_CRCS":
                    {
                        string snapshotpath = job.Arguments[0].Value;
                        // The disk size arrives as text and is parsed with long.Parse, so a
                        // non-numeric value throws before any stream is opened.
                        long disksize = long.Parse(job.Arguments[1].Value);

                        if (_rawStream == null || _rawStreamPath != snapshotpath) {
                            if (_rawStream != null) _rawStream.Dispose();
                            // The assignment inside the argument records the new path at the
                            // moment the stream is created.
                            _rawStream = new RawDeviceStream(_rawStreamPath = snapshotpath);
                        }

                        job.Blob = Selriza.Windows.IO.Files.GetFileCRCBlocksData(_rawStream,
                            disksize, JobDataConstants.CRC_8MB_CHUNK_SIZE,
                            JobDataConstants.CRC_JOB_MULTI, new Selriza.Windows.IO.Files.CRCProgressDelegate((size, pos) =>
                            {
                                ExecutionEnvironment.Log(this, "Calculating " + snapshotpath + " CBT Data. " + pos.GetSize() + " of " + size.GetSize());
                            }));
                        // The CRC block data is LZ4-wrapped, and that compressed form is what the
                        // job returns in its Blob.
                        job.Blob = LZ4.LZ4Codec.Wrap(job.Blob);
                        job.Arguments = null;
                    }
                    break;
                case "DELETE_SNAPSHOT":
                    // The cached stream is closed first so no handle stays open on a snapshot
                    // device that is about to be deleted.
                    if (_rawStream != null) {
                        ExecutionEnvironment.Log(this, "Closing previous stream.");
                        _rawStream.Dispose();
                        _rawStream = null;
                    }
                    //delete vss snapshots
                    if (string.IsNullOrEmpty(job.Arguments["id"])) {
                        // A null or empty id deletes every snapshot rather than a single one.
                        AlphaVolumeShadowCopy.DeleteAllSnapshots();
                    }
                    else {
                        AlphaVolumeShadowCopy.DeleteSnapshot(new VSSSnapshot() { Id = job.Arguments["id"] });
                    }
                    ExecutionEnvironment.Log(this, "Machine snapshots deleted.");
                    break;
                case "CREATE_SNAPSHOT":
                    // A bare drive letter is completed to a root, so "D" becomes "D:\".
                    if (!job.Arguments["disk"].EndsWith(":\\")) {
                        job.Arguments["disk"] += ":\\";
                    }
                    VSSSnapshot s = AlphaVolumeShadowCopy.CreateSnapshot(job.Arguments["disk"]);
                    job.Results.Add(new Variable() { Key = "Id", Value = s.Id });
                    job.Results.Add(new Variable() { Key = "Path", Value = s.SnapshotRoot });
                    // The reported size is the total size of the live drive root, read after the
                    // snapshot is taken.
                    job.Results.Add(new Variable() { Key = "Size", Value = Drives.GetTotalSize(job.Arguments["disk"]).ToString() });
                    ExecutionEnvironment.Log(this, "Snapshot " + s.Id + " created.");
                    break;
            }
            return this;
        }

        public override byte[] Read(string content, long offset, long len)
        {
            // This uses the same reuse-or-reopen rule as GET_DISK_CRCS, so repeated reads of one
            // device keep a single handle.
            if (_rawStream == null || _rawStreamPath != content) {
                if (_rawStream != null) _rawStream.Dispose();
                _rawStream = new RawDeviceStream(_rawStreamPath = content);
            }
            byte[] buffer = new byte[len];
            // The stream seeks on every call, so reads may arrive in any order.
            _rawStream.Position = offset;
            // Short at the end of the device: the image backup stops on the first short read.
            Array.Resize(ref buffer, _rawStream.Read(buffer, 0, buffer.Length));
            return buffer;
        }
    }
}
