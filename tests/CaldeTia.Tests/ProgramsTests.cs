/*
 * Runs the built programs under Mono as child processes in a pseudo terminal and checks both their
 * output and what they change on running servers. Terminal starts a command through script,
 * gathers its output on a background thread and answers cursor queries. Run waits for a
 * short-lived program to exit. Server prepares a temp folder, picks a port, copies the
 * executables, rewrites the config's URL and starts the backup service. The class fixture Servers
 * holds servers A and B, which most tests share. Until polls a condition, and the tests check
 * results both through each server's client and through the program output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CaldeTia.DataModel;
using CaldeTia.DataServices.Client;
using CaldeTia.DataStore;
using CaldeTia.DataStore.Model;
using Xunit;

namespace CaldeTia.Tests
{
    /// <summary>
    /// The programs started as their users start them (mono X.exe with MONO_IOMAP=all) against servers run
    /// from CaldeTia.BackupService.exe. Each server runs from its own temp folder holding a copy of the
    /// program, its .config with a free port, the executors its Scheduler may start and its Data folder,
    /// which the test seeds behind the licence check (a License record); MONO_PATH finds the libraries in
    /// the build folder. Programs run in a terminal made by util-linux `script` (cursor, colours, Ctrl+C).
    /// </summary>
    public class ProgramsTests : IClassFixture<ProgramsTests.Servers>
    {
        /// <summary>
        /// The test assembly's folder, which holds the built executables and their libraries; it
        /// serves as MONO_PATH and as the source of every copy.
        /// </summary>
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        private readonly Servers _servers;

        public ProgramsTests(Servers servers)
        {
            _servers = servers;
        }

        /// <summary>
        /// A program in a pseudo terminal: answers the console's cursor position queries, Ctrl+C is ^C.
        /// </summary>
        public class Terminal : IDisposable
        {
            private readonly Process _process;
            private readonly StringBuilder _out = new StringBuilder();

            public Terminal(string folder, string command)
            {
                // script runs with -q (quiet), -f (flush output), -e (return the child's exit
                // code) and -c (command), and writes its transcript to /dev/null. stty sets a
                // 160×50 size, then exec replaces the shell with the program.
                var info = new ProcessStartInfo("script", "-qfec \"stty cols 160 rows 50; exec " + command + "\" /dev/null")
                {
                    UseShellExecute = false, WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true
                };
                // MONO_IOMAP=all makes Mono tolerate Windows-style paths, with backslashes and any
                // letter case.
                info.EnvironmentVariables["MONO_IOMAP"] = "all";
                info.EnvironmentVariables["MONO_PATH"] = Bin;
                info.EnvironmentVariables["TERM"] = "xterm";
                _process = Process.Start(info);
                // The reader runs as a background thread, so it never keeps the test process
                // alive; it ends when Read returns 0 at end of output.
                new Thread(() =>
                {
                    var buffer = new byte[4096];
                    int n;
                    while ((n = _process.StandardOutput.BaseStream.Read(buffer, 0, buffer.Length)) > 0)
                        lock (_out)
                        {
                            var text = Encoding.UTF8.GetString(buffer, 0, n);
                            _out.Append(text);
                            // Programs sharing the terminal may ask in one read: each query gets its answer.
                            for (int i = text.IndexOf("\x1b[6n"); i >= 0; i = text.IndexOf("\x1b[6n", i + 1))
                                Send("\x1b[" + (_out.ToString().Count(x => x == '\n') + 1) + ";1R");
                        }
                }) { IsBackground = true }.Start();
            }

            public string Output
            {
                // Reads take the same lock as the reader thread, so the text is never half
                // appended.
                get { lock (_out) return _out.ToString(); }
            }

            public void Send(string keys)
            {
                _process.StandardInput.Write(keys);
                _process.StandardInput.Flush();
            }

            public bool WaitForExit(int seconds)
            {
                // WaitForExit takes milliseconds, so 150 seconds becomes 150000.
                return _process.WaitForExit(seconds * 1000);
            }

            public void Dispose()
            {
                // Kill throws once the process has exited; that exception is ignored.
                try { _process.Kill(); } catch { }
            }
        }

        /// <summary>
        /// Runs a program from the build folder and fails, with its output as the message, unless
        /// it exits within 150 seconds. The returned Terminal still holds the output.
        /// </summary>
        public static Terminal Run(string command)
        {
            var t = new Terminal(Bin, "mono " + command);
            Assert.True(t.WaitForExit(150), t.Output);
            return t;
        }

        public static void Save<T>(string data, params T[] items) where T : IStorableObject
        {
            // Max throws on an empty item list, so at least one item is required. KeyCounter is
            // set to the highest UniqueID passed in, here the id of the last seeded record.
            var collection = new StoreCollection<T> { KeyCounter = items.Max(x => x.UniqueID) };
            collection.Items.AddRange(items);
            collection.Save(data);
        }

        public static bool Until(Func<bool> condition, int seconds)
        {
            // The condition is tested before each half-second sleep, so a condition that is
            // already true returns at once. When the time runs out the method returns false.
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(500))
                if (condition())
                    return true;
            return false;
        }

        public class Server : IDisposable
        {
            /// <summary>
            /// Each server gets its own uniquely named folder, so servers never share data or
            /// copied executables.
            /// </summary>
            public readonly string Folder = Path.Combine(Path.GetTempPath(), "CaldeTiaProgram_" + Guid.NewGuid().ToString("N"));
            public readonly string Url;
            public readonly Terminal Program;
            public readonly CaldeTiaServiceClient Client;

            /// <summary>
            /// licensed: seeds the License record the wizard registers; seed adds the test's own records.
            /// </summary>
            public Server(bool licensed, Action<string> seed, params string[] executors)
            {
                var data = Path.Combine(Folder, "Data");
                Directory.CreateDirectory(data);
                if (licensed)
                    Save(data, new License { UniqueID = 1, TypeName = "Enterprise", InstanceName = "test", Serial = "S-1", Features = new List<string> { "CLOUD", "ENTERPRISE_CLOUD" } });
                seed?.Invoke(data);

                // Binding port 0 lets the system choose a free port; the listener is stopped right
                // away so that the service can bind the same port.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
                listener.Stop();
                // The backup service is always copied, in addition to any executors the test asks
                // for, together with each .config file.
                foreach (var exe in executors.Concat(new[] { "CaldeTia.BackupService" }))
                {
                    File.Copy(Path.Combine(Bin, exe + ".exe"), Path.Combine(Folder, exe + ".exe"));
                    File.Copy(Path.Combine(Bin, exe + ".exe.config"), Path.Combine(Folder, exe + ".exe.config"));
                }
                var config = Path.Combine(Folder, "CaldeTia.BackupService.exe.config");
                // Replaces the fixed URL in the copied config with the chosen one, so the service
                // listens on the port picked above.
                File.WriteAllText(config, File.ReadAllText(config).Replace("http://127.0.0.1:49390/", Url));

                Program = new Terminal(Folder, "mono CaldeTia.BackupService.exe");
                // Only a licensed server is awaited, for up to 60 seconds, until it accepts TCP
                // connections; an unlicensed one is expected to exit instead.
                if (licensed)
                    Assert.True(Until(() => { try { new TcpClient("127.0.0.1", new Uri(Url).Port).Close(); return true; } catch { return false; } }, 60), Program.Output);
                Client = new CaldeTiaServiceClient().Configure(Url);
            }

            public List<string> Log()
            {
                // Reads the log from entry 0 and formats each entry as Source>>Text, the form the
                // tests match by prefix.
                return Client.GetLogEntries(0).Select(x => x.Source + ">>" + x.Text).ToList();
            }

            public void Dispose()
            {
                // Kills the program, disposes the client and waits a second before deleting the
                // folder; an error while deleting is ignored.
                Program.Dispose();
                Client.Dispose();
                Thread.Sleep(1000);
                try { Directory.Delete(Folder, true); } catch { }
            }
        }

        /// <summary>
        /// Server A with an on-demand backup set (1) and a scheduled set that already ran (2); server B
        /// plain. Neither holds executors: their Schedulers log that they can't start them.
        /// </summary>
        public class Servers : IDisposable
        {
            public readonly Server A, B;

            public Servers()
            {
                // Set 1 runs on demand on every day of the week. Set 2 has its next run tomorrow
                // and its last status Successful.
                A = new Server(true, data =>
                {
                    var demand = new BackupSet { UniqueID = 1, Name = "demand" };
                    demand.Schedule.StartMode = BackupSetStartMode.OnDemand;
                    demand.Schedule.Days.SetFullWeek();
                    var ran = new BackupSet { UniqueID = 2, Name = "ran" };
                    ran.Schedule.NextRun = DateTime.Now.AddDays(1);
                    ran.Schedule.Status = BackupOperationResult.Successful;
                    Save(data, demand, ran);
                });
                // B is licensed but holds no further records.
                B = new Server(true, null);
            }

            public void Dispose()
            {
                A.Dispose();
                B.Dispose();
            }
        }

        [Fact]
        public void FreshDataFolderStopsAtTheLicenceCheck()
        {
            using (var server = new Server(false, null))
            {
                // Without a License record the service exits by itself within 60 seconds.
                Assert.True(server.Program.WaitForExit(60));
                Assert.Contains("Unregistered instance", server.Program.Output);
            }
        }

        [Fact]
        public void ServerSchedulesItsExecutorsAndCtrlCStopsThem()
        {
            // Seeds a set whose next run was a minute ago and a cleanup task, and copies all three
            // executors so the Scheduler can start them.
            using (var server = new Server(true, data =>
            {
                var due = new BackupSet { UniqueID = 1, Name = "due" };
                due.Schedule.Days.SetFullWeek();
                due.Schedule.NextRun = DateTime.Now.AddMinutes(-1);
                Save(data, due);
                Save(data, new TaskOperation { UniqueID = 1, OperationType = PackageOperationType.SystemCleanup, Name = "cleanup", WorkFolder = Path.Combine(data, "cleanup") + Path.DirectorySeparatorChar });
            }, "CaldeTiaBackupExecutor", "DataPackageServiceExecutor", "PersistentPackageExecutor"))
            {
                var expected = new[] { "Scheduler>>Starting CaldeTiaBackupExecutor 1 ", "BackupExecutor>>Marking backupset as",
                    "SystemCleanup>>DataPackageServiceExecutor execution terminated.", "PesistentDataPackageService>>Checking for pending data packages..." };
                // Waits up to 90 seconds until every expected prefix appears in the log; on
                // failure the message shows both the log and the program's output.
                Assert.True(Until(() => expected.All(e => server.Log().Any(x => x.StartsWith(e))), 90), string.Join("\n", server.Log()) + "\n" + server.Program.Output);
                // The cleanup task has run by now, so no tasks remain pending.
                Assert.Empty(server.Client.GetPendingTasks());

                // \x03 is the Ctrl+C byte; the terminal delivers it to the program as an
                // interrupt.
                server.Program.Send("\x03");
                Assert.True(server.Program.WaitForExit(60), server.Program.Output);
                // The shutdown message is checked in the log file on disk, since the service no
                // longer answers client calls.
                Assert.Contains("The server is shutting down.", File.ReadAllText(Path.Combine(server.Folder, "Data", "CaldeTia.DataModel.LogEntry.xml")));
                // Then no process whose /proc cmdline mentions the server folder may remain, so
                // the executors have stopped too. A process that vanishes during the read counts
                // as a non-match.
                Assert.True(Until(() => !Directory.GetDirectories("/proc").Any(x =>
                {
                    try { return File.ReadAllText(Path.Combine(x, "cmdline")).Contains(server.Folder); } catch { return false; }
                }), 10));
            }
        }

        [Fact]
        public void BackupExecutorRunsAnOnDemandSetAndRefusesAScheduledOneThatRan()
        {
            // Set 2 is scheduled and has already run, so the executor refuses it, and the set's
            // status is Canceled afterwards.
            var refused = Run("CaldeTiaBackupExecutor.exe 2 " + _servers.A.Url);
            Assert.Contains("Only OnDemand backups can be runned interactively", refused.Output);
            Assert.Equal(BackupOperationResult.Canceled, _servers.A.Client.GetBackupSet(2).Status);
            // No set with id 99 exists in A's data.
            Assert.Contains("No backup found with id 99", Run("CaldeTiaBackupExecutor.exe 99 " + _servers.A.Url).Output);

            var run = Run("CaldeTiaBackupExecutor.exe 1 " + _servers.A.Url);
            Assert.Contains("Backup execution completed.", run.Output);
            var set = _servers.A.Client.GetBackupSet(1);
            // The run stamps today as LastRun and leaves the status at NeverStarted.
            Assert.Equal(DateTime.Today, set.Schedule.LastRun.Date);
            Assert.Equal(BackupOperationResult.NeverStarted, set.Status);
        }

        [Fact]
        public void PackageExecutorRunsOneTask()
        {
            _servers.A.Client.EnqueueTask(new TaskOperation { OperationType = PackageOperationType.SystemCleanup, Name = "cleanup", WorkFolder = Path.Combine(_servers.A.Folder, "cleanup") + Path.DirectorySeparatorChar });
            // Other tests may leave tasks pending on A, so the new one is found as the single
            // non-persistent task.
            int id = _servers.A.Client.GetPendingTasks().Single(x => !x.Persistent).UniqueID;

            // The arguments are the task id, 0 and the server URL, the same form the Scheduler
            // uses when it starts this executor.
            Assert.Contains("=>SystemCleanupWorker=>Initializing SystemCleanupWorker.", Run("DataPackageServiceExecutor.exe " + id + " 0 " + _servers.A.Url).Output);
            Assert.DoesNotContain(_servers.A.Client.GetPendingTasks(), x => x.UniqueID == id);
            // The task's end reaches the server log asynchronously, so it is polled for up to 10
            // seconds.
            Assert.True(Until(() => _servers.A.Log().Contains("SystemCleanup>>DataPackageServiceExecutor execution terminated."), 10));
        }

        [Fact]
        public void PersistentExecutorWorksThroughThePersistentTasks()
        {
            // A persistent task is not started by the package executor; the persistent executor
            // picks it up instead.
            _servers.A.Client.EnqueueTask(new TaskOperation { OperationType = PackageOperationType.SystemCleanup, Name = "persistent", Persistent = true, WorkFolder = Path.Combine(_servers.A.Folder, "cleanup") + Path.DirectorySeparatorChar });

            using (var executor = new Terminal(Bin, "mono PersistentPackageExecutor.exe " + _servers.A.Url))
            {
                // The executor keeps running, so success here means no persistent task is still
                // pending within 60 seconds.
                Assert.True(Until(() => !_servers.A.Client.GetPendingTasks().Any(x => x.Persistent), 60), executor.Output);
                Assert.True(Until(() => executor.Output.Contains("=>SystemCleanupWorker=>Initializing SystemCleanupWorker."), 10), executor.Output);
            }
        }

        [Fact]
        public void CloudyConfiguresAServerAttachesAClientAndPings()
        {
            // Leaving out the storage path prints the usage line.
            Assert.Contains("cloudy.exe --server <server url> <server storage path>", Run("cloudy.exe --server").Output);

            // Configures B as a cloud server with storage under its own folder; the output reports
            // the quota and the token.
            var server = Run("cloudy.exe --server " + _servers.B.Url + " " + Path.Combine(_servers.B.Folder, "cloud")).Output;
            Assert.Contains("Assigned quota : 0 bytes", server);
            Assert.True(Directory.Exists(Path.Combine(_servers.B.Folder, "cloud")));
            // The token is the text after "Server token is " up to the carriage return, because
            // the terminal ends lines with \r\n.
            var token = server.Split(new[] { "Server token is " }, StringSplitOptions.None)[1].Split('\r')[0];

            // Attaching A to B names the target after B's instance name "test", which comes from
            // the seeded License.
            Assert.Contains("Cloud target 'test Cloud Facility' added to list. Endpoint is " + _servers.B.Url, Run("cloudy.exe --client " + _servers.A.Url + " " + _servers.B.Url + " " + token).Output);
            Assert.Contains(_servers.A.Client.GetCloudNetworkShares(), x => x.Signature == _servers.B.Url);

            // The ping sends the seeded serial S-1, instance "test", a machine and a disk name to
            // B, and expects a change id in reply.
            Assert.Contains("Change ID ==> [", Run("cloudy.exe --ping " + _servers.B.Url + " S-1 test web01 web01.vmdk").Output);
        }

        [Fact]
        public void VTailPrintsTheLogColouredBySeverity()
        {
            // vtail follows A's log; the second argument is 1.
            using (var tail = new Terminal(Bin, "mono vtail.exe " + _servers.A.Url + " 1"))
            {
                Assert.True(Until(() => tail.Output.Contains(">>Info>>CaldeTiaInstance>>"), 30), tail.Output);
                // Asking for a cloud token makes the server log a warning, which gives a line of
                // known severity.
                _servers.A.Client.GetCloudToken();
                Assert.True(Until(() => tail.Output.Contains(">>Remote client requested token generation."), 30), tail.Output);
                // These are ANSI foreground colours: 33 is yellow for Warning, 37 is white for
                // Info and 31 is red for Error. The Scheduler error arises because A holds no
                // executors.
                Assert.Matches("\x1b\\[33m[^\x1b]*>>Warning>>CaldeTia Server>>Remote client requested token generation.", tail.Output);
                Assert.Matches("\x1b\\[37m[^\x1b]*>>Info>>CaldeTiaInstance>>", tail.Output);
                Assert.Matches("\x1b\\[31m[^\x1b]*>>Error>>Scheduler>>Could not start ", tail.Output);
            }
        }
    }
}
