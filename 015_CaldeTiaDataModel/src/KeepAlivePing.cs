using System;
using CaldeTia.DataStore.Model;

namespace CaldeTia.DataModel
{
    /// <summary>
    /// Represents a message that must be sent frequently from a Desktop backup agent to the server
    /// </summary>
    public class KeepAlivePing : StorableObject
    {
        /// <summary>
        /// If we have a valid instance, sends the information as to the serial number, and the tag that identifies the instance in the Cloud Storage
        /// </summary>
        public CloudDataInformation Info { get; set; }
        /// <summary>
        /// The percentual progress of the current execution set
        /// </summary>
        public int Progress { get; set; }
        /// <summary>
        /// How much data is being read from the client machine to the Cloud.
        /// </summary>
        public long Workload { get; set; }
    }
}
