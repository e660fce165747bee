using System.IO;

namespace Selriza.Windows.IO
{
    public static class Folders
    {
        public static void EnsureFolder(string folder)
        {
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);
        }

        /// <summary>
        /// Deletes the folder with its content; nothing when it is missing.
        /// </summary>
        public static void DropFolder(string folder)
        {
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }
    }
}
