/*
 * Code-behind for a tree control that shows a MetroTreeViewNode hierarchy in an inner TreeView and
 * re-raises its selection, click, double-click and expansion as events carrying the node. The
 * inner tree is bound to Root.Items, so Root itself is not shown, and LoadNodes and Rebind prepare
 * or replace Root before binding it again. Dependency properties hold the selection colors, the
 * checkbox and virtual-mode switches, and the check mode, and Rebind passes the last two down to
 * the nodes.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using Selriza.Windows.Serialization;

namespace Selriza.WPF
{
    public partial class MetroTreeView : UserControl
    {
        public static readonly DependencyProperty SelectionColorProperty = DependencyProperty.Register("SelectionColor", typeof(System.Windows.Media.Color), typeof(MetroTreeView), new PropertyMetadata(System.Windows.Media.Colors.DarkBlue));
        public static readonly DependencyProperty SelectionTextColorProperty = DependencyProperty.Register("SelectionTextColor", typeof(System.Windows.Media.Color), typeof(MetroTreeView), new PropertyMetadata(System.Windows.Media.Colors.White));
        public static readonly DependencyProperty EnableCheckBoxesProperty = DependencyProperty.Register("EnableCheckBoxes", typeof(bool), typeof(MetroTreeView), new PropertyMetadata(false));
        public static readonly DependencyProperty VirtualModeProperty = DependencyProperty.Register("VirtualMode", typeof(bool), typeof(MetroTreeView), new PropertyMetadata(false));
        /// <summary>
        /// CheckMode starts as Simple, and Rebind pushes it into every node.
        /// </summary>
        public static readonly DependencyProperty CheckModeProperty = DependencyProperty.Register("CheckMode", typeof(MetroTreeViewCheckMode), typeof(MetroTreeView), new PropertyMetadata(MetroTreeViewCheckMode.Simple));

        public event MetroTreeEventHandler SelectionChanged;
        public event MetroTreeEventHandler ItemDoubleClick;
        public event MetroTreeEventHandler ItemClick;
        public event MetroTreeEventHandler NodeExpanded;

        public MetroTreeView()
        {
            this.InitializeComponent();

            // An empty root gives the tree a bound collection before anything is loaded.
            this.Root = new MetroTreeViewNode();
            this._baseTree.ItemsSource = Root.Items;

            this._baseTree.SizeChanged += OnBaseTreeSizeChanged;
            this._baseTree.SelectedItemChanged += OnBaseTreeSelectionChanged;
            this._baseTree.MouseLeftButtonUp += OnBaseTreeClick;
            this._baseTree.MouseDoubleClick += OnBaseTreeMouseDoubleClick;
        }

        /// <summary>
        /// Reports the current selection rather than hit-testing the pointer, and raises nothing
        /// while nothing is selected.
        /// </summary>
        void OnBaseTreeMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (_baseTree.SelectedItem == null)
                return;

            if (this.ItemDoubleClick != null)
                this.ItemDoubleClick(this, (MetroTreeViewNode)this._baseTree.SelectedItem);
        }

        /// <summary>
        /// Same as the double-click handler: the selected node is reported, and a null selection
        /// raises nothing.
        /// </summary>
        void OnBaseTreeClick(object sender, MouseButtonEventArgs e)
        {
            if (_baseTree.SelectedItem == null)
                return;

            if (this.ItemClick != null)
                this.ItemClick(this, (MetroTreeViewNode)this._baseTree.SelectedItem);
        }

        private void OnBaseTreeSelectionChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // NewValue can be null when the selection is cleared, and the null is passed on to
            // subscribers.
            if (SelectionChanged != null)
                this.SelectionChanged(this, (MetroTreeViewNode)e.NewValue);
        }

        public MetroTreeViewNode Root { get; set; }

        public System.Windows.Media.Color SelectionColor
        {
            get { return (System.Windows.Media.Color)GetValue(SelectionColorProperty); }
            set { SetValue(SelectionColorProperty, value); }
        }

        public System.Windows.Media.Color SelectionTextColor
        {
            get { return (System.Windows.Media.Color)GetValue(SelectionTextColorProperty); }
            set { SetValue(SelectionTextColorProperty, value); }
        }

        public bool EnableCheckBoxes
        {
            get { return (bool)GetValue(EnableCheckBoxesProperty); }
            set { SetValue(EnableCheckBoxesProperty, value); }
        }

        public bool VirtualMode
        {
            get { return (bool)GetValue(VirtualModeProperty); }
            set { SetValue(VirtualModeProperty, value); }
        }

        public MetroTreeViewCheckMode CheckMode
        {
            get { return (MetroTreeViewCheckMode)GetValue(CheckModeProperty); }
            set { SetValue(CheckModeProperty, value); }
        }

        /// <summary>
        /// Worked out from EnableCheckBoxes on each read: Visible when it is on, Collapsed when it
        /// is off.
        /// </summary>
        public Visibility CheckBoxesVisibility
        {
            get
            {
                return this.EnableCheckBoxes ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public List<string> CheckedItems { get; set; }

        /// <summary>
        /// Lays out the inner tree, replaces Root with nodes deserialized from the file, applies
        /// the default image and a fixed 250 to Adjust, and then rebinds. Unlike Rebind, it applies
        /// no virtual or check mode.
        /// </summary>
        public virtual void LoadNodes(string filename, string defaultimage)
        {
            _baseTree.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            _baseTree.Arrange(new Rect(this.DesiredSize));

            this.Root = Xml.Load<MetroTreeViewNode>(filename);
            this.Root.SetDefaultImage(defaultimage);
            this.Root.Adjust(250, 0);
            this._baseTree.ItemsSource = this.Root.Items;
        }

        /// <summary>
        /// This flag makes Rebind measure and arrange the inner tree only on its first call.
        /// </summary>
        private bool _resizeDone = false;
        /// <summary>
        /// Reapplies image, width, virtual mode and check mode to the current Root, in that order,
        /// and then rebinds the inner tree to the root's nodes.
        /// </summary>
        public void Rebind(string defaultimage, double width)
        {
            if (!_resizeDone)
            {
                _baseTree.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                _baseTree.Arrange(new Rect(this.DesiredSize));

                _resizeDone = true;
            }

            this.Root.SetDefaultImage(defaultimage);
            this.Root.Adjust(width, 0);
            this.Root.Virtualize(this.VirtualMode);
            this.Root.SetCheckMode(this.CheckMode);
            this._baseTree.ItemsSource = this.Root.Items;
        }

        /// <summary>
        /// Marking the request handled stops it from being processed any further.
        /// </summary>
        private void OnBaseTreeRequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            e.Handled = true;
        }

        private void OnBaseTreeSizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        /// <summary>
        /// Raises NodeExpanded for the expanded node. In virtual mode it fires only for a node
        /// whose single child is the "..." placeholder, and that child is cleared first so the
        /// handler can fill in the real children. Example: a node whose only child is "..." is
        /// emptied and reported, while a node with two children is not reported. With no subscriber
        /// the placeholder stays in place, so a later expansion can still load the node.
        /// </summary>
        private void OnBaseTreeNodeExpanded(object sender, RoutedEventArgs e)
        {
            // The item's Header is expected to be the node itself; any other header type throws
            // here.
            var item = (TreeViewItem)e.OriginalSource;
            var node = (MetroTreeViewNode)item.Header;
            if (NodeExpanded == null)
                return;

            if (VirtualMode)
            {
                if (node.Items.Count == 1 && node.Items[0].Name == "...")
                {
                    node.Items.Clear();
                    this.NodeExpanded(this, node);
                }
            }
            else
                this.NodeExpanded(this, node);
        }

        public void UpdatePermissionsVisibility(string permissionslist)
        {
            // The permissions list is applied starting from Root.
            Root.UpdatePermissionsVisibility(permissionslist);
        }

        private void OnNodeCheckboxChecked(object sender, RoutedEventArgs e)
        {
            if (CheckMode == MetroTreeViewCheckMode.Simple)
            {
            }
        }

        private void OnNodeCheckboxUnchecked(object sender, RoutedEventArgs e)
        {
            if (CheckMode == MetroTreeViewCheckMode.Simple)
            {
            }
        }

        /// <summary>
        /// Returns a new list on each call; the checked state is read from the nodes themselves.
        /// </summary>
        public List<MetroTreeViewNode> GetAllCheckedNodes()
        {
            var result = new List<MetroTreeViewNode>();
            // Starts the recursive collection from the shown nodes into one shared list. Root itself
            // is not shown and turns checked when all its nodes are, so it is not collected.
            foreach (MetroTreeViewNode node in this.Root.Items)
                node.GetAllCheckedNodes(result, true);
            return result;
        }
    }
}
