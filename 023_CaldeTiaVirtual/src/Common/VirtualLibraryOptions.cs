/*
 * Flags that callers pass to providers for inventory, backup and change queries.
 */
namespace CaldeTia.Virtual.Common
{
    public class VirtualLibraryOptions
    {
        public bool UseCBT { get; set; }
        public bool EnableAdvancedMode { get; set; }
        public bool DetectClusters { get; set; }
    }
}
