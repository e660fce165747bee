/*
 * Models one node of a checkable, XML-serializable tree: each node owns its children in the
 * observable Items collection and points back through Parent, and most operations recurse down
 * through Items. Check state has three values: setting Checked pushes the value down to every
 * descendant, then recomputes each ancestor from its direct children, with null meaning partly
 * checked. AddChild links a node under this one, skips duplicates by Name and Tag, manages the
 * "..." placeholder in virtual mode and seeds the check state from a list of backslash-joined full
 * paths. Changes to Checked and ItemWidth are announced through PropertyChanged.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using Selriza.Windows.Serialization;
using System.Xml.Serialization;

namespace Selriza.WPF
{
    /// <summary>
    /// <para>Represents a single node of a treeview. All treeviews are composed of 1 or more of these nodes.</para>
    /// </summary>
    public class MetroTreeViewNode : INotifyPropertyChanged
    {
        // WPF INPC implementation
        private PropertyChangedEventHandler _PropertyChanged;
        /// <summary>
        /// Custom accessors combine or remove the handler in a compare-and-swap loop, so concurrent
        /// subscribers do not overwrite each other; the loop retries until no other thread replaced
        /// the field between the read and the swap.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                PropertyChangedEventHandler tmpHandler;
                PropertyChangedEventHandler obtainedHandler = _PropertyChanged;

                do
                {
                    tmpHandler = obtainedHandler;
                    PropertyChangedEventHandler newHandler = (PropertyChangedEventHandler)Delegate.Combine(tmpHandler, value);
                    obtainedHandler = System.Threading.Interlocked.CompareExchange<PropertyChangedEventHandler>(ref _PropertyChanged, newHandler, tmpHandler);
                } while (obtainedHandler != tmpHandler);
            }
            remove
            {
                PropertyChangedEventHandler tmpHandler;
                PropertyChangedEventHandler obtainedHandler = _PropertyChanged;

                do
                {
                    tmpHandler = obtainedHandler;
                    PropertyChangedEventHandler newHandler = (PropertyChangedEventHandler)Delegate.Remove(tmpHandler, value);
                    obtainedHandler = System.Threading.Interlocked.CompareExchange<PropertyChangedEventHandler>(ref _PropertyChanged, newHandler, tmpHandler);
                } while (obtainedHandler != tmpHandler);
            }
        }

        #region Constructors
        /// <summary>
        /// Overload
        /// </summary>
        /// <param name="virtualmode"></param>
        public MetroTreeViewNode(bool virtualmode)
        {
            // Both constructors leave the node with no children and Index at -1; VirtualMode and
            // CheckMode are not set here but by Virtualize, SetCheckMode or AddChild.
            Items = new ObservableCollection<MetroTreeViewNode>();
            Index = -1;
        }

        /// <summary>
        /// Constructs a default node.
        /// </summary>
        public MetroTreeViewNode()
        {
            Items = new ObservableCollection<MetroTreeViewNode>();
            Index = -1;
        }
        #endregion

        #region Properties
        [XmlIgnore]
        public double ItemWidth { get; set; }
        [XmlIgnore]
        public double Depth { get; set; }
        [XmlAttribute]
        public string Name { get; set; }
        /// <summary>
        /// Joins names from the nearest ancestors down to this node with backslashes, stopping at
        /// the first ancestor whose Name is null or empty, so an unnamed root is left out: for
        /// unnamed root &gt; A &gt; B, node B gives A\B.
        /// </summary>
        [XmlIgnore]
        public string FullPath
        {
            get
            {
                string ret = this.Name;
                MetroTreeViewNode node = this.Parent;

                for (; node != null; node = node.Parent)
                {
                    if (string.IsNullOrEmpty(node.Name))
                        break;

                    ret = node.Name + "\\" + ret;
                }

                return ret;
            }
        }
        [XmlAttribute]
        public string Tag { get; set; }
        [XmlAttribute]
        public string ImageSource { get; set; }
        [XmlAttribute]
        public string Permissions { get; set; }
        [XmlAttribute]
        public string Method { get; set; }

        private bool? _Checked = false;
        [XmlIgnore]
        public bool? Checked 
        {
            get { return _Checked; }
            // Stores the value first, then propagates it when CheckMode is not None, and raises
            // Checked for this node last, after descendants and ancestors were updated.
            set
            {
                _Checked = value;

                UpdateFullCheckHierarchy();

                if (_PropertyChanged != null)
                    _PropertyChanged(this, new PropertyChangedEventArgs("Checked"));
            }
        }
        [XmlIgnore]
        public int Index { get; set; }
        [XmlIgnore]
        public object TagObj { get; set; }

        /// <summary>
        /// Excluded from XML; in the code here only AddChild assigns it, so nodes read back by
        /// XmlSerializer have no Parent until then.
        /// </summary>
        [XmlIgnore]
        public MetroTreeViewNode Parent { get; set; }
        [XmlIgnore]
        public bool VirtualMode { get; set; }
        [XmlIgnore]
        internal MetroTreeViewCheckMode CheckMode { get; set; }

        public ObservableCollection<MetroTreeViewNode> Items { get; set; }

        public List<string> CheckedItems { get; set; }
        #endregion

        #region Methods
        #region Coding methods
        /// <summary>
        /// Adjusts the <see cref="Selriza.WPF.MetroTreeViewNode.ItemWidth"/> and depth of the node and its child nodes to the specific values.
        /// </summary>
        /// <param name="width"></param>
        /// <param name="depth"></param>
        public void Adjust(double width, double depth)
        {
            Depth = depth;
            // Each level is indented 20 units with 5 more reserved: width 300 at depth 2 gives 300
            // - 5 - 40 = 255, and its children get depth 3, which gives 235.
            ItemWidth = width - 5 - 20 * depth;

            if (_PropertyChanged != null)
                _PropertyChanged(this, new PropertyChangedEventArgs("ItemWidth"));

            depth++;

            foreach (MetroTreeViewNode node in this.Items)
                node.Adjust(width, depth);
        }
        /// <summary>
        /// Sets the <see cref="Selriza.WPF.MetroTreeViewNode.ImageSource"/> for the node and child nodes.
        /// </summary>
        /// <param name="imagesource"></param>
        public void SetDefaultImage(string imagesource)
        {
            // Only fills a missing image; nodes that already have one keep it, but their children
            // are still visited.
            if (string.IsNullOrEmpty(ImageSource) == true)
                ImageSource = imagesource;

            foreach (MetroTreeViewNode node in this.Items)
                node.SetDefaultImage(imagesource);
        }
        /// <summary>
        /// Sets virtualmode for the node.
        /// </summary>
        /// <param name="virtualmode"></param>
        internal void Virtualize(bool virtualmode)
        {
            VirtualMode = virtualmode;
            foreach (MetroTreeViewNode node in Items)
                node.Virtualize(virtualmode);
        }
        /// <summary>
        /// Spreads the mode over the current subtree; AddChild copies VirtualMode to a new child
        /// but not CheckMode.
        /// </summary>
        internal void SetCheckMode(MetroTreeViewCheckMode mode)
        {
            CheckMode = mode;
            foreach (MetroTreeViewNode node in Items)
                node.SetCheckMode(mode);
        }
        internal void UpdatePermissionsVisibility(string permissionslist)
        {
            // Children whose Permissions is set but not found in permissionslist, ignoring case,
            // are removed with their whole subtree; the match is by substring, so a child
            // requiring Adm stays when the list contains Admin.
            for (int i = 0; i < Items.Count; i++)
            {
                if (!string.IsNullOrEmpty(Items[i].Permissions)
                    && permissionslist.IndexOf(Items[i].Permissions, StringComparison.OrdinalIgnoreCase) == -1)
                {
                    Items.RemoveAt(i);
                    // Stepping i back keeps the loop on the element that moved into the removed
                    // slot; children that stay are then filtered recursively.
                    i--;
                    continue;
                }

                Items[i].UpdatePermissionsVisibility(permissionslist);
            }
        }
        #endregion

        #region Structure manipulation
        /// <summary>
        /// Adds a child node to this node. If the child node has the same <see cref="Selriza.WPF.MetroTreeViewNode.Name"/> and <see cref="Selriza.WPF.MetroTreeViewNode.Tag"/> as an existing node, the existing node will be returned without adding the new node.
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public MetroTreeViewNode AddChild(MetroTreeViewNode node)
        {
            return AddChild(node, null);
        }
        public MetroTreeViewNode AddChild(MetroTreeViewNode node, List<string> checkeditems)
        {
            // VirtualMode and Parent are assigned before the duplicate check, so they are set on
            // the passed node even when an existing child is returned instead.
            node.VirtualMode = VirtualMode;
            node.Parent = this;

            foreach (MetroTreeViewNode n in this.Items)
            {
                // A duplicate has equal Name and equal Tag; the existing child is returned
                // unchanged and checkeditems is not applied to it.
                if (n.Name == node.Name && n.Tag == node.Tag)
                    return n;
            }

            if (VirtualMode == true)
            {
                // In virtual mode a lone child named ... is a placeholder; it is dropped when the
                // first real child arrives, and the new node gets its own placeholder.
                if (this.Items.Count == 1 && this.Items[0].Name == "...")
                    this.Items.RemoveAt(0);

                node.Items.Add(new MetroTreeViewNode() { Name = "...", Parent = this });
            }

            // Parent was just set to this, so the new node starts with this node's state; the
            // setter propagates only if the new node's own CheckMode is not None, and at that
            // point the node is not yet in Items.
            if (CheckMode != MetroTreeViewCheckMode.None && node.Parent != null)
                node.Checked = node.Parent.Checked;

            if (checkeditems != null)
            {
                // An entry counts when it equals FullPath or starts with FullPath plus a
                // backslash, so A\Bx does not match node A\B. An exact entry checks the node;
                // entries only for descendants, such as A\B\C, make it null.
                if (checkeditems.Where(e => e == node.FullPath || e.IndexOf(node.FullPath + "\\") == 0).Any())
                {
                    if (checkeditems.Contains(node.FullPath))
                        node.Checked = true;
                    else
                        node.Checked = null;
                }
                else if (CheckMode == MetroTreeViewCheckMode.None)
                    node.Checked = false;
                else
                {
                    // With no matching entry the node takes a definite parent state, but a partly
                    // checked parent gives false rather than null.
                    if (node.Parent == null || node.Parent.Checked == null)
                        node.Checked = false;
                    else
                        node.Checked = node.Parent.Checked;
                }
            }

            this.Items.Add(node);

            return node;
        }
        /// <summary>
        /// Collects all currently checked nodes.
        /// </summary>
        internal void GetAllCheckedNodes(List<MetroTreeViewNode> retnodes, bool hierarchymode)
        {
            // In hierarchy mode a checked node stands for its whole subtree: its children are
            // cleared from the tree itself and not visited, so the call changes the nodes.
            // Otherwise every checked node at any depth is collected, each parent before its
            // children.
            if (Checked != null && Checked.Value == true)
            {
                if (hierarchymode == true)
                {
                    Items.Clear();

                    retnodes.Add(this);

                    return;
                }
                else
                    retnodes.Add(this);
            }

            foreach (MetroTreeViewNode node in Items)
                node.GetAllCheckedNodes(retnodes, hierarchymode);
        }
        #endregion

        #region Checking methods
        private void UpdateFullCheckHierarchy()
        {
            if (CheckMode == MetroTreeViewCheckMode.None)
                return;

            // Descendants take the new value through UpdateCheckState, which writes the field
            // directly, so they do not each trigger an ancestor recalculation; ancestors are
            // recomputed once afterwards through Parent.
            foreach (MetroTreeViewNode node in Items)
                node.UpdateCheckState(_Checked);

            if(Parent != null)
                Parent.UpdateParentCheckHierarchy();
        }
        private void UpdateCheckState(bool? state)
        {
            // Bypasses the public setter and notifies only after all descendants are updated, so
            // the deepest nodes raise Checked first.
            _Checked = state;

            foreach (MetroTreeViewNode node in Items)
                node.UpdateCheckState(state);

            if (_PropertyChanged != null)
                _PropertyChanged(this, new PropertyChangedEventArgs("Checked"));
        }
        /// <summary>
        /// Recomputes this node from its direct children, then repeats up to the root. Only
        /// children that are exactly true count, and any null child makes the node null. With 3 children, 2
        /// true and 1 null gives null. With no children the count is 0, so the node becomes false.
        /// </summary>
        private void UpdateParentCheckHierarchy()
        {
            // numchecked starts at the child count and drops by one for each child that is not
            // exactly true.
            int numchecked = Items.Count;
            bool anyindeterminate = false;

            foreach (MetroTreeViewNode node in Items)
            {
                if (node.Checked != null && node.Checked.Value == true)
                    continue;

                if (node.Checked == null)
                    anyindeterminate = true;

                --numchecked;
            }

            // All children false gives false, and any shortfall gives null: three children with
            // one true and two false leave numchecked at 1, below 3, so null.
            if (numchecked == 0 && !anyindeterminate)
                _Checked = false;
            else if (numchecked < Items.Count)
                _Checked = null;
            else
                _Checked = true;

            if (_PropertyChanged != null)
                _PropertyChanged(this, new PropertyChangedEventArgs("Checked"));

            if (Parent != null)
                Parent.UpdateParentCheckHierarchy();
        }
        #endregion
        #endregion
    }
}
