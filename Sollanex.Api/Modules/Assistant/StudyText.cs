using System.Text;
using Syncfusion.DocIO.DLS;

namespace Sollanex.Api.Modules.Assistant;

/// <summary>
/// What has already been written, read the way the researcher means it — never
/// by opening the document's XML.
/// </summary>
public sealed class StudyText {
    private readonly List<Block> _blocks = [];

    public StudyText(string sfdt) {
        if (string.IsNullOrEmpty(sfdt)) return;

        using var word = Syncfusion.EJ2.DocumentEditor.WordDocument.Save(sfdt);

        foreach (WSection section in word.Sections) {
            foreach (IEntity entity in section.Body.ChildEntities) {
                switch (entity) {
                    case WParagraph p:
                        _blocks.Add(new Block(p.Text, HeadingLevel(p),
                            [.. p.ChildEntities.OfType<BookmarkStart>().Select(b => b.Name)]));
                        break;

                    case WTable table:
                        _blocks.Add(new Block(TableText(table), null, []));
                        break;
                }
            }
        }
    }

    /// The text under the paragraph carrying this bookmark — everything until the
    /// next heading at the same level or above it; headings beneath it are bracketed.
    public string? Section(string headingId, int maxChars = 20000) {
        int start = _blocks.FindIndex(b => b.Bookmarks.Contains(headingId));
        if (start < 0) return null;

        int level = _blocks[start].HeadingLevel ?? int.MaxValue;
        var text = new StringBuilder();

        for (int i = start + 1; i < _blocks.Count && text.Length < maxChars; i++) {
            var block = _blocks[i];
            if (block.HeadingLevel is int next && next <= level) break;
            if (!string.IsNullOrWhiteSpace(block.Text))
                text.AppendLine(block.HeadingLevel is null ? block.Text.Trim() : $"[{block.Text.Trim()}]");
        }

        return text.Length <= maxChars ? text.ToString().TrimEnd() : text.ToString(0, maxChars) + " …";
    }

    /// How much the researcher has written under it — its lines and tables, with
    /// the bracketed headings beneath it left out.
    public int WrittenChars(string headingId)
        => (Section(headingId, int.MaxValue) ?? "").Split('\n').Where(line => !line.StartsWith('['))
            .Sum(line => line.Trim().Length);

    private static int? HeadingLevel(WParagraph p) {
        string? style = p.StyleName;
        return style is not null && style.StartsWith("Heading ", StringComparison.Ordinal)
            && int.TryParse(style.AsSpan(8), out int level) ? level : null;
    }

    private static string TableText(WTable table)
        => string.Join('\n', table.Rows.Cast<WTableRow>().Select(row =>
            string.Join(" | ", row.Cells.Cast<WTableCell>().Select(cell =>
                string.Join(' ', cell.Paragraphs.Cast<WParagraph>()
                    .Select(p => p.Text.Trim()).Where(t => t.Length > 0))))));

    private sealed record Block(string Text, int? HeadingLevel, IReadOnlyList<string> Bookmarks);
}
