/*
 * Checks error and data reporting against a local VendorServer. The process-wide default web proxy
 * is pointed at the server's port, and the test reads each received item back from the files the
 * server writes under its folder. A second test points the proxy at a port where nothing listens
 * and expects the exception text in the local log file. FreePort and UseProxy are also used by
 * other classes in the same collection. Each test restores the previous proxy in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Selriza.Windows.Errors;
using VendorServices;
using Xunit;

namespace CaldeTia.Tests
{
    /// <summary>
    /// 010 and 005 name the vendor's host names; the proxy setting points them at the VendorServices
    /// replacement on this machine (local addresses bypass it, so other tests are not affected).
    /// </summary>
    [Collection("VendorServices")]
    public class ErrorsTests
    {
        /// <summary>
        /// Binding to port 0 lets the system choose a free port. The listener is stopped at once so
        /// the caller can reuse the number, though nothing holds it in the meantime.
        /// </summary>
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        internal static void UseProxy(int port)
        {
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port) { BypassProxyOnLocal = true };
        }

        [Fact]
        public void ReportsReachThePortal()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var port = FreePort();
            var server = new VendorServer(port, folder, folder);
            // Kept so the finally block can put the process-wide proxy back for later tests.
            var proxy = WebRequest.DefaultWebProxy;
            try
            {
                server.Start();
                UseProxy(port);
                ErrorsReporter.Report(new InvalidOperationException("disk lost"), "CaldeTia", "1.0");
                DataReporter.Report(new AppData { Id = "instance-7" });
                // Single() needs exactly one file in each folder, so a missing or duplicated
                // report fails the test.
                Assert.Contains("disk lost", File.ReadAllText(Directory.GetFiles(Path.Combine(folder, "exceptions")).Single()));
                Assert.Contains("instance-7", File.ReadAllText(Directory.GetFiles(Path.Combine(folder, "appdata")).Single()));
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
                server.Stop();
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void WithNoPortalTheErrorGoesToTheLogFile()
        {
            // The code writes ".\Errors_Report.log"; the same name maps to the same file with or
            // without MONO_IOMAP.
            const string log = ".\\Errors_Report.log";
            var proxy = WebRequest.DefaultWebProxy;
            try
            {
                File.Delete(log);
                // A freed port with no server behind it gives the reporter no portal to reach,
                // which is the case this test expects to end in the log file.
                UseProxy(FreePort());
                ErrorsReporter.Report(new InvalidOperationException("disk lost"));
                Assert.Contains("disk lost", File.ReadAllText(log));
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
                File.Delete(log);
            }
        }
    }
}
