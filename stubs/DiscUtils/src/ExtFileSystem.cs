// Stand-in for DiscUtils.Ext.ExtFileSystem (no served DiscUtils package reads ext file systems).
// It does not read ext: Root is null, so the disk readers pass a Linux partition over as one they
// cannot open.
using System.IO;

namespace DiscUtils.Ext
{
    public class ExtFileSystem
    {
        public ExtFileSystem(Stream stream)
        {
        }

        public DiscDirectoryInfo Root
        {
            get { return null; }
        }
    }
}
