/*
 * Tracks lanes with one shared counter on a single instance created on first use. A caller takes a
 * ticket, which raises the count, waits until at most one holder remains, then calls Leave to
 * lower it again.
 */
using System;
using System.ServiceModel;
using System.Threading;

namespace CaldeTia.Server.Technologies
{
    /// <summary>
    /// This class is the only instance to register new lanes or test if a lane is free.
    /// </summary>
    public class LaneSwitcher
    {
        private int _queueCounter = 0;

        private static LaneSwitcher _Instance;
        public static LaneSwitcher Instance
        {
            get
            {
                if (_Instance == null)
                {
                    _Instance = new LaneSwitcher();
                }
                return _Instance;
            }
        }

        public int GetLaneTicketId()
        {
            int counter = Interlocked.Increment(ref _queueCounter);

            // Increment returns the new count, so this yields the count before this call: the
            // first caller gets 0, the next 1.
            return counter - 1;
        }

        public void WaitForFreeLane()
        {
            // Checks once per minute and returns at once when the count is 0 or 1.
            while (_queueCounter > 1)
            {
                Thread.Sleep(new TimeSpan(0, 1, 0));
            }
        }

        public void Leave()
        {
            Interlocked.Decrement(ref _queueCounter);
        }
    }
}
