/*
 * Describes the installed application: its name, version parts kept as strings, folders,
 * architecture, polling settings and beta flag. The whole object is serialized to
 * __instance__.json so the patcher process can rebuild it.
 */
using Newtonsoft.Json;
using Selriza.ApplicationUpdate.Helpers;

namespace Selriza.ApplicationUpdate
{
    public class UpdatableInstanceData 
    {
        public string ApplicationName = string.Empty;
        public string DownloadFolder = string.Empty;
        public string StartupPath = string.Empty;
        public string ServiceName = string.Empty;
        public string Major = string.Empty;
        public string Minor = string.Empty;
        public string Revision = string.Empty;
        public string Build = string.Empty;
        public int CheckInterval = 1;
        public string Architecture = string.Empty;

        public int InitialDelay = 0;
        public bool BetaMode = false;

        /// <summary>
        /// The order is Major.Minor.Revision-Build. For example, Major 2, Minor 1, Revision 7 and
        /// Build 30 give "2.1.7-30".
        /// </summary>
        public string VersionString()
        {
            return Major + "." + Minor + "." + Revision + "-" + Build;
        }
    }
}
