/*
 * Manages a row of MenuLabel tabs and the view shown for the selected one, switching views through
 * two stacked content hosts and a storyboard. A selection made by click, SelectedIndex,
 * SelectedKey or MoveTo deselects the old label and marks the new one. It then asks
 * AttachedViewInstanceRequired subscribers for a view if the label has none and raises
 * SelectedIndexChanged. Next it puts the view in _switchContent and plays ShowNewContent, and on
 * completion the view moves into _mainContent and its initial data is requested.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using DorraTec.Controls.Contents;

namespace DorraTec.Controls
{
    public partial class PagesContainer : UserControl
    {
        public event EventHandler SelectedIndexChanged;
        public event EventHandler AttachedViewInstanceRequired;

        /// <summary>
        /// -1 means no tab is selected; Clear and MoveTo set it back to -1.
        /// </summary>
        private int _selectedIndex = -1;

        public PagesContainer()
        {
            // Hooking OnSwitchCompleted to ShowNewContent means every switch started by
            // SwitchContents ends by moving the incoming view into _mainContent.
            InitializeComponent();

            ((Storyboard)this.Resources["ShowNewContent"]).Completed += new EventHandler(OnSwitchCompleted);
        }

        internal void Clear()
        {
            this._switchContent.Child = null;
            this._mainContent.Child = null;
            this._selectedIndex = -1;
            // The labels' references to their views are dropped before the labels are removed.
            foreach (MenuLabel tab in this._commandsContainer.Children)
                tab.AttachedView = null;
            this._commandsContainer.Children.Clear();
        }
        public void SetTabText(int index, string title)
        {
            ((MenuLabel)this._commandsContainer.Children[index]).Caption = title;
        }
        public void AddTab(string title, string key)
        {
            MenuLabel newtab = new MenuLabel();
            newtab.Caption = title;
            newtab.Key = key;
            newtab.Selected = false;
            // Tag keeps the index the label is added at, and the click handler turns it back into
            // SelectedIndex; for example, the third tab added gets 2.
            newtab.Tag = this._commandsContainer.Children.Count;
            newtab.MouseLeftButtonDown += OnMouseLeftButtonDown;

            this._commandsContainer.Children.Add(newtab);
        }
        public int TabsCount { get { return this._commandsContainer.Children.Count; } }

        public int SelectedIndex
        {
            get { return this._selectedIndex; }
            set
            {   
                // Any exception in this block, such as an index outside the tab list, is caught by
                // the empty catch below. By then _selectedIndex may already hold the new value.
                try
                {
                    if (this._selectedIndex == value)
                        return;

                    bool create = false;
                    if (this._selectedIndex != -1)
                        ((MenuLabel)this._commandsContainer.Children[this._selectedIndex]).Selected = false;

                    this._selectedIndex = value;
                    MenuLabel current = ((MenuLabel)this._commandsContainer.Children[this._selectedIndex]);
                    current.Selected = true;

                    // The label is the sender, so a handler can assign its AttachedView. create
                    // marks the view as new, so Display runs only for a view shown before.
                    if (current.AttachedView == null)
                    {
                        create = true;
                        if (this.AttachedViewInstanceRequired != null)
                            this.AttachedViewInstanceRequired(current, null);
                    }

                    if (this.SelectedIndexChanged != null)
                        this.SelectedIndexChanged(this, null);

                    if (current.AttachedView != null)
                    {
                        // A view already in _mainContent, as when MoveTo reselects the current
                        // tab, is taken out first because an element can have only one parent.
                        if (this._mainContent.Child == current.AttachedView)
                            this._mainContent.Child = null;
                        this._switchContent.Child = current.AttachedView;
                        // The view must implement INavingatingContentControl or this cast throws.
                        if (!create)
                            ((INavingatingContentControl)current.AttachedView).Display();

                        this.SwitchContents();
                    }
                }
                catch { }
            }
        }
        public string SelectedKey
        {
            get
            {
                // A selection is needed here, since -1 is not a valid child index.
                return ((MenuLabel)this._commandsContainer.Children[this._selectedIndex]).Key;
            }
            set
            {
                // Selects the first label with a matching key; an unknown key leaves the selection
                // unchanged.
                for (int i = 0; i < this._commandsContainer.Children.Count; i++)
                    if (((MenuLabel)this._commandsContainer.Children[i]).Key == value)
                    {
                        this.SelectedIndex = i;
                        return;
                    }
            }
        }
        
        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.SelectedIndex = (int)((MenuLabel)sender).Tag;
        }

        private void SwitchContents()
        {
            // The incoming view starts fully visible and the current one transparent;
            // OnSwitchCompleted then swaps the hosts.
            this._switchContent.Opacity = 1.0;
            this._switchContent.Visibility = Visibility.Visible;
            this._mainContent.Opacity = 0.0;

            Helpers.StoryboardRunner.Play((Storyboard)this.Resources["ShowNewContent"]);
        }
        private void OnSwitchCompleted(object sender, EventArgs e)
        {
            // The view passes from _switchContent to _mainContent, so the same element never sits
            // in both hosts.
            UserControl attached = (UserControl)this._switchContent.Child;

            this._switchContent.Child = null;
            this._switchContent.Opacity = 0.0;
            this._switchContent.Visibility = Visibility.Collapsed;

            this._mainContent.Child = attached;
            this._mainContent.Opacity = 1.0;
            this._mainContent.Visibility = Visibility.Visible;

            // The view must implement IAsyncContentControl, and its data is requested only after
            // the switch completes.
            if (attached == null)
                return;

            ((IAsyncContentControl)attached).GetInitialData();
        }


        internal void MoveTo(int newindex)
        {
            if (this._selectedIndex != -1)
                ((MenuLabel)this._commandsContainer.Children[this._selectedIndex]).Selected = false;
            // Resetting to -1 gets past the setter's same-index check, so MoveTo(2) while tab 2 is
            // selected still redisplays its view and reloads its data.
            this._selectedIndex = -1;
            this.SelectedIndex = newindex;
        }

        internal void Refresh()
        {
            // During a switch the view is still in _switchContent and _mainContent is empty, so
            // data is requested from whichever host holds it.
            if (this._mainContent.Child == null)
                ((IAsyncContentControl)this._switchContent.Child).GetInitialData();
            else
                ((IAsyncContentControl)this._mainContent.Child).GetInitialData();
        }
    }
}
