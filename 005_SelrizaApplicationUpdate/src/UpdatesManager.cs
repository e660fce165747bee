/*
 * Runs both halves of the update. In the application, InitializeUpdatebleInstance must fill
 * UpdatableInstance before Start. Start launches a thread that polls the patch list. When patches
 * exist, that thread writes the list, the instance data and copies of the updater binaries into
 * the download folder, then raises UpdatesAvailable. ExecutePatcher stops polling and launches the
 * copied ApplicationPatcher.exe with that folder as its argument. On the patcher side,
 * Download(startupfolder, layout) reads the two JSON files back and fetches every patch file into
 * a __temporary__ subfolder. It then copies them over the startup folder and restarts the
 * application, or runs update.bat when not interactive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using System.Diagnostics;
using Newtonsoft.Json;
using Selriza.ApplicationUpdate.Helpers;

namespace Selriza.ApplicationUpdate
{
    public class UpdatesManager
    {
        /// <summary>
        /// Raised on the checker thread with null event arguments, so handlers that touch UI must
        /// marshal back themselves.
        /// </summary>
        public event EventHandler UpdatesAvailable;

        public UpdatableInstanceData UpdatableInstance;
        /// <summary>
        /// Set when staging the patcher files fails. It also ends the polling loop.
        /// </summary>
        public bool RequiresElevation = false;
        public bool PatchAvailable = false;
        public List<Patch> Patches;
        public string PatcherApp = ".\\ApplicationPatcher.exe";
        public string LastError = string.Empty;
        /// <summary>
        /// When false, a found patch list only sets PatchAvailable and raises the event, and
        /// nothing is staged on disk.
        /// </summary>
        public bool InternalDownload = true;

        private IUpdaterLayout _updaterLayout;
        private System.Threading.Thread _checkerThread;

        public void Start()
        {
            Start(UpdatableInstance.CheckInterval, UpdatableInstance.InitialDelay);
        }

        public void Start(int checkinterval)
        {
            Start(checkinterval, 0);
        }

        /// <summary>
        /// Any previous download folder is deleted first, and failures are ignored, so stale staged
        /// files do not mix with a new check. The interval and delay are stored back into the
        /// instance and are written out with it when updates are staged.
        /// </summary>
        public void Start(int checkinterval, int initialdelay)
        {
            try
            {
                if (Directory.Exists(UpdatableInstance.DownloadFolder))
                {
                    Directory.Delete(UpdatableInstance.DownloadFolder, true);
                }
            }
            catch
            {
            }

            UpdatableInstance.CheckInterval = checkinterval;
            UpdatableInstance.InitialDelay = initialdelay;

            this._checkerThread = new System.Threading.Thread(CheckForUpdates);
            this._checkerThread.Start();
        }

        public void CheckForUpdates()
        {
            this.RequiresElevation = false;

            // The loop ends after the first non-empty patch list or a failed staging. It keeps
            // retrying after network or parse errors, because DownloadPatchList returns false for
            // those.
            while (true)
            {
                if (!Debugger.IsAttached)
                {
                    // Under a debugger the first check happens immediately. Otherwise every round,
                    // including the first, waits two minutes.
                    System.Threading.Thread.Sleep(new TimeSpan(0, 2, 0));
                }

                if (DownloadPatchList())
                {
                    return;
                }

                if (RequiresElevation == true)
                {
                    return;
                }

                // CheckInterval counts hours, since it fills the hours slot of the TimeSpan. The
                // default of 1 means one check per hour.
                System.Threading.Thread.Sleep(new TimeSpan(UpdatableInstance.CheckInterval, 0, 0));
            }
        }

        public bool DownloadPatchList()
        {
            try
            {
                var client = new System.Net.WebClient();

                var patchlist = client.DownloadString(new Uri(UrlHelper.GetPatchListURL(UpdatableInstance)));

                // A response of "[]" or "null" leaves the method returning false, so the caller
                // keeps polling.
                this.Patches = JsonConvert.DeserializeObject<List<Patch>>(patchlist);

                if ((this.Patches != null) && (this.Patches.Count > 0))
                {
                    this.PatchAvailable = true;

                    if (InternalDownload == true)
                    {
                        // Runs before the event is raised, so handlers can expect the download
                        // folder to be populated or RequiresElevation to be set.
                        this.PrepareForUpdate(this.Patches);
                    }

                    if (this.UpdatesAvailable != null)
                    {
                        this.UpdatesAvailable(this, null);
                    }

                    return true;
                }
            }
            catch (Exception err)
            {
                // Errors are reported and swallowed, and the method falls through to return false.
                Windows.Errors.ErrorsReporter.Report(err);
            }

            return false;
        }


        public void Terminate()
        {
            if (this._checkerThread != null)
            {
                // The thread is aborted only while it is sleeping between checks. A thread in the
                // middle of a request keeps running, and only the reference is dropped.
                if (this._checkerThread.ThreadState == System.Threading.ThreadState.WaitSleepJoin)
                {
                    this._checkerThread.Abort();
                }

                this._checkerThread = null;
            }
        }

        /// <summary>
        /// Copies the updater, its JSON library, its error library and the patcher executable
        /// beside the JSON files. The patcher then runs from the download folder instead of the
        /// startup folder whose files it later overwrites.
        /// </summary>
        private void PrepareForUpdate(List<Patch> patches)
        {
            try
            {

                // prepare folder
                if (!Directory.Exists(this.UpdatableInstance.DownloadFolder))
                {
                    Directory.CreateDirectory(this.UpdatableInstance.DownloadFolder);
                }

                // copy files
                File.WriteAllText(Path.Combine(this.UpdatableInstance.DownloadFolder, "__updates__.json"), JsonConvert.SerializeObject(patches));
                File.WriteAllText(Path.Combine(this.UpdatableInstance.DownloadFolder, "__instance__.json"), JsonConvert.SerializeObject(this.UpdatableInstance));

                File.Copy(Path.Combine(this.UpdatableInstance.StartupPath, "Selriza.ApplicationUpdate.dll"), Path.Combine(this.UpdatableInstance.DownloadFolder, "Selriza.ApplicationUpdate.dll"), true);
                File.Copy(Path.Combine(this.UpdatableInstance.StartupPath, "Newtonsoft.Json.dll"), Path.Combine(this.UpdatableInstance.DownloadFolder, "Newtonsoft.Json.dll"), true);
                File.Copy(Path.Combine(this.UpdatableInstance.StartupPath, "ApplicationPatcher.exe"), Path.Combine(this.UpdatableInstance.DownloadFolder, "ApplicationPatcher.exe"), true);
                File.Copy(Path.Combine(this.UpdatableInstance.StartupPath, "Selriza.Windows.Errors.dll"), Path.Combine(this.UpdatableInstance.DownloadFolder, "Selriza.Windows.Errors.dll"), true);
            }
            catch
            {
                // Any failure, such as an unwritable install folder, is treated as a need for
                // elevated rights. Files already written stay in place.
                RequiresElevation = true;
            }
        }

        public bool ExecutePatcher()
        {
            // Stops the checker first, so a sleeping poll cannot stage files again while the
            // patcher runs.
            this.Terminate();

            try
            {
                // The patcher receives the download folder as its only argument, quoted by
                // ShellHelper when the path contains spaces.
                this.GetProcess(Path.Combine(this.UpdatableInstance.DownloadFolder, "ApplicationPatcher.exe"),
                    ShellHelper.Escape(this.UpdatableInstance.DownloadFolder)).Start();

                return true;
            }
            catch (Exception err)
            {
                this.LastError = err.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns an unstarted process. Shell execution is used and the working directory is the
        /// executable's own folder, so relative paths inside the patcher resolve there.
        /// </summary>
        private Process GetProcess(string exe, string arguments)
        {
            return new Process()
            {
                StartInfo =
                {
                     WindowStyle = ProcessWindowStyle.Normal,
                     RedirectStandardOutput = false,
                     FileName = exe,
                     WorkingDirectory = Path.GetDirectoryName(exe),
                     Arguments = arguments,
                     UseShellExecute = true
                }
            };
        }

        /// <summary>
        /// Fetches a single patch file straight into the download folder, with no progress layout
        /// and no temporary folder. Exceptions reach the caller.
        /// </summary>
        public void Download(string file, Patch patch)
        {
            // make sure the folder exists
            if (!Directory.Exists(this.UpdatableInstance.DownloadFolder))
            {
                Directory.CreateDirectory(this.UpdatableInstance.DownloadFolder);
            }

            var targetpath = GetPathInFolder(this.UpdatableInstance.DownloadFolder, file);

            using (var client = new System.Net.WebClient())
            {
                var file_bytes = client.DownloadData(new Uri(UrlHelper.GetDownloadURL(this.UpdatableInstance, patch, file)));

                if (File.Exists(targetpath))
                {
                    File.Delete(targetpath);
                }

                File.WriteAllBytes(targetpath, file_bytes);
            }
        }

        /// <summary>
        /// Resolves file under folder and throws InvalidOperationException if the result lies
        /// outside it. For example, "..\app.exe" resolves one level up and is rejected. The
        /// trailing separator on the base keeps a sibling such as __patches2 from matching the
        /// __patches prefix. An empty folder means the current directory, and the prefix comparison
        /// ignores case.
        /// </summary>
        private static string GetPathInFolder(string folder, string file)
        {
            var basepath = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullpath = Path.GetFullPath(Path.Combine(basepath, file));

            if (!fullpath.StartsWith(basepath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Invalid patch file name: " + file);
            }

            return fullpath;
        }

        /// <summary>
        /// Patcher-side entry point. startupfolder is the folder holding the two JSON files written
        /// by PrepareForUpdate, and UpdatableInstance is replaced by the copy read from them.
        /// </summary>
        public void Download(string startupfolder, IUpdaterLayout layout)
        {
            this._updaterLayout = layout;
            var patches = JsonConvert.DeserializeObject<List<Patch>>(File.ReadAllText(Path.Combine(startupfolder, "__updates__.json")));
            this.UpdatableInstance = JsonConvert.DeserializeObject<UpdatableInstanceData>(
                File.ReadAllText(Path.Combine(startupfolder, "__instance__.json")));

            string tempfolder = Path.Combine(this.UpdatableInstance.DownloadFolder, "__temporary__");

            // The temporary folder is recreated empty, so a cancelled or failed earlier run leaves
            // nothing behind to copy.
            if (Directory.Exists(tempfolder))
            {
                Directory.Delete(tempfolder, true);
            }

            Directory.CreateDirectory(tempfolder);

            // The total is the sum of all patch sizes, which covers every file that will be
            // downloaded.
            layout.Initialize(
                this.UpdatableInstance.ApplicationName,
                patches.Sum(x => x.Size)
                );

            layout.Show();

            // Patches are processed in list order into one flat folder. A file name repeated in a
            // later patch overwrites the earlier copy.
            foreach (var patch in patches)
            {
                foreach (var file in patch.Files)
                {
                    try
                    {
                        using (var client = new System.Net.WebClient())
                        {
                            // Progress is reported twice per file: with the bare name before the
                            // download and with the full local path after it.
                            layout.UpdateProgress(file);

                            var targetpath = GetPathInFolder(tempfolder, file);

                            var file_bytes = client.DownloadData(new Uri(UrlHelper.GetDownloadURL(this.UpdatableInstance, patch, file)));

                            if (File.Exists(targetpath))
                            {
                                File.Delete(targetpath);
                            }

                            File.WriteAllBytes(targetpath, file_bytes);

                            layout.UpdateProgress(targetpath);

                            // Cancellation is checked only after a file has finished. Returning
                            // here skips the copy and restart, and the temporary folder stays in
                            // place.
                            if (layout.UserHasCanceled == true)
                            {
                                return;
                            }
                        }
                    }
                    catch (Exception error)
                    {
                        layout.SetErrorState(error.Message + "\r\n" + error.StackTrace);

                        // The error file goes into the download folder, not the temporary one. It
                        // records the failing file and its address next to the message and stack
                        // trace.
                        File.WriteAllText(Path.Combine(this.UpdatableInstance.DownloadFolder, "error.txt"),
                            error.Message
                            + "\r\n"
                            + error.StackTrace
                            + "\r\n"
                            + file
                            + "\r\n"
                            + UrlHelper.GetDownloadURL(this.UpdatableInstance, patch, file));

                        Windows.Errors.ErrorsReporter.Report(error, UpdatableInstance.ApplicationName, UpdatableInstance.VersionString());

                        // One failed file ends the whole update. Nothing is copied into the
                        // startup folder.
                        return;
                    }
                }
            }

            // Interactive sessions copy the files in directly. Otherwise, for example under a
            // service, the update.bat script from the temporary folder does the work, so it has to
            // arrive as one of the downloaded patch files.
            if (Environment.UserInteractive)
            {
                String[] files = Directory.GetFiles(tempfolder);

                foreach (var filepath in files)
                {
                    // Existing files in the startup folder are overwritten. Each temporary copy is
                    // deleted so the non-recursive Directory.Delete below finds the folder empty.
                    File.Copy(filepath,
                        Path.Combine(
                        this.UpdatableInstance.StartupPath, Path.GetFileName(filepath)),
                        true);

                    File.Delete(filepath);
                }

                Directory.Delete(tempfolder);

                // Restarts the application by assuming its executable is named after the assembly,
                // as ApplicationName plus ".exe".
                GetProcess(Path.Combine(UpdatableInstance.StartupPath, UpdatableInstance.ApplicationName + ".exe"), string.Empty).Start();
            }
            else
            {
                GetProcess(Path.Combine(tempfolder, "update.bat"), string.Empty).Start();
            }
        }

        public UpdatesManager InitializeUpdatebleInstance(System.Reflection.Assembly assembly)
        {
            return InitializeUpdatebleInstance(assembly, false);
        }

        /// <summary>
        /// Fills the instance from the assembly's name, four-part version and location. The
        /// download folder is __patches beside the assembly, and the architecture is the enum name,
        /// such as MSIL. CheckInterval 1 and InitialDelay 0 come from the field defaults. The
        /// method returns this so a Start call can be chained.
        /// </summary>
        public UpdatesManager InitializeUpdatebleInstance(System.Reflection.Assembly assembly, bool enablebeta)
        {
            this.UpdatableInstance = new UpdatableInstanceData()
            {
                ApplicationName = assembly.GetName().Name,
                Major = assembly.GetName().Version.Major.ToString(),
                Minor = assembly.GetName().Version.Minor.ToString(),
                Build = assembly.GetName().Version.Build.ToString(),
                Revision = assembly.GetName().Version.Revision.ToString(),
                StartupPath = Path.GetDirectoryName(assembly.Location),
                DownloadFolder = Path.Combine(Path.GetDirectoryName(assembly.Location), "__patches"),
                Architecture = assembly.GetName().ProcessorArchitecture.ToString(),
                BetaMode = enablebeta
            };

            return this;
        }
    }
}
