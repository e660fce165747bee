/*
 * Does nothing for every IUpdaterLayout call, and UserHasCanceled stays false unless someone sets
 * it, so a download run through this layout shows no progress and never stops on cancel.
 */
namespace Selriza.ApplicationUpdate
{
    public class DummyUpdaterLayout : IUpdaterLayout
    {
        #region IUpdaterLayout Members

        public bool UserHasCanceled { get; set; }

        public void Initialize(string applicationname, long totalpackagesize)
        {
        }

        public void UpdateProgress(string currentfile)
        {
        }

        public void Show()
        {
        }

        public void SetUpdating()
        {
        }

        public void SetErrorState(string errormessage)
        {
        }

        #endregion
    }
}
