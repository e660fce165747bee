using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Selriza.Logging;
using Selriza.Logging.Messaging;
using Selriza.Net.Analytics;
using Selriza.Portable.Extensions;
using Selriza.Windows.Security;
using CaldeTia.DataModel;
using CaldeTia.DataServices;
using CaldeTia.DataServices.Interfaces;
using CaldeTia.DataStore;
using CaldeTia.Localization;
using CaldeTia.Server.Workers;
using System.ServiceModel.Web;
using System.ServiceModel.Description;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;
using CaldeTia.Server.Network;

namespace CaldeTia.Server
{
    /// <summary>
    /// Hosts the scheduler thread and the web service, and receives every message sent through the
    /// message manager so it can be stored and forwarded to syslog.
    /// </summary>
    public class CaldeTiaInstance : IMessageReceiver
    {
        public bool Running = false;
        private WebServiceHost _serviceHost;
        private Thread _schedulerThread;
        private Scheduler _Scheduler;
        IServiceContract _channel = null;
        
        public void Start(string serveraddress, string datafolder, string basefolder, bool lonerstarter, bool skip)
        {
            // Initialize translations
            LocalizationManager.Instance.Initialize(GetType().Assembly);
            
            // First the primary database initialization must be done
            StoreManager.Instance.Initialize(datafolder);
            // Then we setup our logging mechanism (SysLog)
            var c = StoreManager.Instance.GetDefaultOrEmpty<InstanceConfiguration>();
            // Syslog is opened only when a configuration exists and is enabled; Receive still
            // calls the syslog client on every message either way.
            if (c.SysLog != null && c.SysLog.Enabled)
                SysLogClient.Instance.Open(c.SysLog.IP, c.SysLog.Port);

            // Runs after the store is initialized and before anything else reads or writes
            // entities, so migrated types and repaired key counters are in place first.
            FixDatabase();

            // Initialize our messaging manager
            MessageManager.Instance.Add(this);
            
            // Proxy setup replaces the process-wide default web proxy, so it happens before the
            // scheduler or any outgoing request starts.
            if (Proxies.SetupProxyServer(StoreManager.Instance.GetDefaultOrEmpty<ProxyServer>()))
                MessageManager.Instance.Send(this, LocalizationManager.Instance["PROXY_CONFIG"]);

            // Make sure our server address doesn't end with a slash, this could cause some troubles when it comes to forwarding requests
            if (serveraddress.EndsWith("/"))
                serveraddress = serveraddress.Substring(0, serveraddress.Length - 1);

            // Register our pinging service
            DataWorker.Register(PingUseType.Server);

            // Create our scheduling thread, we use our own scheduling 
            // technology that is quite quick especially with the nature of our package spawning and arranging      
            MessageManager.Instance.Send(this, LocalizationManager.Instance.GetStringFormat("START", (object)Environment.MachineName));
            // The scheduler is started before the web service is opened, so it runs even when
            // opening the host fails below and Running stays false.
            _Scheduler = new Scheduler(serveraddress, basefolder, lonerstarter);
            _schedulerThread = new Thread(_Scheduler.Run);
            _schedulerThread.Start();

            // Create our listening webservice channel
            _serviceHost = new WebServiceHost(typeof(ServiceContract), new Uri(serveraddress));
            // All three throttling limits are set to Int32.MaxValue, so WCF applies no concurrency
            // limit to calls, instances or sessions.
            _serviceHost.Description.Behaviors.Add(new ServiceThrottlingBehavior()
            {
                // Set maximum concurrency for our service
                MaxConcurrentCalls = Int32.MaxValue,
                MaxConcurrentInstances = Int32.MaxValue,
                MaxConcurrentSessions = Int32.MaxValue
            });
            try
            {
                // Quotas and buffer sizes are raised to Int32.MaxValue so large request bodies are
                // not rejected by the default WCF limits.
                WebHttpBinding w = new WebHttpBinding()
                {
                    Security = new WebHttpSecurity() { Mode = new Uri(serveraddress).Scheme == Uri.UriSchemeHttps ? WebHttpSecurityMode.Transport : WebHttpSecurityMode.None },
                    ReaderQuotas = new XmlDictionaryReaderQuotas() { MaxArrayLength = Int32.MaxValue, MaxBytesPerRead = Int32.MaxValue, MaxDepth = Int32.MaxValue, MaxNameTableCharCount = Int32.MaxValue, MaxStringContentLength = Int32.MaxValue },
                    MaxBufferSize = Int32.MaxValue,
                    MaxBufferPoolSize = Int32.MaxValue,
                    MaxReceivedMessageSize = Int32.MaxValue
                };
                // The endpoint is bound to the address with any trailing slash already removed.
                _serviceHost.AddServiceEndpoint(typeof(IServiceContract), w, serveraddress).Behaviors.Add(new ServiceContractBehavior());
                _serviceHost.Open();

                // Build object channel
                ChannelFactory<IServiceContract> cf = new ChannelFactory<IServiceContract>(new WebHttpBinding()
                {
                    Security = new WebHttpSecurity() { Mode = new Uri(serveraddress).Scheme == Uri.UriSchemeHttps ? WebHttpSecurityMode.Transport : WebHttpSecurityMode.None },
                    ReaderQuotas = new XmlDictionaryReaderQuotas() { MaxArrayLength = Int32.MaxValue, MaxBytesPerRead = Int32.MaxValue, MaxDepth = Int32.MaxValue, MaxNameTableCharCount = Int32.MaxValue, MaxStringContentLength = Int32.MaxValue },
                    MaxBufferSize = Int32.MaxValue,
                    MaxBufferPoolSize = Int32.MaxValue,
                    MaxReceivedMessageSize = Int32.MaxValue,
                    SendTimeout = new TimeSpan(1, 0, 0, 0, 0),
                    ReceiveTimeout = new TimeSpan(1, 0, 0, 0, 0)
                }, serveraddress);
                // ServiceContractBehavior is required so the channel speaks the same REST style as the
                // WebServiceHost endpoint.
                cf.Endpoint.Behaviors.Add(new ServiceContractBehavior());
                // This client channel points at this process's own endpoint and uses a one-day
                // send and receive timeout.
                this._channel = cf.CreateChannel();

                // Running becomes true only once both the host and the client channel were created
                // without throwing.
                Running = true;
            }
            catch (Exception ex)
            {
                // Log the error
                MessageManager.Instance.Send(MessageType.Error, this, ex.ToStringComplete());

                // In case of an error we stop the service
                _serviceHost.Abort();
                // On any failure the host is aborted, but the scheduler thread started above keeps
                // running.
                Running = false;
            }
        }

        /// <summary>
        /// Migrations run before the key counters are repaired, so counters are computed over data
        /// already moved to the current namespace.
        /// </summary>
        private void FixDatabase()
        {
            // Migrate to our new databse. This makes sure our database will be stored in the right place
            StoreManager.Instance.Migrate("Vertigo.DataServices.Model", "CaldeTia.DataModel");
            // Both older namespaces are migrated into the same target, so data under either name
            // ends up in one place.
            StoreManager.Instance.Migrate("Selriza.CaldeTia.DataModel", "CaldeTia.DataModel");

            // Clean up our database from potential duplicates
            StoreManager.Instance.FixKeyCounter<VMachine>();
            StoreManager.Instance.FixKeyCounter<InfrastructureNode>();
            StoreManager.Instance.FixKeyCounter<BackupSet>();
            StoreManager.Instance.FixKeyCounter<TaskOperation>();
            StoreManager.Instance.FixKeyCounter<NetworkShare>();
            StoreManager.Instance.FixKeyCounter<RestoreOperation>();
            StoreManager.Instance.FixKeyCounter<User>();
            StoreManager.Instance.FixKeyCounter<UserDomain>();
        }

        /// <summary>
        /// Order matters: stop the scheduler, take down the deduplicated file system, shut the
        /// store, then close the host and end helper processes.
        /// </summary>
        public void Stop()
        {
            Running = false;
            MessageManager.Instance.Send(MessageType.Panic, this, LocalizationManager.Instance.GetString("DOWN"));

            // Halt our scheduler
            if (_schedulerThread != null && _schedulerThread.IsAlive)
            {
                // Thread.Abort stops the scheduler wherever it is; the scheduler is disposed only
                // when its thread was still alive.
                _schedulerThread.Abort();
                _schedulerThread = null;
                if (_Scheduler != null)
                {
                    _Scheduler.Dispose();
                    _Scheduler = null;
                }
            }

            // Wait for some services
            try
            {
                // Must run before StoreManager.Shutdown, because the wait loop reads share status
                // from the store.
                WaitForServices();
            }
            catch
            {
            }

            // Shutdown our database
            StoreManager.Instance.Shutdown();

            // If our service host is active, we close it
            if (_serviceHost == null)
                return;
            // When the service host was never created, Stop returns above and helper processes are
            // not ended.
            _serviceHost.Close();
            _serviceHost = null;

            // Check our processes that should be closed, for example our spawned console module for persistent packages
            try
            {
                // Every process on the machine is checked by name, not just processes this
                // instance started; a failure on one process ends the whole loop silently.
                foreach (Process p in Process.GetProcesses())
                {
                    if (IsServerProcess(p.ProcessName))
                        p.Kill();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Blocks until no deduplicated share is reported online, checking every 15 seconds with no
        /// upper time limit.
        /// </summary>
        private void WaitForServices()
        {
            // See if we have a dedup filesystem active, since we must gracefully shut it down
            var ns = StoreManager.Instance.GetAllSafe<NetworkShare>()
                .Where(x => x.FileSystem == FileSystemType.DeduplicatedDrive)
                .FirstOrDefault();

            // The first deduplicated share is unmounted whatever its status; later checks only
            // look for one that is still online.
            if (ns != null)
            {
                // Kill it, away with it!
                MessageManager.Instance.Send(MessageType.Panic, this, "Gracefully stopping deduplicated filesystem...");
                new ServiceContract().UnmountDeduplicatedDrive(ns);
            
                // Now we check for it to be REALLY shut down
                var st = DateTime.Now;
                // The loop always sleeps at least once, so shutdown takes at least 15 seconds when
                // such a share exists.
                while (ns != null)
                {
                    // Wait a sec (or 15) more
                    Thread.Sleep(new TimeSpan(0, 0, 15));
                    // Refresh
                    ns = StoreManager.Instance.GetAllSafe<NetworkShare>()
                        .Where(x => x.FileSystem == FileSystemType.DeduplicatedDrive && x.Status == ShareStatus.Ready)
                        .FirstOrDefault();

                    MessageManager.Instance.Send(MessageType.Panic, this, "Gracefully stopping deduplicated filesystem..." + "("+DateTime.Now.Subtract(st).ToElapsed()+")");
                }
                MessageManager.Instance.Send(MessageType.Panic, this, "Deduplicated filesystem stopped.");
            }
        }

        /// <summary>
        /// Substring matches are case-sensitive; CloudPackageExecutor also matches any name
        /// containing it.
        /// </summary>
        private bool IsServerProcess(string processname)
        {
            if (processname.IndexOf("DataPackageServiceExecutor") != -1)
                return true;

            if (processname.IndexOf("CloudPackageServiceExecutor") != -1)
                return true;

            if (processname.IndexOf("PersistentPackageExecutor") != -1)
                return true;

            if (processname.IndexOf("CriticalPriorityPackageExecutor") != -1)
                return true;

            if (processname.IndexOf("CaldeTiaBackupExecutor") != -1)
                return true;

            if (processname.IndexOf("CaldeTiaRestoreExecutor") != -1)
                return true;
            
            if (processname.IndexOf("CloudPackageExecutor") != -1)
                return true;

            return false;
        }

        #region IMessageReceiver Members

        /// <summary>
        /// Every message is stored as a LogEntry and then passed to syslog, so logging adds a store
        /// write to each message.
        /// </summary>
        public void Receive(MessageType type, string from, string message)
        {
            var logentry = new LogEntry()
            {
                SeverityString = type.ToString(),
                Source = from,
                Text = message
            };
            StoreManager.Instance.Set(logentry);


            SysLogClient.Instance.Log(DateTime.Now, type.ToString(), from, message);
        }

        public void ReceiveProgress(int progress)
        {
        }

        public int UniqueId
        {
            get;
            set;
        }

        public bool StopReceive
        {
            get;
            set;
        }

        #endregion
    }
}
