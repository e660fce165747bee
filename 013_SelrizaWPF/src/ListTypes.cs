namespace Selriza.WPF
{
    /// <summary>
    /// Presents a column's cell values; a column keeps one in Column.Formatter.
    /// </summary>
    public interface IValueFormatter
    {
    }

    /// <summary>
    /// Gives the text a row is searched by for one field (Column.Indexer).
    /// </summary>
    public interface IValueIndexer
    {
        string GetIndexContent(string field, object item);
    }

    /// <summary>
    /// Kind of data a column shows.
    /// </summary>
    public enum DataType
    {
        Text
    }

    /// <summary>
    /// Raised by a column for each cell it lays out, so the caller can restyle the cell.
    /// </summary>
    public delegate void MetroListColumnDataFormatHandler(Column sender, DataItem item);

    /// <summary>
    /// How checking a tree node spreads: None keeps each node's own state, Simple carries it to
    /// the children and recounts the parents.
    /// </summary>
    public enum MetroTreeViewCheckMode
    {
        None,
        Simple
    }

    /// <summary>
    /// Raised by MetroTreeView with the node concerned.
    /// </summary>
    public delegate void MetroTreeEventHandler(MetroTreeView sender, MetroTreeViewNode node);
}
