/*
 * Declares the contract a virtualization backend fulfils: getting and refreshing an IVirtualClient
 * for an InfrastructureNode, connecting to local or remote disks as IntPtr handles, reading and
 * writing disk data by position through those handles, mounting partitions of virtual disk files,
 * running backups and harvesting VM inventory. Handles come back from the Connect and Open members
 * and are what Read, Write, CopyBuffer, Close and Disconnect take.
 */
using System;
using System.Collections.Generic;
using CaldeTia.DataModel;

namespace CaldeTia.Virtual.Common
{
    public interface IVirtualAPIProvider
    {
        void Initialize(InfrastructureNode node, APIInitiLevel level);
        void Dispose();
        /// <summary>
        /// The Unmount overloads pick mount points by letter, link and disk file, by one
        /// VirtualMountPoint or by a list of them.
        /// </summary>
        void Unmount(string mountpointletter, string symboliclink, string virtualdiskfilename);
        void Unmount(VirtualMountPoint vpoint);
        void Unmount(List<VirtualMountPoint> vpoints);
        void UnmountByDisk(string virtualdiskfilename);
        void UnmountAll();
        /// <summary>
        /// Returns a list of mount points, which is the same type the list overload of Unmount
        /// accepts.
        /// </summary>
        List<VirtualMountPoint> Mount(string virtualdiskfilename, int partitionindex);
        InfrastructureNode LastHypervisor { get; }
        uint Major { get; set; }
        uint Minor { get; set; }
        NodeTechnology Technology { get; }
        FileAccessParameters FileAccessParameters { get; }
        byte[] CBTData { get; set; }
        /// <summary>
        /// Position and length are ulong, so offsets past 4 GB fit; data comes back as a byte
        /// array, while Write takes one in.
        /// </summary>
        byte[] Read(IntPtr sourcehandle, IVirtualClient client, ulong hdposition, ulong flushlenght);
        void Write(IntPtr desthandle, IVirtualClient client, ulong hdposition, ulong flushlenght, byte[] buffer);
        /// <summary>
        /// Takes an existing handle plus a disk file name and returns a new handle.
        /// </summary>
        IntPtr OpenUnbuffered(IntPtr handle, string diskfilename, bool fulloverwrite);
        IntPtr ConnectLocal();
        IntPtr OpenReadOnly(IntPtr handle, string diskfilename);
        ulong GetDiskCapacity(IntPtr handle);
        int SetDiskCapacity(string diskname, ulong capacity);
        void CreateLocalStorage(string diskfilename, ulong disksize);
        void Close(IntPtr handle);
        void Disconnect(IntPtr handle);
        IntPtr ConnectRemoteSnapshot(String mref, String snapref, InfrastructureNode node, bool read_only, bool useadvancedmodes);
        IntPtr ConnectRemote(String mref, InfrastructureNode node, bool read_only, bool useadvancedmodes);
        int Backup(Selriza.Logging.Messaging.IMessageCenter center, IVirtualClient client, InfrastructureNode node, String disk, String localfile, String vmref, String snapref, string logfile, VirtualLibraryOptions options);
        /// <summary>
        /// The mode defaults to ProductDetectionMode.Automatic when a caller omits it.
        /// </summary>
        IVirtualClient GetVirtualClient(InfrastructureNode Node, IVirtualClient previous, Selriza.Logging.Messaging.IMessageCenter center, ProductDetectionMode mode = ProductDetectionMode.Automatic);
        IVirtualClient GetVirtualClient(Selriza.Logging.Messaging.IMessageCenter center, ProductDetectionMode mode = ProductDetectionMode.Automatic);
        IVirtualClient RefreshClient(IVirtualClient client, InfrastructureNode node, Selriza.Logging.Messaging.IMessageCenter center);
        IVirtualClient RefreshClient(IVirtualClient client, Selriza.Logging.Messaging.IMessageCenter center);
        List<VMachine> HarvestInventory(List<VMachine> machines, Selriza.Logging.Messaging.IMessageCenter center, VirtualLibraryOptions options);
        bool IsLocal { get; }
        void PrepareForAccess(Selriza.Logging.Messaging.IMessageCenter center, String vmref, InfrastructureNode node);
        void EndAccess(Selriza.Logging.Messaging.IMessageCenter center, String vmref, InfrastructureNode node);
        /// <summary>
        /// Works on a source and a destination handle at once and reports an int result.
        /// </summary>
        int CopyBuffer(IVirtualClient client, IntPtr sourcehandle, IntPtr desthandle, ulong readpos, ulong read_size);
        ulong GetDiskBlockSize(IntPtr handle);
        String GetNativeLibVersion();
        String GetErrorCodeDescription(int errorcode);
        void UpdateCBTData(string remotefile, String localfile, IVirtualClient client, Selriza.Logging.Messaging.IMessageCenter center);

    }
}
