using System.Threading;
using Selriza.IO.UserSpace.Model;

namespace Selriza.IO.UserSpace
{
    /// <summary>
    /// The one state the whole file system is in; harvesting, copies and maintenance wait here
    /// until it is free for servicing and then take it.
    /// </summary>
    public class GlobalFSState
    {
        private static readonly GlobalFSState _instance = new GlobalFSState();
        private readonly object _syncObj = new object();
        private GlobalFSStateType _state = GlobalFSStateType.AvailableForServicing;

        public static GlobalFSState Instance
        {
            get { return _instance; }
        }

        public GlobalFSStateType GetState()
        {
            lock (_syncObj)
                return _state;
        }

        public void SetState(GlobalFSStateType state)
        {
            lock (_syncObj)
            {
                _state = state;
                Monitor.PulseAll(_syncObj);
            }
        }

        /// <summary>
        /// Blocks until the state is the one given.
        /// </summary>
        public void WaitFor(GlobalFSStateType state)
        {
            lock (_syncObj)
                while (_state != state)
                    Monitor.Wait(_syncObj);
        }
    }
}
