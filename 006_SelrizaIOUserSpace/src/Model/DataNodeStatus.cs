/*
 * Health states of a storage node; Unknown comes first, so it is the zero default.
 */
namespace Selriza.IO.UserSpace.Model
{
    public enum DataNodeStatus
    {
        Unknown,
        Healthy,
        Maintenance,
        Failing,
        ShutDown
    }
}
