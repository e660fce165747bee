/*
 * Runs a backup through a plugin loaded from StartPath. It registers with MessageManager, loads
 * the machine record, its desktop agent and the plugin instance, then seeds and rolls folders,
 * marks the machine as backing up and runs the plugin remotely against TargetFolder. Each handled
 * outcome ends through the base class's Finish or End.
 */
using System;
using System.IO;
using Selriza.Plugins;
using CaldeTia.DataModel;
using CaldeTia.DataModel.Agents;
using CaldeTia.DataServices.Client;
using CaldeTia.Jobs;
using Selriza.Logging.Messaging;
using Selriza.Portable.Extensions;

namespace CaldeTia.Server.Workers.Backup
{
    public class PluginBackupShard : BaseBackupShard
    {
        public Selriza.Plugins.IPlugin PluginInstance = null;

        #region IBackup Members

        public override void Run()
        {
            MessageManager.Instance.Add(this);
            Operation.StartDate = DateTime.Now;

            SendMessage("Starting backup trough plugin:" + Operation.Plugin.FullName);

            Machine = CaldeTiaServiceClient.Instance.GetVirtualMachineByGUID(Operation.NodeId, Operation.VirtualMachineGUID);

            // Failures before any copying go through Finish(true, null), which also deletes the
            // target folder.
            if (Machine == null)
            {
                SendError("No machine found by UID:" + Operation.VirtualMachineGUID);
                Finish(true, null);
                return;
            }

            DesktopAgent commFile = CaldeTiaServiceClient.Instance.GetDesktopAgent(Machine.UniqueID);

            if (commFile == null)
            {
                this.SendError("No agent instance found for machine " + Machine.Name);
                this.Finish(true, null);
                return;
            }

            this.SendMessage("Creating plugin instance from " + Operation.Plugin.ClassName);
            PluginInstance =
                Selriza.Plugins.PluginFactory.GetPluginInstance(
                    Path.Combine(this.StartPath, Operation.Plugin.AssemblyName), Operation.Plugin.ClassName);

            if (PluginInstance == null)
            {
                SendError("Could not create plugin. Failing operation.");
                Finish(true, null);
                return;
            }
            //Once all dirty, do the copy
            if (!this.PrepareForSmartCopy())
            {
                // Failures of PrepareForSmartCopy or DeleteOlderBackups call End directly, which
                // leaves the target folder in place.
                End(BackupOperationResult.Failed);
                return;
            }

            //rolling history cleanup
            if (!this.DeleteOlderBackups())
            {
                End(BackupOperationResult.Failed);
                return;
            }

            // A zero-progress Waiting update creates or refreshes this run's record before the
            // plugin starts.
            this.UpdateMachine(BackupOperationResult.Waiting, 0, false);
            Machine.SetState(VMachineStatusType.Backup);

            PluginInstance.Settings.ClassName = Operation.Plugin.ClassName;
            PluginInstance.Settings.AssemblyName = Operation.Plugin.AssemblyName;
            PluginInstance.VolatileConfig = Operation.Plugin.VolatileConfig;

            try
            {
                // The agent and this shard are handed to the plugin, and then initialize, execute
                // on a folder job for TargetFolder, and cleanup run in that order.
                PluginInstance.InitializeRemote(commFile, this)
                    .ExecuteRemote(new Job("folder", Operation.TargetFolder))
                    .CleanupRemote();

                Operation.Plugin.Statistics = PluginInstance.Statistics;

                if (PluginInstance.LastResult != PluginExecutionResult.Successful)
                {
                    Operation.ResultText = PluginInstance.LastMessage;
                }

                // Any LastResult other than Successful fails the run, with the plugin's
                // LastMessage already stored as ResultText.
                Finish(!(PluginInstance.LastResult == PluginExecutionResult.Successful), null);
            }
            catch (Exception ex)
            {
                SendError(ex.ToStringComplete(true));
                Finish(true, null);
            }
        }

        public override void Stop()
        {
        }
        #endregion
    }
}
