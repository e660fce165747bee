/*
 * Wraps a native disk library object and the VixMntApi mount calls behind the BaseVMWareLib
 * overrides. Most members forward straight to _nativeLib, which InitializeInternal creates and
 * EnsureVMLib creates lazily at Normal level. Mount opens a diskset, mounts one chosen volume,
 * maps it to a drive letter and records it in _mountHandles, which Unmount later checks. Backup
 * either hands the whole job to the native ExecuteFull, or, in advanced mode, opens a remote
 * snapshot disk and a newly created local disk, copies between them in chunks while reporting
 * progress, and then closes all four handles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selriza.Windows.IO;
using Selriza.Portable.Extensions;
using System.IO;
using CaldeTia.DataModel;
using CaldeTiaVMWareDiskLib;
using Selriza.Logging;
using Selriza.Logging.Messaging;
using Selriza.Plugins;
using CaldeTia.Virtual.Common;

namespace CaldeTia.Virtual.VMWare.V55
{
    public class VMWare55VirtualLibrary : BaseVMWareLib
    {
        /// <summary>
        /// Stays null until InitializeInternal runs; EnsureVMLib uses that null check to decide
        /// whether to initialize.
        /// </summary>
        VMW55Lib _nativeLib;
        IntPtr _mountConnection = IntPtr.Zero;
        IntPtr _mountFileHandle = IntPtr.Zero;
        IntPtr _mountDisksetHandle = IntPtr.Zero;

        public VMWare55VirtualLibrary(InfrastructureNode node) : base(node)
        {
           
        }

        /// <summary>
        /// Advanced calls InitFull and Normal calls Init, both with the library directory and the
        /// OS bitness flag. Any other level still creates _nativeLib but calls neither, so
        /// EnsureVMLib will not try again.
        /// </summary>
        public override void InitializeInternal(CaldeTia.DataModel.InfrastructureNode node, APIInitiLevel level)
        {
            _nativeLib = new VMW55Lib();

            if (level == APIInitiLevel.Advanced)
            {
                _nativeLib.InitFull(LibraryDir, Environment.Is64BitOperatingSystem);
            }
            else if (level == APIInitiLevel.Normal)
            {
                _nativeLib.Init(LibraryDir, Environment.Is64BitOperatingSystem);
            }
        }

        /// <summary>
        /// Returns at most one mount point, and an empty list on any failure. Each failure path
        /// after the diskset is opened closes the native diskset pointers before returning. On
        /// success the diskset stays open until Unmount closes it.
        /// </summary>
        public override List<VirtualMountPoint> Mount(string virtualdiskfilename, int partitionindex)
        {
            EnsureVMLib();
            List<VirtualMountPoint> volumenames = new List<VirtualMountPoint>();
            IntPtr diskhandle = IntPtr.Zero;
            VixError err = VixError.VIX_OK;
            Int64 total_volumes = 0;
            IntPtr volume_handles = IntPtr.Zero;

            SendMessage("Retrieving diskset information from file " + virtualdiskfilename);
            // A zero pointer is the only failure signal checked here.
            diskhandle = _nativeLib.GetDisksetPointer(virtualdiskfilename);
            if( diskhandle == IntPtr.Zero)
            {
                SendMessage(MessageType.Error, "Failed to retrieve disk handle. Please make sure that the file can be accessed.");
                _nativeLib.CloseDisksetPointers();
                return volumenames;
            }

            SendMessage("Getting volumes data from diskset data.");
            // Fills total_volumes with the count and volume_handles with an unmanaged array
            // holding that many volume handles.
            err = VixMntApi.GetVolumeHandles(diskhandle, ref total_volumes, ref volume_handles);
            if (Error(err))
            {
                _nativeLib.CloseDisksetPointers();
                return volumenames;
            }

            if (!Assert(volume_handles))
            {
                _nativeLib.CloseDisksetPointers();
                return volumenames;
            }

            SendMessage(total_volumes.ToString("0") + " volumes found.");

            IntPtr[] native_handles = new IntPtr[(int)total_volumes];
            for (int i = 0; i < (int)total_volumes; i++) { native_handles[i] = IntPtr.Zero; }

            // Copies total_volumes pointer-sized entries from the unmanaged array into the managed
            // one, so the count must fit in an int.
            System.Runtime.InteropServices.Marshal.Copy(volume_handles, native_handles, 0, (int)total_volumes);

            // Clamps an out-of-range index to the last volume; for example, 3 volumes and
            // partitionindex 5 gives 2. With zero volumes the clamp gives -1, and a negative index
            // matches no iteration, so nothing is mounted and an empty list is returned.
            if (partitionindex >= total_volumes) partitionindex = (int)total_volumes - 1;
            for(long i=0; i< total_volumes; i++)
            {
                // Only the selected volume is processed; every other index is skipped.
                if (i != partitionindex) continue;
                
                IntPtr volume = native_handles[i];
                SendMessage("Mounting Volumne Number [" + i.ToString() + "]");
                err = VixMntApi.MountVolume(volume, true);
                if (Error(err))
                {
                    _nativeLib.CloseDisksetPointers();
                    return volumenames;
                }

                // Unmanaged buffer sized for one VixVolumeInfo, passed by ref so the API can fill
                // it or hand back its own pointer.
                IntPtr volinfo = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(VixVolumeInfo)));
                SendMessage("Reading volume mount detail data...");
                err = VixMntApi.GetVolumeInfo(volume, ref volinfo);
                if (Error(err))
                {
                    // The volume is already mounted at this point, so it is dismounted before the
                    // diskset is closed.
                    VixMntApi.VixMntapi_DismountVolume(volume, true);
                    _nativeLib.CloseDisksetPointers();
                    return volumenames;
                }
                // Marshals the unmanaged info into the managed struct so its Type and SymbolicLink
                // can be read.
                VixVolumeInfo vinfo = (VixVolumeInfo)System.Runtime.InteropServices.Marshal.PtrToStructure(volinfo, typeof(VixVolumeInfo));

                string newletter =  GetNextDriveLetter() + ":";

                SendMessage("Volume [" + vinfo.Type.ToString() + "] found. SymbolikLink at " + vinfo.SymbolicLink + ". Mounting on drive " + newletter);
                // Maps the new drive letter to the volume's symbolic link; Unmount passes flag 2
                // with the same letter and link.
                BaseVMWareLib.DefineDosDevice(0, newletter, vinfo.SymbolicLink);

                VirtualMountPoint point = new VirtualMountPoint()
                {
                    Letter = newletter,
                    Handle = volume,
                    SymbolicLink = vinfo.SymbolicLink,
                    DiskFile = virtualdiskfilename
                };

                volumenames.Add(point);

                // A letter that is already tracked is overwritten instead of added, which avoids a
                // duplicate-key exception.
                if (_mountHandles.ContainsKey(newletter))
                {
                    _mountHandles[newletter] = point;
                }
                else
                {
                    _mountHandles.Add(newletter, point);
                }

                SendMessage("Volume mounted succesfully.");
            }

            return volumenames;
        }

        /// <summary>
        /// The drive-letter mapping is removed even for letters that are not tracked. Only tracked
        /// letters are dismounted, dropped from _mountHandles, and have the diskset closed.
        /// </summary>
        public override void Unmount(VirtualMountPoint vpoint)
        {
            EnsureVMLib();
            SendMessage("Unmounting " + vpoint.SymbolicLink + " from " + vpoint.Letter);
            BaseVMWareLib.DefineDosDevice(2, vpoint.Letter, vpoint.SymbolicLink);
            if (!_mountHandles.ContainsKey(vpoint.Letter)) return;

            VixMntApi.VixMntapi_DismountVolume(vpoint.Handle, true);
            _mountHandles.Remove(vpoint.Letter);
            SendMessage("Closing pending files.");
            _nativeLib.CloseDisksetPointers();

        }

        /// <summary>
        /// Returns true for any code other than VIX_OK and logs that code as an error.
        /// </summary>
        private bool Error(VixError error)
        {
            if (error != VixError.VIX_OK) SendMessage(MessageType.Error, "VixError returned : " + error.ToString());
            return error != VixError.VIX_OK;
        }

        public override IntPtr GetDisksetPointer(string virtualdiskfilename)
        {
            return _nativeLib.GetDisksetPointer(virtualdiskfilename);
        }

        public override void CloseDisksetPointers()
        {
            _nativeLib.CloseDisksetPointers();
        }

        public override byte[] Read(IntPtr handle, IVirtualClient client, ulong start, ulong count)
        {
            return _nativeLib.Read(handle, start, count);
        }

        public override void Write(IntPtr handle, IVirtualClient client, ulong start, ulong count, byte[] buffer)
        {
            _nativeLib.Write(handle, start, count, buffer);
        }

        public override IntPtr OpenUnbuffered(IntPtr handle, string diskfilename, bool fulloverwrite)
        {
            return _nativeLib.OpenUnbuffered(handle, diskfilename);
        }

        public override IntPtr OpenReadOnly(IntPtr handle, string diskfilename)
        {
            return _nativeLib.OpenReadOnly(handle, diskfilename);
        }

        public override ulong GetDiskCapacity(IntPtr handle)
        {
            return _nativeLib.GetDiskCapacity(handle);
        }

        /// <summary>
        /// Divides capacity by the native block count; a block count of zero throws
        /// DivideByZeroException.
        /// </summary>
        public override ulong GetDiskBlockSize(IntPtr handle)
        {
            ulong capacity = GetDiskCapacity(handle);
            return capacity / _nativeLib.GetDiskBlocks(handle);
        }

        public override int SetDiskCapacity(string virtualdiskfilename, ulong capacity)
        {
            return _nativeLib.SetDiskCapacity(virtualdiskfilename, capacity);
        }

        public override void CreateLocalStorage(string diskfilename, ulong disksize)
        {
            _nativeLib.Create(diskfilename, disksize);
        }

        public override void Close(IntPtr handle)
        {
           _nativeLib.Close(handle);
        }

        public override IntPtr ConnectLocal()
        {
            return _nativeLib.ConnectLocal();
        }

        public override void Disconnect(IntPtr handle)
        {
            _nativeLib.Disconnect(handle);
        }

        public override IntPtr ConnectRemoteSnapshot(string mref, string snapref, InfrastructureNode node, bool read_only, bool useadvancedmodes)
        {
            // The cast keeps only the low 16 bits of node.Port.
            return _nativeLib.ConnectRemoteSnapshot(mref, snapref, node.Name, (ushort)node.Port, node.UserName, node.Password, read_only, useadvancedmodes);
        }

        public override IntPtr ConnectRemote(string mref, InfrastructureNode node, bool read_only, bool useadvancedmodes)
        {
            return _nativeLib.ConnectRemote(mref, node.Name, (ushort)node.Port, node.UserName, node.Password, read_only, useadvancedmodes);
        }
        
        /// <summary>
        /// Returns the native result in non-advanced mode, and -1 if any advanced-mode setup step
        /// fails. Otherwise it returns the last CopyBuffer code, which is 0 when the whole disk was
        /// copied.
        /// </summary>
        public override int Backup(IMessageCenter center, IVirtualClient client, InfrastructureNode node, string disk, string localfile, string vmref, string snapref, string logfile, VirtualLibraryOptions options)
        {
            if (!options.EnableAdvancedMode)
            {
                return _nativeLib.ExecuteFull(node.Name, node.UserName, node.Password, node.Port, disk, localfile, vmref, snapref, logfile, Environment.Is64BitOperatingSystem);
            }

            IntPtr source_connection = IntPtr.Zero;
            IntPtr target_connection = IntPtr.Zero;
            IntPtr diskhandle = IntPtr.Zero;
            IntPtr scratchdiskhandle = IntPtr.Zero;
            UInt64 disk_size = 0;

            try
            {
               
                //Open Source
                center.SendMessage("Connecting to remote vm disk " + disk);
                // Opens the source read-only; options.EnableAdvancedMode is always true on this
                // path.
                source_connection = ConnectRemoteSnapshot(vmref, snapref, node, true, options.EnableAdvancedMode);
                AssertPointer(source_connection, "ConnectRemoteSnapshot", snapref);

                diskhandle = OpenReadOnly(source_connection, disk);
                AssertPointer(diskhandle, "OpenReadOnly", disk);

                // The capacity is treated as a count of 512-byte sectors, as the multiplication
                // below shows.
                disk_size = _nativeLib.GetDiskCapacity(diskhandle);
                // Any existing local file is deleted before a new disk is created at that path.
                Files.Delete(localfile);

                //Open Target
                center.SendMessage("Creating local vm disk " + localfile);
                target_connection = ConnectLocal();
                AssertPointer(target_connection, "ConnectLocal", "localhost");

                int retval = _nativeLib.CreateDisk(target_connection, localfile, disk_size);
                // A nonzero create result becomes an exception, so it goes through the same
                // cleanup and returns -1.
                if (retval != 0) throw new Exception("Could not create local file " + localfile);

                center.SendMessage("Opening local vm disk " + localfile);
                scratchdiskhandle = OpenUnbuffered(target_connection, localfile, false);
                AssertPointer(scratchdiskhandle, "OpenUnbuffered", localfile);
                
            }
            catch (Exception ex)
            {
                // Releases only the handles obtained so far, in the reverse order of opening.
                SendMessage(MessageType.Error, Exceptions.ToStringComplete(ex));
                if (scratchdiskhandle != IntPtr.Zero) Close(scratchdiskhandle);
                if (target_connection != IntPtr.Zero) Disconnect(target_connection);
                if (diskhandle != IntPtr.Zero) Close(diskhandle);
                if (source_connection != IntPtr.Zero) Disconnect(source_connection);
                return -1;
            }

            //Begin Copy

            UInt64 readpos = 0, read_total = 0, transfer_buffer = 64 * 256;
            // transfer_buffer is 64 * 256 = 16384 sectors, which is 8 MiB per CopyBuffer call at
            // 512 bytes per sector.
            UInt64 real_disk_size = disk_size * 512;
            DateTime lastProgressAt = DateTime.Now, started = DateTime.Now;
            Int32 progressed = 0, calculated = 0;
            
            int retval_loop = 0;
            center.SendMessage("Writing disk " + Path.GetFileName(localfile) + ". " + read_total.GetSize() + " of " + real_disk_size.GetSize() + " total.", false);
            while (readpos < disk_size)
            {
                // Shortens the final chunk to what remains; for example, disk_size 40000 gives
                // chunks of 16384, 16384 and 7232.
                if (readpos + transfer_buffer > disk_size)
                {
                    transfer_buffer = disk_size - readpos;
                }

                retval_loop = _nativeLib.CopyBuffer(diskhandle, scratchdiskhandle, readpos, transfer_buffer);
                // A nonzero code ends the loop early, but cleanup below still runs and that code
                // becomes the return value.
                if (retval_loop != 0)
                {
                    center.SendMessage("Unexpected retval=" + retval_loop.ToString() + " at " + read_total.GetSize() + ". leaving backup loop.");
                    break;
                }

                readpos += transfer_buffer;
                read_total = readpos * 512;
                DateTime now = DateTime.Now;

                //Send Progress
                if (now.Subtract(lastProgressAt).TotalMinutes > 1)
                {
                    // This block runs only after more than a minute has passed since the last
                    // report, so messages are sent about once a minute.
                    center.SendMessage("Writing disk " + Path.GetFileName(localfile) + ". " + read_total.GetSize() + " of " + real_disk_size.GetSize() + " total. " + read_total.GetTransferSpeed(DateTime.Now.Subtract(started)), false);
                    // Integer percentage; for example, disk_size 40000 gives a divisor of 400, so
                    // readpos 32768 yields 81.
                    progressed = (int)(readpos / (disk_size / 100));
                    // Progress is forwarded only when the percentage has changed since the last
                    // one sent.
                    if (calculated != progressed)
                    {
                        center.ReceiveProgress(progressed);
                        calculated = progressed; //Update Progress Now
                    }


                    lastProgressAt = DateTime.Now;
                }
            }

            // Runs whether the copy finished or stopped on an error code; handles are closed in
            // the reverse order of opening.
            Close(scratchdiskhandle);
            Disconnect(target_connection);
            Close(diskhandle);
            Disconnect(source_connection);
            return retval_loop;
        }

        /// <summary>
        /// Any exception from the native call is discarded, so a failure here never reaches the
        /// caller.
        /// </summary>
        public override void PrepareForAccess(IMessageCenter center, string vmref, InfrastructureNode node)
        {
            try
            {
                center.SendMessage("Halting vMotion access to " + vmref);
                _nativeLib.PrepareForAccess(vmref, node.Name, (ushort)node.Port, node.UserName, node.Password, "CaldeTia Backup");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// As in PrepareForAccess, exceptions are swallowed, so a failed call is invisible to the
        /// caller.
        /// </summary>
        public override void EndAccess(IMessageCenter center, string vmref, InfrastructureNode node)
        {
            try
            {
                center.SendMessage("Enabling back vMotion access to " + vmref);
                _nativeLib.EndAccess(vmref, node.Name, (ushort)node.Port, node.UserName, node.Password, "CaldeTia Backup");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// This is the same native per-chunk copy used inside Backup's loop, taking a sector
        /// position and a sector count.
        /// </summary>
        public override int CopyBuffer(IVirtualClient client, IntPtr sourcehandle, IntPtr desthandle, UInt64 readpos, UInt64 read_size)
        {
            return _nativeLib.CopyBuffer(sourcehandle, desthandle, readpos, read_size);
        }

        /// <summary>
        /// Turns a zero handle into an exception, which Backup's catch handles by cleaning up and
        /// returning -1.
        /// </summary>
        private void AssertPointer(IntPtr pointer, string mode, string file)
        {
            if (pointer == IntPtr.Zero) throw new Exception("VDDK API Pointer invalid [" + mode + "]. Target = " + file);
        }

      

        /// <summary>
        /// Uses LastHypervisor and Normal level only while _nativeLib is still null.
        /// </summary>
        public override void EnsureVMLib()
        {
            if (_nativeLib == null)
            {
                Initialize(LastHypervisor, APIInitiLevel.Normal);
            }
        }

        /// <summary>
        /// Does not call EnsureVMLib, so _nativeLib must already be initialized.
        /// </summary>
        public override string GetNativeLibVersion()
        {
            return this._nativeLib.GetVersion();
        }

        /// <summary>
        /// Like GetNativeLibVersion, this requires _nativeLib to be initialized already.
        /// </summary>
        public override string GetErrorCodeDescription(int errorcode)
        {
            return this._nativeLib.GetErrorText(errorcode);
        }
    }
}
