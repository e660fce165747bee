/*
 * Sets the shared engine's processing mode from the command route segment. Both the bare name,
 * such as "Lazy", and the qualified form, such as "ProcessingModeTypes.Lazy", are accepted.
 */
using System;
using System.Net.Http;
using System.Web.Http;
using Selriza.IO.UserSpace.Model;
using Selriza.IO.UserSpace;

namespace Selriza.IO.UserSpace.HTTP.Controllers
{
    public class ProcessingModeController : ApiController
    {
        public string Get(string command)
        {
            switch (command)
            {
                // Matching is case-sensitive, so "lazy" selects nothing.
                case "ProcessingModeTypes.Lazy":
                case "Lazy":
                    FileSystemEngine.Instance.SetProcessingMode(ProcessingModeTypes.Lazy);
                    break;

                case "ProcessingModeTypes.Normal":
                case "Normal":
                    FileSystemEngine.Instance.SetProcessingMode(ProcessingModeTypes.Normal);
                    break;

                case "ProcessingModeTypes.Active":
                case "Active":
                    FileSystemEngine.Instance.SetProcessingMode(ProcessingModeTypes.Active);
                    break;

                case "ProcessingModeTypes.Dormient":
                case "Dormient":
                    FileSystemEngine.Instance.SetProcessingMode(ProcessingModeTypes.Dormient);
                    break;

                case "ProcessingModeTypes.Configured":
                case "Configured":
                    FileSystemEngine.Instance.SetProcessingMode(ProcessingModeTypes.Configured);
                    break;
            }

            // Any other command, including a null one, matches no case and leaves the mode
            // unchanged, yet still returns "OK". The reply therefore does not confirm a change.
            return "OK";
        }
    }
}
