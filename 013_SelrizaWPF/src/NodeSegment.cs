using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace Selriza.WPF
{
    /// <summary>
    /// A view model class, for updating and storying the view state
    /// </summary>
    public class SegmentViewModel
    {
        public Point S1 { get; set; }
        public Point S2 { get; set; }
        public Point S3 { get; set; }
        public Point S4 { get; set; }
        public Size InnerSize { get; set; }
        public Size OuterSize { get; set; }
        public bool IsLargeArc { get; set; }
    }

    /// <summary>
    /// Note: This class is a control, it is directly consume by <see cref="NodeSegmentsContainer"/> class
    /// </summary>
    public class NodeSegment : Control
    {
        #region Variables

        /// <summary>
        /// Converts degrees to radians for Math.Sin and Math.Cos.
        /// </summary>
        private const double factor = Math.PI / 180.0;
        private Path _shapePath = null;

        #endregion

        #region Constructor

        ///<summary>Constructor</summary>
        public NodeSegment()
        {
            ViewModel = new SegmentViewModel();
            Center = new Point();
        }

        ///<summary>Constructor</summary>
        static NodeSegment()
        {
             DefaultStyleKeyProperty.OverrideMetadata(typeof(NodeSegment), new FrameworkPropertyMetadata(typeof(NodeSegment)));
        }

        #endregion

        #region XAML part & Properties

        /// <summary>
        /// This overrider extract the template from the theme xaml file.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // A template without a Path named PART_Path makes this cast fail or leave null.
            _shapePath = (Path)this.GetTemplateChild("PART_Path");
            Update();
        }

        // Providing dependency property for brush so we can data-bind it
        public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(
            "Stroke",
            typeof(Brush),
            typeof(NodeSegment),
            new PropertyMetadata(null));

        public Brush Stroke
        {
            get{ return (Brush)GetValue(StrokeProperty); }
            set{ SetValue(StrokeProperty, value); }
        }

        /// <summary>
        /// The StrokeThickness property
        /// </summary>      
        public static readonly DependencyProperty StrokeThicknessProperty = DependencyProperty.Register(
            "StrokeThickness",
            typeof(double), 
            typeof(NodeSegment),
            new PropertyMetadata(0.0));

        /// <summary>
        /// The StrokeThickness property
        /// </summary>
        public double StrokeThickness
        {
            get{ return (double)GetValue(StrokeThicknessProperty); }
            set{ SetValue(StrokeThicknessProperty, value); }
        }

        #endregion
       
        #region Public Methods

        public SegmentViewModel ViewModel { get; set; }  
        public double StartAngle { get; set; }
        public double SweepAngle { get; set; }
        public double InnerRadius { get; set; }
        public double OuterRadius { get; set; }      
        public Point Center { get; set; }
        public Point ConnectorPoint { get; set; }
        public double MidPointAngle { get; set; }

        /// <summary>
        /// Needs the template applied first: _shapePath stays null until OnApplyTemplate, and
        /// Update dereferences it.
        /// </summary>
        public void Update()
        {         
            // Calculating the end-angle from given start-angle and sweep-angle
            double startAngle = StartAngle;
            // A full 360 degree sweep is drawn just short of a whole turn so the arc end points stay apart
            double endAngle = StartAngle + Math.Min(SweepAngle, 359.999);

            // Find the connector point by mid angle and inner radius
            MidPointAngle = startAngle + (SweepAngle/2);
            // The label line attaches on the inner edge halfway through the sweep, e.g. start 90
            // and sweep 60 put it at 120 degrees.
            ConnectorPoint = RadialToCartesian(MidPointAngle, InnerRadius, Center);

            // Generating the matching coordinates
            ViewModel.S1 = RadialToCartesian(startAngle, OuterRadius, Center);
            ViewModel.S2 = RadialToCartesian(endAngle,   OuterRadius, Center);
            ViewModel.S3 = RadialToCartesian(endAngle,   InnerRadius, Center);
            ViewModel.S4 = RadialToCartesian(startAngle, InnerRadius, Center);

            // Updating the Size and direction
            ViewModel.InnerSize = new Size(InnerRadius, InnerRadius);
            ViewModel.OuterSize = new Size(OuterRadius, OuterRadius);
            // An arc sweeping over 180 degrees needs the large-arc flag, or the path would draw
            // the shorter arc between the same two end points.
            ViewModel.IsLargeArc = SweepAngle > 180;                                    

            // Resetting the data context
            _shapePath.DataContext = null;
            _shapePath.DataContext = ViewModel;
        }

        #endregion

        #region Private Methods

        private Point RadialToCartesian(double angle, double radius, Point centre)
        {
            // Angles are in degrees with 0 at the centre's +Y (downwards on screen); sin feeds X
            // and cos feeds Y, so angle 90 with radius 10 about (50,50) gives (60,50).
            return new Point
            {
                X = (Math.Sin(angle * factor) * radius + centre.X),
                Y = (Math.Cos(angle * factor) * radius + centre.Y),
            };
        }
        #endregion
    }
}
