using System.Threading;

namespace CaldeTia.Virtual.Common
{
    /// <summary>
    /// A non-atomic lock counter. The ++ and -- are not thread-safe, and WaitForUnlock polls every
    /// 25 s.
    /// </summary>
    public class BaseVirtualEntity
    {
        internal int _connectionsCount;

        private int _lockCount;

        internal void Lock()
        {
            _lockCount++;
        }

        internal void UnLock()
        {
            // The count never drops below zero, so extra UnLock calls are harmless.
            _lockCount--;
            if (_lockCount < 0)
                _lockCount = 0;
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
            WaitForUnlock();
            Lock();
        }
    }
}
