namespace DorraTec.Controls.Contents
{
    /// <summary>
    /// A page of PagesContainer that loads its data once it is shown.
    /// </summary>
    public interface IAsyncContentControl
    {
        void GetInitialData();
    }

    /// <summary>
    /// A page of PagesContainer shown again when its tab is selected.
    /// </summary>
    public interface INavingatingContentControl
    {
        void Display();
    }
}
