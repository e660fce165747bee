/*
 * Defines the data types behind a list control's columns: per-cell context, per-column settings
 * and task-column descriptors. Column properties marked XmlAttribute are written as XML attributes
 * by XmlSerializer, and those marked XmlIgnore hold runtime-only objects such as UI elements,
 * brushes, formatters and reflection info. Column.FormatData is the one place a DataItem is built
 * here. It fills the item with the bound object, its UI element and the column, then raises
 * ColumnDataFormat so subscribers can restyle that cell. PreviewColumn extends Column with a brush
 * and a margin. TaskColumn is separate and only carries a text, a selector string and two panels.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Selriza.Reflection;
using System.Windows.Media;
using System.Windows.Documents;
using Selriza.WPF.Interfaces;

namespace Selriza.WPF
{
    /// <summary>
    /// Plain per-cell container with public fields. FormatData fills only Item, InstanceUI and
    /// Column, so the row and column indexes, Value, StringValue and OutInstanceUI keep their
    /// defaults unless a handler sets them.
    /// </summary>
    public class DataItem
    {
        public int RowIndex;
        public int ColumnIndex;
        public Column Column;
        public object Item;
        public bool Value;
        public string StringValue;
        public System.Windows.FrameworkElement InstanceUI;
        public System.Windows.FrameworkElement OutInstanceUI;
    }

    public class Column
    {
        /// <summary>
        /// Raised only from FormatData. With no subscriber, no DataItem is created at all.
        /// </summary>
        public event MetroListColumnDataFormatHandler ColumnDataFormat;

        #region Data Members

        /// <summary>
        /// The header TextBlock is a live UI element, so it is excluded from XML and must be
        /// rebuilt after a column is deserialized.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore()]
        public System.Windows.Controls.TextBlock Header { get; set; }

        [System.Xml.Serialization.XmlIgnore()]
        public System.Windows.Media.Brush SelectionBackgroundColor { get; set; }

        [System.Xml.Serialization.XmlAttribute()]
        public bool Spring { get; set; }

        [System.Xml.Serialization.XmlAttribute()]
        public ResizeMode SizeMode { get; set; }

        [System.Xml.Serialization.XmlAttribute()]
        public int LayoutIndex { get; set; }

        [System.Xml.Serialization.XmlIgnore()]
        public IValueFormatter Formatter { get; set; }

        [System.Xml.Serialization.XmlAttribute()]
        public bool Locked { get; set; }

        [System.Xml.Serialization.XmlIgnore()]
        public IValueIndexer Indexer { get; set; }

        [System.Xml.Serialization.XmlIgnore()]
        public List<string> SourceItems { get; set; }

        [System.Xml.Serialization.XmlAttribute()]
        public string Undefined { get; set; }

        [System.Xml.Serialization.XmlAttribute()]
        public DataType Type { get; set; }

        [System.Xml.Serialization.XmlAttribute()]
        public string Text { get; set; }

        [System.Xml.Serialization.XmlAttribute()]
        public bool FixedSizeImage { get; set; }

        [System.Xml.Serialization.XmlAttribute()]
        public double Width { get; set; }
        [System.Xml.Serialization.XmlAttribute()]
        public double PercentWidth { get; set; }

        [System.Xml.Serialization.XmlAttribute()]
        public string Field { get; set; }

        [System.Xml.Serialization.XmlAttribute()]
        public string SortField { get; set; }

        /// <summary>
        /// Uses SortField when it has text and otherwise falls back to Field. For example, Field
        /// "Name" with SortField "" or null sorts by "Name". It has no setter, so it is not written
        /// to XML.
        /// </summary>
        public string SortBy { get { return string.IsNullOrEmpty(SortField) ? Field : SortField; } }

        [System.Xml.Serialization.XmlAttribute()]
        public string Format { get; set; }

        [System.Xml.Serialization.XmlAttribute()]
        public string ListField { get; set; }

        [System.Xml.Serialization.XmlAttribute()]
        public string TrueFormat { get; set; }

        [System.Xml.Serialization.XmlAttribute()]
        public string FalseFormat { get; set; }

        [System.Xml.Serialization.XmlIgnore()]
        public System.Reflection.PropertyInfo Property { get; set; }

        [System.Xml.Serialization.XmlIgnore()]
        public System.Windows.Controls.StackPanel UIColumn { get; set; }
        #endregion

       /// <summary>
       /// New columns are text-typed, sortable and not resizable. ContentPadding and MaxContentLen
       /// start at int.MinValue and long.MinValue rather than zero. Bool properties not set here,
       /// such as Visible, Ascending and Searchable, start false.
       /// </summary>
       public Column()
        {
            Type = DataType.Text;
            Sortable = true;
            ContentPadding = int.MinValue;
            MaxContentLen = long.MinValue;
            SizeMode = ResizeMode.NoResize;
        }

        [System.Xml.Serialization.XmlAttribute()]
        public bool Ascending { get; set; }

        [System.Xml.Serialization.XmlAttribute()]
        public TextAlignment TextAlign { get; set; }
        [System.Xml.Serialization.XmlAttribute()]
        public bool Sortable { get; set; }

        [System.Xml.Serialization.XmlAttribute()]
        public bool Merged { get; set; }

        [System.Xml.Serialization.XmlAttribute()]
        public bool HideSelection { get; set; }

        [System.Xml.Serialization.XmlAttribute()]
        public int ContentPadding { get; set; }
        [System.Xml.Serialization.XmlAttribute()]
        public bool Visible { get; set; }

        [System.Xml.Serialization.XmlAttribute()]
        public bool AutoAdjust { get; set; }
        

        [System.Xml.Serialization.XmlAttribute()]
        public bool HasTooltip { get; set; }

        [System.Xml.Serialization.XmlAttribute()]
        public bool Searchable { get; set; }

        

        #region Custom Cell Presentation

        /// <summary>
        /// Builds a fresh DataItem per call and passes it to the handlers with this column as
        /// sender. Any changes a handler makes to the item are dropped when the call returns; only
        /// changes to the UI element persist.
        /// </summary>
        internal void FormatData(Object instance, FrameworkElement ui)
        {
            if (ColumnDataFormat != null)
            {
                var item = new DataItem
                {
                    Item = instance,
                    InstanceUI = ui,
                    Column = this
                };

                ColumnDataFormat(this, item);
            }
        }

        /// <summary>
        /// Unlike ContentPadding, this value is XmlIgnore and does not survive serialization, so it
        /// returns to long.MinValue through the constructor.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore()]
        public long MaxContentLen { get; set; }


        #endregion
    }

    /// <summary>
    /// Inherits every Column setting and default through the base constructor. Foreground and
    /// LeftMargin carry neither XmlAttribute nor XmlIgnore.
    /// </summary>
    public class PreviewColumn : Column
    {


        public PreviewColumn()
            : base()
        {
        }

        public Brush Foreground { get; set; }

        public double LeftMargin { get; set; }
    }

    /// <summary>
    /// Text and Selector are written as XML attributes. The two StackPanels are runtime containers
    /// excluded from XML.
    /// </summary>
    public class TaskColumn : IDynamicContentSelector 
    {
   

        [System.Xml.Serialization.XmlAttribute]
        public string Text
        {
            get;
            set;
        }
        #region IDynamicContentSelector Members

        [System.Xml.Serialization.XmlAttribute]
        public string Selector { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public StackPanel HeaderContainer { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public StackPanel DataContainer { get; set; }
        #endregion

    }
}
