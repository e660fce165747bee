/*
 * Storable records for backup statistics at several levels. They cover size and count tagged with
 * an hour, fail and success counts per machine and per date, and a per-run record. That record
 * ties an infrastructure, backup set and machine to a result, start, end and size.
 */
using System;
using CaldeTia.DataStore.Model;

namespace CaldeTia.DataModel
{
    /// <summary>
    /// Storage Object for Statistics
    /// </summary>
    public class DataStatistic : StorableObject
    {
        /// <summary>
        /// Size and Count are single-precision floats, so whole numbers above 16,777,216 are no
        /// longer stored exactly.
        /// </summary>
        public Single Size { get; set; }
        public Single Count { get; set; }
        public Int32 Hour { get; set; }
    }
    /// <summary>
    /// Statistic per Machine
    /// </summary>
    public class MachineStatistic : StorableObject
    {
        public String MachineName { get; set; }
        public Int32 FailCount { get; set; }
        public Int32 SuccessCount { get; set; }
    }

    /// <summary>
    /// Statistic per Day
    /// </summary>
    public class DailyStatisic : StorableObject
    {
        public DateTime Date { get; set; }
        public Int32 FailCount { get; set; }
        public Int32 SuccessCount { get; set; }
    }

    /// <summary>
    /// Statistic per Day
    /// </summary>
    public class GlobalStatisic : StorableObject
    {
        public DateTime Date { get; set; }
        public Int32 FailCount { get; set; }
        public Int32 SuccessCount { get; set; }
    }

    /// <summary>
    /// Generic Backup Statistic Data to collect
    /// </summary>
    public class Statistic : StorableObject
    {
        /// <summary>
        /// Ids and names are stored side by side, and nothing here keeps a name in step with its
        /// id.
        /// </summary>
        public Int32 InfrastructureId { get; set; }
        public Int32 BackupsetId { get; set; }
        public String BackupsetName { get; set; }
        public String InfrastructureName { get; set; }
        public Int32 MachineId { get; set; }
        public String MachineName { get; set; }
        public BackupOperationResult Result { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public Single Size { get; set; }
    }
}
