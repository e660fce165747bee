using DiscUtils;
using DiscUtils.Ntfs;
using DiscUtils.Partitions;
using DiscUtils.Streams;
using DiscUtils.Vhd;
using Selriza.Logging.Messaging;
using Selriza.Plugins;
using Selriza.Portable.Extensions;
using Selriza.Windows.IO;
using Selriza.Windows.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CaldeTia.DataModel;
using CaldeTia.DataModel.Agents;
using CaldeTia.Filesystem.Desktop.Plugin.Model;
#if WPF_UI
using CaldeTia.Filesystem.Desktop.Plugin.UI;
#endif
using CaldeTia.Jobs;
namespace CaldeTia.Filesystem.Desktop.Plugin
{
    public class FilesCopyPlugin : BasePluginInstance
    {
        private List<Variable> _filesList = new List<Variable>();
#if WPF_UI
        private FilesCopyPluginUI _pluginUI;
#endif
        private long _fullSize;
        public FilesCopyPlugin()
        {
            this.Settings.FullName = "Granular File & Folders Backup";
            this.Settings.Mode = PluginActivationModeEnum.ByUser;
            this.Settings.Storage = PluginStorage.Flat;
            this.Settings.Visibility = PluginVisibility.Initial;
            this.Settings.ExecutionOrder = 100;
        }

#if WPF_UI
        public override Selriza.Plugins.IPluginUserInterface UserInterface
        {
            get
            {
                if (_pluginUI == null) {
                    _pluginUI = new CaldeTia.Filesystem.Desktop.Plugin.UI.FilesCopyPluginUI();
                    _pluginUI.ParentPlugin = this;
                    _pluginUI.Initialize();
                }
                return _pluginUI;
            }
        }
#endif

        public override IPlugin RefreshConfiguration()
        {
            foreach (DriveInfo d in DriveInfo.GetDrives()) {
                if (d.DriveType == DriveType.Fixed) {
                    HItem host = new HItem();
                    host.Name = d.Name.Substring(0, 2);
                    this.DiveFolder(d.Name, string.Empty, host);
                    this.UpdateStaticConfigField("Disk " + d.Name, Selriza.Windows.Serialization.Xml.ToString<HItem>(host));
                }
            }
            return this;
        }

        private void DiveFolder(string folder, string parent, HItem parentitem)
        {
            try {
                foreach (string d in Directory.GetDirectories(folder)) {
                    if (!this.Skippable(d)) {
                        HItem dir = new HItem() { Name = Path.GetFileName(d) };
                        parentitem.Childs.Add(dir);
                        this.DiveFolder(d, folder, dir);
                    }
                }
            }
            catch { }
            try {
                foreach (string f in Directory.GetFiles(folder)) {
                    if (!this.Skippable(f)) {
                        parentitem.Childs.Add(new HItem() { Name = Path.GetFileName(f), TypeID = 1 });
                    }
                }
            }
            catch { }
        }

        private bool Skippable(string item)
        {
            item = item.ToLower() + "\\";
            if (item.Contains("$recycle")) return true;
            if (item.Contains("pagefile.sys")) return true;
            if (item.Contains(@"windows\winsxs")) return true;
            if (item.Contains(@"\temp\")) return true;
            if (item.Contains(@"\obj\")) return true;
            if (item.EndsWith(".tmp")) return true;
            return false;
        }

        public override IPlugin Execute(Job job)
        {
            job.Status = JobStatus.Executing;
            switch (job.Method) {
                case "GET_CONTENTS":
                    try {
                        foreach (string fld in Directory.GetDirectories(job.Arguments["path"])) {
                            job.Results.Add(new Variable() { Key = "FLD", Value = fld });
                        }
                    }
                    catch { }
                    try {
                        foreach (string fil in Directory.GetFiles(job.Arguments["path"])) {
                            Variable fld = new Variable() { Key = "FIL", Value = fil };
                            fld.Amount = new FileInfo(fil).Length;
                            job.Results.Add(fld);
                        }
                    }
                    catch { }
                    try {
                        FileAttributes attributes = System.IO.File.GetAttributes(job.Arguments["path"]);
                        if (attributes.HasFlag(System.IO.FileAttributes.Directory)) {
                            job.Results.Add(new Variable() { Key = "FLD", Value = job.Arguments["path"] });
                        }
                        else {
                            job.Results.Add(new Variable() { Key = "FIL", Value = job.Arguments["path"], Amount = new FileInfo(job.Arguments["path"]).Length });
                        }
                    }
                    catch { }
                    break;
            }
            return this;
        }

        public override IPlugin InitializeRemote(DesktopAgent agent, IMessageCenter center)
        {
            base.InitializeRemote(agent, center);
            center.SendMessage("Creating full files list...");
            Queue<Variable> q = new Queue<Variable>();
            //enqueue the input config
            foreach (var p in this.VolatileConfig) {
                q.Enqueue(new Variable() { Value = p.Value, Key = "path" });
            }
            DateTime d = DateTime.Now;
            while (q.Count > 0) {
                Variable v = q.Dequeue();
                Job contents = OnOffNetworkExecution.ExecuteJob(new Job(Settings.ClassName, "GET_CONTENTS", v), base.Agent);
                foreach (Variable dequeued in contents.Results) {
                    _filesList.Add(dequeued);
                    _fullSize += dequeued.Amount;
                    if (dequeued.Key == "FLD" && dequeued.Value != v.Value) {
                        q.Enqueue(new Variable { Value = dequeued.Value, Key = "path" });
                    }
                }
                if (DateTime.Now.Subtract(d).TotalMinutes > 1) {
                    center.SendMessage("Parsing remote folder " + v.Value + ". " + q.Count.ToString("#,##0") + " to go.", true);
                    d = DateTime.Now;
                }
            }
            center.SendMessage("Remote files inventory finished. " + _filesList.Count.ToString("#,##0") + " files and folders enqueued for backup.", true);
            return this;
        }

        public override IPlugin ExecuteRemote(Job job)
        {
            DateTime lastExecution = DateTime.Now;
            lastExecution = lastExecution.AddHours(-1);
            double prev = 0;
            int nextPoint = 0;
            double done = 0;

            string dfile = Path.Combine(job.Arguments["folder"], "backupdata.vhd");

            if (File.Exists(dfile)) {
                File.Delete(dfile);
            }

            long diskSize = 0;
            // Twice the data, plus room for the structures NTFS lays down when formatted.
            diskSize = _fullSize * 2 + 8L * 1024 * 1024;
            this.Statistics.Clear();
            Statistics.Add("Folders", _filesList.Where(o => o.Key == "FLD").Count(), true);
            Statistics.Add("Files", _filesList.Where(o => o.Key != "FLD").Count(), true);
            Statistics.Add("SIZE", _fullSize, false);

            using (Stream output = File.Create(dfile)) {
                Center.SendMessage("Creating virtual disk. Data physical size is " + this._fullSize.GetSize() + ". Provisioned size is " + diskSize.GetSize() + " . " + this.Statistics["Folders"].IntValue.Value.ToString("#,##0") + " folders and " + this.Statistics["Files"].IntValue.Value.ToString("#,##0") + " files.");

                Disk disk = Disk.InitializeDynamic(output, Ownership.None, diskSize);
                BiosPartitionTable.Initialize(disk, WellKnownPartitionType.WindowsNtfs);

                VolumeManager volMgr = new VolumeManager(disk);
                NtfsFileSystem fileSystem = NtfsFileSystem.Format(volMgr.GetLogicalVolumes()[0], "CaldeTia Files Backup");

                foreach (var item in _filesList.OrderBy(o => o.Value)) {
                    string name = StripRoot(item.Value);
                    if (item.Key == "FLD") {

                        fileSystem.CreateDirectory(name);
                    }
                    else {
                        fileSystem.CreateDirectory(name.Substring(0, name.LastIndexOf(Path.DirectorySeparatorChar)));
                        long blockSize = 1048576;
                        using (var dst = fileSystem.OpenFile(name, FileMode.Create)) {
                            long done2 = 0;
                            while (done2 < item.Amount) {
                                if ((item.Amount - done2) < blockSize) {
                                    blockSize = item.Amount - done2;
                                }
                                byte[] buffer = OnOffNetworkExecution.Read(base.Agent, Settings.ClassName, item.Value, done2, blockSize);
                                // Read answers nothing when the agent cannot read the file (locked, denied or gone).
                                if (buffer == null || buffer.Length == 0) {
                                    throw new IOException("Cannot read " + item.Value + " on the agent.");
                                }
                                long writeLen = buffer.Length;
                                if (done2 + writeLen > item.Amount) {
                                    writeLen = item.Amount - done2;
                                }
                                dst.Write(buffer, 0, (int)writeLen);
                                done2 += buffer.Length;

                                DateTime now = DateTime.Now;
                                TimeSpan ellapsed = now.Subtract(lastExecution);
                                if (ellapsed.TotalSeconds > 30) {
                                    Center.SendMessage("Executing backup of " + item.Value.StartEllipsis(48, "...") + ". " + done.GetSize() + " of " + _fullSize.GetSize() + " done.", false);
                                    lastExecution = DateTime.Now;
                                    if (done != 0) {
                                        prev = done / ((double)_fullSize / 100.0);
                                        if (nextPoint != (int)prev) {
                                            this.Center.ReceiveProgress((int)prev);
                                            nextPoint = (int)prev;
                                        }
                                    }
                                }
                            }
                            done += item.Amount;
                        }
                        if (DateTime.Now.Subtract(lastExecution).TotalSeconds > 30) {
                            Center.SendMessage("Executing backup of " + item.Value.StartEllipsis(48, "...") + ". " + done.GetSize() + " of " + _fullSize.GetSize() + " done.", false);
                            lastExecution = DateTime.Now;
                            if (done != 0) {
                                prev = done / ((double)_fullSize / 100.0);
                                if (nextPoint != (int)prev) {
                                    this.Center.ReceiveProgress((int)prev);
                                    nextPoint = (int)prev;
                                }
                            }
                        }
                    }
                }
                fileSystem.Dispose();
                disk.Dispose();
            }
            LastResult = PluginExecutionResult.Successful;
            return this;
        }

        long NtfsResize(long size)
        {
            long blockSize = 1 * 1024 * 1024;
            long residual = size / blockSize;
            long rest = size % blockSize;
            if (rest > 0)
                rest = 1;
            return residual * blockSize + rest * blockSize;
        }

        string StripRoot(string fsname)
        {
            string root = fsname.Substring(0, fsname.IndexOf(Path.DirectorySeparatorChar) + 1);
            string rest = fsname.Substring(fsname.IndexOf(Path.DirectorySeparatorChar) + 1);
            return root.Replace(":", string.Empty) + rest;
        }

        public override byte[] Read(string content, long offset, long len)
        {
            try {
                using (FileStream source = new FileStream(content, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                    byte[] data = new byte[len];
                    source.Position = offset;
                    source.Read(data, 0, (int)len);
                    return data;
                }
            }
            catch {
                return null;
            }
        }
    }
}
