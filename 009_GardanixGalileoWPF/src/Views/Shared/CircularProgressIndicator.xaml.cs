using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Gardanix.Galileo.WPF.Views.Shared
{
    /// <summary>
    /// Interaction logic for CircularProgressIndicator.xaml
    /// </summary>
    public partial class CircularProgressIndicator : UserControl
    {
        /// <summary>
        /// Brush for the arc, copied straight onto pathRoot by its change callback.
        /// </summary>
        public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(
            "Stroke",
            typeof(Brush),
            typeof(CircularProgressIndicator),
            new PropertyMetadata(
                null,
                new PropertyChangedCallback(HandleStrokeValueChanged))
            );

        /// <summary>
        /// Defaults to 2.0 and is copied onto pathRoot; it also shrinks Radius so the stroke stays
        /// inside the grid.
        /// </summary>
        public static readonly DependencyProperty StrokeThicknessProperty = DependencyProperty.Register(
            "StrokeThickness",
            typeof(double),
            typeof(CircularProgressIndicator),
            new PropertyMetadata(
                2.0,
                new PropertyChangedCallback(HandleStrokeThicknessValueChanged))
            );

        /// <summary>
        /// Fraction of a full turn, where 1.0 is a complete circle; each change redraws the arc.
        /// </summary>
        public static readonly DependencyProperty PercentageProperty = DependencyProperty.Register(
            "Percentage",
            typeof(double),
            typeof(CircularProgressIndicator),
            new PropertyMetadata(
                0.0,
                new PropertyChangedCallback(HandlePercentageValueChanged))
            );

        public CircularProgressIndicator()
        {
            InitializeComponent();
        }

        private void cpi_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Radius depends on the grid's actual size, so the arc must be rebuilt whenever the
            // control resizes.
            RenderArc();
        }
        
        /// <summary>
        /// Gets the combined top and bottom border thickness of the Circular Progress Indicator corresponds to the vertical components.
        /// </summary>
        private double VerticalBorderThickness
        {
            get { return this.BorderThickness.Top + this.BorderThickness.Bottom; }
        }

        /// <summary>
        /// Gets the combined left and right border thickness of the Circular Progress Indicator corresponds the horizontal components.
        /// </summary>
        private double HorizontalBorderThickness
        {
            get { return this.BorderThickness.Left + this.BorderThickness.Right; }
        }

        public double Radius 
        {
            get
            {
                // Calculate Radius based on these functions
                double r1 = (grid.ActualWidth - StrokeThickness - HorizontalBorderThickness) / 2.0;
                // Half of the smaller usable side keeps the circle inside both dimensions.
                double r2 = (grid.ActualHeight - StrokeThickness - VerticalBorderThickness) / 2.0;
                // The 4 pixel margin is added back to the path size in RenderArc.
                double r = Math.Min(r1, r2) - 4.0;
                return r;
            }
        }

        public double Angle
        {
            get
            {
                // Works out to Percentage * 360, so 0.25 gives 90 degrees and 1.0 gives 360.
                double angle = Percentage * (360 * 100) / 100;
                return angle;
            }
        }

        #region CPI Construction
        /// <summary>
        /// Renders the arc.
        /// </summary>
        public void RenderArc()
        {
            double stopAngle = Angle;
            // Clamped to 0 to 360 so values outside 0 to 1 draw an empty or full ring instead of
            // wrapping.
            if (Angle > 360)
            {
                stopAngle = 360;
            }

            if (Angle < 0)
            {
                stopAngle = 0;
            }

            // Set start end and radius
            Point startPoint = new Point(Radius, 0.0);
            // The point is relative to the circle centre, so it is shifted by Radius to match
            // startPoint, which sits at the top centre (Radius, 0).
            Point endPoint = ComputeCartesianCoordinate(stopAngle, Radius);
            endPoint.X += Radius;
            endPoint.Y += Radius;

            double w = (Radius * 2) + 4;
            double h = (Radius * 2) + 4;

            // A control too small for its stroke yields a non-positive size; the previous geometry
            // is then left as is.
            if (w <= 0 || h <= 0)
            {
                return;
            }

            pathRoot.Width = w;
            pathRoot.Height = h;

            // Past 180 degrees WPF must take the long way round between the two points.
            bool largeArc = stopAngle > 180;

            Size innerSize = new Size(Radius, Radius);
            pathFigure.StartPoint = startPoint;

            // In some cases, start point and end point are the same, this is so you will not see the arc segment
            // Add/subtract 0.1 to the end points to render this arc
            if (Math.Round(startPoint.X, 1) == Math.Round(endPoint.X, 1) && Math.Round(startPoint.Y, 1) == Math.Round(endPoint.Y, 1))
            {
                // At 0 or 360 degrees the end equals the start and WPF would draw nothing, so the
                // end is nudged 0.1 to the left.
                endPoint.X -= 0.1;
            }
            
            arcSegment.Point = endPoint;
            arcSegment.Size = innerSize;
            arcSegment.IsLargeArc = largeArc;
        }

        /// <summary>
        /// Converts the angle and radius into cartesian coordinates.
        /// </summary>
        /// <param name="angle">The angle from the top of the circle.</param>
        /// <param name="radius">The radius to convert.</param>
        /// <returns>The cartesian point on the circle.</returns>
        private Point ComputeCartesianCoordinate(double angle, double radius)
        {
            // PathRoot Segment
            double angleDegree = (Math.PI / 180) * (angle - 90);
            // Subtracting 90 makes 0 degrees point up; with the y axis pointing down, angles run
            // clockwise, e.g. 90 gives (radius, 0), the right edge.
            double x = (radius) * Math.Cos(angleDegree);
            double y = (radius) * Math.Sin(angleDegree);
            return new Point(x, y);
        }
        
        #endregion

        #region Custom Properties

        public Brush Stroke
        {
            get { return (Brush)GetValue(StrokeProperty); }
            set { SetValue(StrokeProperty, value); }
        }

        private static void HandleStrokeValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs args)
        {
            CircularProgressIndicator cpi = d as CircularProgressIndicator;
            if (cpi != null)
            {
                // The arc is drawn by pathRoot, so the brush must be pushed onto it.
                cpi.pathRoot.Stroke = (Brush)args.NewValue;
            }
        }

        public double StrokeThickness
        {
            get { return (double)GetValue(StrokeThicknessProperty); }
            set { SetValue(StrokeThicknessProperty, value); }   
        }

        private static void HandleStrokeThicknessValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs args)
        {
            CircularProgressIndicator cpi = d as CircularProgressIndicator;
            if (cpi != null)
            {
                // Only the drawn stroke width is updated here; the arc is redrawn on the next size
                // or percentage change.
                cpi.pathRoot.StrokeThickness = (double)args.NewValue;
            }
        }

        public double Percentage
        {
            get { return (double)GetValue(PercentageProperty); }
            set { SetValue(PercentageProperty, value); }
        }

        private static void HandlePercentageValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs args)
        {
            CircularProgressIndicator cpi = d as CircularProgressIndicator;
            if (cpi != null)
            {
                // Redrawing on every change keeps the arc in step with bound progress values.
                cpi.RenderArc();
            }
        }
        #endregion



    }
}
