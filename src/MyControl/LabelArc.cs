/*
 * A label that, after its normal rendering, draws a rounded rectangle (corner radius 5) over its
 * whole area, filled with translucent white and outlined in 1 px gray.
 */
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;

namespace MyControl
{
    class LabelArc : Label
    {
        protected override void OnRender(System.Windows.Media.DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            var rectColor = new SolidColorBrush(Color.FromArgb(50, 255, 255, 255));
            var rectPen = new Pen(Brushes.Gray, 1);
            drawingContext.DrawRoundedRectangle(rectColor, rectPen, new Rect(0, 0, ActualWidth, ActualHeight), 5, 5);

        }
    }
}
