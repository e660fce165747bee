/*
 * Unmaps the network drive named in the operation's WorkFolder after a delay, retrying with longer
 * waits, and marks the operation failed if every attempt throws. An empty WorkFolder completes the
 * job at once.
 */
using System;
using CaldeTia.DataModel;
using CaldeTia.IO;
using CaldeTia.DataServices.Client;
using Selriza.Windows.IO;
using Selriza.Portable.Extensions;

namespace CaldeTia.Server.Workers.DataPackage.Workers.Disk
{
    public class NetworkDriveDelayDisconnectWorker: GenericPackageTargetWorker
    {
        public override bool WorkPackage()
        {
            string lt = Operation.WorkFolder;
            if (string.IsNullOrEmpty(lt))
            {
                CompleteExecution();
                return true;
            }

            // Reduces a drive path to its letter, e.g. "E:\" becomes "E".
            lt = lt.Replace(":", string.Empty);
            lt = lt.Replace("\\", string.Empty);

            bool report = true;
            string error = string.Empty;
            // Waits 2, 3, 4 and then 5 minutes before each attempt, up to 14 minutes in all, and
            // stops at the first unmap that does not throw; only the last error is kept.
            for (int i = 2; i <= 5; i++)
            {
                SendMessage("Unmounting drive on letter " + Operation.WorkFolder + " in " + i + " minutes.");
                System.Threading.Thread.Sleep(TimeSpan.FromMinutes(i));
                try
                {
                    new NetworkDrive().UnMapDrive(lt, true);
                    report = true;
                    break;
                }
                catch (Exception e)
                {
                    error = e.ToStringComplete();
                    report = false;
                }
            }
            if (report)
            {
                return true;
            }
            
            // All four attempts failed, so a warning with the last error is sent and the operation
            // is marked failed.
            SendWarning("Could not unmount drive " + lt + ". Error was:" + error);
            SetOperationFailed(true);
            return false;
        }

        protected override CaldeTia.DataModel.VMachineStatusType GetOperationMachineStatus()
        {
            return CaldeTia.DataModel.VMachineStatusType.NeedsAttention;
        }
    }
}
