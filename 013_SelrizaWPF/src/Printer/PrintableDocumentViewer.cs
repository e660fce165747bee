using System.Windows.Controls;

namespace Selriza.WPF.Printer
{
    /// <summary>
    /// Document preview whose print command sends the document under PrintTitle.
    /// </summary>
    public class PrintableDocumentViewer : DocumentViewer
    {
        public string PrintTitle { get; set; }

        protected override void OnPrintCommand()
        {
            var printdialog = new PrintDialog();
            if (printdialog.ShowDialog().GetValueOrDefault())
                printdialog.PrintDocument(Document.DocumentPaginator, PrintTitle);
        }
    }
}
