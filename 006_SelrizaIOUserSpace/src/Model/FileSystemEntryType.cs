/*
 * Kinds of filesystem entry, with Unknwon as the fallback member.
 */
namespace Selriza.IO.UserSpace.Model
{
    public enum FileSystemEntryType
    {
        File,
        Folder,
        Unknwon
    }
}
