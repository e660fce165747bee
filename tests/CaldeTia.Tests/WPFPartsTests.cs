/*
 * Checks non-visual logic from the WPF assemblies: tri-state checking of MetroTreeViewNode trees
 * restored from saved paths, splitting an HTML report template into document, page, group and row
 * parts, the all-properties search indexer, and the shared wizard DataBag.
 */
using System.Collections.Generic;
using System.Reflection;
using Selriza.WPF;
using Selriza.WPF.Indexers;
using Selriza.WPF.Interfaces;
using ServerRegistration.Controls;
using Xunit;

namespace CaldeTia.Tests
{
    /// <summary>
    /// The plain logic of the WPF parts (013, 014): these types load on Mono, the controls do not.
    /// </summary>
    public class WPFPartsTests
    {
        [Fact]
        public void TreeNodesRestoreSavedPathsThenCheckAsATriState()
        {
            // FilesCopyPluginUI adds nodes with the saved paths before MetroTreeView.Rebind sets the
            // check mode.
            var saved = new List<string> { @"C:\Users\Docs" };
            var root = new MetroTreeViewNode();
            var disk = root.AddChild(new MetroTreeViewNode { Name = "C:" }, saved);
            var users = disk.AddChild(new MetroTreeViewNode { Name = "Users" }, saved);
            var docs = users.AddChild(new MetroTreeViewNode { Name = "Docs" }, saved);
            var music = users.AddChild(new MetroTreeViewNode { Name = "Music" }, saved);
            // Nodes above the saved path C:\Users\Docs start mixed (null), Docs itself starts
            // checked, and Music, off the path, starts unchecked.
            Assert.Equal(new bool?[] { null, null, true, false }, new[] { disk.Checked, users.Checked, docs.Checked, music.Checked });

            // SetCheckMode is private, so reflection applies Simple mode to the whole tree. The
            // propagation checks below depend on that mode.
            typeof(MetroTreeViewNode).GetMethod("SetCheckMode", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(root, new object[] { MetroTreeViewCheckMode.Simple });
            // Checking Music leaves both children of Users checked, so Users and then C: become
            // checked. Unchecking Users clears Docs and C:. Checking only Docs again makes Users
            // mixed.
            music.Checked = true;
            Assert.True(users.Checked);
            Assert.True(disk.Checked);
            users.Checked = false;
            Assert.False(docs.Checked);
            Assert.False(disk.Checked);
            docs.Checked = true;
            Assert.Null(users.Checked);
        }

        [Fact]
        public void ReportTemplateSplitsPageGroupAndRow()
        {
            // The page section is replaced in the document by a PAGES marker. Inside the page, the
            // group section is removed completely, while the item section leaves an ITEMS marker.
            // Each part that is cut out keeps its own start and end markers.
            var t = ReportTemplate.ParseHTML("<html><!--PAGE--><h1/><!--GROUPS--><h2/><!--/GROUPS--><table><!--ITEMS--><tr/><!--/ITEMS--></table><!--/PAGE--></html>");
            Assert.Equal("<html><!--PAGES--></html>", t.Document);
            Assert.Equal("<!--PAGE--><h1/><table><!--ITEMS--></table><!--/PAGE-->", t.Page);
            Assert.Equal("<!--GROUPS--><h2/><!--/GROUPS-->", t.Group);
            Assert.Equal("<!--ITEMS--><tr/><!--/ITEMS-->", t.Row);
        }

        [Fact]
        public void FullPropertiesIndexerSearchesEveryPropertyValue()
        {
            // The call names only the field "Name", yet the content also holds Host's value.
            var content = new FullPropertiesIndexer().GetIndexContent("Name", new { Name = "srv01", Host = "esx7" });
            Assert.Contains("srv01", content);
            Assert.Contains("esx7", content);
        }

        [Fact]
        public void WizardDataBagIsSharedAndReadsAMissingKeyAsDefault()
        {
            // The steps read "IsQuickMode" before ConfigMode may have set it: not set means not skipped.
            Assert.False(DataBag.Current.Get<bool>("h11-quick"));
            // Setting true and then false shows that a later Set overwrites the key. The key lives
            // on for the rest of the process because DataBag.Current is shared.
            DataBag.Current.Set("h11-quick", true);
            DataBag.Current.Set("h11-quick", false);
            Assert.False(DataBag.Current.Get<bool>("h11-quick"));
            DataBag.Current.Set("h11-quick", true);
            Assert.True(DataBag.Current.Get<bool>("h11-quick"));
        }
    }
}
