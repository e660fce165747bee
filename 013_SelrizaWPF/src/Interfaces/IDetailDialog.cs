using System.Windows;

namespace Selriza.WPF.Interfaces
{
    /// <summary>
    /// Typed detail dialog; Save, Cancel and ApplyUpdates come from IDetaliDialogBase, so callers
    /// holding only the base can drive the edit without knowing T.
    /// </summary>
    public interface IDetailDialog<T> : IDetaliDialogBase
    {
        /// <summary>
        /// Any post-required initializations
        /// </summary>
        void Initialize();

        /// <summary>
        /// Controller of the dialog
        /// </summary>
        IController Controller { get; set; }

        /// <summary>
        /// Height of dialog, defaults to window.default
        /// </summary>
        double Height { get; set; }

        /// <summary>
        /// Width of dialog, defaults to window.default
        /// </summary>
        double Width { get; set; }

        /// <summary>
        /// Data instance of this dialog
        /// </summary>
        T Data { get; set; }

        /// <summary>
        /// The instance of window, this dialog to be displayed within
        /// </summary>
        Window Owner { get; set; }

        /// <summary>
        /// Runs the dialog in modal mode, and returns the user evaluation
        /// </summary>
        /// <returns>Useraction to dialog</returns>
        bool? ShowDialog();
    }

    /// <summary>
    /// Non-generic base so a dialog of any entity type can be saved or cancelled through one
    /// reference.
    /// </summary>
    public interface IDetaliDialogBase
    {
        /// <summary>
        /// Saves the content
        /// </summary>
        void Save();

        /// <summary>
        /// Cancel the operation
        /// </summary>
        void Cancel();

        /// <summary>
        /// Content is ready and dialog is open
        /// </summary>
        bool Initialized { get; set; }

        /// <summary>
        /// Lock the dialog for any edit operation
        /// </summary>
        bool AllowEdit { get; set; }

        /// <summary>
        /// Makes all pending pures effective, done before save
        /// </summary>
        /// <returns>True when done, false denotes content is not yet confirmed with saving, or still not ready</returns>
        bool ApplyUpdates();
    }
}
