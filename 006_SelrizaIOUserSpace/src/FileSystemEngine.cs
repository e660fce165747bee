using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Selriza.IO.UserSpace.HTTP;
using Selriza.IO.UserSpace.Implement;
using Selriza.IO.UserSpace.Implement.Deduplication.Services;
using Selriza.IO.UserSpace.Interfaces;
using Selriza.IO.UserSpace.Model;

namespace Selriza.IO.UserSpace
{
    /// <summary>
    /// Mounts the disks an EngineSettings describes, each with its storage maintainer, and serves
    /// the HTTP API on APIMountPoint. The API controllers reach the disks through Instance; a path
    /// goes to the disk whose letter it starts with.
    /// </summary>
    public class FileSystemEngine
    {
        private static readonly FileSystemEngine _instance = new FileSystemEngine();

        private readonly List<IVirtualFilesystem> _fileSystems = new List<IVirtualFilesystem>();
        private readonly List<DedupStorageMaintainer> _maintainers = new List<DedupStorageMaintainer>();
        private UserSpaceAPIServer _apiServer;

        public static FileSystemEngine Instance
        {
            get { return _instance; }
        }

        public EngineSettings Settings { get; private set; }

        /// <summary>
        /// New data nodes are added to the settings while mounting, so the caller saves them
        /// afterwards. The key is the CallbackFS registration key.
        /// </summary>
        public void Mount(EngineSettings settings, string key)
        {
            Settings = settings;
            settings.Initialize(key);

            foreach (var setting in settings.Settings)
            {
                setting.Initialize();
                var vfs = FileSystemFactory.CreateVirtualFilesystem(setting);
                _fileSystems.Add(vfs);
                UpdateStorageSize(setting);

                var maintainer = new DedupStorageMaintainer(setting, ((BaseUserSpaceFileSystem)vfs).FilesystemData);
                _maintainers.Add(maintainer);
                new Thread(maintainer.Run) { IsBackground = true }.Start();
            }

            if (!string.IsNullOrEmpty(settings.APIMountPoint))
                _apiServer = new UserSpaceAPIServer().Start(settings.APIMountPoint, AppDomain.CurrentDomain.BaseDirectory);
        }

        public void Unmount()
        {
            if (_apiServer != null)
            {
                _apiServer.Stop();
                _apiServer = null;
            }

            foreach (var maintainer in _maintainers)
                maintainer.SignaShutDown();
            _maintainers.Clear();

            foreach (var vfs in _fileSystems)
                vfs.Dispose();
            _fileSystems.Clear();
        }

        public IVirtualFilesystem GetFileSystem(string path)
        {
            return _fileSystems.FirstOrDefault(x => path.StartsWith(x.EngineSettings.DiskLetter, StringComparison.OrdinalIgnoreCase));
        }

        public void InlineHarvest(string sourcefile, string destfile)
        {
            GetFileSystem(destfile).InlineHarvest(sourcefile, destfile);
        }

        public void QuickCopy(string sourcefile, string destfile)
        {
            GetFileSystem(destfile).QuickCopy(sourcefile, destfile);
        }

        public void SmartCopy(string sourcefile, string destfile)
        {
            GetFileSystem(destfile).SmartCopy(sourcefile, destfile);
        }

        public void SetProcessingMode(ProcessingModeTypes mode)
        {
            foreach (var vfs in _fileSystems)
                vfs.SetProcessingMode(mode);
        }

        /// <summary>
        /// Bytes done so far for the file, or -1 once its work has completed. A file with no work
        /// known reads as completed.
        /// </summary>
        public string GetProcessingProgress(string destfile)
        {
            var vfs = GetFileSystem(destfile);
            long progress;
            if (vfs == null || !vfs.ProcessingProgress.TryGetValue(destfile, out progress))
                return "-1";
            return progress.ToString();
        }

        /// <summary>
        /// The disk's size is what its nodes may hold; its free space is that less what the node
        /// files hold now.
        /// </summary>
        public void UpdateStorageSize(UserSpaceEngineSettings settings)
        {
            long used = settings.ActiveDataNodes.Values.Where(x => File.Exists(x.StorageFile)).Sum(x => new FileInfo(x.StorageFile).Length);

            settings.TotalSize = settings.ActiveDataNodes.Values.Sum(x => x.MaxSize);
            settings.LastFreeSize = settings.TotalFreeSize;
            settings.TotalFreeSize = settings.TotalSize - used;
        }
    }
}
