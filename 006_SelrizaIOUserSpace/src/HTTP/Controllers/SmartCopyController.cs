/*
 * Runs the engine's smart copy between the source and destination segments. Each "$" becomes a
 * backslash so that a path fits in one route segment; the reply is "OK".
 */
using System;
using System.Net.Http;
using System.Web.Http;
using Selriza.IO.UserSpace;

namespace Selriza.IO.UserSpace.HTTP.Controllers
{
    public class SmartCopyController : ApiController
    {
        public string Get(string command, string source, string destination)
        {
            source = source.Replace("$", @"\");
            destination = destination.Replace("$", @"\");

            FileSystemEngine.Instance.SmartCopy(source, destination);

            return "OK";
        }

    }
}
