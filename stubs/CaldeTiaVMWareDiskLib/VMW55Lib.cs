// Stand-in for the VDDK (VixDiskLib) wrapper: works on local flat disk files, where a disk is its
// raw sectors of 512 bytes and its capacity is the file length in sectors. Connections, opens,
// reads, writes, creation, sizing and sector copies are done for real on those files. Remote
// vSphere connections, vMotion locking and the native full-copy path need a VMware host and the
// native library: they return a null handle or a Vix error code here.
using System;
using System.Collections.Generic;
using System.IO;

namespace CaldeTiaVMWareDiskLib
{
    public class VMW55Lib
    {
        public const int SECTOR_SIZE = 512;

        /// <summary>Sectors per block (a 64 KB grain), the unit GetDiskBlocks counts in.</summary>
        public const ulong SECTORS_PER_BLOCK = 128;

        private static long _lastHandle;
        private readonly Dictionary<long, string> _connections = new Dictionary<long, string>();
        private readonly Dictionary<long, FileStream> _disks = new Dictionary<long, FileStream>();
        private readonly List<IntPtr> _disksets = new List<IntPtr>();

        public string LibraryDir { get; private set; }

        public void Init(string librarydir, bool is64bit)
        {
            LibraryDir = librarydir;
        }

        public void InitFull(string librarydir, bool is64bit)
        {
            Init(librarydir, is64bit);
        }

        public string GetVersion()
        {
            return "5.5 (local flat disk files)";
        }

        public string GetErrorText(int errorcode)
        {
            return ((VixError)errorcode).ToString();
        }

        public IntPtr ConnectLocal()
        {
            return NewConnection("localhost");
        }

        public IntPtr ConnectRemote(string mref, string server, ushort port, string user, string password, bool readOnly, bool advanced)
        {
            return IntPtr.Zero;
        }

        public IntPtr ConnectRemoteSnapshot(string mref, string snapref, string server, ushort port, string user, string password, bool readOnly, bool advanced)
        {
            return IntPtr.Zero;
        }

        public void Disconnect(IntPtr connection)
        {
            lock (_connections)
                _connections.Remove(connection.ToInt64());
        }

        public IntPtr OpenReadOnly(IntPtr connection, string diskfilename)
        {
            return Open(connection, diskfilename, FileAccess.Read);
        }

        public IntPtr OpenUnbuffered(IntPtr connection, string diskfilename)
        {
            return Open(connection, diskfilename, FileAccess.ReadWrite);
        }

        public void Close(IntPtr handle)
        {
            FileStream stream;
            lock (_disks)
            {
                if (!_disks.TryGetValue(handle.ToInt64(), out stream))
                    return;
                _disks.Remove(handle.ToInt64());
            }
            stream.Dispose();
        }

        public ulong GetDiskCapacity(IntPtr handle)
        {
            return (ulong)GetStream(handle).Length / SECTOR_SIZE;
        }

        public ulong GetDiskBlocks(IntPtr handle)
        {
            return (GetDiskCapacity(handle) + SECTORS_PER_BLOCK - 1) / SECTORS_PER_BLOCK;
        }

        /// <summary>
        /// Reads count sectors from sector start. A range past the capacity fails, as on a real disk.
        /// </summary>
        public byte[] Read(IntPtr handle, ulong start, ulong count)
        {
            var stream = GetStream(handle);
            CheckRange(stream, start, count);
            var buffer = new byte[count * SECTOR_SIZE];
            lock (stream)
            {
                stream.Position = (long)start * SECTOR_SIZE;
                int read = 0, r;
                while (read < buffer.Length && (r = stream.Read(buffer, read, buffer.Length - read)) > 0)
                    read += r;
            }
            return buffer;
        }

        /// <summary>
        /// Writes count sectors of buffer at sector start.
        /// </summary>
        public void Write(IntPtr handle, ulong start, ulong count, byte[] buffer)
        {
            var stream = GetStream(handle);
            CheckRange(stream, start, count);
            if ((ulong)buffer.Length < count * SECTOR_SIZE)
                throw new VixException(VixError.VIX_E_INVALID_ARG);
            lock (stream)
            {
                stream.Position = (long)start * SECTOR_SIZE;
                stream.Write(buffer, 0, (int)(count * SECTOR_SIZE));
                stream.Flush();
            }
        }

        /// <summary>
        /// Copies count sectors at sector readpos from one open disk to the same place on another.
        /// Returns 0 or the Vix error code.
        /// </summary>
        public int CopyBuffer(IntPtr sourcehandle, IntPtr desthandle, ulong readpos, ulong count)
        {
            try
            {
                Write(desthandle, readpos, count, Read(sourcehandle, readpos, count));
                return (int)VixError.VIX_OK;
            }
            catch (VixException ex)
            {
                return (int)ex.Error;
            }
            catch (IOException)
            {
                return (int)VixError.VIX_E_FAIL;
            }
        }

        /// <summary>
        /// Creates a zero-filled flat disk of the given capacity in sectors, replacing any file there.
        /// </summary>
        public int Create(string diskfilename, ulong capacity)
        {
            using (var stream = new FileStream(diskfilename, FileMode.Create, FileAccess.Write))
                stream.SetLength((long)capacity * SECTOR_SIZE);
            return (int)VixError.VIX_OK;
        }

        public int CreateDisk(IntPtr connection, string diskfilename, ulong capacity)
        {
            if (!IsConnection(connection))
                return (int)VixError.VIX_E_INVALID_ARG;
            return Create(diskfilename, capacity);
        }

        /// <summary>
        /// Grows a closed disk to capacity sectors. A disk never shrinks.
        /// </summary>
        public int SetDiskCapacity(string diskfilename, ulong capacity)
        {
            if (!File.Exists(diskfilename))
                return (int)VixError.VIX_E_FILE_NOT_FOUND;
            using (var stream = new FileStream(diskfilename, FileMode.Open, FileAccess.ReadWrite))
            {
                if ((ulong)stream.Length > capacity * SECTOR_SIZE)
                    return (int)VixError.VIX_E_INVALID_ARG;
                stream.SetLength((long)capacity * SECTOR_SIZE);
            }
            return (int)VixError.VIX_OK;
        }

        /// <summary>
        /// Opens a disk for the mount API. Volumes of a flat file are not exposed to the system, so
        /// VixMntApi reports them as not supported.
        /// </summary>
        public IntPtr GetDisksetPointer(string diskfilename)
        {
            var handle = OpenReadOnly(ConnectLocal(), diskfilename);
            if (handle != IntPtr.Zero)
                _disksets.Add(handle);
            return handle;
        }

        public void CloseDisksetPointers()
        {
            foreach (var handle in _disksets)
                Close(handle);
            _disksets.Clear();
        }

        /// <summary>
        /// The whole-disk copy from a vSphere host runs inside the native library: no host here.
        /// </summary>
        public int ExecuteFull(string server, string user, string password, int port, string disk, string localfile, string vmref, string snapref, string logfile, bool is64bit)
        {
            return (int)VixError.VIX_E_NOT_SUPPORTED;
        }

        public void PrepareForAccess(string vmref, string server, ushort port, string user, string password, string identity)
        {
            throw new VixException(VixError.VIX_E_NOT_SUPPORTED);
        }

        public void EndAccess(string vmref, string server, ushort port, string user, string password, string identity)
        {
            throw new VixException(VixError.VIX_E_NOT_SUPPORTED);
        }

        private IntPtr NewConnection(string server)
        {
            var handle = System.Threading.Interlocked.Increment(ref _lastHandle);
            lock (_connections)
                _connections[handle] = server;
            return new IntPtr(handle);
        }

        private bool IsConnection(IntPtr connection)
        {
            lock (_connections)
                return _connections.ContainsKey(connection.ToInt64());
        }

        private IntPtr Open(IntPtr connection, string diskfilename, FileAccess access)
        {
            if (!IsConnection(connection) || !File.Exists(diskfilename))
                return IntPtr.Zero;
            var stream = new FileStream(diskfilename, FileMode.Open, access, FileShare.ReadWrite);
            var handle = System.Threading.Interlocked.Increment(ref _lastHandle);
            lock (_disks)
                _disks[handle] = stream;
            return new IntPtr(handle);
        }

        private FileStream GetStream(IntPtr handle)
        {
            lock (_disks)
            {
                FileStream stream;
                if (!_disks.TryGetValue(handle.ToInt64(), out stream))
                    throw new VixException(VixError.VIX_E_INVALID_ARG);
                return stream;
            }
        }

        private static void CheckRange(FileStream stream, ulong start, ulong count)
        {
            if ((start + count) * SECTOR_SIZE > (ulong)stream.Length)
                throw new VixException(VixError.VIX_E_INVALID_ARG);
        }
    }
}
