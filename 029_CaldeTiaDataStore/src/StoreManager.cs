using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using CaldeTia.DataStore.Model;

namespace CaldeTia.DataStore
{
    /// <summary>
    /// The embedded store: one collection per stored type, kept in memory and written as one XML file
    /// per type (named by the type's full name) in the data folder. Changed collections are written
    /// every few seconds, by PersistStore and by Shutdown. All calls share one lock.
    /// </summary>
    public class StoreManager
    {
        private static readonly StoreManager _instance = new StoreManager();
        private readonly object _lock = new object();
        private Timer _flushTimer;

        public static StoreManager Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// The loaded collections by type full name; null while the store is not initialized.
        /// </summary>
        public Dictionary<string, StoreCollection> Store { get; private set; }

        public string DataFolder { get; private set; }

        public void Initialize(string folder)
        {
            lock (_lock)
            {
                if (Store != null)
                    Shutdown();
                DataFolder = Path.GetFullPath(folder);
                Directory.CreateDirectory(DataFolder);
                Store = new Dictionary<string, StoreCollection>();
                _flushTimer = new Timer(x => { try { PersistStore(); } catch { } }, null, 5000, 5000);
            }
        }

        public void Shutdown()
        {
            lock (_lock)
            {
                if (Store == null)
                    return;
                _flushTimer.Dispose();
                _flushTimer = null;
                PersistStore();
                Store = null;
            }
        }

        /// <summary>
        /// Writes every changed collection to its file.
        /// </summary>
        public void PersistStore()
        {
            lock (_lock)
            {
                if (Store == null)
                    return;
                foreach (var collection in Store.Values.Where(x => x.Dirty))
                    collection.Save(DataFolder);
            }
        }

        /// <summary>
        /// Moves the files of the types stored under oldNamespace to newNamespace. A type that already
        /// has data under the new name keeps it.
        /// </summary>
        public void Migrate(string oldNamespace, string newNamespace)
        {
            lock (_lock)
            {
                PersistStore();
                foreach (var file in Directory.GetFiles(DataFolder, oldNamespace + ".*.xml"))
                {
                    var oldname = Path.GetFileNameWithoutExtension(file);
                    var newname = newNamespace + oldname.Substring(oldNamespace.Length);
                    var target = Path.Combine(DataFolder, newname + ".xml");
                    if (File.Exists(target))
                        continue;
                    File.Move(file, target);
                    Store.Remove(oldname);
                    Store.Remove(newname);
                }
            }
        }

        /// <summary>
        /// Gives a new key to every object of T whose key is 0 or repeated and puts the counter above
        /// the highest key.
        /// </summary>
        public void FixKeyCounter<T>() where T : IStorableObject
        {
            lock (_lock)
            {
                var collection = GetCollection<T>();
                collection.KeyCounter = Math.Max(collection.KeyCounter, collection.Items.Select(x => x.UniqueID).DefaultIfEmpty(0).Max());
                var seen = new HashSet<int>();
                foreach (var item in collection.Items)
                {
                    if (item.UniqueID == 0 || !seen.Add(item.UniqueID))
                    {
                        item.UniqueID = ++collection.KeyCounter;
                        seen.Add(item.UniqueID);
                        collection.Dirty = true;
                    }
                }
            }
        }

        public T Get<T>(int uniqueid) where T : IStorableObject
        {
            return Get<T>(uniqueid, default(T));
        }

        public T Get<T>(int uniqueid, T fallback) where T : IStorableObject
        {
            lock (_lock)
            {
                var item = GetCollection<T>().Items.FirstOrDefault(x => x.UniqueID == uniqueid);
                return item == null ? fallback : item;
            }
        }

        public List<T> GetAll<T>() where T : IStorableObject
        {
            lock (_lock)
                return GetCollection<T>().Items.ToList();
        }

        /// <summary>
        /// A copy of the collection, empty when it can't be read.
        /// </summary>
        public List<T> GetAllSafe<T>() where T : IStorableObject
        {
            try
            {
                return GetAll<T>();
            }
            catch
            {
                return new List<T>();
            }
        }

        public IEnumerable<T> GetInstanceStorage<T>() where T : IStorableObject
        {
            return GetAll<T>();
        }

        /// <summary>
        /// The first stored object of T, or a new (unsaved) one.
        /// </summary>
        public T GetDefaultOrEmpty<T>() where T : IStorableObject, new()
        {
            lock (_lock)
            {
                var item = GetCollection<T>().Items.FirstOrDefault();
                return item == null ? new T() : item;
            }
        }

        public List<T> GetJoined<T>(int parentid) where T : IStorableObject
        {
            lock (_lock)
                return GetCollection<T>().Items.Where(x => x.ParentID == parentid).ToList();
        }

        /// <summary>
        /// Stores the object: a new one (UniqueID 0) gets the next key of its type, one with a key
        /// replaces the stored object with that key.
        /// </summary>
        public T Set<T>(T item) where T : IStorableObject
        {
            lock (_lock)
            {
                var collection = GetCollection<T>();
                var now = DateTime.Now;
                if (item.UniqueID == 0)
                    item.UniqueID = ++collection.KeyCounter;
                else
                    collection.KeyCounter = Math.Max(collection.KeyCounter, item.UniqueID);
                if (item.CreationDate == DateTime.MinValue)
                    item.CreationDate = now;
                item.LastUpdateDate = now;

                var index = collection.Items.FindIndex(x => x.UniqueID == item.UniqueID);
                if (index < 0)
                    collection.Items.Add(item);
                else
                    collection.Items[index] = item;
                collection.Dirty = true;
                return item;
            }
        }

        public void SetMany<T>(IEnumerable<T> items) where T : IStorableObject
        {
            lock (_lock)
                foreach (var item in items.ToList())
                    Set(item);
        }

        /// <summary>
        /// Removes the object with that key. Returns false when no object has the key.
        /// </summary>
        public bool Delete<T>(int uniqueid) where T : IStorableObject
        {
            lock (_lock)
            {
                var collection = GetCollection<T>();
                if (collection.Items.RemoveAll(x => x.UniqueID == uniqueid) == 0)
                    return false;
                collection.Dirty = true;
                return true;
            }
        }

        /// <summary>
        /// As Delete; with safe, a store that can't be read answers false instead of throwing.
        /// </summary>
        public bool Delete<T>(int uniqueid, bool safe) where T : IStorableObject
        {
            try
            {
                return Delete<T>(uniqueid);
            }
            catch
            {
                if (!safe)
                    throw;
                return false;
            }
        }

        public void DeleteMany<T>(IEnumerable<T> items) where T : IStorableObject
        {
            lock (_lock)
                foreach (var item in items.ToList())
                    Delete<T>(item.UniqueID);
        }

        public void DeleteJoined<T>(int parentid) where T : IStorableObject
        {
            lock (_lock)
            {
                var collection = GetCollection<T>();
                if (collection.Items.RemoveAll(x => x.ParentID == parentid) > 0)
                    collection.Dirty = true;
            }
        }

        /// <summary>
        /// Empties the collection of T; its key counter goes on, so keys are not reused.
        /// </summary>
        public void Drop<T>() where T : IStorableObject
        {
            lock (_lock)
            {
                var collection = GetCollection<T>();
                collection.Items.Clear();
                collection.Dirty = true;
            }
        }

        /// <summary>
        /// Keeps only the last maxentries objects of T and returns them.
        /// </summary>
        public List<T> Tail<T>(int maxentries) where T : IStorableObject
        {
            lock (_lock)
            {
                var collection = GetCollection<T>();
                var remove = collection.Items.Count - Math.Max(maxentries, 0);
                if (remove > 0)
                {
                    collection.Items.RemoveRange(0, remove);
                    collection.Dirty = true;
                }
                return collection.Items.ToList();
            }
        }

        public string Serialize<T>(T item)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, item);
                return writer.ToString();
            }
        }

        public T Deserialize<T>(string xml)
        {
            using (var reader = new StringReader(xml))
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }

        private StoreCollection<T> GetCollection<T>() where T : IStorableObject
        {
            if (Store == null)
                throw new InvalidOperationException("The store is not initialized.");
            var name = typeof(T).FullName;
            StoreCollection collection;
            if (!Store.TryGetValue(name, out collection))
            {
                collection = StoreCollection<T>.Load(DataFolder);
                Store[name] = collection;
            }
            return (StoreCollection<T>)collection;
        }
    }

    /// <summary>
    /// One stored type: its objects and its key counter.
    /// </summary>
    public abstract class StoreCollection
    {
        [XmlAttribute]
        public int KeyCounter { get; set; }

        [XmlIgnore]
        public bool Dirty { get; set; }

        public abstract void Save(string folder);
    }

    public class StoreCollection<T> : StoreCollection where T : IStorableObject
    {
        public List<T> Items { get; set; } = new List<T>();

        internal static string FileName(string folder)
        {
            return Path.Combine(folder, typeof(T).FullName + ".xml");
        }

        internal static StoreCollection<T> Load(string folder)
        {
            var file = FileName(folder);
            if (!File.Exists(file))
                return new StoreCollection<T>();
            using (var stream = File.OpenRead(file))
                return (StoreCollection<T>)new XmlSerializer(typeof(StoreCollection<T>)).Deserialize(stream);
        }

        public override void Save(string folder)
        {
            var file = FileName(folder);
            var temp = file + ".tmp";
            using (var stream = File.Create(temp))
                new XmlSerializer(typeof(StoreCollection<T>)).Serialize(stream, this);
            if (File.Exists(file))
                File.Replace(temp, file, null);
            else
                File.Move(temp, file);
            Dirty = false;
        }
    }
}
