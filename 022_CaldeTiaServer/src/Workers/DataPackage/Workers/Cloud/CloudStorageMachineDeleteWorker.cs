/*
 * Waits for the operation's work folder to be unlocked, then deletes it with everything inside,
 * and puts the machine back in Cloud status.
 */
using CaldeTia.DataModel;
using CaldeTia.DataServices;
using CaldeTia.DataServices.Client;

namespace CaldeTia.Server.Workers.DataPackage.Workers.Cloud
{
    public class CloudStorageMachineDeleteWorker : CaldeTia.Server.Workers.DataPackage.Workers.GenericPackageTargetWorker
    {
        public override bool WorkPackage()
        {
            // The 3600 is passed as the wait limit; whatever it returns, deletion follows.
            CaldeTia.IO.Helpers.WaitForUnlock(Operation.WorkFolder, 3600);
            this.SendMessage(Selriza.Logging.Messaging.MessageType.Message, "Deleting all contents of " + Operation.WorkFolder + " as requrested by previous operation submit");
            CaldeTia.IO.Helpers.DropFolder(Operation.WorkFolder);
            // Reports success unconditionally.
            return true;
        }
        protected override VMachineStatusType GetOperationMachineStatus()
        {
            return VMachineStatusType.Cloud;
        }
    }

}
