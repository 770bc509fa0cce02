// Stands in for Syncfusion's library (Syncfusion.DocIO with Syncfusion.OfficeChart): writes a chart
// the callers set up as a Word chart part, through OpenXml's chart classes. The values are kept in
// the part itself (literals), so Word draws the chart without a linked workbook.
using System.Globalization;
using DocumentFormat.OpenXml;
using Syncfusion.Drawing;
using Syncfusion.OfficeChart;
using A = DocumentFormat.OpenXml.Drawing;
using C = DocumentFormat.OpenXml.Drawing.Charts;

namespace Syncfusion.DocIO.DLS;

/// <summary>
/// Lays a chart's data range out as categories and named series, then builds a chart part with one
/// bar, column, line or pie plot whose values are written as literals in the part itself. Build
/// calls Data first, then Series once per series, and Axes for every type but pie. Any other chart
/// type is drawn as a clustered column here, whereas Syncfusion draws many more chart kinds.
/// </summary>
internal static class ChartXml
{
    /// <summary>What kind of chart a chart part read from a file draws.</summary>
    public static OfficeChartType TypeOf(string xml) =>
        xml.Contains("pieChart>") ? OfficeChartType.Pie
        : xml.Contains("lineChart>") ? OfficeChartType.Line_Markers
        : xml.Contains("barDir val=\"bar\"") ? OfficeChartType.Bar_Clustered
        : OfficeChartType.Column_Clustered;

    /// <summary>The categories and the series (name and values) the data range holds: its first row
    /// names the series and its first column the categories, or the other way round with series in rows.</summary>
    public static (List<string> Categories, List<(string Name, List<double> Values)> Series) Data(WChart chart)
    {
        var values = chart.ChartData.Values;
        var range = chart.DataRange ?? (values.Count == 0 ? new(1, 1, 1, 1)
            : new(values.Keys.Min(k => k.Row), values.Keys.Min(k => k.Column), values.Keys.Max(k => k.Row), values.Keys.Max(k => k.Column)));
        var rows = chart.IsSeriesInRows;
        var (first, last, from, to) = rows ? (range.FirstRow, range.LastRow, range.FirstColumn, range.LastColumn)
            : (range.FirstColumn, range.LastColumn, range.FirstRow, range.LastRow);
        object? At(int serie, int category) => values.GetValueOrDefault(rows ? (serie, category) : (category, serie));
        string Text(object? value) => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";

        var categories = Enumerable.Range(from + 1, Math.Max(0, to - from)).Select(c => Text(At(first, c))).ToList();
        var series = Enumerable.Range(first + 1, Math.Max(0, last - first)).Select(s => (Text(At(s, from)),
            Enumerable.Range(from + 1, categories.Count).Select(c => At(s, c) switch
            {
                double d => d,
                var v => double.TryParse(Text(v), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0,
            }).ToList())).ToList();
        return (categories, series);
    }

    public static C.ChartSpace Build(WChart chart)
    {
        var (categories, data) = Data(chart);
        var type = chart.ChartType;
        var series = data.Select((s, i) => Series(chart, i, s.Name, categories, s.Values)).ToList();
        OpenXmlElement plot = type switch
        {
            OfficeChartType.Pie => new C.PieChart(Of([new C.VaryColors { Val = true }, .. series, new C.FirstSliceAngle { Val = 0 }])),
            OfficeChartType.Line_Markers => new C.LineChart(Of([
                new C.Grouping { Val = C.GroupingValues.Standard }, new C.VaryColors { Val = false }, .. series,
                new C.ShowMarker { Val = true }, new C.AxisId { Val = 1 }, new C.AxisId { Val = 2 }])),
            _ => new C.BarChart(Of([
                new C.BarDirection { Val = type == OfficeChartType.Bar_Clustered ? C.BarDirectionValues.Bar : C.BarDirectionValues.Column },
                new C.BarGrouping { Val = C.BarGroupingValues.Clustered }, new C.VaryColors { Val = false }, .. series,
                new C.GapWidth { Val = 150 }, new C.AxisId { Val = 1 }, new C.AxisId { Val = 2 }])),
        };

        var title = chart.HasTitle && chart.ChartTitle.Length > 0;
        var space = new C.ChartSpace(
            new C.EditingLanguage { Val = "en-US" },
            new C.RoundedCorners { Val = false },
            new C.Chart(Of(
                title ? Title(chart.ChartTitle, new ChartText()) : null,
                new C.AutoTitleDeleted { Val = !title },
                new C.PlotArea(Of([new C.Layout(), plot, .. type == OfficeChartType.Pie ? [] : Axes(chart)])),
                chart.HasLegend ? new C.Legend(Of(
                    new C.LegendPosition { Val = chart.Legend.Position == OfficeLegendPosition.Bottom ? C.LegendPositionValues.Bottom : C.LegendPositionValues.Right },
                    new C.Overlay { Val = false },
                    Text(chart.Legend.TextArea))) : null,
                new C.PlotVisibleOnly { Val = true },
                new C.DisplayBlanksAs { Val = C.DisplayBlanksAsValues.Gap })),
            new C.ChartShapeProperties(new A.Outline(chart.ChartArea.Border.LinePattern == OfficeChartLinePattern.None
                ? new A.NoFill() : new A.SolidFill(Rgb(chart.ChartArea.Border.LineColor.IsEmpty ? Color.FromArgb(0xD9, 0xD9, 0xD9) : chart.ChartArea.Border.LineColor)))));
        space.AddNamespaceDeclaration("c", "http://schemas.openxmlformats.org/drawingml/2006/chart");
        space.AddNamespaceDeclaration("a", "http://schemas.openxmlformats.org/drawingml/2006/main");
        space.AddNamespaceDeclaration("r", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
        return space;
    }

    /// <summary>One series: its name, colours, data point colours and labels, then the values by category.</summary>
    private static OpenXmlElement Series(WChart chart, int index, string name, List<string> categories, List<double> values)
    {
        var format = index < chart.Series.Items.Count ? chart.Series.Items[index] : new ChartSerie();
        var serie = format.SerieFormat;
        OpenXmlElement[] head = [new C.Index { Val = (uint)index }, new C.Order { Val = (uint)index }, new C.SeriesText(new C.NumericValue(name))];
        var points = format.DataPoints.Items.Select((p, i) => p.DataFormat.Fill.ForeColor.IsEmpty ? null
            : new C.DataPoint(Of(new C.Index { Val = (uint)i }, Shape(p.DataFormat.Fill.ForeColor, default))));
        var labels = format.DataPoints.DefaultDataPoint.DataLabels.IsPercentage
            ? new C.DataLabels(new C.ShowLegendKey { Val = false }, new C.ShowValue { Val = false }, new C.ShowCategoryName { Val = false },
                new C.ShowSeriesName { Val = false }, new C.ShowPercent { Val = true }, new C.ShowBubbleSize { Val = false })
            : null;
        OpenXmlElement[] tail =
        [
            new C.CategoryAxisData(new C.StringLiteral(Of([new C.PointCount { Val = (uint)categories.Count },
                .. categories.Select((c, i) => new C.StringPoint(new C.NumericValue(c)) { Index = (uint)i })]))),
            new C.Values(new C.NumberLiteral(Of([new C.FormatCode("General"), new C.PointCount { Val = (uint)values.Count },
                .. values.Select((v, i) => new C.NumericPoint(new C.NumericValue(v.ToString(CultureInfo.InvariantCulture))) { Index = (uint)i })]))),
        ];
        return chart.ChartType switch
        {
            OfficeChartType.Pie => new C.PieChartSeries(Of([.. head, .. points, labels, .. tail])),
            OfficeChartType.Line_Markers => new C.LineChartSeries(Of([.. head, Shape(default, serie.LineProperties.LineColor),
                new C.Marker(Of(new C.Symbol { Val = C.MarkerStyleValues.Circle }, new C.Size { Val = 5 },
                    Shape(serie.MarkerBackgroundColor, serie.MarkerForegroundColor))),
                .. points, labels, .. tail, new C.Smooth { Val = false }])),
            _ => new C.BarChartSeries(Of([.. head, Shape(serie.Fill.ForeColor, default), new C.InvertIfNegative { Val = false }, .. points, labels, .. tail])),
        };
    }

    private static IEnumerable<OpenXmlElement> Axes(WChart chart)
    {
        var bar = chart.ChartType == OfficeChartType.Bar_Clustered;
        var category = chart.PrimaryCategoryAxis;
        var value = chart.PrimaryValueAxis;
        yield return new C.CategoryAxis(Of(
            new C.AxisId { Val = 1 }, new C.Scaling(new C.Orientation { Val = C.OrientationValues.MinMax }), new C.Delete { Val = false },
            new C.AxisPosition { Val = bar ? C.AxisPositionValues.Left : C.AxisPositionValues.Bottom },
            category.Title is { Length: > 0 } categoryTitle ? Title(categoryTitle, category.TitleArea) : null,
            new C.MajorTickMark { Val = C.TickMarkValues.Outside }, new C.MinorTickMark { Val = C.TickMarkValues.None },
            new C.TickLabelPosition { Val = C.TickLabelPositionValues.NextTo }, Text(category.Font),
            new C.CrossingAxis { Val = 2 }, new C.Crosses { Val = C.CrossesValues.AutoZero }, new C.AutoLabeled { Val = true },
            new C.LabelAlignment { Val = C.LabelAlignmentValues.Center }, new C.LabelOffset { Val = 100 }));
        yield return new C.ValueAxis(Of(
            new C.AxisId { Val = 2 }, new C.Scaling(new C.Orientation { Val = C.OrientationValues.MinMax }), new C.Delete { Val = false },
            new C.AxisPosition { Val = bar ? C.AxisPositionValues.Bottom : C.AxisPositionValues.Left },
            value.HasMajorGridLines ? new C.MajorGridlines(Of(Shape(default, value.MajorGridLines.LineProperties.LineColor))) : null,
            value.Title is { Length: > 0 } valueTitle ? Title(valueTitle, value.TitleArea) : null,
            new C.NumberingFormat { FormatCode = value.NumberFormat ?? "General", SourceLinked = false },
            new C.MajorTickMark { Val = C.TickMarkValues.Outside }, new C.MinorTickMark { Val = C.TickMarkValues.None },
            new C.TickLabelPosition { Val = C.TickLabelPositionValues.NextTo }, Text(value.Font),
            new C.CrossingAxis { Val = 1 }, new C.Crosses { Val = C.CrossesValues.AutoZero },
            new C.CrossBetween { Val = C.CrossBetweenValues.Between }));
    }

    private static C.Title Title(string text, ChartText font) => new(
        new C.ChartText(new C.RichText(new A.BodyProperties(), new A.ListStyle(), new A.Paragraph(
            new A.ParagraphProperties(Font<A.DefaultRunProperties>(font)),
            new A.Run(Font<A.RunProperties>(font), new A.Text(text))))),
        new C.Overlay { Val = false });

    private static C.TextProperties? Text(ChartText font) => font.FontName is null && font.Size <= 0 ? null
        : new C.TextProperties(new A.BodyProperties(), new A.ListStyle(), new A.Paragraph(
            new A.ParagraphProperties(Font<A.DefaultRunProperties>(font)), new A.EndParagraphRunProperties { Language = "en-US" }));

    private static T Font<T>(ChartText font) where T : A.TextCharacterPropertiesType, new()
    {
        var properties = new T();
        if (font.Size > 0) properties.FontSize = (int)Math.Round(font.Size * 100);
        if (font.FontName is { } name) properties.Append(new A.LatinFont { Typeface = name });
        return properties;
    }

    /// <summary>A fill and an outline colour; an unset colour is left to Word.</summary>
    private static C.ChartShapeProperties? Shape(Color fill, Color line) => fill.IsEmpty && line.IsEmpty ? null
        : new C.ChartShapeProperties(Of(
            fill.IsEmpty ? null : new A.SolidFill(Rgb(fill)),
            line.IsEmpty ? null : new A.Outline(new A.SolidFill(Rgb(line))) { Width = 12700 }));

    private static A.RgbColorModelHex Rgb(Color color) => new() { Val = color.Hex };

    private static IEnumerable<OpenXmlElement> Of(params OpenXmlElement?[] elements) => elements.OfType<OpenXmlElement>();
}
