using System.Linq;
using CaldeTia.DataModel;
using CaldeTia.DataServices.Client;
using CaldeTia.IO;

namespace CaldeTia.Server.Workers.DataPackage.Workers.Maintenance
{
    /// <summary>
    /// After a canceled backup run (ParentBackupRunGUID), removes the folders its unfinished
    /// machine backups left behind, marks those entries canceled and cleaned, and sets the machines
    /// back to idle.
    /// </summary>
    public class BackupCanceledCleanupWorker : GenericPackageTargetWorker
    {
        public override bool WorkPackage()
        {
            foreach (var machine in CaldeTiaServiceClient.Instance.GetAllVirtualMachines())
            {
                var left = machine.Backups.Where(x => x.BackupRunGUID == Operation.ParentBackupRunGUID && x.Result != BackupOperationResult.Successful && !x.Cleaned).ToList();
                if (left.Count == 0)
                    continue;

                foreach (var backup in left)
                {
                    SendMessage("Removing canceled backup folder " + backup.TargetFolder);
                    Helpers.UnLockFolder(backup.TargetFolder);
                    Helpers.DropFolder(backup.TargetFolder);
                    backup.Result = BackupOperationResult.Canceled;
                    backup.Cleaned = true;
                }
                machine.SetState(VMachineStatusType.NormalIdle);
                CaldeTiaServiceClient.Instance.SaveVirtualMachine(machine);
            }
            return true;
        }

        protected override VMachineStatusType GetOperationMachineStatus()
        {
            return VMachineStatusType.NeedsAttention;
        }
    }
}
