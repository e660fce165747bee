namespace CaldeTia.Virtual
{
    using System;

    /// <summary>
    /// Stores mount point information about a
    /// disks mounted with a drive letter.
    /// </summary>
    public class VirtualMountPoint
    {
        /// <summary>
        /// Stores the disk image file.
        /// </summary>
        public string DiskFile = string.Empty;

        /// <summary>
        /// Stores the drive letter.
        /// </summary>
        public string Letter = string.Empty;

        /// <summary>
        /// Stores the symbolic link.
        /// </summary>
        public string SymbolicLink = string.Empty;

        /// <summary>
        /// Stores the handle to the disk mount.
        /// </summary>
        public IntPtr Handle = IntPtr.Zero;
    }
}
