using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Sollanex.Api.Modules.Assistant;

// The subheading's blocks — the same ones the editor holds — with the edits applied. A drawn table or
// chart comes back with whatever it is now: its cells, in their current order.
public static class SectionEdits
{
    public const string Replace = "replace", Insert = "insert", Delete = "delete";

    // What you can do in one turn: rewrite a block someone already had, put a new one in after one,
    // or take one out. Three shapes, all there are.
    public static JsonObject Schema(bool group = false)
    {
        var content = SectionDraft.BlockSchemas();
        // A null content is allowed by the schema so that a delete can say nothing; Apply rejects
        // null content on a replace or an insert.
        content.Add(new JsonObject { ["type"] = "null" });

        var changes = Changes(content);
        if (!group) return changes;

        // Each change also names the heading it belongs to
        var items = changes["items"]!.AsObject();
        // Heading may be null but is still required, so every change carries the key even when it
        // has no heading.
        items["properties"]!["heading"] = new JsonObject { ["type"] = new JsonArray("string", "null") };
        // Every property is listed as required, matching additionalProperties false, so the model
        // must send each key and uses null where there is no value.
        items["required"]!.AsArray().Add("heading");
        return changes;
    }

    private static JsonObject Changes(JsonArray content) => new()
    {
        ["type"] = "array",
        ["items"] = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["op"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray(Replace, Insert, Delete) },
                ["block"] = new JsonObject { ["type"] = new JsonArray("string", "null") },
                ["content"] = new JsonObject { ["anyOf"] = content },
            },
            ["required"] = new JsonArray("op", "block", "content"),
            ["additionalProperties"] = false,
        },
    };

    /// <summary>
    /// The caption match is lazy, so a trailing " – Source: X" or " - Source: X" goes to source;
    /// the dash needs whitespace on both sides.
    /// </summary>
    private static Regex CaptionLine() => new(@"^(?:Table|Figure)\s+\d+\s*:\s*(?<caption>.*?)(?:\s+[–-]\s+Source:\s*(?<source>.*))?$");

    // The document's blocks in the draft's shape: text as the editor has it now, a table's cells and a
    // drawing's caption from the editor, and the rest of a table, chart or steps from what was drafted.
    public static JsonArray Current(string? draft, IReadOnlyList<DocumentBlock> document)
    {
        var drafted = SectionDraft.Blocks(draft).OfType<JsonObject>().ToList();
        // Drafted blocks with ids are matched to editor blocks by id; tables and charts without
        // ids are matched by order through the queues below.
        var byId = drafted.Where(b => b["id"] is not null).ToDictionary(b => b["id"]!.GetValue<string>());
        Queue<JsonObject> Unnamed(string type) => new(drafted.Where(b => b["id"] is null && b["type"]?.GetValue<string>() == type));
        var tables = Unnamed("table");
        var charts = Unnamed("chart");

        // Every citation in the draft, by its id; the first one with an id wins
        var cited = drafted.SelectMany(b => b["citations"]?.AsArray() ?? [])
            .OfType<JsonObject>()
            .Where(c => c["id"] is not null)
            .GroupBy(c => c["id"]!.GetValue<string>())
            .ToDictionary(g => g.Key, g => g.First());

        // The draft's citations for the block, each with the quote the editor holds for it
        JsonObject Marked(JsonObject said, DocumentBlock from)
        {
            JsonArray quoted = [];
            foreach (var cite in from.Citations ?? [])
            {
                // A citation is kept only if the draft knows its id and the editor still holds a
                // non-blank quote for it.
                if (!cited.TryGetValue(cite.Id, out var c) || string.IsNullOrWhiteSpace(cite.Quote)) continue;

                var woven = (JsonObject)c.DeepClone();
                // Line breaks in the quote are joined with single spaces, so "a\n b" becomes "a
                // b".
                woven["quote"] = string.Join(' ', cite.Quote.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                quoted.Add(woven);
            }

            if (quoted.Count > 0) said["citations"] = quoted;
            return said;
        }

        JsonArray blocks = [];

        foreach (var block in document)
        {
            byId.TryGetValue(block.Id, out var kept);

            switch (block.Kind)
            {
                case "paragraph":
                    // An empty paragraph is left out
                    if (string.IsNullOrWhiteSpace(block.Text)) continue;
                    if (SectionDraft.Block(Marked(new JsonObject { ["type"] = "paragraph", ["text"] = block.Text.Trim() }, block)) is { } said)
                        blocks.Add(SectionDraft.WithId(said, block.Id));
                    break;
                case "steps":
                    // Steps are kept as they were drafted
                    if (kept?["type"]?.GetValue<string>() != "steps") continue;
                    blocks.Add(kept.DeepClone());
                    break;
                case "label" or "bullets" or "heading" or "formula":
                    // Lines become bullet items, or run together as one line of text
                    string[] lines = (block.Text ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    JsonObject rebuilt = block.Kind is "bullets" ? new JsonObject { ["type"] = "bullets", ["items"] = new JsonArray(lines.Select(line => (JsonNode)line).ToArray()) }
                                                                 : new JsonObject { ["type"] = block.Kind, ["text"] = string.Join(' ', lines) };
                    if (SectionDraft.Block(Marked(rebuilt, block)) is { } marked)
                        blocks.Add(SectionDraft.WithId(marked, block.Id));
                    break;
                case "table" when block.Columns is { Count: > 0 } && block.Rows is { Count: > 0 }:
                {
                    // A table with a matching id reuses its drafted fields; otherwise the next
                    // unnamed drafted table is used, and failing that an empty caption with no
                    // source.
                    var table = kept?["type"]?.GetValue<string>() == "table"
                        ? kept
                        : tables.Count > 0 ? tables.Dequeue() : new JsonObject { ["type"] = "table", ["caption"] = "", ["source"] = null };
                    var filled = (JsonObject)table.DeepClone();
                    filled["columns"] = new JsonArray(block.Columns.Select(c => (JsonNode)c).ToArray());
                    filled["rows"] = new JsonArray(block.Rows.Select(r => (JsonNode)new JsonArray(r.Select(c => (JsonNode)c).ToArray())).ToArray());
                    Captioned(filled, block.Text);
                    if (SectionDraft.Block(filled) is { } normalised) blocks.Add(SectionDraft.WithId(normalised, block.Id));
                    break;
                }
                // A chart is dropped when neither its id nor a spare unnamed drafted chart
                // supplies its data, because the editor holds only its caption.
                case "chart" when (kept?["type"]?.GetValue<string>() == "chart" || charts.Count > 0):
                    var chart = kept?["type"]?.GetValue<string>() == "chart" ? kept : charts.Dequeue();
                    chart = (JsonObject)chart.DeepClone();
                    Captioned(chart, block.Text);
                    if (SectionDraft.Block(chart) is { } figure) blocks.Add(SectionDraft.WithId(figure, block.Id));
                    break;
            }
        }

        return blocks;
    }

    // A caption line such as "Table 1: ... – Source: ..." sets the drawing's caption and source
    private static void Captioned(JsonObject figure, string? line)
    {
        if (CaptionLine().Match(line?.Trim() ?? "") is not { Success: true } match) return;

        figure["caption"] = match.Groups["caption"].Value;
        // A caption line without a source clears any drafted source.
        figure["source"] = match.Groups["source"].Success ? match.Groups["source"].Value : null;
    }

    // One subheading: its title and the ids of its blocks, the heading first.
    public sealed record Scope(string Title, IReadOnlyList<string> Blocks);

    // The blocks under a heading, up to the next heading, or null when that heading isn't there.
    public static Scope? Under(JsonArray current, string? headingBlock)
    {
        var blocks = current.OfType<JsonObject>().ToList();
        // A null heading id, or an id whose block is not a heading, gives null.
        var at = headingBlock is null ? -1 : blocks.FindIndex(b => b["id"]?.GetValue<string>() == headingBlock && b["type"]?.GetValue<string>() == "heading");

        if (at < 0) return null;

        // Collection stops at the next heading of any kind, and the heading itself is put first.
        var under = blocks.Skip(at + 1).TakeWhile(b => b["type"]?.GetValue<string>() != "heading").Prepend(blocks[at]);
        return new(blocks[at]["text"]?.GetValue<string>() ?? "", under.Select(b => b["id"]!.GetValue<string>()).ToList());
    }

    // Every change names one of the given blocks
    public static bool Within(JsonElement edits, IReadOnlyList<string> blocks) =>
        edits.EnumerateArray().All(edit => edit.GetProperty("block").GetString() is { } block && blocks.Contains(block));

    // The blocks with the model's changes made, one after another
    public static JsonArray Apply(JsonArray current, JsonElement edits)
    {
        // Changes work on deep copies, so the caller's array is not altered when a later change
        // throws.
        List<JsonObject> blocks = [.. current.Select(b => b.DeepClone().AsObject())];
        Dictionary<string, string> lastInserted = [];

        foreach (var edit in edits.EnumerateArray())
        {
            JsonObject Content() => (edit.GetProperty("content").ValueKind is JsonValueKind.Object ? SectionDraft.Block(JsonNode.Parse(edit.GetProperty("content").GetRawText())) : null)
                ?? throw new OpenAiException("The assistant gave a change with nothing in it. Ask it again.");

            var block = edit.GetProperty("block").GetString();
            switch (edit.GetProperty("op").GetString())
            {
                case Replace:
                    blocks[Index(block ?? "")] = SectionDraft.WithId(Content(), block);
                    break;
                case Insert:
                    var added = SectionDraft.WithId(Content(), SectionDraft.NewId());
                    // Each insert follows the one before it, so several land in the order that was asked for
                    var anchor = lastInserted.GetValueOrDefault(block ?? "", block);
                    // A null block makes Index return -1, so the insert lands at the very top of
                    // the list.
                    blocks.Insert(Index(anchor) + 1, added);
                    lastInserted[block ?? ""] = added["id"]!.GetValue<string>();
                    break;
                case Delete:
                    blocks.RemoveAt(Index(block ?? ""));
                    break;
            }
        }

        return [.. blocks];

        // Only a null id maps to -1; any id that is not found, including "", throws instead.
        int Index(string? id) => id is null ? -1 : blocks.FindIndex(b => b["id"]?.GetValue<string>() == id) is var at and >= 0 ? at
            : throw new OpenAiException("The assistant referred to a part of the subheading that isn't in the document. Ask it again.");
    }

    // The changes that turn the current blocks into the target: deletions first, then replacements and
    // inserts in the target's order.
    public static JsonArray Diff(JsonArray current, JsonArray target)
    {
        var present = current.Select((block, index) => (id: IdOf((JsonObject)block), index)).ToDictionary(p => p.id, p => p.index);
        HashSet<string> kept = [];
        List<JsonObject> changes = [];
        string? at = null;            // the block last placed
        var reached = -1;

        foreach (var block in target.OfType<JsonObject>())
        {
            // A block counts as kept only if its position in current is past the last kept one, so
            // the kept blocks keep their original relative order. Current [a, b, c] with target
            // [b, a] keeps b; a comes before b in current, so it becomes an insert.
            if (present.TryGetValue(IdOf(block), out var got) && got > reached)
            {
                reached = got;
                kept.Add(IdOf(block));
                if (!JsonNode.DeepEquals(current[got], block)) changes.Add(new() { ["op"] = Replace, ["block"] = IdOf(block), ["content"] = block.DeepClone() });
                at = IdOf(block);
            }
            else
            {
                // A block not kept in place keeps its id, unless that id is empty or already used
                var said = SectionDraft.WithId(block, kept.Contains(IdOf(block)) || present.ContainsKey(IdOf(block)) || IdOf(block).Length == 0 ? SectionDraft.NewId() : IdOf(block));
                // A null "after" means the start of the list; After reads it that way.
                changes.Add(new() { ["op"] = Insert, ["after"] = at, ["content"] = said });
                at = IdOf(said);
            }
        }

        IEnumerable<JsonObject> left = current.Where(block => !kept.Contains(IdOf((JsonObject)block))).Select(block => new JsonObject { ["op"] = Delete, ["block"] = IdOf((JsonObject)block) });

        // Deletes come first, so every "after" and "block" in the later steps names a kept or
        // newly inserted block, never one removed later.
        return new([.. left, .. changes]);

        // the id a block is called by in the change list
        static string IdOf(JsonNode? block) => block?["id"]?.GetValue<string>() ?? "";
    }

    // The blocks as they stand once the given changes are made
    public static JsonArray After(JsonArray current, JsonArray steps)
    {
        List<JsonObject> blocks = [.. current.Select(b => b.DeepClone().AsObject())];

        foreach (var step in steps.OfType<JsonObject>())
        {
            switch (step["op"]?.GetValue<string>())
            {
                case Replace: blocks[At(step["block"])] = step["content"]!.DeepClone().AsObject(); break;
                // Steps run in list order, so an insert may anchor on a block added by an earlier
                // step.
                case Insert: blocks.Insert(step["after"] is null ? 0 : At(step["after"]) + 1, step["content"]!.DeepClone().AsObject()); break;
                case Delete: blocks.RemoveAt(At(step["block"])); break;
            }
        }

        return [.. blocks];

        // Returns -1 when the id is not there: a replace or a delete then throws, while an insert lands at the start.
        int At(JsonNode? id) => blocks.FindIndex(b => b["id"]?.GetValue<string>() == id?.GetValue<string>());
    }

}
