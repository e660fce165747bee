namespace CaldeTia.Virtual
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Management;

    using Common;

    using DataModel;

    using Selriza.Logging.Messaging;
    using Selriza.Portable.Extensions;
    using Selriza.Windows.IO;

    using CaldeTia.DataServices.Client;
    using CaldeTia.Virtual.Agent;
    using CaldeTia.Virtual.VMWare.V50;
    using CaldeTia.Virtual.VMWare.V55;

    #endregion

    /// <summary>
    /// Provides <see cref="IVirtualAPIProvider" /> instances
    /// upon request by infrastructure node data.
    /// </summary>
    public class VirtualAPIProviderFactory : IDisposable
    {
        /// <summary>
        /// Stores references to the initiated
        /// <see cref="IVirtualAPIProvider" /> instances.
        /// </summary>
        private readonly List<IVirtualAPIProvider> _IninitiatedProviders = new List<IVirtualAPIProvider>();

        /// <summary>
        /// Stores a reference to a static instance of
        /// <see cref="VirtualAPIProviderFactory" />.
        /// </summary>
        private static VirtualAPIProviderFactory _Instance;

        /// <summary>
        /// Gets a static instance of <see cref="VirtualAPIProviderFactory" />
        /// to use in the system.
        /// </summary>
        public static VirtualAPIProviderFactory Instance
        {
            get
            {
                if (_Instance == null)
                {
                    // Created on first use. Every caller then shares this one instance and its
                    // provider cache.
                    _Instance = new VirtualAPIProviderFactory();
                }

                return _Instance;
            }
        }

        /// <summary>
        /// Gets a virtual API provider by analyzing the extension of
        /// a disk file.
        /// </summary>
        /// <param name="diskfilename">Disk to analyze.</param>
        /// <returns>
        /// Selects the appropriate <see cref="IVirtualAPIProvider" />
        /// by analyzing the extension of the parameterized disk file path.
        /// </returns>
        public IVirtualAPIProvider GetProviderByDisk(string diskfilename)
        {
            // The extension is lower-cased, so ".VMDK" and ".vmdk" both match.
            switch (Path.GetExtension(diskfilename).ToLower())
            {
                case ".vmdk":
                    return this.GetProvider(
                        new InfrastructureNode
                        {
                            Technology = NodeTechnology.VMWare, 
                            VLibMajor = 5
                        }, 
                        APIInitiLevel.Normal);
                case ".vhd":
                    return this.GetProvider(
                        new InfrastructureNode
                        {
                            Technology = NodeTechnology.HyperV, 
                            VLibMajor = 1
                        }, 
                        APIInitiLevel.Normal);
                case ".vhdx":
                    return this.GetProvider(
                        new InfrastructureNode
                        {
                            Technology = NodeTechnology.HyperV, 
                            VLibMajor = 2
                        }, 
                        APIInitiLevel.Normal);
            }

            // A path with no extension or any other extension gets no provider.
            return null;
        }

        /// <summary>
        /// Gets a virtual library provider based on the specified
        /// infrastructure node.
        /// </summary>
        /// <param name="node">Node to look up for.</param>
        /// <param name="level">Initialization level to apply.</param>
        /// <returns>
        /// Gets a virtual library provider based on the 
        /// parameterized infrastructure node.
        /// </returns>
        public IVirtualAPIProvider GetProvider(InfrastructureNode node, APIInitiLevel level = APIInitiLevel.BaseClient)
        {
            IVirtualAPIProvider output = null;

            // Make sure the VMWare minor version is detected ok
            if (node.Technology == NodeTechnology.VMWare && Platform.Is64BitPlatform())
            {
                // On 64-bit platforms a VMWare node is always given minor version 5, so it gets
                // the 5.5 library. This changes the caller's node as well.
                node.VLibMinor = 5;
            }

            if (node.Technology == NodeTechnology.VMWare)
            {
                // VMWare providers are shared by version, technology and locality, not by host
                // name, so two hosts with the same version share one provider.
                output = this._IninitiatedProviders.Where(
                    x =>
                    x.Major == node.VLibMajor && x.Minor == node.VLibMinor && x.Technology == node.Technology
                    && x.IsLocal == node.IsLocalHost).FirstOrDefault();
            }
            else
            {
                // Non-VMWare providers are matched by technology, library major version and the
                // name of their last hypervisor. A provider whose LastHypervisor is null is never
                // reused.
                output =
                    this._IninitiatedProviders.Where(
                        x => x.LastHypervisor != null && x.LastHypervisor.Name == node.Name
                        && x.Technology == node.Technology && x.Major == node.VLibMajor).FirstOrDefault();
            }

            //// In case the node is not initiated as a shared instance, go ahead.
            if (output == null)
            {
                switch (node.Technology)
                {
                    case NodeTechnology.DesktopAgent:
                    {
                        MessageManager.Instance.Send(
                            "VirtualAPIProviderFactory", "Initializing Desktop Agent Virtual API Provider.");
                        output = new AgentVirtualLibrary();
                        output.Initialize(node, level);

                        break;
                    }

                    // Unknown falls through to VMWare here, but its cache lookup above goes by
                    // name, and it is not given minor version 5.
                    case NodeTechnology.Unknown:
                    case NodeTechnology.VMWare:
                    {
                        MessageManager.Instance.Send(
                            "VirtualAPIProviderFactory", "Initializing VMWare Virtual API Provider.");

                        if (node.VLibMinor == 5)
                        {
                            output = new VMWare55VirtualLibrary(node);
                        }
                        else
                        {
                            output = new VMWare50VirtualLibrary(node);
                        }

                        output.Initialize(node, level);
                        break;
                    }

                    case NodeTechnology.HyperV:
                    {
                        MessageManager.Instance.Send(
                            "VirtualAPIProviderFactory", "Initializing Hyper-V (V" + node.VLibMajor + "." + node.VLibMinor + ") Virtual API Provider.");
                        if (node.VLibMajor == 2)
                        {
                            output = new HyperV.V2.HyperVVirtualLibrary(node);
                        }
                        else if (node.VLibMajor == 1)
                        {
                            output = new HyperV.V1.HyperVVirtualLibrary(node);
                        }

                        output.Initialize(node, level);

                        break;
                    }

                    default:
                    {
                        throw new NotSupportedException();
                    }
                }

                // The provider is cached only after Initialize returns, so a failed initialization
                // leaves nothing cached and the next call tries again.
                this._IninitiatedProviders.Add(output);
            }

            return output;
        }

        /// <summary>
        /// Detects the virtual library version by contacting the remote
        /// Hyper-V instance.
        /// </summary>
        /// <param name="node">Node to analyze.</param>
        /// <returns>
        /// This method determines the Hyper-V version based on the
        /// vmms.exe file version.
        /// </returns>
        public InfrastructureNode DetectVersion(InfrastructureNode node)
        {
            //// Don't query for VMWare versions.
            if (node.Technology == NodeTechnology.VMWare)
            {
                // VMWare nodes come back unchanged; their version is fixed by GetProvider.
                return node;
            }

            string versionnumber = string.Empty;

            if (node.IsLocalHost)
            {
                // The local version is read from the file version of vmms.exe through wmic.
                versionnumber = Processes.RunAndGetResults("wmic.exe", "datafile where name=\"c:\\\\windows\\\\system32\\\\vmms.exe\" get version");
            }
            else
            {
                // For a remote host, the proxy service on node.Port is asked for the version, so
                // that service must already be running.
                versionnumber = CaldeTiaProxyServiceClient.Instance.Configure("http://" + node.Name + ":" + node.Port).GetRemoteVersion(node.Technology.ToString());
            }

            // Any version text containing "6.3" selects library major 2. Any other text selects
            // major 1.
            if (versionnumber.Contains("6.3"))
            {
                node.VLibMajor = 2;
            }
            else
            {
                node.VLibMajor = 1;
            }

            return node;
        }

        /// <summary>
        /// Performs the required de-initialization of this virtual library.
        /// </summary>
        public void Dispose()
        {
            // Every cached provider is disposed, including ones shared between several callers.
            foreach (IVirtualAPIProvider provider in this._IninitiatedProviders)
            {
                provider.Dispose();
            }
        }

        /// <summary>
        /// Detects the proxy service in the specified node.
        /// </summary>
        /// <param name="node">Node to query.</param>
        /// <param name="center">Message center used to output messages.</param>
        /// <returns>Returns <c>True</c> if the proxy could be contacted.</returns>
        public bool DetectProxy(InfrastructureNode node, IMessageCenter center)
        {
            // This only tests that an IPv4 TCP connection to node.Port can be opened. No request
            // is sent.
            using (var tcpclient = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp))
            {
                try
                {
                    tcpclient.Connect(node.Name, node.Port);
                    return true;
                }
                catch (System.Net.Sockets.SocketException ex)
                {
                    // Only socket errors are reported and turned into false. Any other exception
                    // reaches the caller.
                    center.SendError(ex.ToStringComplete(true));
                    return false;
                }
            }
        }

        /// <summary>
        /// Installs the virtual API proxy in a specified machine.
        /// </summary>
        /// <param name="node">Node to modify.</param>
        /// <param name="center">Message center used to output messages.</param>
        /// <param name="binarysourcefolder">Binary folder to use.</param>
        /// <returns>Returns <c>True</c> if the proxy could be installed.</returns>
        public bool InstallProxy(InfrastructureNode node, IMessageCenter center, string binarysourcefolder)
        {
            // The batch path uses \\localhost because Win32_Process.Create runs it on the remote
            // machine, where localhost is that machine itself.
            string localnetworkshare = @"\\localhost\ADMIN$";
            string networkshare = @"\\" + node.Name + @"\ADMIN$";
            string targetfolder = Path.Combine(networkshare, "CaldeTiaProxy");

            center.SendMessage("Accessing remote server ADMIN$ share.");

            // The remote share is opened with the node's credentials before any directory or file
            // is touched there.
            if (!Paths.Open(networkshare, node.UserName, node.Password))
            {
                center.SendMessage("Could not open ADMIN$ share on " + node.Name);
                return false;
            }

            if (!Directory.Exists(targetfolder))
            {
                Directory.CreateDirectory(targetfolder);
            }

            center.SendMessage("Installing proxy binaries from " + binarysourcefolder);

            // Only the top-level files are copied. Existing files are overwritten, so running it
            // again replaces the binaries.
            foreach (var file in Directory.GetFiles(binarysourcefolder))
            {
                // The ".pdb" check is case-sensitive. Any file whose path contains "vshost" is
                // also skipped.
                if (Path.GetExtension(file) == ".pdb" || file.IndexOf("vshost") > -1)
                {
                    continue;
                }

                File.Copy(file, Path.Combine(targetfolder, Path.GetFileName(file)), true);
            }

            // Create installation batch
            File.WriteAllLines(
                Path.Combine(targetfolder, "start.bat"), 
                new[] { @"..\CaldeTiaProxy\CaldeTiaProxyService.exe --i", "net start CaldeTiaOperationsProxyService" });

            center.SendMessage("Installing and starting proxy service");

            // Perform remote execution
            object[] methodParams = { Path.Combine(localnetworkshare, @"CaldeTiaProxy\start.bat") + " > c:\\install_proxy.log", null, null, null };
            // The same node credentials used for the share are used for the remote WMI connection.
            var options = new ConnectionOptions();
            options.Username = node.UserName;
            options.Password = node.Password;

            var scope = new ManagementScope(string.Format(@"\\{0}\root\cimv2", node.Name), options);
            var wmiProcess = new ManagementClass(scope, new ManagementPath("Win32_Process"), new ObjectGetOptions());

            // Create only starts the batch and the return value is not examined. The batch's
            // output goes to c:\install_proxy.log on the remote machine.
            wmiProcess.InvokeMethod("Create", methodParams);

            // Wait, at most two minutes, until the batch process has exited, so the service start
            // has completed.
            if (methodParams[3] != null)
            {
                using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT ProcessId FROM Win32_Process WHERE ProcessId = " + methodParams[3])))
                {
                    for (int i = 0; i < 120 && searcher.Get().Count > 0; i++)
                    {
                        System.Threading.Thread.Sleep(1000);
                    }
                }
            }

            // Whether the install worked is decided only by this port check made after the
            // batch has finished.
            return this.DetectProxy(node, center);
        }
    }
}
