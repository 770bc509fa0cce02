// Stands in for Syncfusion's library (Syncfusion.EJ2.DocumentEditor). A plain stand-in: the editor's
// document as SFDT-shaped JSON (sections → blocks → inlines; tables as rows → cells → blocks), which
// Newtonsoft serialises as it is, and SFDT read back into a DocIO document.
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Syncfusion.DocIO.DLS;
using Syncfusion.Drawing;
using Syncfusion.OfficeChart;
using Dls = Syncfusion.DocIO.DLS;

namespace Syncfusion.EJ2.DocumentEditor;

/// <summary>
/// Converts a DocIO document to an SFDT-shaped JObject and back. Load reads a .docx into DocIO, and
/// Sfdt.Write builds the JSON, which the converter writes out unchanged when the editor document is
/// serialised. Save parses SFDT text, and Sfdt.Read rebuilds a DocIO document from it. Only part of
/// SFDT is covered: section page size and margins, paragraphs, tables, text runs, line breaks,
/// bookmarks, fields, inline pictures, charts, paragraph styles and single-level lists, whereas the
/// library's SFDT also carries headers, footers and much else. Written list ids are index plus one,
/// and reading maps each SFDT list id onto the document's next list slot. A field is written as its
/// begin mark, then its code as plain text, then separator and end marks; reading adds that text to
/// the code until the next mark.
/// </summary>
public enum FormatType { Docx }

[JsonConverter(typeof(Sfdt))]
public sealed class WordDocument : IDisposable
{
    private WordDocument(JObject json) => Json = json;
    internal JObject Json { get; }

    /// <summary>
    /// The type argument is ignored and the stream is always opened as .docx, unlike the library's
    /// Load, which also opens other formats.
    /// </summary>
    public static WordDocument Load(Stream stream, FormatType type)
    {
        using var document = new Dls.WordDocument(stream, DocIO.FormatType.Docx);
        return Load(document);
    }

    public static WordDocument Load(Dls.WordDocument document) => new(Sfdt.Write(document));

    /// <summary>SFDT as a DocIO document; JSON that isn't SFDT throws.</summary>
    public static Dls.WordDocument Save(string sfdt) => Sfdt.Read(JObject.Parse(sfdt));

    public void Dispose() { }
}

internal sealed class Sfdt : JsonConverter<WordDocument>
{
    public override bool CanRead => false;
    public override void WriteJson(JsonWriter writer, WordDocument? value, JsonSerializer serializer) => value?.Json.WriteTo(writer);
    public override WordDocument ReadJson(JsonReader reader, Type objectType, WordDocument? existingValue, bool hasExistingValue, JsonSerializer serializer) =>
        throw new NotSupportedException();

    // Inline kinds: a bookmark's start and end, a field's begin, end and separator.
    private const int BookmarkStart = 0, BookmarkEnd = 1, FieldBegin = 0, FieldEnd = 1, FieldSeparator = 2;

    // ---- DocIO to SFDT ----------------------------------------------------------------------

    public static JObject Write(Dls.WordDocument document) => Obj(
        ("sections", new JArray(document.Sections.Select(section => Obj(
            ("sectionFormat", Obj(
                ("pageWidth", section.PageSetup.PageSize.Width), ("pageHeight", section.PageSetup.PageSize.Height),
                ("leftMargin", section.PageSetup.Margins.Left), ("rightMargin", section.PageSetup.Margins.Right),
                ("topMargin", section.PageSetup.Margins.Top), ("bottomMargin", section.PageSetup.Margins.Bottom))),
            ("blocks", Blocks(section.Body)))))),
        ("styles", new JArray(document.Styles.Select(style => Obj(
            ("name", style.Name), ("type", "Paragraph"), ("basedOn", style.BasedOn),
            ("paragraphFormat", Paragraph(style.ParagraphFormat, null, 0)), ("characterFormat", Characters(style.CharacterFormat)))))),
        ("lists", new JArray(document.Lists.Select((_, i) => Obj(("listId", i + 1), ("abstractListId", i + 1))))),
        ("abstractLists", new JArray(document.Lists.Select((numbered, i) => Obj(("abstractListId", i + 1),
            ("levels", new JArray(Obj(("listLevelPattern", numbered ? "Arabic" : "Bullet"), ("numberFormat", numbered ? "%1." : "•"),
                ("startAt", 1), ("paragraphFormat", Obj(("leftIndent", 36), ("firstLineIndent", -18)))))))))));

    private static JArray Blocks(WTextBody body) => new(body.Blocks.Select(entity => entity switch
    {
        WTable table => Obj(
            ("tableFormat", Obj([
                ("borders", Borders(table.TableFormat.Borders)),
                ("leftIndent", table.TableFormat.LeftIndent), ("cellSpacing", table.TableFormat.CellSpacing),
                .. Paddings(table.TableFormat.Paddings)])),
            ("rows", new JArray(table.Rows.Select(row => Obj(
                ("rowFormat", Obj(("isHeader", row.IsHeader ? true : null))),
                ("cells", new JArray(row.Placed().Select(placed => Obj(
                    ("cellFormat", Obj([
                        ("preferredWidth", placed.Cell.Width > 0 ? placed.Cell.Width : null),
                        ("preferredWidthType", placed.Cell.Width > 0 ? "Point" : null),
                        ("columnSpan", placed.Cell.Span > 1 ? placed.Cell.Span : null),
                        ("shading", Obj(("backgroundColor", Hex(placed.Cell.CellFormat.BackColor)))),
                        ("verticalAlignment", placed.Cell.CellFormat.VerticalAlignment == VerticalAlignment.Middle ? "Center"
                            : placed.Cell.CellFormat.VerticalAlignment.ToString()),
                        ("borders", Obj(("top", Border(placed.Cell.CellFormat.Borders.Top)))),
                        .. Paddings(placed.Cell.CellFormat.Paddings)])),
                    // A cell holds at least a paragraph, as in a .docx.
                    ("blocks", placed.Cell.Blocks.Any() ? Blocks(placed.Cell) : new JArray(Obj(("inlines", new JArray()))))))))))))),
        WParagraph p => Obj(
            ("paragraphFormat", Paragraph(p.ParagraphFormat, p.StyleName, p.ListFormat.ListId)),
            ("inlines", new JArray(p.ChildEntities.SelectMany(Inlines)))),
        _ => new JObject(),
    }));

    private static IEnumerable<JObject> Inlines(Entity entity)
    {
        switch (entity)
        {
            case WTextRange range:
                yield return Obj(("text", range.Text), ("characterFormat", Characters(range.CharacterFormat)));
                break;
            case Break:
                yield return Obj(("text", "\v"));
                break;
            case Dls.BookmarkStart start:
                yield return Obj(("name", start.Name), ("bookmarkType", BookmarkStart));
                break;
            case Dls.BookmarkEnd end:
                yield return Obj(("name", end.Name), ("bookmarkType", BookmarkEnd));
                break;
            case WField field:
                // The code follows its begin as text, up to the separator.
                yield return Obj(("fieldType", FieldBegin),
                    ("characterFormat", field is WTextFormField f ? Characters(f.CharacterFormat) : null),
                    ("formFieldData", field is WTextFormField form ? Obj(("name", form.Name), ("enabled", true),
                        ("textInput", Obj(("type", "Text"), ("defaultText", "")))) : null));
                yield return Obj(("text", field.Code));
                break;
            case WFieldMark mark:
                yield return Obj(("fieldType", mark.Type == FieldMarkType.FieldEnd ? FieldEnd : FieldSeparator));
                break;
            case WPicture picture:
                var mime = picture.Image is [0xFF, 0xD8, ..] ? "jpeg" : picture.Image is [(byte)'G', (byte)'I', (byte)'F', ..] ? "gif" : "png";
                yield return Obj(("imageString", $"data:image/{mime};base64," + Convert.ToBase64String(picture.Image)),
                    ("width", picture.Width), ("height", picture.Height), ("isInlineImage", true), ("alternativeText", picture.AlternativeText));
                break;
            case WChart chart:
                // The chart's own part travels with it, so a chart read back is the chart written.
                yield return Obj(("chartType", chart.ChartType.ToString()), ("width", chart.Width), ("height", chart.Height),
                    ("chartXml", chart.Xml ?? ChartXml.Build(chart).OuterXml));
                break;
        }
    }

    /// <summary>
    /// Every list paragraph is written at level 0, and each list gets a single level, where the
    /// library writes the full set of Word list levels and each paragraph's own level.
    /// </summary>
    private static JObject Paragraph(WParagraphFormat format, string? style, int list) => Obj(
        ("styleName", style),
        ("beforeSpacing", format.Before), ("afterSpacing", format.After),
        ("textAlignment", format.Alignment?.ToString()),
        ("outlineLevel", format.Outline?.ToString()),
        ("keepWithNext", format.KeepFollow ? true : null),
        ("pageBreakBefore", format.PageBreakBefore ? true : null),
        ("rightIndent", format.RightIndent != 0 ? format.RightIndent : null),
        ("borders", Obj(("bottom", Border(format.Borders.Bottom)))),
        ("listFormat", list > 0 ? Obj(("listId", list), ("listLevelNumber", 0)) : null));

    private static JObject Characters(WCharacterFormat format) => Obj(
        ("bold", format.IsBold), ("italic", format.IsItalic), ("fontSize", format.Size), ("fontFamily", format.FontName),
        ("fontColor", Hex(format.TextColor)),
        ("highlightColor", format.HighlightColor == Color.Yellow ? "Yellow" : Hex(format.HighlightColor)),
        ("characterSpacing", format.Spacing));

    private static JObject Borders(Border border)
    {
        var line = Border(border);
        return Obj(("top", line), ("left", line?.DeepClone()), ("bottom", line?.DeepClone()), ("right", line?.DeepClone()),
            ("horizontal", line?.DeepClone()), ("vertical", line?.DeepClone()));
    }

    private static JObject? Border(Border border) => border.Style is null ? null
        : Obj(("lineStyle", border.BorderType.ToString()), ("lineWidth", border.LineWidth), ("color", Hex(border.Color)));

    private static (string, JToken?)[] Paddings(Paddings paddings) =>
        [("topMargin", paddings.T), ("leftMargin", paddings.L), ("bottomMargin", paddings.B), ("rightMargin", paddings.R)];

    private static string? Hex(Color color) => color.IsEmpty ? null : "#" + color.Hex;

    /// <summary>An object of the properties that have a value; empty objects count as none.</summary>
    private static JObject Obj(params (string Name, JToken? Value)[] properties)
    {
        var json = new JObject();
        foreach (var (name, value) in properties)
            if (value is not (null or JValue { Value: null } or JObject { Count: 0 })) json[name] = value;
        return json;
    }

    // ---- SFDT to DocIO ----------------------------------------------------------------------

    public static Dls.WordDocument Read(JObject json)
    {
        var document = new Dls.WordDocument();
        foreach (var style in Each(json["styles"]))
        {
            // Only paragraph styles are read, so character and table styles in the SFDT are
            // dropped here, where the library's Save keeps them.
            if ((string?)style["type"] is { } type && type != "Paragraph" || (string?)style["name"] is not { } name) continue;
            if (document.Styles.FindByName(name) is not WParagraphStyle target) document.Styles.Add(target = new WParagraphStyle(name));
            target.BasedOn = (string?)style["basedOn"];
            Paragraph(style["paragraphFormat"], target.ParagraphFormat);
            Characters(style["characterFormat"], target.CharacterFormat);
        }

        // Lists are numbered unless their first level is a bullet; ids map to the document's own.
        var patterns = (Each(json["abstractLists"])).ToDictionary(
            a => (int?)a["abstractListId"] ?? 0, a => (string?)a["levels"]?[0]?["listLevelPattern"]);
        var lists = new Dictionary<int, int>();
        foreach (var list in Each(json["lists"]))
        {
            document.Lists.Add(patterns.GetValueOrDefault((int?)list["abstractListId"] ?? 0) != "Bullet");
            lists[(int?)list["listId"] ?? 0] = document.Lists.Count;
        }

        foreach (var s in Each(json["sections"]))
        {
            var section = (WSection)document.AddSection();
            if (s["sectionFormat"] is JObject format)
            {
                var size = section.PageSetup.PageSize;
                section.PageSetup.PageSize = new((float?)format["pageWidth"] ?? size.Width, (float?)format["pageHeight"] ?? size.Height);
                var margins = section.PageSetup.Margins;
                margins.Left = (float?)format["leftMargin"] ?? margins.Left;
                margins.Right = (float?)format["rightMargin"] ?? margins.Right;
                margins.Top = (float?)format["topMargin"] ?? margins.Top;
                margins.Bottom = (float?)format["bottomMargin"] ?? margins.Bottom;
            }
            Blocks(s["blocks"], section.Body, lists);
        }
        return document;
    }

    private static void Blocks(JToken? blocks, WTextBody body, Dictionary<int, int> lists)
    {
        foreach (var block in Each(blocks))
        {
            if (block["rows"] is JArray rows) body.ChildEntities.Add(Table(block, rows, body, lists));
            else body.ChildEntities.Add(Paragraph(block, body, lists));
        }
    }

    private static WTable Table(JObject block, JArray rows, WTextBody body, Dictionary<int, int> lists)
    {
        var table = new WTable(body.Document);
        var format = block["tableFormat"];
        Border(format?["borders"]?["top"], table.TableFormat.Borders);
        table.TableFormat.LeftIndent = (float?)format?["leftIndent"] ?? 0;
        table.TableFormat.CellSpacing = (float?)format?["cellSpacing"] ?? 0;
        Paddings(format, table.TableFormat.Paddings);
        foreach (var r in rows.Children<JObject>())
        {
            var row = table.AddRow();
            row.IsHeader = (bool?)r["rowFormat"]?["isHeader"] ?? false;
            foreach (var c in Each(r["cells"]))
            {
                var cell = row.AddCell();
                var cellFormat = c["cellFormat"];
                cell.Width = (string?)cellFormat?["preferredWidthType"] == "Point" ? (float?)cellFormat?["preferredWidth"] ?? 0 : 0;
                cell.Span = (int?)cellFormat?["columnSpan"] ?? 1;
                cell.CellFormat.BackColor = Color.Parse((string?)cellFormat?["shading"]?["backgroundColor"]);
                cell.CellFormat.VerticalAlignment = (string?)cellFormat?["verticalAlignment"] switch
                {
                    "Center" => VerticalAlignment.Middle, "Bottom" => VerticalAlignment.Bottom, _ => VerticalAlignment.Top,
                };
                Border(cellFormat?["borders"]?["top"], cell.CellFormat.Borders.Top);
                Paddings(cellFormat, cell.CellFormat.Paddings);
                Blocks(c["blocks"], cell, lists);
            }
        }
        return table;
    }

    private static WParagraph Paragraph(JObject block, WTextBody body, Dictionary<int, int> lists)
    {
        var document = body.Document;
        var paragraph = new WParagraph(document);
        var format = block["paragraphFormat"];
        paragraph.StyleName = (string?)format?["styleName"] ?? "Normal";
        Paragraph(format, paragraph.ParagraphFormat);
        if ((int?)format?["listFormat"]?["listId"] is { } listId && lists.TryGetValue(listId, out var id)) paragraph.ListFormat.ListId = id;

        var items = paragraph.ChildEntities;
        WField? coding = null; // a field whose code is being read, up to its separator
        foreach (var inline in Each(block["inlines"]))
        {
            if ((int?)inline["bookmarkType"] is { } bookmark)
            {
                var name = (string?)inline["name"] ?? "";
                items.Add<Entity>(bookmark == BookmarkStart ? new Dls.BookmarkStart(document, name) : new Dls.BookmarkEnd(document, name));
            }
            else if ((int?)inline["fieldType"] is { } field)
            {
                if (field == FieldBegin)
                {
                    var form = inline["formFieldData"];
                    coding = form?["textInput"] is not null ? new WTextFormField(document, (string?)form["name"] ?? "") { Code = "" } : new WField(document, "");
                    if (coding is WTextFormField textField) Characters(inline["characterFormat"], textField.CharacterFormat);
                    items.Add(coding);
                }
                else
                {
                    coding = null;
                    items.Add(new WFieldMark(document, field == FieldEnd ? FieldMarkType.FieldEnd : FieldMarkType.FieldSeparator));
                }
            }
            else if ((string?)inline["imageString"] is { } image)
            {
                var picture = items.Add(new WPicture(document) { AlternativeText = (string?)inline["alternativeText"] });
                picture.Image = Convert.FromBase64String(image[(image.IndexOf(',') + 1)..]);
                picture.Width = (float?)inline["width"] ?? 0;
                picture.Height = (float?)inline["height"] ?? 0;
            }
            else if ((string?)inline["chartType"] is { } chartType)
            {
                items.Add(new WChart(document, (float?)inline["width"] ?? 0, (float?)inline["height"] ?? 0)
                {
                    ChartType = Enum.TryParse<OfficeChartType>(chartType, out var type) ? type : OfficeChartType.Column_Clustered,
                    Xml = (string?)inline["chartXml"],
                });
            }
            else if ((string?)inline["text"] is { } text)
            {
                if (coding is not null)
                {
                    coding.Code += text;
                    continue;
                }
                // A line break travels as "\v" inside the text.
                var parts = text.Split('\v');
                for (var i = 0; i < parts.Length; i++)
                {
                    if (i > 0) items.Add(new Break(document, BreakType.LineBreak));
                    if (parts[i].Length > 0) Characters(inline["characterFormat"], items.Add(new WTextRange(document) { Text = parts[i] }).CharacterFormat);
                }
            }
        }
        return paragraph;
    }

    private static void Paragraph(JToken? json, WParagraphFormat format)
    {
        if (json is null) return;
        format.Before = (float?)json["beforeSpacing"] ?? format.Before;
        format.After = (float?)json["afterSpacing"] ?? format.After;
        if (Enum.TryParse<HorizontalAlignment>((string?)json["textAlignment"], out var alignment)) format.Alignment = alignment;
        if (Enum.TryParse<OutlineLevel>((string?)json["outlineLevel"], out var level)) format.Outline = level;
        format.KeepFollow = (bool?)json["keepWithNext"] ?? false;
        format.PageBreakBefore = (bool?)json["pageBreakBefore"] ?? false;
        format.RightIndent = (float?)json["rightIndent"] ?? 0;
        Border(json["borders"]?["bottom"], format.Borders.Bottom);
    }

    private static void Characters(JToken? json, WCharacterFormat format)
    {
        if (json is null) return;
        format.IsBold = (bool?)json["bold"] ?? format.IsBold;
        format.IsItalic = (bool?)json["italic"] ?? format.IsItalic;
        format.Size = (float?)json["fontSize"] ?? format.Size;
        format.FontName = (string?)json["fontFamily"] ?? format.FontName;
        format.TextColor = Color.Parse((string?)json["fontColor"]);
        format.Spacing = (float?)json["characterSpacing"] ?? format.Spacing;
        var highlight = (string?)json["highlightColor"];
        var known = System.Drawing.Color.FromName(highlight ?? "");
        format.HighlightColor = known.A > 0 ? Color.FromArgb(known.R, known.G, known.B) : Color.Parse(highlight);
    }

    private static void Border(JToken? json, Border border)
    {
        if (json is null) return;
        border.Style = (string?)json["lineStyle"] is "None" or "Cleared" ? BorderStyle.None : BorderStyle.Single;
        border.LineWidth = (float?)json["lineWidth"] ?? border.LineWidth;
        border.Color = Color.Parse((string?)json["color"]);
    }

    private static IEnumerable<JObject> Each(JToken? array) => array?.OfType<JObject>() ?? [];

    private static void Paddings(JToken? json, Paddings paddings)
    {
        if (json is null) return;
        paddings.T = (float?)json["topMargin"];
        paddings.L = (float?)json["leftMargin"];
        paddings.B = (float?)json["bottomMargin"];
        paddings.R = (float?)json["rightMargin"];
    }
}
