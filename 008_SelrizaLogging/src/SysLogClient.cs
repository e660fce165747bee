/*
 * Formats messages as syslog datagrams and sends them over UDP to one endpoint set by Open,
 * through a lazily created shared instance. Log does nothing until Open has run and after Close.
 * Each send is handed to a TaskQueue, and errors while formatting or sending are caught there, so
 * they never reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;

namespace Selriza.Logging
{
    public class SysLogClient
    {
        static private SysLogClient _Instance = null;
        static public SysLogClient Instance
        {
            get
            {
                if (_Instance == null)
                {
                    _Instance = new SysLogClient();
                }

                return _Instance;
            }
        }

        private Socket _sysLogSocket;
        private IPEndPoint _sysLogEnpoint;



        private TaskQueue _QueuedTasks = new TaskQueue();


        /// <summary>
        /// Creates an IPv4 UDP socket without connecting it; IPAddress.Parse needs a literal
        /// address, not a host name.
        /// </summary>
        public void Open(string ip, int port)
        {
            _sysLogSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            _sysLogEnpoint = new IPEndPoint(IPAddress.Parse(ip), port);
        }

        /// <summary>
        /// Nulling the field makes later Log calls return early until Open is called again.
        /// </summary>
        public void Close()
        {
            if (_sysLogSocket != null)
            {
                _sysLogSocket.Close();
                _sysLogSocket = null;
            }
        }

        public void Log(DateTime date, string severity, string source, string message)
        {
            if (_sysLogSocket == null)
                return;

            this._QueuedTasks.Queue(false, () =>
            {

                try
                {
                    // Get priority
                    int pri = 0;
                    // Case is ignored; any other severity leaves pri at 0.
                    switch (severity.ToLower())
                    {
                        case "error": pri = 2; break;
                        case "warning": pri = 4; break;
                        case "info": 
                        case "information": pri = 6; break;

                    }

                    //((facility * 8) + priority)
                    int fac = 3;
                    // Example: severity "warning" gives 3 * 8 + 4 = 28.
                    int prival = (fac * 8) + pri;

                    // For severity "error", source "Db" and message "down", this gives "<26>[Db]:
                    // down"; ASCII encoding turns non-ASCII characters into '?'.
                    string data = string.Format("<{0}>{1}", prival, "[" + source + "]: " + message);
                    // Sent the syslog udp message string.
                    _sysLogSocket.SendTo(Encoding.ASCII.GetBytes(data), _sysLogEnpoint);
                }
                catch
                {
                }

            });
        }
    }
}
