/*
 * Queues log entries from any thread and forwards them to CaldeTiaServiceClient.Instance.Log on
 * the thread running Run. Log enqueues and signals; Run drains the queue then resets; Stop clears
 * Enabled and signals so Run returns.
 */
using System.Collections.Generic;
using System.Threading;
using CaldeTia.DataModel;

namespace CaldeTia.DataServices.Client
{
    public class AsyncLogger
    {
        public ManualResetEvent _waitHandle;

        public bool Enabled = true;

        private static object _sync = new object();

        private Queue<LogEntry> _logEntries = new Queue<LogEntry>();

        public AsyncLogger() {
            // Starts signaled, so Run's first pass drains at once.
            _waitHandle = new ManualResetEvent(true);
        }

        public void Log(LogEntry entry) {
            lock (_sync)
            {
                _logEntries.Enqueue(entry);
                _waitHandle.Set();
            }
        }

        public void Run() {
            while (Enabled)
            {
                _waitHandle.WaitOne();
                if (!Enabled) return;
                while (true)
                {
                    LogEntry logItem;
                    lock (_sync)
                    {
                        if (_logEntries.Count == 0)
                        {
                            // Resetting under the lock keeps a concurrent Log's Set from being
                            // lost.
                            _waitHandle.Reset();
                            break;
                        }
                        logItem = _logEntries.Dequeue();
                    }
                    // Called outside the lock so Log never waits on the service.
                    CaldeTiaServiceClient.Instance.Log(logItem);
                }
            }
        }

        public void Stop() {
            Enabled = false;
            _waitHandle.Set();
        }
    }
}
