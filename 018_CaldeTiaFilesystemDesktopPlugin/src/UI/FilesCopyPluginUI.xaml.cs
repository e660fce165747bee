/*
 * Shows the disk trees kept in the parent plugin's static config as a checkable tree and writes
 * the checked paths back as the plugin's volatile config. Initialize needs ParentPlugin set first:
 * it deserializes each "Disk " entry into an HItem and adds one root node per disk. Deeper levels
 * are added only when a node is expanded. Apply replaces VolatileConfig with the checked nodes'
 * full paths, which the plugin later walks to build its backup list.
 */
using Selriza.Plugins;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Selriza.WPF;
using Selriza.Windows.Serialization;
using CaldeTia.DataModel.Agents;
using CaldeTia.Filesystem.Desktop.Plugin.Model;
namespace CaldeTia.Filesystem.Desktop.Plugin.UI
{
    public partial class FilesCopyPluginUI : UserControl, IPluginUserInterface
    {
        /// <summary>
        /// Keyed by position in StaticConfig, so non-disk entries leave gaps in the keys.
        /// </summary>
        private Dictionary<Int32, HItem> Dirs = new Dictionary<Int32, HItem>();

        public FilesCopyPluginUI()
        {
            InitializeComponent();
        }

        public FilesCopyPlugin ParentPlugin { get; set; }

        public void Initialize()
        {
            if (ParentPlugin.VolatileConfig == null) {
                ParentPlugin.VolatileConfig = new List<DesktopAgentConfigField>();
            }
            // Starts at -1 so the first StaticConfig entry gets 0; it counts every entry, disk or
            // not.
            int idx = -1;
            this._folderNames.VirtualMode = true;
            this._folderNames.Root.VirtualMode = true;
            // Previously applied paths become the checked set handed to each AddChild call.
            this._folderNames.CheckedItems = ParentPlugin.VolatileConfig.Select(o => o.Value).ToList();

            foreach (var item in ParentPlugin.Settings.StaticConfig) {
                idx++;
                // IndexOf of 0 means the name starts with "Disk ", as the plugin's
                // RefreshConfiguration writes it.
                if (item.Name.IndexOf("Disk ") == 0) {
                    Dirs.Add(idx, Selriza.Windows.Serialization.Xml.FromString<HItem>(item.Value));
                    _folderNames.Root.AddChild(
                        new MetroTreeViewNode()
                        {
                            Name = Dirs[idx].Name,
                            TagObj = Dirs[idx],
                            Index = idx,
                            ImageSource = "/CaldeTia.Filesystem.Desktop.Plugin;component/Images/treeview_datastore_18x18.png"
                        },
                        _folderNames.CheckedItems);
                }
            }
            this._folderNames.Rebind(string.Empty, 300);
        }

        private void AddChildNodes(HItem parent, MetroTreeViewNode parentnode, Int32 collectionkey)
        {
            string Name;
            string image;
            foreach (HItem h in parent.Childs) {
                Name = h.Name;
                image = "/CaldeTia.Filesystem.Desktop.Plugin;component/Images/treeview_" + h.TypeID.ToString() + "_18x18.png";
                var n = parentnode.AddChild(
                    new MetroTreeViewNode()
                    {
                        Name = Name,
                        TagObj = h,
                        Index = collectionkey,
                        ImageSource = image
                    },
                    _folderNames.CheckedItems);
                // Files get no children, so the tree offers nothing to expand under them.
                if (h.TypeID == 1) {
                    n.Items.Clear(); //don't dive
                }
            }
        }

        private void OnFolderExpanded(Selriza.WPF.MetroTreeView sender, MetroTreeViewNode selected)
        {
            HItem parent = (HItem)selected.TagObj;
            // The node's Index carries the disk key down to every descendant.
            this.AddChildNodes(parent, selected, selected.Index);
            this._folderNames.Rebind(string.Empty, 300);
        }

        public ApplyResults Apply()
        {
            List<MetroTreeViewNode> _collection = _folderNames.GetAllCheckedNodes();
            // An empty selection is refused and leaves VolatileConfig as it was.
            if (_collection.Count == 0) {
                return new ApplyResults()
                {
                    Success = false,
                    Message = "Please select at least a folder or a file to enable this plugin."
                };
            }
            // Replaced rather than merged, so unchecked paths drop out.
            ParentPlugin.VolatileConfig = new List<DesktopAgentConfigField>();
            foreach (MetroTreeViewNode node in _collection) {
                ParentPlugin.VolatileConfig.Add(new DesktopAgentConfigField() { Value = node.FullPath });
            }
            return new ApplyResults() { Success = true };
        }

        public System.Windows.Controls.Control ToControl()
        {
            return this;
        }
    }
}
