using System.Text;
using System.Text.Json.Nodes;
using Syncfusion.DocIO.DLS;

namespace Sollanex.Api.Modules.Assistant;

/// <summary>
/// What a chat may do about a document besides reading it:
///
///   read_section, for the part of a long document a request is about;
///   calculate, for a figure worked out from others.
/// </summary>
public sealed class ChatTools
{
    /// <summary>The most of one section given back for one reading.</summary>
    private const int MaxSectionChars = 60_000;

    /// <summary>
    /// Tools this chat was given besides its own, each set answering for its own
    /// names. `CallAsync` looks across them by name before it answers itself.
    /// </summary>
    private readonly IReadOnlyList<IChatToolSet> _more;

    public ChatTools(DocumentText document, IReadOnlyList<IChatToolSet>? more = null)
    {
        _doc = document;
        _more = more ?? Array.Empty<IChatToolSet>();
    }
    private readonly DocumentText _doc;

    /// <summary>The tools in the shape the Responses API expects.</summary>
    public JsonArray Definitions()
    {
        var tools = new JsonArray
        {
            // The provider's own web search.
            new JsonObject { ["type"] = "web_search" },
            Function(
                "calculate",
                "Works out arithmetic exactly: totals, shares, interest, a sum per period, dates " +
                "apart in days. Use it for every figure worked out from others, never your own " +
                "arithmetic. An expression has numbers written plain (1234567, never 1,234,567), " +
                "+ - * / ^, brackets, the names of calculations before it in the same call, and " +
                "sum(...), avg(...), min(...), max(...), abs(x), round(x, places), pct(part, whole), " +
                "growth(from, to) and cagr(first, last, periods).",
                new JsonObject
                {
                    ["calculations"] = new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject
                        {
                            ["type"] = "object",
                            ["properties"] = new JsonObject
                            {
                                ["name"] = new JsonObject { ["type"] = "string" },
                                ["expression"] = new JsonObject { ["type"] = "string" },
                            },
                            ["required"] = new JsonArray("name", "expression"),
                            ["additionalProperties"] = false,
                        },
                    },
                }),
            Function(
                "read_section",
                "Reads everything under one heading of the document, when the document is too " +
                "long to have been given whole.",
                new JsonObject
                {
                    ["heading"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "The heading's text, exactly as the document has it.",
                    },
                }),
        };
        // Added after the chat's own tools, in the order the sets were given.
        foreach (var tool in _more.SelectMany(set => set.Definitions()))
            tools.Add(tool);
        return tools;
    }

    /// <summary>
    /// What a step is doing, said to the person; never refuses, and never leaves a
    /// step unnamed. A tool of one of the other sets is that set's to describe.
    /// </summary>
    public string Title(string name, JsonObject? args)
    {
        var more = _more.FirstOrDefault(set => set.Has(name));
        if (more != null) return more.Title(name, args);
        return name switch
        {
            "calculate" => "Working out the figures",
            "read_section" => "Reading “" + args?["heading"]?.GetValue<string>() + "”",
            _ => "Working",
        };
    }

    /// <summary>
    /// One tool the reasoner asked for, the result handed back to it. A mistake in the
    /// arguments is the reasoner's to fix, not the chat's to refuse: a word comes back
    /// saying what went wrong, and the request still finishes.
    /// </summary>
    public async Task<JsonNode?> CallAsync(string name, JsonObject args, CancellationToken ct)
    {
        // The other sets are asked before the chat's own names, so a set that claims `calculate`
        // or `read_section` takes them over; among sets, the first that claims a name wins.
        var more = _more.FirstOrDefault(set => set.Has(name));
        if (more != null) return await more.CallAsync(name, args, ct);
        return Call(name, args);
    }

    private JsonNode? Call(string name, JsonObject args) =>
        name switch
        {
            "read_section" =>
                _doc.Section(args["heading"]?.GetValue<string>() ?? "", MaxSectionChars) is { } section
                    ? section.Length == 0 ? "Nothing is written under that heading yet." : section
                    : $"The document has no heading “{args["heading"]}”. Its headings are:\n" +
                        string.Join('\n', _doc.Headings),
            "calculate" => Calculate(args["calculations"] as JsonArray),
            _ => "There is no tool named " + name + ".",
        };

    /// <summary>
    /// The answer line by line, each calculation able to lean on those it comes
    /// after. A calculation that can't run is said so on its own line rather than
    /// ending the others.
    /// </summary>
    private static string Calculate(JsonArray? calculations)
    {
        // Null, a non-array and an empty array all get the same answer.
        if (calculations is not { Count: > 0 })
            return "Give at least one calculation.";

        // One calculator for the whole call, so a later line can use the names worked out before
        // it. Lines run in the given order, so a name used ahead of its own line can't be found.
        var calculator = new Calculator();
        return string.Join('\n', calculations.Select(calculation =>
        {
            // A missing name or expression becomes an empty string, so the line still gets an
            // answer instead of a null error.
            var name = calculation?["name"]?.GetValue<string>()?.Trim() ?? "";
            var expression = calculation?["expression"]?.GetValue<string>() ?? "";
            try
            {
                return name + " = " + Calculator.Format(calculator.Evaluate(name, expression));
            }
            catch (FormatException e)
            {
                // Only a FormatException is turned into a line; any other exception ends the whole
                // call.
                return name + ": couldn't be worked out (" + e.Message + ")";
            }
        }));
    }

    public static JsonObject Function(string name, string description, JsonObject properties) =>
        new()
        {
            ["type"] = "function",
            ["name"] = name,
            ["description"] = description,
            // On, so the arguments always match the shape written here. Strict mode
            // makes every property required.
            ["strict"] = true,
            ["parameters"] = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = properties,
                ["required"] = new JsonArray(properties.Select(p => (JsonNode?)p.Key).ToArray()),
                ["additionalProperties"] = false,
            },
        };
}

/// <summary>
/// The document as the chat reasons about it: its words, in order, each heading
/// marked by its level, a table as the rows it holds — not the runs and ranges the Syncfusion
/// document is made of.
/// </summary>
public sealed class DocumentText
{
    private readonly List<(string Text, int? Level)> _blocks = new();

    public DocumentText(string sfdt)
    {
        // An empty or null sfdt gives a document with no blocks: `IsEmpty` is true and no heading
        // is ever found.
        if (string.IsNullOrEmpty(sfdt)) return;

        using var word = Syncfusion.EJ2.DocumentEditor.WordDocument.Save(sfdt);
        // Only the top level of each body is read. A paragraph inside a table cell reaches the
        // text only through `TableText`, never as a heading.
        foreach (var section in word.Sections.OfType<WSection>())
        foreach (var child in section.Body.ChildEntities)
        {
            switch (child)
            {
                // Paragraphs that are empty or only whitespace are dropped, so they never count as
                // a heading or a block.
                case WParagraph paragraph when !string.IsNullOrWhiteSpace(paragraph.Text):
                    _blocks.Add((paragraph.Text.Trim(), HeadingLevel(paragraph)));
                    break;
                case WTable table:
                    _blocks.Add((TableText(table), null));
                    break;
            }
        }
    }

    public bool IsEmpty => _blocks.Count == 0;

    public IEnumerable<string> Headings =>
        _blocks.Where(b => b.Level != null).Select(b => new string(' ', (b.Level!.Value - 1) * 2) + b.Text);

    /// <summary>The whole document, headings marked `#` by level, kept to `maxChars`.</summary>
    public string Whole(int maxChars)
    {
        var output = new StringBuilder();
        foreach (var block in _blocks)
            output.AppendLine(block.Level is { } level
                ? new string('#', Math.Min(level, 6)) + " " + block.Text
                : block.Text);
        return Cut(output.ToString().TrimEnd(), maxChars);
    }

    /// <summary>
    /// The words under one heading, every level down until the next heading at the
    /// same level or higher. Null when the document has no such heading.
    /// </summary>
    public string? Section(string heading, int maxChars)
    {
        // Matched by the heading's bare text, ignoring case and the spaces around the asked
        // heading, so the indented list from `Headings` must be trimmed before it matches. With
        // two equal headings, the first wins.
        var at = _blocks.FindIndex(b => b.Level != null
            && string.Equals(b.Text, heading.Trim(), StringComparison.OrdinalIgnoreCase));
        // Null tells the caller the heading is missing; an empty string means the heading exists
        // with nothing under it, and the two get different answers.
        if (at < 0) return null;

        var level = _blocks[at].Level!.Value;
        var output = new StringBuilder();
        for (var i = at + 1; i < _blocks.Count; i++)
        {
            var (text, blockLevel) = _blocks[i];
            // A heading at the same level or higher ends the section; deeper headings stay in it.
            // Plain paragraphs and tables have no level and never end it.
            if (blockLevel is { } l && l <= level) break;
            output.AppendLine(blockLevel is { } subLevel ? new string('#', Math.Min(subLevel, 6)) + " " + text : text);
        }
        return Cut(output.ToString().TrimEnd(), maxChars);
    }

    /// <summary>
    /// Example: 60,100 characters with a limit of 60,000 keep the first 60,000, then the note
    /// "60,100 − 60,000 = 100 more characters". The note itself is beyond the limit.
    /// </summary>
    public static string Cut(string text, int max) =>
        text.Length <= max ? text : text[..max] + $" … [cut here for length: {text.Length - max:N0} more characters]";

    /// <summary>
    /// Which level a paragraph is, if its style makes it one at all — a heading, or
    /// the title, which counts as the topmost.
    /// </summary>
    private static int? HeadingLevel(WParagraph paragraph)
    {
        var style = paragraph.StyleName;
        // "Heading " is 8 characters, so the level is the number after it; a style such as
        // "Heading X" doesn't parse and isn't a heading.
        if (style != null && style.StartsWith("Heading ", StringComparison.Ordinal)
            && int.TryParse(style.AsSpan(8), out var level))
            return level;
        // The title counts as level 1, so it closes a level 1 section the same way a level 1
        // heading does.
        return style == "Title" ? 1 : null;
    }

    private static string TableText(WTable table) => string.Join('\n', table.Rows.Cast<WTableRow>().Select(row =>
        "| " + string.Join(" | ", row.Cells.Cast<WTableCell>().Select(cell =>
            string.Join(' ', cell.Paragraphs.Cast<WParagraph>().Select(p => p.Text.Trim()).Where(t => t.Length > 0))))
        + " |"));
}
