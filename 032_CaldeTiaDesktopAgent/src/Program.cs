/*
 * Starts a desktop agent from its command line. It fills the shared ExecutionEnvironment settings,
 * connects the service client and adds it as a log provider, loads the plugins, serves them over
 * HTTP when a URL is given, then announces itself and each plugin to the server. After that it
 * loops forever, once a second; only when no service URL was given does each pass fetch the jobs
 * queued for this machine's signature, run them through AgentServer.Execute and send the finished
 * jobs back. Failures to announce or to poll are written to the console and the process goes on.
 */
using System;
using System.Threading;
using CaldeTia.DataServices.Client;
using CaldeTia.Desktop.Server;
using CaldeTia.Jobs;
using Selriza.Logging;
using Selriza.Plugins;
using Selriza.Portable.Extensions;
using Selriza.Windows.API;

namespace CaldeTia.Desktop.Agent
{
    /// <summary>
    /// The desktop agent: CaldeTia.Desktop.Agent.exe &lt;agent url | -&gt; &lt;server url&gt; [api key].
    /// With an agent url it serves the plugins over HTTP there; with "-" it has no endpoint (passive
    /// mode) and polls the server's job queue instead.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            ExecutionEnvironment.IsAgentSide = true;
            ExecutionEnvironment.ConfigPath = ExecutionEnvironment.StartPath;
            // The trailing slash is trimmed because AgentServer.Start appends '/' to form the
            // listener prefix; "-" leaves the URL empty, which selects polling in the loop below.
            // The announced URL is the same value, so an agent started with "-" announces an empty
            // URL.
            ExecutionEnvironment.Settings.ServiceURL = args[0] == "-" ? string.Empty : args[0].TrimEnd('/');
            ExecutionEnvironment.Settings.AnnouncedURL = ExecutionEnvironment.Settings.ServiceURL;
            ExecutionEnvironment.Settings.CaldeTiaURL = args[1];
            ExecutionEnvironment.Settings.APIKey = args.Length > 2 ? args[2] : string.Empty;
            ExecutionEnvironment.Settings.InstanceName = Environment.MachineName;
            // The machine name serves as both instance name and signature, and the signature is
            // the key the job queue is polled with.
            ExecutionEnvironment.Settings.InstanceSignature = Environment.MachineName;
            ExecutionEnvironment.CaldeTia = CaldeTiaServiceClient.Instance.Configure(args[1]);
            ExecutionEnvironment.Logger = LoggingHub.Instance;
            ExecutionEnvironment.Logger.Providers.Add(ExecutionEnvironment.CaldeTia);

            PluginFactory.LoadAllPlugins(ExecutionEnvironment.StartPath);

            if (!string.IsNullOrEmpty(ExecutionEnvironment.Settings.ServiceURL))
                AgentServer.Start(ExecutionEnvironment.Settings.ServiceURL);

            try
            {
                // Physical memory is passed in gigabytes as bytes over 1073741824, so 17179869184
                // bytes gives 16.
                string result = ExecutionEnvironment.CaldeTia.AnnounceDesktopAgent(ExecutionEnvironment.Settings.APIKey,
                    ExecutionEnvironment.Settings.InstanceName, ExecutionEnvironment.Settings.InstanceSignature,
                    ExecutionEnvironment.Settings.Category, ExecutionEnvironment.Settings.AnnouncedURL,
                    ComputerInformations.GetOSVersion(), Environment.OSVersion.Platform.ToString(),
                    ComputerInformations.GetTotalPhysicalMemory() / 1073741824f, false);
                Console.WriteLine("Announced to " + args[1] + ": " + result);
                foreach (IPlugin plugin in ExecutionEnvironment.Plugins.Values)
                    plugin.Announce();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Announce failed: " + ex.ToStringComplete());
            }

            Console.WriteLine("Agent ready with " + ExecutionEnvironment.Plugins.Count + " plugins.");
            while (true)
            {
                if (string.IsNullOrEmpty(ExecutionEnvironment.Settings.ServiceURL))
                {
                    try
                    {
                        foreach (Job job in ExecutionEnvironment.CaldeTia.GetEnqueuedjobCommands(ExecutionEnvironment.Settings.InstanceSignature))
                            ExecutionEnvironment.CaldeTia.EnqueueJobCommand(AgentServer.Execute(job));
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Polling failed: " + ex.Message);
                    }
                }
                Thread.Sleep(1000);
            }
        }
    }
}
