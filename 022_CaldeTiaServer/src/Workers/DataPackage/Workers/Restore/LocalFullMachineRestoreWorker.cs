/*
 * Restores a machine's disks from SourceFolder. Each file that a virtual API provider recognizes
 * is read through that provider and copied in chunks, either into a new local disk of the same
 * capacity or into the target machine on the destination node when that node is remote. Files
 * without a provider are copied as they are, but only for a local restore and only when
 * CanBeSkipped is false. RealCount counts the restored disks, and the machine's last restore is
 * stamped at the end.
 */
using System;
using System.IO;
using CaldeTia.DataModel;
using CaldeTia.Virtual;
using CaldeTia.Virtual.Common;

namespace CaldeTia.Server.Workers.DataPackage.Workers.Restore
{
    /// <summary>
    /// Restores a whole machine from a local backup folder: each virtual disk is copied through its
    /// provider into a new disk in the target folder (or onto the destination host's machine), the
    /// other files of the folder are copied beside them.
    /// </summary>
    public class LocalFullMachineRestoreWorker : BaseRestorePackageWorker
    {
        public override bool Restore()
        {
            var node = RestoreOperation.DestinationNode;
            // The restore is local when there is no destination node or that node is the local
            // host.
            bool local = node == null || node.IsLocalHost;
            if (local)
                Directory.CreateDirectory(RestoreOperation.TargetFolder);

            foreach (var file in Directory.GetFiles(SourceFolder))
            {
                var target = Path.Combine(RestoreOperation.TargetFolder, Path.GetFileName(file));
                IVirtualAPIProvider provider = VirtualAPIProviderFactory.Instance.GetProviderByDisk(file);
                if (provider == null)
                {
                    // A remote restore ignores files that are not disks.
                    if (local && !CaldeTia.IO.Helpers.CanBeSkipped(file))
                        File.Copy(file, target, true);
                    continue;
                }

                SendMessage("Restoring disk " + Path.GetFileName(file) + " to " + (local ? target : node.Name));
                IntPtr source = provider.ConnectLocal();
                IntPtr sourcehandle = provider.OpenReadOnly(source, file);
                ulong capacity = provider.GetDiskCapacity(sourcehandle);

                IntPtr destination;
                if (local)
                {
                    // The local disk is created with the source's capacity before it is opened for
                    // writing.
                    provider.CreateLocalStorage(target, capacity);
                    destination = provider.ConnectLocal();
                }
                else
                {
                    destination = provider.ConnectRemote(RestoreOperation.TargetMachine, node, false, false);
                }
                // On a remote node the disk is opened by its file name alone.
                IntPtr targethandle = provider.OpenUnbuffered(destination, local ? target : Path.GetFileName(file), true);
                // All four handles are checked only after all were opened, and the exception
                // leaves Restore.
                if (source == IntPtr.Zero || sourcehandle == IntPtr.Zero || destination == IntPtr.Zero || targethandle == IntPtr.Zero)
                    throw new Exception("Invalid VDDK Pointer restoring " + file + ".");

                try
                {
                    ulong step = provider.FileAccessParameters.MaxDiskReadPerCall;
                    // The last chunk is trimmed by Math.Min. For example, a capacity of 10 with a
                    // step of 4 copies 4 at 0, 4 at 4 and 2 at 8.
                    for (ulong position = 0; position < capacity; position += step)
                    {
                        ulong size = Math.Min(step, capacity - position);
                        int ret = provider.CopyBuffer(null, sourcehandle, targethandle, position, size);
                        if (ret != 0)
                            throw new Exception("Copy of " + file + " failed at sector " + position + ": " + provider.GetErrorCodeDescription(ret));
                        // Progress is computed from the position of the chunk just copied, so the
                        // example above reports 0, 40 and 80.
                        ReceiveProgress((int)(position * 100 / capacity));
                    }
                }
                finally
                {
                    // Runs even when a copy fails, so every handle and connection is released.
                    provider.Close(sourcehandle);
                    provider.Disconnect(source);
                    provider.Close(targethandle);
                    provider.Disconnect(destination);
                }
                // Only disks are counted; files copied as they are do not add to RealCount.
                RestoreOperation.RealCount++;
            }

            if (Machine != null)
                Machine.SetLastRestore(DateTime.Now, true);
            return true;
        }
    }
}
