// Stand-in for the VDDK error codes and the VixMntApi volume-mount calls. Mounting the volumes
// of a disk on a drive letter needs the native driver: these calls answer VIX_E_NOT_SUPPORTED.
using System;
using System.Runtime.InteropServices;

namespace CaldeTiaVMWareDiskLib
{
    public enum VixError : long
    {
        VIX_OK = 0,
        VIX_E_FAIL = 1,
        VIX_E_INVALID_ARG = 3,
        VIX_E_FILE_NOT_FOUND = 4,
        VIX_E_NOT_SUPPORTED = 6
    }

    public class VixException : Exception
    {
        public VixException(VixError error) : base("VixError " + error)
        {
            Error = error;
        }

        public VixError Error { get; private set; }
    }

    public enum VixVolumeType
    {
        VIXMNTAPI_UNKNOWN_VOLTYPE = 0,
        VIXMNTAPI_BASIC_PARTITION = 1,
        VIXMNTAPI_GPT_PARTITION = 2,
        VIXMNTAPI_DYNAMIC_VOLUME = 3,
        VIXMNTAPI_LVM_VOLUME = 4
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct VixVolumeInfo
    {
        public VixVolumeType Type;
        [MarshalAs(UnmanagedType.U1)]
        public bool IsMounted;
        [MarshalAs(UnmanagedType.LPStr)]
        public string SymbolicLink;
        public int NumGuestMountPoints;
        public IntPtr InGuestMountPoints;
    }

    public static class VixMntApi
    {
        public static VixError GetVolumeHandles(IntPtr diskset, ref long count, ref IntPtr volumes)
        {
            count = 0;
            volumes = IntPtr.Zero;
            return VixError.VIX_E_NOT_SUPPORTED;
        }

        public static VixError MountVolume(IntPtr volume, bool readOnly)
        {
            return VixError.VIX_E_NOT_SUPPORTED;
        }

        public static VixError GetVolumeInfo(IntPtr volume, ref IntPtr info)
        {
            return VixError.VIX_E_NOT_SUPPORTED;
        }

        public static VixError VixMntapi_DismountVolume(IntPtr volume, bool force)
        {
            return VixError.VIX_E_NOT_SUPPORTED;
        }
    }
}
