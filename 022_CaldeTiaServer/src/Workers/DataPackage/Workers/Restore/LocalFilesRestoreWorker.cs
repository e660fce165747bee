/*
 * Restores selected files and folders from virtual disk images, either into a local folder or by
 * upload into a virtual machine. Restore first expands the requested list in place: each folder
 * entry is opened on its disk, matched to a partition or logical volume by the trailing number in
 * its disk label, and its files and subfolders are appended to the same list, so later iterations
 * expand them too. The expanded list is then walked once, and each file entry reopens its disk,
 * walks to its folder and copies the matching file out. RestoreOperation carries the settings and
 * the running RealCount shared by every step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DiscUtils;
using DiscUtils.Partitions;
using Selriza.Logging.Messaging;
using CaldeTia.DataModel;
using CaldeTia.DataServices.Client;
using CaldeTia.Indexing.Readers;
using CaldeTia.Virtual;
using CaldeTia.Virtual.Common;

namespace CaldeTia.Server.Workers.DataPackage.Workers.Restore
{
    public class LocalFilesRestoreWorker : BaseRestorePackageWorker
    {
        #region Implementation of IRestoreWorker

        /// <summary>
        /// Always returns true; failures on a single folder or file are sent as error messages and
        /// the run goes on.
        /// </summary>
        public override bool Restore()
        {
            RestoreOperation.Start = DateTime.Now;
            RestoreOperation.RealCount = 0;

            // This is how it goes:
            // 1 - Build an inventory of requested files to restore
            //     if the initial file list contains folders, their contents get queued as well
            // 2 - Restore files

            SendMessage("Building file structure inventory...");
            // ToList copies the selection, so appending discovered entries leaves
            // RestoreOperation.FileNames unchanged.
            var queued = RestoreOperation.FileNames.ToList();

            // count is the loop bound and grows with each expansion; since Queue returns exactly
            // how many entries it appended, count keeps matching queued.Count, so entries appended
            // during the loop are visited as well.
            int count = queued.Count;
            for (int x = 0; x < count; x++)
            {
                VFileSystemEntry entry = queued[x];

                // Files and already expanded entries are skipped; of the rest only Folder entries
                // are expanded, and any other type passes through untouched.
                if (!entry.Traversed && entry.EntryType != VFSEType.File)
                {
                    // Progress is sent only when the index is a multiple of three, to limit the
                    // number of messages.
                    if (x % 3 == 0)
                        SendMessage(MessageType.Info, "Building file structure inventory. Currently at '" + entry.Folder + "' (" + count.ToString("#,##0") + " queued)", x, true);

                    if (entry.EntryType == VFSEType.Folder)
                    {
                        try
                        {
                            // Note that DiveVirtualDiskFolders returns the total number of
                            // entries to be restored. We need to account for it, adding it
                            // to the initially unknown `count` variable, so we get an
                            // updated total.
                            count += DiveVirtualDiskFolders(entry, queued);
                        }
                        catch (Exception e1)
                        {
                            MessageManager.Instance.Send(MessageType.Error, this, e1.Message);
                        }
                        // Marking the entry even after a failure keeps the x-- below from
                        // expanding the same folder again and again.
                        entry.Traversed = true;
                        // The next pass lands on this same index, finds it traversed and moves on.
                        x--;
                    }
                }
            }

            // The total counts every queued entry, folders included, not just the files that will
            // be copied.
            SendMessage(MessageType.Info, "Restoring selected files (" + count.ToString("#,##0") + " entries total)...", 0, false);

            if (RestoreOperation.DirectToVirtual)
            {
                RestoreToVirtual(queued);
            }
            else
            {
                RestoreToCaldeTia(queued);
            }

            // Reached on both paths, including when the virtual path aborts because the machine
            // was not found.
            Machine.SetState(VMachineStatusType.ConsistencyCheck);
            SaveMachine();

            // Errors collected by DiscUtils during the run are relayed one message each.
            if (DiscUtils.GlobalFSErrors.Instance.Errors.Count > 0)
            {
                foreach (string e in DiscUtils.GlobalFSErrors.Instance.Errors)
                {
                    SendMessage(e);
                }
            }

            RestoreOperation.End = DateTime.Now;
            return true;
        }

        #endregion

        #region Private methods

        private void RestoreToCaldeTia(List<VFileSystemEntry> queued)
        {
            // Files go into a subfolder named after the operation inside the target folder.
            string targetPath = Path.Combine(RestoreOperation.TargetFolder, RestoreOperation.Name);
            SendMessage("Starting selected files restore into folder " + targetPath);

            if (!Directory.Exists(targetPath))
                Directory.CreateDirectory(targetPath);

            int count = queued.Count;
            // Folder entries are skipped here; each file is restored on its own, so one failure
            // does not stop the rest.
            for (int i = 0; i < count; i++)
            {
                VFileSystemEntry entry = queued[i];
                if (entry.EntryType == VFSEType.File)
                {
                    SendMessage(MessageType.Info, "Restoring " + entry.Name + " to " + targetPath, i, false);

                    try
                    {
                        RestoreFile(targetPath, entry, null);
                    }
                    catch (Exception e1)
                    {
                        MessageManager.Instance.Send(MessageType.Error, this, e1.Message);
                    }
                }
            }
        }

        private void RestoreToVirtual(List<VFileSystemEntry> queued)
        {
            // The machine handle comes from a chain of lookups: the parent infrastructure node,
            // its API provider, a client, then the machine by GUID.
            InfrastructureNode info = CaldeTiaServiceClient.Instance.GetInfrastructureNode(Machine.ParentID);

            SendMessage("Initializing Virtual API Provider");
            IVirtualAPIProvider provider = VirtualAPIProviderFactory.Instance.GetProvider(info, APIInitiLevel.Full);
            SendMessage("Retrieving service client instance");
            IVirtualClient client = provider.GetVirtualClient(info, null, this, CaldeTiaServiceClient.Instance.GetInstanceConfiguration().DetectionMode);
            SendMessage("Retrieving machine service instance");
            IVirtualMachine machine = client.GetVirtualMachine(Machine.GUID);
            if (machine == null)
            {
                SendMessage("Machine not found. Aborting.");
                return;
            }
            machine.UpdateViewData();

            int count = queued.Count;
            for (int i = 0; i < count; i++)
            {
                VFileSystemEntry entry = queued[i];
                if (entry.EntryType == VFSEType.File)
                {
                    SendMessage(MessageType.Info, "Restoring " + entry.Name + ".", i, false);

                    try
                    {
                        // The folder is empty because for uploads Extract builds the destination
                        // from the drive letter and the entry's own folder.
                        RestoreFile(string.Empty, entry, machine);
                    }
                    catch (Exception e1)
                    {
                        MessageManager.Instance.Send(MessageType.Error, this, e1.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Returns how many entries were appended to queued. Partitions and logical volumes are
        /// each numbered from 1 in enumeration order; with the label "Disk 0 Partition 2" the first
        /// partition is skipped and the second is listed.
        /// </summary>
        private int DiveVirtualDiskFolders(VFileSystemEntry entry, List<VFileSystemEntry> queued)
        {
            int pidx = 1;
            int lidx = 1;
            int toret = 0;

            IDiskReader vdisk = DiskReadersFactory.GetReader(entry.VDiskFile);
            IEnumerable<PartitionInfo> parts = vdisk.GetPartitions();
            foreach (PartitionInfo pi in parts)
            {
                // A partition is used only when the label ends with its number, so "Partition 2"
                // selects the second partition returned by GetPartitions.
                if (!entry.ParentDiskLabel.EndsWith("Partition " + pidx.ToString()))
                {
                    pidx++;
                    continue;
                }

                toret += Queue(entry, queued, GetDirectoryInfo(BaseDiskReader.Open(pi), entry.Folder));
                pidx++;
            }

            // Logical volumes keep their own counter, matched on "Volume N" in the same way.
            IEnumerable<LogicalVolumeInfo> lvvols = vdisk.GetLogicalVolumes();
            foreach (LogicalVolumeInfo pi in lvvols)
            {
                if (!entry.ParentDiskLabel.EndsWith("Volume " + lidx.ToString()))
                {
                    lidx++;
                    continue;
                }

                toret += Queue(entry, queued, GetDirectoryInfo(BaseDiskReader.Open(pi), entry.Folder));
                lidx++;
            }

            vdisk.Close();

            return toret;
        }

        /// <summary>
        /// Appends the files directly inside nfo, then its direct subfolders, as new entries that
        /// inherit the disk label and disk file; returns how many were added, or 0 when the folder
        /// was not resolved.
        /// </summary>
        private int Queue(VFileSystemEntry entry, List<VFileSystemEntry> queued, DiscDirectoryInfo nfo)
        {
            if (nfo == null) return 0;
            int queueCount = 0;

            // Go thru all files;
            bool found;
            foreach (DiscFileInfo file in nfo.GetFiles("*.*", SearchOption.TopDirectoryOnly))
            {
                found = false;

                foreach (VFileSystemEntry queuedEntry in queued)
                {
                    // Discovered files store their full path as GUID, so a file reached twice is
                    // queued once; the check scans the whole list for each file.
                    if (queuedEntry.GUID == file.FullName)
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    queued.Add(new VFileSystemEntry
                                   {
                                       ParentDiskLabel = entry.ParentDiskLabel,
                                       GUID = file.FullName,
                                       EntryType = VFSEType.File,
                                       Folder = file.DirectoryName,
                                       Name = file.Name,
                                       VDiskFile = entry.VDiskFile
                                   });
                    queueCount++;
                }
            }

            // Check if there are further folders deep down this branch
            foreach (DiscDirectoryInfo dir in nfo.GetDirectories("*.*", SearchOption.TopDirectoryOnly))
            {
                // Subfolders are added without a duplicate check and without a GUID; the Restore
                // loop expands them later.
                queued.Add(new VFileSystemEntry
                               {
                                   ParentDiskLabel = entry.ParentDiskLabel,
                                   EntryType = VFSEType.Folder,
                                   Folder = dir.FullName,
                                   Name = dir.Name,
                                   VDiskFile = entry.VDiskFile
                               });
                queueCount++;
            }

            return queueCount;
        }

        /// <summary>
        /// Walks down from nfo one path segment at a time, splitting on both slash kinds and
        /// comparing names with ==, which is case-sensitive. For "\Users\Docs" the segments are
        /// "Users" then "Docs"; an empty folder returns nfo itself.
        /// </summary>
        private DiscDirectoryInfo GetDirectoryInfo(DiscDirectoryInfo nfo, string folder)
        {
            if (nfo == null) return null;

            string[] subfolders = folder.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string subfolder in subfolders)
            {
                var dirs = nfo.GetDirectories();
                foreach (DiscDirectoryInfo dir in dirs)
                {
                    if (dir.Name == subfolder)
                    {
                        nfo = dir;
                        break;
                    }
                }
            }

            return nfo;
        }

        /// <summary>
        /// Picks partitions and volumes exactly as DiveVirtualDiskFolders does, so every file
        /// reopens its disk and walks its folder path again.
        /// </summary>
        private void RestoreFile(string folder, VFileSystemEntry entry, IVirtualMachine virtualtarget)
        {
            int pidx = 1;
            int lidx = 1;

            IDiskReader vdisk = DiskReadersFactory.GetReader(entry.VDiskFile);
            IEnumerable<PartitionInfo> parts = vdisk.GetPartitions();
            foreach (PartitionInfo pi in parts)
            {
                if (!entry.ParentDiskLabel.EndsWith("Partition " + pidx.ToString()))
                {
                    pidx++;
                    continue;
                }

                Extract(folder, entry, vdisk, GetDirectoryInfo(BaseDiskReader.Open(pi), entry.Folder), virtualtarget);
                pidx++;
            }

            IEnumerable<LogicalVolumeInfo> lvvols = vdisk.GetLogicalVolumes();
            foreach (LogicalVolumeInfo pi in lvvols)
            {
                if (!entry.ParentDiskLabel.EndsWith("Volume " + lidx.ToString()))
                {
                    lidx++;
                    continue;
                }

                Extract(folder, entry, vdisk, GetDirectoryInfo(BaseDiskReader.Open(pi), entry.Folder), virtualtarget);
                lidx++;
            }

            vdisk.Close();
        }

        /// <summary>
        /// Copies only the first file whose name equals the entry's name; RealCount grows once per
        /// file actually written or uploaded.
        /// </summary>
        private void Extract(string folder, VFileSystemEntry entry, IDiskReader reader, DiscDirectoryInfo nfo, IVirtualMachine virtualtarget)
        {
            if (nfo == null) return;

            foreach (DiscFileInfo file in nfo.GetFiles())
            {
                if (file.Name == entry.Name)
                {
                    if (virtualtarget == null)
                    {
                        string outpath = string.Empty;
                        string outname = entry.Name;
                        // With hierarchy the output is folder\disk label\entry folder, created as
                        // needed, and FileMode.Create below overwrites any file already there.
                        if (RestoreOperation.UseHierarchy)
                        {
                            outpath = Path.Combine(folder, entry.ParentDiskLabel);
                            outpath = Path.Combine(outpath, entry.Folder);
                            if (!Directory.Exists(outpath))
                            {
                                Directory.CreateDirectory(outpath);
                            }
                        }
                        else
                        {
                            // Without hierarchy all files land in one folder, so clashes are
                            // renamed: if report.txt exists it tries "report (2).txt", then
                            // "report (3).txt", until a free name is found.
                            int z = 2;
                            outpath = folder;

                            if (File.Exists(Path.Combine(outpath, outname)))
                            {
                                string ext = Path.GetExtension(outname);
                                string fln = Path.GetFileNameWithoutExtension(outname);
                                while (File.Exists(Path.Combine(outpath, outname)))
                                {
                                    outname = fln + " (" + z.ToString() + ")" + ext;
                                    z++;
                                }
                            }
                        }

                        var outstream = new FileStream(Path.Combine(outpath, outname), FileMode.Create, FileAccess.Write);
                        // The copy itself is left to the disk reader's CopyStream, which reads
                        // from the file opened inside the disk image.
                        reader.CopyStream(file.Open(FileMode.Open), outstream);

                        outstream.Close();
                    }
                    else
                    {
                        // For uploads the remote path is the drive letter, ":\", then the entry's
                        // folder and name joined as plain strings.
                        virtualtarget.Upload(virtualtarget.Client, file.Open(FileMode.Open), RestoreOperation.VirtualDriveLetter + ":\\" + entry.Folder + entry.Name, RestoreOperation.Authorization);
                    }
                    RestoreOperation.RealCount++;

                    break;
                }
            }
        }

        #endregion
    }
}
