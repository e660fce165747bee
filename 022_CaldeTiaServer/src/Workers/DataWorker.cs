/*
 * Checks the instance license with the remote registration service and keeps local state in step
 * with the answer. Register loads the license, binds an offline license to this machine, stamps
 * version and OS data, and sends it to the tracking service, which returns the refreshed license.
 * For the server, a failed check is tolerated for up to five days after the last success. The
 * server path then adds, updates or removes the stored cloud share according to the license's
 * bound facility, and saves the license. AnnounceCloudUse forwards usage figures to the same
 * service.
 */
using Selriza.Logging;
using Selriza.Logging.Messaging;
using Selriza.Net.Analytics;
using Selriza.Portable.Extensions;
using Selriza.Windows.Errors;
using Selriza.Windows.Security;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using CaldeTia.DataModel;
using CaldeTia.DataServices;
using CaldeTia.DataServices.Client;
using CaldeTia.DataServices.Interfaces;
using CaldeTia.DataServices.Services;
using CaldeTia.DataStore;
using System.Reflection;
using CaldeTia.Localization;

namespace CaldeTia.Server.Workers
{
    public class DataWorker
    {
        /// <summary>
        /// Requires no feature permission; the empty string skips the feature check below.
        /// </summary>
        public static string Register(PingUseType usetype)
        {
            return Register(usetype, string.Empty);
        }

        /// <summary>
        /// Returns an empty string on success. It returns "OK" when the server has just bound an
        /// offline license. It returns the failure message when a server-side check fails outside a
        /// debugger but is still inside the grace period. Every other failure throws.
        /// </summary>
        public static string Register(PingUseType usetype, string requiredpermission)
        {
            License licenseInfo = null;
            SelrizaService trackingProxy = new SelrizaService();
            string ret = string.Empty;

            #region bind license info and check if legit
            if (usetype == PingUseType.Server)
                licenseInfo = StoreManager.Instance.GetDefaultOrEmpty<License>();
            else
                licenseInfo = CaldeTiaServiceClient.Instance.GetLicenseData();

            // An offline license with no machine is claimed by this host; for the server this is
            // saved and the method returns at once without contacting the service. A license that
            // already names another machine is refused.
            if (licenseInfo.IsOffline)
            {
                if (string.IsNullOrEmpty(licenseInfo.Machine))
                {
                    licenseInfo.Machine = Environment.MachineName;

                    if (usetype == PingUseType.Server)
                    {
                        StoreManager.Instance.Set<License>(licenseInfo);
                        return "OK";
                    }
                }
                else
                    if (licenseInfo.Machine != Environment.MachineName)
                        throw new Exception("Moved license. The current license is bound to another machine.");
            }
            #endregion

            if (licenseInfo == null || licenseInfo.IsNew())
                throw new Exception("Unregistered instance. Please execute configuration from start.");

            string ver = Assembly.GetExecutingAssembly().GetName().Version.Major.ToString() + "." +
                Assembly.GetExecutingAssembly().GetName().Version.Minor.ToString() + "." +
                Assembly.GetExecutingAssembly().GetName().Version.Build.ToString();

            string rev = Assembly.GetExecutingAssembly().GetName().Version.Revision.ToString();

            licenseInfo.CallingVersion = ver + "/" + rev;
            licenseInfo.Machine = Environment.MachineName;
            licenseInfo.OS = Environment.OSVersion.ToString();

            try
            {
                Selriza.Logging.Messaging.MessageManager.Instance.Send(Selriza.Logging.Messaging.MessageType.Information, "PlanManager",
                    LocalizationManager.Instance.GetStringFormat("DATAWORKER_PLAN", licenseInfo.InstanceName, usetype.ToString()));

                /* Refresh Stored License Info */
                licenseInfo = trackingProxy.Register(licenseInfo);

                // The required feature is matched against the Features of the license returned by
                // the service, so the refreshed copy decides.
                if (!string.IsNullOrEmpty(requiredpermission))
                {
                    if (!licenseInfo.Features.Contains(requiredpermission))
                        throw new Exception(LocalizationManager.Instance.GetStringFormat("DATAWORKER_FEATURE_MISSING"));
                }

                licenseInfo.LastSuccessfulCheck = DateTime.Now;
            }
            catch (Exception ex)
            {
                ErrorsReporter.Report(ex);

                // For the server, a missing last-success time is set to now, so a first-ever
                // failure opens a fresh five-day window instead of ending the call. With a
                // debugger attached the error is only reported.
                if (usetype == PingUseType.Server)
                {
                    /* digest some connectivity issues */
                    if (licenseInfo.LastSuccessfulCheck == DateTime.MinValue)
                        licenseInfo.LastSuccessfulCheck = DateTime.Now;
   
                    if (Debugger.IsAttached == false)
                    {
                        DateTime now = DateTime.Now;
                        TimeSpan timeSinceLastSuccessfullPing = now.Subtract(licenseInfo.LastSuccessfulCheck);

                        // Example: a last success six days ago gives TotalDays 6 and the exception
                        // ends the call; two days ago only logs warnings and returns the message.
                        if (timeSinceLastSuccessfullPing.TotalDays >= 5)
                            throw new Exception(LocalizationManager.Instance.GetStringFormat("DATAWORKER_FAILPLAN_FINAL"));

                        MessageManager.Instance.Send(MessageType.Warning, "PlanManager",
                            LocalizationManager.Instance.GetStringFormat("DATAWORKER_FAILPLAN", (5 - now.Subtract(licenseInfo.LastUpdateDate).TotalDays).ToString("0")));

                        // The full exception text is logged with one fixed address prefix replaced
                        // by a placeholder.
                        string str = ex.ToStringComplete();
                        str = str.Replace("http://www.backup-portal.example/Backoffice/", "<CALDETIA>");

                        MessageManager.Instance.Send(MessageType.Warning, "PlanManager", str);
                        ret = ex.Message;
                    }
                }
                else
                    /* if it isn't called by server (may be by the cloud importer) rethrow the exception */
                    throw ex;
            }

            // Non-server callers stop here, so only the server saves the license and changes the
            // stored shares.
            if (usetype != PingUseType.Server)
            {
                return ret;
            }

            /* Sync storage coordinates for licensed cloud */
            List<NetworkShare> all = StoreManager.Instance.GetAll<NetworkShare>();

            // Because of the break, only the first stored cloud-type share is repointed to the
            // facility; one is created if none exists.
            if (!string.IsNullOrEmpty(licenseInfo.BoundFacility))
            {
                bool found = false;

                MessageManager.Instance.Send(MessageType.Information, "PlanManager", "Updating CaldeTia Premium Cloud Facility bound storage.");

                for (int i = 0; i < all.Count; i++)
                {
                    if (all[i].FileSystem == FileSystemType.CaldeTiaCloud)
                    {
                        all[i].Signature = licenseInfo.BoundFacility;
                        all[i].Path = "CaldeTia Premium Cloud Facility";
                        StoreManager.Instance.Set<NetworkShare>(all[i]);

                        found = true;
                        break;
                    }
                }

                if (found == false)
                {
                    /* setup automatic cloud path settings in case the server was setup earlier than its licensing */
                    StoreManager.Instance.Set<NetworkShare>(new NetworkShare()
                    {
                        FileSystem = FileSystemType.CaldeTiaCloud,
                        Path = "CaldeTia Premium Cloud Facility",
                        Signature = licenseInfo.BoundFacility
                    });
                }

                MessageManager.Instance.Send(MessageType.Information, "PlanManager",
                    "Assigned storage coordinates updated.");

            }
            else
            {
                /* may be expired, remove setting if any */
                for (int i = 0; i < all.Count; i++)
                {
                    // Without a bound facility, only the first cloud-type share is deleted.
                    if (all[i].FileSystem == FileSystemType.CaldeTiaCloud)
                    {
                        StoreManager.Instance.Delete<NetworkShare>(all[i].UniqueID);
                        break;
                    }
                }
            }

            // Saved last, so the refreshed data and a possibly reset LastSuccessfulCheck both
            // persist; this is also reached after a tolerated failure.
            StoreManager.Instance.Set<License>(licenseInfo);

            return ret;
        }

        /// <summary>
        /// Creates a new tracking client for each call and passes the serials and usage figure
        /// through.
        /// </summary>
        public static void AnnounceCloudUse(string originserial, string serial, float use)
        {
            SelrizaService trackingProxy = new SelrizaService();
            trackingProxy.AnnounceCloudUse(originserial, serial, use);
        }
    }
}
