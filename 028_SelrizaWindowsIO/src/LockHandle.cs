using System.IO;

namespace Selriza.Windows.IO
{
    public static class LockHandle
    {
        /// <summary>
        /// True when the file can't be opened for exclusive reading and writing.
        /// </summary>
        public static bool IsFileLocked(string file)
        {
            try
            {
                using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    return false;
            }
            catch (IOException)
            {
                return true;
            }
        }
    }
}
