/*
 * Turns a stored proxy setting into the process-wide default WebRequest proxy, and reports true
 * only when one was installed.
 */
using System;
using System.Net;
using CaldeTia.DataModel;
using CaldeTia.DataStore.Model;

namespace CaldeTia.Server.Network
{
    public class Proxies
    {
        public static bool SetupProxyServer(ProxyServer server)
        {
            if (server == null || server.IsNew() || !server.Enabled || String.IsNullOrEmpty(server.Address))
                return false;
            WebProxy proxy = new WebProxy(server.Address, server.BypassLocal);

            // Without a user name the proxy gets no credentials, even if a password or domain is
            // stored.
            if (!String.IsNullOrEmpty(server.UserName))
                proxy.Credentials = new NetworkCredential(server.UserName, server.Password, server.UserDomain);
            WebRequest.DefaultWebProxy = proxy;

            return true;
        }
    }
}
