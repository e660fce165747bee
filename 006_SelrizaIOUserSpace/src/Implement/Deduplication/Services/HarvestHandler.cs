/*
 * Declares the callback signature used to report inline harvesting progress as a byte count.
 */
namespace Selriza.IO.UserSpace.Implement.Deduplication.Services
{
    public delegate void InlineHarvestingProgress(long bytedone);
}
