// Stand-in for the CallbackFS driver API's file attribute flags (the Windows FILE_ATTRIBUTE_*
// values), compiled into 001's CallbackFS assembly.
namespace CallbackFS
{
    [System.Flags]
    public enum EFileAttributes : uint
    {
        FILE_ATTRIBUTE_DIRECTORY = 0x10
    }
}
