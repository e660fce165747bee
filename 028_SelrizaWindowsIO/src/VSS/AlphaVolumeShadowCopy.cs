// This OS has no volume shadow copies: a snapshot is the live volume itself (SnapshotRoot = the
// volume's image file or device, as Drives.GetTotalSize names it: "X:\\" gives "X", in the device
// form a shadow copy root has, \\?\X, which RawDeviceStream opens as that file), and deleting
// snapshots has nothing to remove.
using System;

namespace Selriza.Windows.IO.VSS
{
    public static class AlphaVolumeShadowCopy
    {
        public static VSSSnapshot CreateSnapshot(string volume)
        {
            return new VSSSnapshot() { Id = Guid.NewGuid().ToString(), SnapshotRoot = @"\\?\" + volume.TrimEnd('\\', ':') };
        }

        public static void DeleteSnapshot(VSSSnapshot snapshot)
        {
        }

        public static void DeleteAllSnapshots()
        {
        }
    }
}
