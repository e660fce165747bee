// Stand-in for the CallbackFS kernel-mode file system driver API (CallbackFileSystem), compiled into
// 001's CallbackFS assembly beside ECBFSError. This OS has no such driver: Install installs nothing
// and reports no error.
namespace CallbackFS
{
    public class CallbackFileSystem
    {
        public static void Install(string cabFileName, string productName, string pathToInstall, bool supportPnP, uint modulesToInstall, ref uint errorCode)
        {
            errorCode = 0;
        }
    }
}
