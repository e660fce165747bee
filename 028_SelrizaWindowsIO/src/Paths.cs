// On this OS there are no SMB share sessions to open: Open only checks that the share path is reachable.
using System.IO;

namespace Selriza.Windows.IO
{
    public static class Paths
    {
        public static string Combine(params string[] parts)
        {
            return Path.Combine(parts);
        }

        public static bool Open(string share, string user, string password)
        {
            return Directory.Exists(share);
        }
    }
}
