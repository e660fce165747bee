/*
 * Snapshot id and the root path its volume data is read from.
 */
namespace Selriza.Windows.IO.VSS
{
    public class VSSSnapshot
    {
        public string Id { get; set; }

        public string SnapshotRoot { get; set; }
    }
}
