/*
 * Captures an exception with machine, process and application details in a record that
 * ErrorsReporter serializes to JSON. The four-argument constructor fills every field when it runs,
 * and the parameterless one leaves all fields at their defaults. PlanType, Instance, Company and
 * Source read named entries from the Properties list, and PropMatch compares two records by those
 * entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Selriza.Portable.Extensions;
using Selriza.Windows.API;

namespace Selriza.Windows.Errors
{
    public class AppException
    {

        public AppException()
        {

        }

        public AppException(Exception ex):this(ex,string.Empty,string.Empty,null)
        {
        }

        public AppException(Exception ex, string appname, string appversion, List<Property> properties)
        {
            Machine = Environment.MachineName;
            // Reads the processor architecture the executing assembly was built for, which can
            // differ from the bitness in the two flags below.
            Architecture = System.Reflection.Assembly.GetExecutingAssembly().GetName().ProcessorArchitecture.ToString();
            Is64BitOperatingSystem = Environment.Is64BitOperatingSystem;
            Is64BitProcess = Environment.Is64BitProcess;
            OperatingSystem = ComputerInformations.GetOSVersion();
            Stack = ex.StackTrace;
            Message = ex.ToStringComplete(true);
            ApplicationName = appname;
            ApplicationVersion = appversion;
            ExceptionClass = ex.GetType().ToString();
            Date = DateTime.Now;
            // The caller's list is stored by reference, so later additions to it show up in this
            // record; null becomes an empty list.
            Properties = properties;
            if (Properties == null)
                Properties = new List<Property>();
        }
    
        public DateTime Date { get; set; }

        /// <summary>
        /// Date as a 24-hour clock time, for example 14:05:09.
        /// </summary>
        public string Time { get { return Date.ToString("HH:mm:ss"); } }

        public string ExceptionClass { get; set; }

        public string ApplicationName { get; set; }

        public string ApplicationVersion { get; set; }

        public List<Property> Properties { get; set; }

        public string Id { get; set; }

        public string Message { get; set; }

        public string Machine { get; set; }

        public string Architecture { get; set; }

        public bool Is64BitOperatingSystem { get; set; }

        public bool Is64BitProcess { get; set; }

        public string OperatingSystem { get; set; }

        public string Stack { get; set; }

        public AppException ChildException { get; set; }

        /// <summary>
        /// Each getter looks up one property by name; PlanType reads the entry named License.
        /// </summary>
        public string PlanType { get { return GetProp("License"); } }
        public string Instance { get { return GetProp("Instance"); } }
        public string Company { get { return GetProp("Company"); } }
        public string Source { get { return GetProp("Source"); } }

        /// <summary>
        /// The first exact, case-sensitive name match wins; a null, empty or non-matching list
        /// yields an empty string.
        /// </summary>
        string GetProp(string name)
        {
            if (Properties == null || Properties.Count == 0) return string.Empty;
                var r =  Properties.Where(x => x.Name == name).FirstOrDefault();
            if (r == null) return string.Empty;
            return r.Value;
        }

        public string FullArchitecture { get { return Architecture + " x64=" + Is64BitOperatingSystem + " x64Process=" + Is64BitProcess; } }

        public string FullProperties
        {
            get
            {
                if (Properties == null || Properties.Count == 0)
                    return string.Empty;
                // Joins entries with CRLF, so Name a with Value 1 becomes "a ==[1]".
                return string.Join("\r\n", Properties.Select(x => x.Name + " ==[" + x.Value + "]").ToArray());
            }
        }

        public long FoundCount { get; set; }

        /// <summary>
        /// Compares the lists position by position, so the same pairs in another order do not
        /// match; two null lists match, one null list does not.
        /// </summary>
        public bool PropMatch(AppException exception)
        {
            if (Properties == null && exception.Properties == null)
                return true;
            if (Properties == null || exception.Properties == null)
                return false;
            if (Properties.Count != exception.Properties.Count)
                return false;
            for (int i = 0; i < Properties.Count; i++)
            {
                if (Properties[i].Name != exception.Properties[i].Name || Properties[i].Value != exception.Properties[i].Value)
                    return false;
            }
            return true;
        }

    }
}
