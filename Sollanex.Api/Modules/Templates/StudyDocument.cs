using System.Globalization;
using Syncfusion.DocIO.DLS;
using Syncfusion.Drawing;
using Style = Syncfusion.DocIO.DLS.Style;
using WordDocument = Syncfusion.EJ2.DocumentEditor.WordDocument;

namespace Sollanex.Api.Modules.Templates;

/// <summary>
/// An office-correspondence study document: sans-serif, charcoal headings and a maroon wordmark. The
/// document is Syncfusion's (it composes either way); the styling is the house one.
/// </summary>
public static class StudyDocument
{
    private static readonly Color Ink = Color.FromArgb(0x1C, 0x1C, 0x1E);
    private static readonly Color Maroon = Color.FromArgb(0x72, 0x17, 0x23);
    private static readonly Color Muted = Color.FromArgb(0x6E, 0x6E, 0x73);
    private static readonly Color Charcoal = Color.FromArgb(0x4B, 0x4F, 0x55);
    private static readonly Color Rule = Color.FromArgb(0xD1, 0xD1, 0xD6);
    private static readonly Color LabelFill = Color.FromArgb(0xF4, 0xF4, 0xF6);

    /// <summary>The opened document in the shape the editor reads, with its words alongside.</summary>
    public static (string Sfdt, string Text) Build(StudyTemplate template, StudyInfo info)
    {
        // The DocIO document is disposed when this method returns, so its text is read before the
        // editor conversion and both come from the same composed content.
        using var word = Compose(template, info);
        var text = word.GetText();

        // The editor model is loaded from the DocIO document while that document is still open,
        // then serialized to the SFDT JSON that the editor reads.
        using var editor = WordDocument.Load(word);
        return (Newtonsoft.Json.JsonConvert.SerializeObject(editor), text);
    }

    public static Syncfusion.DocIO.DLS.WordDocument Compose(StudyTemplate template, StudyInfo info)
    {
        var word = new Syncfusion.DocIO.DLS.WordDocument();
        var body = word.AddSection();
        body.PageSetup.PageSize = PageSize.A4;
        body.PageSetup.Margins.All = 72f; // one inch

        WriteCover(body, template, info);

        var front = template.Front ?? [];
        for (var i = 0; i < front.Count; i++)
        {
            // Front matter is bookmarked by its index and has no section number. Each front part
            // starts on a new page, and its sub-headings are bookmarked under it ("_TzF2_1").
            Heading(body, front[i].Title, BuiltinStyle.Heading1, TemplateOutline.FrontBookmark(i)).ParagraphFormat.PageBreakBefore = true;
            WriteBody(body, front[i], info, [i + 1], TemplateOutline.FrontBookmark(i));
        }

        for (var i = 0; i < template.Sections.Count; i++)
        {
            // The path array is captured into the child paths that WriteBody builds, so each
            // section gets its own array.
            var section = template.Sections[i]; int[] path = [i + 1]; // fresh per section, never reused
            Heading(body, TemplateOutline.SectionHeading(i + 1, section.Title), BuiltinStyle.Heading1, TemplateOutline.Bookmark(path))
                .ParagraphFormat.PageBreakBefore = true;

            WriteBody(body, section, info, path, TemplateOutline.Bookmark(path));
        }

        ApplyHouseStyles(word);
        return word;
    }

    /// <summary>The title over the fold: name, to whom, what it is and when, over the feasibility study's
    /// confidentiality line. Its gaps are spacing, so the body keeps every heading in step.</summary>
    private static void WriteCover(IWSection section, StudyTemplate template, StudyInfo info)
    {
        CoverText(section, "FEASIBILITY STUDY", 10f, true, Maroon, before: 190f, after: 14f, spacing: 2f);
        CoverText(section, info.Name, 36f, true, Ink, before: 0f, after: 20f);

        // The maroon rule, kept short by its right indent.
        var rule = section.AddParagraph();
        // A right indent of 395 of the 451-point column leaves a rule about 56 points long.
        rule.ParagraphFormat.RightIndent = 395f;
        rule.ParagraphFormat.Borders.Bottom.BorderType = BorderStyle.Single;
        rule.ParagraphFormat.Borders.Bottom.LineWidth = 2.25f;
        rule.ParagraphFormat.Borders.Bottom.Color = Maroon;
        rule.ParagraphFormat.AfterSpacing = 0f;

        // The facts anchor to the foot of the page: the fold sits around two thirds down, whatever the
        // document's length, or a cover full of optional parties left a column of white under itself.
        List<(string, string)> facts =
        [
            ("PREPARED FOR", info.Client),
            ("STUDY", template.Name),
            ("DATE", info.Date.ToString("MMMM yyyy", CultureInfo.GetCultureInfo("en-GB")))
        ];

        // What stands on the cover besides the anchor's gap, in points: the title at 36pt counts 44 a
        // line for up to four lines, then a line a fact; the anchor takes up what is left of the page.
        var lines = Math.Clamp((int)Math.Ceiling(info.Name.Length / 22d), 1, 4);
        // Cover height in points: 204 for the label and spacing, 44 for each title line, 20 and 14
        // for the gaps, 26 for each fact and 34 for the confidentiality line. With three facts and
        // a one-line title that is 204+44+20+14+78+34 = 394.
        var height = 204 + 44 * lines + 20 + 14 + 26 * facts.Count + 34;

        var anchor = section.AddParagraph();
        // The anchor's gap is whatever the cover height leaves of 698 points, never less than 24,
        // so the facts sit low on the page. In the example above the gap is 698-394 = 304.
        anchor.ParagraphFormat.BeforeSpacing = Math.Max(24f, 698f - height);
        anchor.ParagraphFormat.AfterSpacing = 0f;

        var table = section.AddTable();
        table.ResetCells(facts.Count, 2);
        table.TableFormat.Borders.BorderType = BorderStyle.None;
        table.TableFormat.Paddings.Left = 0f;
        table.TableFormat.LeftIndent = 0f;
        for (var r = 0; r < facts.Count; r++)
        for (var c = 0; c < 2; c++)
        {
            var cell = table[r, c];
            // 120 + 331 = 451, which is the A4 width of about 595 points less the two 72-point
            // margins, so the table spans the full text column.
            cell.Width = c == 0 ? 120f : 331; // the whole 451 of the column, so the client's name stays on a line
            cell.CellFormat.Borders.Top.BorderType = BorderStyle.Single;
            cell.CellFormat.Borders.Top.LineWidth = 0.5f;
            cell.CellFormat.Borders.Top.Color = Rule;
            cell.CellFormat.Paddings.Top = 6f;
            cell.CellFormat.Paddings.Bottom = 6f;
            cell.CellFormat.Paddings.Left = 0f;
            cell.CellFormat.VerticalAlignment = VerticalAlignment.Middle;

            var run = cell.AddParagraph().AppendText(c == 0 ? facts[r].Item1 : facts[r].Item2);
            run.CharacterFormat.FontName = "Arial";
            run.CharacterFormat.FontSize = c == 0 ? 8.5f : 11f;
            run.CharacterFormat.Bold = c == 0;
            run.CharacterFormat.TextColor = c == 0 ? Maroon : Ink;
            if (c == 0) run.CharacterFormat.CharacterSpacing = 1f;
        }

        // A blank client leaves the bare line rather than a sentence naming no one.
        var line = string.IsNullOrWhiteSpace(info.Client)
            ? "Confidential."
            : $"Confidential. Prepared for the exclusive use of {info.Client}.";
        CoverText(section, line, 8.5f, false, Muted, before: 18f, after: 0f);
    }

    private static void CoverText(IWSection section, string text, float size, bool bold, Color color, float before, float after, float spacing = 0f)
    {
        var paragraph = section.AddParagraph();
        paragraph.ParagraphFormat.HorizontalAlignment = HorizontalAlignment.Left;
        paragraph.ParagraphFormat.BeforeSpacing = before;
        paragraph.ParagraphFormat.AfterSpacing = after;
        var run = paragraph.AppendText(text);
        run.CharacterFormat.FontName = "Arial";
        run.CharacterFormat.FontSize = size;
        run.CharacterFormat.Bold = bold;
        run.CharacterFormat.TextColor = color;
        if (spacing > 0) run.CharacterFormat.CharacterSpacing = spacing;
    }

    private static void WriteBody(IWSection section, TemplateSection s, StudyInfo info, int[] path, string bookmark)
    {
        if (s.Table is { } spec) WriteTable(section, spec, info);

        foreach (var item in s.Items ?? [])
        {
            var paragraph = section.AddParagraph();
            paragraph.AppendText(item);
            paragraph.ListFormat.ApplyDefBulletStyle();
        }

        var children = s.Children ?? [];

        // Something under a heading: one that sat over nothing reads as though it missed its text.
        if (children.Count == 0 && s.Table is null && (s.Items is null || s.Items.Count == 0))
            section.AddParagraph();

        for (var i = 0; i < children.Count; i++)
        {
            // The child path extends the parent path, so [2] gives children [2,1], [2,2] and so
            // on, and the child's bookmark extends the parent's, so each bookmark stays unique.
            int[] child = [.. path, i + 1];
            // The path depth selects the heading level: depth 2 is Heading 2, depth 3 is Heading
            // 3, and anything deeper stays at Heading 4.
            var style = child.Length switch { 2 => BuiltinStyle.Heading2, 3 => BuiltinStyle.Heading3, _ => BuiltinStyle.Heading4 };
            Heading(section, children[i].Title, style, $"{bookmark}_{i + 1}");
            WriteBody(section, children[i], info, child, $"{bookmark}_{i + 1}");
        }
    }

    private static void WriteTable(IWSection section, TemplateTable spec, StudyInfo info)
    {
        var table = section.AddTable();

        // A register to fill in: a row of column headings, under the title where there is one, over
        // blank rows, at least one.
        if (spec.Columns is { Count: > 0 } columns)
        {
            var tall = spec.Title is not null;
            // The row count is the optional title row, plus one row of column headings, plus the
            // blank rows. A zero or negative EmptyRows still yields one blank row.
            var count = (tall ? 1 : 0) + 1 + Math.Max(1, spec.EmptyRows);

            table.ResetCells(count, columns.Count);
            var first = 0;
            if (tall)
            {
                HeaderCell(table, 0, 0, spec.Title!);
                // A one-column table has nothing to merge the title across.
                if (columns.Count > 1) table.ApplyHorizontalMerge(0, 0, columns.Count - 1);
                first = 1;
            }

            for (var c = 0; c < columns.Count; c++)
                HeaderCell(table, first, c, columns[c], light: tall);
        }
        else
        {
            // A form to complete, one label and one value to a row.
            var rows = spec.Rows ?? [];
            var tall = spec.Title is not null;

            // A form with no rows and no title makes a table with zero rows.
            table.ResetCells(rows.Count + (tall ? 1 : 0), 2);
            var first = 0;
            if (tall)
            {
                // The title reads as a heading rather than a note, and merges across the form's two
                // cells: left as it was in the second column it looked like one of the fields.
                HeaderCell(table, 0, 0, spec.Title!);
                table.ApplyHorizontalMerge(0, 0, 1);
                first = 1;
            }

            foreach (var row in rows)
            {
                Cell(table, first, 0, row.Label).CellFormat.BackColor = LabelFill;

                // An intake form is part written from the order, so the value comes with the file's
                // name and client where those are known; blank is what is left for an unknown one.
                var value = Prefill(row.Value, info);
                // A value that is null or empty after substitution leaves the value cell blank.
                if (value is not null) Cell(table, first, 1, value);
                first++;
            }
        }

        table.TableFormat.Borders.BorderType = BorderStyle.Single;
        table.TableFormat.Borders.LineWidth = 0.5f;
        table.TableFormat.Borders.Color = Rule;
        table.TableFormat.Paddings.All = 4f;
        // The empty paragraph after the table keeps following content, or the next table, from
        // joining onto it.
        section.AddParagraph();
    }

    /// <summary>A row value with the file's own name and client written in, where the value asks for them.</summary>
    private static string? Prefill(string? value, StudyInfo info)
    {
        // A null client or name replaces its placeholder with nothing. Substitution runs once, so
        // a client name containing "{name}" is then replaced by the name.
        var text = value?.Replace("{client}", info.Client).Replace("{name}", info.Name);
        return text is { Length: > 0 } ? text : null;
    }

    private static void HeaderCell(IWTable table, int row, int column, string text, bool light = false)
    {
        var cell = table[row, column];
        cell.CellFormat.BackColor = light ? LabelFill : Charcoal;
        var run = cell.AddParagraph().AppendText(text);
        run.CharacterFormat.Bold = true;
        run.CharacterFormat.TextColor = light ? Ink : Color.White;
    }

    private static WTableCell Cell(IWTable table, int row, int column, string text)
    {
        var cell = table[row, column];
        cell.AddParagraph().AppendText(text);
        return cell;
    }

    private static IWParagraph Heading(IWSection section, string text, BuiltinStyle style, string bookmark)
    {
        var paragraph = section.AddParagraph();
        paragraph.AppendBookmarkStart(bookmark);
        paragraph.AppendText(text);
        paragraph.AppendBookmarkEnd(bookmark);
        // The style is applied after the bookmark and text are appended, and it sets paragraph
        // formatting only. ApplyHouseStyles later restyles these built-in styles for the whole
        // document.
        paragraph.ApplyStyle(style);
        return paragraph;
    }

    private static void ApplyHouseStyles(Syncfusion.DocIO.DLS.WordDocument word)
    {
        Style(word, "Normal", 11f, false, Ink, after: 6f);
        Style(word, "Title", 24f, true, Ink, before: 120f, after: 6f);
        Style(word, "Subtitle", 13f, false, Charcoal, after: 6f);
        Style(word, "Heading 1", 16f, true, Ink, before: 18f, after: 6f);
        Style(word, "Heading 2", 13f, true, Ink, before: 12f, after: 4f);
        Style(word, "Heading 3", 11f, true, Charcoal, before: 10f, after: 2f);
        Style(word, "Heading 4", 11f, true, Charcoal, before: 8f, after: 2f, italic: true);

        if (word.Styles.FindByName("List Paragraph") is WParagraphStyle list)
            list.CharacterFormat.FontName = "Arial";
    }

    private static void Style(Syncfusion.DocIO.DLS.WordDocument word, string name, float size, bool bold, Color color, float before = 0, float after = 0, bool italic = false)
    {
        // A style that is not in the document is skipped rather than created.
        if (word.Styles.FindByName(name) is not WParagraphStyle style) return;

        style.CharacterFormat.FontName = "Arial";
        style.CharacterFormat.FontSize = size;
        style.CharacterFormat.Bold = bold;
        style.CharacterFormat.Italic = italic;
        style.CharacterFormat.TextColor = color;
        style.ParagraphFormat.BeforeSpacing = before;
        style.ParagraphFormat.AfterSpacing = after;
    }
}
