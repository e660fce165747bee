using System;
using CaldeTia.DataStore.Model;

namespace CaldeTia.DataModel
{
    /// <summary>
    /// Represents a client library setting
    /// </summary>
    public class Variable : StorableObject
    {
        #region Public Properties

        /// <summary>
        /// the key of the setting
        /// </summary>
        public String Key { get; set; }

        /// <summary>
        /// the value of the setting
        /// </summary>
        public String Value { get; set; }

        /// <summary>
        /// the values boolean interpretation
        /// </summary>
        public Boolean BoolValue { get; set; }

        #endregion

        /// <summary>
        /// Amount needing some space - disk object usually
        /// </summary>
        public Int64 Amount { get; set; }
    }

    /// <summary>
    /// Represents a client library setting
    /// </summary>
    public class VariableExt : Variable
    {
        #region Public Properties

        /// <summary>
        /// a descriptive text to display in the admin tool
        /// </summary>
        public String Description
        {
            // Display text only, with no other role in the setting.
            get;
            set;
        }

        #endregion
    }
}
