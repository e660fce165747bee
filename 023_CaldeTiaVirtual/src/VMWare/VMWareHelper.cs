/*
 * Opens vSphere API sessions through VimClient. Connect first drops any existing connection and
 * ignores errors from that step. It then sets the largest service timeout and connects over HTTPS
 * or HTTP on the given port. Login then authenticates on that same client.
 */
using Selriza.Portable.Extensions;
using System.Security.Cryptography.X509Certificates;
using VMware.Vim;
using VMware.Vim.Option;

namespace CaldeTia.Virtual.VMWare
{
    public class VMWareHelper
    {
        public static VimClient Connect(string server, ushort port, bool secure)
        {
            VimClient client = new VimClient();
            Connect(client, server, port, secure);
            return client;
        }

        public static void Connect(VimClient client, string server, ushort port, bool secure)
        {
            try
            {
                client.Disconnect();
            }
            catch { }
            
            client.ServiceTimeout = int.MaxValue;
            client.Connect(server, secure? CommunicationProtocol.HTTPS : CommunicationProtocol.HTTP, port );
        }

        internal static void Login(VimClient client, string username, string password)
        {
             client.Login(username, password);
        }
    }
}
