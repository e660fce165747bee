using System.IO;
using CaldeTia.DataModel;
using CaldeTia.IO;

namespace CaldeTia.Server.Workers.DataPackage.Workers.Disk
{
    /// <summary>
    /// Rebuilds the ___CRC___ hash files of every file in the task's Package folder, as the sectors
    /// merger schedules it once disks have been changed by received data.
    /// </summary>
    public class FileCRCBuilderWorker : BackupDataPublishWorker
    {
        public override bool WorkPackage()
        {
            if (!Directory.Exists(Operation.Package))
            {
                SendError("Folder " + Operation.Package + " does not exist.");
                SetOperationFailed(true);
                return false;
            }

            Helpers.WaitForUnlockThenLock(Operation.Package, "FileCRCBuilderWorker");
            try
            {
                foreach (var file in Directory.GetFiles(Operation.Package))
                {
                    // The old hash file is removed first, because the builder skips a file that has one.
                    Helpers.DropFile(Path.Combine(Path.Combine(Operation.Package, "___CRC___"), Path.GetFileName(file) + ".diff"));
                    SendMessage("Rebuilding CRC data of " + Path.GetFileName(file));
                    CalculateFileCRC(file, true);
                }
            }
            finally
            {
                Helpers.UnLockFolder(Operation.Package);
            }
            CompleteExecution();
            return true;
        }

        protected override VMachineStatusType GetOperationMachineStatus()
        {
            return VMachineStatusType.NeedsAttention;
        }
    }
}
