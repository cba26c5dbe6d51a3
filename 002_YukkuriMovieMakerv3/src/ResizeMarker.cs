/*
 * Sizes four corner marker shapes and a dashed outline so that they scale with the product of Zoom
 * and ItemZoom, and setting either property recomputes them at once.
 */
namespace YukkuriMovieMaker_v3
{
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Shapes;

    public partial class ResizeMarker : UserControl
    {
        private double zoom = 1;
        private double itemZoom = 1;
        public double Zoom
        {
            get { return zoom; }
            set { zoom = value; setMarker(); }
        }
        public double ItemZoom
        {
            get { return itemZoom; }
            set { itemZoom = value; setMarker(); }
        }

        public ResizeMarker()
        {
            InitializeComponent();
        }

        /// <summary>
        /// With zoom 2 and itemZoom 1.5, each marker becomes 18 by 18 with stroke 3, and the dashed
        /// outline gets thickness 3 and margin 4.5.
        /// </summary>
        private void setMarker()
        {
            double markerSize = 6;
            List<Shape> elements = new List<Shape>() { markerLB, markerLT, markerRB, markerRT };
            foreach (Shape s in elements)
            {
                double width = markerSize * zoom * itemZoom;
                double strokeThickness = zoom * itemZoom;

                // A zero, negative, NaN or infinite product would be an invalid size, so the
                // marker is collapsed to zero instead, and its Margin is left as it was.
                if (double.IsInfinity(width) || double.IsNaN(width) || double.IsInfinity(strokeThickness) || double.IsNaN(strokeThickness)
                     || width <= 0 || strokeThickness <= 0)
                {
                    s.Width = 0;
                    s.Height = 0;
                    s.StrokeThickness = 0;
                }
                else
                {
                    s.Width = width;
                    s.Height = width;
                    s.StrokeThickness = strokeThickness;
                    s.Margin = new Thickness(0);
                }
            }

            if (!double.IsNaN(1 * zoom * itemZoom) && !double.IsInfinity(1 * zoom * itemZoom) &&
                !double.IsNaN(itemZoom) && !double.IsInfinity(itemZoom))
            {
                dashStroke.StrokeThickness = 1 * zoom * itemZoom;
                dashStroke.Margin = new Thickness((3 * itemZoom));
            }
            else
            {
                dashStroke.StrokeThickness = 0;
                dashStroke.Margin = new Thickness(0);
            }
            // WPF measures dash lengths in multiples of the stroke thickness, so the 4-on, 4-off
            // dashes grow with zoom along with the line.
            dashStroke.StrokeDashArray = new DoubleCollection(new List<double>() { 4, 4 });
        }
    }
}
