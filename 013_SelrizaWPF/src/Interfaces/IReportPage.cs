using System.Collections;
using System.Windows;

namespace Selriza.WPF.Interfaces
{
    /// <summary>
    /// Report page built by chained setters; each Set call returns this page, so header, footer,
    /// view and content are configured in one expression before Print.
    /// </summary>
    public interface IReportPage
    {
        /// <summary>
        /// Report's title
        /// </summary>
        string Title { get; set; }

        /// <summary>
        /// Vertival space between items in millimeters
        /// </summary>
        double VerticalSpacing { get; set; }

        /// <summary>
        /// The page's data context
        /// </summary>
        object DataContext { get; set; }

        /// <summary>
        /// The instance of header container
        /// </summary>
        IPrintableItem Header { get; set; }

        /// <summary>
        /// The instance of foother container
        /// </summary>
        IPrintableItem Footer { get; set; }

        /// <summary>
        /// The Controller who owns the printing process
        /// </summary>
        IController Controller { get; set; }

        /// <summary>
        /// Returns an instance of <see cref="IStatusFeedbackUI"/> for feedback operations while printing
        /// </summary>
        IStatusFeedbackUI FeedbackUI { get; }

        /// <summary>
        /// Sets an instance of <see cref="IStatusFeedbackUI"/> for feedback operations while printing
        /// </summary>
        IReportPage SetFeedbackUI(IStatusFeedbackUI iui);

        /// <summary>
        /// Sets the <see cref="IReportPage.DataContext"/> property
        /// </summary>
        /// <param name="datacontext">Data context for this page</param>
        /// <returns><see cref="IReportPage"/> instance for calls to be chained</returns>
        IReportPage SetContext(object datacontext);

        /// <summary>
        /// Sets the <see cref="IReportPage.Header"/> property
        /// </summary>
        /// <param name="header">Header object</param>
        /// <returns><see cref="IReportPage"/> instance for calls to be chained</returns>
        IReportPage SetHeader(IPrintableItem header);

        /// <summary>
        /// Sets the instance of footer
        /// </summary>
        /// <param name="footer">The footer data</param>
        /// <returns><see cref="IReportPage"/> instance for calls to be chained</returns>
        IReportPage SetFooter(IPrintableItem footer);

        /// <summary>
        /// Sets the datasource of the data page
        /// </summary>
        /// <param name="view">The UI data source</param>
        /// <returns><see cref="IReportPage"/> instance for calls to be chained</returns>
        IReportPage SetView(IDataListView view);

        /// <summary>
        /// Sets any subdata context, referenced from within data context with key.
        /// Key is the data property name within the DataContext object which holds a list of rows. This function
        /// stores key within the view, which is also used in Export operation, and sets the given rows as item source
        /// to the source list within the view passed through <paramref name="subdatacontext" />
        /// </summary>
        /// <param name="datakey">Data's key identification within DataContext</param>
        /// <param name="subdatacontext">Data which is accessches with <paramref name="datakey" /> from within DataContext</param>
        /// <returns><see cref="IReportPage"/> instance for calls to be chained</returns>
        IReportPage SetSubdataContext(string datakey, IList subdatacontext);

        /// <summary>
        /// Report's title
        /// </summary>
        /// <param name="title">The title text</param>
        /// <returns><see cref="IReportPage"/> instance for calls to be chained</returns>
        IReportPage SetTitle(string title);

        /// <summary>
        /// Prints the document
        /// </summary>
        /// <param name="preview">True to show preview</param>
        /// <returns><see cref="IReportPage"/> instance for calls to be chained</returns>
        IReportPage Print(bool preview);

        /// <summary>
        /// Sets the data start position
        /// </summary>
        /// <param name="top">Starting top position for data</param>
        /// <returns><see cref="IReportPage"/> instance for calls to be chained</returns>
        IReportPage SetDataStart(double top);

        /// <summary>
        /// Adds content
        /// </summary>
        /// <param name="item">Contents for the main part of the page</param>
        /// <returns><see cref="IReportPage"/> instance for calls to be chained</returns>
        IReportPage AddDataContent(IPrintableItem item);

        /// <summary>
        /// If auto spacing with <see cref="IReportPage.VerticalSpacing"/> is enabled for the next content,
        /// this adds an extra spacing once, regardless of main settings on <see cref="IReportPage.VerticalSpacing"/> property
        /// </summary>
        /// <returns><see cref="IReportPage"/> instance for calls to be chained</returns>
        IReportPage CancelSpacing();

        /// <summary>
        /// Adds an extra space to the contained dimension
        /// </summary>
        /// <param name="space">The space to be added</param>
        /// <returns><see cref="IReportPage"/> instance for calls to be chained</returns>
        IReportPage AddSpacing(double space);

        /// <summary>
        /// Sets the spacing to be used between main section items. Enter zero as a parameter to disable automatic spacing
        /// </summary>
        /// <param name="spacing">Values in milimeters to be used as spacing seprataion of margins</param>
        /// <returns><see cref="IReportPage"/> instance for calls to be chained</returns>
        IReportPage ChangeVerticalSpacing(double spacing);
    }

    #region Printable items

    /// <summary>
    /// For items will be put on and measured for <see cref="IReportPage"/>
    /// </summary>
    public interface IPrintableItem
    {
        /// <summary>
        /// Returns an instance of the layout for this content
        /// </summary>
        /// <param name="top">Vertical relative position of root container to page</param>
        /// <returns>Container root for visual instance</returns>
        FrameworkElement GetVisualInstance(double top);

        /// <summary>
        /// Return instance of the root container for this instance
        /// </summary>
        /// <param name="top">Vertical relative position of root container to page</param>
        /// <param name="currentpage">Current page no. Used while mustering pages</param>
        /// <returns>Root container of the call</returns>
        FrameworkElement GetVisualInstance(double top, int currentpage);

        /// <summary>
        /// If true, this content will take all remaining space on page. There can be only one spring item per page.
        /// </summary>
        bool Spring { get; set; }

        /// <summary>
        /// Content of the instance
        /// </summary>
        FrameworkElement Content { get; }

        /// <summary>
        /// The height dictated for the container.
        /// If not placed on a page, this is redundant. After put on a page, 
        /// the value must not ve altered.
        /// If set to zero, <see cref="Measure"/> should be called
        /// </summary>
        double Height { get; set; }

        /// <summary>
        /// As the height, width must not be altered. It is zero, if <see cref="Measure"/> is not called.
        /// </summary>
        double Width { get; set; }

        /// <summary>
        /// The actual height of the calculated element
        /// </summary>
        double ActualHeight { get; }

        /// <summary>
        /// The actual width of the calculated element
        /// </summary>
        double ActualWidth { get; }

        /// <summary>
        /// The datacontext for the page.
        /// Showld be the same as the main visual's data context
        /// </summary>
        object DataContext { get; set; }

        /// <summary>
        /// The extra margin for this item
        /// </summary>
        Thickness Margin { get; set; }

        /// <summary>
        /// Denotes the position to place the page
        /// </summary>
        VerticalAlignment VerticalAlignment { get; set; }

        /// <summary>
        /// Denote the position to place the page
        /// </summary>
        HorizontalAlignment HorizontalAlignment { get; set; }

        /// <summary>
        /// Denotes the type of the container
        /// </summary>
        PrintableItemType Type { get; }

        /// <summary>
        /// The recorded spacing above (top) of this item.
        /// Used to avoid mis-calculations of top spaces, after content's position changed.
        /// </summary>
        double PreviousSpacing { get; set; }

        /// <summary>
        /// The page that this item is currently on. Used for mustering.
        /// </summary>
        PageDocument Page { get; set; }

        /// <summary>
        /// Assorts the instances in a way that best fit size and content are satisfied.
        /// Called when a page has problems below steps
        /// Cleans extra colspans etc...
        /// </summary>
        IPrintableItem AdjustContent();

        /// <summary>
        /// Forces control's height (not always serves! some controls are fixed.
        /// </summary>
        /// <param name="availableSize"></param>
        void Measure(Size availableSize);

        /// <summary>
        /// Updates the visual representation, should be called after any style content alteration.
        /// </summary>
        void UpdateLayout();
    }

    /// <summary>
    /// Item types as:
    /// <list type="bullet">
    ///     <item><see cref="PrintableItemType.ReportItem"/> describes main document items</item>
    ///     <item><see cref="PrintableItemType.FreeformReportItem"/> describes sub items within a page's data row</item>
    ///     <item><see cref="PrintableItemType.HeaderArea"/> top margin/header area</item>
    ///     <item><see cref="PrintableItemType.FooterArea"/> bottom magrin/footer area</item>
    /// Spring mode is only available for main document items
    /// </list>
    /// </summary>
    public enum PrintableItemType
    {
        /// <summary>
        /// Main page items
        /// </summary>
        ReportItem,

        /// <summary>
        /// Items within a page's data area
        /// </summary>
        FreeformReportItem,
        /// <summary>
        /// Header area on top
        /// </summary>
        HeaderArea,
        /// <summary>
        /// Footer are at the bottom
        /// </summary>
        FooterArea
    }

    #endregion
}
