/*
 * Managed copy of a native disk information record, marshaled field by field in the declared
 * order.
 */
using System;
using System.Runtime.InteropServices;

namespace CaldeTia.Virtual.VMWare.V55
{
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
  public class VixDiskLibInfo
  {
    public VixDiskLibGeometry BiosGeo;
    public VixDiskLibGeometry PhysGeo;
    public ulong Capacity;
    public VixDiskLibAdapterType AdapterType;
    public short NumLinks;
    /// <summary>
    /// Kept as a raw pointer, so no string is marshaled from it.
    /// </summary>
    private IntPtr ParentFileNameHint;
  }
}
