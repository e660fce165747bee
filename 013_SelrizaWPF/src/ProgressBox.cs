/*
 * A lookless control that exposes progress-display settings (title, icon text, progress value and
 * maximum, bar width, indeterminate flag, symbol font and three brushes) as dependency properties.
 * It has no logic of its own. The static constructor overrides DefaultStyleKey so WPF looks up the
 * control's default style, and with it the template, by this type. Each CLR property only wraps
 * GetValue/SetValue, so code, bindings and styles all read and write the same dependency property
 * store.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;

namespace Selriza.WPF
{
    public class ProgressBox : Control
    {
        /// <summary>
        /// None of these registrations has a change callback or validation. Progress is therefore
        /// never clamped to Max: for example, Progress 150 with Max 100 is stored as it is.
        /// </summary>
        public static readonly DependencyProperty IconTextProperty = DependencyProperty.Register("IconText", typeof(string), typeof(ProgressBox), new PropertyMetadata(string.Empty, null));
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(ProgressBox), new PropertyMetadata("ProgressBox Title", null));
        public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register("Progress", typeof(double), typeof(ProgressBox), new PropertyMetadata((double)0, null));
        public static readonly DependencyProperty MaxProperty = DependencyProperty.Register("Max", typeof(double), typeof(ProgressBox), new PropertyMetadata((double)100, null));
        public static readonly DependencyProperty ProgressWidthProperty = DependencyProperty.Register("ProgressWidth", typeof(double), typeof(ProgressBox), new PropertyMetadata((double)100, null));
        public static readonly DependencyProperty IsIndeterminateProperty = DependencyProperty.Register("IsIndeterminate", typeof(bool), typeof(ProgressBox), new PropertyMetadata(false, null));
        /// <summary>
        /// This default FontFamily is created once in the metadata and shared by every ProgressBox
        /// that does not set its own.
        /// </summary>
        public static readonly DependencyProperty SymbolsFontFamilyProperty = DependencyProperty.Register("SymbolsFontFamily", typeof(FontFamily), typeof(ProgressBox), new PropertyMetadata(new FontFamily("FontAwesome"), null));
        /// <summary>
        /// The three brush properties default to null until set in code or by a style.
        /// </summary>
        public static readonly DependencyProperty ProgressBorderProperty = DependencyProperty.Register("ProgressBorder", typeof(Brush), typeof(ProgressBox), new PropertyMetadata(null, null));
        public static readonly DependencyProperty ProgressForegroundProperty = DependencyProperty.Register("ProgressForeground", typeof(Brush), typeof(ProgressBox), new PropertyMetadata(null, null));
        public static readonly DependencyProperty ProgressBackgroundProperty = DependencyProperty.Register("ProgressBackground", typeof(Brush), typeof(ProgressBox), new PropertyMetadata(null, null));

        public ProgressBox()
            : base()
        {


        }

        /// <summary>
        /// Without this override the control would pick up the default style keyed to Control
        /// rather than one for ProgressBox.
        /// </summary>
        static ProgressBox()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(ProgressBox), new FrameworkPropertyMetadata(typeof(ProgressBox)));
        }

        public string IconText
        {
            get { return (string)GetValue(ProgressBox.IconTextProperty); }
            set { SetValue(ProgressBox.IconTextProperty, value); }
        }

        public string Title
        {
            get { return (string)GetValue(ProgressBox.TitleProperty); }
            set { SetValue(ProgressBox.TitleProperty, value); }
        }

        public double Progress
        {
            get { return (double)GetValue(ProgressBox.ProgressProperty); }
            set { SetValue(ProgressBox.ProgressProperty, value); }
        }
        public double Max
        {
            get { return (double)GetValue(ProgressBox.MaxProperty); }
            set { SetValue(ProgressBox.MaxProperty, value); }
        }

        public double ProgressWidth
        {
            get { return (double)GetValue(ProgressBox.ProgressWidthProperty); }
            set { SetValue(ProgressBox.ProgressWidthProperty, value); }
        }

        public bool IsIndeterminate
        {
            get { return (bool)GetValue(ProgressBox.IsIndeterminateProperty); }
            set { SetValue(ProgressBox.IsIndeterminateProperty, value); }
        }

        public FontFamily SymbolsFontFamily
        {
            get { return (FontFamily)GetValue(ProgressBox.SymbolsFontFamilyProperty); }
            set { SetValue(ProgressBox.SymbolsFontFamilyProperty, value); }
        }

        public Brush ProgressBorder
        {
            get { return (Brush)GetValue(ProgressBox.ProgressBorderProperty); }
            set { SetValue(ProgressBox.ProgressBorderProperty, value); }
        }
        public Brush ProgressForeground
        {
            get { return (Brush)GetValue(ProgressBox.ProgressForegroundProperty); }
            set { SetValue(ProgressBox.ProgressForegroundProperty, value); }
        }

        public Brush ProgressBackground
        {
            get { return (Brush)GetValue(ProgressBox.ProgressBackgroundProperty); }
            set { SetValue(ProgressBox.ProgressBackgroundProperty, value); }
        }
    }
}
