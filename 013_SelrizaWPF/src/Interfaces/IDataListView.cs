using System.Collections;
using System.Collections.Generic;
using System.Windows.Controls;

namespace  Selriza.WPF.Interfaces
{
    /// <summary>
    /// List view contract whose setters return the view itself so configuration calls can be
    /// chained, ending with ToControl to get the hosting control.
    /// </summary>
    public interface IDataListView
    {

        /// <summary>
        /// Shows or hides the search input; searching itself runs through SearchInView.
        /// </summary>
        void ToggleSearch();

        /// <param name="columnnames">Comma separated column names</param>
        IDataListView Initialize(string columnnames);

        /// <summary>
        /// Loads rows of entity type T; the string overload narrows them with a filter.
        /// </summary>
        IDataListView Load<T>();

        IDataListView Load<T>(string filter);

        /// <summary>
        /// Empties the view's rows; returns this view for chaining.
        /// </summary>
        IDataListView Clear();

        /// <summary>
        /// Redraws from the current ItemsSource; LazyViewRefresh defers this call through a timer.
        /// </summary>
        IDataListView ViewRefresh();

        /// <summary>
        /// Refreshes UI state around the data, returning this view for chaining.
        /// </summary>
        IDataListView UIUpdate();

        /// <summary>
        /// Formats one column by its position; the string overload targets it by field name
        /// instead.
        /// </summary>
        IDataListView SetFormatter(int columnindex, IValueFormatter valueformatter);

        IDataListView SetFormatter(string fieldname, IValueFormatter valueformatter);

        IDataListView SetContentFactory(IDynamicContentFactory factory);

        /// <summary>
        /// contentkeyfield names the row field whose value decides which content the factory
        /// creates.
        /// </summary>
        IDataListView SetContentFactory(IDynamicContentFactory factory, string contentkeyfield);

        /// <summary>
        /// Passes a change notice from another controller so the view can react when the named type
        /// changes.
        /// </summary>
        IDataListView AnnounceChange(string changedtype);

        /// <summary>
        /// Links this view to the controller that receives its row, selection and sort events.
        /// </summary>
        IDataListView SetController(IController controller);

        /// <summary>
        /// calls ViewRefresh within  timer, timer further assigned if timer is active
        /// </summary>
        /// <returns></returns>
        IDataListView LazyViewRefresh();

        /// <summary>
        /// Command state is keyed by name; UICommandState sets either state from a flag.
        /// </summary>
        IDataListView EnableUICommand(string commandname);

        IDataListView DisableUICommand(string commandname);

        IDataListView UICommandState(string commandname, bool enabled);

        /// <summary>
        /// Filters shown rows by terms; OriginalSource keeps the full set for when the filter is
        /// removed.
        /// </summary>
        IDataListView SearchInView(string terms);

        UserControl ToControl();

        /// <summary>
        /// Runs the command registered under this name.
        /// </summary>
        IDataListView UICommand(string commandname);

        /// <summary>
        /// Container for actual data
        /// </summary>
        IList ItemsSource { get; set; }

        /// <summary>
        /// Original dataset reverts to when filter removed
        /// </summary>
        IList OriginalSource { get; set; }

        /// <summary>
        /// When turns visible, forces a refresh if automatic refresh is enabled
        /// </summary>
        bool RefreshOnVisibilityChange { get; set; }

        /// <summary>
        /// Control's index in its container
        /// </summary>
        int SelectedIndex { get; set; }

        /// <summary>
        /// Read-only here; assigned through SetController.
        /// </summary>
        IController Controller { get; }

        /// <summary>
        /// Attaches the context menu registered under the given name.
        /// </summary>
        IDataListView CreateContextMenu(string contextmenuname);

        /// <summary>
        /// Returns the selection cast to T; SelectedItems returns every selected row for
        /// multi-select modes.
        /// </summary>
        T SelectedItem<T>();

        List<T> SelectedItems<T>();

        /// <summary>
        /// Sort applied by default when the view loads, by one field in the given direction.
        /// </summary>
        IDataListView SetDefaultViewSort(bool ascending, string fieldname);

        IDataListView Print(string documenttitle);

        /// <summary>
        /// Marks the view as nested in a parent, such as a detail list.
        /// </summary>
        IDataListView SetChild(bool ischild);

        IDataListView SetSelectionMode(System.Windows.Controls.SelectionMode mode);

        /// <summary>
        /// Shows or hides the names dialer; EnableNamesDialer picks the field it filters on.
        /// </summary>
        IDataListView ToggleNamesDialer();

        IDataListView EnableNamesDialer(string filterfield);

        /// <summary>
        /// Exports the current rows in the format chosen by mode.
        /// </summary>
        IDataListView Export(DataExportMode mode);
    }
}
