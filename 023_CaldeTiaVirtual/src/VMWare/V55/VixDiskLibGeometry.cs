using System.Runtime.InteropServices;

namespace CaldeTia.Virtual.VMWare.V55
{
  /// <summary>
  /// Disk geometry as the native VixDiskLib info struct holds it.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct VixDiskLibGeometry
  {
    public uint Cylinders;
    public uint Heads;
    public uint Sectors;
  }

  public enum VixDiskLibAdapterType
  {
    IDE = 1,
    SCSI_BUSLOGIC = 2,
    SCSI_LSILOGIC = 3,
    UNKNOWN = 256
  }
}
