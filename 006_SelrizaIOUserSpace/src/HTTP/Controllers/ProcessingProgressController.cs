/*
 * Returns the engine's progress text for the command segment. Each "$" is turned into a backslash
 * first so that a path fits in one route segment.
 */
using System;
using System.Net.Http;
using System.Web.Http;
using Selriza.IO.UserSpace;

namespace Selriza.IO.UserSpace.HTTP.Controllers
{
    public class ProcessingProgressController : ApiController
    {
        public string Get(string command)
        {
            command = command.Replace("$", @"\");

            return FileSystemEngine.Instance.GetProcessingProgress(command);
        }        
    }
}
