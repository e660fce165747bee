using System.Windows;

namespace Selriza.WPF.Interfaces
{
    /// <summary>
    /// Shows the UI elements as dialogs
    /// </summary>
    public interface IUI
    {
        /// <summary>
        /// Show question prompt
        /// </summary>
        /// <param name="question">Question to be displayed</param>
        /// <returns>True when yes otherwise false</returns>
        bool Ask(string question);

        /// <summary>
        /// Show statement
        /// </summary>
        /// <param name="statement">Informational text to be displayed</param>
        void Say(string statement);

        /// <summary>
        /// Show statement
        /// </summary>
        /// <param name="statement">Informational text to be displayed</param>
        /// <param name="alert">If true, an exclamation icon will be shown instead of info icon</param>
        void Say(string statement, bool alert);

        /// <summary>
        /// Shows details dialog.
        /// Details dialog is selected depending on the instance of <paramref name="detailinstance"/>
        /// Details dialog and the controller instance of this detail instance are exchanged with each other
        /// </summary>
        /// <param name="detailinstance">An instance which will be shown on some sort of a details dialog, 
        /// such as Person class instance on Person details dialog</param>
        /// <param name="controller">Controller which the detail dialog registers with</param>
        void ShowDialog(object detailinstance, IController controller);

        /// <summary>
        /// Same as the two-argument overload, with the dialog owned by the given parent window.
        /// </summary>
        void ShowDialog(object detailinstance, IController controller, Window parent);

        /// <summary>
        /// Shows a dialog the caller already created, filling it with detailinstance and binding it
        /// to controller.
        /// </summary>
        void Show<T>(IDetailDialog<T> window, T detailinstance, IController controller);

        /// <summary>
        /// Returns the shared detail dialog for T, used when a controller's GenericDialog is true.
        /// </summary>
        IDetailDialog<T> GetGenericDialog<T>();

        /// <summary>
        /// Saves a text file
        /// </summary>
        /// <param name="actiontitle">Caption of dialog</param>
        /// <param name="targetfilename">File name</param>
        /// <param name="actionfilter">Denote save filters with "name1|type1|name2|type2" like "Text|*.txt|Any|*.*"</param>
        /// <returns></returns>
        string AskSave(string actiontitle, string targetfilename, string actionfilter);
    }
}
