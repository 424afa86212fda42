// Plain stand-in for the LiveCharts charting package (assembly LiveCharts.Wpf), which is not served
// here: the charts keep the axes and series they are given and draw nothing.
using System.Collections;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;

namespace LiveCharts
{
    public enum LegendLocation { None, Top, Bottom, Left, Right }

    public enum AxisPosition { LeftBottom, RightTop }

    public class ChartValues<T> : List<T>
    {
        public ChartValues()
        {
        }

        public ChartValues(IEnumerable<T> values) : base(values)
        {
        }
    }
}

namespace LiveCharts.Wpf
{
    public class Axis
    {
        public string Title { get; set; }
        public AxisPosition Position { get; set; }
        public IList<string> Labels { get; set; }
    }

    public class Series
    {
        public string Title { get; set; }
        public IList Values { get; set; }
        public Brush Fill { get; set; }
    }

    public class LineSeries : Series
    {
        public int ScalesYAt { get; set; }
    }

    public class PieSeries : Series
    {
    }

    public class ColumnSeries : Series
    {
    }

    public class Chart : Control
    {
        /// <summary>
        /// A get-only List here; LiveCharts exposes a settable SeriesCollection.
        /// </summary>
        public List<Series> Series { get; } = new List<Series>();
        public LegendLocation LegendLocation { get; set; }
    }

    public class PieChart : Chart
    {
    }

    public class CartesianChart : Chart
    {
        public List<Axis> AxisX { get; } = new List<Axis>();
        public List<Axis> AxisY { get; } = new List<Axis>();
    }
}
