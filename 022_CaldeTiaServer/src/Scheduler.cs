using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Selriza.Logging.Messaging;
using Selriza.Portable.Extensions;
using CaldeTia.DataModel;
using CaldeTia.DataServices;
using CaldeTia.DataStore;

namespace CaldeTia.Server
{
    /// <summary>
    /// The server's scheduling loop. It keeps the persistent package executor running, starts a
    /// backup executor for every backup set that is due and a package executor for every pending
    /// task, each as a separate program from the base folder.
    /// </summary>
    public class Scheduler : IDisposable
    {
        private static readonly TimeSpan Interval = new TimeSpan(0, 0, 15);

        private string _serverAddress;
        private string _baseFolder;
        private bool _lonerStarter;
        private Process _persistent;
        private Dictionary<int, Process> _backups = new Dictionary<int, Process>();
        private Dictionary<int, Process> _tasks = new Dictionary<int, Process>();
        private List<int> _userRequested = new List<int>();

        /// <summary>
        /// With lonerstarter, only one backup or package executor runs at a time.
        /// </summary>
        public Scheduler(string serveraddress, string basefolder, bool lonerstarter)
        {
            _serverAddress = serveraddress;
            _baseFolder = basefolder;
            _lonerStarter = lonerstarter;
        }

        public void Run()
        {
            MessageManager.Instance.Send(this, "Scheduler started on " + _serverAddress + " from " + _baseFolder + ".");
            while (true)
            {
                try
                {
                    KeepPersistentExecutor();
                    StartDueBackupSets();
                    OpenServiceWindows();
                    StartPendingTasks();
                }
                catch (ThreadAbortException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    MessageManager.Instance.Send(MessageType.Error, this, ex.ToStringComplete());
                }
                Thread.Sleep(Interval);
            }
        }

        private void KeepPersistentExecutor()
        {
            if (_persistent != null && !_persistent.HasExited)
                return;

            _persistent = Start("PersistentPackageExecutor", _serverAddress);
        }

        /// <summary>
        /// A scheduled set is due once its next run has passed; its next run is moved on as it
        /// starts. A user requested (ASAP) set starts once. On-demand sets are left to the user.
        /// </summary>
        private void StartDueBackupSets()
        {
            foreach (var set in StoreManager.Instance.GetAllSafe<BackupSet>())
            {
                if (set.Disabled || set.StartMode == BackupSetStartMode.OnDemand || IsAlive(_backups, set.UniqueID))
                    continue;

                if (set.StartMode == BackupSetStartMode.ASAP)
                {
                    if (_userRequested.Contains(set.UniqueID))
                        continue;
                }
                else
                {
                    if (set.NextRun == DateTime.MinValue)
                    {
                        set.Schedule.UpdateNextRunDate();
                        StoreManager.Instance.Set(set);
                        continue;
                    }
                    if (set.NextRun > DateTime.Now)
                        continue;
                }

                if (!CanStart())
                    return;

                MessageManager.Instance.Send(this, "Backup set '" + set.Name + "' is due (" + set.Schedule + ").");
                // The backup executor runs a set that is not on demand only while its status is
                // NEVER_RUN, the status a finished run leaves; a new set starts as Unknown.
                set.Schedule.Status = BackupOperationResult.NeverStarted;
                StoreManager.Instance.Set(set);
                var p = Start("CaldeTiaBackupExecutor", set.UniqueID + " " + _serverAddress);
                if (p == null)
                    continue;
                _backups[set.UniqueID] = p;

                if (set.StartMode == BackupSetStartMode.ASAP)
                {
                    _userRequested.Add(set.UniqueID);
                }
                else
                {
                    set.Schedule.UpdateNextRunDate();
                    StoreManager.Instance.Set(set);
                }
            }
        }

        /// <summary>
        /// A service window enqueues a task of its type once a day, when it opens.
        /// </summary>
        private void OpenServiceWindows()
        {
            foreach (var window in StoreManager.Instance.GetAllSafe<ServiceWindow>())
            {
                if (window.LastRun.Date == DateTime.Today || !window.MayRun())
                    continue;

                window.LastRun = DateTime.Now;
                window.IsRunningWindow = true;
                StoreManager.Instance.Set(window);

                if (StoreManager.Instance.GetAllSafe<TaskOperation>().Any(x => x.OperationType == window.Type))
                    continue;

                MessageManager.Instance.Send(this, "Service window '" + window.Key + "' opened. Enqueuing " + window.Type + " task.");
                new ServiceContract().EnqueueTask(new TaskOperation() { OperationType = window.Type, Name = window.Key });
            }
        }

        /// <summary>
        /// Every pending task that is not held, persistent, started or already being run gets its
        /// own package executor, by priority. A task whose type has a closed service window waits.
        /// </summary>
        private void StartPendingTasks()
        {
            var windows = StoreManager.Instance.GetAllSafe<ServiceWindow>();
            var pending = StoreManager.Instance.GetAllSafe<TaskOperation>()
                .Where(x => !x.Hold && !x.Persistent && !x.Started)
                .OrderBy(x => x.Priority)
                .ThenBy(x => x.CreationDate)
                .ToList();

            foreach (var task in pending)
            {
                if (IsAlive(_tasks, task.UniqueID))
                    continue;

                var window = windows.Where(x => x.Type == task.OperationType).FirstOrDefault();
                if (window != null && !window.MayRun())
                    continue;

                if (!CanStart())
                    return;

                var p = Start("DataPackageServiceExecutor", task.UniqueID + " 0 " + _serverAddress);
                if (p != null)
                    _tasks[task.UniqueID] = p;
            }
        }

        private bool CanStart()
        {
            if (!_lonerStarter)
                return true;
            return !_backups.Keys.ToList().Any(x => IsAlive(_backups, x)) && !_tasks.Keys.ToList().Any(x => IsAlive(_tasks, x));
        }

        private bool IsAlive(Dictionary<int, Process> processes, int id)
        {
            Process p;
            if (!processes.TryGetValue(id, out p))
                return false;
            if (!p.HasExited)
                return true;
            p.Dispose();
            processes.Remove(id);
            return false;
        }

        private Process Start(string program, string arguments)
        {
            var file = Path.Combine(_baseFolder, program + ".exe");
            try
            {
                MessageManager.Instance.Send(MessageType.DebugInfo, this, "Starting " + program + " " + arguments);
                return Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, WorkingDirectory = _baseFolder });
            }
            catch (Exception ex)
            {
                MessageManager.Instance.Send(MessageType.Error, this, "Could not start " + file + ". " + ex.Message);
                return null;
            }
        }

        public void Dispose()
        {
            foreach (var p in _backups.Values.Concat(_tasks.Values))
                p.Dispose();
            _backups.Clear();
            _tasks.Clear();
            if (_persistent != null)
                _persistent.Dispose();
            _persistent = null;
        }
    }
}
