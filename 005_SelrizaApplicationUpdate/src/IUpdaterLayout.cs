/*
 * Contract for the window that shows patch download progress, reports errors and passes the user's
 * cancel request back.
 */
namespace Selriza.ApplicationUpdate
{
    public interface IUpdaterLayout
    {
        bool UserHasCanceled { get; set; } 

        void Initialize(string applicationname, long totalpackagesize);

        void UpdateProgress(string currentfile);

        void Show();

        void SetUpdating();

        void SetErrorState(string errormessage);
    }
}
