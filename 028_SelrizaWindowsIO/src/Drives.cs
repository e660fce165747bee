// This OS has no drive letters: GetFirstFreeDriveLetter gives the first letter from D that no drive
// reports, and DeleteVolume has no volume to remove. GetTotalSize reads a root that no drive reports
// as a disk image file or device: a volume "X:\\" is the file named by its letter, "X", in the
// current folder (a name Mono's MONO_IOMAP leaves as it is), and a device or image path such as
// "/dev/sdb:\\" (DiskImagePlugin adds the ":\\") is that path.
using System.IO;
using System.Linq;

namespace Selriza.Windows.IO
{
    public static class Drives
    {
        public static string GetFirstFreeDriveLetter()
        {
            var used = DriveInfo.GetDrives().Select(d => d.Name.ToUpperInvariant()).ToList();
            for (char letter = 'D'; letter <= 'Z'; letter++)
                if (!used.Contains(letter + ":\\"))
                    return letter + ":";
            return null;
        }

        public static long GetTotalSize(string root)
        {
            var drive = DriveInfo.GetDrives().Where(d => d.RootDirectory.Name == root).FirstOrDefault();
            return drive != null ? drive.TotalSize : new FileInfo(root.TrimEnd('\\', ':')).Length;
        }

        public static void DeleteVolume(string letter)
        {
        }
    }
}
