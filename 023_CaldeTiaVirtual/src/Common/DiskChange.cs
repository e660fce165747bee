namespace CaldeTia.Virtual.Common
{
    /// <summary>
    /// One changed area of a disk: start and length in the unit its provider reads in.
    /// </summary>
    public class DiskChange
    {
        public DiskChange(ulong start, ulong len)
        {
            Start = start;
            Len = len;
        }

        public ulong Start { get; set; }
        public ulong Len { get; set; }
    }
}
