// This OS has no volume shadow copies: a snapshot is the live volume itself (SnapshotRoot = the
// volume in the device form a shadow copy root has, \\?\<volume>, which RawDeviceStream opens as
// the volume), and deleting snapshots has nothing to remove.
using System;

namespace Selriza.Windows.IO.VSS
{
    public static class AlphaVolumeShadowCopy
    {
        public static VSSSnapshot CreateSnapshot(string volume)
        {
            return new VSSSnapshot() { Id = Guid.NewGuid().ToString(), SnapshotRoot = @"\\?\" + volume };
        }

        public static void DeleteSnapshot(VSSSnapshot snapshot)
        {
        }

        public static void DeleteAllSnapshots()
        {
        }
    }
}
