// Stands in for Syncfusion's library (Syncfusion.OfficeChart): a chart's data, series formats,
// legend and axes as the callers set them. ChartXml.cs writes them as a chart part.
using Syncfusion.Drawing;

namespace Syncfusion.OfficeChart;

public enum OfficeChartType { Column_Clustered, Bar_Clustered, Line_Markers, Pie }
public enum OfficeChartLinePattern { Solid, None }
public enum OfficeLegendPosition { Right, Bottom }

/// <summary>The chart's own sheet: values by one-based row and column.</summary>
public sealed class ChartData
{
    internal readonly Dictionary<(int Row, int Column), object> Values = [];
    public void SetValue(int row, int column, object value) => Values[(row, column)] = value;
    public ChartDataRange this[int firstRow, int firstColumn, int lastRow, int lastColumn] => new(firstRow, firstColumn, lastRow, lastColumn);
}

public sealed record ChartDataRange(int FirstRow, int FirstColumn, int LastRow, int LastColumn);

/// <summary>Series formats by index, made as they are asked for; their data comes from the range.</summary>
public sealed class ChartSeries
{
    internal readonly List<ChartSerie> Items = [];
    public ChartSerie this[int index] => Grow(Items, index, () => new ChartSerie());

    internal static T Grow<T>(List<T> list, int index, Func<T> make)
    {
        while (list.Count <= index) list.Add(make());
        return list[index];
    }
}

public sealed class ChartSerie
{
    public ChartDataPoints DataPoints { get; } = new();
    public ChartFormat SerieFormat { get; } = new();
}

public sealed class ChartDataPoints
{
    internal readonly List<ChartDataPoint> Items = [];
    public ChartDataPoint this[int index] => ChartSeries.Grow(Items, index, () => new ChartDataPoint());
    public ChartDataPoint DefaultDataPoint { get; } = new();
}

public sealed class ChartDataPoint
{
    public ChartFormat DataFormat { get; } = new();
    public ChartDataLabels DataLabels { get; } = new();
}

public sealed class ChartDataLabels
{
    public bool IsPercentage { get; set; }
}

/// <summary>Fill, line and marker colours of a series, a data point or grid lines.</summary>
public sealed class ChartFormat
{
    public ChartFill Fill { get; } = new();
    public ChartLine LineProperties { get; } = new();
    public Color MarkerBackgroundColor { get; set; }
    public Color MarkerForegroundColor { get; set; }
}

public sealed class ChartFill
{
    public Color ForeColor { get; set; }
}

public sealed class ChartLine
{
    public Color LineColor { get; set; }
    public OfficeChartLinePattern LinePattern { get; set; }
}

public sealed class ChartArea
{
    public ChartLine Border { get; } = new();
}

public sealed class ChartLegend
{
    public OfficeLegendPosition Position { get; set; }
    public ChartText TextArea { get; } = new();
}

public sealed class ChartText
{
    public string? FontName { get; set; }
    public double Size { get; set; }
}

public interface IOfficeChartAxis
{
    ChartText Font { get; }
}

public sealed class ChartAxis : IOfficeChartAxis
{
    public ChartText Font { get; } = new();
    public string? NumberFormat { get; set; }
    public bool HasMajorGridLines { get; set; }
    public ChartFormat MajorGridLines { get; } = new();
    public string? Title { get; set; }
    public ChartText TitleArea { get; } = new();
}
