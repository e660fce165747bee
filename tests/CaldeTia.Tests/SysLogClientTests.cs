/*
 * Sends one log entry through SysLogClient to a UDP listener on a loopback port chosen by the
 * system, then compares the received datagram text exactly.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Selriza.Logging;
using Xunit;

namespace CaldeTia.Tests
{
    public class SysLogClientTests
    {
        [Fact]
        public void SysLogClientSendsSyslogLineOverUdp()
        {
            using (var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // Without the five-second timeout, a datagram that never arrives would block
                // Receive forever instead of failing the test.
                listener.Client.ReceiveTimeout = 5000;
                var client = new SysLogClient();
                client.Open("127.0.0.1", ((IPEndPoint)listener.Client.LocalEndPoint).Port);
                client.Log(DateTime.Now, "Error", "Backup", "disk full");
                var from = new IPEndPoint(IPAddress.Any, 0);
                // The expected line has no timestamp, even though Log is given the current time.
                Assert.Equal("<26>[Backup]: disk full", Encoding.ASCII.GetString(listener.Receive(ref from)));
                client.Close();
            }
        }
    }
}
