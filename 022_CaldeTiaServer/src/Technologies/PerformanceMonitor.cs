/*
 * Lazily created singleton that times nested steps: Start resets the run and opens a lapse, each
 * Lapse pushes a timestamp and writes its text, and Stop pops the latest lapse to print its
 * seconds and the time since Init.
 */
using System;
using System.Collections.Generic;
using Selriza.Logging.Messaging;

namespace CaldeTia.Server.Technologies
{
    public class PerformanceMonitor
    {
        private static PerformanceMonitor _monitor;
        public static PerformanceMonitor Instance
        {
            get
            {
                if (_monitor == null)
                    _monitor = new PerformanceMonitor();
                return _monitor;
            }
        }
        
        private DateTime _init = DateTime.Now;
        private DateTime _start = DateTime.Now;
        private Stack<DateTime> _lapses = new Stack<DateTime>();

        public void Init()
        {
            _init = DateTime.Now;
        }

        public void Start(string text)
        {
            _start = DateTime.Now;
            _lapses.Clear();
            Lapse(text);
        }

        public void Lapse(string text)
        {
            _lapses.Push(DateTime.Now);
            Out.Write(text);
        }

        public void Stop(string text)
        {
            try
            {
                DateTime lapsestart = _lapses.Pop();
                // Output looks like text[1.25s][00:00:03.5000000]: the lapse in seconds to two
                // decimals, then the whole span since Init.
                Out.WriteLine(text + "["+DateTime.Now.Subtract(lapsestart).TotalSeconds.ToString("0.00")+"s]["+DateTime.Now.Subtract(_init).ToString()+"]");
            }
            catch
            {
                // With no open lapse, Pop throws, so the time is measured from Start instead.
                Out.WriteLine(text + "[" + DateTime.Now.Subtract(_start).TotalSeconds.ToString("0.00") + "s][" + DateTime.Now.Subtract(_init).ToString() + "]");
            }
        }
    }
}
