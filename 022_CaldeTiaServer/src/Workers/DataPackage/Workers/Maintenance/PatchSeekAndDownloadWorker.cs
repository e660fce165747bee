using System.Reflection;
using CaldeTia.DataModel;
using Selriza.ApplicationUpdate;

namespace CaldeTia.Server.Workers.DataPackage.Workers.Maintenance
{
    /// <summary>
    /// Asks the update server for patches of this installation; when there are, they are prepared
    /// in the download folder and the patcher is started.
    /// </summary>
    public class PatchSeekAndDownloadWorker : GenericPackageTargetWorker
    {
        public override bool WorkPackage()
        {
            SendMessage("Looking for updates.");
            var updates = new UpdatesManager().InitializeUpdatebleInstance(Assembly.GetExecutingAssembly());
            if (!updates.DownloadPatchList())
            {
                SendMessage("No updates available.");
                return true;
            }

            SendMessage(updates.Patches.Count + " patches found. Starting the patcher.");
            if (!updates.ExecutePatcher())
            {
                SendError("Could not start the patcher. " + updates.LastError);
                return false;
            }
            return true;
        }

        protected override VMachineStatusType GetOperationMachineStatus()
        {
            return VMachineStatusType.NeedsAttention;
        }
    }
}
