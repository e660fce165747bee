using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Selriza.ApplicationUpdate;
using VendorServices;
using Xunit;

namespace CaldeTia.Tests
{
    [Collection("VendorServices")]
    public class UpdateTests
    {
        [Fact]
        public void UpdateCheckFindsServedPatchesAndThePatcherDownloadsThem()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var served = Path.Combine(folder, "patches", "applicationpatcher", "MSIL");
            Directory.CreateDirectory(Path.Combine(served, "0.0.0.0"));
            Directory.CreateDirectory(Path.Combine(served, "1.0.2.0"));
            File.WriteAllText(Path.Combine(served, "1.0.2.0", "notes.txt"), "new");
            var app = Path.Combine(folder, "app");
            Directory.CreateDirectory(app);
            // The patcher runs from this copy, so each assembly it loads has to sit beside it. The
            // copies come from the test output folder.
            foreach (var file in new[] { "ApplicationPatcher.exe", "Selriza.ApplicationUpdate.dll", "Newtonsoft.Json.dll", "Selriza.Windows.Errors.dll" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(app, file));
            var downloads = Path.Combine(app, "__patches");
            var port = ErrorsTests.FreePort();
            var server = new VendorServer(port, Path.Combine(folder, "patches"), folder);
            var proxy = WebRequest.DefaultWebProxy;
            // Saved and restored in finally, like the proxy, because both settings are
            // process-wide.
            var env = Environment.GetEnvironmentVariable("http_proxy");
            try
            {
                server.Start();
                ErrorsTests.UseProxy(port);
                Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + port);
                // The download folder the server's PatchSeekAndDownload worker chooses: beside the assembly.
                var manager = new UpdatesManager().InitializeUpdatebleInstance(Assembly.LoadFile(Path.Combine(app, "ApplicationPatcher.exe")));
                Assert.True(manager.DownloadPatchList());
                Assert.Equal("1.0.2.0", manager.Patches.Single().ToSignature());
                // A version part above 99 compares as a number.
                Assert.True(Patch.IsGreater("1.1.0.0", 1, 0, 100, 0));

                // ApplicationPatcher.exe, started with the folder. Mono's Environment.UserInteractive is always
                // false, so its Download ends in its service branch, starting __temporary__\update.bat (README).
                Assert.True(manager.ExecutePatcher());
                var notes = Path.Combine(downloads, "__temporary__", "notes.txt");
                // Polls up to 300 times at 100 ms, about 30 seconds, until the file exists with
                // the served content, since the patcher finishes outside this call.
                for (int i = 0; i < 300 && !(File.Exists(notes) && File.ReadAllText(notes) == "new"); i++)
                    Thread.Sleep(100);
                Assert.Equal("new", File.ReadAllText(notes));
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
                Environment.SetEnvironmentVariable("http_proxy", env);
                server.Stop();
                Directory.Delete(folder, true);
            }
        }
    }
}
