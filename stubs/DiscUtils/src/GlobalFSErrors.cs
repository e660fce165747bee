// Stand-in for DiscUtils.GlobalFSErrors, the shared list of file-system read errors of the DiscUtils
// build the product shipped with (no served DiscUtils has it). It only collects what the callers add;
// CatchExceptions and MaxLoop are kept as settings, the served DiscUtils does not read them.
using System.Collections.Generic;

namespace DiscUtils
{
    public class GlobalFSErrors
    {
        private static readonly GlobalFSErrors _instance = new GlobalFSErrors();

        public static GlobalFSErrors Instance
        {
            get { return _instance; }
        }

        public List<string> Errors = new List<string>();

        public string CurrentPartition { get; set; }

        public bool CatchExceptions { get; set; } = true;

        public long MaxLoop { get; set; }

        public void AddError(string path, string message)
        {
            Errors.Add(CurrentPartition + " " + path + ". " + message);
        }
    }
}
