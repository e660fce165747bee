using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Selriza.WPF
{
    /// <summary>
    /// This class is used for rendering a collection of Node objects as <see cref="NodeSegment"/>
    /// </summary>
    public class NodeSegmentsContainer : Control
    {
        #region  Variables
        Grid _segmentsContainer = null;
        #endregion

        #region  Constructors

        ///<summary>Constructor</summary>
        public NodeSegmentsContainer()
        {
            this.Segments = new List<Node>();
        }

        ///<summary>Constructor</summary>
        static NodeSegmentsContainer()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(NodeSegmentsContainer), new FrameworkPropertyMetadata(typeof(NodeSegmentsContainer)));
        }

        #endregion

        #region XAML part 

        /// <summary>
        /// This overrider extract the template from the theme xaml file.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _segmentsContainer = (Grid)this.GetTemplateChild("PART_Container");
        }

        #endregion

        #region Public Properties

        public List<Node> Segments { get; set; }
        public double InnerRadius { get; set; }
        public double OuterRadius { get; set; }

        #endregion

        #region Public Methods

        public int Render()
        {
            // Layout must have run and the template must be applied, otherwise no sizes or host
            // Grid exist and nothing is drawn, not even a clear.
            if (_segmentsContainer == null || double.IsNaN(this.ActualWidth) || double.IsNaN(this.ActualHeight) || this.ActualHeight == 0 || this.ActualWidth == 0)
                return 0;

            _segmentsContainer.Children.Clear();
            if (Segments == null || Segments.Count == 0) return 0;

            // The ring is fitted into the smaller side, and InnerRadius and OuterRadius are
            // fractions of that half-size, e.g. 200x100 with 0.5 gives 25.
            var r          = Math.Min(this.ActualWidth, this.ActualHeight) / 2;
            // The centre is truncated to whole pixels.
            var center     = new Point((int)(this.ActualWidth / 2), (int)(this.ActualHeight / 2));

            var innerR     = r * InnerRadius;
            var outerR     = r * OuterRadius;
            var total      = Segments.Sum(x=>x.Value);
            var angle      = 0d;
            var created    = 0;

            // A zero total would make every sweep a division by zero.
            if (total == 0) return 0;

            foreach (var node in Segments)
            {
                // If we have reached the end of the circle, get out
                if (angle >= 360) break;

                // Calculating the radial angle from the numeric value
                double sweepAngle = (double)node.Value * 360.0 / total;
                // Zero-valued nodes get no segment and do not advance the angle.
                if (sweepAngle == 0) continue;

                // Creating and adding the node segment
                var segment = new NodeSegment
                {
                    SweepAngle  = sweepAngle,
                    StartAngle  = angle,
                    InnerRadius = innerR,
                    OuterRadius = outerR,
                    Center = center,
                    Background = node.Color,
                    StrokeThickness = node.StrokeThickness
                };
                _segmentsContainer.Children.Add(segment);

                // Preparing for the next segment
                angle += sweepAngle;
                created++;
            }

            // Counts only the segments actually added, not the nodes in Segments.
            return created;
        }

        #endregion
    }
}
