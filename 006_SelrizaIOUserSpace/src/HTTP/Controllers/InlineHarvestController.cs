/*
 * Runs the engine's inline harvest. Each "$" in the source and destination is first turned into a
 * backslash so that a path fits in one route segment; the reply is always "OK".
 */
using System;
using System.Net.Http;
using System.Web.Http;
using Selriza.IO.UserSpace;

namespace Selriza.IO.UserSpace.HTTP.Controllers
{
    public class InlineHarvestController : ApiController
    {
        public string Get(string command, string source, string destination)
        {
            source = source.Replace("$", @"\");
            destination = destination.Replace("$", @"\");

            FileSystemEngine.Instance.InlineHarvest(source, destination);

            return "OK";
        }

    }
}
