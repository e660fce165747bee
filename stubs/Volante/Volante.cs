// Stand-in for the Volante object database API that Selriza.IO.UserSpace calls: a small working
// replacement. Objects reachable from the root are kept in memory; Commit writes each new or
// modified persistent object as one record into the file given to Open, and Open reads them back.
// Fields marked [NonSerialized], and fields whose type is neither a primitive, string, DateTime,
// enum, persistent object, list nor array, are not stored. Loaded objects are made with their
// default constructor, so field initializers run as they do on creation.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace Volante
{
    public enum IndexType
    {
        Unique, NonUnique
    }

    public interface IPersistent
    {
        IDatabase Database { get; }
        void Modify();
    }

    public class Persistent : IPersistent
    {
        [NonSerialized]
        internal int Oid;
        [NonSerialized]
        internal DatabaseImpl Db;

        public IDatabase Database { get { return Db; } }

        public virtual void Modify()
        {
            if (Db != null)
                lock (Db.Dirty)
                    Db.Dirty.Add(this);
        }
    }

    public interface IIndex<K, V> : IPersistent, IEnumerable<V> where V : class, IPersistent
    {
        V Get(K key);
        bool Put(K key, V value);
        void RemoveKey(K key);
    }

    public interface IDatabase
    {
        void Open(string filePath, int cacheSizeInBytes);
        bool CodeGeneration { get; set; }
        IPersistent Root { get; set; }
        IIndex<K, V> CreateIndex<K, V>(IndexType type) where V : class, IPersistent;
        void Commit();
        void Close();
    }

    public static class DatabaseFactory
    {
        public static IDatabase CreateDatabase()
        {
            return new DatabaseImpl();
        }
    }

    /// <summary>
    /// Entries kept sorted by key; a non-unique index keeps equal keys in insertion order.
    /// </summary>
    class Index<K, V> : Persistent, IIndex<K, V> where V : class, IPersistent
    {
        IndexType _type;
        List<K> _keys = new List<K>();
        List<V> _values = new List<V>();

        public Index() { }
        public Index(IndexType type) { _type = type; }

        int Find(K key, bool after)
        {
            int lo = 0, hi = _keys.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                int c = Comparer<K>.Default.Compare(_keys[mid], key);
                if (c < 0 || (after && c == 0)) lo = mid + 1; else hi = mid;
            }
            return lo;
        }

        public V Get(K key)
        {
            int i = Find(key, false);
            return i < _keys.Count && Comparer<K>.Default.Compare(_keys[i], key) == 0 ? _values[i] : null;
        }

        public bool Put(K key, V value)
        {
            if (_type == IndexType.Unique && Get(key) != null)
                return false;
            int i = Find(key, true);
            _keys.Insert(i, key);
            _values.Insert(i, value);
            Modify();
            return true;
        }

        public void RemoveKey(K key)
        {
            int i = Find(key, false), j = Find(key, true);
            _keys.RemoveRange(i, j - i);
            _values.RemoveRange(i, j - i);
            Modify();
        }

        public IEnumerator<V> GetEnumerator()
        {
            return new List<V>(_values).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    class DatabaseImpl : IDatabase
    {
        internal readonly HashSet<Persistent> Dirty = new HashSet<Persistent>();
        readonly Dictionary<int, byte[]> _records = new Dictionary<int, byte[]>();
        readonly Dictionary<int, Persistent> _objects = new Dictionary<int, Persistent>();
        readonly Queue<Persistent> _pending = new Queue<Persistent>();
        string _file;
        int _rootOid;
        int _nextOid = 1;

        /// <summary>
        /// In this stub the flag is only stored and changes nothing, unlike Volante, where it
        /// switches on generated serialization code for persistent classes.
        /// </summary>
        public bool CodeGeneration { get; set; }

        public IPersistent Root
        {
            get { return _rootOid == 0 ? null : _objects[_rootOid]; }
            set { _rootOid = Attach((Persistent)value); }
        }

        public IIndex<K, V> CreateIndex<K, V>(IndexType type) where V : class, IPersistent
        {
            var index = new Index<K, V>(type);
            index.Db = this;
            return index;
        }

        /// <summary>
        /// This stub ignores cacheSizeInBytes and holds every record in memory, unlike Volante,
        /// which sizes its page cache from it.
        /// </summary>
        public void Open(string filePath, int cacheSizeInBytes)
        {
            _file = filePath;
            if (!File.Exists(filePath))
                return;

            using (var r = new BinaryReader(File.OpenRead(filePath)))
            {
                _rootOid = r.ReadInt32();
                _nextOid = r.ReadInt32();
                int count = r.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    int oid = r.ReadInt32();
                    _records[oid] = r.ReadBytes(r.ReadInt32());
                }
            }

            // Objects are made first, so references between records resolve while fields load.
            foreach (var rec in _records)
            {
                var r = new BinaryReader(new MemoryStream(rec.Value));
                var obj = (Persistent)Activator.CreateInstance(Type.GetType(r.ReadString(), true), true);
                obj.Oid = rec.Key;
                obj.Db = this;
                _objects[rec.Key] = obj;
            }
            foreach (var rec in _records)
            {
                var r = new BinaryReader(new MemoryStream(rec.Value));
                r.ReadString();
                var obj = _objects[rec.Key];
                int fields = r.ReadInt32();
                for (int i = 0; i < fields; i++)
                {
                    string name = r.ReadString();
                    object value = ReadValue(r);
                    var field = FindField(obj.GetType(), name);
                    if (field != null)
                        field.SetValue(obj, value);
                }
            }
        }

        public void Commit()
        {
            lock (Dirty)
            {
                foreach (var obj in Dirty)
                    if (IsKnown(obj)) _pending.Enqueue(obj); else Attach(obj);
                Dirty.Clear();
                while (_pending.Count > 0)
                {
                    var obj = _pending.Dequeue();
                    _records[obj.Oid] = Pack(obj);
                }

                if (_file == null)
                    return;
                string tmp = _file + ".tmp";
                using (var w = new BinaryWriter(File.Create(tmp)))
                {
                    w.Write(_rootOid);
                    w.Write(_nextOid);
                    w.Write(_records.Count);
                    foreach (var rec in _records)
                    {
                        w.Write(rec.Key);
                        w.Write(rec.Value.Length);
                        w.Write(rec.Value);
                    }
                }
                if (File.Exists(_file))
                    File.Delete(_file);
                File.Move(tmp, _file);
            }
        }

        public void Close()
        {
            _objects.Clear();
            _records.Clear();
            _rootOid = 0;
            _file = null;
        }

        /// <summary>
        /// Gives a new object its oid and queues it for storing; known objects keep theirs.
        /// </summary>
        int Attach(Persistent obj)
        {
            if (IsKnown(obj))
                return obj.Oid;
            obj.Oid = _nextOid++;
            obj.Db = this;
            _objects[obj.Oid] = obj;
            _pending.Enqueue(obj);
            return obj.Oid;
        }

        /// <summary>
        /// A memberwise copy carries its original's oid, so identity is checked too.
        /// </summary>
        bool IsKnown(Persistent obj)
        {
            Persistent known;
            return obj.Db == this && _objects.TryGetValue(obj.Oid, out known) && known == obj;
        }

        static IEnumerable<FieldInfo> Fields(Type type)
        {
            for (; type != null && type != typeof(Persistent) && type != typeof(object); type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized && IsStored(f.FieldType))
                        yield return f;
        }

        static FieldInfo FindField(Type type, string name)
        {
            foreach (var f in Fields(type))
                if (f.DeclaringType.Name + "." + f.Name == name)
                    return f;
            return null;
        }

        static bool IsStored(Type t)
        {
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(DateTime) || t.IsArray
                || typeof(IPersistent).IsAssignableFrom(t) || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
                || t.IsInterface;
        }

        byte[] Pack(Persistent obj)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(obj.GetType().AssemblyQualifiedName);
            var fields = new List<FieldInfo>(Fields(obj.GetType()));
            w.Write(fields.Count);
            foreach (var f in fields)
            {
                w.Write(f.DeclaringType.Name + "." + f.Name);
                WriteValue(w, f.GetValue(obj));
            }
            return ms.ToArray();
        }

        void WriteValue(BinaryWriter w, object v)
        {
            if (v == null || !IsStored(v.GetType()))
                w.Write((byte)0);
            else if (v is Persistent p)
            {
                w.Write((byte)1);
                w.Write(Attach(p));
            }
            else if (v is byte[] bytes)
            {
                w.Write((byte)2);
                w.Write(bytes.Length);
                w.Write(bytes);
            }
            else if (v is IList list)
            {
                w.Write((byte)3);
                w.Write(v.GetType().AssemblyQualifiedName);
                w.Write(list.Count);
                foreach (var item in list)
                    WriteValue(w, item);
            }
            else
            {
                w.Write((byte)4);
                w.Write(v.GetType().AssemblyQualifiedName);
                w.Write(v is DateTime d ? d.ToBinary().ToString(CultureInfo.InvariantCulture) : Convert.ToString(v, CultureInfo.InvariantCulture));
            }
        }

        object ReadValue(BinaryReader r)
        {
            switch (r.ReadByte())
            {
                case 1:
                    return _objects[r.ReadInt32()];
                case 2:
                    return r.ReadBytes(r.ReadInt32());
                case 3:
                    {
                        var type = Type.GetType(r.ReadString(), true);
                        int count = r.ReadInt32();
                        IList list = type.IsArray ? Array.CreateInstance(type.GetElementType(), count) : (IList)Activator.CreateInstance(type);
                        for (int i = 0; i < count; i++)
                        {
                            object item = ReadValue(r);
                            if (type.IsArray) list[i] = item; else list.Add(item);
                        }
                        return list;
                    }
                case 4:
                    {
                        var type = Type.GetType(r.ReadString(), true);
                        string s = r.ReadString();
                        if (type == typeof(DateTime)) return DateTime.FromBinary(long.Parse(s, CultureInfo.InvariantCulture));
                        if (type.IsEnum) return Enum.Parse(type, s);
                        return Convert.ChangeType(s, type, CultureInfo.InvariantCulture);
                    }
                default:
                    return null;
            }
        }
    }
}
