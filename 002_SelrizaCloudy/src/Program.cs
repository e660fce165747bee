/*
 * Reads a command and an endpoint URL from the command line, points the shared
 * CaldeTiaServiceClient.Instance at that endpoint, and dispatches to one of three handlers. Server
 * setup checks two license flags, sets a storage path, then prints the token and quota. Client
 * setup asks a second server, through its own proxy, for a share object and writes it to the first
 * endpoint. Ping requests diff data for one file. Any exception, including one from too few
 * arguments, prints the message and the usage text.
 */
using System;
using CaldeTia.DataServices.Client;

namespace Selriza.Cloudy
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("*******************************************************");
            Console.WriteLine(" CaldeTia Enterprise Cloud Reg - (c) Selriza Studio Srl");
            Console.WriteLine("******************************************************");
            try
            {
                // With fewer than two arguments this indexing throws IndexOutOfRangeException,
                // which the catch below reports along with the usage text.
                string cmd = args[0];                               // Command
                string endpoint = args[1];                          // Endpoint
                // Must run before the switch, because every handler calls the shared Instance and
                // expects it to target this endpoint.
                CaldeTiaServiceClient.Instance.Configure(endpoint);
                // An unrecognised command matches no case, so the program prints only the banner
                // and exits.
                switch (cmd)
                {
                    case "--server":
                        {
                            ConfigureServer(args);
                            break;
                        }

                    case "--client":
                        {
                            ConfigureClient(args);
                            break;
                        }

                    case "--ping":
                        {
                            PingCloud(args);
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("*****************************************************");
                Console.WriteLine(ex.Message);
                Console.WriteLine("*****************************************************");
                Console.WriteLine("CONFIGURE SERVER");
                Console.WriteLine("cloudy.exe --server <server url> <server storage path>");
                Console.WriteLine("");
                Console.WriteLine("ATTACH CLIENT TO SERVER");
                Console.WriteLine("cloudy.exe --client <local server url> <attach server url> <attach server token>");
            }

            // Waits for Enter only under a debugger, so the console window stays open to read the
            // output.
            if (System.Diagnostics.Debugger.IsAttached)
            {
                Console.ReadLine();
            }
        }

        /// <summary>
        /// Needs four arguments: the command, the local endpoint, the remote server URL and the
        /// remote token.
        /// </summary>
        private static void ConfigureClient(string[] args)
        {
            string serverUrl = args[2];                     // Server that must take care of this client
            string serverToken = args[3];                   // Server token that will be registered here

            Console.WriteLine("Asking permission to " + serverUrl + " with acceptance token " + serverToken);
            // A separate client is created here so the shared Instance stays pointed at the local
            // endpoint while this one talks to the remote server.
            var proxy = new CaldeTiaServiceClient();
            proxy.Configure(serverUrl);
            var nw = proxy.GetServerAsCloudShare(serverToken);
            // A null share from the remote server is treated as refusal, and nothing is written
            // locally.
            if (nw == null)
            {
                Console.WriteLine("Remote server denied request. Make sure that the server is configured and that its license configuration is correct");
                return;
            }
            CaldeTiaServiceClient.Instance.GetLicenseData();
            // Signature is set to the remote URL before the share is sent to the local endpoint
            // through UpdateDisk.
            nw.Signature = serverUrl;                           // Configure CLOUD url
            CaldeTiaServiceClient.Instance.UpdateDisk(nw);       // Update disk
            Console.WriteLine("Cloud target '" + nw.Path + "' added to list. Endpoint is " + serverUrl);
        }

        /// <summary>
        /// Needs six arguments: command, endpoint, serial, instance, machine name and file.
        /// </summary>
        private static void PingCloud(string[] args)
        {
            string serial = args[2];                            // Server serial number
            string instance = args[3];                          // Server instance
            string machine = args[4];                           // Machine Name
            string file = args[5];                              // File to check

            Console.WriteLine("Pinging server at " + CaldeTiaServiceClient.Instance.EndpointURL);
            Console.WriteLine("Checking file " + file + " for machine " + machine);
            CaldeTia.DataModel.CloudDataInformation info = new CaldeTia.DataModel.CloudDataInformation()
            {
                Serial = serial,
                InstanceName = instance,
                MachineName = machine,
                File = file
            };
            CaldeTia.DataModel.CloudDiffData cloudData = CaldeTiaServiceClient.Instance.GetCloudDiffData(info);
            Console.WriteLine("Change ID ==> [" + cloudData.DiskChangeID + "]");
            // The "#,###" format has no required digit, so a count of 0 prints as [] and 12345
            // prints as [12,345].
            Console.WriteLine("Diffs CRC blocks count ==> [" + cloudData.Diffs.Count.ToString("#,###") + "]");
        }

        /// <summary>
        /// Needs three arguments: command, endpoint and the storage path to set on that server.
        /// </summary>
        private static void ConfigureServer(string[] args)
        {
            // Check if CaldeTia server target URL has license to IsDistributedCloud
            string cloudpath = args[2];                                                             // Cloud storage
            Console.WriteLine("Configuring server at " + CaldeTiaServiceClient.Instance.EndpointURL);
            // Configuration goes ahead only when both CanCloud and IsDistributedCloud are true; if
            // either is false, the handler returns without changing anything.
            var lic = CaldeTiaServiceClient.Instance.GetLicenseData();
            // Validate license
            if (lic.CanCloud == false || lic.IsDistributedCloud == false)
            {
                // Cannot configure
                Console.WriteLine("Specified CaldeTia server cannot be configured as distributed cloud server. Please check your license features.");
                return;
            }
            // Configure
            var res = CaldeTiaServiceClient.Instance.SetCloudStoragePath(cloudpath);                 // Configure cloud path
            // A null or empty string from SetCloudStoragePath means success; any other text is
            // printed as the error.
            if (!string.IsNullOrEmpty(res))
            {
                // Something went wrong
                Console.WriteLine("Cannot configure server storage at " + cloudpath);
                Console.WriteLine(res);
                return;
            }
            // Ok, got quota + cloud path
            Console.WriteLine("Server token is " + CaldeTiaServiceClient.Instance.GetCloudToken());
            Console.WriteLine("Retrieving Quota...");
            var quota = CaldeTiaServiceClient.Instance.GetCloudQuota();
            // Moves the cursor up one line so the next output overwrites the "Retrieving Quota..."
            // line.
            Console.CursorTop--;
            // Bytes are divided by 1024 three times to give GB with at most one decimal, so
            // 1610612736 bytes prints as 1,610,612,736 bytes (1.5 GB).
            Console.WriteLine("Assigned quota : " + quota.AssignedQuota.ToString("#,##0") + " bytes (" + (quota.AssignedQuota / 1024.0 / 1024.0 / 1024.0).ToString("#,##0.#") + " GB)");
            Console.WriteLine("Currently used : " + quota.Used.ToString("#,##0") + " bytes (" + (quota.Used / 1024.0 / 1024.0 / 1024.0).ToString("#,##0.#") + " GB)");
        }
    }
}
