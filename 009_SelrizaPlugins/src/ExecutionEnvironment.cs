using System;
using System.Collections.Generic;
using System.IO;
using Selriza.Logging;
using System.Reflection;
using Selriza.Logging.Messaging;
using CaldeTia.DataServices.Client;
using CaldeTia.Jobs;

namespace Selriza.Plugins
{
    /// <summary>
    /// Public fields default to empty strings instead of null, so concatenating or comparing them
    /// is safe before they are configured.
    /// </summary>
    public class InstanceSettings
    {
        public string Category = String.Empty;
        public string ServiceURL = String.Empty;
        public string AnnouncedURL = String.Empty;
        public string CaldeTiaURL = String.Empty;
        public string InstanceSignature = String.Empty;
        public string APIKey = String.Empty;
        public string InstanceName = String.Empty;
    }

    /// <summary>
    /// The execution container for plugins
    /// </summary>
    public static class ExecutionEnvironment
    {
        /// <summary>
        /// true when running on the agent
        /// </summary>
        public static bool IsAgentSide = false;

        /// <summary>
        /// Must be assigned before any Log call, because Log dereferences it without a null check.
        /// </summary>
        public static LoggingHub Logger = null;

        /// <summary>
        /// A shared reference to CaldeTia dataservices client interface
        /// </summary>
        public static CaldeTiaServiceClient CaldeTia = null;

        /// <summary>
        /// The directory where configuration data is stored
        /// </summary>
        public static string ConfigPath = string.Empty;

        /// <summary>
        /// Execution directoy path
        /// </summary>
        public static string StartPath
        { get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); } }

        /// <summary>
        /// List of known plugins
        /// </summary>
        public static Dictionary<string, IPlugin> Plugins = new Dictionary<string, IPlugin>();

        /// <summary>
        /// Shared static collections with no locking; callers must synchronize if they touch them
        /// from more than one thread.
        /// </summary>
        public static List<Job> PendingJobs = new List<Job>(); //list of jobs pending feedback

        /// <summary>
        /// Starts at 1, not 0.
        /// </summary>
        public static int JobIndexCounter = 1;

        /// <summary>
        /// Instance-wide default global settings
        /// </summary>
        public static InstanceSettings Settings = new InstanceSettings();


        /// <summary>
        /// Outputs information - called by plugins and wrappers.
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="message">Message to output</param>
        public static void Log(object sender, string message)
        {
            Log(sender, message, LogEntryType.Information);
        }

        public static void LogError(object sender, string message)
        {
            Log(sender, message, LogEntryType.Error);
        }

        public static void LogWarning(object sender, string message)
        {
            Log(sender, message, LogEntryType.Warning);
        }

        /// <summary>
        /// Outputs information - called by plugins and wrappers.
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="message">Message to output</param>
        /// <param name="type">Type of information - information, Warning, Error</param>
        public static void Log(object sender, string message, LogEntryType type)
        {
            // sender.ToString() becomes the message prefix, so callers pass a plain string such as
            // "PluginFactory" as the sender; a null sender throws.
            Logger.Log(Settings.InstanceName, sender.ToString() + ":" + message, type);
        }
    }
}
