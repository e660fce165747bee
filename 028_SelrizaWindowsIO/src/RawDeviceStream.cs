// On this OS a device or snapshot path is read as a plain file (e.g. /dev/sda); no raw volume handles.
// A \\?\ prefix (a snapshot root) is dropped.
using System.IO;

namespace Selriza.Windows.IO
{
    public class RawDeviceStream : FileStream
    {
        public RawDeviceStream(string path) : base(path.StartsWith(@"\\?\") ? path.Substring(4) : path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)
        {
        }
    }
}
