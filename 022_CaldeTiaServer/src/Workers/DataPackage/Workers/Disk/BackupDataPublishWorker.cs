/*
 * Copies a finished backup folder into a per-machine publish location, trims older published
 * folders, and can delete the source and record the publish in the machine's history. WorkPackage
 * reads the Publish settings from the operation package. If the work folder is missing, it swaps
 * in the newest uncleaned backup of the parent set. It then locks the work folder and sends each
 * file either through the inline deduplication service or through a progressive copy. Overall
 * progress comes from _baseSize and _fullSize, which persist across files. The CRC helpers write
 * one hash per block of a file into a "___CRC___" folder beside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CaldeTia.DataModel;
using CaldeTia.DataServices.Client;
using Selriza.Windows.Serialization;
using Selriza.Windows.IO;
using System.IO;
using CaldeTia.Indexing;
using CaldeTia.IO;
using CaldeTia.Virtual.Common;
using CaldeTia.Virtual;
using Selriza.Portable.Extensions;

namespace CaldeTia.Server.Workers.DataPackage.Workers.Disk
{
    public class BackupDataPublishWorker : GenericPackageTargetWorker
    {
        /// <summary>
        /// Grows by 100 for each file published in WorkPackage and is the starting point of the
        /// SmartCopy and QuickCopy progress formulas.
        /// </summary>
        int _baseProgress = 0;
        /// <summary>
        /// Bytes of source files already handled by ProgressiveCopyToTarget or
        /// OverlappedCopyToTarget, added to the current file's bytes to give overall progress.
        /// </summary>
        long _baseSize = 0;
        /// <summary>
        /// Sum of the lengths of every file under the work folder, set once before the copy loop
        /// and used as the divisor for percentages; when it is 0 the division throws and the
        /// surrounding catch leaves the percentage at 0.
        /// </summary>
        long _fullSize = 0;

        /// <summary>
        /// Returns true when the publish finishes and also when there is nothing to publish
        /// (missing set, machine or backup); returns false only after a copy or deduplication
        /// failure, with the folder lock released first.
        /// </summary>
        public override bool WorkPackage()
        {
            Publish pubdata = Xml.FromString<Publish>(this.Operation.Package);
            // A missing work folder is not an error: the worker falls back to the newest uncleaned
            // backup taken for the parent backup set.
            if (!Directory.Exists(this.Operation.WorkFolder))
            {
                SendMessage(Selriza.Logging.Messaging.MessageType.Information, this.Operation.WorkFolder + " not found. Trying latest backup for this machine.");


                // Each missing lookup ends the job through CompleteExecution and returns true, so
                // the operation counts as finished rather than failed.
                BackupSet lastset = CaldeTiaServiceClient.Instance.GetBackupSet(this.Operation.ParentBackupId);
                if (lastset == null)
                {
                    SendMessage(Selriza.Logging.Messaging.MessageType.Information, "Parent backupset not found. Leaving job.");
                    CompleteExecution();
                    return true;
                }


                VMachine vm = CaldeTiaServiceClient.Instance.GetVirtualMachine(this.Operation.ParentID);
                if (vm == null)
                {
                    SendMessage(Selriza.Logging.Messaging.MessageType.Information, "Attached machine not found. Leaving job.");
                    CompleteExecution();
                    return true;
                }

                // Only backups of this set that RollFolders has not marked Cleaned qualify, and
                // the one with the latest EndDate is chosen.
                BackupOperation operation = (from c in vm.Backups where c.ParentID == lastset.UniqueID && !c.Cleaned orderby c.EndDate descending select c).FirstOrDefault();
                if (operation == null)
                {
                    SendMessage(Selriza.Logging.Messaging.MessageType.Information, "No uncleaned backup to publish. Leaving job.");
                    CompleteExecution();
                    return true;
                }

                // Overwriting WorkFolder makes the later listing, lock, unlock and source deletion
                // all act on the substituted folder.
                this.Operation.WorkFolder = operation.TargetFolder;
                SendMessage(Selriza.Logging.Messaging.MessageType.Information, "Backup target switched to " + operation.TargetFolder + ".");
            }

            DateTime startdate = DateTime.Now; 
            // The file list and _fullSize are captured before the folder lock is taken, so files
            // added after this point are not published.
            string[] files = Directory.GetFiles(this.Operation.WorkFolder, "*.*", SearchOption.AllDirectories);
            _fullSize = (from c in files select new FileInfo(c).Length).Sum();

            // One subfolder per machine, with dots made safe, e.g. MachineName "srv01.lab" under
            // "P:\Pub" gives "P:\Pub\srv01_lab".
            string tf = System.IO.Path.Combine(pubdata.TargetFolder, Operation.MachineName.Replace(".", "_"));
            NetworkShare dedupsh = CaldeTiaServiceClient.Instance.GetDeduplicatedDrive();
            if (dedupsh == null)
            {
                // With no dedup drive, a placeholder share with Letter "0" is used, so IsDedup
                // only matches target paths that begin with "0".
                dedupsh = new NetworkShare() { Letter = "0" };
            }


            // The machine folder must exist before RollFolders lists its subfolders; pruning runs
            // before this run's subfolder is created, so only earlier publishes are weighed.
            Folders.EnsureFolder(tf);
            RollFolders(tf, pubdata);


            // The run's subfolder takes the last segment of the work folder, e.g. work folder
            // "D:\Backups\Run42" publishes into "P:\Pub\srv01_lab\Run42".
            tf = Path.Combine(tf, Path.GetFileName(this.Operation.WorkFolder));


            SendMessage(Selriza.Logging.Messaging.MessageType.Information, "Publish data acquired for folder " + tf + ". " + files.Length.ToString("#,##0") + " files. " + _fullSize.GetSize() + " total.");
            SendMessage(Selriza.Logging.Messaging.MessageType.Information, "Waiting for folder locking.");
            // From here on, every exit path calls UnLockFolder on the same folder.
            Helpers.WaitForUnlockThenLock(this.Operation.WorkFolder, "BackupDataPublishWorker");


            XCopy.ProgressiveCopy copy;

            foreach (string f in files)
            {
                // Lock marker files are neither copied nor deleted.
                if (Path.GetExtension(f) == ".lock")
                {
                    continue;
                }

                // The relative path is taken from the lowercased full path, so target names are
                // lowercase, e.g. "D:\Work\Sub\A.vhd" with work folder "D:\Work" becomes
                // "sub\a.vhd" once the leading separator is removed.
                string sup = f.ToLower().Replace(this.Operation.WorkFolder.ToLower(), string.Empty);
                if (sup.StartsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    sup = sup.Substring(1);
                }
                string targetfile = System.IO.Path.Combine(tf, sup);

                // Subfolders are created per file, which also rebuilds the machine folder after
                // RollFolders has dropped it in HistoryMode None.
                if (!Directory.Exists(Path.GetDirectoryName(targetfile)))
                {
                    Folders.EnsureFolder(Path.GetDirectoryName(targetfile));
                }

                // Deduplication is used only when the publish asks for it and the target path
                // starts with the dedup share's letter; every other file is copied normally.
                if (pubdata.InlineDeduplication && IsDedup(dedupsh, targetfile))
                {
                    if (!InlineDeduplicate(dedupsh, f, targetfile))
                    {
                        Helpers.UnLockFolder(this.Operation.WorkFolder);
                        return false;
                    }
                }
                else
                {
                    copy = ProgressiveCopyToTarget(f, targetfile);

                    if (copy.Failed)
                    {
                        SendError("File copy failed. " + copy.LastError);
                        Helpers.UnLockFolder(this.Operation.WorkFolder);
                        return false;
                    }
                }

                _baseProgress += 100;

                // Each source file is deleted right after its own copy, so a failure partway
                // through leaves earlier files only at the target.
                if (pubdata.DeleteSource)
                {
                    Files.Delete(f);
                }
            }

            Helpers.UnLockFolder(this.Operation.WorkFolder);

            // The work folder is removed only after the lock is released and every file has been
            // handled.
            if (pubdata.DeleteSource)
            {
                Folders.DropFolder(this.Operation.WorkFolder);
            }

            if (pubdata.AddToHistory)
            {
                // The new entry points TargetFolder at this run's subfolder, so a later
                // RollFolders that drops the folder can mark it Cleaned.
                Machine.Backups.Add(new BackupOperation()
                {
                    Cleaned = false,
                    Result = BackupOperationResult.Successful,
                    RunMode = DayRunMode.Manual,
                    TargetFolder = tf,
                    ParentID = -1,
                    StartDate = startdate,
                    EndDate = DateTime.Now
                });
            }

            // The machine is saved even without a history entry, which also stores the Cleaned
            // flags set by RollFolders.
            CaldeTiaServiceClient.Instance.SaveVirtualMachine(this.Machine);

            SendMessage(Selriza.Logging.Messaging.MessageType.Information, "Backup publish completed.");
            CompleteExecution();
            return true;
        }

        /// <summary>
        /// True only when no backup set with ForceLazyDedup is currently InProgress.
        /// </summary>
        private bool CanAlterDedupMode()
        {
            return CaldeTiaServiceClient.Instance.GetBackupSets().Where(c => c.ForceLazyDedup && c.Status == BackupOperationResult.InProgress).Count() == 0;
        }

        /// <summary>
        /// Case-insensitive prefix test on the share letter, e.g. Letter "E" matches
        /// "e:\pub\run42\a.vhd".
        /// </summary>
        private bool IsDedup(NetworkShare share, string targetfile)
        {
            if (!targetfile.StartsWith(share.Letter, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies one file and reports overall progress as (_baseSize + bytes done) * 100 /
        /// _fullSize, e.g. 300 MB finished earlier plus 50 MB of this file out of 1000 MB gives 35.
        /// The returned copy object lets the caller check Failed.
        /// </summary>
        private XCopy.ProgressiveCopy ProgressiveCopyToTarget(string file, string targetfile)
        {
            SendMessage(Selriza.Logging.Messaging.MessageType.Information, "Publishing with Overlapped-Copy " + file);
            XCopy.ProgressiveCopy copy = new XCopy.ProgressiveCopy(8388608);
            copy.AsyncFileCopyProgress += (tag, source, target, bytedone, bytetotal, timer) =>
            {
                long doneb = _baseSize + bytedone;
                int perc = 0;
                try
                {
                    perc = (int)((doneb * 100) / _fullSize);
                }
                catch(Exception e) { }
                SendMessage(Selriza.Logging.Messaging.MessageType.Information, "Publishing " + Path.GetFileName(source) + ". " + bytedone.GetSize() + " of " + bytetotal.GetSize() + ". " + bytedone.GetTransferSpeed(DateTime.Now - timer), perc, false);
            };

            copy.Copy(file, targetfile, true);

            try
            {
                // The source length is added after the copy so the next file starts from the right
                // base; if the file cannot be read here, nothing is added.
                _baseSize += new FileInfo(file).Length;
            }
            catch (Exception e)
            {
            }
            return copy;
        }

        /// <summary>
        /// Same accounting as ProgressiveCopyToTarget but uses AsyncFileCopy; bytedone is
        /// overwritten with the cumulative count, so the message and speed show bytes across all
        /// files.
        /// </summary>
        private XCopy.AsyncFileCopy OverlappedCopyToTarget(string file, string targetfile)
        {
            SendMessage(Selriza.Logging.Messaging.MessageType.Information, "Publishing with Overlapped-Copy " + file);
            XCopy.AsyncFileCopy copy = new XCopy.AsyncFileCopy();
            copy.AsyncFileCopyProgress += (tag, source, target, bytedone, bytetotal, timer) =>
            {
                bytedone = _baseSize + bytedone;
                int perc = 0;
                try
                {
                    perc = (int)((bytedone * 100) / _fullSize);
                }
                catch { }
                SendMessage(Selriza.Logging.Messaging.MessageType.Information, "Publishing " + Path.GetFileName(source) + ". " + bytedone.GetSize() + " of " + bytetotal.GetSize() + ". " + bytedone.GetTransferSpeed(DateTime.Now - timer), perc, false);
            };

            copy.Copy(file, targetfile, true, null, 8388608, 128);

            try
            {
                _baseSize += new FileInfo(file).Length;
            }
            catch (Exception e)
            {
            }
            return copy;
        }

        private bool InlineDeduplicate(NetworkShare share, string file, string targetfile)
        {
            // Returns false after sending an error when the service call threw on the pool thread;
            // otherwise returns true once the progress reply contains "-1".
            SendMessage(Selriza.Logging.Messaging.MessageType.Information, "Deduplicating " + file);
            Selriza.IO.UserSpace.HTTP.UserSpaceAPIClient client = new Selriza.IO.UserSpace.HTTP.UserSpaceAPIClient();
            client.URL = share.Signature;


            // Starting the timer a day in the past makes the first poll send a progress message at
            // once.
            DateTime _timeout = DateTime.Now.AddDays(-1);
            DateTime _process = DateTime.Now;
            long fullsize = new FileInfo(file).Length;
            // Deduplication runs on a pool thread while this thread polls its progress by target
            // path. The loop ends on a reply containing "-1" or when the call has failed.
            Exception failure = null;
            System.Threading.ThreadPool.QueueUserWorkItem((o) =>
            {
                try
                {
                    client.InlineDeduplicate(file, targetfile);
                }
                catch (Exception x)
                {
                    // Written on the pool thread and read by the polling loop below, which exits
                    // on the next poll after it is set.
                    failure = x;
                }
            });

            string result;
            long inprogress, prog;
            int perc;
            while (true)
            {
                // Each poll waits one minute first, so even a short deduplication takes at least a
                // minute here.
                System.Threading.Thread.Sleep(new TimeSpan(0, 1, 0));
                result = client.GetProcessProgress(targetfile);
                if (result.IndexOf("-1") != -1 || failure != null)
                {
                    break;
                }

                // Because of the one-minute sleep, every poll passes this 30-second check.
                if ((DateTime.Now - _timeout).TotalSeconds > 30)
                {
                    _timeout = DateTime.Now;

                    inprogress = 0;
                    prog = 0;
                    perc = 0;
                    try
                    {
                        // The reply is a quoted byte count, e.g. "\"1048576\"" parses to 1048576;
                        // a reply that will not parse leaves all three values at 0.
                        prog = long.Parse(result.Replace("\"", string.Empty));
                        inprogress = _baseSize + prog;
                        perc = (int)((inprogress * 100) / _fullSize);
                    }
                    catch { }
                    SendMessage(Selriza.Logging.Messaging.MessageType.Information, "Deduplicating " + Path.GetFileName(file) + ". " + prog.GetSize() + " of " + fullsize.GetSize() + ". " + prog.GetTransferSpeed(DateTime.Now - _process), perc, false);
                }
            }

            if (failure != null)
            {
                SendError("Inline deduplication failed. " + failure.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Starts a SmartCopy on the service in the background and polls once a minute until the
        /// progress reply contains "-1".
        /// </summary>
        private void SmartCopyToDedupStorage(NetworkShare share, int maxprogress, string file, string targetfile)
        {
            SendMessage(Selriza.Logging.Messaging.MessageType.Information, "Publishing with SmartCopy " + file);
            Selriza.IO.UserSpace.HTTP.UserSpaceAPIClient client = new Selriza.IO.UserSpace.HTTP.UserSpaceAPIClient();
            client.URL = share.Signature;


            DateTime _timeout = DateTime.Now.AddDays(-1);
            DateTime _process = DateTime.Now;
            long fullsize = new FileInfo(file).Length;
            System.Threading.ThreadPool.QueueUserWorkItem((o) =>
            {
                client.SmartCopy(file, targetfile);
            });

            string result;
            int prog;
            long inprogress;
            while (true)
            {
                System.Threading.Thread.Sleep(new TimeSpan(0, 1, 0));
                result = client.GetProcessProgress(targetfile);
                if (result.IndexOf("-1") != -1)
                {
                    break;
                }

                if ((DateTime.Now - _timeout).TotalSeconds > 30)
                {
                    _timeout = DateTime.Now;
                    prog = 0;
                    inprogress = 0;
                    try
                    {
                        inprogress = long.Parse(result.Replace("\"", string.Empty));
                        // Progress is _baseProgress plus this file's percentage, scaled by
                        // maxprogress, e.g. base 200, 500 of 1000 bytes gives 250, and maxprogress
                        // 400 gives 62; a file under 100 bytes makes fullsize / 100 zero, and the
                        // catch leaves prog at 0.
                        prog = _baseProgress + (int)(inprogress / (fullsize / 100));
                        prog = (prog * 100) / maxprogress;
                    }
                    catch { }
                    SendMessage(Selriza.Logging.Messaging.MessageType.Information, "Publishing SmartCopy to dedup storage " + Path.GetFileName(file) + ". " + inprogress.GetSize() + " of " + fullsize.GetSize() + ". " + inprogress.GetTransferSpeed(DateTime.Now - _process), prog, false);
                }
            }
        }

        /// <summary>
        /// Same polling and progress formula as SmartCopyToDedupStorage, but the service is asked
        /// for a QuickCopy.
        /// </summary>
        private void QuickCopyToDedupStorage(NetworkShare share, int maxprogress, string file, string targetfile)
        {
            SendMessage(Selriza.Logging.Messaging.MessageType.Information, "Publishing with QuickCopy " + file);
            Selriza.IO.UserSpace.HTTP.UserSpaceAPIClient client = new Selriza.IO.UserSpace.HTTP.UserSpaceAPIClient();
            client.URL = share.Signature;


            DateTime _timeout = DateTime.Now.AddDays(-1);
            DateTime _process = DateTime.Now;
            long fullsize = new FileInfo(file).Length;
            System.Threading.ThreadPool.QueueUserWorkItem((o) =>
            {
                client.QuickCopy(file, targetfile);
            });

            string result;
            int prog;
            long inprogress;
            while (true)
            {
                System.Threading.Thread.Sleep(new TimeSpan(0, 1, 0));
                result = client.GetProcessProgress(targetfile);
                if (result.IndexOf("-1") != -1)
                {
                    break;
                }

                if ((DateTime.Now - _timeout).TotalSeconds > 30)
                {
                    _timeout = DateTime.Now;
                    prog = 0;
                    inprogress = 0;
                    try
                    {
                        inprogress = long.Parse(result.Replace("\"", string.Empty));
                        prog = _baseProgress + (int)(inprogress / (fullsize / 100));
                        prog = (prog * 100) / maxprogress;
                    }
                    catch { }
                    SendMessage(Selriza.Logging.Messaging.MessageType.Information, "Publishing QuickCopy to dedup storage " + Path.GetFileName(file) + ". " + inprogress.GetSize() + " of " + fullsize.GetSize() + ". " + inprogress.GetTransferSpeed(DateTime.Now - _process), prog, false);
                }
            }
        }

        /// <summary>
        /// Decides only by whether the target path starts with the share letter.
        /// </summary>
        private bool CanDoQuickCopy(NetworkShare share, string file, string targetfile)
        {
            if (!targetfile.StartsWith(share.Letter, StringComparison.OrdinalIgnoreCase))
            {
                SendMessage("Target is not dedup storage. Simple copy engaged.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// All three checks must pass: the target is on the dedup drive, the source is at least the
        /// fixed size threshold, and a file with the target's name already exists somewhere on that
        /// drive.
        /// </summary>
        private bool CanGoToDedupStorage(NetworkShare dedupshare, string sourcefile, string targetfile)
        {
            if (!targetfile.StartsWith(dedupshare.Letter, StringComparison.OrdinalIgnoreCase))
            {
                SendMessage("Target is not dedup storage. Simple copy engaged.");
                return false;
            }

            if (new FileInfo(sourcefile).Length < 1745337664)
            {
                SendMessage("Target too small to use smartcopy mode. Simple copy engaged");
                return false;
            }

            // Searches the whole drive from its root, e.g. Letter "E" gives "E:\", for files with
            // the source's extension and compares names case-insensitively, stopping at the first
            // match.
            foreach (string file in Directory.EnumerateFiles(dedupshare.Letter + ":\\", "*" + Path.GetExtension(sourcefile), SearchOption.AllDirectories))
            {
                if (Path.GetFileName(file).ToLower() == Path.GetFileName(targetfile).ToLower())
                {
                    return true;
                }
            }

            SendMessage("Target not found in destination folder. Simple copy engaged");
            return false;
        }

        /// <summary>
        /// Prunes published folders under the machine folder according to HistoryMode, then marks
        /// every history entry whose TargetFolder matches a dropped path (ignoring case) as
        /// Cleaned.
        /// </summary>
        private void RollFolders(string targetfolder, Publish publishdata)
        {
            List<string> dropping = new List<string>();
            switch (publishdata.HistoryMode)
            {
                case HistoryModeEnum.None:
                    SendMessage(Selriza.Logging.Messaging.MessageType.Information, "No hitory kept. All folders deleted before copy.");
                    // Drops the whole machine folder, so no earlier publish survives.
                    Folders.DropFolder(targetfolder);
                    break;
                case HistoryModeEnum.DateTime:
                    foreach (string fsol in Directory.GetDirectories(targetfolder))
                    {
                        DateTime now = DateTime.Now;
                        TimeSpan ts = (now - new DirectoryInfo(fsol).CreationTime);
                        // Age comes from the folder's creation time, e.g. RemoveIfOlderThanDays 7
                        // removes a folder created 7.5 days ago and keeps one created 6 days ago.
                        if (ts.TotalDays > publishdata.RemoveIfOlderThanDays)
                        {
                            SendMessage(Selriza.Logging.Messaging.MessageType.Information, "Removing folder " + fsol + ". Aged for " + (DateTime.Now - new DirectoryInfo(fsol).CreationTime).TotalDays.ToString("0") + " days.");
                            Folders.DropFolder(fsol);
                            dropping.Add(fsol);
                        }
                    }
                    break;
                case HistoryModeEnum.Number:
                    int ct = publishdata.KeepOnly;
                    foreach (string fsol in (from c in Directory.GetDirectories(targetfolder) orderby new DirectoryInfo(c).CreationTime descending select c).ToList())
                    {
                        // Counting down before the test keeps KeepOnly - 1 of the newest folders,
                        // which leaves room for this run's: KeepOnly 3 keeps the two newest and
                        // drops the third and older; KeepOnly 1 or less drops them all.
                        ct--;
                        if (ct <= 0)
                        {
                            SendMessage(Selriza.Logging.Messaging.MessageType.Information, "Removing folder " + fsol + ". Aged for " + (DateTime.Now - new DirectoryInfo(fsol).CreationTime).TotalDays.ToString("0") + " days.");
                            Folders.DropFolder(fsol);
                            dropping.Add(fsol);
                        }
                    }
                    break;
            }

            foreach (string f in dropping)
            {
                foreach (BackupOperation o in Machine.Backups)
                {
                    if (o.TargetFolder.ToLower() == f.ToLower())
                    {
                        o.Cleaned = true;
                    }
                }
            }
        }


        public void CalculateFileCRC(string inputfile, bool cansendmessages)
        {
            if (Helpers.CanBeSkipped(inputfile))
            {
                return;
            }

            if (inputfile.IsAVirtualDisk())
            {
                CalculateVirtualDiskCRC(inputfile, cansendmessages);
                return;
            }

            CalculateGenericCRC(inputfile);
        }

        /// <summary>
        /// Reads the disk's full capacity in chunks of at most MaxDiskReadPerCall, splits each
        /// chunk into CRCSampleSizePerCall pieces and writes their hashes in order; an existing
        /// .diff file means the disk is skipped.
        /// </summary>
        private void CalculateVirtualDiskCRC(string inputfile, bool cansend)
        {
            string folder = Path.Combine(Path.GetDirectoryName(inputfile), "___CRC___");
            string crcfile = Path.Combine(folder, Path.GetFileName(inputfile) + ".diff");

            long totalentries = 0;
            DateTime startat = DateTime.Now;

            // Number of seconds to pause at throttling points; 0 or less disables the pause.
            int slpputilisation = CaldeTiaServiceClient.Instance.GetInstanceConfiguration().DiskIntensivePriority;

            if (File.Exists(crcfile))
            {
                Selriza.Logging.Messaging.Out.WriteLine(crcfile + " exists. skipping.");
                return;
            }

            IVirtualAPIProvider provider = VirtualAPIProviderFactory.Instance.GetProviderByDisk(inputfile);

            System.Security.Cryptography.HashAlgorithm _sha = System.Security.Cryptography.HashAlgorithm.Create();
            IntPtr connect = provider.ConnectLocal();
            // A zero handle from the connect or open call ends the method without writing a .diff
            // file.
            if (connect == IntPtr.Zero)
            {
                Selriza.Logging.Messaging.Out.WriteLine("Invalid pointer. Assuming non monolithic file.");
                return;
            }

            IntPtr ptr = provider.OpenReadOnly(connect, inputfile);
            if (ptr == IntPtr.Zero)
            {
                SendMessage(Selriza.Logging.Messaging.MessageType.Error, "Invalid pointer for file '" + inputfile + "'. Assuming non monolithic file.");
                return;
            }

            ulong full = provider.GetDiskCapacity(ptr);
            ulong remaining = full;

            Helpers.EnsureFolder(folder);
            using (Stream outp = new FileStream(crcfile, FileMode.Create))
            {
                ulong offset = 0;
                while (offset < full)
                {
                    byte[] buffer = null;
                    ulong rd = 0;
                    // The last chunk is trimmed to what remains, e.g. capacity 10 with a maximum
                    // of 4 per call reads 4, 4, then 2.
                    if (remaining < (ulong)provider.FileAccessParameters.MaxDiskReadPerCall)
                    {
                        rd = remaining;
                    }
                    else { rd = (ulong)provider.FileAccessParameters.MaxDiskReadPerCall; }
                    remaining -= rd;

                    buffer = provider.Read(ptr, null, offset, rd);

                    List<byte[]> splits = SplitBuffer(buffer, (int)provider.FileAccessParameters.CRCSampleSizePerCall);
                    byte[][] hashes = new byte[splits.Count][];

                    // Each piece's hash goes into its own slot, so the output order matches the
                    // disk order even though hashing runs in parallel.
                    System.Threading.Tasks.Parallel.For(0, splits.Count, index =>
                    { hashes[index] = System.Security.Cryptography.HashAlgorithm.Create().ComputeHash(splits[index]); });

                    for (int i = 0; i < splits.Count; i++)
                    {
                        outp.Write(hashes[i], 0, hashes[i].Length);
                        totalentries++;
                    }


                    // Messages only go out when the offset is an exact multiple of the constant,
                    // which depends on the read step.
                    if (cansend && (offset % 17203200) == 0)
                    {
                        SendMessage(Selriza.Logging.Messaging.MessageType.Information, "Updating " + Path.GetFileName(inputfile) + " CRC data. Currently at sector " + offset.ToString("#,##0") + " of " + full.ToString("#,##0"));
                    }

                    if ((offset % 4300800) == 0 && slpputilisation > 0)
                    {
                        System.Threading.Thread.Sleep(new TimeSpan(0, 0, slpputilisation));
                    }

                    // The offset moves by the full step even after a short last chunk, which puts
                    // it at or past full and ends the loop.
                    offset += provider.FileAccessParameters.MaxDiskReadPerCall;
                }
            }

            // The disk is closed and the connection dropped only after the whole disk has been
            // hashed.
            provider.Close(ptr);
            provider.Disconnect(connect);
        }

        /// <summary>
        /// Hashes the file in 1048576-byte blocks and writes each hash to the .diff file, replacing
        /// any existing one; console progress is rewritten in place on the first block and then on
        /// every 1000th.
        /// </summary>
        private void CalculateGenericCRC(string inputfile)
        {
            System.Security.Cryptography.HashAlgorithm _sha = System.Security.Cryptography.HashAlgorithm.Create();

            long total = new FileInfo(inputfile).Length;
            long read = 0;
            long MAXSAMPLESZ = 1048576;
            byte[] currenthash = null;

            long totalentries = 0;
            string folder = Path.Combine(Path.GetDirectoryName(inputfile), "___CRC___");
            Helpers.EnsureFolder(folder);
            string target = Path.Combine(folder, Path.GetFileName(inputfile) + ".diff");
            DateTime startat = DateTime.Now;
            using (Stream inp = new FileStream(inputfile, FileMode.Open))
            {

                using (Stream outp = new FileStream(target, FileMode.Create))
                {
                    while (read < total)
                    {
                        byte[] buffer = null;
                        if (total - read <= total)
                        {
                            buffer = new byte[MAXSAMPLESZ];
                        }
                        else
                        {
                            buffer = new byte[total - read];
                        }

                        inp.Read(buffer, 0, buffer.Length);

                        currenthash = _sha.ComputeHash(buffer);
                        outp.Write(currenthash, 0, currenthash.Length);

                        read += buffer.Length;

                        if (totalentries == 0 || (totalentries % 1000) == 0)
                        {
                            // On the first block totalentries is 0, so the reported rate is 0.
                            double crcsPerSecond = (double)totalentries / DateTime.Now.Subtract(startat).TotalSeconds;
                            Selriza.Logging.Messaging.Out.SetCursorPosition(0, Selriza.Logging.Messaging.Out.CursorTop);
                            Selriza.Logging.Messaging.Out.Write("Parsing " + Path.GetFileName(inputfile) + "..." + read.ToString("#,###") + "/" + total.ToString("#,###") + " -> " + crcsPerSecond.ToString("#,##0.00") + " CRC/s (" + DateTime.Now.Subtract(startat).ToString() + ")                ");
                        }

                        totalentries++;
                    }
                }
            }
        }


        /// <summary>
        /// While this worker runs, the machine is reported as Indexing.
        /// </summary>
        protected override VMachineStatusType GetOperationMachineStatus()
        {
            return VMachineStatusType.Indexing;
        }
    }
}
