using Selriza.ApplicationUpdate;

namespace ApplicationPatcher
{
    class Program
    {
        /// <summary>
        /// Started by UpdatesManager.ExecutePatcher with the download folder, which holds the patch list
        /// and instance data: downloads the patches and applies them to the instance's startup folder.
        /// </summary>
        static void Main(string[] args)
        {
            new UpdatesManager().Download(args[0], new DummyUpdaterLayout());
        }
    }
}
