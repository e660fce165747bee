/*
 * Merges staged package data into the virtual disk files of a package folder and reports the
 * machine's state to the service client around the job. WorkPackage locks the folder and may first
 * rebuild packed part files into per-sector diffgram files. It then writes disk diffgrams through
 * a virtual disk API provider and CRC part files at byte offsets, schedules a CRC rebuild when one
 * is due, drops the staging folders and walks each disk's filesystem as an integrity check. The
 * steps share the _virtualDiskTouched and _Finished flags and must run in this order, because each
 * step reads folders that the previous one fills.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DiscUtils;
using Selriza.Logging.Messaging;
using Selriza.Portable.Extensions;
using Selriza.Windows.Errors;
using CaldeTia.DataModel;
using CaldeTia.DataServices.Client;
using CaldeTia.Indexing.Readers;
using CaldeTia.IO;
using CaldeTia.Localization;
using CaldeTia.Localization.Helpers;
using CaldeTia.Virtual;
using CaldeTia.Virtual.Common;
using IOHelpers = CaldeTia.IO.Helpers;

namespace CaldeTia.Server.Workers.DataPackage.Workers.Disk
{
    /// <summary>
    /// One job per package folder: WorkPackage is the entry point, and the private steps depend on
    /// the folder layout it checks beforehand.
    /// </summary>
    public class VirtualDiskSectorsMergerWorker : GenericPackageTargetWorker
    {
        #region Vars

        /// <summary>
        /// Holds 100 divided by the global part count, the share of a percent per part: 400 parts
        /// give 0.25.
        /// </summary>
        private float _partCount;
        /// <summary>
        /// Set only after WorkPackage ends without an escaping exception; GetOperationMachineStatus
        /// reads it.
        /// </summary>
        private bool _Finished;
        /// <summary>
        /// Reset to zero when the disk diffgram merge starts and quoted in that merge's failure
        /// message.
        /// </summary>
        private long _partIndexCount;        
        /// <summary>
        /// Set when any disk file may have been written; it decides CRC rebuild scheduling and the
        /// integrity check.
        /// </summary>
        private bool _virtualDiskTouched;
		/// <summary>
		/// Counts filesystem entries seen while one disk is verified; reset before each disk.
		/// </summary>
		private long _diskFilesCount = 0;

		#endregion

        #region Local functions

		/// <summary>
		/// Returns true when every step succeeded; a false result also sets DefinitiveFail and the
		/// machine state EstablishmentFailure.
		/// </summary>
		public override bool WorkPackage()
		{
            // Set only from exception text that contains "repair"; a non-empty value triggers the
            // alert mail at the end.
            string lastError = string.Empty;
            bool success = true;
			// Becomes true when any staging folder exists, and only then is the completion summary
			// logged.
			bool isolated = false;

			if (string.IsNullOrEmpty(Operation.Package) || string.IsNullOrEmpty(Operation.MachineName))
			{
				SendMessage("Requested package folder not found. Quitting job.");
				Operation.DefinitiveFail = true;
				return false;
			}

			CaldeTiaServiceClient.Instance.SetVirtualMachineState(Operation.MachineName, VMachineStatusType.Updating, Operation.IsDisasterRecovery);

			// In disaster recovery the job targets the inventory machine whose OriginName matches
			// the operation's machine name, not the one already attached to the worker.
			if (Operation.IsDisasterRecovery)
			{
				var machines = CaldeTiaServiceClient.Instance.GetAllVirtualMachines();
				VMachine machine = machines.Where(x => x.OriginName == Operation.MachineName).FirstOrDefault();

				if (machine == null)
				{
					SendMessage(MessageType.Information, "No machine named " + Operation.MachineName + " found in current inventory. Skipping job.");
					return true;
				}

				// A different previously attached machine is returned to the Discovered state and
				// saved before it is replaced.
				if (Machine != null && machine != null && Machine.UniqueID != machine.UniqueID)
				{
					Machine.SetState(VMachineStatusType.Discovered);
					SaveMachine();
				}

				if (machine != null)
				{
					Machine = machine;
					SendMessage(MessageType.Information, "Machine " + Operation.MachineName + " found as " + machine.Name + " in configured hosts.");
				}
				else
				{
					SendMessage(MessageType.Information, "No machine named " + Operation.MachineName + " found in any configured host. Assuming a new deploy.");
				}
			}

			SendMessage(MessageType.Information, "Initializing Sectors merge. Waiting for folder unlock");

            // The package folder stays locked for the rest of the job and is unlocked only at the
            // end, also when an exception escapes.
            IOHelpers.WaitForUnlockThenLock(Operation.Package, nameof(VirtualDiskSectorsMergerWorker));

            try
            {

            // Rebuilding must come first, because it creates the diffgram folders that the part
            // count and both merges read.
            if (Directory.Exists(Path.Combine(Operation.Package, "___packed____")))
            {
				isolated = true;
                SendMessage(MessageType.Information, "Rebuilding packed data files");
                try
                {
                    success = RebuildPackages();
                }
                catch (Exception x)
                {
                    var errorText = x.ToStringComplete();
                    SendMessage(MessageType.Error, "Package rebuilding failed. Error was :" + errorText);

                    // Only errors whose text contains "repair" are kept for the alert mail; other
                    // failures are only logged.
                    if(errorText.IndexOf("repair") != -1)
                    {
                        lastError = errorText;
                    }

                    success = false;
                }
            }

            SendMessage(MessageType.Information, "Starting scan of all pending sectors that can be merged.");
            // Counts disk and CRC diffgram files together: 3,000 disk grams and 500 CRC parts give
            // 3,500, stored as the task's workload.
            float parts = GetFullPartsCount();
            _partCount = 100f / parts;

            Operation.CalculatedWorkload = (long)parts;
            CaldeTiaServiceClient.Instance.UpdateTask(Operation);

            SendMessage(MessageType.Information, parts.ToString("#,##0") + " global parts found.");

            if (Directory.Exists(Path.Combine(Operation.Package, "___diffgrams___")))
			{
				isolated = true;
                SendMessage(MessageType.Information, "Starting diffgrams merge from " + Path.Combine(Operation.Package, "___diffgrams___") + ".");
                try
                {
					// The disk merge result is combined with the result of the package rebuild, so a
					// failed rebuild still counts as failure.
					success = MergeDiskDiffgrams() && success;
                }
                catch (Exception x)
                {
                    string ex = x.ToStringComplete();
                    SendMessage(MessageType.Error, LocalizationManager.Instance.GetStringFormat("DIFFGRAMS_MERGE_FAILED", new object[] { _partIndexCount.ToString("#,##0"), ex }));

					if (ex.IndexOf("repair") != -1)
					{
						lastError = ex;
					}

					success = false;
                }
			}

            // CRC parts are skipped once an earlier step has failed, so they stay staged for a
            // later run.
            if (success && Directory.Exists(Path.Combine(Operation.Package, "___diffgrams_CRC___")))
			{
				isolated = true;
                SendMessage(MessageType.Information, "Starting CRC diffgrams merge from " + Path.Combine(Operation.Package, "___diffgrams_CRC___") + ".");
                try
                {
                    success = MergeCRCDiffgrams();
                }
                catch (Exception x)
                {
                    string ex = x.ToStringComplete();
                    SendMessage(MessageType.Error, LocalizationManager.Instance.GetStringFormat("CRC_MERGE_FAILED", new object[] { ex }));

					if (ex.IndexOf("repair") != -1)
					{
						lastError = ex;
					}

					success = false;
                }
            }

            if(success && _virtualDiskTouched)
            {
                // Without task state or a disk file, lastBuild stays at now, so the age test gives
                // 0 days and only a missing .diff file schedules the rebuild.
                DateTime lastBuild = DateTime.Now;

                if (Machine != null && Machine.TasksState != null)
                {
                    lastBuild = Machine.TasksState.LastCRCRebuild;
                }
                else
                {
                    // Without recorded task state, the last access time of the first virtual disk
                    // file in the folder is used as the rebuild time.
                    var file = Directory.GetFiles(Operation.Package).Where(x => x.IsAVirtualDisk()).FirstOrDefault();

                    if(!string.IsNullOrEmpty(file))
                    {
                        lastBuild = new FileInfo(file).LastAccessTime;
                    }
                }

                var now = DateTime.Now;

                // A rebuild is due when the last one is older than CRCDataAgingDays or no .diff
                // file exists: with 7 aging days, a rebuild 10 days ago schedules a new one.
                if (now.Subtract(lastBuild).TotalDays > InstanceConfig.CRCDataAgingDays || Directory.GetFiles(Path.Combine(Operation.Package, "___CRC___"), "*.diff").Length == 0)
                {
                    SendMessage(MessageType.Information, "Virtual disks have been changed from received data. Scheduling CRC rebuild.");

                    CaldeTiaServiceClient.Instance.EnqueueTask(new TaskOperation()
                    {
                        MachineName = Operation.MachineName,

                        Package = Operation.Package,
                        Priority = OperationPriority.High,
                        OperationType = PackageOperationType.CRCRebuild
                    });

                    if (Machine != null && Machine.TasksState != null)
                    {
                        // The timestamp is written when the task is queued, not when it runs, so
                        // the next job measures its age from here.
                        Machine.TasksState.LastCRCRebuild = DateTime.Now;
                        SaveMachine();
                    }
                }
                else
                {
                    if (Machine != null && Machine.TasksState == null)
                    {
                        // The new task state is created on the machine object but not saved in
                        // this branch.
                        Machine.TasksState = new VMachineTasksState();
                    }

                    SendMessage(MessageType.Information, "CRC Rebuild skipped. Last build was " + CaldeTia.Localization.Helpers.UserDataPresenter.GetDateLapse(lastBuild, true));
                }                
            }
            else if (success)
            {
                // Reached when neither staging folder touched a disk; the disk diffgram merge
                // always sets the touched flag.
                SendMessage("No virtual disk diffgrams fond for this package. No disk has been modified.");
            }

            if(success)
            {
                // Staging folders are dropped only after success, so a failed run leaves its grams
                // in place for a retry.
                CommitFolders();

                if (isolated)
                {
                    SendMessage(MessageType.Information, "All sectors and diff files merged. Disk Merge of " + Operation.CalculatedWorkload.ToString("#,##0") + " parts completed.");
                }
                            
                if (_virtualDiskTouched)
                {
                    // Runs after the staging folders are gone; its result replaces success, while
                    // the machine is still set to UpToDate below.
                    success = VerifyDisksIntegrity();
                }

                CaldeTiaServiceClient.Instance.SetVirtualMachineState(Operation.MachineName, VMachineStatusType.UpToDate, Operation.IsDisasterRecovery);
            }
            else
            {
                Operation.DefinitiveFail = true;

                if(!string.IsNullOrEmpty(lastError))
                {
                    CaldeTiaServiceClient.Instance.EnqueueEmail(new PendingMail()
                    {
                        Server = CaldeTiaServiceClient.Instance.GetDefaultMailServer(),
                        To = new [] { "merge-alerts@mail.example" }.ToList(),
                        Subject = Operation.MachineName + " [MERGE FAILED] on " + Environment.MachineName,
                        Body = "<font color='red'>" + lastError + "</font><br>Target:" + Operation.Package + "<br>Date:" + DateTime.Now.ToString("dd/MMM/yyyy HH:mm:ss"),
                        BodyType = BodyContentType.Html
                    });
                }
                  
                CaldeTiaServiceClient.Instance.SetVirtualMachineState(Operation.MachineName, VMachineStatusType.EstablishmentFailure, Operation.IsDisasterRecovery);
            }

			}
			finally
			{
				// Releases the lock taken by WaitForUnlockThenLock; _Finished below is not reached
				// if an exception escapes.
				IOHelpers.UnLockFolder(Operation.Package);
			}

			_Finished = true;
            return success;
		}

        private bool VerifyDisksIntegrity()
        {
			// The global filesystem error settings are changed before any reader walks a disk and
			// are not restored here.
			GlobalFSErrors.Instance.CatchExceptions = false;
			GlobalFSErrors.Instance.MaxLoop = 100000L;

            bool allOK = true;

            SendMessage("Starting disk integrity check phase for folder " + Operation.Package);

            // Get handlers
            foreach (string virtualDiskFile in Directory.GetFiles(Operation.Package))
            {
                // Get correct reader
                IDiskReader reader = DiskReadersFactory.GetReader(virtualDiskFile);
                if (reader != null)
                {
                    try
                    {
                        // The handler counts entries and logs progress; the counter is reset per
                        // disk so each log shows that disk's total.
                        reader.NewEntryFound += OnVerifyDiskIntegrityProgress;

						_diskFilesCount = 0;

						SendMessage("Starting disk integrity check for file " + virtualDiskFile);
                        reader.Initialize(virtualDiskFile)
                              .Dive(1)
                              .Close();
                    }
                    catch (Exception x)
                    {
                        SendMessage(MessageType.ErrorWarning, "Disk integrity check failed. At least one file or folder of the disk filesystem is corrupted or unreadable.");
                        ReportingHelper.Report(x, this, new Property() { Name = "File", Value = virtualDiskFile });

                        try
                        {
                            // Closing is attempted after a failure and any error from it is
                            // ignored, so the check moves on to the next file.
                            reader.Close();
                        }
                        catch
                        {

                        }

                        // The log message states that removing the disk's .chid file in ___CRC___
                        // enforces a full CRC on the next upload.
                        var chid = Path.Combine(Path.Combine(Operation.Package, "___CRC___"), Path.GetFileName(virtualDiskFile) + ".chid");
						SendMessage(MessageType.ErrorWarning, "Removing CHID file to enforce full CRC on next upload. Deleting " + chid);
						IOHelpers.DropFile(chid);                        

                        allOK = false;
                        // Only the last failing disk's text remains in FailMessage, because each
                        // failure overwrites it.
                        Operation.FailMessage = "Disk integrity check failed. At least one file or folder of the disk filesystem is corrupted or unreadable. " + x.ToStringComplete(false);
                    }
                }
            }

            if (allOK)
            {
                SendMessage("Disk integrity check successfull.");
            }

            return allOK;
        }

        private void OnVerifyDiskIntegrityProgress(IDiskReader sender, DiscDirectoryInfo parent, DiscFileInfo file)
		{
			_diskFilesCount++;			

			// Logs once per 100,000 entries: the 100,000th and 200,000th entry of a disk each
			// produce a line.
			if (_diskFilesCount % 100000 == 0)
			{
				SendMessage("Verifying disk integrity on file " + sender.CurrentFile + ". " + _diskFilesCount.ToString("#,##0") + " files checked.");
            }
        }

		/// <summary>
		/// Packed data arrives as numbered part files such as name.1, name.2; each name's parts are
		/// joined into name.lz4, decompressed and split into diffgram files.
		/// </summary>
		private bool RebuildPackages()
        {
            var folder = Path.Combine(Operation.Package, "___packed____");
            var originals = new List<string>();
            var files = Directory.GetFiles(folder);
            int deleted = 0;

            foreach (var file in files)
            {
                var dataname = Path.GetFileNameWithoutExtension(file);
                var ext = Path.GetExtension(file);

                // A leftover .lz4 file means an earlier run was interrupted; it is left alone here
                // and decompressed with the rest later.
                if(ext == ".lz4")
                {
                    SendMessage("Compressed file " + file + " found as pre-packaged. Assuming crashed/unexpected job.");
                    continue;
                }

                try
                {
                    // The parse only tests that the extension is a number; a file with any other
                    // extension is deleted.
                    var i = int.Parse(ext.Replace(".", string.Empty));
                }
                catch
                {
                    SendMessage("Unexpected file in package folder : " + file);

                    File.Delete(file);
                } 

                if (!originals.Contains(dataname))
                {
                    originals.Add(dataname);
                }
            }

            foreach(var orig in originals)
            {
                var name = Path.GetFileName(orig);

                SendMessage("Merging file " + name);
                // Parts are sorted by their numeric extension so name.10 follows name.9; a text
                // sort would put it before name.2.
                files = Directory.GetFiles(folder, name + ".*").Where(x => Path.GetExtension(x) != ".lz4").OrderBy(x => int.Parse(Path.GetExtension(x).Replace(".", string.Empty))).ToArray();
                var data = Path.Combine(folder, name + ".lz4");

                foreach(var datafile in files)
                {
                    // The first part creates the archive and each later part is appended, so the
                    // bytes keep their part order.
                    if (!File.Exists(data))
                    {
                        File.WriteAllBytes(data, File.ReadAllBytes(datafile));
                    }
                    else
                    {
                        using (var w = new BinaryWriter(new FileStream(data, FileMode.Append)))
                        {
                            w.Write(File.ReadAllBytes(datafile));
                        }
                    }

                    // Each part is deleted as soon as it is joined, so a crash leaves only the
                    // parts not yet joined.
                    File.Delete(datafile);

                    deleted++;

                    if(deleted%2500 == 0)
                    {
                        SendMessage("Rebuilding pack files. " + deleted.ToString("#,##0") + " of " + files.Length.ToString("#,##0"));
                    }
                }

                SendMessage("Merge of " + name + " complete. " + deleted.ToString("#,##0") + " different parts processed in all.");
            }

            // Every file now left in the folder is fed to the lz4 tool and then dropped, leaving
            // only decompressed output.
            files = Directory.GetFiles(folder);

            foreach (var file in files)
            {
                SendMessage("Decompressing file " + file);
                IOHelpers.StartProcess(StartupPath, "lz4", "\"" + file + "\"", true);
                IOHelpers.DropFile(file);
            }

            SendMessage("All files decompressed. Recreating diffgrams.");

            int done = 0;
            string gramFile = string.Empty;

            foreach (string file in Directory.GetFiles(folder))
            {
                // Files with a .crc extension carry raw bytes; other disk diffs hold Base91 text
                // that must be decoded first.
                var isCRC = Path.GetExtension(file).ToLower() == ".crc";
                var reader = new DiffStreamReader(file);
                reader.Open();
                string gramFolder = string.Empty;

                while (reader.HasMoreDiffs())
                {
                    var diff = reader.ReadNext();

                    // An empty diff ends reading of this file even when the reader reports more.
                    if (diff.IsEmpty())
                    {
                        break;
                    }

                    // The running index is shared across all files, so two diffs for the same
                    // sector get different gram names.
                    diff.Index = done;                    

                    if (diff.IsDisk)
                    {
                        gramFolder = Path.Combine(Operation.Package, "___diffgrams___");
                        IOHelpers.EnsureFolder(gramFolder);
                        // The last segment is the length in 512-byte sectors: a SourceLen of
                        // 65,536 gives 128.
                        gramFile = Path.Combine(gramFolder, Path.GetFileNameWithoutExtension(file) + ".CTX-" + diff.Index.ToString() + "." + diff.Sector.ToString() + "." + diff.SourceLen / 512);
                        
                        if (!isCRC)
                        {
                            diff.Data = new DataStore.Data.Base91Encoder().Decode(Encoding.ASCII.GetString(diff.Data));

                            // Only diffs flagged as compressed are passed through QuickLZ after
                            // Base91 decoding.
                            if (diff.Compressed)
                            {
                                diff.Data = DataStore.Data.Compression.QuickLZ.decompress(diff.Data);
                            }
                        }

                        File.WriteAllBytes(gramFile, diff.Data);                        
                    }
                    else
                    {
                        gramFolder = Path.Combine(Operation.Package, "___diffgrams_CRC___");
                        IOHelpers.EnsureFolder(gramFolder);
                        // MergeCRCDiffgrams reads the second-last segment of this name as the
                        // write position and the text before ".crcpart" as the target file.
                        gramFile = Path.Combine(gramFolder, Path.GetFileNameWithoutExtension(file) + ".crcpart." + diff.Sector.ToString() + "." + diff.DataLen);

                        File.WriteAllBytes(gramFile, diff.Data);
                    }

                    done++;

                    if(done%1500 == 0)
                    {
                        SendMessage("Recreating diffgrams. " + done.ToString("#,##0") + " done so far.");
                    }
                }

                reader.Close();
            }

            SendMessage("All content created. Dropping package folder at " + folder + " .");
            IOHelpers.DropFolder(folder);

            return true;
        }

		/// <summary>
		/// Returns a float so WorkPackage can divide 100 by it without integer division.
		/// </summary>
		private float GetFullPartsCount()
		{
            float parts = 0;

			if (Directory.Exists(Path.Combine(Operation.Package, "___diffgrams___")))
			{
				parts = Directory.GetFiles(Path.Combine(Operation.Package, "___diffgrams___")).Length;
			}

            if (Directory.Exists(Path.Combine(Operation.Package, "___diffgrams_CRC___")))
            {
                parts += Directory.GetFiles(Path.Combine(Operation.Package, "___diffgrams_CRC___")).Length;
            }

			return parts;
		}
	
		/// <summary>
		/// Removes every staging folder plus all .capacity files; a failure while deleting those
		/// files is only logged as a warning.
		/// </summary>
		private void CommitFolders()
		{
            SendMessage("Removing staged parts folders");
            var folder = Operation.Package;
            IOHelpers.DropFolder(Path.Combine(folder, "___diffgrams___"));
            IOHelpers.DropFolder(Path.Combine(folder, "___diffgrams_CRC___"));
            IOHelpers.DropFolder(Path.Combine(folder, "___CRC_BACKUP___"));
            IOHelpers.DropFolder(Path.Combine(folder, "___packed____"));

            try
            {
                foreach (var file in Directory.GetFiles(folder, "*.capacity"))
                {
                    File.Delete(file);
                }
            }
            catch(Exception x)
            {
                SendMessage(MessageType.ErrorWarning, x.ToStringComplete(), true);
            }
		}

		private bool MergeCRCDiffgrams()
		{
            var files = Directory.GetFiles(Path.Combine(Operation.Package, "___diffgrams_CRC___"));

			// One progress line per thousandth of the files, but at least every 1,000: 2,500,000
			// files give 2,500, while 300,000 give 300, raised to 1,000.
			int notifyFrequency = files.Length / 1000;
			int done = 0;

			if (notifyFrequency < 1000)
			{
				notifyFrequency = 1000;
			}

			SendMessage(MessageType.Information, "Update slice is " + notifyFrequency.ToString("#,##0") + ". " + files.Length.ToString("#,##0") + " parts to be merged.");

			foreach (string file in files)
            {
                var filename = Path.GetFileName(file);
                var splits = filename.Split('.');
                // Parses a name such as disk.vmdk.crcpart.4096.512 from its last two segments;
                // only the first one, the position, is used for writing.
                var start = long.Parse(splits[splits.Length - 2]);
                var count = long.Parse(splits[splits.Length - 1]);

                var filename2 = Path.GetFileName(filename);
                filename2 = filename2.Substring(0, filename2.IndexOf(".crcpart"));
                filename2 = Path.Combine(Operation.Package, filename2);

                // A missing target file is created here, sized from all of its staged parts before
                // any of them is written.
                EnsureFullFile(filename2, Path.Combine(Operation.Package, "___diffgrams_CRC___"));

                var buf = File.ReadAllBytes(file);
                
                if(filename2.IsAVirtualDisk())
                {
                    _virtualDiskTouched = true;
                }

                IOHelpers.WriteBufferToPos(filename2, start, buf);
                File.Delete(file);

				// The post-increment tests the count before this part, so the first part always
				// logs.
				if (done++ % notifyFrequency == 0)
				{
					SendMessage(MessageType.Information, "Writing CRC blocks to " + filename2 + ". " + done.ToString("#,##0") + " blocks done.", -done, true);
				}

				// Every 1,000 parts the thread sleeps DiskIntensivePriority seconds to leave disk
				// time to other work.
				if (done % 1000 == 0 && InstanceConfig.DiskIntensivePriority > 0)
				{
					System.Threading.Thread.Sleep(new TimeSpan(0, 0, InstanceConfig.DiskIntensivePriority));
				}
			}

            IOHelpers.DropFolder(Path.Combine(Operation.Package, "___diffgrams_CRC___"));

            return true;
        }

        private void UpdateCRCAtPosition(string file, ulong originalstart, byte[] buff, bool isavmdk)
        {
            if (buff.LongLength != DataConstants.CRC_SAMPLE_SIZE)
            {
                if(isavmdk)
                {
                    return;
                }
            }

            ulong start = originalstart;

            if (isavmdk)
            {
                start *= 512;
            }

            start /= DataConstants.CRC_SAMPLE_SIZE;
            start *= DataConstants.CRC_HASH_SIZE;

            var diffile = Path.Combine(Path.Combine(new string[] { Path.Combine(Operation.Package, "___CRC___") }), Path.GetFileName(file) + ".diff");

            if (!File.Exists(diffile))
            {
                SendMessage("Creating new file " + diffile);
                var size = new FileInfo(Path.Combine(Operation.Package, file)).Length;
                size /= DataConstants.CRC_SAMPLE_SIZE;
                size *= DataConstants.CRC_HASH_SIZE;
                IOHelpers.Touch(diffile, size);
            }

            IOHelpers.WriteBufferToPos(diffile, (long)start, System.Security.Cryptography.HashAlgorithm.Create().ComputeHash(buff));
        }

		/// <summary>
		/// Only creates files that do not exist yet; the size is the sum of every part file whose
		/// name starts with the file name and a dot: parts of 4,096 and 8,192 bytes give 12,288.
		/// </summary>
		private void EnsureFullFile(string realname, string partsfolder)
		{
            if (File.Exists(realname))
            {
                return;
            }
            long size = Directory.GetFiles(partsfolder, Path.GetFileName(realname) + ".*").Select(x => new FileInfo(x).Length).Sum();
            SendMessage(MessageType.Information, "Sizing new file " + Path.GetFileName(realname) + " to " + UserDataPresenter.GetSize(size), 0, true);

            IOHelpers.Touch(realname, size);
        }

        /// <summary>
        /// Returns false when any disk cannot be opened or any of its merges fails, but keeps
        /// processing the remaining disks.
        /// </summary>
        private bool MergeDiskDiffgrams()
        {
			bool allOK = true;

			// A VMware provider at file access level is always requested, whatever technology the
			// machine uses.
			var provider = VirtualAPIProviderFactory.Instance.GetProvider(new InfrastructureNode() { VLibMajor = 5, VLibMinor = 0, Technology = NodeTechnology.VMWare }, APIInitiLevel.File);

			_partIndexCount = 0;
			// Set before any disk is opened, so the touched flag holds even when no gram matches a
			// disk.
			_virtualDiskTouched = true;

			// Disks are found with the provider's hard-disk wildcard in the package root.
			foreach (var file in Directory.GetFiles(Operation.Package, provider.FileAccessParameters.HardDiskWildcard))
			{
				ulong sectors = 0;
				var resize = file + ".capacity";
				var filename = Path.GetFileName(file);

				SendMessage("Opening disk " + filename);
				nint target = provider.ConnectLocal();
				nint targethandle = provider.OpenUnbuffered(target, file, false);

				if (target == IntPtr.Zero || targethandle == IntPtr.Zero)
				{
					SendMessage(MessageType.Error, "Disk " + filename + " cannot be opened. Opening pointer evalued 0.");
					allOK = false;
					continue;
				}

				SendMessage("Disk opening successful. Starting capacity evaluation.");
				var s = provider.GetDiskCapacity(targethandle);

				if (File.Exists(resize))
				{
					// The .capacity file holds the required size in sectors; the disk only grows,
					// so a smaller value causes no change.
					sectors = ulong.Parse(File.ReadAllText(resize));

					if (sectors > s)
					{
						// Capacity changed
						SendMessage("Local size for " + filename + " is " + s.ToString("#,###") + " sectors. Required size is " + sectors.ToString("#,###") + " sectors. Modifying disk.");                        

						// The disk is closed and disconnected before SetDiskCapacity, which takes
						// the file path, and reopened afterwards.
						provider.Close(targethandle);
						provider.Disconnect(target);

						var ret = provider.SetDiskCapacity(file, sectors);

						// A zero return means success; s then takes the new capacity, e.g.
						// 41,943,040 grown to 62,914,560 sectors.
						if (ret == 0)
						{
							SendMessage("Virtual disk " + filename + " successfully resized to " + sectors.ToString("#,###") + " sectors.");
							s = sectors;
						}
						else
						{
							SendMessage(MessageType.ErrorWarning, "Failed to resize disk (vix_fail==" + ret.ToString() + "). Ignoring and trying to merge anyway.");
						}

						SendMessage("Reopening disk " + filename + " after resize task..");
						target = provider.ConnectLocal();
						targethandle = provider.OpenUnbuffered(target, file, false);
					}
					else
                    {
						SendMessage("No resize required for disk " + filename);
					}

					// The capacity file is deleted whether or not the resize worked, so a failed
					// resize is not retried on a later run.
					File.Delete(resize);
				}

				// Checked again because the handles may have been reopened after a resize.
				if (target == IntPtr.Zero || targethandle == IntPtr.Zero)
				{
					SendMessage(MessageType.Error, "Disk " + file + " cannot be opened. Opening pointer evalued 0.");
					allOK = false;
				}
				else if (!MergeDisk(provider, target, targethandle, file, "___diffgrams___", s))
				{
					allOK = false;
				}

				provider.Close(targethandle);
				provider.Disconnect(target);
            }
            
			SendMessage(MessageType.Information, "Merge complete. Updating folders.");

			if (Operation.IsDisasterRecovery && Machine != null && !Machine.Missing && !Machine.IsInvalidated)
			{
				// Disaster Recovery
				SendMessage(MessageType.Information, "Moving merge parts for SmartRestore operation.");
				// The restore folder is emptied first, so the counter below starts at zero and
				// names begin at RESTORE_00000000_.
				IOHelpers.DropFolder(Path.Combine(Operation.Package, "___diffgrams__restore___"));

                string restoreFolder = Path.Combine(Operation.Package, "___diffgrams__restore___");
                string diffgramsFolder = Path.Combine(Operation.Package, "___diffgrams___");
				IOHelpers.EnsureFolder(restoreFolder);

				long fileCounter = Directory.GetFiles(restoreFolder).Length;
                var diffgramFiles = Directory.GetFiles(diffgramsFolder);

				foreach (var diffGram in diffgramFiles)
				{                    
                    // The counter prefix keeps the restore files in merge order and apart when
                    // names repeat.
                    File.Copy(diffGram, Path.Combine(restoreFolder, "RESTORE_" + fileCounter.ToString("00000000") + "_" + Path.GetFileName(diffGram)), true);
                    File.Delete(diffGram);

                    fileCounter++;

                    if(fileCounter%1000 == 0)
                    {
                        SendMessage("Moving diffgrams to SmartRestore folder. " + fileCounter.ToString("#,##0") + " of " + diffgramFiles.Length.ToString("#,##0") + " done.");
                    }
				}
			}
			else
			{
				if (Operation.IsDisasterRecovery && Machine != null)
				{
					SendMessage(MessageType.Information, "Disaster Recovery parts not kept. Missing=" + Machine.Missing + ". IsInvalidated=" + Machine.IsInvalidated);
				}
				else if (Operation.IsDisasterRecovery)
				{
					SendMessage(MessageType.Information, "Disaster Recovery parts not kept. Machine has no restore point (first restore??)");
				}

				// Directory.Delete without recursion needs an empty folder; grams kept after a
				// failed write leave it in place.
				if (Directory.GetFiles(Path.Combine(Operation.Package, "___diffgrams___")).Length == 0)
				{
					Directory.Delete(Path.Combine(Operation.Package, "___diffgrams___"));
				}
			}

			return allOK;
        }

		/// <summary>
		/// Writes each diffgram of one disk through an open provider handle; the handles stay owned
		/// by the caller, which closes them.
		/// </summary>
		public bool MergeDisk(IVirtualAPIProvider provider, nint target, nint targethandle, string vdisk, string diffgramsfolder, ulong sectors)
        {
            SendMessage(MessageType.Information, "Retrieving sectors for disk " + Path.GetFileName(vdisk));

            // A diffgram belongs to this disk when its file name starts with the disk file name
            // followed by a dot.
            var diffs = Directory.GetFiles(Path.Combine(Operation.Package, diffgramsfolder)).Where(x => Path.GetFileName(x).StartsWith(Path.GetFileName(vdisk) + ".")).ToArray();

            // Grams are written in the order ParseList returns them; where two cover the same
            // sectors, the later write wins.
            List<DiffGram> DiffGrams = DiffGram.ParseList(diffs);

            if (DiffGrams.Count == 0)
            {
                SendMessage(MessageType.Information, "No pending merge sectors found for disk " + Path.GetFileName(vdisk));
                return true;
            }

            SendMessage(MessageType.Information, DiffGrams.Count.ToString("#,##0") + " diffgrams found for disk " + Path.GetFileName(vdisk));
            _virtualDiskTouched = true;

            var name = Path.GetFileName(vdisk);
            var exceptions = 0;

            try
            {
                // Progress every tenth of the grams, every 25th above 100,000, and at least every
                // 1,000: 200,000 grams give 8,000, 5,000 grams give 1,000.
                int notifyFrequency = DiffGrams.Count / 10;
                int done = 0;

                if(DiffGrams.Count > 100000)
                {
                    notifyFrequency = DiffGrams.Count / 25;
                }

                if(notifyFrequency < 1000)
                {
                    notifyFrequency = 1000;
                }

                foreach (var gram in DiffGrams)
                {
                    try
                    {
                        var bytes = File.ReadAllBytes(gram.FileName);
                        provider.Write(targethandle, null, gram.Start, gram.Count, bytes);

                        // In disaster recovery the gram files are kept so MergeDiskDiffgrams can
                        // move them into the restore folder afterwards. A gram that failed is
                        // kept in any mode, for a later merge.
                        if (!Operation.IsDisasterRecovery)
                        {
                            File.Delete(gram.FileName);
                        }
                    }
                    catch(Exception x)
                    {
                        SendMessage(MessageType.Error, "MergeDisk Read/Write fail on file " + name + ". gram.Start=" + gram.Start + " - " + gram.Count + ". exx=" + x.ToStringComplete());
                        exceptions++;

                        // After the sixth failed write the loop stops.
                        if(exceptions > 5)
                        {
                            SendMessage("Too many merge errors. Quitting loop");
                            break;
                        }
                    }

                    // done starts at zero, so the first gram always logs.
                    if (done % notifyFrequency == 0)
                    {
                        SendMessage(MessageType.Information, "Merging sector " + done.ToString("#,##0") + "/" + DiffGrams.Count.ToString("#,##0") + " of disk " + name, -done);
                    }

                    // Every 1,000 grams the thread sleeps DiskIntensivePriority seconds, as in the
                    // CRC merge.
                    if (InstanceConfig != null && done % 1000 == 0 && InstanceConfig.DiskIntensivePriority > 0)
                    {
                        System.Threading.Thread.Sleep(new TimeSpan(0, 0, InstanceConfig.DiskIntensivePriority));
                    }

                    done++;
                }

                // Any run with a failed write reports a failed merge, so the kept grams are not
                // dropped with the staged folders.
                if (exceptions == 0)
                {
                    SendMessage(MessageType.Information, "Disk " + name + " succesfully merged.");
                    return true;
                }

                return false;
            }
            catch (Exception x)
            {
                SendMessage(MessageType.Error, "Disk sectors merge failed. Error was : " + x.ToStringComplete(true));
                return false;
            }
        }
		#endregion

		/// <summary>
		/// Reports UpToDate only after WorkPackage has finished; until then the machine counts as
		/// Updating.
		/// </summary>
		protected override VMachineStatusType GetOperationMachineStatus()
		{
			if (_Finished)
				return VMachineStatusType.UpToDate;
			else
				return VMachineStatusType.Updating;
		}
	}
}
