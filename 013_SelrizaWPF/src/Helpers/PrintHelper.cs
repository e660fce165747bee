/*
 * Splits a WPF element into page-sized slices and builds a FixedDocument from them, then either
 * shows it in a preview window or sends it to a printer. GetFixedDocument reads the printer's
 * imageable area through the dialog's queue and ticket, lays the element out once at the printable
 * width, and gives each page a canvas painted by a VisualBrush that shows one vertical window of
 * the element. PrintWithPreview and Print store element.Width first, because GetFixedDocument
 * overwrites it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Printing;
using Selriza.WPF.Printer;

namespace Selriza.WPF.Helpers
{
    public static class PrintHelper
    {
        private const double ADJUST_W = 100;

        public static FixedDocument GetFixedDocument(FrameworkElement source, PrintDialog printdialog)
        {
            // The capabilities give the imageable area for the chosen queue and ticket: its origin
            // offset on the sheet and its extent.
            PrintCapabilities printCap = printdialog.PrintQueue.GetPrintCapabilities(printdialog.PrintTicket);
            Size pageSize = new Size(printdialog.PrintableAreaWidth, printdialog.PrintableAreaHeight);
            // visualSize is the content area of one page, so it is both the slice height and the
            // canvas size.
            Size visualSize = new Size(printCap.PageImageableArea.ExtentWidth, printCap.PageImageableArea.ExtentHeight);

            FixedDocument fixedDoc = new FixedDocument();
            // Measuring at the printed width with infinite height gives the element's full height,
            // so every slice can be cut from one layout.
            source.Width = pageSize.Width - printCap.PageImageableArea.OriginWidth * 2;
            source.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
            source.Arrange(new Rect(new Point(0, 0), source.DesiredSize));
            // The full measured height bounds the slicing loop below.
            Size totalSize = source.DesiredSize;

            // y moves down one imageable height per page. For a 2500-high element and a 1000-high
            // area, y takes 0, 1000 and 2000, giving three pages, and the last page holds only 500
            // units of content. A zero height gives an empty document.
            for (double y = 0; y < totalSize.Height; )
            {
                // Each page needs its own brush because each page shows a different Viewbox.
                VisualBrush sourceBrush = new VisualBrush(source);
                sourceBrush.Stretch = Stretch.None;
                sourceBrush.AlignmentX = AlignmentX.Left;
                sourceBrush.AlignmentY = AlignmentY.Top;
                // Absolute units let the Viewbox be given in the element's own coordinates rather
                // than as fractions of its size.
                sourceBrush.ViewboxUnits = BrushMappingMode.Absolute;
                sourceBrush.TileMode = TileMode.None;
                // The window starts at the current y and is one page's content area tall and wide.
                sourceBrush.Viewbox = new Rect(0, y, visualSize.Width, visualSize.Height);

                PageContent pageContent = new PageContent();
                FixedPage page = new FixedPage();
                ((System.Windows.Markup.IAddChild)pageContent).AddChild(page);
                fixedDoc.Pages.Add(pageContent);
                source.Width = pageSize.Width - printCap.PageImageableArea.OriginWidth * 2;
                page.Width = pageSize.Width;
                page.Height = pageSize.Height;

                Canvas pageContentCanvas = new Canvas();
                // Offsetting the canvas by the imageable origin keeps the content inside the area
                // the printer can reach.
                FixedPage.SetLeft(pageContentCanvas, printCap.PageImageableArea.OriginWidth);
                FixedPage.SetTop(pageContentCanvas, printCap.PageImageableArea.OriginHeight);

                pageContentCanvas.Width = visualSize.Width;
                pageContentCanvas.Height = visualSize.Height;
                pageContentCanvas.Background = sourceBrush;

                page.Children.Add(pageContentCanvas);
                y += visualSize.Height;
            }
            return fixedDoc;
        }

        public static void PrintWithPreview(FrameworkElement element, string title)
        {
            // Saved so the width forced by GetFixedDocument can be put back after the preview
            // closes.
            double originalWidth = element.Width;
            PrintDialog printdialog = new PrintDialog();
            Window window = new Window();
            PrintableDocumentViewer viewer = new PrintableDocumentViewer();

            viewer.PrintTitle = title;
            // The dialog is never shown here, so its default queue and ticket decide the page
            // size.
            viewer.Document = GetFixedDocument(element, printdialog);
            window.Content = viewer;
            window.Title = title;
            // ShowDialog blocks until the preview window closes, and only then is the width
            // restored.
            window.ShowDialog();
            element.Width = originalWidth;
        }

        public static void Print(FrameworkElement element, string title)
        {
            double originalWidth = element.Width;
            PrintDialog printdialog = new PrintDialog();
            // A null dialog result counts as cancel, so nothing is printed.
            if (printdialog.ShowDialog().GetValueOrDefault())
            {
                // The pages are sized with the queue and ticket the user just picked.
                printdialog.PrintDocument(GetFixedDocument(element, printdialog).DocumentPaginator, title);
                element.Width = originalWidth;
            }
        }
    }
}
