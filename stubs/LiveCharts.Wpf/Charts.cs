// Stand-in for LiveCharts.Wpf's LineSeries and CartesianChart (package not served): the chart holds
// the series it is bound to and draws nothing (charts are not rebuilt here).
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
            nameof(Series), typeof(SeriesCollection), typeof(CartesianChart));

        public SeriesCollection? Series
        {
            get => (SeriesCollection?)GetValue(SeriesProperty);
            set => SetValue(SeriesProperty, value);
        }
    }
}
