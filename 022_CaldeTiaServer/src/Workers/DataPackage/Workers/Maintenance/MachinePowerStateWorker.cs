/*
 * Checks the power state of disaster recovery machines and invalidates those that are found
 * powered off. It returns true at once unless the license has both DisasterRecovery and
 * IsDistributedCloud. Machines are ordered by ParentID, so the host's virtual client is resolved
 * again only when the host changes. Machines without a GUID are counted as skipped. Machines not
 * found on their host get a warning and are left as they are.
 */
using System.Linq;
using Selriza.Logging.Messaging;
using CaldeTia.DataModel;
using CaldeTia.DataServices;
using CaldeTia.DataServices.Client;
using CaldeTia.Localization;
using CaldeTia.Virtual;
using CaldeTia.Virtual.Common;

namespace CaldeTia.Server.Workers.DataPackage.Workers.Maintenance {
    public class MachinePowerStateWorker: GenericPackageTargetWorker {

        public override bool WorkPackage() {
            if (!CaldeTiaServiceClient.Instance.GetLicenseData().DisasterRecovery || !CaldeTiaServiceClient.Instance.GetLicenseData().IsDistributedCloud) {
                return true;
            }
            var nodes = CaldeTiaServiceClient.Instance.GetInfrastructureNodes();
            InfrastructureNode currentNode = null;
            var count = 0;
            var skipped = 0;
            SendMessage(MessageType.TRACE, LocalizationManager.Instance.GetStringFormat("Veryfying Disaster Recovery machines power status."));
            IVirtualClient client = null;
            // Ordering by ParentID groups machines by host, which keeps client lookups to one for
            // each run of machines on the same host.
            foreach(var machine in CaldeTiaServiceClient.Instance.GetAllVirtualMachines().Where(x=>x.IsDisasterRecovery).OrderBy(x=>x.ParentID)) {
                if (string.IsNullOrEmpty(machine.GUID)) {
                    skipped++;
                    continue;
                }
                count++;
                // The cached client is reused while consecutive machines share the same ParentID.
                if(currentNode == null || currentNode.UniqueID != machine.ParentID) {
                    currentNode = nodes.Where(x=>x.UniqueID==machine.ParentID).FirstOrDefault();
                    client = VirtualAPIProviderFactory.Instance.GetProvider(currentNode).GetVirtualClient(this);
                }

                //Grab the vm.
                var vm = client.GetVirtualMachine(machine.GUID);
                if(vm == null) {
                    SendMessage(MessageType.WARNING, LocalizationManager.Instance.GetStringFormat("Machine with id " + machine.GUID + " cannot be found. Cannot check power state for disaster recovery."));
                    // A machine that cannot be found still counts as checked but is not
                    // invalidated.
                    continue;
                }
                if (!vm.IsPoweredOn) {
                    SendMessage(MessageType.WARNING, LocalizationManager.Instance.GetStringFormat("INVALIDATED_MACHINE", machine.Name));
                    CaldeTiaServiceClient.Instance.InvalidateVirtualMachine(machine.UniqueID,true);
                }
            }
            // The count includes machines that could not be found on their host.
            SendMessage(MessageType.TRACE, LocalizationManager.Instance.GetStringFormat("Power state check finished. " + count.ToString("#,##0") + " machines checked, " + skipped.ToString("#,##0") + " skipped."));

            return true;
        }

        protected override VMachineStatusType GetOperationMachineStatus() {
            return VMachineStatusType.Online;
        }
    }
}
