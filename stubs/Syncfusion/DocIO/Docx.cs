// Stands in for Syncfusion's library (Syncfusion.DocIO): reads a .docx into the document model and
// writes the model back out as a .docx, through DocumentFormat.OpenXml.
using System.Globalization;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Syncfusion.Drawing;
using Syncfusion.OfficeChart;
using A = DocumentFormat.OpenXml.Drawing;
using C = DocumentFormat.OpenXml.Drawing.Charts;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Syncfusion.DocIO.DLS;

/// <summary>
/// Reads a .docx package into the document model and writes the model back out through the Open XML
/// SDK. A nested Reader walks the main body once, mapping styles, numbering instances and bookmarks
/// by id as it goes. It opens a new section after each paragraph that carries section properties. A
/// nested Writer does the reverse: it emits styles and numbering and then the body, adding picture
/// and chart parts as it meets them. Much that Syncfusion keeps is dropped here, including headers,
/// footers, tracked changes and all but one border per element.
/// </summary>
internal static class Docx
{
    private const int Emu = 12700; // English metric units in a point

    // ---- reading ----------------------------------------------------------------------------

    /// <summary>Fills an empty document from a .docx; a file that isn't one throws.</summary>
    public static void Read(WordDocument document, Stream stream)
    {
        // Only the Open XML package format is read here. Syncfusion's WordDocument can also load
        // .doc, .rtf and other formats.
        using var package = WordprocessingDocument.Open(stream, false);
        var main = package.MainDocumentPart ?? throw new InvalidDataException("The file has no document part.");
        new Reader(document, main).Read();
    }

    private sealed class Reader(WordDocument doc, MainDocumentPart main)
    {
        private readonly Dictionary<string, string> styleNames = [];
        private readonly Dictionary<string, string> bookmarks = [];
        private readonly Dictionary<int, int> lists = [];
        private string normal = "Normal";
        private WField? coding;

        public void Read()
        {
            ReadStyles();
            var section = (WSection)doc.AddSection();
            // Only the main body is read. Headers, footers, footnotes and comments are not loaded
            // into the sections, unlike Syncfusion, which fills each section's headers and
            // footers.
            foreach (var element in Blocks(main.Document?.Body?.ChildElements ?? Enumerable.Empty<OpenXmlElement>()))
            {
                if (element is W.SectionProperties last) PageSetup(section, last);
                else if (element is W.Table table) section.Body.ChildEntities.Add(Table(table));
                else if (element is W.Paragraph paragraph)
                {
                    section.Body.ChildEntities.Add(Paragraph(paragraph));
                    // A paragraph carrying section properties is the last of its section.
                    if (paragraph.ParagraphProperties?.SectionProperties is { } properties)
                    {
                        PageSetup(section, properties);
                        section = (WSection)doc.AddSection();
                    }
                }
            }
            if (doc.Sections.Count > 1 && section.Body.ChildEntities.Count == 0) doc.Sections.Remove(section);
        }

        /// <summary>Paragraphs and tables, with those inside content controls taken out of them.</summary>
        private static IEnumerable<OpenXmlElement> Blocks(IEnumerable<OpenXmlElement> elements) => elements.SelectMany(e =>
            e is W.SdtBlock sdt ? Blocks(sdt.SdtContentBlock?.ChildElements ?? Enumerable.Empty<OpenXmlElement>()) : [e]);

        private void ReadStyles()
        {
            // Only paragraph styles are taken. Character, table and list styles in the file are
            // not loaded, whereas Syncfusion keeps them in its style collection.
            var styles = main.StyleDefinitionsPart?.Styles?.Elements<W.Style>()
                .Where(s => s.Type?.Value == W.StyleValues.Paragraph && s.StyleId?.Value is not null).ToList() ?? [];
            foreach (var s in styles)
            {
                // Word keeps its built-in heading names in lower case ("heading 1"); the callers
                // read them as Word shows them.
                var name = s.StyleName?.Val?.Value ?? s.StyleId!.Value!;
                if (name.StartsWith("heading ", StringComparison.Ordinal)) name = "H" + name[1..];
                styleNames[s.StyleId!.Value!] = name;
                if (s.Default?.Value == true) normal = name;
            }
            foreach (var s in styles)
            {
                var style = new WParagraphStyle(styleNames[s.StyleId!.Value!]);
                if (s.BasedOn?.Val?.Value is { } basedOn) style.BasedOn = styleNames.GetValueOrDefault(basedOn);
                ParagraphFormat(s.StyleParagraphProperties, style.ParagraphFormat);
                CharacterFormat(s.StyleRunProperties, style.CharacterFormat);
                doc.Styles.Add(style);
            }
            if (doc.Styles.FindByName(normal) is null) doc.Styles.Add(new WParagraphStyle(normal));
            // A style with no outline level of its own takes the one of the style it is based on.
            foreach (var style in doc.Styles)
                for (var (from, depth) = (style, 0); style.ParagraphFormat.Outline is null && depth < 9
                     && from.BasedOn is { } name && doc.Styles.FindByName(name) is WParagraphStyle next; depth++)
                    style.ParagraphFormat.Outline = (from = next).ParagraphFormat.Outline;
        }

        private static void PageSetup(WSection section, W.SectionProperties properties)
        {
            if (properties.GetFirstChild<W.PageSize>() is { Width: not null, Height: not null } size)
                section.PageSetup.PageSize = new(size.Width.Value / 20f, size.Height.Value / 20f);
            if (properties.GetFirstChild<W.PageMargin>() is { } m)
            {
                var margins = section.PageSetup.Margins;
                margins.Left = (m.Left?.Value ?? 1440) / 20f;
                margins.Right = (m.Right?.Value ?? 1440) / 20f;
                margins.Top = Math.Abs(m.Top?.Value ?? 1440) / 20f;
                margins.Bottom = Math.Abs(m.Bottom?.Value ?? 1440) / 20f;
            }
        }

        private WParagraph Paragraph(W.Paragraph p)
        {
            var paragraph = new WParagraph(doc);
            var properties = p.ParagraphProperties;
            var styleId = properties?.ParagraphStyleId?.Val?.Value;
            paragraph.StyleName = styleId is null ? normal : styleNames.GetValueOrDefault(styleId, styleId);
            ParagraphFormat(properties, paragraph.ParagraphFormat);
            if (properties?.NumberingProperties?.NumberingId?.Val?.Value is int numId and > 0) paragraph.ListFormat.ListId = List(numId);
            Inline(p.ChildElements, paragraph);
            return paragraph;
        }

        /// <summary>The document's list for a numbering instance: numbered unless its first level is a bullet.</summary>
        private int List(int numId)
        {
            if (lists.TryGetValue(numId, out var id)) return id;
            var numbering = main.NumberingDefinitionsPart?.Numbering;
            var abstractId = numbering?.Elements<W.NumberingInstance>().FirstOrDefault(n => n.NumberID?.Value == numId)?.AbstractNumId?.Val?.Value;
            var format = numbering?.Elements<W.AbstractNum>().FirstOrDefault(a => a.AbstractNumberId?.Value == abstractId)
                ?.Elements<W.Level>().FirstOrDefault()?.NumberingFormat?.Val?.Value;
            // Only whether the first level is a bullet is kept. Syncfusion carries the whole
            // multi-level list style with its number formats, start values and indents.
            doc.Lists.Add(format != W.NumberFormatValues.Bullet);
            return lists[numId] = doc.Lists.Count;
        }

        /// <summary>A paragraph's runs, bookmarks and fields, looking inside hyperlinks, content controls
        /// and the like; deleted text is left out.</summary>
        private void Inline(IEnumerable<OpenXmlElement> elements, WParagraph paragraph)
        {
            var items = paragraph.ChildEntities;
            foreach (var element in elements)
            {
                switch (element)
                {
                    case W.Run run:
                        Run(run, paragraph);
                        break;
                    case W.BookmarkStart start when start.Name?.Value is { } name:
                        bookmarks[start.Id?.Value ?? name] = name;
                        items.Add(new BookmarkStart(doc, name));
                        break;
                    case W.BookmarkEnd end when bookmarks.TryGetValue(end.Id?.Value ?? "", out var name):
                        items.Add(new BookmarkEnd(doc, name));
                        break;
                    // Deleted and moved-out runs are dropped, and inserted runs fall through to
                    // the default case and are read as plain text, so tracked changes are lost.
                    // Syncfusion keeps them as revisions.
                    case W.ParagraphProperties or W.DeletedRun or W.MoveFromRun:
                        break;
                    default:
                        Inline(element.ChildElements, paragraph);
                        break;
                }
            }
        }

        private void Run(W.Run run, WParagraph paragraph)
        {
            var items = paragraph.ChildEntities;
            var text = new StringBuilder();
            void Flush()
            {
                if (text.Length == 0) return;
                if (coding is not null) coding.Code += text.ToString();
                else CharacterFormat(run.RunProperties, items.Add(new WTextRange(doc) { Text = text.ToString() }).CharacterFormat);
                text.Clear();
            }

            foreach (var child in run.ChildElements)
            {
                switch (child)
                {
                    case W.Text t: text.Append(t.Text); break;
                    case W.FieldCode code: text.Append(code.Text); break;
                    case W.TabChar: text.Append('\t'); break;
                    case W.NoBreakHyphen: text.Append('-'); break;
                    case W.Break or W.CarriageReturn:
                        Flush();
                        items.Add(new Break(doc, BreakType.LineBreak));
                        break;
                    case W.FieldChar mark:
                        Flush();
                        Field(mark, run, items);
                        break;
                    case W.Drawing drawing:
                        Flush();
                        if (Drawing(drawing) is { } entity) items.Add(entity);
                        break;
                }
            }
            Flush();
        }

        /// <summary>A field's start (a text form field when it says so), separator or end.</summary>
        private void Field(W.FieldChar mark, W.Run run, EntityCollection items)
        {
            var type = mark.FieldCharType?.Value;
            if (type == W.FieldCharValues.Begin)
            {
                if (mark.FormFieldData is { } data && data.GetFirstChild<W.TextInput>() is not null)
                {
                    var field = new WTextFormField(doc, data.GetFirstChild<W.FormFieldName>()?.Val?.Value ?? "") { Code = "" };
                    CharacterFormat(run.RunProperties, field.CharacterFormat);
                    coding = items.Add(field);
                }
                else coding = items.Add(new WField(doc, ""));
                return;
            }
            coding = null;
            items.Add(new WFieldMark(doc, type == W.FieldCharValues.Separate ? FieldMarkType.FieldSeparator : FieldMarkType.FieldEnd));
        }

        /// <summary>A picture or a chart, at the size it is drawn.</summary>
        private Entity? Drawing(W.Drawing drawing)
        {
            var extent = drawing.Descendants<DW.Extent>().FirstOrDefault();
            float width = (extent?.Cx?.Value ?? 0) / (float)Emu, height = (extent?.Cy?.Value ?? 0) / (float)Emu;
            if (drawing.Descendants<A.Blip>().FirstOrDefault()?.Embed?.Value is { } image && main.GetPartById(image) is { } part)
            {
                using var data = new MemoryStream();
                using (var source = part.GetStream()) source.CopyTo(data);
                return new WPicture(doc)
                {
                    Image = data.ToArray(), Width = width, Height = height,
                    AlternativeText = drawing.Descendants<DW.DocProperties>().FirstOrDefault()?.Description?.Value,
                };
            }
            if (drawing.Descendants<C.ChartReference>().FirstOrDefault()?.Id?.Value is { } chart && main.GetPartById(chart) is ChartPart chartPart)
            {
                using var reader = new StreamReader(chartPart.GetStream());
                var xml = reader.ReadToEnd();
                return new WChart(doc, width, height) { Xml = xml, ChartType = ChartXml.TypeOf(xml) };
            }
            return null;
        }

        private WTable Table(W.Table t)
        {
            var table = new WTable(doc);
            var format = table.TableFormat;
            if (t.GetFirstChild<W.TableProperties>() is { } properties)
            {
                // A single border, the top one or else the inside-horizontal one, is read and
                // stands for the whole table. Syncfusion reads each side separately.
                if (properties.TableBorders is { } borders) Line(borders.TopBorder ?? (W.BorderType?)borders.InsideHorizontalBorder, format.Borders);
                if (properties.TableCellMarginDefault is { } margins)
                {
                    format.Paddings.T = Points(margins.TopMargin?.Width?.Value);
                    format.Paddings.L = margins.TableCellLeftMargin?.Width?.Value / 20f;
                    format.Paddings.B = Points(margins.BottomMargin?.Width?.Value);
                    format.Paddings.R = margins.TableCellRightMargin?.Width?.Value / 20f;
                }
                format.CellSpacing = Points(properties.TableCellSpacing?.Width?.Value) ?? 0;
                format.LeftIndent = (properties.TableIndentation?.Width?.Value ?? 0) / 20f;
            }
            table.Grid = t.GetFirstChild<W.TableGrid>()?.Elements<W.GridColumn>().Select(g => Points(g.Width?.Value) ?? 0).ToArray();

            foreach (var r in t.Elements<W.TableRow>())
            {
                var row = table.AddRow();
                row.IsHeader = r.TableRowProperties?.GetFirstChild<W.TableHeader>() is not null;
                foreach (var c in r.Elements<W.TableCell>())
                {
                    var cell = row.AddCell();
                    if (c.TableCellProperties is { } p)
                    {
                        if (p.TableCellWidth is { Type.Value: var type, Width.Value: var w } && type == W.TableWidthUnitValues.Dxa) cell.Width = Points(w) ?? 0;
                        cell.Span = p.GridSpan?.Val?.Value ?? 1;
                        cell.CellFormat.BackColor = Color.Parse(p.Shading?.Fill?.Value);
                        cell.CellFormat.VerticalAlignment = p.TableCellVerticalAlignment?.Val?.InnerText switch
                        {
                            "center" => VerticalAlignment.Middle, "bottom" => VerticalAlignment.Bottom, _ => VerticalAlignment.Top,
                        };
                        // Only the top cell border is read, unlike Syncfusion, which reads all
                        // four sides.
                        Line(p.TableCellBorders?.TopBorder, cell.CellFormat.Borders.Top);
                        if (p.TableCellMargin is { } m)
                        {
                            cell.CellFormat.Paddings.T = Points(m.TopMargin?.Width?.Value);
                            cell.CellFormat.Paddings.L = Points(m.LeftMargin?.Width?.Value);
                            cell.CellFormat.Paddings.B = Points(m.BottomMargin?.Width?.Value);
                            cell.CellFormat.Paddings.R = Points(m.RightMargin?.Width?.Value);
                        }
                    }
                    foreach (var block in Blocks(c.ChildElements))
                        if (block is W.Paragraph p2) cell.ChildEntities.Add(Paragraph(p2));
                        else if (block is W.Table inner) cell.ChildEntities.Add(Table(inner));
                }
            }
            return table;
        }
    }

    private static void ParagraphFormat(OpenXmlElement? properties, WParagraphFormat format)
    {
        if (properties is null) return;
        if (properties.GetFirstChild<W.KeepNext>() is { } keep) format.KeepFollow = keep.Val?.Value ?? true;
        if (properties.GetFirstChild<W.PageBreakBefore>() is { } page) format.PageBreakBefore = page.Val?.Value ?? true;
        if (properties.GetFirstChild<W.SpacingBetweenLines>() is { } spacing)
        {
            format.Before = Points(spacing.Before?.Value) ?? format.Before;
            format.After = Points(spacing.After?.Value) ?? format.After;
        }
        if (properties.GetFirstChild<W.Indentation>() is { } indent) format.RightIndent = Points(indent.Right?.Value ?? indent.End?.Value) ?? 0;
        if (properties.GetFirstChild<W.Justification>()?.Val is { } jc)
            format.Alignment = jc.InnerText switch
            {
                "center" => HorizontalAlignment.Center, "right" or "end" => HorizontalAlignment.Right,
                "both" or "distribute" => HorizontalAlignment.Justify, _ => HorizontalAlignment.Left,
            };
        if (properties.GetFirstChild<W.OutlineLevel>()?.Val?.Value is int level) format.Outline = (OutlineLevel)Math.Clamp(level, 0, 9);
        // Only the bottom paragraph border is read. Syncfusion reads every side of a paragraph's
        // borders.
        Line(properties.GetFirstChild<W.ParagraphBorders>()?.BottomBorder, format.Borders.Bottom);
    }

    private static void CharacterFormat(OpenXmlElement? properties, WCharacterFormat format)
    {
        if (properties is null) return;
        if (properties.GetFirstChild<W.RunFonts>() is { } fonts) format.FontName = fonts.Ascii?.Value ?? fonts.HighAnsi?.Value ?? format.FontName;
        if (properties.GetFirstChild<W.Bold>() is { } bold) format.IsBold = bold.Val?.Value ?? true;
        if (properties.GetFirstChild<W.Italic>() is { } italic) format.IsItalic = italic.Val?.Value ?? true;
        if (Points(properties.GetFirstChild<W.FontSize>()?.Val?.Value) is { } twentieths) format.Size = twentieths * 10; // half-points
        if (properties.GetFirstChild<W.Color>()?.Val?.Value is { } color) format.TextColor = Color.Parse(color);
        if (properties.GetFirstChild<W.Spacing>()?.Val?.Value is int space) format.Spacing = space / 20f;
        if (properties.GetFirstChild<W.Highlight>()?.Val is { } highlight)
        {
            var known = System.Drawing.Color.FromName(highlight.InnerText ?? "");
            if (known.A > 0) format.HighlightColor = Color.FromArgb(known.R, known.G, known.B);
        }
        else if (properties.GetFirstChild<W.Shading>()?.Fill?.Value is { } fill) format.HighlightColor = Color.Parse(fill);
    }

    private static void Line(W.BorderType? element, Border border)
    {
        if (element?.Val is null) return;
        border.Style = element.Val.InnerText is "nil" or "none" ? BorderStyle.None : BorderStyle.Single;
        if (element.Size?.Value is uint size) border.LineWidth = size / 8f;
        border.Color = Color.Parse(element.Color?.Value);
    }

    /// <summary>Twentieths of a point, as OpenXml writes most lengths, in points.</summary>
    private static float? Points(string? twips) =>
        float.TryParse(twips, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value / 20f : null;

    // ---- writing ----------------------------------------------------------------------------

    public static void Write(WordDocument document, Stream stream)
    {
        using var package = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document);
        new Writer(document, package.AddMainDocumentPart()).Write();
    }

    private sealed class Writer(WordDocument doc, MainDocumentPart main)
    {
        private readonly Dictionary<string, int> bookmarks = [];
        private uint drawings;

        public void Write()
        {
            main.AddNewPart<StyleDefinitionsPart>().Styles = new W.Styles(doc.Styles.Select(s => new W.Style(Of(
                new W.StyleName { Val = s.Name },
                s.BasedOn is null ? null : new W.BasedOn { Val = Id(s.BasedOn) },
                new W.PrimaryStyle(),
                new W.StyleParagraphProperties(Paragraph(s.ParagraphFormat, null, 0)),
                new W.StyleRunProperties(Run(s.CharacterFormat))))
            { Type = W.StyleValues.Paragraph, StyleId = Id(s.Name), Default = s.Name == "Normal" ? OnOffValue.FromBoolean(true) : null }));
            if (doc.Lists.Count > 0) main.AddNewPart<NumberingDefinitionsPart>().Numbering = Numbering();

            var body = new W.Body();
            for (var i = 0; i < doc.Sections.Count; i++)
            {
                var section = doc.Sections[i];
                var setup = section.PageSetup;
                var width = setup.PageSize.Width - setup.Margins.Left - setup.Margins.Right;
                var blocks = section.Body.Blocks.Select(e => Block(e, width)).ToList();
                // Header and footer distances are always written as 720 twips here rather than the
                // section's own values, which Syncfusion writes from its page setup.
                var properties = new W.SectionProperties(
                    new W.PageSize { Width = (uint)Twips(setup.PageSize.Width), Height = (uint)Twips(setup.PageSize.Height) },
                    new W.PageMargin
                    {
                        Top = Twips(setup.Margins.Top), Bottom = Twips(setup.Margins.Bottom),
                        Left = (uint)Twips(setup.Margins.Left), Right = (uint)Twips(setup.Margins.Right),
                        Header = 720, Footer = 720, Gutter = 0,
                    });
                // The last section's properties close the body; an earlier one's sit in its last
                // paragraph, which is added when the section ends in a table.
                if (i == doc.Sections.Count - 1) body.Append(blocks.Append(properties));
                else
                {
                    if (blocks.LastOrDefault() is not W.Paragraph last) blocks.Add(last = new W.Paragraph());
                    (last.ParagraphProperties ??= new W.ParagraphProperties()).Append(properties);
                    body.Append(blocks);
                }
            }
            main.Document = new W.Document(body);
        }

        /// <summary>One bullet list and one decimal list definition; a numbered list restarts at 1.</summary>
        private W.Numbering Numbering()
        {
            // Each list gets a single level, so nested list levels cannot be written. Syncfusion
            // writes every level of a list style.
            static W.AbstractNum Definition(int id, bool numbered) => new(new W.Level(
                new W.StartNumberingValue { Val = 1 },
                new W.NumberingFormat { Val = numbered ? W.NumberFormatValues.Decimal : W.NumberFormatValues.Bullet },
                new W.LevelText { Val = numbered ? "%1." : "•" },
                new W.LevelJustification { Val = W.LevelJustificationValues.Left },
                new W.PreviousParagraphProperties(new W.Indentation { Left = "720", Hanging = "360" }))
            { LevelIndex = 0 }) { AbstractNumberId = id };

            return new W.Numbering(Of(
                [Definition(0, false), Definition(1, true),
                 .. doc.Lists.Select((numbered, i) => new W.NumberingInstance(Of(
                    new W.AbstractNumId { Val = numbered ? 1 : 0 },
                    numbered ? new W.LevelOverride(new W.StartOverrideNumberingValue { Val = 1 }) { LevelIndex = 0 } : null))
                 { NumberID = i + 1 })]));
        }

        private OpenXmlElement Block(Entity entity, float width) => entity switch
        {
            WTable table => Table(table, width),
            WParagraph p => new W.Paragraph(Of([
                new W.ParagraphProperties(Paragraph(p.ParagraphFormat, p.StyleName, p.ListFormat.ListId)),
                .. p.ChildEntities.SelectMany(Inline)])),
            _ => new W.Paragraph(),
        };

        private IEnumerable<OpenXmlElement> Inline(Entity entity)
        {
            switch (entity)
            {
                case WTextRange range:
                    yield return new W.Run(Of([new W.RunProperties(Run(range.CharacterFormat)), .. Text(range.Text)]));
                    break;
                case BookmarkStart start:
                    yield return new W.BookmarkStart { Name = start.Name, Id = BookmarkId(start.Name) };
                    break;
                case BookmarkEnd end:
                    yield return new W.BookmarkEnd { Id = BookmarkId(end.Name) };
                    break;
                case WTextFormField form:
                    yield return new W.Run(new W.RunProperties(Run(form.CharacterFormat)), new W.FieldChar(new W.FormFieldData(
                        new W.FormFieldName { Val = form.Name }, new W.Enabled(), new W.CalculateOnExit { Val = false }, new W.TextInput()))
                    { FieldCharType = W.FieldCharValues.Begin });
                    yield return new W.Run(new W.FieldCode(form.Code) { Space = SpaceProcessingModeValues.Preserve });
                    break;
                case WField field:
                    yield return new W.Run(new W.FieldChar { FieldCharType = W.FieldCharValues.Begin });
                    yield return new W.Run(new W.FieldCode(field.Code) { Space = SpaceProcessingModeValues.Preserve });
                    break;
                case WFieldMark mark:
                    yield return new W.Run(new W.FieldChar
                    {
                        FieldCharType = mark.Type == FieldMarkType.FieldEnd ? W.FieldCharValues.End : W.FieldCharValues.Separate,
                    });
                    break;
                case Break:
                    yield return new W.Run(new W.Break());
                    break;
                case WPicture picture when picture.Image.Length > 0:
                    var image = main.AddImagePart(picture.Image is [0xFF, 0xD8, ..] ? ImagePartType.Jpeg
                        : picture.Image is [(byte)'G', (byte)'I', (byte)'F', ..] ? ImagePartType.Gif : ImagePartType.Png);
                    image.FeedData(new MemoryStream(picture.Image));
                    yield return new W.Run(Drawing(picture.Width, picture.Height, picture.AlternativeText, picture.LockAspectRatio,
                        new A.GraphicData(new PIC.Picture(
                            new PIC.NonVisualPictureProperties(new PIC.NonVisualDrawingProperties { Id = 0, Name = "Picture" }, new PIC.NonVisualPictureDrawingProperties()),
                            new PIC.BlipFill(new A.Blip { Embed = main.GetIdOfPart(image) }, new A.Stretch(new A.FillRectangle())),
                            new PIC.ShapeProperties(
                                new A.Transform2D(new A.Offset { X = 0, Y = 0 }, new A.Extents { Cx = (long)(picture.Width * Emu), Cy = (long)(picture.Height * Emu) }),
                                new A.PresetGeometry(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.Rectangle })))
                        { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }));
                    break;
                case WChart chart:
                    var part = main.AddNewPart<ChartPart>();
                    part.FeedData(new MemoryStream(Encoding.UTF8.GetBytes(chart.Xml ?? ChartXml.Build(chart).OuterXml)));
                    yield return new W.Run(Drawing(chart.Width, chart.Height, null, false,
                        new A.GraphicData(new C.ChartReference { Id = main.GetIdOfPart(part) }) { Uri = "http://schemas.openxmlformats.org/drawingml/2006/chart" }));
                    break;
            }
        }

        private W.Drawing Drawing(float width, float height, string? description, bool lockAspect, A.GraphicData data)
        {
            var id = ++drawings;
            return new W.Drawing(new DW.Inline(Of(
                new DW.Extent { Cx = (long)(width * Emu), Cy = (long)(height * Emu) },
                description is null ? new DW.DocProperties { Id = id, Name = "Drawing " + id }
                    : new DW.DocProperties { Id = id, Name = "Drawing " + id, Description = description },
                lockAspect ? new DW.NonVisualGraphicFrameDrawingProperties(new A.GraphicFrameLocks { NoChangeAspect = true }) : null,
                new A.Graphic(data)))
            { DistanceFromTop = 0, DistanceFromBottom = 0, DistanceFromLeft = 0, DistanceFromRight = 0 });
        }

        private W.Table Table(WTable table, float width)
        {
            var format = table.TableFormat;
            var columns = table.ColumnWidths(width);
            var paddings = format.Paddings;
            var properties = new W.TableProperties(Of(
                new W.TableWidth { Width = "0", Type = W.TableWidthUnitValues.Auto },
                format.CellSpacing > 0 ? new W.TableCellSpacing { Width = Twips(format.CellSpacing / 2).ToString(), Type = W.TableWidthUnitValues.Dxa } : null,
                new W.TableIndentation { Width = Twips(format.LeftIndent), Type = W.TableWidthUnitValues.Dxa },
                format.Borders.Style is null ? null : new W.TableBorders(Line<W.TopBorder>(format.Borders), Line<W.LeftBorder>(format.Borders),
                    Line<W.BottomBorder>(format.Borders), Line<W.RightBorder>(format.Borders),
                    Line<W.InsideHorizontalBorder>(format.Borders), Line<W.InsideVerticalBorder>(format.Borders)),
                paddings.T is null && paddings.L is null && paddings.B is null && paddings.R is null ? null : new W.TableCellMarginDefault(Of(
                    paddings.T is { } t ? new W.TopMargin { Width = Twips(t).ToString(), Type = W.TableWidthUnitValues.Dxa } : null,
                    paddings.L is { } l ? new W.TableCellLeftMargin { Width = (short)Twips(l), Type = W.TableWidthValues.Dxa } : null,
                    paddings.B is { } b ? new W.BottomMargin { Width = Twips(b).ToString(), Type = W.TableWidthUnitValues.Dxa } : null,
                    paddings.R is { } r ? new W.TableCellRightMargin { Width = (short)Twips(r), Type = W.TableWidthValues.Dxa } : null))));

            var rows = table.Rows.Select(row => new W.TableRow(Of([
                row.IsHeader ? new W.TableRowProperties(new W.TableHeader()) : null,
                .. row.Placed().Select(placed => Cell(placed.Cell, columns.Skip(placed.Column).Take(placed.Cell.Span).Sum()))])));
            return new W.Table(Of([properties, new W.TableGrid(columns.Select(c => new W.GridColumn { Width = Twips(c).ToString() })), .. rows]));
        }

        private W.TableCell Cell(WTableCell cell, float gridWidth)
        {
            var format = cell.CellFormat;
            var paddings = format.Paddings;
            var width = cell.Width > 0 ? cell.Width : gridWidth;
            var margins = new (float? Value, Func<string, OpenXmlElement> Make)[]
            {
                (paddings.T, w => new W.TopMargin { Width = w, Type = W.TableWidthUnitValues.Dxa }),
                (paddings.L, w => new W.LeftMargin { Width = w, Type = W.TableWidthUnitValues.Dxa }),
                (paddings.B, w => new W.BottomMargin { Width = w, Type = W.TableWidthUnitValues.Dxa }),
                (paddings.R, w => new W.RightMargin { Width = w, Type = W.TableWidthUnitValues.Dxa }),
            }.Where(m => m.Value is not null).Select(m => m.Make(Twips(m.Value!.Value).ToString())).ToList();

            var properties = new W.TableCellProperties(Of(
                cell.Width > 0 ? new W.TableCellWidth { Width = Twips(cell.Width).ToString(), Type = W.TableWidthUnitValues.Dxa } : null,
                cell.Span > 1 ? new W.GridSpan { Val = cell.Span } : null,
                format.Borders.Top.Style is null ? null : new W.TableCellBorders(Line<W.TopBorder>(format.Borders.Top)),
                format.BackColor.IsEmpty ? null : new W.Shading { Val = W.ShadingPatternValues.Clear, Color = "auto", Fill = format.BackColor.Hex },
                margins.Count > 0 ? new W.TableCellMargin(margins) : null,
                format.VerticalAlignment == VerticalAlignment.Top ? null : new W.TableCellVerticalAlignment
                {
                    Val = format.VerticalAlignment == VerticalAlignment.Middle ? W.TableVerticalAlignmentValues.Center : W.TableVerticalAlignmentValues.Bottom,
                }));
            var blocks = cell.Blocks.Select(e => Block(e, width)).ToList();
            // A cell ends in a paragraph, even an empty one.
            if (blocks.LastOrDefault() is not W.Paragraph) blocks.Add(new W.Paragraph());
            return new W.TableCell([properties, .. blocks]);
        }

        private string BookmarkId(string name)
        {
            if (!bookmarks.TryGetValue(name, out var id)) bookmarks[name] = id = bookmarks.Count;
            return id.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Paragraph properties in the order the schema asks for.</summary>
    private static IEnumerable<OpenXmlElement> Paragraph(WParagraphFormat f, string? style, int list) => Of(
        style is null or "Normal" ? null : new W.ParagraphStyleId { Val = Id(style) },
        f.KeepFollow ? new W.KeepNext() : null,
        f.PageBreakBefore ? new W.PageBreakBefore() : null,
        list > 0 ? new W.NumberingProperties(new W.NumberingLevelReference { Val = 0 }, new W.NumberingId { Val = list }) : null,
        f.Borders.Bottom.Style is null ? null : new W.ParagraphBorders(Line<W.BottomBorder>(f.Borders.Bottom)),
        f.Before is null && f.After is null ? null : Spacing(f.Before, f.After),
        f.RightIndent != 0 ? new W.Indentation { Right = Twips(f.RightIndent).ToString() } : null,
        f.Alignment is { } a ? new W.Justification
        {
            Val = a switch
            {
                HorizontalAlignment.Center => W.JustificationValues.Center, HorizontalAlignment.Right => W.JustificationValues.Right,
                HorizontalAlignment.Justify => W.JustificationValues.Both, _ => W.JustificationValues.Left,
            },
        } : null,
        f.Outline is { } level ? new W.OutlineLevel { Val = (int)level } : null);

    /// <summary>Space before and after; an unset one is left out, not written empty.</summary>
    private static W.SpacingBetweenLines Spacing(float? before, float? after)
    {
        var spacing = new W.SpacingBetweenLines();
        if (before is not null) spacing.Before = Twips(before.Value).ToString();
        if (after is not null) spacing.After = Twips(after.Value).ToString();
        return spacing;
    }

    /// <summary>Run properties in the order the schema asks for; a highlight other than yellow is a shading.</summary>
    private static IEnumerable<OpenXmlElement> Run(WCharacterFormat f) => Of(
        f.FontName is { } font ? new W.RunFonts { Ascii = font, HighAnsi = font, ComplexScript = font, EastAsia = font } : null,
        f.IsBold is { } bold ? new W.Bold { Val = bold } : null,
        f.IsItalic is { } italic ? new W.Italic { Val = italic } : null,
        f.TextColor.IsEmpty ? null : new W.Color { Val = f.TextColor.Hex },
        f.Spacing is { } spacing ? new W.Spacing { Val = Twips(spacing) } : null,
        f.Size is { } size ? new W.FontSize { Val = Math.Round(size * 2).ToString(CultureInfo.InvariantCulture) } : null,
        f.Size is { } sizeCs ? new W.FontSizeComplexScript { Val = Math.Round(sizeCs * 2).ToString(CultureInfo.InvariantCulture) } : null,
        f.HighlightColor == Color.Yellow ? new W.Highlight { Val = W.HighlightColorValues.Yellow } : null,
        f.HighlightColor.IsEmpty || f.HighlightColor == Color.Yellow ? null : new W.Shading { Val = W.ShadingPatternValues.Clear, Color = "auto", Fill = f.HighlightColor.Hex });

    /// <summary>Text with its tabs as tab characters.</summary>
    private static IEnumerable<OpenXmlElement> Text(string text) => text.Split('\t').SelectMany((part, i) => Of(
        i > 0 ? new W.TabChar() : null,
        part.Length > 0 ? new W.Text(part) { Space = SpaceProcessingModeValues.Preserve } : null));

    private static T Line<T>(Border border) where T : W.BorderType, new() => new()
    {
        Val = border.BorderType == BorderStyle.Single ? W.BorderValues.Single : W.BorderValues.Nil,
        Size = (uint)Math.Round(border.LineWidth * 8),
        Color = border.Color.IsEmpty ? "auto" : border.Color.Hex,
        Space = 0,
    };

    /// <summary>A style's id: its name without spaces, as Word makes them.</summary>
    private static string Id(string name) => name.Replace(" ", "");

    private static int Twips(float points) => (int)Math.Round(points * 20);

    private static IEnumerable<OpenXmlElement> Of(params OpenXmlElement?[] elements) => elements.OfType<OpenXmlElement>();
}
