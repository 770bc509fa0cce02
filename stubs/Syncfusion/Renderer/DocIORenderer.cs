// Stands in for Syncfusion's library (Syncfusion.DocIORenderer). A plain stand-in: lays the
// document's paragraphs and tables out in order on pages of each section's size, with iTextSharp,
// in the fonts that FontSettings.SubstituteFont hands back (Helvetica where none is given). With
// PreserveFormFields each text form field becomes a named AcroForm text field where its text
// stands. Charts are left out: the PDF carries the document's text, not its drawings.
using Syncfusion.DocIO.DLS;
using Syncfusion.Drawing;
using P = iTextSharp.text.pdf;
using T = iTextSharp.text;

namespace Syncfusion.DocIORenderer;

public sealed class DocIORenderer : IDisposable
{
    public RendererSettings Settings { get; } = new();

    public Syncfusion.Pdf.PdfDocument ConvertToPDF(WordDocument document) =>
        new(new Layout(document, Settings.PreserveFormFields).Render());

    public void Dispose() { }
}

public sealed class RendererSettings
{
    public bool PreserveFormFields { get; set; }
}

internal sealed class Layout(WordDocument word, bool formFields) : P.PdfPageEventHelper
{
    /// <summary>Stands for a page break among the laid-out blocks.</summary>
    private static readonly T.Chunk NewPage = new("");

    private readonly Dictionary<(string, FontStyle), P.BaseFont?> fonts = [];
    private readonly Dictionary<int, int> numbers = [];
    private readonly HashSet<string> fields = [];

    public byte[] Render()
    {
        using var output = new MemoryStream();
        var document = new T.Document();
        var writer = P.PdfWriter.GetInstance(document, output);
        writer.PageEvent = this;
        for (var i = 0; i < word.Sections.Count; i++)
        {
            // A section's page size and margins take effect on the page that starts it.
            var setup = word.Sections[i].PageSetup;
            document.SetPageSize(new T.Rectangle(setup.PageSize.Width, setup.PageSize.Height));
            document.SetMargins(setup.Margins.Left, setup.Margins.Right, setup.Margins.Top, setup.Margins.Bottom);
            if (i == 0) document.Open();
            else document.NewPage();
            foreach (var block in Blocks(word.Sections[i].Body, setup.PageSize.Width - setup.Margins.Left - setup.Margins.Right))
            {
                if (block == NewPage) document.NewPage();
                else
                {
                    // iTextSharp drops the space before a paragraph at the top of a page; Word keeps it.
                    if (block is T.Paragraph { SpacingBefore: > 0 }) writer.PageEmpty = false;
                    document.Add(block);
                }
            }
        }
        if (!document.IsOpen()) document.Open();
        writer.PageEmpty = false; // an empty document is still one blank page
        document.Close();
        return output.ToArray();
    }

    /// <summary>Places a named text field where a form field's text was laid, the first time it is.</summary>
    public override void OnGenericTag(P.PdfWriter writer, T.Document document, T.Rectangle rect, string text)
    {
        if (fields.Add(text)) writer.AddAnnotation(new P.TextField(writer, rect, text).GetTextField());
    }

    private IEnumerable<T.IElement> Blocks(WTextBody body, float width)
    {
        foreach (var entity in body.Blocks)
        {
            if (entity is WTable table) yield return Table(table, width);
            else if (entity is WParagraph paragraph)
            {
                if (paragraph.ParagraphFormat.PageBreakBefore) yield return NewPage;
                foreach (var element in Paragraph(paragraph, width)) yield return element;
            }
        }
    }

    private IEnumerable<T.IElement> Paragraph(WParagraph p, float width)
    {
        var styles = Styles(p);
        var format = p.ParagraphFormat;
        var paragraph = new T.Paragraph
        {
            SpacingBefore = format.Before ?? styles.Select(s => s.ParagraphFormat.Before).FirstOrDefault(v => v is not null) ?? 0,
            SpacingAfter = format.After ?? styles.Select(s => s.ParagraphFormat.After).FirstOrDefault(v => v is not null) ?? 0,
            IndentationRight = format.RightIndent,
            Alignment = (format.Alignment ?? styles.Select(s => s.ParagraphFormat.Alignment).FirstOrDefault(v => v is not null)) switch
            {
                HorizontalAlignment.Center => T.Element.ALIGN_CENTER, HorizontalAlignment.Right => T.Element.ALIGN_RIGHT,
                HorizontalAlignment.Justify => T.Element.ALIGN_JUSTIFIED, _ => T.Element.ALIGN_LEFT,
            },
        };
        paragraph.SetLeading(0, 1.15f); // Word's single line spacing

        // A list item starts with its bullet or its number in the list.
        if (p.ListFormat.ListId > 0)
        {
            var numbered = word.Lists[p.ListFormat.ListId - 1];
            numbers[p.ListFormat.ListId] = numbers.GetValueOrDefault(p.ListFormat.ListId) + 1;
            paragraph.IndentationLeft = 18;
            paragraph.FirstLineIndent = -12;
            paragraph.Add(new T.Chunk(numbered ? numbers[p.ListFormat.ListId] + ". " : "• ", Font(new WCharacterFormat(), styles)));
        }

        // Between a field's begin and its separator is its code, which isn't shown; a kept text
        // form field gathers its result into one tagged chunk at its end.
        var code = false;
        WTextFormField? form = null;
        var result = new System.Text.StringBuilder();
        WCharacterFormat? resultFormat = null;
        foreach (var item in p.ChildEntities)
        {
            switch (item)
            {
                case WTextFormField field:
                    code = true;
                    if (formFields) (form, resultFormat) = (field, field.CharacterFormat);
                    break;
                case WField:
                    code = true;
                    break;
                case WFieldMark mark:
                    code = false;
                    if (mark.Type == FieldMarkType.FieldEnd && form is not null)
                    {
                        // A field with no text still needs a width to be placed at.
                        var text = result.ToString().Trim().Length > 0 ? result.ToString() : new string('\u00A0', 12);
                        var chunk = new T.Chunk(text, Font(resultFormat!, styles));
                        chunk.SetGenericTag(form.Name);
                        paragraph.Add(chunk);
                        (form, resultFormat) = (null, null);
                        result.Clear();
                    }
                    break;
                case WTextRange range when !code:
                    if (form is not null)
                    {
                        if (result.Length == 0) resultFormat = range.CharacterFormat;
                        result.Append(range.Text);
                        break;
                    }
                    var run = new T.Chunk(range.Text, Font(range.CharacterFormat, styles));
                    var highlight = range.CharacterFormat.HighlightColor;
                    if (!highlight.IsEmpty) run.SetBackground(Color(highlight));
                    paragraph.Add(run);
                    break;
                case Break:
                    paragraph.Add(T.Chunk.Newline);
                    break;
                case WPicture picture when picture.Image.Length > 0:
                    var image = T.Image.GetInstance(picture.Image);
                    if (picture.Width > 0 && picture.Height > 0) image.ScaleAbsolute(picture.Width, picture.Height);
                    paragraph.Add(new T.Chunk(image, 0, 0, true));
                    break;
            }
        }
        // An empty paragraph is still a line, as Word shows it.
        if (paragraph.Chunks.Count == 0) paragraph.Add(new T.Chunk("\u00A0", Font(new WCharacterFormat(), styles)));
        yield return paragraph;

        var rule = format.Borders.Bottom;
        if (rule.BorderType == BorderStyle.Single)
        {
            var line = new T.Paragraph(new T.Chunk(new P.draw.LineSeparator(rule.LineWidth, (width - format.RightIndent) / width * 100,
                Color(rule.Color), T.Element.ALIGN_LEFT, 0)));
            line.SetLeading(rule.LineWidth, 0);
            yield return line;
        }
    }

    private P.PdfPTable Table(WTable table, float width)
    {
        var format = table.TableFormat;
        var columns = table.ColumnWidths(width);
        var pdf = new P.PdfPTable(Math.Max(1, columns.Length))
        {
            HorizontalAlignment = T.Element.ALIGN_LEFT,
            HeaderRows = table.Rows.TakeWhile(r => r.IsHeader).Count(),
            LockedWidth = true,
        };
        if (columns.Length > 0) pdf.SetTotalWidth(columns);
        var all = format.Borders.BorderType == BorderStyle.Single;
        foreach (var row in table.Rows)
        {
            foreach (var (c, column) in row.Placed())
            {
                var cellFormat = c.CellFormat;
                var cell = new P.PdfPCell
                {
                    Colspan = c.Span,
                    PaddingTop = cellFormat.Paddings.T ?? format.Paddings.T ?? 0,
                    PaddingBottom = cellFormat.Paddings.B ?? format.Paddings.B ?? 0,
                    PaddingLeft = cellFormat.Paddings.L ?? format.Paddings.L ?? 5.4f,
                    PaddingRight = cellFormat.Paddings.R ?? format.Paddings.R ?? 5.4f,
                    VerticalAlignment = cellFormat.VerticalAlignment switch
                    {
                        VerticalAlignment.Middle => T.Element.ALIGN_MIDDLE, VerticalAlignment.Bottom => T.Element.ALIGN_BOTTOM, _ => T.Element.ALIGN_TOP,
                    },
                    Border = all ? T.Rectangle.BOX : T.Rectangle.NO_BORDER,
                    BorderWidth = format.Borders.LineWidth,
                    BorderColor = Color(format.Borders.Color),
                };
                if (!cellFormat.BackColor.IsEmpty) cell.BackgroundColor = Color(cellFormat.BackColor);
                if (cellFormat.Borders.Top.Style is { } top)
                {
                    cell.UseVariableBorders = true;
                    cell.Border = top == BorderStyle.Single ? cell.Border | T.Rectangle.TOP_BORDER : cell.Border & ~T.Rectangle.TOP_BORDER;
                    cell.BorderWidthTop = cellFormat.Borders.Top.LineWidth;
                    cell.BorderColorTop = Color(cellFormat.Borders.Top.Color);
                }
                var inner = columns.Skip(column).Take(c.Span).Sum() - cell.PaddingLeft - cell.PaddingRight;
                var blocks = Blocks(c, inner).Where(b => b != NewPage).ToList();
                // iTextSharp drops the space before a cell's first paragraph; Word keeps it, as padding.
                if (blocks.FirstOrDefault() is T.Paragraph first)
                {
                    cell.PaddingTop += first.SpacingBefore;
                    first.SpacingBefore = 0;
                }
                blocks.ForEach(cell.AddElement);
                pdf.AddCell(cell);
            }
            pdf.CompleteRow();
        }
        return pdf;
    }

    /// <summary>The paragraph's style and those it is based on, nearest first.</summary>
    private List<WParagraphStyle> Styles(WParagraph paragraph)
    {
        var styles = new List<WParagraphStyle>();
        for (var style = paragraph.GetStyle(); style is not null && styles.Count < 10; style = word.Styles.FindByName(style.BasedOn ?? "") as WParagraphStyle)
            styles.Add(style);
        return styles;
    }

    /// <summary>The run's font, each value from the run or else from the nearest style that sets it.</summary>
    private T.Font Font(WCharacterFormat run, List<WParagraphStyle> styles)
    {
        var formats = styles.Select(s => s.CharacterFormat).Prepend(run).ToList();
        var name = formats.Select(f => f.FontName).FirstOrDefault(n => n is not null) ?? "Calibri";
        var size = formats.Select(f => f.Size).FirstOrDefault(s => s is not null) ?? 11;
        var bold = formats.Select(f => f.IsBold).FirstOrDefault(b => b is not null) ?? false;
        var italic = formats.Select(f => f.IsItalic).FirstOrDefault(i => i is not null) ?? false;
        var color = formats.Select(f => f.TextColor).FirstOrDefault(c => !c.IsEmpty);
        var style = (bold ? FontStyle.Bold : 0) | (italic ? FontStyle.Italic : 0);

        if (!fonts.TryGetValue((name, style), out var font))
        {
            try
            {
                using var stream = word.FontSettings.Substitute(name, style);
                using var bytes = new MemoryStream();
                stream?.CopyTo(bytes);
                var data = bytes.ToArray();
                font = data.Length == 0 ? null : P.BaseFont.CreateFont(name + (data is [(byte)'O', (byte)'T', (byte)'T', (byte)'O', ..] ? ".otf" : ".ttf"),
                    P.BaseFont.IDENTITY_H, P.BaseFont.EMBEDDED, false, data, null);
            }
            catch (Exception)
            {
                // A face iTextSharp can't read leaves the run in Helvetica, as an unanswered request does.
                font = null;
            }
            fonts[(name, style)] = font;
        }
        var ink = color.IsEmpty ? T.BaseColor.Black : Color(color);
        // The handed-back face is already the bold one when bold was asked for; italic is slanted.
        return font is null
            ? new T.Font(T.Font.HELVETICA, size, (bold ? T.Font.BOLD : 0) | (italic ? T.Font.ITALIC : 0), ink)
            : new T.Font(font, size, italic ? T.Font.ITALIC : T.Font.NORMAL, ink);
    }

    private static T.BaseColor Color(Color color) => color.IsEmpty ? T.BaseColor.Black : new T.BaseColor(color.R, color.G, color.B);
}
