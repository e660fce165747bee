/*
 * Gives derived entities a shared counter-based lock that callers take, release and wait on.
 */
using System.Threading;

namespace CaldeTia.Virtual.Common
{
    /// <summary>
    /// A lock counter updated with Interlocked operations, and WaitForUnlock polls every
    /// 25 s.
    /// </summary>
    public class BaseVirtualEntity
    {
        internal int _connectionsCount;

        private int _lockCount;

        internal void Lock()
        {
            Interlocked.Increment(ref _lockCount);
        }

        internal void UnLock()
        {
            // A compare-and-swap loop: it decrements only while the count is above zero, and it
            // retries if another thread changed the count between the read and the swap.
            int current;
            do
            {
                current = _lockCount;
                if (current <= 0)
                    return;
            } while (Interlocked.CompareExchange(ref _lockCount, current - 1, current) != current);
        }

        internal void WaitForUnlock()
        {
            while (_lockCount > 0)
            {
                Thread.Sleep(25000);
            }
        }

        internal void WaitForUnlockThenLockForMe()
        {
            // Claims the lock only when the count is 0, by setting it to 1 in one atomic step.
            while (Interlocked.CompareExchange(ref _lockCount, 1, 0) != 0)
            {
                Thread.Sleep(25000);
            }
        }
    }
}
