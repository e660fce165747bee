using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CaldeTia.DataModel;
using CaldeTia.DataServices.Client;
using CaldeTia.DataStore.Model;
using DiscUtils;
using CaldeTia.Localization;
using CaldeTia.Server.Technologies;
using Selriza.Logging.Messaging;
using Selriza.Windows.IO;

namespace CaldeTia.Server.Workers.DataPackage
{
    public class DataPackageService : IDisposable
    {
        public List<TaskOperation> Packages = new List<TaskOperation>();
        /// TASK OBJECTS
        private ThreadLocker _threadLocker = new ThreadLocker();
        List<TaskOperation> _Done = new List<TaskOperation>();
        Thread[] _AsyncRuns = new Thread[256];
        DateTime _lastSend = DateTime.Now;
        public List<IPackageTargetWorker> PersistingWorkers = new List<IPackageTargetWorker>();
        private int _noWorkCount = 0;
        private Mailing _lastMailing = null;
        private int _refreshFails = 0;
        private bool _resetRequired = false;
        private int _skippedCount = 0; //tareas salteadas debido a backups

        public bool OnlyOne = false;

        /// <summary>
        /// Runs programs according to configuration.
        /// </summary>
        public void Run(bool onlyone)
        {
            OnlyOne = onlyone;
            Run();
        }

        public DataPackageService Initialize()
        {
            LocalizationManager.Instance.Initialize(this.GetType().Assembly);
            return this;
        }

        public void Run()
        {
            this.Initialize();
            // Search until there are none left
            // -------------------------------
            MessageManager.Instance.Send(this, LocalizationManager.Instance["CLOUD_CHECK"]);
            while (true)
            {
                if (!NeedToStayIdle())
                {
                    if (!this._threadLocker.IsLocked)
                    {
                        this._threadLocker.Lock();

                        bool haswork = false;
                        try
                        {
                            if (!_resetRequired)
                            {
                                haswork = RefreshPendingPackages();
                            }
                        }
                        catch
                        {
                            _refreshFails++;
                            if (_refreshFails > 3 && !AsyncRunning())
                            {
                                MessageManager.Instance.Send(this, "Failing to refresh pending packages. Leaving distributio thread.");
                                // Aborting the current thread ends the service loop; the break is
                                // only reached if the abort does not take effect. This happens
                                // only after more than three failed refreshes and while no async
                                // slot is occupied, so running async workers are never orphaned.
                                Thread.CurrentThread.Abort();
                                break;
                            }
                        }
                        // Work is operated only while fewer than 4 hours have passed since
                        // _lastSend. An idle pass resets _lastSend to now, so a busy stretch
                        // longer than 4 hours without an idle pass stops operating packages until
                        // the next pass that finds nothing.
                        if (haswork && !_resetRequired && DateTime.Now.Subtract(this._lastSend).TotalHours < 4)
                        {
                            this._noWorkCount = 0;
                            this.AnnounceStart();
                            //operate packages
                            OperatePackages();
                            this.AnnounceDone();
                        }
                        else
                        {
                            this._lastSend = DateTime.Now;
                        }
                        this._threadLocker.Unlock();
                        // Must run after Unlock, because it may abort the thread. With the lock
                        // still held, every later pass on this instance would see IsLocked and
                        // skip work.
                        LeaveIfNoWork(haswork);

                        // A requested reset leaves the thread, also for services that otherwise stay.
                        if (_resetRequired && !this.AsyncRunning())
                        {
                            MessageManager.Instance.Send(this, "Package service leaving thread (" + this.GetType().Name + ").");
                            this.CleanPersistingQueue();
                            Thread.CurrentThread.Abort();
                        }

                        if (this._skippedCount > 0)
                        {
                            MessageManager.Instance.Send(this, this._skippedCount.ToString() + " tasks skpped as disk intensive during backup.");
                            this._skippedCount = 0;
                        }

                    }
                }
            }
        }

        public virtual void SendMailIfNeeded()
        {
            if (DateTime.Now.Subtract(this._lastSend).TotalHours < 4)
            {
                return;
            }
            this._lastSend = DateTime.Now;
        }

        public virtual void AnnounceStart()
        {
            MessageManager.Instance.Send(this, LocalizationManager.Instance.GetStringFormat("CLOUD_FOUND", new object[] { Packages.Count.ToString("#,##0") }));
        }

        public virtual void AnnounceDone()
        {
            if (this.AsyncCount() != 0)
            {
                MessageManager.Instance.Send(this, LocalizationManager.Instance.GetStringFormat("CLOUD_DONE", new object[0]) + this.AsyncCount().ToString() + " async tasks still running.");
            }
            else
            {
                MessageManager.Instance.Send(this, LocalizationManager.Instance.GetStringFormat("CLOUD_DONE", new object[0]));
            }
        }

        public virtual bool NeedToStayIdle()
        {
            // While any async worker occupies a slot, the main loop sleeps a minute and does not
            // refresh, so async jobs never overlap with a new batch.
            if (AsyncRunning())
            {
                StayIdle();
                return true;
            }
            return false;
        }

        public virtual void StayIdle()
        {
            System.Threading.Thread.Sleep(60000);
        }

        public virtual void CleanPersistingQueue()
        {
        }

        protected virtual void LeaveIfNoWork(bool somethingdone)
        {
            _noWorkCount++;

            // Leaves after 250 passes in total, since the counter is reset only when work is
            // operated. It also leaves at once when a reset was requested, or in OnlyOne mode
            // after one pass with work. In every case it leaves only when no async slot is
            // occupied.
            if (_noWorkCount >= 250 || _resetRequired || (somethingdone && OnlyOne))
            {
                if (!this.AsyncRunning())
                { 
                    MessageManager.Instance.Send(this, "Package service leaving thread (" + this.GetType().Name + ").");
                    this.CleanPersistingQueue();
                    Thread.CurrentThread.Abort();
                }
            }
        }

        private bool AsyncRunning()
        {
            return !(this.AsyncCount() == 0);
           
        }

        private int AsyncCount()
        {
            return _AsyncRuns.Where(x => x != null).Count();
        }

        protected virtual bool AnyBackupIsRunning()
        {
            return CaldeTiaServiceClient.Instance.AnyBackupIsRunning();
        }

        /// <summary>
        /// Gets pending packages.
        /// </summary>
        protected bool RefreshPendingPackages()
        {
            // The list is replaced on every refresh; tasks not returned again are dropped from
            // this batch.
            Packages = QueryPendingPackages();

            //this means it should preload them but only do 1
            if (OnlyOne && Packages.Count > 1)
            {
                // OnlyOne keeps only the first entry, which is the top of the list by priority and
                // creation date.
                Packages = Packages.Take(1).ToList();
            }

            return (Packages.Count != 0);
        }

        public virtual List<TaskOperation> QueryPendingPackages()
        {
            return PackageDistributionLists.GetStandardPendingPackages();
        }
       

        /// <summary>
        /// Operates all READY packages.
        /// </summary>
        private void OperatePackages()
        {
            this._skippedCount = 0;
            foreach(TaskOperation operation in this.Packages)
            {
                //get fresh package
                TaskOperation package = CaldeTiaServiceClient.Instance.GetPendingTask(operation.UniqueID);

                // The fresh copy is used only for the IsNew and Hold checks; the listed operation
                // object is the one that is operated and updated.
                if (!package.IsNew() && !package.Hold)
                {

                    // step 0 async management: make sure no async tasks are running
                    if (operation.Async && this.AsyncRunning())
                    {
                        System.Threading.Thread.Sleep(new TimeSpan(0, 0, 5));
                        continue;
                    }
                    //step 0 backup synchrone tasks block. Skip access disk tasks that could collide with shadow copy while it is running. Next run will try again.
                    if (this.ShouldBeSkipped(operation))
                    {
                        System.Threading.Thread.Sleep(new TimeSpan(0, 5, 0));
                        continue;
                    }

                    // step 1: operate the package
                    this.OperatePackage(operation);

                    // A task that asked for a reset stops the batch here. The main loop then skips
                    // refreshing and leaves through LeaveIfNoWork once async work is done.
                    if (this._resetRequired)
                    {
                        break; //leave operate loop
                    }

                    //step 3: send e-mail if needed
                    this.SendMailIfNeeded();
                }
            }
        }

        /// <summary>
        /// Determines whether it is better to skip a task and move one due to backup timing.
        /// </summary>
        /// <param name="package"></param>
        /// <returns></returns>
        public virtual bool ShouldBeSkipped(TaskOperation package)
        {
            if (!CaldeTiaServiceClient.Instance.GetInstanceConfiguration().SkipDiskJobsDuringBackup)
            {
                return false;
            }

            //if the job requires disk access
	        if( package.OperationType == PackageOperationType.Backup
		        || package.OperationType == PackageOperationType.BackupStep 
		        || package.OperationType == PackageOperationType.SystemPackageCreation 
		        || package.OperationType == PackageOperationType.FileCopy
	        )
	        {
		        //so it needs to be checked against backups
		        if(this.AnyBackupIsRunning())
		        {
                    // Counted per skip and reported, then reset to zero, by the main loop after
                    // the pass.
                    this._skippedCount++;
			        return true;
		        }
	        }
	        return false;
            
        }

        /// <summary>
        /// Main operation dispatcher. Determines if it should run async and how to wrap up. Calls actual work.
        /// </summary>
        /// <param name="packageid"></param>
        public void OperatePackage(int packageid)
        {
            TaskOperation operation = CaldeTiaServiceClient.Instance.GetPendingTask(packageid);
            this.OperatePackage(operation);
        }

        /// <summary>
        /// Main operation dispatcher. Determines if it should run async and how to wrap up. Calls actual work.
        /// </summary>
        /// <param name="operation"></param>
        public virtual IPackageTargetWorker OperatePackage(TaskOperation operation)
        {
            bool OK = false;

            // Start and End are stamped around WorkPackage. For async jobs this only measures the
            // thread launch, because WorkPackage returns true right away.
            operation.Result.Start = DateTime.Now;

            if (operation.AlertMailing != null && operation.AlertMailing.Recipients != null)
            {
                this._lastMailing = operation.AlertMailing;
            }

            MessageManager.Instance.Send(MessageType.DebugInfo, operation.OperationType.ToString(), "Setting start flag on Task " + operation.UniqueID.ToString() + " (" + ((operation.Name == null || operation.Name.Length == 0) ? operation.OperationType.ToString() : operation.Name) + ")");
            operation.Started = true;
            // The task is persisted with Started set before any work is done, so the server can
            // see it in progress. It is persisted again only on failure, or deleted on success or
            // definitive fail.
            CaldeTiaServiceClient.Instance.UpdateTask(operation);

            OK = this.WorkPackage(operation);

            operation.Result.End = DateTime.Now;
            operation.Started = false;
            operation.Progress = 0;
            // A failure marked DefinitiveFail by the worker skips retry counting. Otherwise the
            // third failure, with FailCount at 3, turns the task into a definitive fail. FailCount
            // values 1 and 2 keep the task pending for another try.
            if (OK == false && !operation.DefinitiveFail)
            {
                operation.FailCount++;
                if (operation.FailCount >= 3)
                {
                    if (operation.FailMessage == null || operation.FailMessage.Length == 0)
                    {
                        operation.FailMessage = "Task failed for the 3rd time. Assuming definitive fail.";
                    }
                    MessageManager.Instance.Send(MessageType.Error, operation.OperationType.ToString(), "Task failied for the 3rd time. Assuming definitive fail.");
                    operation.DefinitiveFail = true;
                }
                else
                {
                    MessageManager.Instance.Send(MessageType.Error, operation.OperationType.ToString(), "Task fail count increased to " + operation.FailCount.ToString() + ".");
                }

                //reset it
                if (operation.RequireReset)
                { 
                    MessageManager.Instance.Send(MessageType.Error, operation.OperationType.ToString(), "Task required a package service reset. Leaving thread on next loop.");
                    operation.RequireReset = false;
                    _resetRequired = true;
                }
                //keep it as a pending task for another try
                CaldeTiaServiceClient.Instance.UpdateTask(operation);
                
            }
            else
            {
                // Reached on success, and also on any failure already marked definitive.
                CleanPersistingQueue();
            }

            //add to done list
            if (OK || operation.DefinitiveFail)
            {
                MessageManager.Instance.Send(MessageType.DebugInfo, operation.OperationType.ToString(), "Adding task [" + operation.UniqueID.ToString() + "] to completed list for final e-mail (Worked=" + OK.ToString() + ";DefinitiveFail=" + operation.DefinitiveFail.ToString() + ").");
                CaldeTiaServiceClient.Instance.EnqueueCompletedTask(operation.ToCompletePackage());
                CaldeTiaServiceClient.Instance.DeleteTask(operation.UniqueID);

                //remove shadow instance if it has one
                if (OK && operation.RemoveLocalInstance && !operation.Async)
                {
                    try
                    {
                        //we need to erase all physical files
                        Directory.Delete(Path.GetDirectoryName(operation.Source[0]), true);
                    }
                    catch
                    {
                    }
                }
            }

            // Returns the worker created by WorkPackage for this call. It is null when no worker
            // could be built.
            return this._lastWorkedPackage;
        }
        private IPackageTargetWorker _lastWorkedPackage = null;

        /// <summary>
        /// Factors the worker that will do the job then either send to Async or work it. 
        /// </summary>
        /// <param name="package"></param>
        /// <returns></returns>
        protected virtual bool WorkPackage(TaskOperation package)
        {
            this._lastWorkedPackage = PackageTargetFactory.GetPackageTargetWorker(package);

            // Allocate apprentice and give it a startup path
            if (this._lastWorkedPackage == null)
            {
                MessageManager.Instance.Send(MessageType.Error, this, LocalizationManager.Instance.GetStringFormat("CLOUD_NO_WORKER", new object[] { package.Name }));
                return false;
            }
            // Workers are given the directory of the running service assembly as their base path.
            this._lastWorkedPackage.StartupPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            if (package.Async)
            {
                //set an async index
                //find an open slot
                this._lastWorkedPackage.AsyncIndex = this.GetAsyncIndex();
                MessageManager.Instance.Send(MessageType.DebugInfo, this, "Adding new AsyncRun slot at index " + this._lastWorkedPackage.AsyncIndex.ToString());
                // The completion handler clears the slot. Until it fires, AsyncRunning stays true
                // and the main loop stays idle.
                this._lastWorkedPackage.WorkCompleted += new EventHandler(OnWorkerWorkCompted);
                this._AsyncRuns[this._lastWorkedPackage.AsyncIndex] = new System.Threading.Thread(new System.Threading.ThreadStart(this._lastWorkedPackage.WorkPackageAsync));
                this._AsyncRuns[this._lastWorkedPackage.AsyncIndex].Start();

                // Async jobs report success as soon as the thread starts. A later failure inside
                // the thread is not counted here.
                return true;
            }
            else
            {
                bool worked = this._lastWorkedPackage.WorkPackage();

                if (worked)
                {
                    // Persistent workers are kept so they can be disposed later by
                    // CleanPersistingQueue or Dispose.
                    if (package.Persistent)
                    {
                        //add reference to persisted packages.
                        PersistingWorkers.Add(this._lastWorkedPackage);
                    }

                    //work size
                    package.Result.Size = this._lastWorkedPackage.WorkloadSize;
                    package.Result.SkippedSize = this._lastWorkedPackage.SkippedSize;
                
                    return true;
                }
                else
                {
                    return worked;
                }
            }
        }

        private int GetAsyncIndex()
        {

            for (int i = 0; i < this._AsyncRuns.Length; i++)
            {
                if (this._AsyncRuns[i] == null)
                {
                    return i;
                }
            }
            return 0;
        }

        void OnWorkerWorkCompted(object sender, EventArgs e)
        {
            IPackageTargetWorker worker = (IPackageTargetWorker)sender;
            MessageManager.Instance.Send(MessageType.DebugInfo, this, "Async thread finished work on index=" + worker.AsyncIndex.ToString());

            try
            {
                // Clearing the slot is what releases the main loop from idling. An AsyncIndex
                // outside the array bounds is logged and ignored.
                this._AsyncRuns[worker.AsyncIndex] = null;
            }
            catch
            { 
                MessageManager.Instance.Send(MessageType.DebugInfo, this, "Could not remove async worker at index ["  + worker.AsyncIndex + "]. Assuming removed.");
            }

            //remove shadow instance of the async task once its thread is done
            try
            {
                if (worker.Operation != null && worker.Operation.RemoveLocalInstance)
                {
                    Directory.Delete(Path.GetDirectoryName(worker.Operation.Source[0]), true);
                }
            }
            catch
            {
            }
            worker = null;
        }

        public void Dispose()
        {
            foreach (IPackageTargetWorker w in this.PersistingWorkers)
            {
                w.Dispose();
            }
        }
    }


    public class CloudDataPackageService : DataPackageService
    {
        public override List<TaskOperation> QueryPendingPackages()
        {
            return PackageDistributionLists.GetCloudPendingPackages();
        }
    }

    /// <summary>
    /// Class that filters the lists from Server
    /// </summary>
    public class LocalLists
    {
        /// <summary>
        /// List of cloud packages for servings. Not hold, not persistent
        /// </summary>
        /// <returns></returns>
        public static List<TaskOperation> GetCloudPendingPackages(List<TaskOperation> collection)
        {
            return collection
                .Where(x => !x.Hold && !x.Persistent && (x.OperationType == PackageOperationType.RepositoryContent || x.OperationType == PackageOperationType.Backup))
                .OrderBy(x => x.Priority)
                .ThenByDescending(x => x.CreationDate)
                .ToList();
        }

        /// <summary>
        /// List of persistent tasks. not hold, persistent.
        /// </summary>
        /// <returns></returns>
        public static List<TaskOperation> GetPersistentPendingPackages(List<TaskOperation> collection)
        {
            return collection
                .Where(x => !x.Hold && x.Persistent)
                .OrderBy(x => x.Priority)
                .ThenByDescending(x => x.CreationDate)
                .ToList();
        }

        /// <summary>
        /// List of packages that are not hold, not critical and not persistent.
        /// </summary>
        /// <returns></returns>
        public static List<TaskOperation> GetStandardPendingPackages(List<TaskOperation> collection)
        {
            return collection
                .Where(x => !x.Hold && !x.Persistent && x.Priority != OperationPriority.Critical && (x.OperationType != PackageOperationType.RepositoryContent && x.OperationType != PackageOperationType.Backup))
                .OrderBy(x => x.Priority)
                .ThenByDescending(x => x.CreationDate)
                .ToList();
        }

        /// <summary>
        /// List of critical packages that are not hold, not persistent.
        /// </summary>
        /// <returns></returns>
        public static List<TaskOperation> GetCriticalPendingPackages(List<TaskOperation> collection)
        {
            return collection
                .Where(x => !x.Hold && !x.Persistent && x.Priority == OperationPriority.Critical && (x.OperationType != PackageOperationType.RepositoryContent && x.OperationType != PackageOperationType.Backup))
                .OrderByDescending(x => x.CreationDate)
                .ToList();
        }
    }


    /// <summary>
    /// API for package distribution that filters the result from Server against conditions.
    /// </summary>
    public class PackageDistributionLists
    {
        /// <summary>
        /// List of cloud packages for servings. Not hold, not persistent
        /// </summary>
        /// <returns></returns>
        public static List<TaskOperation> GetCloudPendingPackages()
        {
            return LocalLists.GetCloudPendingPackages(CaldeTiaServiceClient.Instance.GetPendingTasks());
        }

        /// <summary>
        /// List of persistent tasks. not hold, persistent.
        /// </summary>
        /// <returns></returns>
        public static List<TaskOperation> GetPersistentPendingPackages()
        {
            return LocalLists.GetPersistentPendingPackages(CaldeTiaServiceClient.Instance.GetPendingTasks());
        }

        /// <summary>
        /// List of packages that are not hold, not critical and not persistent.
        /// </summary>
        /// <returns></returns>
        public static List<TaskOperation> GetStandardPendingPackages()
        {
            return LocalLists.GetStandardPendingPackages(CaldeTiaServiceClient.Instance.GetPendingTasks());
        }

        /// <summary>
        /// List of critical packages that are not hold, not persistent.
        /// </summary>
        /// <returns></returns>
        public static List<TaskOperation> GetCriticalPendingPackages()
        {
            return LocalLists.GetCriticalPendingPackages(CaldeTiaServiceClient.Instance.GetPendingTasks());
        }
    }

    public class PesistentDataPackageService : DataPackageService
    {
        protected override bool AnyBackupIsRunning()
        {
            // Persistent jobs are never deferred for backups.
            return false; //does not emebers on backup, they just leave shadow copies
        }

        /// <summary>
        /// Persistent service overriden to stay there to operate easy stuff.
        /// </summary>
        /// <param name="somethingdone"></param>
        protected override void LeaveIfNoWork(bool somethingdone)
        {
            //nothing: never leave
        }

        public override bool NeedToStayIdle()
        {
            // The first pass runs immediately. Every later pass first sleeps 30 seconds. This
            // never reports idle, so persistent jobs are not held back by running async jobs.
            if (this.firstrun)
            {
                this.firstrun = false;
                return false;
            }
            this.StayIdle(); //stay at least 30 seconds between each operation to avoid disk over collition sequenceing
            return false;
        }

        public override void StayIdle()
        {
            System.Threading.Thread.Sleep(new TimeSpan(0, 0, 30));
        }

        public override List<TaskOperation> QueryPendingPackages()
        {
            return PackageDistributionLists.GetPersistentPendingPackages();
        }

        public override void CleanPersistingQueue()
        {
            if (this.PersistingWorkers == null || this.PersistingWorkers.Count == 0)
            {
                return;
            }
            
            for (int i = 0; i < this.PersistingWorkers.Count; i++)
            {
                // Dispose returns whether the worker could be released. Only released workers are
                // removed, and i is stepped back so the element shifted into slot i is not
                // skipped.
                if (this.PersistingWorkers[i].Dispose())
                {
                    MessageManager.Instance.Send(this, "Persistent worker [" + this.PersistingWorkers[i].Operation.Name + "] disposed.");
                    this.PersistingWorkers.RemoveAt(i);
                    i--;
                }
            }
        }

        /// <summary>
        /// No email for persistent.
        /// </summary>
        public override void AnnounceDone()
        {
            //nothing for persistent
        }

        public override void AnnounceStart()
        {
            //nothing for persistent
        }

        private DateTime _lastPersistentClear = DateTime.Now;

        private bool firstrun = true;
    }

    public class CriticalPriorityDataPackageService : DataPackageService
    {
        public override List<TaskOperation> QueryPendingPackages()
        {
            return PackageDistributionLists.GetCriticalPendingPackages();
        }
    }

}
