/*
 * Enumerates four upload modes in the cloud data package namespace.
 */
namespace CaldeTia.Server.Workers.DataPackage.Workers.Cloud
{
    public enum UploadMode
    {
        FileLevelChangeTracking,
        VirtualDiskChangeIDTracking,
        CachedSmartFrames,
        DirectStaged
    }
}
