/*
 * Counts nested Lock calls, so IsLocked stays true until each one is matched by Unlock; extra
 * Unlock calls keep the count at zero.
 */
using System.Xml.Serialization;

namespace CaldeTia.Server.Technologies
{
    public class ThreadLocker
    {
        private int _lockCounter=0;
        public bool IsLocked { get { return (_lockCounter != 0); } }

        public void Lock()
        {
            _lockCounter++;
        }

        public void Unlock()
        {
            _lockCounter--;
            if (_lockCounter < 0)
                _lockCounter = 0;
        }
       
    }
}
