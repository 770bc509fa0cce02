/*
 * Builds small standalone Word documents for the client's editor, each holding one captioned
 * table, one step grid or one native chart, and returns them as Sfdt. Every Render overload starts
 * from NewDocument, which gives a fresh A4 document with one section. It then adds paragraphs
 * through Text, which is where font, size, colour and weight are set, and numbered captions
 * through Caption. It ends in Sfdt, which round-trips the document through Docx into the editor's
 * JSON model. Input beyond the Max limits is silently dropped with Take, and only empty input
 * throws.
 */
using System.Globalization;
using Syncfusion.DocIO;
using Syncfusion.DocIO.DLS;
using Syncfusion.Drawing;
using Syncfusion.OfficeChart;

namespace Sollanex.Api.Modules.Documents;

/// <summary>
/// Builds whole tables, step sequences and charts as Sfdt for the client's editor. The numbering
/// machinery is the body's own: every caption is a caption paragraph with its number in a bookmark,
/// so renumbering, cross-references and the list of tables treat generated objects like typed ones.
/// Captions are Arial 9.5 in the firm's colours.
/// </summary>
public static class StudyFigures
{
    /// <summary>
    /// Caption appends a 32-character hex GUID to these prefixes, so each caption gets its own
    /// bookmark name while the prefix still marks it as a table or a figure.
    /// </summary>
    public const string TableNumber = "_TzTable_";
    public const string FigureNumber = "_TzFigure_";
    /// <summary>
    /// These limits trim input rather than reject it: a 15-column table keeps its first 12 columns,
    /// and a chart with 8 series keeps its first 6.
    /// </summary>
    public const int MaxColumns = 12;
    public const int MaxRows = 60;
    public const int MaxCategories = 30;
    public const int MaxSeries = 6;
    public const int MaxSteps = 10;

    /// <summary>The standard text width between the margins on A4 (8.27in − 2 × 1in, at 72 points an inch).</summary>
    private const float ContentWidth = 451f;

    private static readonly Color Maroon = Color.FromArgb(114, 23, 35);
    private static readonly Color Ink = Color.FromArgb(28, 28, 30);
    private static readonly Color Muted = Color.FromArgb(110, 110, 115);
    private static readonly Color Charcoal = Color.FromArgb(75, 79, 85);
    private static readonly Color Rule = Color.FromArgb(209, 209, 214);
    private static readonly Color Band = Color.FromArgb(247, 247, 249);

    /// <summary>House series palette — maroon first, then charcoal, the neutrals and dark ink.</summary>
    private static readonly Color[] Palette =
    [
        Maroon,
        Charcoal,
        Color.FromArgb(184, 107, 116),
        Color.FromArgb(154, 157, 163),
        Color.FromArgb(217, 179, 184),
        Color.FromArgb(43, 45, 49),
    ];

    /// <summary>A captioned table; numeric columns right-align like a schedule, the first column stays left.</summary>
    public static string Render(FigureTable table)
    {
        // Cell only ever reads indexes below columns.Count, so row cells beyond the twelfth column
        // are ignored.
        var columns = table.Columns.Take(MaxColumns).ToList();
        if (columns.Count == 0) throw new ArgumentException("A table needs at least one column.");
        using var document = NewDocument(out var section);
        Caption(section, "Table", TableNumber, table.Caption, table.Source, keepWithNext: true);

        var rows = table.Rows.Take(MaxRows).ToList();
        var grid = section.AddTable();
        // The extra row is the header, so a table with no rows still renders as a header-only
        // grid.
        grid.ResetCells(rows.Count + 1, columns.Count);
        // Column 0 is never numeric. Any other column is numeric when at least one row has a
        // non-empty cell and every non-empty cell passes IsNumber. For example, "1,200", "" and
        // "(300)" make a right-aligned column, while "1,200" and "n/a" make a left-aligned one. An
        // all-blank column stays left.
        var numeric = columns.Select((_, c) =>
            c > 0 && rows.Any(r => Cell(r, c).Length > 0) && rows.All(r => Cell(r, c).Length == 0 || IsNumber(Cell(r, c)))).ToList();

        for (var c = 0; c < columns.Count; c++)
        {
            var cell = grid[0, c];
            cell.CellFormat.BackColor = Charcoal;
            var paragraph = cell.AddParagraph();
            Text(paragraph, columns[c], 9.5f, Color.White, bold: true);
            paragraph.ParagraphFormat.HorizontalAlignment = numeric[c] ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        }
        // Marking row 0 as a header lets Word repeat it at the top of each page when the table
        // breaks across pages.
        grid.Rows[0].IsHeader = true;

        for (var r = 0; r < rows.Count; r++)
        {
            for (var c = 0; c < columns.Count; c++)
            {
                var cell = grid[r + 1, c];
                // r counts data rows from zero, so the band falls on the second, fourth and later
                // data rows, and the first data row stays white.
                if (r % 2 == 1) cell.CellFormat.BackColor = Band;
                var paragraph = cell.AddParagraph();
                // Each run comes with a flag, and only the runs flagged as placeholders get the
                // yellow highlight.
                foreach (var (text, placeholder) in Placeholders.Runs(Cell(rows[r], c)))
                {
                    var range = Text(paragraph, text, 9.5f, Ink, bold: false);
                    if (placeholder) range.CharacterFormat.HighlightColor = Color.Yellow;
                }
                paragraph.ParagraphFormat.HorizontalAlignment = numeric[c] ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            }
        }

        grid.TableFormat.Borders.BorderType = BorderStyle.Single;
        grid.TableFormat.Borders.LineWidth = 0.5f;
        grid.TableFormat.Borders.Color = Rule;
        grid.TableFormat.Paddings.All = 4f;
        // The trailing empty paragraph keeps the table from being the body's last element, since a
        // Word section must end with a paragraph.
        section.AddParagraph();
        return Sfdt(document);
    }

    /// <summary>Research steps as a numbered two-column table — a number block beside the step text.</summary>
    public static string Render(FigureSteps steps)
    {
        var items = steps.Items.Take(MaxSteps).ToList();
        if (items.Count == 0) throw new ArgumentException("Steps need at least one step.");
        using var document = NewDocument(out var section);

        var intro = section.AddParagraph();
        intro.ParagraphFormat.BeforeSpacing = 8f;
        intro.ParagraphFormat.AfterSpacing = 6f;
        // KeepFollow holds the intro line on the same page as the first step.
        intro.ParagraphFormat.KeepFollow = true;
        // A blank title becomes "The steps:". Otherwise the trimmed title gets a colon, so
        // "Method" becomes "Method:".
        Text(intro, (string.IsNullOrWhiteSpace(steps.Title) ? "The steps" : steps.Title.Trim()) + ":", 11f, Ink, bold: true);

        var grid = section.AddTable();
        grid.ResetCells(items.Count, 2);
        grid.TableFormat.Borders.BorderType = BorderStyle.None;
        grid.TableFormat.Paddings.All = 6f;
        grid.TableFormat.CellSpacing = 2f;
        for (var i = 0; i < items.Count; i++)
        {
            var number = grid[i, 0];
            // 64 plus 387 is 451 points, which is ContentWidth, so the grid spans the text width
            // exactly.
            number.Width = 64f;
            number.CellFormat.BackColor = Maroon;
            number.CellFormat.VerticalAlignment = VerticalAlignment.Middle;
            var numberText = number.AddParagraph();
            numberText.ParagraphFormat.HorizontalAlignment = HorizontalAlignment.Center;
            // The label is plain text numbered from i + 1, not a Word list, so the first row reads
            // "Step 1".
            Text(numberText, $"Step {i + 1}", 9.5f, Color.White, bold: true);

            var text = grid[i, 1];
            text.Width = 387f;
            text.CellFormat.BackColor = Band;
            text.CellFormat.VerticalAlignment = VerticalAlignment.Middle;
            var textParagraph = text.AddParagraph();
            foreach (var (run, placeholder) in Placeholders.Runs(items[i].Trim()))
            {
                var range = Text(textParagraph, run, 10f, Ink, bold: false);
                if (placeholder) range.CharacterFormat.HighlightColor = Color.Yellow;
            }
        }
        section.AddParagraph();
        return Sfdt(document);
    }

    /// <summary>
    /// A native Word chart (bar, line or pie) with its data embedded in the file, captioned as a
    /// figure, charcoal/maroon house style, centred on the text.
    /// </summary>
    public static string Render(FigureChart chart)
    {
        var categories = chart.Categories.Take(MaxCategories).ToList();
        // A pie shows one series, so only the first series is kept; bar, line and column charts
        // keep up to six.
        var series = chart.Series.Take(chart.Chart == "pie" ? 1 : MaxSeries).ToList();
        if (categories.Count == 0 || series.Count == 0)
            throw new ArgumentException("A chart needs categories and at least one series.");

        using var document = NewDocument(out var section);
        var host = section.AddParagraph();
        host.ParagraphFormat.HorizontalAlignment = HorizontalAlignment.Center;
        host.ParagraphFormat.KeepFollow = true;
        var appended = host.AppendChart(ContentWidth, 250f);
        // Any value other than bar, line or pie, including none, falls back to clustered columns.
        appended.ChartType = chart.Chart switch
        {
            "bar" => OfficeChartType.Bar_Clustered,
            "line" => OfficeChartType.Line_Markers,
            "pie" => OfficeChartType.Pie,
            _ => OfficeChartType.Column_Clustered,
        };

        // The chart's own data, written into Word: the categories (column 1) then one column per series.
        for (var s = 0; s < series.Count; s++) appended.ChartData.SetValue(1, s + 2, series[s].Name);
        // ChartData is one-based. Row 1 holds the series names from column 2 on, and each category
        // fills a row from row 2, with its name in column 1 and one value per series. A short
        // series is padded with 0: with 3 categories and a series of 2 values, its third cell is
        // 0. Values beyond the category count are never written.
        for (var c = 0; c < categories.Count; c++)
        {
            appended.ChartData.SetValue(c + 2, 1, categories[c]);
            for (var s = 0; s < series.Count; s++)
                appended.ChartData.SetValue(c + 2, s + 2, c < series[s].Values.Count ? series[s].Values[c] : 0d);
        }
        // With 3 categories and 2 series, the range runs from cell (1,1) to cell (4,3), which
        // takes in the header row and the category column.
        appended.DataRange = appended.ChartData[1, 1, categories.Count + 1, series.Count + 1];
        // Reading series from columns matches the layout written above, with one column per
        // series.
        appended.IsSeriesInRows = false;

        for (var s = 0; s < series.Count; s++)
        {
            var native = appended.Series[s];
            if (chart.Chart == "pie")
            {
                // One palette colour per wedge; the wedges carry their own percentage labels.
                for (var c = 0; c < categories.Count; c++)
                    native.DataPoints[c].DataFormat.Fill.ForeColor = Palette[c % Palette.Length];
                native.DataPoints.DefaultDataPoint.DataLabels.IsPercentage = true;
            }
            else if (chart.Chart == "line")
            {
                // The line and both marker colours share one palette entry, so each series reads
                // as a single colour.
                native.SerieFormat.LineProperties.LineColor = Palette[s % Palette.Length];
                native.SerieFormat.MarkerBackgroundColor = Palette[s % Palette.Length];
                native.SerieFormat.MarkerForegroundColor = Palette[s % Palette.Length];
            }
            else native.SerieFormat.Fill.ForeColor = Palette[s % Palette.Length];
        }

        // The chart carries no title of its own, because the figure caption added below it plays
        // that role.
        appended.ChartTitle = "";
        appended.OfficeChart.HasTitle = false;
        appended.ChartArea.Border.LinePattern = OfficeChartLinePattern.None;
        // A legend appears for a pie, to name the wedges, or when there are several series. A
        // single bar or line series has none.
        appended.HasLegend = chart.Chart == "pie" || series.Count > 1;
        if (appended.HasLegend)
        {
            appended.Legend.Position = OfficeLegendPosition.Bottom;
            appended.Legend.TextArea.FontName = "Arial";
            appended.Legend.TextArea.Size = 9;
        }
        // A pie has no axes, so axis fonts and the gridlines apply only to the other chart types.
        if (chart.Chart != "pie")
        {
            foreach (var axis in new IOfficeChartAxis[] { appended.PrimaryCategoryAxis, appended.PrimaryValueAxis })
            {
                axis.Font.FontName = "Arial";
                axis.Font.Size = 9;
            }
            // Values on the axis show thousands separators and at most two decimals.
            appended.PrimaryValueAxis.NumberFormat = "#,##0.##";
            appended.PrimaryValueAxis.HasMajorGridLines = true;
            appended.PrimaryValueAxis.MajorGridLines.LineProperties.LineColor = Rule;
            if (!string.IsNullOrWhiteSpace(chart.Unit))
            {
                appended.PrimaryValueAxis.Title = chart.Unit.Trim();
                appended.PrimaryValueAxis.TitleArea.FontName = "Arial";
                appended.PrimaryValueAxis.TitleArea.Size = 9;
            }
        }

        // Passing false places the caption under the chart, centred, with 4pt before it and 10pt
        // after.
        Caption(section, "Figure", FigureNumber, chart.Caption, chart.Source, keepWithNext: false);
        section.AddParagraph();
        return Sfdt(document);
    }

    /// <summary>
    /// The 72-point margins on A4 leave the 451-point width that ContentWidth assumes. The caller
    /// owns the returned document and disposes it.
    /// </summary>
    private static WordDocument NewDocument(out IWSection section)
    {
        var document = new WordDocument();
        section = document.AddSection();
        section.PageSetup.PageSize = PageSize.A4;
        section.PageSetup.Margins.All = 72f;
        return document;
    }

    /// <summary>
    /// keepWithNext picks between the two house layouts. With true, a table caption sits above the
    /// table, left-aligned and kept with it. With false, a figure caption sits below the figure,
    /// centred, and the spacing is swapped.
    /// </summary>
    private static void Caption(IWSection section, string kind, string bookmarkPrefix, string caption, string source, bool keepWithNext)
    {
        var paragraph = section.AddParagraph();
        paragraph.ParagraphFormat.BeforeSpacing = keepWithNext ? 10f : 4f; // 10pt before a table, 4pt under a figure
        paragraph.ParagraphFormat.AfterSpacing = keepWithNext ? 4f : 10f;
        paragraph.ParagraphFormat.KeepFollow = keepWithNext;
        paragraph.ParagraphFormat.HorizontalAlignment = keepWithNext ? HorizontalAlignment.Left : HorizontalAlignment.Center;

        // The body saves numbering from the bookmark name, so a captioned bookmark is what makes the
        // rendered caption (and every cross-reference to it) come alive in the real editor.
        var bookmark = bookmarkPrefix + Guid.NewGuid().ToString("N");
        // The number is written as a literal "0" between the bookmark's start and end, so the
        // bookmark covers just the number text.
        Text(paragraph, kind + " ", 9.5f, Ink, bold: true);
        paragraph.AppendBookmarkStart(bookmark);
        Text(paragraph, "0", 9.5f, Ink, bold: true);
        paragraph.AppendBookmarkEnd(bookmark);
        // The caption is trimmed and loses any trailing full stops, so "Revenue by year." gives
        // "Table 0: Revenue by year".
        Text(paragraph, ": " + caption.Trim().TrimEnd('.'), 9.5f, Ink, bold: true);
        // The source is optional. When present it follows in muted, non-bold text after an en
        // dash, so "Annual report." gives " – Source: Annual report".
        if (!string.IsNullOrWhiteSpace(source))
            Text(paragraph, " – Source: " + source.Trim().TrimEnd('.'), 9.5f, Muted, bold: false);
    }

    private static WTextRange Text(IWParagraph paragraph, string text, float size, Color color, bool bold)
    {
        // The range is cast and returned so that callers can add a highlight to just this run.
        var range = (WTextRange)paragraph.AppendText(text);
        range.CharacterFormat.FontName = "Arial";
        range.CharacterFormat.FontSize = size;
        range.CharacterFormat.TextColor = color;
        range.CharacterFormat.Bold = bold;
        return range;
    }

    /// <summary>
    /// Short rows and null cells both read as "", so ragged rows render as blank cells and count as
    /// empty in the numeric test.
    /// </summary>
    private static string Cell(IReadOnlyList<string> row, int column) => column < row.Count ? row[column]?.Trim() ?? "" : "";

    private static bool IsNumber(string text)
    {
        // Currency, percent signs, commas, spaces and outer parentheses are stripped before
        // parsing with the invariant culture. "SAR 1,250" becomes "1250" and "(12.5%)" becomes
        // "12.5", and both count as numbers. A lone hyphen, en dash or em dash also counts, so
        // dash-filled gaps keep a column numeric.
        var value = text.Replace("SAR", "", StringComparison.OrdinalIgnoreCase).Replace("%", "").Replace(",", "").Replace(" ", "").Trim('(', ')');
        return value is "-" or "–" or "—" || double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
    }

    /// <summary>
    /// The document is saved as Docx into memory and then reloaded into the editor's model.
    /// Rewinding the buffer to 0 is required, because otherwise Load would start reading at the end
    /// of the stream. Newtonsoft then serializes the loaded model to Sfdt JSON.
    /// </summary>
    private static string Sfdt(WordDocument word)
    {
        using var buffer = new MemoryStream();
        word.Save(buffer, FormatType.Docx);
        buffer.Position = 0;
        using var loaded = Syncfusion.EJ2.DocumentEditor.WordDocument.Load(buffer, Syncfusion.EJ2.DocumentEditor.FormatType.Docx);
        return Newtonsoft.Json.JsonConvert.SerializeObject(loaded);
    }
}
