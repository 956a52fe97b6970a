// Stand-in for LiveCharts, LiveCharts.Wpf and LiveCharts.Geared (not served by any registry): the
// chart, axes, series and values that MeterUP calls. The chart draws each visible line series as
// a polyline over its values, scaled to the MinValue/MaxValue of the Y axis at ScalesYAt, and
// labels each axis through its LabelFormatter: Y axes at their minimum, middle and maximum, the X
// axis at five slots along the bottom.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LiveCharts
{
    public enum AxisPosition
    {
        LeftBottom,
        RightTop,
    }

    public class SeriesCollection : ObservableCollection<Geared.GLineSeries>
    {
    }
}

namespace LiveCharts.Geared
{
    public class GearedValues<T> : ObservableCollection<T>
    {
        public void AddRange(IEnumerable<T> values)
        {
            foreach (T v in values)
            {
                Items.Add(v);
            }
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }

    public class GLineSeries
    {
        private Visibility visibility = Visibility.Visible;
        private Brush stroke = Brushes.Black;
        internal event Action Changed;
        public string Title { get; set; }
        /// <summary>
        /// LineSmoothness, PointGeometry, PointGeometrySize and Fill are stored but never drawn in
        /// this stub, which joins values with straight segments. LiveCharts uses them to curve the
        /// line, mark each point and fill under it.
        /// </summary>
        public double LineSmoothness { get; set; }
        public double StrokeThickness { get; set; } = 1;
        public Geometry PointGeometry { get; set; }
        public double PointGeometrySize { get; set; }
        public Brush Fill { get; set; }
        public IList Values { get; set; }
        public int ScalesYAt { get; set; }
        public Brush Stroke
        {
            get { return stroke; }
            set { stroke = value; Changed?.Invoke(); }
        }
        public Visibility Visibility
        {
            get { return visibility; }
            set { visibility = value; Changed?.Invoke(); }
        }
    }
}

namespace LiveCharts.Wpf
{
    /// <summary>
    /// Separator settings are kept but draw nothing in this stub. LiveCharts draws an axis
    /// separator as grid lines across the chart.
    /// </summary>
    public class Separator
    {
        public Brush Stroke { get; set; }
        public DoubleCollection StrokeDashArray { get; set; }
        public double StrokeThickness { get; set; }
        public bool IsEnabled { get; set; } = true;
    }

    public class Axis
    {
        public string Title { get; set; }
        public Func<double, string> LabelFormatter { get; set; }
        public AxisPosition Position { get; set; }
        public double FontSize { get; set; }
        public Brush Foreground { get; set; }
        public Separator Separator { get; set; }
        public double MinValue { get; set; } = double.NaN;
        public double MaxValue { get; set; } = double.NaN;
        public Visibility Visibility { get; set; }
    }

    public class CartesianChart : Control
    {
        public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register("Series", typeof(SeriesCollection), typeof(CartesianChart),
            new PropertyMetadata(null, (d, e) => ((CartesianChart)d).watch((SeriesCollection)e.NewValue)));
        public SeriesCollection Series
        {
            get { return (SeriesCollection)GetValue(SeriesProperty); }
            set { SetValue(SeriesProperty, value); }
        }
        public List<Axis> AxisX { get; } = new List<Axis>();
        public List<Axis> AxisY { get; } = new List<Axis>();
        public UserControl DataTooltip { get; set; } = new UserControl();
        public bool Hoverable { get; set; }

        private void watch(SeriesCollection series)
        {
            if (series != null)
            {
                series.CollectionChanged += (s, e) => watch_series(series);
                watch_series(series);
            }
        }
        private void watch_series(SeriesCollection series)
        {
            foreach (Geared.GLineSeries s in series)
            {
                s.Changed -= redraw;
                s.Changed += redraw;
                if (s.Values is INotifyCollectionChanged v)
                {
                    v.CollectionChanged -= values_changed;
                    v.CollectionChanged += values_changed;
                }
            }
            redraw();
        }
        private void values_changed(object sender, NotifyCollectionChangedEventArgs e)
        {
            redraw();
        }
        private void redraw()
        {
            Dispatcher.BeginInvoke(new Action(InvalidateVisual));
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
            if (Series == null)
            {
                return;
            }
            dc.PushClip(new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight)));
            foreach (Geared.GLineSeries s in Series)
            {
                if (s.Visibility != Visibility.Visible || s.Values == null || s.Values.Count < 2 || s.ScalesYAt >= AxisY.Count)
                {
                    continue;
                }
                Axis y = AxisY[s.ScalesYAt];
                double span = y.MaxValue - y.MinValue;
                // With MinValue or MaxValue still NaN the span is not above zero, so this stub
                // leaves the series undrawn. LiveCharts treats a NaN limit as automatic and
                // computes the range from the data.
                if (!(span > 0))
                {
                    continue;
                }
                var geometry = new StreamGeometry();
                using (StreamGeometryContext ctx = geometry.Open())
                {
                    for (int i = 0; i < s.Values.Count; i++)
                    {
                        var p = new Point(i * ActualWidth / (s.Values.Count - 1), (1 - (Convert.ToDouble(s.Values[i]) - y.MinValue) / span) * ActualHeight);
                        if (i == 0) ctx.BeginFigure(p, false, false);
                        else ctx.LineTo(p, true, false);
                    }
                }
                geometry.Freeze();
                dc.DrawGeometry(null, new Pen(s.Stroke, s.StrokeThickness), geometry);
            }
            draw_labels(dc);
            dc.Pop();
        }

        private FormattedText label(Axis axis, double value)
        {
            string text = axis.LabelFormatter != null ? axis.LabelFormatter(value) : value.ToString();
            return new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), axis.FontSize > 0 ? axis.FontSize : 12, axis.Foreground ?? Brushes.Gray, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        }

        private void draw_labels(DrawingContext dc)
        {
            // Axes on the same side are set side by side, the first at the edge.
            double left = 0, right = ActualWidth;
            foreach (Axis y in AxisY)
            {
                if (y.Visibility != Visibility.Visible || !(y.MaxValue > y.MinValue))
                {
                    continue;
                }
                double width = 0;
                for (int k = 0; k <= 2; k++)
                {
                    FormattedText t = label(y, y.MinValue + k * (y.MaxValue - y.MinValue) / 2);
                    double top = Math.Max(0, Math.Min(ActualHeight - t.Height, (1 - k / 2.0) * ActualHeight - t.Height / 2));
                    dc.DrawText(t, new Point(y.Position == AxisPosition.RightTop ? right - t.Width : left, top));
                    width = Math.Max(width, t.Width + 4);
                }
                if (y.Position == AxisPosition.RightTop) right -= width;
                else left += width;
            }

            int slots = 0;
            foreach (Geared.GLineSeries s in Series)
            {
                if (s.Values != null) slots = Math.Max(slots, s.Values.Count);
            }
            if (AxisX.Count == 0 || slots < 2)
            {
                return;
            }
            for (int q = 0; q <= 4; q++)
            {
                int i = q * (slots - 1) / 4;
                FormattedText t = label(AxisX[0], i);
                double x = Math.Max(0, Math.Min(ActualWidth - t.Width, i * ActualWidth / (slots - 1) - t.Width / 2));
                dc.DrawText(t, new Point(x, ActualHeight - t.Height));
            }
        }
    }
}
