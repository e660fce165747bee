/*
 * States the whole filesystem can be in, each pinned to an explicit number from 0 to 6.
 */
namespace Selriza.IO.UserSpace.Model
{
    public enum GlobalFSStateType
    {
        AvailableForServicing = 0,
        Maintenance = 1,
        Harvesting = 2,
        Cloning = 3,
        SmartCopying = 4,
        QuickCopy = 5,
        InlineHarvesting = 6
    }
}
