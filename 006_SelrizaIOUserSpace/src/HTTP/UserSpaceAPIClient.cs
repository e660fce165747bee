using Selriza.IO.UserSpace.Model;

namespace Selriza.IO.UserSpace.HTTP
{
    /// <summary>
    /// Calls the engine's HTTP API at URL (e.g. http://127.0.0.1:49400/). Paths travel as URL
    /// segments with '$' in place of '\' (and of '/', as this OS writes them). Each call returns
    /// when the engine has done the work; the answer is the controller's JSON string.
    /// </summary>
    public class UserSpaceAPIClient
    {
        public string URL { get; set; }

        public string SetProcessingMode(ProcessingModeTypes mode)
        {
            return Call("ProcessingMode/" + mode);
        }

        public string InlineDeduplicate(string sourcefile, string destfile)
        {
            return Call("InlineHarvest/start/" + Escape(sourcefile) + "/" + Escape(destfile));
        }

        public string QuickCopy(string sourcefile, string destfile)
        {
            return Call("QuickCopy/start/" + Escape(sourcefile) + "/" + Escape(destfile));
        }

        public string SmartCopy(string sourcefile, string destfile)
        {
            return Call("SmartCopy/start/" + Escape(sourcefile) + "/" + Escape(destfile));
        }

        public string GetProcessProgress(string destfile)
        {
            return Call("ProcessingProgress/" + Escape(destfile));
        }

        private static string Escape(string path)
        {
            return path.Replace(@"\", "$").Replace("/", "$");
        }

        private string Call(string command)
        {
            using (var client = new APIWebClient())
                return client.DownloadString(URL.TrimEnd('/') + "/virtualfs/" + command);
        }
    }
}
