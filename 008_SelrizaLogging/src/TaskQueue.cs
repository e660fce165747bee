using System;
using System.Threading.Tasks;

namespace Selriza.Logging
{
    /// <summary>
    /// Runs queued actions one after the other on the thread pool, or at once when asked to wait.
    /// </summary>
    public class TaskQueue
    {
        private readonly object _lock = new object();
        private Task _last = Task.FromResult(0);

        public void Queue(bool wait, Action action)
        {
            Task task;
            lock (_lock)
            {
                task = _last = _last.ContinueWith(t => action());
            }
            if (wait)
                task.Wait();
        }
    }
}
