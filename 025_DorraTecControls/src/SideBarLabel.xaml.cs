/*
 * A sidebar entry that shows an image and caption for an infrastructure node, a backup set or
 * plain text, with selected and unselected looks played as storyboards. Clicking the label selects
 * it and raises LabelClicked. Clicking the image raises ImageClicked when it has subscribers and
 * otherwise counts as a label click. InvisibleBackground picks the alternate storyboard pair and
 * hides the background rectangle, and AllowReclick lets a selected label raise LabelClicked again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using CaldeTia.DataModel;
using System.Windows.Input;

namespace DorraTec.Controls
{
    public partial class SideBarLabel : UserControl
    {
        /// <summary>
        /// Private backing events let the class test for subscribers and raise them, which the
        /// click handlers need.
        /// </summary>
        private event EventHandler _imageClicked;
        public event EventHandler ImageClicked
        {
            add { _imageClicked += value; }
            remove { _imageClicked -= value; }
        }

        private event EventHandler _labelClicked;
        public event EventHandler LabelClicked
        {
            add { _labelClicked += value; }
            remove { _labelClicked -= value; }
        }
        
        public bool InvisibleBackground;
        public bool AllowReclick;

        public SideBarLabel()
        {
            InitializeComponent();

            // MouseLeftButtonDown bubbles, so a press on the image first reaches OnImageClicked
            // and then this label handler. OnLabelClicked's position check stops that second pass
            // when image subscribers exist.
            MouseLeftButtonDown += OnLabelClicked;
            LabelImage.MouseLeftButtonDown += OnImageClicked;
        }

        public string Text {
            get { return Caption.Text; }
            set { Caption.Text = value; }
        }

        public void SetContent(InfrastructureNode node, bool isselected)
        {
            string imageurl = string.Empty;
            // Technologies not listed leave imageurl empty, and SetContent then collapses the
            // image.
            switch (node.Technology)
            {
                case NodeTechnology.VMWare:
                    imageurl = "pack://application:,,,/DorraTec;component/Images/wmware.png";
                    break;
                case NodeTechnology.HyperV:
                    imageurl = "pack://application:,,,/DorraTec;component/Images/hyperv.png";
                    break;
                case NodeTechnology.SingleMachine:
                    imageurl = "pack://application:,,,/DorraTec;component/Images/SingleMachine.png";
                    break;
            }

            this.SetContent(node.Name, imageurl, isselected, false);
        }

        public void UpdateBackupsetDisplay()
        {
            // Tag must hold a BackupSet. An empty mode clears Source rather than collapsing the
            // image, so the image can return on a later update.
            string mode = this.GetImageMode((BackupSet)Tag);
            if (mode.Length > 0)
                LabelImage.Source = new BitmapImage(new Uri("pack://application:,,,/DorraTec;component/Images/" + mode + ".png"));
            else
                LabelImage.Source = null;
        }

        public void SetContent(BackupSet backup, bool isselected)
        {
            string mode = this.GetImageMode(backup);
            this.SetContent(backup.Name, mode.Length > 0 ? "pack://application:,,,/DorraTec;component/Images/" + mode + ".png" : string.Empty, isselected, false);
        }

        /// <summary>
        /// Returns an image name without extension, e.g. Manual with Error gives
        /// "fail_backup_demand". Other start modes return an empty name, for which the callers
        /// show no image.
        /// </summary>
        private string GetImageMode(BackupSet backup)
        {
            // ASAP with Failed gives "fail_backup_demand", and ContinuousDataProtection with
            // InProgress gives "run_backup". Any other status falls to the idle name of its mode.
            switch (backup.Schedule.StartMode)
            {
                case BackupSetStartMode.ASAP:
                    if (backup.Schedule.Status == BackupOperationResult.Failed)
                        return "fail_backup_demand";
                    else if (backup.Schedule.Status == BackupOperationResult.InProgress)
                        return "run_backup_demand";
                    else
                        return "idle_backup_demand";

                case BackupSetStartMode.ContinuousDataProtection:
                    if (backup.Schedule.Status == BackupOperationResult.Failed)
                        return "fail_backup";
                    else if (backup.Schedule.Status == BackupOperationResult.InProgress)
                        return "run_backup";
                    else
                        return "idle_backup";

                default:
                    return string.Empty;
            }
        }

        public void SetContent(string text, string imageurl, bool isselected, bool invisiblebackground)
        {
            this.IsSelected = isselected;
            this.Caption.Text = text;
            // An empty URL collapses the image instead of trying to build a Uri from an empty
            // string.
            if (imageurl.Length > 0)
                this.LabelImage.Source = new BitmapImage(new Uri(imageurl));
            else
                this.LabelImage.Visibility = Visibility.Collapsed;
            this.InvisibleBackground = invisiblebackground;
            if (invisiblebackground)
                this._backgroundRect.Opacity = 0.0;
        }

        public void SetImageURL(string imagename)
        {
            // Takes a name without extension; for example, "idle_backup" loads
            // Images/idle_backup.png.
            this.LabelImage.Source = new BitmapImage(new Uri("pack://application:,,,/DorraTec;component/Images/" + imagename + ".png"));
        }

        private bool _isSelected = false;
        public bool IsSelected
        {
            get { return this._isSelected; }
            set
            {
                // An unchanged value plays no storyboard.
                if (this._isSelected == value)
                    return;

                this._isSelected = value;
                this.UpdateSelectedState();
            }
        }

        private void OnLabelClicked(object sender, MouseButtonEventArgs e)
        {
            // e is null when OnImageClicked forwards the click. Otherwise, a press within 48
            // pixels of the left edge is left to the image handler while ImageClicked has
            // subscribers.
            if (e != null)
                if (e.GetPosition(this).X < 48 && _imageClicked != null)
                {
                    e.Handled = true;
                    return;
                }

            if (!IsSelected || AllowReclick)
            {
                IsSelected = true;
                // When AllowReclick lets an already selected label through, the setter above
                // returns early, so this call replays the selected storyboard.
                UpdateSelectedState();

                if (_labelClicked != null)
                    _labelClicked(this, null);
            }
        }
        private void UpdateSelectedState()
        {
            // The Alt storyboards are used for labels created with an invisible background.
            if (InvisibleBackground)
            {
                if (this.IsSelected)
                    DorraTec.Helpers.StoryboardRunner.Play((Storyboard)this.Resources["SetSelectedAlt"]);
                else
                    DorraTec.Helpers.StoryboardRunner.Play((Storyboard)this.Resources["SetUnselectedAlt"]);
            }
            else
            {
                if (this.IsSelected)
                    DorraTec.Helpers.StoryboardRunner.Play((Storyboard)this.Resources["SetSelected"]);
                else
                    DorraTec.Helpers.StoryboardRunner.Play((Storyboard)this.Resources["SetUnselected"]);
            }
        }

        private void OnImageClicked(object sender, MouseButtonEventArgs e)
        {
            // With no image subscribers the image acts as part of the label and selects it.
            if (_imageClicked != null)
                _imageClicked(this, null);
            else
                OnLabelClicked(this, null);
        }
    }
}
