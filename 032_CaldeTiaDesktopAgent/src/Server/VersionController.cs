using System.Net.Http;
using System.Web.Http;
using Selriza.Windows.API;

namespace CaldeTia.Desktop.Server
{
    /// <summary>
    /// /API/version/{key}: the version text of this machine's operating system.
    /// </summary>
    public class VersionController : ApiController
    {
        public HttpResponseMessage Get(string key)
        {
            return AgentServer.Reply(ComputerInformations.GetOSVersion());
        }
    }
}
