/*
 * Holds a disk controller's type name and bus number.
 */
namespace CaldeTia.Virtual.Common
{
    public class VirtualControllerInfo
    {
        public string Type { get; set; }
        public int BusNumber { get; set; }
    }
}
