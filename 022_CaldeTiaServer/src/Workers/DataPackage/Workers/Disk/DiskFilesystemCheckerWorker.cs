/*
 * Checks the file system inside every disk image of the operation's Package folder. Each file that
 * a disk reader accepts is opened, walked with Dive(1) and closed, and a NewEntryFound handler
 * counts its entries. The errors gathered in the shared GlobalFSErrors list are kept for each
 * disk, sent as warnings at the end, and any error fails the operation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CaldeTia.DataModel;
using CaldeTia.Indexing.Readers;
using DiscUtils;
using Selriza.Portable.Extensions;

namespace CaldeTia.Server.Workers.DataPackage.Workers.Disk
{
    /// <summary>
    /// Walks the file system of every disk image in the task's Package folder and reports the
    /// errors found; any error fails the task.
    /// </summary>
    public class DiskFilesystemCheckerWorker : GenericPackageTargetWorker
    {
        /// <summary>
        /// Reset for each disk and incremented by the handler attached to that disk's reader.
        /// </summary>
        private long _entries;

        public override bool WorkPackage()
        {
            GlobalFSErrors.Instance.Errors.Clear();
            GlobalFSErrors.Instance.CatchExceptions = true;

            bool ok = true;
            // Each reader's Initialize clears the shared list, so every disk's errors are kept here.
            var errors = new List<string>();
            foreach (var file in Directory.GetFiles(Operation.Package))
            {
                IDiskReader reader = DiskReadersFactory.GetReader(file);
                // Files with no matching reader are skipped without a message.
                if (reader == null)
                    continue;

                SendMessage("Checking file system of " + Path.GetFileName(file));
                _entries = 0;
                reader.NewEntryFound += (sender, parent, entry) => _entries++;
                try
                {
                    // An exception at any stage is recorded in the shared list under the file's
                    // path, so it counts as one error and the remaining disks are still checked.
                    reader.Initialize(file).Dive(1).Close();
                }
                catch (Exception ex)
                {
                    GlobalFSErrors.Instance.AddError(file, ex.ToStringComplete(false));
                }
                SendMessage(_entries.ToString("#,##0") + " entries checked on " + Path.GetFileName(file) + ".");
                errors.AddRange(GlobalFSErrors.Instance.Errors);
            }

            foreach (string error in errors)
            {
                SendWarning(error);
                ok = false;
            }
            if (!ok)
            {
                // For example, three gathered errors give the message "3 file system errors
                // found."; ok is false exactly when the list is not empty.
                Operation.FailMessage = errors.Count + " file system errors found.";
                SetOperationFailed(true, Operation.FailMessage);
            }
            return ok;
        }

        protected override VMachineStatusType GetOperationMachineStatus()
        {
            return VMachineStatusType.NeedsAttention;
        }
    }
}
