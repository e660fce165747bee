/*
 * Holds one yes/no flag per calendar month, January through December, so a caller can mark any
 * subset of the twelve months. Nothing here validates or derives a value, and every flag starts
 * false.
 */
using System;

namespace CaldeTia.DataModel
{
    /// <summary>
    /// Convenience class to store a selection of months
    /// </summary>
    public class MonthSelection
    {
        #region Public Properties
        public Boolean January { get; set; }
        public Boolean February { get; set; }
        public Boolean March { get; set; }
        public Boolean April { get; set; }
        public Boolean May { get; set; }
        public Boolean June { get; set; }
        public Boolean July { get; set; }
        public Boolean August { get; set; }
        public Boolean September { get; set; }
        public Boolean October { get; set; }
        public Boolean November { get; set; }
        public Boolean December { get; set; }

        #endregion
    }
}
