/*
 * Unmounts the temporary mount whose drive letter is the first operation source, then removes that
 * drive letter from the service. It looks the mount up among the temporary mounts and finds the
 * mount's host node through its ParentID. It then asks that host's provider, which is not
 * initialized, to unmount by disk signature. A missing host marks the operation as a definitive
 * failure and returns false.
 */
#region

using System.Linq;
using CaldeTia.DataModel;
using CaldeTia.DataServices.Client;
using CaldeTia.Virtual;
using CaldeTia.Virtual.Common;

#endregion

namespace CaldeTia.Server.Workers.DataPackage.Workers.Disk {
    public class VirtualDiskUnmountWorker : GenericPackageTargetWorker {
        private IVirtualAPIProvider _virtualProvider;
        public override bool WorkPackage() {
            var diskletter = Operation.Source[0];
            SendMessage("Unmounting disk " + diskletter + ".");

            // FirstOrDefault yields null when no temporary mount has this letter, so the provider
            // call is skipped and only the drive removal below runs.
            var drive = CaldeTiaServiceClient.Instance.GetTemporaryMounts().Where(x => x.IsSameLetter(diskletter)).FirstOrDefault();
            if (drive != null) {
                SendMessage("Retrieving Host data.");
                var host = CaldeTiaServiceClient.Instance.GetInfrastructureNode(drive.ParentID);
                if (host == null) {
                    SendMessage("No host node was specified for this mount job. Pushed?");
                    Operation.DefinitiveFail = true;
                    return false;
                }
                //We must determine if we try to access a phantom provider.
                
                _virtualProvider = VirtualAPIProviderFactory.Instance.GetProvider(host,APIInitiLevel.NotInitialized);
                
                _virtualProvider.UnmountByDisk(drive.Signature);
            }

            // Runs whether or not a matching mount was found.
            CaldeTiaServiceClient.Instance.RemoveDrive(diskletter);

            return true;
        }

        protected override VMachineStatusType GetOperationMachineStatus() {
            return VMachineStatusType.Online;
        }
    }
}
