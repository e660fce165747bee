/*
 * Builds the two server addresses the updater uses. One is the patch-list query keyed by the
 * running version. The other is a per-file download keyed by a patch signature. Both put "beta" in
 * front of the route segment when BetaMode is set, and both lower-case the application name.
 */
using System;

namespace Selriza.ApplicationUpdate.Helpers
{
    internal class UrlHelper
    {
        public static string GetPatchListURL(UpdatableInstanceData instance)
        {
            string patchserver = "http://updates.vendor.example";
            string beta = String.Empty;

            // The prefix joins the route name with no separator. A beta instance therefore asks
            // for /betapatchlist/ rather than /patchlist/.
            if (instance.BetaMode)
            {
                beta = "beta";
            }

            patchserver = patchserver
                    + "/" + beta + "patchlist/"
                    + instance.ApplicationName.ToLower() + "/"
                    + instance.Architecture + "/"
                    + instance.Major + "/"
                    + instance.Minor + "/"
                    + instance.Build + "/"
                    + instance.Revision;

            return patchserver;
        }

        internal static string GetDownloadURL(UpdatableInstanceData instance, Patch patch, string filename)
        {
            string patchserver = "http://updates.vendor.example";
            string beta = String.Empty;

            if (instance.BetaMode)
            {
                beta = "beta";
            }

            patchserver = patchserver
                    + "/" + beta + "patchdownload/"
                    + instance.ApplicationName.ToLower() + "/"
                    + instance.Architecture + "/"
                    + patch.ToSignature() + "/"
                    + filename;

            return patchserver;
        }
    }
}
