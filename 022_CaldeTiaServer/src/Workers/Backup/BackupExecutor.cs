/*
 * Runs one backup set to completion. Run validates the set, builds a queue of per-machine disk and
 * plugin operations, and hands them to a fixed number of worker slots, each running an
 * IBackupShard on its own thread. Shards report back through OnShardBackupFinished, which either
 * requeues a failed operation for retry or records it in the result list and frees its slot, all
 * under one static lock shared with the dispatch loop. The loop polls every 30 seconds, checks for
 * stop signals about once a minute, and exits when every slot is free and the queue is empty. End
 * then resets the set's schedule state, builds an HTML report mail by replacing @-placeholders in
 * template parts from the service, and sends audit counts, while WaitForGreenLight blocks its
 * caller while another scheduled set is in progress.
 */
using System.IO;
using Selriza.Logging.Messaging;
using Selriza.Windows.IO;
using CaldeTia.DataModel;
using CaldeTia.DataServices.Client;
using CaldeTia.Localization;
using CaldeTia.Server.Technologies;

namespace CaldeTia.Server.Workers.Backup
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Text;
    using System.Threading;

    using DataModel.Agents;

    using CaldeTia.Localization.Helpers;

    using Microsoft.Win32;

    using CaldeTia.Server.Network;

    using Selriza.Portable.Extensions;

    using CaldeTia.DataStore.Model;

    /// <summary>
    /// Also an IMessageReceiver: messages routed to Receive are filtered and then re-sent under
    /// this executor's name.
    /// </summary>
    public class BackupExecutor : IMessageReceiver
    {
        /// <summary>
        /// Static, so one lock is shared by every executor in the process. It guards the operation
        /// queue, the result list and the two slot arrays, which both the dispatch loop and shard
        /// threads in OnShardBackupFinished touch.
        /// </summary>
        private static object _lockTrheads = new object();

        /// <summary>
        /// Operations that are finished for good: successes, cancellations, failures without
        /// auto-retry, and failures that used up their retries. The report, the audits, CleanUp and
        /// GetRelevantState all read from this list.
        /// </summary>
        private List<BackupOperation> _resultOperations = new List<BackupOperation>();

        private BackupSet _targetBackup;

        /// <summary>
        /// One entry per worker slot, sized to the thread limit, where null means the slot is free.
        /// Run fills a slot and OnShardBackupFinished clears it.
        /// </summary>
        private Thread[] _backupThreads;

        /// <summary>
        /// Parallel to _backupThreads: index i holds the shard running on thread i.
        /// GetNextPossibleOperationIndex scans it so that two operations on the same machine are
        /// never started together.
        /// </summary>
        private IBackupShard[] _runningShards;

        /// <summary>
        /// Pending operations in dispatch order. CreateBackupQueue replaces the whole list, and
        /// retries append to it.
        /// </summary>
        private List<BackupOperation> _operationsQueue = new List<BackupOperation>();

        private string _startupPath = string.Empty;

        /// <summary>
        /// Created by CreateBackupQueue and started by Run only after the queue is built; End
        /// aborts it.
        /// </summary>
        private Thread _foldersWatchdog;

        /// <summary>
        /// Prefix for localization keys. Run overwrites it with the upper-cased set type, so a
        /// Backup set looks up "BACKUP_START".
        /// </summary>
        private string _localString = "BACKUP";

        /// <summary>
        /// Progress record the service returns after the queue is built. Its maximum is the initial
        /// queue length, and Progress advances once per operation that will not be retried.
        /// </summary>
        private TaskProgress _Progress;

        /// <summary>
        /// Can be set before Run. If it is still false, Run takes the set's ForceVCB flag instead.
        /// It is copied into every shard that Run starts.
        /// </summary>
        public bool VCBMode;


        public BackupExecutor(string startuppath, BackupSet target)
        {
            this._targetBackup = target;
            this._startupPath = startuppath;
        }

        /// <summary>
        /// Blocks until no other set is running. A set counts as blocking when it has a different
        /// UniqueID, status InProgress and a start mode other than ASAP, so ASAP sets never hold
        /// this one back. The check repeats every 30 minutes with no upper bound.
        /// </summary>
        public void WaitForGreenLight()
        {
            // Localization is initialized against this assembly before any localized text is
            // requested.
            LocalizationManager.Instance.Initialize(this.GetType().Assembly);

            while (true)
            {
                // Each poll fetches every set from the service again, so status changes made by
                // other executors show up on the next poll.
                var sets = CaldeTiaServiceClient.Instance.GetBackupSets();
                var working = sets.Where(x => x.UniqueID != this._targetBackup.UniqueID && x.Status == BackupOperationResult.InProgress && x.Schedule.StartMode != BackupSetStartMode.ASAP).ToList();

                if (working.Count == 0)
                {
                    return;
                }

                // Only the first blocking set is named in the log message.
                MessageManager.Instance.Send(this, working[0].Type + " job '" + working[0].Name + "' still running. Idling " + _targetBackup.Type + " job '" + this._targetBackup.Name + "' 30 minutes until green light.");
                Thread.Sleep(new TimeSpan(0, 30, 0));
            }
        }

        /// <summary>
        /// Drives one whole execution. The set is validated and its schedule state saved, then the
        /// environment and run GUID are prepared. CreateBackupQueue must run before the watchdog
        /// thread starts, because it creates that thread. The dispatch loop runs until the queue
        /// drains or a stop signal arrives, followed by ShutDown, CleanUp, the dedup restore and
        /// End, in that order.
        /// </summary>
        public void Run()
        {
            _localString = _targetBackup.Type.ToString().ToUpper();

            MessageManager.Instance.Send(this, LocalizationManager.Instance.GetString(this._localString + "_START"));

            CaldeTiaServiceClient.Instance.CloseMachineHandles();

            var signals = CaldeTiaServiceClient.Instance.GetInstanceSignals(
                SignalTargetType.Backup,
                SignalType.Stop,
                this._targetBackup.UniqueID);

            // A proxy taken from the service configuration is applied before any further network
            // work. The message is logged only when SetupProxyServer returns true.
            if (Proxies.SetupProxyServer(CaldeTiaServiceClient.Instance.GetProxyConfig()))
            {
                MessageManager.Instance.Send(this, LocalizationManager.Instance["PROXY_CONFIG"]);
            }

            if (_targetBackup == null)
            {
                MessageManager.Instance.Send(this, LocalizationManager.Instance.GetString("BACKUP_NOTFOUND"));
                return;
            }

            // A disabled set is not run. Its status goes back to NeverStarted, the run GUID is
            // cleared and the set is saved, so it no longer shows as running.
            if (_targetBackup.Disabled)
            {
                _targetBackup.Schedule.Status = BackupOperationResult.NeverStarted;
                _targetBackup.BackupRunGUID = string.Empty;
                CaldeTiaServiceClient.Instance.SaveBackupSet(_targetBackup, true);
                MessageManager.Instance.Send(this, LocalizationManager.Instance["BACKUP_DISABLED"]);
                return;
            }

            // A single-run set disables itself here. The flag reaches the service with a later
            // SaveBackupSet call, so the set is not started again.
            if (_targetBackup.SingleRun)
            {
                _targetBackup.Disabled = true;
            }

            // The start time is stamped before the environment checks, so even an early failure
            // gives the report mail both a start and an end time.
            this._targetBackup.StartDateCheck = DateTime.Now;
            this._targetBackup.Schedule.LastRun = DateTime.Now;

            // On-demand sets still follow the day plan. If today's run mode is None, the set is
            // reset to NeverStarted and saved without running anything. Otherwise it is marked
            // InProgress here, while other start modes keep the status they already have.
            if (_targetBackup.Schedule.StartMode == BackupSetStartMode.OnDemand)
            {
                DayRunMode mode = _targetBackup.Schedule.Days.GetDateRunmode(DateTime.Now);

                if (mode == DayRunMode.None)
                {
                    MessageManager.Instance.Send(this, LocalizationManager.Instance["BACKUP_NOT_TODAY"]);
                    _targetBackup.Schedule.Status = BackupOperationResult.NeverStarted;
                    CaldeTiaServiceClient.Instance.SaveBackupSet(_targetBackup, true);
                    return;
                }

                _targetBackup.Schedule.Status = BackupOperationResult.InProgress;
            }

            // Any exception here ends the run through CleanUp and End, with the exception text as
            // the fatal message that also appears in the report mail.
            try
            {
                if (!Debugger.IsAttached)
                {
                    this.EnsureEnvironment();
                }
            }
            catch (Exception ex)
            {
                MessageManager.Instance.Send(MessageType.Error, this, ex.Message);
                this.CleanUp();
                this.End(ex.Message);
                return;
            }

            // The run GUID is three non-negative random ints joined by underscores, for example
            // "123_456_789".
            Random random = new Random(Environment.TickCount);

            this._targetBackup.BackupRunGUID = random.Next(0, int.MaxValue) + "_"
                + random.Next(0, int.MaxValue) + "_"
                + random.Next(0, int.MaxValue);

            MessageManager.Instance.Send(this, "Marking backupset as '" + this._targetBackup.BackupRunGUID + "'");

            // The set's thread count is capped by the license. For example, a set asking for 8
            // threads with MaxCopyThreads 4 runs 4 slots and logs MAX_THREADS_DOWN.
            int maxThreads = _targetBackup.Source.MaximumThreads;

            if (maxThreads > CaldeTiaServiceClient.Instance.GetLicenseData().MaxCopyThreads)
            {
                maxThreads = CaldeTiaServiceClient.Instance.GetLicenseData().MaxCopyThreads;
                MessageManager.Instance.Send(MessageType.Event, this, LocalizationManager.Instance.GetStringFormat("MAX_THREADS_DOWN", maxThreads));
            }

            this._backupThreads = new Thread[maxThreads];

            try
            {
                MessageManager.Instance.Send(this, LocalizationManager.Instance["EXECUTOR_CREATE_QUEUE"]);
                this.CreateBackupQueue();
                // The progress maximum is the queue length at this point, before any retry adds
                // entries back.
                _Progress = CaldeTiaServiceClient.Instance.UpdateTaskProgress(this._targetBackup, _operationsQueue.Count);
                this.UpdateProgress(0);
            }
            catch (Exception ex)
            {
                MessageManager.Instance.Send(MessageType.Error, this, ex.Message);
                this.CleanUp();
                this.End(ex.Message);
                return;
            }

            this._foldersWatchdog.Start();
            // One call saves the run GUID, the start times, the schedule status and any SingleRun
            // disable.
            CaldeTiaServiceClient.Instance.SaveBackupSet(this._targetBackup, true);

            // Back up Virtual Machine.
            bool fatalerror = false;
            // Stop signals are polled at most once per minute, counted from this time.
            DateTime lastSignalCheck = DateTime.Now;
            // Sized to the slot count, so ThreadIndex i addresses the same entry in both arrays.
            this._runningShards = new IBackupShard[this._backupThreads.Length];

            if (!this.VCBMode)
            {
                this.VCBMode = this._targetBackup.ForceVCB;

                if (VCBMode)
                {
                    MessageManager.Instance.Send(MessageType.Event, this, "VCBMounter mode has been enabled. Forcing unmanaged backup execution.");
                }
            }

            // The certificate-verification value is written under both the 32-bit and the 64-bit
            // registry views, so it exists in each.
            this.DisableSSLVerify(RegistryView.Registry32);
            this.DisableSSLVerify(RegistryView.Registry64);

            // Rebuilds clone.config and the temp folder in the startup path before any shard
            // starts.
            this.PushConfig();

            // Lazy dedup mode stays on for the run and is restored after ShutDown and CleanUp.
            if (this._targetBackup.ForceLazyDedup)
            {
                DedupModeSetter.SetSleepingDedupMode();
            }

            // Time of the last idle message. While free slots wait for running operations to
            // finish, the idle notice is logged at most every 30 minutes.
            var idleReported = DateTime.Now;

            // Each pass visits every slot. A free slot adds to available and, if something is
            // queued, may receive the next runnable operation. The loop ends only when a pass
            // finds every slot free and nothing queued. For example, with 4 slots, available
            // reaches 4 only if no slot is busy and nothing was dispatched in that pass.
            while (true)
            {
                int available = 0;

                for (int i = 0; i < maxThreads; i++)
                {
                    if (this._backupThreads[i] == null)
                    {
                        available++;

                        if (this._operationsQueue.Count == 0)
                        {
                            var now = DateTime.Now;

                            var idle = now.Subtract(idleReported);

                            if (idle.TotalMinutes > 30)
                            {
                                MessageManager.Instance.Send(MessageType.Diagnostic, this, "Executor idling. Waiting for last operations to complete.");
                                idleReported = DateTime.Now;
                            }
                        }
                        else
                        {
                            // Returns -1 when every queued operation targets a machine that is
                            // busy in another slot or not idle or failed. The slot then stays free
                            // until a later pass.
                            int possibleIndex = this.GetNextPossibleOperationIndex();

                            if (possibleIndex != -1)
                            {
                                BackupOperation op;

                                // Removal happens under the lock because OnShardBackupFinished can
                                // add retried operations to the same list from a shard thread.
                                lock (_lockTrheads)
                                {
                                    op = this._operationsQueue[possibleIndex];
                                    this._operationsQueue.RemoveAt(possibleIndex);
                                }

                                IBackupShard shard = null;

                                // Operations that carry a plugin run in a PluginBackupShard, and
                                // disk operations run in a BackupShard.
                                if (op.Plugin != null)
                                {
                                    shard = new PluginBackupShard();
                                }
                                else
                                {
                                    shard = new BackupShard();
                                }

                                shard.VCBMode = this.VCBMode;
                                shard.StartPath = this._startupPath;
                                shard.Operation = op;
                                shard.ThreadIndex = i;
                                shard.Backup = this._targetBackup;
                                shard.UniqueId = op.UniqueID;
                                // This handler is what frees the slot and records or requeues the
                                // operation. Without it the slot would stay busy, and the loop
                                // could end only through a stop signal.
                                shard.BackupFinished += this.OnShardBackupFinished;
                                this._runningShards[i] = shard;
                                this._backupThreads[i] = new Thread(shard.Run);
                                this._backupThreads[i].Start();
                                // Resetting available keeps the end check from firing in a pass
                                // that just started work. The 30-second pause spaces out shard
                                // starts and runs inside the slot loop.
                                available = 0;
                                Thread.Sleep(new TimeSpan(0, 0, 30));
                            }
                        }
                    }
                }

                // Ending needs both conditions, all slots free and nothing queued, because a
                // finishing shard may have just requeued a retry.
                if (available == maxThreads)
                {
                    if (this._operationsQueue.Count == 0)
                    {
                        break;
                    }
                }

                Thread.Sleep(new TimeSpan(0, 0, 30));

                // A pending Stop signal for this set ends the loop with fatalerror set, which
                // makes ShutDown abort the running threads.
                if (DateTime.Now.Subtract(lastSignalCheck).TotalMinutes >= 1)
                {
                    if (
                        CaldeTiaServiceClient.Instance.GetInstanceSignals(
                            SignalTargetType.Backup,
                            SignalType.Stop,
                            this._targetBackup.UniqueID).Count != 0)
                    {
                        MessageManager.Instance.Send(MessageType.Event, this, "Stop request received. Starting shutdown of current execution.");
                        fatalerror = true;
                        break;
                    }

                    lastSignalCheck = DateTime.Now;
                }
            }

            // ShutDown does nothing unless a stop was requested. CleanUp then removes the folders
            // of failed or cancelled operations before End reports them.
            this.ShutDown(fatalerror);
            this.CleanUp();

            if (this._targetBackup.ForceLazyDedup)
            {
                DedupModeSetter.RestoreDedupMode();
            }

            this.End(string.Empty);
            MessageManager.Instance.Send(this, LocalizationManager.Instance.GetString("BACKUP_END"));
        }

        /// <summary>
        /// Returns the index of the first queued operation that can start now, or -1. An operation
        /// is skipped while a running shard works on the same VirtualMachineGUID, and also when the
        /// service reports its machine in a state other than NormalIdle or Failed. The lock is held
        /// through the state queries, so shard completions wait until the scan ends.
        /// </summary>
        private int GetNextPossibleOperationIndex()
        {
            lock (_lockTrheads)
            {
                for (int i = 0; i < _operationsQueue.Count; i++)
                {
                    bool agentused = false;

                    for (int j = 0; j < _runningShards.Length; j++)
                    {
                        if (_runningShards[j] != null)
                        {
                            if (_runningShards[j].Operation.VirtualMachineGUID == _operationsQueue[i].VirtualMachineGUID)
                            {
                                agentused = true;
                                break;
                            }
                        }
                    }

                    if (!agentused)
                    {
                        var state = CaldeTiaServiceClient.Instance.GetVirtualMachineState(_operationsQueue[i].VirtualMachineID);

                        if (state.Current == VMachineStatusType.NormalIdle ||
                            state.Current == VMachineStatusType.Failed)
                        {
                            return i;
                        }
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// The config file is deleted and rewritten and the temp folder dropped on every run, so
        /// each run starts with exactly these settings.
        /// </summary>
        private void PushConfig()
        {
            var configfile = Path.Combine(this._startupPath, "clone.config");

            Files.Delete(configfile);

            var tempDir = Path.Combine(this._startupPath, "temp");

            Folders.DropFolder(tempDir);

            // Each line is a key=value pair. tmpDirectory is quoted and points at the folder
            // dropped above.
            File.WriteAllLines(configfile,
                new[]
                {
                    "tmpDirectory=\"" + tempDir + "\"",
                    "vixDiskLib.transport.LogLevel=3",
                    "vixDiskLib.disklib.EnableCache=0",
                    "vixDiskLib.nfc.AcceptTimeoutMs=180000",
                    "vixDiskLib.nfc.RequestTimeoutMs=180000",
                    "vixDiskLib.nfc.ReadTimeoutMs=180000",
                    "vixDiskLib.nfc.WriteTimeoutMs=180000",
                    "vixDiskLib.nfcFssrvr.TimeoutMs=180000",
                    "vixDiskLib.nfcFssrvrWrite.TimeoutMs=180000"
                });
        }

        /// <summary>
        /// Only a stop request needs work here, because after a normal loop exit every slot is
        /// already free. Each live thread is aborted, with any exception from Abort ignored, and
        /// then its shard's Stop is called.
        /// </summary>
        private void ShutDown(bool stoprequested)
        {
            if (!stoprequested)
            {
                return;
            }

            for (int i = 0; i < this._backupThreads.Length; i++)
            {
                if (this._backupThreads[i] != null)
                {
                    try
                    {
                        this._backupThreads[i].Abort();
                    }
                    catch
                    {
                    }

                    this._runningShards[i].Stop();
                }
            }
        }

        /// <summary>
        /// Pushes the new count to the service and saves the set with a fresh LastUpdateDate, so
        /// each completed operation costs two service calls.
        /// </summary>
        private void UpdateProgress(int progress)
        {
            _Progress.Progress = progress;

            MessageManager.Instance.Send(this, "Updating backup progress to " + _Progress.Progress + "/" + _Progress.Max);
            CaldeTiaServiceClient.Instance.UpdateTaskProgress(_Progress);
            _targetBackup.LastUpdateDate = DateTime.Now;
            CaldeTiaServiceClient.Instance.SaveBackupSet(this._targetBackup, true);
        }

        /// <summary>
        /// Finishes the run for both normal and error exits. Backup sets wait one minute first.
        /// Then the watchdog is aborted, the end time and publishing countdown are updated, the
        /// schedule state is reset or the set deleted, progress is cleared, the report mail is
        /// built and the audits are sent.
        /// </summary>
        private void End(string fatalerrormessage)
        {
            if (_targetBackup.Type == TargetElementType.Backup)
            {
                Thread.Sleep(60000);
            }

            if (this._foldersWatchdog != null)
            {
                this._foldersWatchdog.Abort();
            }

            if (_targetBackup == null)
            {
                return;
            }

            this._targetBackup.EndDateCheck = DateTime.Now;

            // The publishing counter counts down once per run and refills when it reaches zero.
            // With PublishFrequency 3 the values go 3, 2, 1, 0, then back to 3.
            if (_targetBackup.Publishing.CurrentPublishFrequency > 0)
            {
                _targetBackup.Publishing.CurrentPublishFrequency--;
            }
            else
            {
                _targetBackup.Publishing.CurrentPublishFrequency = _targetBackup.Publishing.PublishFrequency;
            }

            // ASAP sets are removed after their one execution. Other sets are reset to
            // NeverStarted with an empty run GUID and saved for their next schedule.
            if (this._targetBackup.Schedule.StartMode == BackupSetStartMode.ASAP)
            {
                CaldeTiaServiceClient.Instance.DeleteBackupSet(_targetBackup);
            }
            else
            {
                CalculateExecutionStatistic(_targetBackup);
                _targetBackup.Schedule.Status = BackupOperationResult.NeverStarted;

                MessageManager.Instance.Send(this, "Emptying single run GUID.");
                _targetBackup.BackupRunGUID = string.Empty;

                CaldeTiaServiceClient.Instance.SaveBackupSet(_targetBackup, true);
            }

            CaldeTiaServiceClient.Instance.ClearTaskProgress(_Progress);

            // The fatal message is empty on a normal finish, which the report treats as no fatal
            // error.
            this.CreateReportEmail(fatalerrormessage);

            var nodes = CaldeTiaServiceClient.Instance.GetInfrastructureNodes();

            // Four audits are sent: failed and successful counts for each of the two technologies.
            // A group with no matching results sends nothing.
            this.Audit(nodes, BackupOperationResult.Failed, NodeTechnology.HyperV);
            this.Audit(nodes, BackupOperationResult.Successful, NodeTechnology.HyperV);

            this.Audit(nodes, BackupOperationResult.Failed, NodeTechnology.VMWare);
            this.Audit(nodes, BackupOperationResult.Successful, NodeTechnology.VMWare);
        }

        /// <summary>
        /// Counts this run's results with the given outcome on nodes of the given technology and
        /// sends one audit token for them. If a result's NodeId matches no node, First throws and
        /// the catch drops the whole audit for this group. The token type is the technology's
        /// success or failure type, chosen by whether the first matching operation ran in Active
        /// mode. SourceFailed carries the outcome itself.
        /// </summary>
        private void Audit(List<InfrastructureNode> nodes, BackupOperationResult finalresult, NodeTechnology technology)
        {
            try
            {
                IEnumerable<BackupOperation> auditOps =
                    this._resultOperations.Where(
                        x => x.Result == finalresult
                             && nodes.Where(n => n.UniqueID == x.NodeId).First().Technology == technology);

                AuditTypes successAuditType = AuditTypes.None;
                AuditTypes failAuditType = AuditTypes.None;

                if (technology == NodeTechnology.HyperV)
                {
                    successAuditType = AuditTypes.HyperV_Successfull_Op;
                    failAuditType = AuditTypes.HyperV_Failed_Op;
                }
                else
                {
                    successAuditType = AuditTypes.VMW_Successfull_Backup;
                    failAuditType = AuditTypes.VMW_Failed_Backup;
                }

                if (auditOps.Any())
                {
                    CaldeTiaServiceClient.Instance.Audit(
                        new AuditToken
                        {
                            Type = auditOps.First().RunMode == DayRunMode.Active ? successAuditType : failAuditType,
                            Source = CaldeTiaServiceClient.Instance.GetLicenseData().Serial,
                            Value = auditOps.Count(),
                            SourceFailed = finalresult == BackupOperationResult.Failed,
                        });
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deletes the target folder of each failed or cancelled operation of this set, first its
        /// top-level files and then the folder itself. Errors for one operation, such as a folder
        /// that still holds subfolders or is already gone, are ignored and the next operation is
        /// tried.
        /// </summary>
        private void CleanUp()
        {
            foreach (var op in this._resultOperations)
            {
                if (op.ParentID == this._targetBackup.UniqueID)
                {
                    if (op.Result == BackupOperationResult.Failed || op.Result == BackupOperationResult.Canceled)
                    {
                        try
                        {
                            foreach (string file in Directory.GetFiles(op.TargetFolder))
                            {
                                File.Delete(file);
                            }

                            Directory.Delete(op.TargetFolder);
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the shard's thread when the shard ends. On a set with AutoRetry, a failed
        /// operation has its folder dropped and recreated and goes back to the end of the queue,
        /// until its third failure records it as failed and drops its folder. Every other outcome
        /// is recorded as it is. The slot is then freed so the loop can reuse it.
        /// </summary>
        private void OnShardBackupFinished(object sender, EventArgs e)
        {
            // Stays true when the operation is done for good. Only then does progress advance, so
            // a retried operation is counted once.
            bool spent = true;

            BackupOperation op = ((IBackupShard)sender).Operation;

            // Handling backup retry
            if (op.Result == BackupOperationResult.Failed && this._targetBackup.AutoRetry)
            {
                op.RetryCount += 1;

                // RetryCount is raised before the test, so the operation runs at most three times:
                // failures one and two requeue it, and failure three gives up.
                if (op.RetryCount >= 3)
                {
                    // This operation has failed more than 3 time, adding the operation as-is to the list and forgetting it
                    MessageManager.Instance.Send(this, "Backup failed. Reached 3 retry. Giving up.");

                    lock (BackupExecutor._lockTrheads)
                    {
                        this._resultOperations.Add(op);
                    }

                    Folders.DropFolder(op.TargetFolder);
                }
                else
                {
                    // The folder is dropped and recreated so the retry starts from an empty
                    // target.
                    Folders.DropFolder(op.TargetFolder);
                    Folders.EnsureFolder(op.TargetFolder);
                    spent = false;
                    MessageManager.Instance.Send(this, op.AddNote("Backup failed. Enqueueing automatic retry number " + op.RetryCount));

                    lock (BackupExecutor._lockTrheads)
                    {
                        this._operationsQueue.Add(op);
                    }
                }
            }
            else
            {
                // Adding to the list the result of the operation
                lock (BackupExecutor._lockTrheads)
                {
                    this._resultOperations.Add(op);
                }
            }

            // The slot is freed only after the result is recorded. So when the loop sees every
            // slot free and an empty queue, each operation is already in _resultOperations or back
            // in the queue.
            lock (BackupExecutor._lockTrheads)
            {
                this._backupThreads[((IBackupShard)sender).ThreadIndex] = null;
                this._runningShards[((IBackupShard)sender).ThreadIndex] = null;
            }

            if (spent)
            {
                lock (BackupExecutor._lockTrheads)
                {
                    this.UpdateProgress(this._Progress.Progress + 1);
                }
            }
        }

        private bool MachineShardIsRunning()
        {
            return false;
        }

        /// <summary>
        /// Builds the HTML report for the run and enqueues it with the service. The mailing mode is
        /// checked first: Never sends nothing, and OnError sends nothing for an OK state but still
        /// sends for cancelled, incomplete or failed runs. The body joins template parts in order:
        /// the header, then for each node a host header followed by one item per operation with its
        /// notes, a fatal section when there is a fatal message, and the footer.
        /// </summary>
        private void CreateReportEmail(string fatalerrormessage)
        {
            string result = this.GetRelevantState(fatalerrormessage);

            if (_targetBackup.AlertMailing.Mode == MailingMode.Never)
            {
                MessageManager.Instance.Send(this, LocalizationManager.Instance.GetString("MAILING_NEVER"));
                return;
            }

            if (_targetBackup.AlertMailing.Mode == MailingMode.OnError &&
                result == LocalizationManager.Instance["OperationResult.OK"])
            {
                MessageManager.Instance.Send(this, LocalizationManager.Instance.GetString("MAILING_ONERROR"));
                return;
            }

            var templateparts = CaldeTiaServiceClient.Instance.GetMailTemplateParts();

            // Without template parts no mail is built, since every section below is looked up by
            // key.
            if (templateparts.Count == 0)
            {
                MessageManager.Instance.Send(MessageType.Event, this, "No variables found for mailing template build. No e-mail is going to be created.");
                return;
            }

            var licenseInfo = CaldeTiaServiceClient.Instance.GetLicenseData();

            var pending = new PendingMail();

            pending.Server = (MailServer)_targetBackup.AlertMailing.Server.Clone();

            string destinations = string.Empty;

            // Any exception while collecting recipients falls back to the license e-mail address,
            // added after whatever recipients were already in the list.
            try
            {
                if (!string.IsNullOrEmpty(_targetBackup.AlertMailing.Recipients))
                {
                    // Blank recipient entries are skipped. destinations only feeds the log
                    // message.
                    foreach (string x in _targetBackup.AlertMailing.GetAllRecipients())
                    {
                        if (x.Trim().Length == 0)
                        {
                            continue;
                        }

                        pending.To.Add(x);
                        destinations += "[" + x + "]";
                    }
                }
                else
                {
                    pending.To.AddRange(_targetBackup.AlertMailing.Server.GetAllRecipients());
                    destinations += "[" + _targetBackup.AlertMailing.Server.DefaultRecipient + "]";
                }
            }
            catch
            {
                pending.To.Add(licenseInfo.Email);
            }

            // @type is a placeholder that the lines below fill from the set type.
            pending.Subject = "[" + result + "] CaldeTia @type " + this._targetBackup.Name + " - " + licenseInfo.InstanceName + " on " + Environment.MachineName;

            if (_targetBackup.Type == TargetElementType.Backup)
            {
                pending.Subject = pending.Subject.Replace("@type", "Backup");
            }
            else
            {
                pending.Subject = pending.Subject.Replace("@type", "Disaster Recovery Staging");
            }

            StringBuilder builder = new StringBuilder();

            builder.Append(ResolveVariables(templateparts["MAIL_TEMPLATE_HEADER"], null, string.Empty));

            var nodes = CaldeTiaServiceClient.Instance.GetInfrastructureNodes();

            // 0 means no host section is open yet, so the first node gets no list-end part before
            // its header.
            int lastNodeId = 0;

            string agentprefix = string.Empty;

            // Sorting by node means each host section is written once. Within a node, StartDate -
            // EndDate is the negative duration, so longer operations come first: a 40-minute
            // operation (-40) comes before a 5-minute one (-5).
            foreach (var operation in this._resultOperations.OrderBy(x => x.NodeId).ThenBy(x => x.StartDate - x.EndDate).ToList())
            {
                if (operation.NodeId != lastNodeId)
                {
                    if (lastNodeId != 0)
                    {
                        builder.Append(templateparts["MAIL_TEMPLATE_LIST_END"]);
                    }

                    var node = nodes.Where(x => x.UniqueID == operation.NodeId).First();

                    agentprefix = string.Empty;

                    // Desktop agent nodes use the template parts whose keys start with AGENT_, for
                    // the host header and for every item and notes part under it.
                    if (node.Technology == NodeTechnology.DesktopAgent)
                    {
                        agentprefix = "AGENT_";
                    }

                    builder.Append(ResolveVariables(templateparts[agentprefix + "MAIL_TEMPLATE_HOST_HEADER"], null, node));
                    lastNodeId = operation.NodeId;
                }

                // Only operations of this set produce item rows; other operations still open a
                // host section.
                if (operation.ParentID == this._targetBackup.UniqueID)
                {
                    switch (operation.Result)
                    {
                        case BackupOperationResult.Successful:
                            {
                                if (operation.Skipped)
                                {
                                    builder.Append(ResolveVariables(templateparts[agentprefix + "MAIL_TEMPLATE_ITEM_SUCCESS_SKIPPED"], operation, string.Empty));
                                }
                                else
                                {
                                    builder.Append(ResolveVariables(templateparts[agentprefix + "MAIL_TEMPLATE_ITEM_SUCCESS"], operation, string.Empty));
                                }

                                break;
                            }

                        // Failed and cancelled items receive the fatal message so it can stand in
                        // for a missing result text.
                        case BackupOperationResult.Failed:
                            builder.Append(ResolveVariables(templateparts[agentprefix + "MAIL_TEMPLATE_ITEM_FAIL"], operation, fatalerrormessage));
                            break;
                        case BackupOperationResult.Canceled:
                            builder.Append(ResolveVariables(templateparts[agentprefix + "MAIL_TEMPLATE_ITEM_CANCEL"], operation, fatalerrormessage));
                            break;
                    }

                    // Optional notes are included only when the mailing settings ask for them, and
                    // mandatory notes always are. Both kinds are merged, sorted by creation date
                    // and rendered as an HTML list in place of @notes.
                    List<LogEntry> notes = new List<LogEntry>();

                    if (operation.Notes != null)
                    {
                        if (operation.Notes.Count != 0)
                        {
                            if (_targetBackup.AlertMailing.IncludeNotes)
                            {
                                foreach (var z in operation.Notes)
                                {
                                    notes.Add(z);
                                }
                            }
                        }
                    }

                    if (operation.MandatoryNotes != null)
                    {
                        if (operation.MandatoryNotes.Count != 0)
                        {
                            foreach (var z in operation.MandatoryNotes)
                            {
                                notes.Add(z);
                            }
                        }
                    }

                    if (notes.Count != 0)
                    {
                        string n = "<ul>";

                        foreach (var z in notes.OrderBy(c => c.CreationDate))
                        {
                            n += "<li>" + z.CreationDate.ToString("dd/MM/yyyy HH:mm:ss") + " - " + z.Text + "</li>";
                        }

                        n += "</ul>";

                        builder.Append(templateparts[agentprefix + "MAIL_TEMPLATE_ITEM_NOTES"].Replace("@notes", n));
                    }
                }
            }

            if (fatalerrormessage.Length != 0)
            {
                builder.Append(templateparts["MAIL_TEMPLATE_FATAL"].Replace("@message", fatalerrormessage));
            }

            builder.Append(ResolveVariables(templateparts["MAIL_TEMPLATE_FOOTER"], null, string.Empty));
            pending.Body = builder.ToString();

            // With a debugger attached, the body is also written to mail.html in the startup path.
            if (Debugger.IsAttached)
            {
                File.WriteAllText(Path.Combine(this._startupPath, "mail.html"), pending.Body);
            }

            // A failure to enqueue the mail is logged as a warning and does not fail End.
            try
            {
                CaldeTiaServiceClient.Instance.EnqueueEmail(pending);
                MessageManager.Instance.Send(this, LocalizationManager.Instance.GetStringFormat("EXECUTOR_MAIL_DONE", destinations));
            }
            catch (Exception ex)
            {
                MessageManager.Instance.Send(MessageType.Warning, this, LocalizationManager.Instance.GetStringFormat("EXECUTOR_MAIL_FAIL", ex.ToString()));
            }
        }

        /// <summary>
        /// Fills the disk-chart placeholders for the drive of the target folder. Widths are whole
        /// percentages, found by dividing by one hundredth of the drive size. For a 1000-byte drive
        /// with 300 free and 200 written by this run: used is 500, the used width is 50, the backup
        /// width is 20, and the free width is 100 - (50 + 20) = 30. Any exception in the drive
        /// block, including a drive under 100 bytes whose hundredth is 0, sets every placeholder to
        /// NA or 0.
        /// </summary>
        private string CreateDiskChart(string text)
        {
            //Computing share storage stats
            long freespace = 0;
            long totalspace = 0;
            // Size written by this run: the top-level files in the folder of every successful
            // operation.
            long sizefrombackup = this._resultOperations.Where(x => x.Result == BackupOperationResult.Successful).Sum(x => Directory.GetFiles(x.TargetFolder).Sum(p => new FileInfo(p).Length));

            if (_targetBackup.Type == TargetElementType.Backup)
            {
                text = text.Replace("@foldertype", "Target Folder");
            }
            else
            {
                text = text.Replace("@foldertype", "Staging Folder");
            }

            text = text.Replace("@foldertarget", _targetBackup.Target.Folder);

            try
            {
                DriveInfo drive = new DriveInfo(Path.GetPathRoot(_targetBackup.Target.Folder));
                freespace = drive.AvailableFreeSpace;
                totalspace = drive.TotalSize;
                text = text.Replace("@freespace", UserDataPresenter.GetSize(freespace));
                text = text.Replace("@totalspace", UserDataPresenter.GetSize(totalspace));

                // used leaves out this run's data, so the chart shows other usage, this backup and
                // free space as separate segments.
                long used = totalspace - freespace - sizefrombackup;

                long wused = (used / (totalspace / 100));

                text = text.Replace("@usedwidth", wused.ToString());

                long wbackup = sizefrombackup / (totalspace / 100);

                text = text.Replace("@usedbackupwidth", wbackup.ToString());

                if (wbackup == 0)
                {
                    text = text.Replace("@usedcontent", string.Empty);
                }
                else
                {
                    text = text.Replace("@usedcontent", "&nbsp;");
                }

                wused = 100 - (((used) / (totalspace / 100)) + ((sizefrombackup) / (totalspace / 100)));
                text = text.Replace("@freewidth", wused.ToString());

                if (wused == 0)
                {
                    text = text.Replace("@freecontent", string.Empty);
                }
                else
                {
                    text = text.Replace("@freecontent", "&nbsp;");
                }

                text = text.Replace("@occupy", UserDataPresenter.GetSize(sizefrombackup));
            }
            catch
            {
                MessageManager.Instance.Send(this, "Failed to get drive info for " + _targetBackup.Target.Folder + ". DiskChart may display inaccurate data.");
                text = text.Replace("@freespace", "NA");
                text = text.Replace("@totalspace", "NA");
                text = text.Replace("@usedwidth", "0");
                text = text.Replace("@usedbackupwidth", "0");
                text = text.Replace("@usedcontent", string.Empty);
                text = text.Replace("@freewidth", "0");
                text = text.Replace("@freecontent", string.Empty);
                text = text.Replace("@occupy", "NA");
            }

            text = text.Replace("@backupname", this._targetBackup.Name);

            return text;
        }

        /// <summary>
        /// The argument type decides the overload: calls passing a string give a fatal message, and
        /// calls passing an InfrastructureNode give a node.
        /// </summary>
        private string ResolveVariables(string text, BackupOperation operation, string fatalerrormessage)
        {
            return ResolveVariables(text, operation, null, fatalerrormessage);
        }

        private string ResolveVariables(string text, BackupOperation operation, InfrastructureNode node)
        {
            return ResolveVariables(text, operation, node, string.Empty);
        }

        private string ResolveVariables(string text, BackupOperation operation, InfrastructureNode node, string fatalerrormessage)
        {
            text = text.Replace("@licensetype", CaldeTiaServiceClient.Instance.GetLicenseData().TypeName);

            if (node != null)
            {
                text = text.Replace("@hostname", node.Name);
                text = text.Replace("@hostproduct", node.Technology.ToString());

                // Only the two technologies handled here set @producttype and @executiontype; for
                // any other technology those placeholders stay as written.
                if (node.Technology == NodeTechnology.VMWare)
                {
                    text = text.Replace("@producttype", node.IsLimitedLicense ? "Free Version" : "Full");
                    text = text.Replace("@executiontype", node.IsLimitedLicense ? "VCB" : "API");
                }
                else if (node.Technology == NodeTechnology.HyperV)
                {
                    text = text.Replace("@producttype", "V2");
                    text = text.Replace("@executiontype", node.IsLocalHost ? "On-Host" : "Off-Host");
                }

                return text;
            }

            if (operation == null)
            {
                text = text.Replace("@backupname", this._targetBackup.Name);
                // @backuptype is the day run mode that the schedule gives for the start date.
                text = text.Replace("@backuptype", this._targetBackup.Schedule.Days.GetDateRunmode(this._targetBackup.StartDateCheck).ToString());
                text = text.Replace("@backupstartdate", this._targetBackup.StartDateCheck.ToString("dd/MM/yyyy"));
                text = text.Replace("@backupstarttime", this._targetBackup.StartDateCheck.ToString("HH:mm"));
                text = text.Replace("@backupenddate", this._targetBackup.EndDateCheck.ToString("dd/MM/yyyy"));
                text = text.Replace("@backupendtime", this._targetBackup.EndDateCheck.ToString("HH:mm"));
                text = text.Replace("@backupduration", UserDataPresenter.GetTimeLapse(this._targetBackup.EndDateCheck.Subtract(this._targetBackup.StartDateCheck)));
                text = text.Replace("@runnermachine", Environment.MachineName);
                text = text.Replace("@runneros", Environment.OSVersion.ToString());
                text = text.Replace("@runneruser", Environment.UserDomainName + "\\" + Environment.UserName);
                text = text.Replace("@currentdate", DateTime.Now.ToString("dd/MM/yyyy") + " " + DateTime.Now.ToString("HH:mm"));
                text = text.Replace("@executorversion", CaldeTiaServiceClient.Instance.GetInstanceConfiguration().RunningVersion);

                if (_targetBackup.Type == TargetElementType.Backup)
                {
                    text = text.Replace("@type", "Backup");
                }
                else if (_targetBackup.Type == TargetElementType.DisasterRecovery)
                {
                    text = text.Replace("@type", "Disaster Recovery");
                }

                // Every result that is not Successful counts as failed here, cancellations
                // included.
                float totalsize = 0;
                int fails = 0;
                int ok = 0;

                foreach (var op in this._resultOperations)
                {
                    // FilesTotalSize is summed as kilobytes, matching the GetSizeFromKB call below
                    // and the times-1024 conversion used for throughput.
                    totalsize += op.FilesTotalSize;

                    if (op.Result == BackupOperationResult.Successful)
                    {
                        ok++;
                    }
                    else
                    {
                        fails++;
                    }
                }

                text = text.Replace("@machinescount", this._resultOperations.Count.ToString());
                text = text.Replace("@successcount", ok.ToString());
                text = text.Replace("@failedcount", fails.ToString());
                text = text.Replace("@warncount", "0");
                text = text.Replace("@threads", this._targetBackup.Source.MaximumThreads.ToString());

                if (this._resultOperations.Count != 0)
                {
                    // The data center line comes from the first recorded result only.
                    text = text.Replace("@datacenter", this._resultOperations[0].DataCenterProductLine);
                }
                else
                {
                    text = text.Replace("@datacenter", "Not yet determined.");
                }

                if (this._targetBackup.Type == TargetElementType.DisasterRecovery)
                {
                    text = text.Replace("@history", "NA");
                }
                else
                {
                    switch (this._targetBackup.Target.HistoryMode)
                    {
                        case HistoryModeEnum.None:
                            text = text.Replace("@history", "None (Rolling)");
                            break;

                        case HistoryModeEnum.DateTime:
                            // A retention of exactly 100000 days is shown as Forever.
                            if (this._targetBackup.Target.RemoveIfOlderThanDays == 100000)
                            {
                                text = text.Replace("@history", "Forever.");
                            }
                            else
                            {
                                text = text.Replace("@history", this._targetBackup.Target.RemoveIfOlderThanDays + " Days.");
                            }

                            break;
                        case HistoryModeEnum.Number:
                            text = text.Replace("@history", "Last " + this._targetBackup.Target.KeepOnly + " Backup.");
                            break;
                    }
                }

                text = text.Replace("@filesdetail", UserDataPresenter.GetSizeFromKB(totalsize));

                switch (this._targetBackup.Schedule.StartMode)
                {
                    case BackupSetStartMode.ASAP:
                        text = text.Replace("@scheduling", "User Request");
                        break;

                    case BackupSetStartMode.OnDemand:
                        text = text.Replace("@scheduling", "On Demand Job");
                        break;
                    case BackupSetStartMode.OnSchedule:
                        text = text.Replace("@scheduling", "Start at " + this._targetBackup.Schedule.StartHour + ":" + this._targetBackup.Schedule.StartMinute);
                        break;
                    case BackupSetStartMode.OnTimer:
                        text = text.Replace("@scheduling", "Every " + UserDataPresenter.GetTimeLapse(this._targetBackup.Schedule.Every));
                        break;
                }

                // The disk chart fills its own placeholders and also @backupname, which was
                // already replaced above.
                text = this.CreateDiskChart(text);
            }
            else
            {
                // Looked up by node and machine GUID. If the machine is unknown, the row falls
                // back to the GUID and "--" values.
                VMachine machine = CaldeTiaServiceClient.Instance.GetVirtualMachineByGUID(operation.NodeId, operation.VirtualMachineGUID);
                string troughput = string.Empty;

                if (machine != null)
                {
                    text = text.Replace("@machinename", machine.Name);
                    text = text.Replace("@filesdetail", this.GetDiskText(operation));
                    text = text.Replace("@operationstarttime", operation.StartDate.ToString("HH:mm"));
                    text = text.Replace("@operationstartdate", operation.StartDate.ToString("dd/MM/yyyy"));
                    text = text.Replace("@operationendtime", operation.EndDate.ToString("HH:mm"));
                    text = text.Replace("@operationenddate", operation.EndDate.ToString("dd/MM/yyyy"));
                    text = text.Replace("@operationduration", UserDataPresenter.GetTimeLapse(operation.EndDate.Subtract(operation.StartDate)));

                    long totalFilesize = 0;

                    // @realsize is the size of the top-level files now in the operation's target
                    // folder. An unreadable or missing folder leaves it empty.
                    try
                    {
                        totalFilesize = Directory.GetFiles(operation.TargetFolder).Sum(p => new FileInfo(p).Length);
                        text = text.Replace("@realsize", UserDataPresenter.GetSize(totalFilesize));
                    }
                    catch
                    {
                        text = text.Replace("@realsize", string.Empty);
                    }

                    // For any result that is not successful, the text shown is the operation's own
                    // ResultText first, then the run's fatal message, then the word Failed.
                    if (operation.Result == BackupOperationResult.Successful)
                    {
                        text = text.Replace("@operationresult", LocalizationManager.Instance["Operation.Success"]);
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(operation.ResultText))
                        {
                            text = text.Replace("@operationresult", operation.ResultText);
                        }
                        else if (!string.IsNullOrEmpty(fatalerrormessage))
                        {
                            text = text.Replace("@operationresult", fatalerrormessage);
                        }
                        else
                        {
                            text = text.Replace("@operationresult", "Failed");
                        }
                    }

                    //Speed
                    troughput = Floats.GetTransferSpeed(operation.FilesTotalSize * 1024f, operation.EndOp.Subtract(operation.StartOp));
                }
                else
                {
                    text = text.Replace("@machinename", operation.VirtualMachineGUID);
                    text = text.Replace("@filesdetail", "--");
                    text = text.Replace("@operationstarttime", operation.StartDate.ToString("HH:mm"));
                    text = text.Replace("@operationstartdate", operation.StartDate.ToString("dd/MM/yyyy"));
                    text = text.Replace("@operationendtime", operation.EndDate.ToString("HH:mm"));
                    text = text.Replace("@operationenddate", operation.EndDate.ToString("dd/MM/yyyy"));
                    text = text.Replace("@operationduration", "--");
                    text = text.Replace("@operationresult", operation.ResultText);
                    text = text.Replace("@realsize", "--");
                    troughput = string.Empty;
                }

                // Throughput was computed from the StartOp and EndOp times and the kilobyte total
                // times 1024, not from the dates shown in the row. It stays empty when the machine
                // was not found.
                text = text.Replace("@troughput", troughput);

                // Plugin rows show the plugin's short class name, the part after the last dot, so
                // "A.B.Plug" becomes "Plug". @operation lists the statistics flagged
                // IsOperationData, one per <br>, and @plugsize uses the SIZE statistic when it is
                // present.
                if (operation.Plugin != null)
                {
                    text = text.Replace("@plugin", operation.Plugin.ClassName.Substring(operation.Plugin.ClassName.LastIndexOf(".") + 1));
                    var data = operation.Plugin.Statistics.Data.Where(c => c.Value.IsOperationData);

                    if (data.Any())
                    {
                        text = text.Replace("@operation", string.Join("<br>", data.Select(c => c.Value.ToValue() + " " + c.Key)));
                    }
                    else
                    {
                        text = text.Replace("@operation", "---");
                    }

                    if (operation.Plugin.Statistics.Has("SIZE"))
                    {
                        text = text.Replace("@plugsize", Longs.GetSize(operation.Plugin.Statistics["SIZE"].LongValue.Value));
                    }
                    else
                    {
                        text = text.Replace("@plugsize", "---");
                    }
                }
                else if (machine != null && machine.ParentTechnology == NodeTechnology.DesktopAgent)
                {
                    // A disk operation on a desktop agent machine is reported as DiskImagePlugin,
                    // with its disk text and folder size. Other disk operations leave @plugin,
                    // @operation and @plugsize untouched.
                    text = text.Replace("@plugin", "DiskImagePlugin");
                    text = text.Replace("@operation", this.GetDiskText(operation));

                    try
                    {
                        long totalFilesize = Directory.GetFiles(operation.TargetFolder).Sum(p => new FileInfo(p).Length);
                        text = text.Replace("@plugsize", UserDataPresenter.GetSize(totalFilesize));
                    }
                    catch
                    {
                        text = text.Replace("@plugsize", "--");
                    }
                }
            }

            return text;
        }

        /// <summary>
        /// Uses the plural localized format for more than one source file and the singular one
        /// otherwise, including zero files.
        /// </summary>
        private string GetDiskText(BackupOperation operation)
        {
            if (operation.SourceFiles.Count > 1)
            {
                return LocalizationManager.Instance.GetStringFormat("VMachine.Disks", operation.SourceFiles.Count.ToString(), UserDataPresenter.GetGBs(operation.FilesTotalSize));
            }

            return LocalizationManager.Instance.GetStringFormat("VMachine.Disk", operation.SourceFiles.Count.ToString(), UserDataPresenter.GetGBs(operation.FilesTotalSize));
        }

        /// <summary>
        /// Sums up the run for the mail subject and the OnError check. A fatal message always gives
        /// KO. Otherwise any cancellation wins, then no failures gives OK. With failures, the
        /// result is KO when at least half failed (integer half) or there are fewer than 8 results,
        /// and INCOMPLETE otherwise. So 10 results with 5 failures is KO, 10 with 4 failures is
        /// INCOMPLETE, and 6 results with 1 failure is KO.
        /// </summary>
        private string GetRelevantState(string fatalerror)
        {
            if (!string.IsNullOrEmpty(fatalerror))
            {
                return LocalizationManager.Instance["OperationResult.KO"];
            }

            int oks = this._resultOperations.Where(x => x.Result == BackupOperationResult.Successful).Count();
            int cancels = this._resultOperations.Where(x => x.Result == BackupOperationResult.Canceled).Count();
            int fails = this._resultOperations.Where(x => x.Result == BackupOperationResult.Failed).Count();
            int total = this._resultOperations.Count;

            if (cancels != 0)
            {
                return LocalizationManager.Instance["OperationResult.CANCELED"];
            }
            else if (fails == 0)
            {
                return LocalizationManager.Instance["OperationResult.OK"];
            }
            else
            {
                if (fails >= (total / 2) || total < 8)
                {
                    return LocalizationManager.Instance["OperationResult.KO"];
                }

                return LocalizationManager.Instance["INCOMPLETE"];
            }
        }

        private void CalculateExecutionStatistic(BackupSet target)
        {
        }

        /// <summary>
        /// Builds _operationsQueue and the watchdog thread. Each source item yields at most one
        /// disk operation and one operation per machine-backup plugin. Disk operations are sorted,
        /// either longest expected time first when the license enables overlap optimization or by
        /// machine GUID descending. Plugin operations are then placed around the disk operation of
        /// their machine: negative ExecutionOrder before it, zero or higher after it.
        /// </summary>
        private void CreateBackupQueue()
        {
            // Creates a flat list, it's better to manipulate it.
            var flatlist = new List<BackupOperation>();
            var pluglist = new List<BackupOperation>();

            // Working folders and ids of the disk operations, kept in step and handed to
            // ProgressWatchdog as parallel arrays.
            var watchfolders = new List<string>();

            var watchfoldersids = new List<int>();

            var machines = CaldeTiaServiceClient.Instance.GetAllVirtualMachines();

            foreach (var item in this._targetBackup.Source.Items)
            {
                if (item.DisksGUID != null && item.DisksGUID.Count > 0)
                {
                    this.EnqueueDiskBackup(item, machines, watchfolders, watchfoldersids, flatlist);
                }

                if (item.Plugins != null && item.Plugins.Count != 0)
                {
                    this.CreatePluginsList(item, machines, pluglist);
                }
            }

            // ExpectedExecutionTime is the mean of past successful durations in seconds, or 0
            // without history, so in the optimized order machines with no history go last.
            if (CaldeTiaServiceClient.Instance.GetLicenseData().OverlapOptimization)
            {
                MessageManager.Instance.Send(this, "Optimizing execution queue for " + flatlist.Count.ToString("#,##0") + " virtual machines.");
                // Ordena por tiempo estimado
                flatlist = flatlist
                .OrderByDescending(x => x.ExpectedExecutionTime)
                .ToList();
            }
            else
            {
                flatlist = flatlist
                .OrderByDescending(x => x.VirtualMachineGUID)
                .ToList();
            }

            if (pluglist.Count != 0)
            {
                if (flatlist.Any())
                {
                    // Iterates over a snapshot because the inserts shift the list, and the index
                    // is looked up again after the first insert. For example, disk operations D1
                    // and D2 with plugins P(-1) and Q(2) on D1's machine give P, D1, Q, D2. Plugin
                    // operations whose machine has no disk operation are queued only in the branch
                    // where there are no disk operations at all.
                    foreach (var operation in flatlist.ToList())
                    {
                        int operationIndex = this.GetOperationIndex(flatlist, operation.UniqueID);

                        flatlist.InsertRange(operationIndex, pluglist.Where(c => c.VirtualMachineGUID == operation.VirtualMachineGUID && c.ExecutionOrder < 0));
                        operationIndex = this.GetOperationIndex(flatlist, operation.UniqueID);
                        flatlist.InsertRange(operationIndex + 1, pluglist.Where(c => c.VirtualMachineGUID == operation.VirtualMachineGUID && c.ExecutionOrder >= 0));
                    }
                }
                else
                {
                    flatlist.AddRange(pluglist.ToArray());
                }
            }

            // The watchdog gets the working folders, their operation ids and the retention days.
            // Its thread is only created here; Run starts it.
            var watcher = new ProgressWatchdog(this._startupPath, this._targetBackup.Name, watchfolders.ToArray(), watchfoldersids.ToArray(), this._targetBackup.Target.RemoveIfOlderThanDays);
            this._foldersWatchdog = new Thread(watcher.Watch);

            this._operationsQueue = flatlist;
        }

        /// <summary>
        /// Linear search by UniqueID. An id that is not found yields 0, the start of the list.
        /// </summary>
        private int GetOperationIndex(List<BackupOperation> flatlist, int uid)
        {
            for (int k = 0; k < flatlist.Count; k++)
            {
                if (flatlist[k].UniqueID == uid)
                {
                    return k;
                }
            }

            return 0;
        }

        /// <summary>
        /// Creates one operation per plugin in OnMachineBackup mode. Prepare and end-action plugins
        /// are attached to the disk operation in EnqueueDiskBackup instead. Ids start after the
        /// source item count: with 3 items, the plugin operations get 4, 5 and so on, apart from
        /// disk ids 1 to 3.
        /// </summary>
        private void CreatePluginsList(BackupSourceItem item, List<VMachine> machines, List<BackupOperation> flatlist)
        {
            var machine = machines.Where(x => x.GUID == item.VirtualMachineGUID && x.ParentID == item.NodeId).FirstOrDefault();

            foreach (var plugin in item.Plugins)
            {
                if (plugin.Mode == PluginActivationModeEnum.OnMachineBackup)
                {
                    var bop = new BackupOperation();

                    bop.RunMode = this._targetBackup.Schedule.Days.GetDateRunmode(DateTime.Now);
                    bop.Result = BackupOperationResult.NeverStarted;
                    bop.VirtualMachineGUID = item.VirtualMachineGUID;
                    if (machine != null)
                    {
                        bop.VirtualMachineID = machine.UniqueID;
                    }

                    bop.NodeId = item.NodeId;
                    bop.ParentID = this._targetBackup.UniqueID;
                    bop.UniqueID = this._targetBackup.Source.Items.Count + flatlist.Count() + 1;

                    bop.Plugin = plugin;
                    bop.SupportsSmartCopy = plugin.SupportsSmartCopy;
                    bop.ExecutionOrder = plugin.ExecutionOrder;
                    bop.BaseType = plugin.ClassName.Substring(plugin.ClassName.LastIndexOf(".") + 1);

                    string folderPath = string.Empty;

                    // A disaster recovery set reuses \DisasterRecovery\Plug_vm_name on every run.
                    // A backup set gets \vm_name\Plug_ followed by the current time as
                    // dd_MM_yyyy_HH_mm_ss, with dots in the machine name turned into underscores.
                    if (_targetBackup.Type == TargetElementType.DisasterRecovery)
                    {
                        folderPath = "\\" + _targetBackup.Type + "\\" + plugin.ClassName.Substring(plugin.ClassName.LastIndexOf(".") + 1) + "_" + item.VirtualMachineName.Replace(".", "_");
                    }
                    else
                    {
                        folderPath = "\\" + item.VirtualMachineName.Replace(".", "_") + "\\" + plugin.ClassName.Substring(plugin.ClassName.LastIndexOf(".") + 1) + "_" + DateTime.Now.ToString("dd_MM_yyyy_HH_mm_ss");
                    }

                    var path = this._targetBackup.Target.Folder + folderPath;

                    // The folder is created at queue time, before the operation runs.
                    Folders.EnsureFolder(path);

                    bop.TargetFolder = path;
                    flatlist.Add(bop);
                }
            }
        }

        /// <summary>
        /// Turns one source item into a disk operation. It picks up the machine's name and average
        /// past duration, decides the working and final folders, creates the working folder and
        /// registers it for the watchdog.
        /// </summary>
        private void EnqueueDiskBackup(BackupSourceItem item, List<VMachine> machines, List<string> watchfolders, List<int> watchfoldersids, List<BackupOperation> flatlist)
        {
            // An item that matches an operation already in the list by this test is logged and
            // skipped, so it is not queued twice.
            if (flatlist.Where(x => x.VirtualMachineGUID == item.VirtualMachineGUID && x.ParentID == item.NodeId && x.IsDiskOperation).Any())
            {
                MessageManager.Instance.Send(MessageType.Event, this, "[" + item.VirtualMachineName + "] has already been queued for backup. Skipping duplicate entry.");
                return;
            }

            BackupOperation backupOp = new BackupOperation
            {
                ParentBackupType = this._targetBackup.Type,
                IsDiskOperation = true,
            };

            var machine = machines.Where(x => x.GUID == item.VirtualMachineGUID && x.ParentID == item.NodeId).FirstOrDefault();

            if (machine != null)
            {
                // The item's stored machine name is refreshed from the service before it is used
                // in folder names.
                item.VirtualMachineName = machine.Name;

                try
                {
                    List<BackupOperation> ops = machine.Backups.Where(x => x.Result == BackupOperationResult.Successful).ToList();

                    // Mean duration in seconds of successful past backups: runs of 600 and 1200
                    // seconds give 900. With no history the sum is 0 and no division happens, and
                    // any exception leaves the value unset.
                    backupOp.ExpectedExecutionTime = ops.Select(x => x.EndDate.Subtract(x.StartDate)).Sum(x => x.TotalSeconds);

                    if (backupOp.ExpectedExecutionTime != 0)
                    {
                        backupOp.ExpectedExecutionTime /= ops.Count();
                    }
                }
                catch
                {
                }
            }

            string folderPath = string.Empty;

            // Disaster recovery reuses \DisasterRecovery\vm_name. A backup set gets
            // \vm_name\NodeId_ followed by a timestamp, with dots in the machine name turned into
            // underscores.
            if (this._targetBackup.Type == TargetElementType.DisasterRecovery)
            {
                folderPath = "\\" + _targetBackup.Type + "\\" + item.VirtualMachineName.Replace(".", "_");
            }
            else
            {
                folderPath = "\\" + item.VirtualMachineName.Replace(".", "_") + "\\" + item.NodeId + "_" + DateTime.Now.ToString("dd_MM_yyyy_HH_mm_ss");
            }

            var temporaryPath = this._targetBackup.Target.Folder + folderPath;
            string temporaryTransactedPath = string.Empty;

            // In transacted mode the operation writes to a temporary folder, and FinalFolder holds
            // the real destination. The temporary folder is TemporaryFolder plus the same relative
            // path when one is configured, otherwise a fixed __temporary__ folder under the
            // machine's folder. Only the working folder is created here.
            if (this._targetBackup.Target.Transacted)
            {
                if (!string.IsNullOrEmpty(this._targetBackup.Target.TemporaryFolder))
                {
                    temporaryTransactedPath = this._targetBackup.Target.TemporaryFolder + folderPath;
                }
                else
                {
                    temporaryTransactedPath = this._targetBackup.Target.Folder + "\\" + item.VirtualMachineName.Replace(".", "_") + "\\" + "__temporary__";
                }
            }

            if (temporaryTransactedPath.Length != 0)
            {
                MessageManager.Instance.Send(this, LocalizationManager.Instance.GetStringFormat("EXECUTOR_CREATE_FOLDER", temporaryTransactedPath));

                if (!Directory.Exists(temporaryTransactedPath))
                {
                    Directory.CreateDirectory(temporaryTransactedPath);
                }
            }
            else
            {
                MessageManager.Instance.Send(this, LocalizationManager.Instance.GetStringFormat("EXECUTOR_CREATE_FOLDER", temporaryPath));

                if (!Directory.Exists(temporaryPath))
                {
                    Directory.CreateDirectory(temporaryPath);
                }
            }

            if (temporaryTransactedPath.Length == 0)
            {
                backupOp.TargetFolder = temporaryPath;
                backupOp.FinalFolder = string.Empty;
            }
            else
            {
                backupOp.TargetFolder = temporaryTransactedPath;
                backupOp.FinalFolder = temporaryPath;
            }

            foreach (var disk in item.DisksGUID)
            {
                backupOp.SourceFiles.Add(disk);
            }

            backupOp.RunMode = this._targetBackup.Schedule.Days.GetDateRunmode(DateTime.Now);
            backupOp.Result = BackupOperationResult.NeverStarted;
            backupOp.VirtualMachineGUID = item.VirtualMachineGUID;
            if (machine != null)
            {
                backupOp.VirtualMachineID = machine.UniqueID;
            }

            backupOp.NodeId = item.NodeId;
            backupOp.ParentID = this._targetBackup.UniqueID;
            // Disk ids run 1, 2, 3 in the order items are queued, since each operation adds one
            // entry to watchfolders below.
            backupOp.UniqueID = watchfolders.Count + 1;
            backupOp.SupportsSmartCopy = true;
            backupOp.BaseType = "BACKUP";
            backupOp.ExecutionOrder = 0;

            watchfolders.Add(backupOp.TargetFolder);
            watchfoldersids.Add(backupOp.UniqueID);

            // Prepare and end-action plugins travel with this operation, each list sorted by
            // ExecutionOrder.
            if (item.Plugins != null)
            {
                backupOp.PrepareForActionPlugins = item.Plugins.Where(c => c.Mode == PluginActivationModeEnum.OnPrepareForAction).OrderBy(c => c.ExecutionOrder).ToList();
                backupOp.EndActionPlugins = item.Plugins.Where(c => c.Mode == PluginActivationModeEnum.OnEndAction).OrderBy(c => c.ExecutionOrder).ToList();
            }

            flatlist.Add(backupOp);
        }

        /// <summary>
        /// Sets VerifySSLCertificates to 0 (DWORD) under the development kit key in HKLM for the
        /// given registry view, at both the plain and the Wow6432Node path. Each key is created
        /// when it is missing. Any failure, such as lacking rights to HKLM, is ignored.
        /// </summary>
        private void DisableSSLVerify(RegistryView view)
        {
            try
            {
                RegistryKey key = null;

                key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);

                RegistryKey insideKey = key.OpenSubKey(@"Software\VMware, Inc.\VMware Virtual Disk Development Kit", true);

                if (insideKey == null)
                {
                    insideKey = key.CreateSubKey(@"Software\VMware, Inc.\VMware Virtual Disk Development Kit", RegistryKeyPermissionCheck.ReadWriteSubTree);
                    MessageManager.Instance.Send(this, @"Creating key [Software\VMware, Inc.\VMware Virtual Disk Development Kit]");
                }

                insideKey.SetValue("VerifySSLCertificates", 0, RegistryValueKind.DWord);
                insideKey.Close();

                insideKey = key.OpenSubKey(@"Software\Wow6432Node\VMware, Inc.\VMware Virtual Disk Development Kit", true);

                if (insideKey == null)
                {
                    insideKey = key.CreateSubKey(@"Software\Wow6432Node\VMware, Inc.\VMware Virtual Disk Development Kit", RegistryKeyPermissionCheck.ReadWriteSubTree);
                    MessageManager.Instance.Send(this, @"Creating key [Software\Wow6432Node\VMware, Inc.\VMware Virtual Disk Development Kit]");
                }

                insideKey.SetValue("VerifySSLCertificates", 0, RegistryValueKind.DWord);
                insideKey.Close();
            }
            catch (Exception)
            {}
        }

        /// <summary>
        /// Appends the development kit's InstallPath from HKLM to this process's PATH, and tries
        /// the Wow6432Node key when the first lookup throws. The two-argument
        /// SetEnvironmentVariable changes only the current process. Failures are swallowed, so a
        /// missing kit does not stop the run at this point.
        /// </summary>
        private void EnsureEnvironment()
        {
            try
            {
                Environment.SetEnvironmentVariable(
                    "path",
                    Environment.GetEnvironmentVariable("path")
                    + ";" + Registry.LocalMachine
                    .OpenSubKey(@"Software\VMware, Inc.\VMware Virtual Disk Development Kit")
                    .GetValue("InstallPath").ToString());
            }
            catch
            {
                try
                {
                    Environment.SetEnvironmentVariable(
                        "path",
                        Environment.GetEnvironmentVariable("path")
                        + ";" + Registry.LocalMachine
                        .OpenSubKey(@"Software\Wow6432Node\VMware, Inc.\VMware Virtual Disk Development Kit")
                        .GetValue("InstallPath").ToString());
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Filters messages from other components and re-sends the rest as this executor's own.
        /// Carriage returns and line feeds are stripped so each message stays on one line.
        /// </summary>
        public void Receive(Selriza.Logging.Messaging.MessageType type, string from, string message)
        {
            // Avoid escaping log calls
            if (message.IndexOf("[") != -1 && message.IndexOf("]") != -1)
            {
                return;
            }
            
            // Hide some of the more scaring VADP messages
            if (message.IndexOf("SSLVerifyIsEnabled") != -1 || message.IndexOf("SSL_VerifyX509") != -1)
            {
                return;
            }

            MessageManager.Instance.Send(type, this, message.Replace("\r", string.Empty).Replace("\n", string.Empty));
        }

        /// <summary>
        /// Progress callbacks are ignored; progress is tracked through OnShardBackupFinished
        /// instead.
        /// </summary>
        public void ReceiveProgress(int progress)
        {}

        public int UniqueId { get; set; }


        public bool StopReceive { get; set; }
    }
}
