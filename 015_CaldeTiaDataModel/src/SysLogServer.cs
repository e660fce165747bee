namespace CaldeTia.DataModel
{
    /// <summary>
    /// Destination for syslog output, used only when Enabled is true.
    /// </summary>
    public class SysLogServer
    {
        /// <summary>
        /// Determines if this SysLog Handler is enabled
        /// </summary>
        public bool Enabled { get; set; }
        /// <summary>
        /// Gets or sets the IP of the SysLog Server
        /// </summary>
        public string IP { get; set; }
        /// <summary>
        /// Gets or sets the Port of the SysLog Server
        /// </summary>
        public int Port { get; set; }
    }
}
