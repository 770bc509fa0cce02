using System.Text;
using System.Text.Json.Nodes;
using Syncfusion.DocIO.DLS;
using Sollanex.Api.Modules.Documents;

namespace Sollanex.Api.Modules.Assistant;

/// <summary>The draft the assistant suggests: a list of text blocks in place of the selection — bullets,
/// a table, any mix — as the editor's own SFDT. Placeholders in the text are highlighted by the same
/// rules the templates use.</summary>
public static class ChatDraft
{
    /// <summary>
    /// The block types Clean accepts, the schema offers and both layouts handle; a type added here
    /// needs a case in each.
    /// </summary>
    public static readonly string[] Types = ["heading", "paragraph", "bullets", "numbered", "table"];

    /// <summary>The model's own output, held to the shape above: a type it knows, and that type's own part.</summary>
    public static List<DraftBlock> Clean(IEnumerable<DraftBlock>? blocks) => (blocks ?? [])
        .Where(b => Types.Contains(b.Type) && b.Type switch
        {
            "heading" or "paragraph" => !string.IsNullOrWhiteSpace(b.Text),
            "bullets" or "numbered" => b.Items is { Count: > 0 },
            _ => b.Rows is { Count: > 0 } && b.Rows.Any(r => r.Count > 0),
        })
        .ToList();

    /// <summary>The schema the model's output is held to.</summary>
    public static JsonObject BlockSchema() => new()
    {
        ["type"] = "object", ["additionalProperties"] = false, ["required"] = new JsonArray("type", "level", "text", "items", "rows"),
        ["properties"] = new JsonObject
        {
            ["type"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray(Types.Select(t => (JsonNode?)t).ToArray()) },
            ["level"] = new JsonObject { ["type"] = new JsonArray("integer", "null"), ["description"] = "A heading's level, 1 to 4; null otherwise." },
            ["text"] = new JsonObject { ["type"] = new JsonArray("string", "null"), ["description"] = "A heading's or a paragraph's text; null for a list or a table." },
            ["items"] = new JsonObject { ["type"] = new JsonArray("array", "null"), ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = "A list's points, in order; null otherwise." },
            ["rows"] = new JsonObject { ["type"] = new JsonArray("array", "null"), ["items"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" } }, ["description"] = "A table's rows of cells, the first row its column headings; null otherwise." },
        },
    };

    /// <summary>Lays the blocks out as a new document in the editor's own SFDT.</summary>
    public static string ToSfdt(IReadOnlyList<DraftBlock> blocks)
    {
        using var doc = new WordDocument();
        var body = doc.AddSection();

        foreach (var block in blocks)
        {
            switch (block.Type)
            {
                case "heading":
                    var heading = (WParagraph)body.AddParagraph();
                    Write(heading, block.Text);
                    // Heading1 through Heading4 are taken as consecutive values, so a level of 3
                    // gives Heading1 + 2; a null level counts as 1 and anything outside 1 to 4 is
                    // clamped.
                    heading.ApplyStyle(BuiltinStyle.Heading1 + Math.Clamp(block.Level ?? 1, 1, 4) - 1);
                    break;
                case "paragraph":
                    Write((WParagraph)body.AddParagraph(), block.Text);
                    break;
                case "bullets":
                case "numbered":
                    for (var i = 0; i < block.Items!.Count; i++)
                    {
                        var item = (WParagraph)body.AddParagraph();
                        Write(item, block.Items[i]);
                        // Only the first numbered item starts a list; each later one continues it,
                        // so a second numbered block again starts from its own first item.
                        if (block.Type == "bullets") item.ListFormat.ApplyDefBulletStyle();
                        else if (i == 0) item.ListFormat.ApplyDefNumberedStyle();
                        else item.ListFormat.ContinueListNumbering();
                    }
                    break;
                case "table":
                    var rows = block.Rows!;
                    // Rows may differ in length, so the grid takes the widest row and short rows
                    // get empty cells; with rows of 2, 3 and 1 cells, every row has 3.
                    var columns = rows.Max(r => r.Count);
                    var table = body.AddTable();
                    table.ResetCells(rows.Count, columns);
                    table.ApplyStyle(BuiltinTableStyle.TableGrid);
                    for (var r = 0; r < rows.Count; r++)
                        for (var c = 0; c < columns; c++)
                        {
                            var runs = Write(table.Rows[r].Cells[c].AddParagraph() as WParagraph, c < rows[r].Count ? rows[r][c] : "");
                            if (r == 0) runs.ForEach(run => run.CharacterFormat.Bold = true);
                        }
                    // Clean keeps a table only with at least one row, so row 0 always exists here;
                    // its runs are bolded above and the row repeats as the header.
                    table.Rows[0].IsHeader = true;
                    // An empty paragraph after the table keeps the next block from touching it.
                    body.AddParagraph();
                    break;
            }
        }

        return WordDocuments.ToSfdt(doc);
    }

    /// <summary>The suggestion as plain text, for the assistant's history.</summary>
    public static string ToText(IReadOnlyList<DraftBlock> blocks)
    {
        var text = new StringBuilder();
        foreach (var block in blocks)
        {
            switch (block.Type)
            {
                case "heading":
                    // Same clamp as the document's heading style, written as 1 to 4 leading '#'.
                    text.AppendLine($"{new string('#', Math.Clamp(block.Level ?? 1, 1, 4))} {block.Text}");
                    break;
                case "paragraph":
                    text.AppendLine(block.Text);
                    break;
                case "bullets":
                    foreach (var item in block.Items!)
                        text.AppendLine($"- {item}");
                    break;
                case "numbered":
                    for (var i = 0; i < block.Items!.Count; i++)
                        text.AppendLine($"{i + 1}. {block.Items[i]}");
                    break;
                case "table":
                    foreach (var row in block.Rows!)
                        text.AppendLine($"| {string.Join(" | ", row)} |");
                    break;
            }
            // A blank line separates blocks; the final one goes with TrimEnd.
            text.AppendLine();
        }
        return text.ToString().TrimEnd();
    }

    /// <summary>Writes a text that may carry placeholders, each one highlighted yellow;
    /// returns the runs, so a caller can still adjust them.</summary>
    static List<WTextRange> Write(WParagraph? paragraph, string? text)
    {
        var runs = new List<WTextRange>();
        foreach (var (value, isPlaceholder) in Placeholders.Runs(text))
        {
            var run = (WTextRange)paragraph!.AppendText(value);
            // Only the parts Placeholders marks as placeholders are highlighted; plain text between them
            // is left as is.
            if (isPlaceholder) run.CharacterFormat.HighlightColor = Syncfusion.Drawing.Color.Yellow;
            runs.Add(run);
        }
        return runs;
    }
}
