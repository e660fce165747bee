using System.Xml.Serialization;

namespace CaldeTia.DataModel
{
    /// <summary>
    /// AssignedQuota is in megabytes. The unit of Used is not fixed here, so check it before
    /// comparing the two.
    /// </summary>
    public class CloudQuota
    {
        /// <summary>
        /// Parameterless constructor kept for XmlSerializer-style creation.
        /// </summary>
        public CloudQuota()
        {
        }
        /// <summary>
        /// The assigned quota of the instance in megabytes
        /// </summary>
        public long AssignedQuota { get; set; }
        /// <summary>
        /// The current used space by the instance
        /// </summary>
        public long Used { get; set; }
    }
}
