using System;
using System.IO;
using System.Linq;
using System.Net;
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
            var served = Path.Combine(folder, "patches", "demo", "MSIL");
            Directory.CreateDirectory(Path.Combine(served, "1.0.0.0"));
            Directory.CreateDirectory(Path.Combine(served, "1.0.2.0"));
            File.WriteAllText(Path.Combine(served, "1.0.2.0", "notes.txt"), "new");
            var downloads = Path.Combine(folder, "app", "__patches");
            var port = ErrorsTests.FreePort();
            var server = new VendorServer(port, Path.Combine(folder, "patches"), folder);
            var proxy = WebRequest.DefaultWebProxy;
            try
            {
                server.Start();
                ErrorsTests.UseProxy(port);
                var manager = new UpdatesManager
                {
                    UpdatableInstance = new UpdatableInstanceData
                    {
                        ApplicationName = "Demo", Architecture = "MSIL", Major = "1", Minor = "0", Build = "1", Revision = "0",
                        StartupPath = Path.Combine(folder, "app"), DownloadFolder = downloads
                    }
                };
                Assert.True(manager.DownloadPatchList());
                Assert.Equal("1.0.2.0", manager.Patches.Single().ToSignature());

                // What ApplicationPatcher.exe runs. Mono's Environment.UserInteractive is always false,
                // so Download ends in its service branch, starting __temporary__\update.bat (README).
                Record.Exception(() => new UpdatesManager().Download(downloads, new DummyUpdaterLayout()));
                Assert.Equal("new", File.ReadAllText(Path.Combine(downloads, "__temporary__", "notes.txt")));
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
                server.Stop();
                Directory.Delete(folder, true);
            }
        }
    }
}
