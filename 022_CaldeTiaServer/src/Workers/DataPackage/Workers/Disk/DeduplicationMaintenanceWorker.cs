/*
 * Placeholder disk worker: WorkPackage and InternalDispose both just return true, and the machine
 * is reported as NeedsAttention while it runs.
 */
using CaldeTia.DataModel;

namespace CaldeTia.Server.Workers.DataPackage.Workers.Disk
{
    public class DeduplicationMaintenanceWorker : GenericPackageTargetWorker
    {
        public override bool WorkPackage()
        {
            return true;
        }

        protected override bool InternalDispose()
        {
            return true;
        }

        protected override CaldeTia.DataModel.VMachineStatusType GetOperationMachineStatus()
        {
            return CaldeTia.DataModel.VMachineStatusType.NeedsAttention;
        }
    }
}
