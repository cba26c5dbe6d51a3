/*
 * A WPF user control that draws one outlined shape (rectangle, ellipse, pentagon, star, triangle
 * or hexagon) into its polygon element, with size and look set by its dependency properties. A
 * change to any of the seven shape properties reruns OnPropertyChanged. That method derives a
 * width and height from Size and Aspect, or from the video dimensions for Background. It then caps
 * the stroke, resizes the control and replaces the polygon's geometry. The polygons are laid out
 * in a size-by-size square and then scaled by width/size and height/size, so Aspect squashes them
 * rather than cropping them.
 */
namespace YukkuriMovieMaker_v3
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Threading;
    using System.Windows.Interop;

    /// <summary>
    /// ShapePlayer.xaml の相互作用ロジック
    /// </summary>
    public partial class ShapePlayer : UserControl
    {
        /// <summary>
        /// Side of the square the shape is laid out in before Aspect shrinks one axis; values above
        /// 4000 are wrapped down in OnPropertyChanged.
        /// </summary>
        public static readonly DependencyProperty SizeProperty = DependencyProperty.Register(nameof(Size), typeof(double), typeof(ShapePlayer), new PropertyMetadata((double)(100)));
        public double Size { get { return (double)GetValue(ShapePlayer.SizeProperty); } set { SetValue(ShapePlayer.SizeProperty, value); } }
        /// <summary>
        /// VideoWidth and VideoHeight are read only when ShapeType is Background, where they take
        /// the place of Size as the box.
        /// </summary>
        public static readonly DependencyProperty VideoWidthProperty = DependencyProperty.Register(nameof(VideoWidth), typeof(double), typeof(ShapePlayer), new PropertyMetadata((double)(0)));
        public double VideoWidth { get { return (double)GetValue(ShapePlayer.VideoWidthProperty); } set { SetValue(ShapePlayer.VideoWidthProperty, value); } }
        public static readonly DependencyProperty VideoHeightProperty = DependencyProperty.Register(nameof(VideoHeight), typeof(double), typeof(ShapePlayer), new PropertyMetadata((double)(0)));
        public double VideoHeight { get { return (double)GetValue(ShapePlayer.VideoHeightProperty); } set { SetValue(ShapePlayer.VideoHeightProperty, value); } }
        /// <summary>
        /// Percentage: positive values shrink the width, negative values shrink the height. For
        /// example, 25 on a Size of 100 gives 75 by 100. The default of 1.0 already narrows the box
        /// to 99.
        /// </summary>
        public static readonly DependencyProperty AspectProperty = DependencyProperty.Register(nameof(Aspect), typeof(double), typeof(ShapePlayer), new PropertyMetadata(1.0));
        public double Aspect { get { return (double)GetValue(ShapePlayer.AspectProperty); } set { SetValue(ShapePlayer.AspectProperty, value); } }
        /// <summary>
        /// Half of the pen width that is actually applied. Width and height of non-Background
        /// shapes never exceed the wrapped Size of at most 4000, so with this default the stroke
        /// always ends up equal to the shorter side.
        /// </summary>
        public static readonly DependencyProperty StrokeThicknessProperty = DependencyProperty.Register(nameof(StrokeThickness), typeof(double), typeof(ShapePlayer), new PropertyMetadata((double)(4000)));
        public double StrokeThickness { get { return (double)GetValue(ShapePlayer.StrokeThicknessProperty); } set { SetValue(ShapePlayer.StrokeThicknessProperty, value); } }
        public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(nameof(Stroke), typeof(System.Windows.Media.Color), typeof(ShapePlayer), new PropertyMetadata(Colors.White));
        public System.Windows.Media.Color Stroke { get { return (System.Windows.Media.Color)GetValue(ShapePlayer.StrokeProperty); } set { SetValue(ShapePlayer.StrokeProperty, value); } }
        public static readonly DependencyProperty ShapeTypeProperty = DependencyProperty.Register(nameof(ShapeType), typeof(ShapeType), typeof(ShapePlayer), new PropertyMetadata(ShapeType.Quadrilateral));
        public ShapeType ShapeType { get { return (ShapeType)GetValue(ShapePlayer.ShapeTypeProperty); } set { SetValue(ShapePlayer.ShapeTypeProperty, value); } }

        public ShapePlayer()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Recomputes size, stroke and geometry from scratch on every relevant change, so the order
        /// in which the properties are set does not matter.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // Filtering by name stops inherited properties, and the Width and Height assignments
            // below, from re-entering the layout.
            switch (e.Property.Name)
            {
                case nameof(Size):
                case nameof(Aspect):
                case nameof(StrokeThickness):
                case nameof(Stroke):
                case nameof(ShapeType):
                case nameof(VideoWidth):
                case nameof(VideoHeight):
                    break;
                default:
                    return;
            }
            // Sizes above 4000 wrap by repeated subtraction: 9000 becomes 5000 and then 1000.
            // Exactly 4000 stays 4000, and negative values pass through unchanged.
            double size = Size;
            while (size > 4000) size -= 4000;

            double width = 0;
            double height = 0;
            double aspect = Aspect;
            // Background snaps Aspect to one of three values: above 99 becomes 100, below -99
            // becomes -100, and anything else becomes 0. The box is therefore the full video
            // frame, unless the aspect is at an extreme, where one side becomes zero.
            if (ShapeType == ShapeType.Background)
            {
                if (aspect > 99)
                    aspect = 100;
                else if (aspect < -99)
                    aspect = -100;
                else
                    aspect = 0;
                width = VideoWidth * (aspect > 0 ? 1 - aspect / 100 : 1);
                height = VideoHeight * (aspect < 0 ? 1 + aspect / 100 : 1);
            }
            else
            {
                // Only one axis is reduced: with Size 100, Aspect -40 gives width 100 and height
                // 60. An Aspect beyond ±100 makes a side negative, which the next check catches.
                width = size * (aspect > 0 ? 1 - aspect / 100 : 1);
                height = size * (aspect < 0 ? 1 + aspect / 100 : 1);
            }
            double strokeThickness = StrokeThickness;
            // A negative, infinite or NaN value on either axis zeroes both sides, so the shape
            // collapses to nothing.
            if (width < 0 || height < 0 || double.IsInfinity(width) || double.IsInfinity(height) || double.IsNaN(width) || double.IsNaN(height))
            {
                width = 0;
                height = 0;
            }
            // The stroke is capped at the shorter side: width 75 and height 100 with the default
            // 4000 gives 75. When width equals height, the else branch picks height, which is the
            // same value.
            if (width < strokeThickness || height < strokeThickness)
            {
                if (width < height)
                {
                    strokeThickness = width;
                }
                else
                {
                    strokeThickness = height;
                }
            }
            this.Width = width;
            this.Height = height;
            this.polygon.Visibility = Visibility.Visible;
            this.polygon.Stroke = new SolidColorBrush(Stroke);
            // WPF centres a pen on the outline, so doubling the value puts strokeThickness inside
            // the geometry. At the cap, that inner half is as wide as the shorter side.
            this.polygon.StrokeThickness = strokeThickness * 2;

            
            // A ShapeType that has no case here leaves the previous Data in place.
            switch (ShapeType)
            {
                case ShapeType.Background:
                case ShapeType.Quadrilateral:
                    {
                        // Background and Quadrilateral draw the same rectangle and differ only in
                        // how width and height were derived above.
                        this.polygon.Data = new RectangleGeometry(new Rect(new System.Windows.Size(width, height)));
                    }
                    break;
                case ShapeType.Circle:
                    {
                        // The ellipse is inscribed in the same width-by-height box, so Aspect
                        // turns the circle into an oval.
                        this.polygon.Data = new EllipseGeometry(new Rect(new System.Windows.Size(width, height)));
                    }
                    break;
                case ShapeType.Pentagon:
                    {
                        // Every coordinate is computed in units of a size-wide square and
                        // multiplied by sizeX = width/size and sizeY = height/size. With Size 100
                        // and Aspect 25 these are 0.75 and 1, which narrows the pentagon to 75
                        // wide.
                        var shape = new PathFigure();
                        //      P2
                        //    P3 P1
                        // P4  P0  P5
                        //0   2x  4x
                        var sizeX = width / size;
                        var sizeY = height / size;
                        var basePoint = size / 2;
                        // h is the drop from the top vertex to the two side vertices, because each
                        // upper edge falls 36° from horizontal. r is the length of those edges and
                        // of every other side. For Size 100, h ≈ 36.33 and r ≈ 61.80.
                        var h = (size / 2) * Math.Tan((36d / 180d) * Math.PI);
                        var r = (size / 2) / Math.Cos((36d / 180d) * Math.PI);
                        // sr and cr are the vertical and horizontal steps down a side at 72° from
                        // horizontal, about 58.78 and 19.10 for Size 100. The bottom vertices
                        // therefore sit at x 19.10 and 80.90, y 95.11, so the pentagon fills the
                        // full width but only about 95% of the height.
                        var sr = r * Math.Sin((72d / 180d) * Math.PI);
                        var cr = r * Math.Cos((72d / 180d) * Math.PI);
                        // The start point is repeated at the end to close the outline. The true
                        // flag makes every segment stroked.
                        //Center top
                        shape.StartPoint = new Point(basePoint * sizeX,0);
                        shape.Segments.Add(new PolyLineSegment(
                            new Point[]
                            {
                                //Left top
                                new Point(0 * sizeX,h * sizeY)
                                ,
                                //Left bottom
                                new Point(cr * sizeX,(h + sr) * sizeY)
                                ,
                                //Right bottom
                                new Point((cr + r) * sizeX,(h + sr) * sizeY)
                                ,
                                //Right top
                                new Point(2 * basePoint * sizeX,h * sizeY)
                                ,
                                //Center top
                                new Point(basePoint * sizeX,0)
                            },
                            true));
                        var geometry = new PathGeometry();
                        geometry.Figures.Add(shape);
                        this.polygon.Data = geometry;
                    }
                    break;
                case ShapeType.Star:
                    {
                        var shape = new PathFigure();
                        var sizeX = width / size;
                        var sizeY = height / size;
                        // The outer tips reuse the pentagon's points, while u, iw, ww and d place
                        // the five notches. For Size 100 the notches fall at about (38.2, 36.3),
                        // (30.9, 58.8), (50.0, 72.7), (69.1, 58.8) and (61.8, 36.3).
                        var basePoint = size / 2;
                        var h = (size / 2) * Math.Tan((36d / 180d) * Math.PI);
                        var r = (size / 2) / Math.Cos((36d / 180d) * Math.PI);
                        var w = r * Math.Sin((72d / 180d) * Math.PI);
                        var cr = r * Math.Cos((72d / 180d) * Math.PI);
                        // u is the horizontal distance of the two upper notches from the centre
                        // line; both notches lie on the same line y = h as the side tips.
                        var u = h * Math.Tan((18d / 180d) * Math.PI);
                        var ww = r * Math.Cos((18d / 180d) * Math.PI);
                        var iw = r * Math.Sin((18d / 180d) * Math.PI);
                        // d lifts the bottom notch above the bottom edge, at that edge's midpoint
                        // r/2 in from the bottom-left tip; for Size 100 this is 22.45 above y
                        // 95.11.
                        var d = (r / 2) * Math.Tan((36d / 180d) * Math.PI);
                        // The points alternate between outer tips and inner notches. Their order
                        // matters, because reordering them makes the outline cross itself.
                        //①
                        shape.StartPoint = new Point(basePoint * sizeX,0);
                        shape.Segments.Add(new PolyLineSegment(
                            new Point[]
                            {
                                //②
                                new Point((basePoint - u)* sizeX,h * sizeY)
                                ,
                                //③
                                new Point(0 * sizeX,h * sizeY)
                                ,
                                //④
                                new Point((basePoint - iw)* sizeX,ww * sizeY)
                                ,
                                //⑤
                                new Point(cr * sizeX,(h + w) * sizeY)
                                ,
                                //⑥
                                new Point((cr + r / 2) * sizeX,(h + w - d) * sizeY)
                                ,
                                //⑦
                                new Point((cr + r) * sizeX,(h + w) * sizeY)
                                ,
                                //⑧
                                new Point((basePoint + iw)* sizeX,ww * sizeY)
                                ,
                                //⑨
                                new Point(2 * basePoint * sizeX,h * sizeY)
                                ,
                                //⑩
                                new Point((basePoint + u)* sizeX,h * sizeY)
                                ,
                                //①
                                new Point(basePoint * sizeX,0)
                            }
                            , true));
                        var geometry = new PathGeometry();
                        geometry.Figures.Add(shape);
                        this.polygon.Data = geometry;
                    }
                    break;
                case ShapeType.Triangle:
                    {
                        var shape = new PathFigure();
                        //  P0
                        //    P1
                        //P0      P0
                        //0     2x
                        var sizeX = width / size;
                        var sizeY = height / size;
                        var basePoint = size / 2;
                        // h ≈ 0.866·size is the height of an equilateral triangle with side size.
                        // With Size 100, the base spans x 0 to 100 at y 86.6, so the lowest 13.4%
                        // of the box stays empty.
                        var h = (size / 2) * Math.Tan((60d / 180d) * Math.PI);
                        shape.StartPoint = new Point(basePoint * sizeX,0);
                        shape.Segments.Add(new PolyLineSegment(
                            new Point[]
                            {
                                new Point(0 * sizeX, h * sizeY)
                                ,
                                new Point(2 * basePoint * sizeX, h * sizeY)
                                ,
                                new Point(basePoint * sizeX,0)
                            },
                            true));
                        var geometry = new PathGeometry();
                        geometry.Figures.Add(shape);
                        this.polygon.Data = geometry;
                    }
                    break;
                case ShapeType.Hexagon:
                    {
                        var shape = new PathFigure();
                        //P2     P3
                        //P1        P4
                        //P0        P5
                        //  P5   P4
                        //0 a      1a
                        var sizeX = width / size;
                        var sizeY = height / size;
                        var basePoint = size / 2;
                        // w and h are the horizontal and vertical offsets of a vertex at 30° on a
                        // circle of radius size/2; with Size 100, w ≈ 43.30 and h = 25.
                        var w = (size / 2) * Math.Cos((30d / 180d) * Math.PI);
                        var h = (size / 2) * Math.Sin((30d / 180d) * Math.PI);
                        // x centres the hexagon horizontally: (100 − 86.60)/2 ≈ 6.70. The vertices
                        // therefore run from x 6.70 to 93.30, while the height spans the full 0 to
                        // 100 and the vertical sides are basePoint long.
                        var x = (size - w * 2) / 2;
                        // The point labels in this list do not match the diagram above. The
                        // coordinates run top, upper-left, lower-left, bottom, lower-right and
                        // upper-right, then return to the top.
                        //P2
                        shape.StartPoint = new Point((x + w) * sizeX,0);
                        shape.Segments.Add(new PolyLineSegment(
                            new Point[]
                            {
                                //P0
                                new Point(x*sizeX,h * sizeY)
                                ,
                                //P3
                                new Point(x * sizeX, (h + basePoint) * sizeY)
                                ,
                                //P4
                                new Point((x+w)*sizeX,(h *2 + basePoint)*sizeY)
                                ,
                                //P5
                                new Point((x+w*2)*sizeX,(h+basePoint)*sizeY)
                                ,
                                //P1
                                new Point((x+w*2)*sizeX,h * sizeY)
                                ,
                                //P2
                                new Point((x+w)*sizeX,0)
                            },
                            true));
                        var geometry = new PathGeometry();
                        geometry.Figures.Add(shape);
                        this.polygon.Data = geometry;
                    }
                    break;
            }
        }
    }
}
