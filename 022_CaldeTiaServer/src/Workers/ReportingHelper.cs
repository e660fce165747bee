/*
 * Defines the caller kinds used for license checks and sends exception reports tagged with license
 * and version details. Both shorter Report overloads build a property list and pass it to the full
 * overload. The full overload appends the caller's type name and the license's company, type and
 * instance names, then forwards everything with the running version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selriza.Windows.Errors;
using CaldeTia.DataModel;
using CaldeTia.DataServices.Client;

namespace CaldeTia.Server.Workers
{
    public enum PingUseType
    {
        Server,
        Indexer,
        Backup,
        Restore,
        Cloud,
        Staging,
        Client
    }

    public class ReportingHelper
    {
        public static void Report(Exception ex, object caller)
        {
            Report(ex, caller, new List<Property>());
        }

        public static void Report(Exception ex, object caller, Property prop)
        {
            Report(ex, caller, new Property[] { prop }.ToList());
        }

        public static void Report(Exception ex, object caller, List<Property> properties)
        {
            License lic = CaldeTiaServiceClient.Instance.GetLicenseData();

            // AddRange changes the caller's list in place, so a list passed in comes back with
            // these four entries appended.
            properties.AddRange(new Property[] {
                    new Property() { Name = "Source", Value = caller.GetType().Name },
                    new Property() { Name = "Company", Value = lic.UserCompany },
                    new Property() { Name = "License", Value = lic.TypeName },
                    new Property() { Name = "Instance", Value = lic.InstanceName }
                });

            InstanceConfiguration config = CaldeTiaServiceClient.Instance.GetInstanceConfiguration();

            ErrorsReporter.Report(ex, "CaldeTia.Server", 
                config.RunningVersion, 
                properties);
        }
    }
}
