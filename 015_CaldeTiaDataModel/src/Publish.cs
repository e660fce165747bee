/*
 * Holds the publish settings that BackupSet creates in its constructor. Inline deduplication
 * starts on, and every other property keeps its type default.
 */
namespace CaldeTia.DataModel
{
    public class Publish
    {
        public Publish()
        {
            // Starts true, so deduplication stays on unless it is set to false.
            this.InlineDeduplication = true;
        }
        public string TargetFolder { get; set; }
        public bool Enabled { get; set; }
        public bool DeleteSource { get; set; }
        public bool AddToHistory { get; set; }
        public bool InlineDeduplication { get; set; }
        public HistoryModeEnum HistoryMode { get; set; }
        public int KeepOnly { get; set; }
        public int RemoveIfOlderThanDays { get; set; }
        /// <summary>
        /// When is this plublished
        /// </summary>
        public int PublishFrequency { get; set; }
        public int CurrentPublishFrequency { get; set; }
    }
}
