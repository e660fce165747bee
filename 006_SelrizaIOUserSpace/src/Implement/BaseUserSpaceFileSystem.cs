using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Selriza.IO.UserSpace.Interfaces;
using Selriza.IO.UserSpace.Model;

namespace Selriza.IO.UserSpace.Implement
{
    /// <summary>
    /// Entry tree of a mounted user-space disk: entries are created, found, sized, timed and
    /// deleted here, with paths relative to the disk root ("folder\file"). Data reads and writes
    /// and the copy work belong to the implementing file system. The CallbackFS driver would hand
    /// its calls to these members; where there is no driver they are called directly.
    /// </summary>
    public abstract class BaseUserSpaceFileSystem : IVirtualFilesystem
    {
        private readonly object _syncObj = new object();
        private long _lastId;

        public UserSpaceEngineSettings Settings { get; private set; }

        public IFileSystemDatabase FilesystemData { get; set; }

        public Dictionary<string, long> ProcessingProgress { get; set; }

        public UserSpaceEngineSettings EngineSettings
        {
            get { return Settings; }
        }

        public void Mount(UserSpaceEngineSettings settings)
        {
            Settings = settings;
            ProcessingProgress = new Dictionary<string, long>();

            InitializeImplementedFilesystem();

            // Ids already used by the tree, or by a deleted file whose references are still
            // kept, are not given out again.
            _lastId = GetMaxId(FilesystemData.Disk);
            string refs = Path.Combine(settings.StorageFolder, "refs");
            if (Directory.Exists(refs))
                foreach (string file in Directory.GetFiles(refs, "*.data"))
                {
                    long id;
                    if (long.TryParse(Path.GetFileNameWithoutExtension(file), out id))
                        _lastId = Math.Max(_lastId, id);
                }
        }

        private static long GetMaxId(FileSystemEntry entry)
        {
            long max = entry.Id;
            foreach (var child in entry.Childs)
                max = Math.Max(max, GetMaxId(child));
            return max;
        }

        public abstract void InitializeImplementedFilesystem();

        public abstract int Write(FileSystemEntry entry, byte[] data, long position, int len);

        public abstract int Read(FileSystemEntry entry, byte[] data, long position, int len);

        public FileSystemEntry GetEntry(string filename)
        {
            return FilesystemData.Disk.GetEntry(filename);
        }

        /// <summary>
        /// Creates the entry in its existing parent folder, or returns the entry already there.
        /// Names listed in PasstroughFiles are kept as flat files instead of deduplicated.
        /// </summary>
        public FileSystemEntry CreateEntry(string filename, uint attributes)
        {
            lock (_syncObj)
            {
                var entry = GetEntry(filename);
                if (entry != null)
                    return entry;

                var parent = FilesystemData.Disk.GetParentEntry(filename);
                string[] parts = filename.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);

                entry = new FileSystemEntry() { Id = ++_lastId, Name = parts[parts.Length - 1], Parent = parent, RootId = parent.Id };
                entry.CreateTime = entry.AccessTime = entry.WriteTime = entry.ChangeTime = DateTime.Now;
                entry.SetAttributes(attributes);
                entry.PassTrough = Settings.PasstroughFiles.Any(x => x.Equals(entry.Name, StringComparison.OrdinalIgnoreCase));

                parent.Childs.Add(entry);
                parent.Modify();
                return entry;
            }
        }

        public void SetFile(string filename, DateTime creationtime, DateTime accesstime, DateTime writetime, uint attributes)
        {
            var entry = GetEntry(filename);
            entry.CreateTime = creationtime;
            entry.AccessTime = accesstime;
            entry.WriteTime = writetime;
            entry.ChangeTime = DateTime.Now;
            entry.SetAttributes(attributes);
            entry.Modify();
        }

        public void SetFileSize(string filename, long size)
        {
            var entry = GetEntry(filename);
            entry.Size = size;
            entry.Modify();
        }

        /// <summary>
        /// Takes the entry out of the tree; the database keeps a trash record of its data.
        /// </summary>
        public virtual void DeleteEntry(string filename)
        {
            lock (_syncObj)
            {
                var entry = GetEntry(filename);
                entry.Parent.Childs.Remove(entry);
                entry.Parent.Modify();
                FilesystemData.DeleteEntry(entry);
            }
        }

        public virtual void Close(FileSystemEntry entry)
        {
        }

        public virtual void CloneFile(string sourcefile, string destfile)
        {
        }

        public virtual void SmartCopy(string sourcefile, string destfile)
        {
        }

        public virtual void QuickCopy(string sourcefile, string destfile)
        {
        }

        public virtual void InlineHarvest(string sourcefile, string destfile)
        {
        }

        public virtual void StopHarvesting()
        {
        }

        public virtual void SetProcessingMode(ProcessingModeTypes mode)
        {
        }

        public void ForceGlobalReadyStateReset()
        {
            GlobalFSState.Instance.SetState(GlobalFSStateType.AvailableForServicing);
        }

        public virtual void Dispose()
        {
        }
    }
}
