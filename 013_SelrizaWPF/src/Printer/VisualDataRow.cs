/*
 * Builds one printable row as a horizontal StackPanel of bordered cells, added through chained
 * AddColumn calls that each return the row. Most text overloads fill in defaults and pass to the
 * nine-argument overload. That overload creates a TextBlock and hands it to the TextBlock
 * overload, which wraps it in a Border. Section content is instead wrapped in a FlowDocument
 * viewer inside a Border. Row-wide state (font family, border thickness, default height,
 * background colour, spring fine-tune) is read at the moment a cell is added, so it must be set
 * before the AddColumn calls it should affect. A cell added with width -1 marks the row as Spring,
 * and AdjustContent, called once the row's Width is known, gives such cells the leftover width.
 */
using Selriza.WPF.Interfaces;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Selriza.WPF.Printer
{
    public class VisualDataRow : StackPanel , IPrintableItem
    {
        /// <summary>
        /// Used by overloads without a font size argument. The TextBlock-with-width and Section
        /// overloads also force it onto the content they are given.
        /// </summary>
        public const double DEFAULT_FONT_SIZE = 13;

        /// <summary>
        /// Collects the Text of each TextBlock cell in order, joined with no separator; Section
        /// cells add nothing. It starts null, and appending "a" to null gives "a".
        /// </summary>
        public string TextContent { get; set; }
        public PageDocument Page { get; set; }

        /// <summary>
        /// Not applied to the panel itself; it is copied into each TextBlock or Section as the cell
        /// is created.
        /// </summary>
        public FontFamily FontFamily { get; set; }

        public Thickness BorderThickness { get; set; }

        /// <summary>
        /// -1 means no default. A cell whose own height is -1 then gets no explicit Height and
        /// sizes to its content.
        /// </summary>
        public double DefaultHeight { get; set; }

        /// <summary>
        /// Set true by any cell added with width -1. Nothing in this class sets it back to false.
        /// </summary>
        public bool Spring { get; set; }

        /// <summary>
        /// Both overloads ignore their arguments and return the row itself, as Content does.
        /// </summary>
        public FrameworkElement GetVisualInstance(double top)
        {
            return this;
        }

        public FrameworkElement GetVisualInstance(double top, int pagecount)
        {
            return this;
        }

        public FrameworkElement Content
        {
            get { return this; }
        }

        public PrintableItemType Type
        {
            get { return PrintableItemType.FreeformReportItem; }
        }

        public double PreviousSpacing
        {
            get;set;
        }

        /// <summary>
        /// Horizontal layout, Arial, a 1-unit border and no default height. Row settings can be
        /// changed afterwards with the Set methods.
        /// </summary>
        public VisualDataRow()
        {
            this.Orientation = System.Windows.Controls.Orientation.Horizontal;
            SetFontFamily("Arial");
            SetBorder(new Thickness(1));
            SetDefaultHeight(-1);
        }


         /// <summary>
         /// Background for cells whose overload takes no colour. Changing it affects only cells
         /// added afterwards.
         /// </summary>
         private Color _backgroundColor=Colors.Transparent;
         /// <summary>
         /// Subtracted from each spring cell's computed width in AdjustContent; zero unless set.
         /// </summary>
         private double _springFineTune;

        /// <summary>
        /// Width -1 makes this a spring cell that takes leftover width in AdjustContent.
        /// </summary>
        public VisualDataRow AddColumn(string text)
        {
            return AddColumn(text, -1, VisualDataRow.DEFAULT_FONT_SIZE);
        }
        /// <summary>
        /// Goes through the (text, width, Color) overload, so the cell springs and uses the given
        /// colour, not the row colour.
        /// </summary>
        public VisualDataRow AddColumn(string text, Color backgroundcolor)
        {
            return AddColumn(text, -1, backgroundcolor);
        }
        public VisualDataRow AddColumn(string text, double width)
        {
            return AddColumn(text, width, VisualDataRow.DEFAULT_FONT_SIZE);
        }

        /// <summary>
        /// The convenience overloads from here on fill missing arguments with height -1 (fall back
        /// to DefaultHeight), a 4-unit label margin, centred text, vertical centring, normal weight
        /// and the current row colour. They differ only in which of these the caller overrides.
        /// </summary>
        public VisualDataRow AddColumn(string text, double width,
                                       double fontsize,
                                       TextAlignment align,
                                       FontWeight weight)
        {
            return AddColumn(text, width, -1, fontsize, 4, align, System.Windows.VerticalAlignment.Center, weight, _backgroundColor);
        }

        public VisualDataRow AddColumn(string text, double width,
                                       double fontsize)
        {
            return AddColumn(text, width, -1, fontsize, 4, TextAlignment.Center, System.Windows.VerticalAlignment.Center, FontWeights.Normal, _backgroundColor);
        }

        public VisualDataRow AddColumn(string text, double width,
                                       double fontsize, FontWeight weight)
        {
            return AddColumn(text, width, -1, fontsize, 4, TextAlignment.Center, System.Windows.VerticalAlignment.Center, weight, _backgroundColor);
        }

        public VisualDataRow AddColumn(string text, double width, System.Windows.Media.Color background)
        {
            return AddColumn(text, width, -1, VisualDataRow.DEFAULT_FONT_SIZE, 4, TextAlignment.Center, System.Windows.VerticalAlignment.Center, FontWeights.Normal, background);
        }

        public VisualDataRow AddColumn(string text, double width, double fontsize, TextAlignment align)
        {
            return AddColumn(text, width, -1, fontsize, 4, align, System.Windows.VerticalAlignment.Center, FontWeights.Normal, _backgroundColor);
        }

        public VisualDataRow AddColumn(string text, double width, double fontsize , TextAlignment align , System.Windows.VerticalAlignment vertical) {
            return AddColumn(text, width, -1, fontsize, 4, align, vertical, FontWeights.Normal, _backgroundColor);
        }

        public VisualDataRow AddColumn(string text, double width, TextAlignment align)
        {
            return AddColumn(text, width, -1, VisualDataRow.DEFAULT_FONT_SIZE, 4, align, System.Windows.VerticalAlignment.Center, FontWeights.Normal, _backgroundColor);
        }

        public VisualDataRow AddColumn(string text, double width, TextAlignment align, FontWeight weight)
        {
            return AddColumn(text, width, -1, VisualDataRow.DEFAULT_FONT_SIZE, 4, align, System.Windows.VerticalAlignment.Center, weight, _backgroundColor);
        }
        public VisualDataRow AddColumn(string text, double width, TextAlignment align, FontWeight weight, Color backgroundcolor)
        {
            return AddColumn(text, width, -1, VisualDataRow.DEFAULT_FONT_SIZE, 4, align, System.Windows.VerticalAlignment.Center, weight, backgroundcolor);
        }

        public VisualDataRow AddColumn(string text, double width, FontWeight weight)
        {
            return AddColumn(text, width, -1, VisualDataRow.DEFAULT_FONT_SIZE, 4, TextAlignment.Center, System.Windows.VerticalAlignment.Center, weight, _backgroundColor);
        }
        public VisualDataRow AddColumn(string text, double width, FontWeight weight, Color backgroundcolor)
        {
            return AddColumn(text, width, -1, VisualDataRow.DEFAULT_FONT_SIZE, 4, TextAlignment.Center, System.Windows.VerticalAlignment.Center, weight, backgroundcolor);
        }
        public VisualDataRow AddColumn(string text, double width, double height, TextAlignment align, FontWeight weight, Color backgroundcolor)
        {
            return AddColumn(text, width, height,VisualDataRow.DEFAULT_FONT_SIZE, 4, align, System.Windows.VerticalAlignment.Center, weight, backgroundcolor);
        }

        /// <summary>
        /// Builds a wrapping TextBlock with a uniform margin of labelmargin on all sides and the
        /// row's font family, then wraps it in a bordered cell.
        /// </summary>
        public VisualDataRow AddColumn(string text, double width, double height, double fontsize, double labelmargin, TextAlignment textalign, System.Windows.VerticalAlignment vertical, FontWeight weight, Color backgroundcolor)
        {
            // Null becomes an empty string, so the TextBlock and TextContent never receive null
            // from this path.
            if (string.IsNullOrEmpty(text)) text = string.Empty;
            var m = new TextBlock()
            {
                FontSize = fontsize,
                FontWeight = weight,
                Text = text,
                Margin = new Thickness(labelmargin),
                TextAlignment = textalign,
                VerticalAlignment = vertical,
                FontFamily = FontFamily,
                TextWrapping = TextWrapping.Wrap,
            };
            AddColumn(m, width,height,backgroundcolor);
            return this;
        }
        /// <summary>
        /// Adds the block as a spring cell with the row colour and leaves the block's own font,
        /// margin and wrapping untouched.
        /// </summary>
        public VisualDataRow AddColumn(TextBlock block)
        {
            return AddColumn(block, -1, -1, _backgroundColor);
        }
        /// <summary>
        /// Overwrites the block's wrapping, font family and font size. The chained assignment also
        /// sets this row's own Margin to 4 each time it is called.
        /// </summary>
        public VisualDataRow AddColumn(TextBlock block, double width)
        {
            block.TextWrapping = TextWrapping.Wrap;
            block.Margin = this.Margin = new Thickness(4);
            block.FontFamily = FontFamily;
            block.FontSize = VisualDataRow.DEFAULT_FONT_SIZE;
            return AddColumn(block, width, -1,_backgroundColor);
        }

        /// <summary>
        /// The Section goes into a new FlowDocument shown in a FlowDocumentScrollViewer with its
        /// vertical scrollbar hidden and content aligned to the top.
        /// </summary>
        public VisualDataRow AddColumn(Section section, double width)
        {
            section.FontFamily = FontFamily;
            section.FontSize = VisualDataRow.DEFAULT_FONT_SIZE;
            var doc = new FlowDocument();
            doc.Blocks.Add(section);
            var viewer = new FlowDocumentScrollViewer();
            viewer.Document = doc;
            viewer.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
            viewer.VerticalContentAlignment = System.Windows.VerticalAlignment.Top;

           // Section cells always use the row background, never a per-column colour. Width -1
           // makes a spring cell, as for text columns.
           var border = new Border() { BorderThickness = this.BorderThickness, BorderBrush = new SolidColorBrush(Colors.Black) , Background =new SolidColorBrush(_backgroundColor) };
           // Cells after the first shift 1 unit left so neighbouring 1-unit borders overlap
           // instead of doubling. They are also raised by 20 units.
           if (this.Children.Count != 0)
            {
                border.Margin = new Thickness(-1, -20, 0, 0);
            }
            if ( width == -1 )
            {
                Spring = true;
            }
            else
            {
                border.Width = width;
            }
           border.Child = viewer;
           //set default height
           if (DefaultHeight != -1 )
           {
               border.Height = DefaultHeight;
           }
           this.Children.Add(border);
           return this;
        }

        /// <summary>
        /// Core cell builder. Height is chosen in order: explicit height, else DefaultHeight, else
        /// none, so the cell sizes to its content.
        /// </summary>
        public VisualDataRow AddColumn(TextBlock block, double width, double height, Color backgroundcolor)
        {
            var border = new Border() { BorderThickness = this.BorderThickness, BorderBrush = new SolidColorBrush(Colors.Black) , Background =new SolidColorBrush(backgroundcolor) };
            if (this.Children.Count != 0)
            { 
                // Same 1-unit overlap as for section cells, with no vertical shift.
                border.Margin = new Thickness(-1, 0, 0, 0);
            }
            // Width stays unset (NaN), which is how AdjustContent later recognises the cell as a
            // spring cell.
            if ( width == -1 )
            {
                Spring = true;
                //We'll adjust this later
            }
            else
            {
                border.Width = width;
            }
            border.Child = block;
            if ( height != -1 )
            {
                border.Height = height;
            }else if ( DefaultHeight != -1 )
            {
                border.Height = DefaultHeight;
            }
            this.Children.Add(border);
            TextContent += block.Text;
            return this;
        }

        /// <summary>
        /// These setters return the row for chaining and change state read only by cells added
        /// after the call.
        /// </summary>
        public VisualDataRow SetBackgroundColor(Color color)
        {
            _backgroundColor = color;
            return this;
        }

        public VisualDataRow SetSpringFineTune(double finetune)
        {
            _springFineTune = finetune;
            return this;
        }

        public VisualDataRow ResetBackgroundColor()
        {
            _backgroundColor = Colors.Transparent;
            return this;
        }

        public VisualDataRow SetFontFamily(string family)
        {
            this.FontFamily = new FontFamily(family);
            return this;
        }

        public VisualDataRow SetBorder(Thickness border)
        {
            this.BorderThickness = border;
            return this;
        }

        public VisualDataRow SetDefaultHeight(double defaultheight)
        {
            DefaultHeight = defaultheight;
            return this;
        }

        /// <summary>
        /// Starts from the row's Width and walks the children in order. Each fixed-width child
        /// reduces delta by its width and lowers borderThickens by its left border. A NaN-width
        /// child gets delta - 20 - borderThickens - fine-tune; since borderThickens is negative,
        /// that adds the borders back. For example, with Width 500, a fixed 100-wide cell with
        /// border 1 and then a spring cell, the spring cell gets 400 - 20 + 1 - 0 = 381. Only
        /// children before a spring cell are subtracted, and two spring cells in a row get the same
        /// width. Width must be set first, or the result is NaN.
        /// </summary>
        public IPrintableItem AdjustContent()
        {
            if (!Spring) return this;

            var delta = this.Width;
            double borderThickens = 0;

            foreach( FrameworkElement e in this.Children )
            {
                
                if(! double.IsNaN(e.Width) )
                {
                    delta -= e.Width;
                    if(e is Border)
                    {
                        borderThickens = borderThickens - ((Border)e).BorderThickness.Left;
                    }
                }
                else
                {
                    e.Width = delta - 20 -  borderThickens - _springFineTune;
                }
            }
            return this;
        }

        /// <summary>
        /// These explicit IPrintableItem members forward straight to the StackPanel's own
        /// properties and methods.
        /// </summary>
        double IPrintableItem.ActualHeight
        {
            get {return  base.ActualHeight; }
        }

        double IPrintableItem.ActualWidth
        {
            get {return  base.ActualWidth; }
        }

        object IPrintableItem.DataContext
        {
            get {return  base.DataContext; }
            set { base.DataContext = value; }
        }

        Thickness IPrintableItem.Margin
        {
            get
            {
                return base.Margin;
            }
            set
            {
                base.Margin = value;
            }
        }

        System.Windows.VerticalAlignment IPrintableItem.VerticalAlignment
        {
            get
            {
                return base.VerticalAlignment;
            }
            set
            {
                base.VerticalAlignment = value;
            }
        }

        System.Windows.HorizontalAlignment IPrintableItem.HorizontalAlignment
        {
            get
            {
                return base.HorizontalAlignment;
            }
            set
            {
                base.HorizontalAlignment = value;
            }
        }

        void IPrintableItem.Measure(System.Windows.Size e)
        {
            base.Measure(e);
        }

        void IPrintableItem.UpdateLayout()
        {
            base.UpdateLayout();
        }
    }

}
