// STAND-IN, not the real library: the LiveCharts 0.9 chart controls (LiveCharts, LiveCharts.Wpf,
// LiveCharts.Defaults, LiveCharts.Configurations) are not served by any registry here. This holds
// only the types and members the desktop app's dashboards use. A chart renderer is not rebuilt:
// the controls keep the series and axes they are given and draw nothing of them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LiveCharts
{
    /// <summary>Where a chart shows its legend.</summary>
    public enum LegendLocation { None, Top, Bottom }

    /// <summary>The series a chart shows.</summary>
    public class SeriesCollection : List<Wpf.Series> { }

    /// <summary>The values of one series.</summary>
    public class ChartValues<T> : List<T>
    {
        public ChartValues() { }
        public ChartValues(IEnumerable<T> values) : base(values) { }
    }

    /// <summary>One plotted value, as handed to a series' label function.</summary>
    public class ChartPoint
    {
        public double X { get; set; }
        public double Y { get; set; }
        /// <summary>Share of the point in its series' total (0 to 1).</summary>
        public double Participation { get; set; }
    }
}

namespace LiveCharts.Defaults
{
    /// <summary>A single plotted number.</summary>
    public class ObservableValue
    {
        public ObservableValue(double value) { Value = value; }
        public double Value { get; set; }
    }
}

namespace LiveCharts.Configurations
{
    public static class Mappers
    {
        /// <summary>A mapper that places each value of type T on the X/Y plane.</summary>
        public static XyMapper<T> Xy<T>() => new XyMapper<T>();
    }

    /// <summary>How a value and its index become an X, a Y and a fill.</summary>
    public class XyMapper<T>
    {
        public Func<T, int, double> XFunction { get; private set; }
        public Func<T, double> YFunction { get; private set; }
        public Func<T, int, Brush> FillFunction { get; private set; }

        public XyMapper<T> X(Func<T, int, double> x) { XFunction = x; return this; }
        public XyMapper<T> Y(Func<T, double> y) { YFunction = y; return this; }
        public XyMapper<T> Fill(Func<T, int, Brush> fill) { FillFunction = fill; return this; }
    }
}

namespace LiveCharts.Wpf
{
    /// <summary>Chart with X and Y axes (columns, rows, lines).</summary>
    public class CartesianChart : Control
    {
        public SeriesCollection Series { get; set; }
        public List<Axis> AxisX { get; } = new List<Axis>();
        public List<Axis> AxisY { get; } = new List<Axis>();
        public LegendLocation LegendLocation { get; set; }
    }

    /// <summary>Pie or, with an inner radius, donut chart.</summary>
    public class PieChart : Control
    {
        public SeriesCollection Series { get; set; }
        public double InnerRadius { get; set; }
        public bool Hoverable { get; set; }
    }

    public class Axis
    {
        public string Title { get; set; }
        public IList<string> Labels { get; set; }
        public double LabelsRotation { get; set; }
        public Func<double, string> LabelFormatter { get; set; }
        public Separator Separator { get; set; } = new Separator();
        public Brush Foreground { get; set; }
        public double FontSize { get; set; }
        /// <summary>NaN lets the axis start at the data's minimum.</summary>
        public double MinValue { get; set; } = double.NaN;
        public bool ShowLabels { get; set; } = true;
    }

    /// <summary>Grid lines of an axis; Step is the distance between them (and between labels).</summary>
    public class Separator
    {
        public double Step { get; set; } = double.NaN;
        public Brush Stroke { get; set; }
        public double StrokeThickness { get; set; }
    }

    /// <summary>What every series holds.</summary>
    public abstract class Series
    {
        public string Title { get; set; }
        public IList Values { get; set; }
        /// <summary>A mapper from LiveCharts.Configurations.Mappers.</summary>
        public object Configuration { get; set; }
        public Brush Fill { get; set; }
        public Brush Stroke { get; set; }
        public double StrokeThickness { get; set; }
        public Brush Foreground { get; set; }
        public double FontSize { get; set; }
        public bool DataLabels { get; set; }
        public Func<ChartPoint, string> LabelPoint { get; set; }
    }

    public class LineSeries : Series
    {
        public Geometry PointGeometry { get; set; }
        public double PointGeometrySize { get; set; }
        public Brush PointForeground { get; set; }
        public double LineSmoothness { get; set; }
    }

    public class ColumnSeries : Series
    {
        public double MaxColumnWidth { get; set; }
    }

    public class StackedColumnSeries : ColumnSeries { }

    public class RowSeries : Series
    {
        public double MaxRowHeigth { get; set; }
        public double RowPadding { get; set; }
    }

    public class PieSeries : Series { }

    public static class DefaultGeometries
    {
        public static readonly Geometry Circle = new EllipseGeometry(new Point(0, 0), 1, 1);
    }
}
