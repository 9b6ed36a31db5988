// Stands in for FontAwesome.WPF: ImageAwesome draws its icon as a simple shape and rotates while Spin is set.
using System;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;

[assembly: XmlnsDefinition("http://schemas.fontawesome.io/icons/", "FontAwesome.WPF")]

namespace FontAwesome.WPF
{
    public class ImageAwesome : FrameworkElement
    {
        private bool _spin;

        /// <summary>
        /// Icon and Spin are plain properties in this stub, while FontAwesome.WPF declares them as
        /// dependency properties, so literal XAML values work but a binding or style setter on them
        /// fails here.
        /// </summary>
        public FontAwesomeIcon Icon { get; set; }

        public bool Spin
        {
            get => _spin;
            set
            {
                _spin = value;
                var rotation = new RotateTransform();
                RenderTransformOrigin = new Point(0.5, 0.5);
                RenderTransform = rotation;
                if (value)
                    rotation.BeginAnimation(RotateTransform.AngleProperty,
                        new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever });
            }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            var radius = Math.Min(ActualWidth, ActualHeight) / 2;
            var center = new Point(ActualWidth / 2, ActualHeight / 2);
            if (Icon == FontAwesomeIcon.Spinner)
            {
                // Eight dots on a circle, fading round it
                for (var i = 0; i < 8; i++)
                {
                    var angle = i * Math.PI / 4;
                    var brush = new SolidColorBrush(Color.FromArgb((byte) (255 - i * 25), 0, 0, 0));
                    drawingContext.DrawEllipse(brush, null,
                        new Point(center.X + Math.Cos(angle) * radius * 0.75, center.Y + Math.Sin(angle) * radius * 0.75),
                        radius * 0.18, radius * 0.18);
                }

                return;
            }

            // Refresh: an open circle with an arrow head at its end
            var arcRadius = radius * 0.7;
            var start = new Point(center.X + arcRadius, center.Y);
            var end = new Point(center.X + arcRadius * 0.5, center.Y - arcRadius * 0.866);
            var arc = new PathFigure(start,
                new[] { new ArcSegment(end, new Size(arcRadius, arcRadius), 0, true, SweepDirection.Clockwise, true) }, false);
            drawingContext.DrawGeometry(null, new Pen(Brushes.Black, radius * 0.2), new PathGeometry(new[] { arc }));
            var head = new PathFigure(new Point(end.X + radius * 0.3, end.Y + radius * 0.17), new[]
            {
                new LineSegment(new Point(end.X + radius * 0.13, end.Y - radius * 0.22), true),
                new LineSegment(new Point(end.X - radius * 0.13, end.Y + radius * 0.22), true)
            }, true);
            drawingContext.DrawGeometry(Brushes.Black, null, new PathGeometry(new[] { head }));
        }
    }
}
