// Stand-in for LiveCharts.Wpf's LineSeries and CartesianChart (package not served): the chart
// draws each series' values as a plain polyline (with its fill below), scaled to its size, and
// redraws when the series or their values change. No axes, labels, animation or tooltips.
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Media;
using LiveCharts.Definitions.Series;

namespace LiveCharts.Wpf
{
    public class LineSeries : ISeriesView
    {
        public IChartValues Values { get; set; } = new ChartValues<double>();

        public double LineSmoothness { get; set; }

        public double PointGeometrySize { get; set; }

        public Brush? Stroke { get; set; }

        public Brush? Fill { get; set; }
    }

    public class CartesianChart : FrameworkElement
    {
        public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register(
            nameof(Series), typeof(SeriesCollection), typeof(CartesianChart),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnSeriesChanged));

        private readonly List<INotifyCollectionChanged> _watched = new();

        public SeriesCollection? Series
        {
            get => (SeriesCollection?)GetValue(SeriesProperty);
            set => SetValue(SeriesProperty, value);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
            if (Series is null || ActualWidth <= 0 || ActualHeight <= 0)
            {
                return;
            }

            var all = Series.Select(ValuesOf).ToList();
            var max = all.SelectMany(v => v).DefaultIfEmpty(0).Max();
            if (max <= 0)
            {
                max = 1;
            }

            for (var s = 0; s < Series.Count; s++)
            {
                var values = all[s];
                if (values.Count == 0)
                {
                    continue;
                }
                var stepX = values.Count > 1 ? ActualWidth / (values.Count - 1) : 0;
                var points = values.Select((v, i) => new Point(i * stepX, ActualHeight - v / max * ActualHeight)).ToList();
                var line = Series[s] as LineSeries;

                if (line?.Fill is Brush fill && points.Count > 1)
                {
                    var area = new StreamGeometry();
                    using (var ctx = area.Open())
                    {
                        ctx.BeginFigure(new Point(points[0].X, ActualHeight), true, true);
                        ctx.LineTo(points[0], false, false);
                        ctx.PolyLineTo(points.Skip(1).ToList(), false, false);
                        ctx.LineTo(new Point(points[^1].X, ActualHeight), false, false);
                    }
                    area.Freeze();
                    drawingContext.DrawGeometry(fill, null, area);
                }

                var outline = new StreamGeometry();
                using (var ctx = outline.Open())
                {
                    ctx.BeginFigure(points[0], false, false);
                    ctx.PolyLineTo(points.Skip(1).ToList(), true, false);
                }
                outline.Freeze();
                drawingContext.DrawGeometry(null, new Pen(line?.Stroke ?? Brushes.SteelBlue, 2), outline);
            }
        }

        private static List<double> ValuesOf(ISeriesView series)
        {
            return series.Values?.Cast<object>().Select(v => Convert.ToDouble(v)).ToList() ?? new List<double>();
        }

        private static void OnSeriesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((CartesianChart)d).Watch();
        }

        /// <summary>
        /// Follows the series collection and every series' values, so each change redraws.
        /// </summary>
        private void Watch()
        {
            foreach (var source in _watched)
            {
                source.CollectionChanged -= OnCollectionChanged;
            }
            _watched.Clear();

            if (Series is null)
            {
                return;
            }
            _watched.Add(Series);
            _watched.AddRange(Series.Select(s => s.Values).OfType<INotifyCollectionChanged>());
            foreach (var source in _watched)
            {
                source.CollectionChanged += OnCollectionChanged;
            }
        }

        private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (ReferenceEquals(sender, Series))
                {
                    Watch();
                }
                InvalidateVisual();
            });
        }
    }
}
