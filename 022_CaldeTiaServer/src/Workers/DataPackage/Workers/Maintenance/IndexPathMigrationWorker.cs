/*
 * Moves the index storage folder from the operation's WorkFolder to the configured IndexPath while
 * no indexing runs. It first holds each queued, unstarted index task, then polls every 15 minutes
 * until no index task is running, and only then moves the folder. The tasks it held are released
 * in a finally block, so they resume whether the move succeeds or throws. A failed move marks the
 * operation as a definitive failure.
 */
using CaldeTia.IO;
using System.IO;
using System.Linq;
using System.Threading;
using System;
using System.Collections.Generic;

using CaldeTia.DataModel;
using CaldeTia.DataServices.Client;
using CaldeTia.Virtual.Common;
using Selriza.Windows.Security;
using Selriza.Windows.IO;
using Selriza.IO.UserSpace;
using Selriza.Logging.Messaging;
using CaldeTia.Virtual;
using Selriza.Portable.Extensions;
using System.Net.Sockets;



namespace CaldeTia.Server.Workers.DataPackage.Workers.Maintenance
{
    public class IndexPathMigrationWorker : GenericPackageTargetWorker
    {
        public override bool WorkPackage()
        {
            SendMessage("Starting index storage migration from " + Operation.WorkFolder + " to " + InstanceConfig.IndexPath);

            // A missing source folder completes the operation as done instead of failing it.
            if (!Directory.Exists(Operation.WorkFolder))
            { 
                SendMessage("Source folder not found. Skipping job.");
                CompleteExecution(true);
                return true;
            }

            // The target folder is made sure to exist before any task is held.
            Helpers.EnsureFolder(InstanceConfig.IndexPath); 

            SendMessage("Putting all queued indexing job on hold");
            List<TaskOperation> heldTasks = new List<TaskOperation>();
            foreach(TaskOperation x in CaldeTiaServiceClient.Instance.GetPendingTasks())
            { 
                // A hold set before the migration is left to whoever set it.
                if(x.OperationType == PackageOperationType.Index && !x.Started && !x.Hold)
                {
                    x.Hold = true; 
                    CaldeTiaServiceClient.Instance.UpdateTask(x);
                    heldTasks.Add(x);
                }
            }

            SendMessage("Waiting for any running indexing to complete.");
            // Tasks that were already started when the holds were placed are waited out. Because
            // of the 15-minute sleep, the move can begin up to 15 minutes after the last of them
            // ends.
            while(CaldeTiaServiceClient.Instance.GetPendingTasks().Where(x=>x.OperationType == PackageOperationType.Index && x.Started).Any())
            {
                Thread.Sleep(new TimeSpan(0, 15, 0));
            }

            SendMessage("No index running. Starting migration.");
            try { Helpers.MoveCopyFolder(Operation.WorkFolder, InstanceConfig.IndexPath, true); }
            catch (Exception e)
            {
                SendMessage(MessageType.Error, "Index storage migration failed. Error was:" + e.ToStringComplete());
                Operation.DefinitiveFail = true;
                return false;
            }
            finally
            {
                foreach (TaskOperation held in heldTasks)
                {
                    held.Hold = false;
                    CaldeTiaServiceClient.Instance.UpdateTask(held);
                }
            }
            SendMessage("Index storage succesfully migrated.");
            return true;
        }

        protected override VMachineStatusType GetOperationMachineStatus()
        {
            return VMachineStatusType.None;
        }
    }
}
