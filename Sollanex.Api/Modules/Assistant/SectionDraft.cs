using System.Text.Json;
using System.Text.Json.Nodes;
using Sollanex.Api.Modules.Documents;
using Sollanex.Api.Modules.Templates;

namespace Sollanex.Api.Modules.Assistant;

/// <summary>
/// What a template section asks the writer for, and how the writer's answer is turned into the section's draft.
/// A draft takes one of three shapes, chosen by the section's table (<see cref="ShapeOf"/>):
///
/// * **Blocks** — ordered blocks: paragraphs and bullets with their citations, headings, labels, formulas,
///   steps, tables and charts.
/// * **Rows** — one text cell per column of the section's table, given once per row.
/// * **Fields** — one text per labelled row of the section's table.
///
/// Every shape also carries the draft's sources. A draft travels as JSON text; an older draft with paragraphs
/// or segments is read back as blocks with plain text (<see cref="Parse"/>).
/// </summary>
public static class SectionDraft
{
    /// <summary>The kinds of chart a chart block may be.</summary>
    private static readonly string[] ChartKinds = ["column", "bar", "line", "pie"];

    /// <summary>Web defaults, used to read a figure block into its figure type.</summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    /// <summary>The key a source is told apart by — its link, or its name when it has none — trimmed and lowercased.</summary>
    internal static string Alias(JsonNode? source)
    {
        var link = source?["link"]?.GetValue<string>();
        // The link wins over the name, so two entries with the same link and different names count
        // as one source.
        return (link is { Length: > 0 } ? link : source?["name"]?.GetValue<string>() ?? "").Trim().ToLowerInvariant();
    }

    /// <summary>
    /// The source a figure is from, as one phrase ready for the end of its caption, or nothing when the block
    /// does not say.
    /// </summary>
    internal static string FromSource(JsonNode? block)
    {
        var source = block?["source"]?.GetValue<string>();

        // The phrase starts with a space and an en dash so that it can be appended straight after
        // a caption.
        return source is null or { Length: 0 } ? "" : " – Source: " + source;
    }

    /// <summary>
    /// The shape a section asks for: rows when its table has columns, fields when its table has rows,
    /// otherwise blocks.
    /// </summary>
    public static DraftShape ShapeOf(TemplateSection? source) => source?.Table switch
    {
        { Columns.Count: > 0 } => DraftShape.Rows,
        { Rows.Count: > 0 } => DraftShape.Fields,
        _ => DraftShape.Blocks,
    };

    /// <summary>The schema of a draft's sources: a name, an optional link, a description, and whether the source
    /// is published or the client's.</summary>
    private static JsonObject Sources()
    {
        var source = new Dictionary<string, JsonNode>
        {
            ["name"] = Str(),
            ["link"] = Nullable(Str()),
            ["description"] = Str()
        };
        source["kind"] = new JsonObject
        {
            ["type"] = "string",
            ["enum"] = new JsonArray("published", "client")
        };
        return Arr(Obj(source));
    }

    private static JsonObject Citations() => Arr(Obj(new()
    {
        ["quote"] = Str(),
        ["source"] = Str(),
        ["fact"] = Nullable(Str()),
        ["took"] = Str(),
        ["where"] = Nullable(Str())
    }));

    /// <summary>One schema per kind of block a draft may hold.</summary>
    public static JsonArray BlockSchemas() => new(Obj(new()
    {
        ["type"] = Only("paragraph"),
        ["text"] = Str(),
        ["citations"] = Citations()
    }),
    Obj(new()
    {
        ["type"] = Only("heading"),
        ["text"] = Str()
    }),
    Obj(new()
    {
        ["type"] = Only("label"),
        ["text"] = Str()
    }),
    Obj(new()
    {
        ["type"] = Only("bullets"),
        ["items"] = Arr(Str()),
        ["citations"] = Citations()
    }),
    Obj(new()
    {
        ["type"] = Only("formula"),
        ["text"] = Str()
    }),
    Obj(new()
    {
        ["type"] = Only("steps"),
        ["title"] = Str(),
        // the steps in their order; the numbering is not part of the text
        ["items"] = Arr(Str())
    }),
    Obj(new()
    {
        ["type"] = Only("table"),
        ["caption"] = Str(),
        ["source"] = Nullable(Str()),
        ["columns"] = Arr(Str()),
        ["rows"] = Arr(Arr(Str()))
    }),
    Obj(new()
    {
        ["type"] = Only("chart"),
        ["chart"] = new JsonObject
        {
            ["type"] = "string",
            ["enum"] = new JsonArray(ChartKinds.Select(k => (JsonNode)k).ToArray())
        },
        ["caption"] = Str(),
        ["source"] = Nullable(Str()),
        ["unit"] = Nullable(Str()),
        // the bars, or the line's points, or a pie's slices; one number per listed series per category
        ["categories"] = Arr(Str()),
        ["series"] = Arr(Obj(new()
        {
            ["name"] = Str(),
            ["values"] = Arr(new JsonObject
            {
                ["type"] = "number"
            })
        }))
    }));

    /// <summary>The schema of one section's draft: fields labelled by its table's rows, rows of cells, or
    /// blocks — each with the draft's sources.</summary>
    public static JsonObject Schema(TemplateSection? source) => ShapeOf(source) switch
    {
        DraftShape.Fields => Obj(new()
        {
            ["fields"] = Arr(Obj(new()
            {
                ["label"] = new JsonObject
                {
                    ["type"] = "string",
                    ["enum"] = new JsonArray(source!.Table!.Rows.Select(r => (JsonNode)r.Label).ToArray())
                },
                ["text"] = Str()
            })),
            ["sources"] = Sources()
        }),
        DraftShape.Rows => Obj(new()
        {
            ["rows"] = Arr(Arr(Str())),
            ["sources"] = Sources()
        }),
        _ => Obj(new()
        {
            ["blocks"] = Arr(new JsonObject
            {
                ["anyOf"] = BlockSchemas()
            }),
            ["sources"] = Sources()
        })
    };

    /// <summary>The schema of a draft's sources on their own.</summary>
    public static JsonObject SourcesSchema() => Sources();

    /// <summary>
    /// The rules for the section's shape, with a rows section's column names and their count spliced in.
    /// </summary>
    public static string Rules(TemplateAssistant assistant, TemplateSection? source)
    {
        // The shape decides which entry of the assistant's rules is used. The entry is keyed by
        // the shape's name in lowercase.
        var shape = ShapeOf(source);
        // A shape with no rules configured gets an empty string.
        var rules = assistant.Shapes.GetValueOrDefault(shape.ToString().ToLowerInvariant(), "");
        return shape != DraftShape.Rows
            ? rules
            : rules.Replace("{columns}", string.Join(" | ", source!.Table!.Columns))
                .Replace("{column_count}", source.Table.Columns.Count.ToString());
    }

    /// <summary>Removes from <paramref name="answer"/> what the section's shape does not take, giving ids.</summary>
    /// <returns>The draft normalised as JSON text.</returns>
    public static string Normalise(JsonElement answer, TemplateSection source)
    {
        var draft = JsonNode.Parse(answer.GetRawText())!.AsObject();
        switch (ShapeOf(source))
        {
            case DraftShape.Fields:
                {
                    var given = draft["fields"]?.AsArray() ?? [];
                    // Fields follow the order of the table's rows. Labels the table does not list
                    // are dropped. For a repeated label, only the first given field is used. A
                    // field whose text is empty after cleaning is left out.
                    draft["fields"] = new JsonArray(source.Table!.Rows
                        .Select(row => given.FirstOrDefault(f => f?["label"]?.GetValue<string>() == row.Label))
                        .Where(f => OneLine(f?["text"]).Length > 0)
                        .Select(f => (JsonNode)new JsonObject
                        {
                            // The label is equal to the row's label here, because it was matched
                            // on it.
                            ["label"] = f!["label"]!.GetValue<string>(),
                            ["text"] = OneLine(f["text"])
                        }).ToArray());
                    break;
                }
            case DraftShape.Rows:
                {
                    var width = source.Table!.Columns.Count;
                    // Each row is cut or padded to the column count before empty rows are dropped.
                    // The 60-row limit counts only rows that have some text.
                    draft["rows"] = new JsonArray((draft["rows"]?.AsArray() ?? [])
                        .Select(r => Cells(r, width)).Where(r => r.Any(c => c.Length > 0))
                        .Take(60).Select(r => (JsonNode)new JsonArray(r.Select(c => (JsonNode)c).ToArray())).ToArray());
                    break;
                }
            default:
                {
                    var given = draft["blocks"]?.AsArray() ?? [];
                    // Every block gets a fresh id, and any id the answer gave is replaced. Blocks
                    // of unknown kind or with nothing left are dropped.
                    draft["blocks"] = new JsonArray(given.Select(Block).OfType<JsonObject>()
                        .Select(block => (JsonNode)WithId(block, NewId())).ToArray());
                    break;
                }
        }
        return draft.ToJsonString();
    }

    /// <summary>A new block id: the first 10 hex digits of a new GUID.</summary>
    public static string NewId() => Guid.NewGuid().ToString("N")[..10];

    /// <summary>
    /// A copy of <paramref name="block"/> with <paramref name="id"/> as its id, placed first, every other
    /// property of it kept.
    /// </summary>
    public static JsonObject WithId(JsonObject block, string id)
    {
        // The id is set first so that it leads the property order. The loop skips "id" so the
        // block's own id cannot overwrite it.
        var clone = new JsonObject { ["id"] = id };
        // Values are deep-cloned because a node cannot belong to two parents.
        foreach (var (name, value) in block)
            if (name != "id") clone[name] = value?.DeepClone();
        return clone;
    }

    /// <summary>
    /// One block normalised for its kind — or nothing, when its kind is unknown or nothing is left in it.
    /// </summary>
    public static JsonObject? Block(JsonNode? block) => block?["type"]?.GetValue<string>() switch
    {
        "paragraph" when OneLine(block["text"]) is { Length: > 0 } text =>
            Cited(new JsonObject { ["type"] = "paragraph", ["text"] = text }, block["citations"], [text]),
        "heading" or "formula" when OneLine(block["text"]).TrimEnd('.', ':', ' ') is { Length: > 0 } text =>
            new JsonObject { ["type"] = block["type"]!.GetValue<string>(), ["text"] = text },
        "steps" when (block["items"]?.AsArray() ?? []).Select(OneLine).Where(step => step.Length > 0)
                .Take(StudyFigures.MaxSteps).ToList() is { Count: >= 2 } steps =>
            new JsonObject
            {
                ["type"] = "steps",
                ["title"] = Caption(block["title"]).TrimEnd(':'),
                ["items"] = new JsonArray(steps.Select(step => (JsonNode)step).ToArray())
            },
        "label" when OneLine(block["text"]).TrimEnd('.', ':', ' ') is { Length: > 0 } text =>
            new JsonObject { ["type"] = "label", ["text"] = text },
        "bullets" when (block["items"]?.AsArray() ?? []).Select(OneLine).Select(item => item.TrimStart('•', '-', '–', '*', ' '))
                .Where(item => item.Length > 0).ToList() is { Count: > 0 } bullets =>
            Cited(new JsonObject
            {
                ["type"] = "bullets",
                ["items"] = new JsonArray(bullets.Select(item => (JsonNode)item).ToArray())
            }, block["citations"], bullets),
        "table" =>
            ((Func<JsonObject?>)(() =>
            {
                var columns = (block["columns"]?.AsArray() ?? []).Select(c => c?.GetValue<string>()?.Trim() ?? "")
                    .Take(StudyFigures.MaxColumns).ToList();
                var rows = (block["rows"]?.AsArray() ?? []).Select(r => Cells(r, columns.Count))
                    .Where(r => r.Any(c => c.Length > 0)).Take(StudyFigures.MaxRows).ToList();
                return columns.Count > 0 && rows.Count > 0 ? new JsonObject
                {
                    ["type"] = "table",
                    ["caption"] = Caption(block["caption"]),
                    ["source"] = Caption(block["source"]) is { Length: > 0 } source ? source : null,
                    ["columns"] = new JsonArray(columns.Select(c => (JsonNode)c).ToArray()),
                    ["rows"] = new JsonArray(rows.Select(r => (JsonNode)new JsonArray(r.Select(c => (JsonNode)c).ToArray())).ToArray())
                } : null;
            }))(),
        "chart" =>
            ((Func<JsonObject?>)(() =>
            {
                var chart = block["chart"]?.GetValue<string>();
                var categories = (block["categories"]?.AsArray() ?? [])
                    .Select(c => c?.GetValue<string>()?.Trim() ?? "").Take(StudyFigures.MaxCategories).ToList();
                var series = (block["series"]?.AsArray() ?? []).Select(s => (
                        name: s?["name"]?.GetValue<string>()?.Trim() ?? "",
                        values: (s?["values"]?.AsArray() ?? []).Select(Number).ToList()))
                    .Where(s => s.values.Count > 0).Take(chart == "pie" ? 1 : StudyFigures.MaxSeries).ToList();
                // An unknown or missing chart kind drops the whole block, not just the kind.
                return categories.Count > 0 && series.Count > 0 && ChartKinds.Contains(chart) ? new JsonObject
                {
                    ["type"] = "chart",
                    ["chart"] = chart,
                    ["caption"] = Caption(block["caption"]),
                    ["source"] = Caption(block["source"]) is { Length: > 0 } source ? source : null,
                    ["unit"] = block["unit"]?.GetValue<string>()?.Trim() is { Length: > 0 } unit ? unit : null,
                    ["categories"] = new JsonArray(categories.Select(c => (JsonNode)c).ToArray()),
                    ["series"] = new JsonArray(series.Select(s => (JsonNode)new JsonObject
                    {
                        ["name"] = s.name,
                        ["values"] = new JsonArray(Enumerable.Range(0, categories.Count)
                            .Select(i => (JsonNode)(i < s.values.Count ? s.values[i] : 0d)).ToArray())
                    }).ToArray())
                } : null;
            }))(),
        _ => null
    };

    /// <summary>A block with only the citations whose quote is found in its texts, none overlapping an earlier one.</summary>
    private static JsonObject Cited(JsonObject block, JsonNode? citations, IReadOnlyList<string> texts)
    {
        var kept = new JsonArray();
        var places = new List<(int TextIndex, int Start, int Stop)>();
        foreach (var citation in (citations as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            var quote = OneLine(citation["quote"]);
            // The first text holding the quote wins. For bullets, this is the earliest item. The
            // match is ordinal, so case and punctuation must match exactly.
            var textIndex = quote.Length == 0 ? -1 : texts.ToList().FindIndex(t => t.Contains(quote, StringComparison.Ordinal));
            if (textIndex < 0) continue;

            // Only the first occurrence of the quote is placed. A repeated quote therefore lands
            // on the same range and is dropped as overlapping.
            var from = texts[textIndex].IndexOf(quote, StringComparison.Ordinal);
            // Two citations clash only when they fall in the same text and their character ranges
            // intersect. With an earlier range of 4..10, a quote at 8..12 is dropped, while one at
            // 10..14 only touches it and is kept.
            if (places.Any(c => c.TextIndex == textIndex && from < c.Stop && c.Start < from + quote.Length)) continue;

            places.Add((textIndex, from, from + quote.Length));
            var keptCitation = citation.DeepClone().AsObject();
            keptCitation["quote"] = quote;
            kept.Add(keptCitation);
        }

        // When no citation survives, the block carries no "citations" property at all. The
        // incoming citations never reach it, because the block was built anew.
        if (kept.Count > 0) block["citations"] = kept;
        return block;
    }

    /// <summary>The draft's JSON, with older paragraphs read as blocks, segments joined into text, and reviews dropped.</summary>
    public static JsonObject Parse(string? draft)
    {
        // Null or non-object JSON gives an empty draft. Text that is not JSON at all makes
        // JsonNode.Parse throw.
        if (JsonNode.Parse(draft ?? "null") is not JsonObject kept) return new JsonObject();

        if (kept["paragraphs"] is JsonArray paragraphs)
        {
            kept.Remove("paragraphs");
            // The older "paragraphs" list becomes paragraph blocks that still hold segments. The
            // loop below then turns those segments into text.
            kept["blocks"] = new JsonArray(paragraphs.Select(p => (JsonNode)new JsonObject
            {
                ["type"] = "paragraph",
                ["segments"] = p?.DeepClone()
            }).ToArray());
        }

        // Fields are included so that older fields with segments are flattened the same way as
        // blocks.
        foreach (var block in (kept["blocks"]?.AsArray() ?? []).Concat(kept["fields"]?.AsArray() ?? []).OfType<JsonObject>())
        {
            if (block["segments"] is JsonArray segments)
            {
                block.Remove("segments");
                // A segment without text contributes nothing, since string.Concat treats null as
                // empty.
                block["text"] = string.Concat(
                    segments.Select(segment => segment?["text"]?.GetValue<string>()));
            }
            block.Remove("review");
        }

        kept.Remove("review");
        return kept;
    }

    /// <summary>The draft's body — its blocks, or none for a form.</summary>
    public static JsonArray Blocks(string? draft) => Parse(draft)["blocks"]?.DeepClone().AsArray() ?? new JsonArray();

    /// <summary>The draft with its blocks replaced and the added sources merged in, each source once.</summary>
    public static string With(string? draft, JsonArray blocks, JsonNode? added)
    {
        var kept = Parse(draft);
        kept["blocks"] = blocks.DeepClone();

        var all = kept["sources"]?.DeepClone().AsArray() ?? [];
        var known = all.Select(Alias).ToHashSet();
        foreach (var source in added?.AsArray() ?? [])
        {
            var alias = Alias(source);
            // Added sources with an empty alias are skipped. Added duplicates of each other or of
            // a known source are added once. Duplicates already in the draft are left as they are.
            if (alias is { Length: > 0 } && known.Add(alias)) all.Add(source!.DeepClone());
        }

        kept["sources"] = all;
        return kept.ToJsonString();
    }

    /// <summary>Every text in the draft: its blocks', its fields' and its rows' cells.</summary>
    private static IEnumerable<string?> Texts(JsonObject kept) =>
        (kept["blocks"]?.AsArray() ?? []).SelectMany(BlockTexts)
        .Concat((kept["fields"]?.AsArray() ?? []).Select(f => f?["text"]?.GetValue<string>()))
        .Concat((kept["rows"]?.AsArray() ?? []).SelectMany(r => r?.AsArray() ?? []).Select(c => c?.GetValue<string>()));

    /// <summary>The writable text in a block, whichever kind it is.</summary>
    private static IEnumerable<string?> BlockTexts(JsonNode? block) => block?["type"]?.GetValue<string>() switch
    {
        "paragraph" or "label" or "heading" or "formula" => [block["text"]?.GetValue<string>()],
        "steps" or "bullets" => (block["items"]?.AsArray() ?? []).Select(item => item?.GetValue<string>()),
        "table" => (block["rows"]?.AsArray() ?? []).SelectMany(r => r?.AsArray() ?? []).Select(c => c?.GetValue<string>()),
        _ => []
    };

    /// <summary>How many placeholders the draft leaves for the writer to complete.</summary>
    public static int Highlights(string? draft) => Texts(Parse(draft)).Sum(Placeholders.Count);

    /// <summary>How many words the draft's paragraphs, labels and bullets hold.</summary>
    public static int Words(string? draft) => (Parse(draft)["blocks"]?.AsArray() ?? [])
        .Where(block => block?["type"]?.GetValue<string>() is "paragraph" or "label" or "bullets")
        .SelectMany(BlockTexts)
        .Sum(text => (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Length);

    /// <summary>
    /// What the draft holds: its tables, its charts, and its sources.
    /// </summary>
    public static (int Tables, int Charts, int Sources) Counts(string? draft)
    {
        var kept = Parse(draft);
        var blocks = kept["blocks"]?.AsArray() ?? [];
        return (
            blocks.Count(b => b?["type"]?.GetValue<string>() == "table"),
            blocks.Count(b => b?["type"]?.GetValue<string>() == "chart"),
            kept["sources"]?.AsArray().Count ?? 0
        );
    }

    /// <summary>
    /// The blocks as one text a model can read: each block's kind and content, its id first when
    /// <paramref name="ids"/> is set, and — when <paramref name="sourceName"/> is given — each citation's quote
    /// with the name of its source.
    /// </summary>
    public static string Read(JsonArray blocks, bool ids, Func<string, string?>? sourceName = null)
    {
        var listed = new List<string>();
        foreach (var block in blocks) switch (block?["type"]?.GetValue<string>())
        {
            case "paragraph":
                // The "paragraph" kind line is written only when ids are shown. Without ids, a
                // paragraph reads as bare text.
                listed.Add($"{Id(block)}{(ids ? "paragraph\n" : "")}{block["text"]}{From(block)}");
                break;
            case "label":
                listed.Add($"{Id(block)}label\n{block["text"]}:");
                break;
            case "heading":
                listed.Add($"{Id(block)}heading\n{block["text"]}");
                break;
            case "formula":
                listed.Add($"{Id(block)}formula\n{block["text"]}");
                break;
            case "steps":
                listed.Add($"{Id(block)}steps: {block["title"]}\n" +
                    string.Join("\n", (block["items"]?.AsArray() ?? []).Select((item, i) => $"Step {i + 1}: {item}")));
                break;
            case "bullets":
                listed.Add($"{Id(block)}bullets\n" + string.Join("\n", (block["items"]?.AsArray() ?? [])
                    .Select(item => $"• {item}")) + From(block));
                break;
            case "table":
                listed.Add($"{Id(block)}table: {block["caption"]}{FromSource(block)}\n" +
                    string.Join("\n", new[] { block["columns"] }.Concat(block["rows"]?.AsArray() ?? [])
                        .Select(r => string.Join(" | ", r?.AsArray().Select(c => c?.GetValue<string>()) ?? []))));
                break;
            case "chart":
                listed.Add($"{Id(block)}{block["chart"]} chart: {block["caption"]}{FromSource(block)}{(block["unit"] is { } unit ? $" – in {unit}" : "")}\n" +
                    $"Categories: {string.Join(" | ", block["categories"]?.AsArray().Select(c => c?.GetValue<string>()) ?? [])}\n" +
                    string.Join("\n", (block["series"]?.AsArray() ?? [])
                        .Select(s => $"{s?["name"]}: " + string.Join(" | ", s?["values"]?.AsArray().Select(v => Number(v).ToString(System.Globalization.CultureInfo.InvariantCulture)) ?? []))));
                break;
        }

        // With no block of a known kind, the model is given "Empty." rather than an empty string.
        return listed.Count == 0 ? "Empty." : string.Join("\n\n", listed);

        string Id(JsonNode? block) => ids ? $"[{block?["id"]}] " : "";
        string? Source(JsonNode? citation) => sourceName?.Invoke(citation?["source"]?.GetValue<string>() ?? "");
        string From(JsonNode? block)
        {
            if (sourceName is null) return "";

            var cited = block?["citations"]?.AsArray() ?? [];
            // Citations whose source name resolves to null are left out of the listing.
            return string.Concat(cited.Select(c => (quote: c?["quote"]?.GetValue<string>(), from: Source(c))).Where(c => c.from is not null)
                .Select(c => "\n  cited: “" + c.quote + "” — " + c.from));
        }
    }

    /// <summary>The draft's sources as a list a model can be shown — what each names (<paramref name="draft"/>).</summary>
    public static string ReadSources(string draft)
    {
        var sources = Parse(draft)["sources"]?.AsArray() ?? [];
        var listed = sources.Select(source =>
                $"- {source?["name"]}{(source?["link"] is { } link ? $", {link}" : "")}: {source?["description"]}").ToList();
        return listed.Count == 0 ? "None." : string.Join('\n', listed);
    }

    /// <summary>
    /// The whole draft as a model is shown it: its blocks, its fields, its rows, and then its sources.
    /// </summary>
    public static string Read(string? draft)
    {
        var kept = Parse(draft);
        // A draft that is missing, unreadable as an object, or empty is shown as "Nothing yet."
        if (kept.Count == 0) return "Nothing yet.";

        var listed = new List<string>();
        if (kept["blocks"] is JsonArray blocks) listed.Add(Read(blocks, false));
        listed.AddRange((kept["fields"]?.AsArray() ?? []).Select(f => $"{f?["label"]}: {f?["text"]}"));
        if (kept["rows"] is JsonArray rows) listed.Add(string.Join('\n', rows.Select(r =>
            string.Join(" | ", r?.AsArray().Select(c => c?.GetValue<string>()) ?? []))));
        // ReadSources parses the draft a second time. It is given the raw draft, not the parsed
        // one.
        return string.Join("\n\n", listed) + "\n\nIts sources:\n" + ReadSources(draft);
    }

    /// <summary>
    /// The draft as the document editor reads it: every block with an id, texts as segments, figures rendered,
    /// and citations reduced to their id and quote.
    /// </summary>
    /// <param name="edits">Suggested edits as a JSON array; when given, they replace the draft's blocks and each
    /// one's <c>content</c> is prepared the same way.</param>
    public static JsonElement ForEditor(string draft, string? edits = null)
    {
        var kept = Parse(draft);
        // When edits are given, the draft's own blocks are removed. The edits then travel under
        // "edits", so the block loop below finds nothing.
        if (JsonNode.Parse(edits ?? "null") is JsonArray suggestions)
        {
            kept.Remove("blocks");
            foreach (var block in suggestions.Select(s => s?["content"]).OfType<JsonObject>())
                ForEditor(block);

            kept["edits"] = suggestions;
        }

        foreach (var block in kept["blocks"]?.AsArray().OfType<JsonObject>() ?? [])
        {
            // Only the draft's blocks get a missing id filled in. The content of suggested edits
            // is prepared without one.
            if (block["id"] is null) block["id"] = NewId();
            ForEditor(block);
        }

        foreach (var field in kept["fields"]?.AsArray().OfType<JsonObject>() ?? [])
        {
            field["segments"] = Segments(field["text"]?.GetValue<string>());
            field.Remove("text");
        }

        if (kept["rows"] is JsonArray rows) kept["rows"] = new JsonArray(rows.Select(row => (JsonNode)new JsonArray(
            (row?.AsArray() ?? []).Select(cell => (JsonNode)Segments(cell?.GetValue<string>()))
                .ToArray())).ToArray());

        return JsonSerializer.SerializeToElement(kept);
    }

    private static void ForEditor(JsonObject block)
    {
        // Citations without an id are dropped for the editor, and the rest keep just their id and
        // quote.
        if (block["citations"] is JsonArray cited) block["citations"] = new JsonArray((
                from citation in cited where citation?["id"] is not null
                select (JsonNode)new JsonObject
                {
                    ["id"] = citation["id"]!.GetValue<string>(),
                    ["quote"] = citation["quote"]?.GetValue<string>()
                })
            .ToArray());

        switch (block["type"]?.GetValue<string>())
        {
            case "paragraph":
                block["segments"] = Segments(block["text"]?.GetValue<string>());
                block.Remove("text");
                return;
            case "heading" or "formula":
                block["segments"] = Segments(block["text"]?.GetValue<string>());
                block.Remove("text");
                return;
            case "steps":
                block["sfdt"] = StudyFigures.Render(
                    JsonSerializer.Deserialize<FigureSteps>(block, Web)!);
                return;
            case "label":
                // The label's colon is added here for display. Normalising strips trailing colons
                // from the stored text.
                block["segments"] = Segments(block["text"]?.GetValue<string>() + ":");
                block.Remove("text");
                return;
            case "bullets":
                block["items"] = new JsonArray((block["items"]?.AsArray() ?? []).Select(item => (JsonNode)
                    Segments(item?.GetValue<string>())).ToArray());
                return;
            case "table":
                block["sfdt"] = StudyFigures.Render(
                    JsonSerializer.Deserialize<FigureTable>(block, Web)!);
                break;
            case "chart":
                block["sfdt"] = StudyFigures.Render(
                    JsonSerializer.Deserialize<FigureChart>(block, Web)!);
                break;
        }
    }

    /// <summary>A text turned into the <c>[{text,placeholder}]</c> shape the editor reads (<c>Placeholders.Runs</c>).</summary>
    private static JsonArray Segments(string? text) => new(Placeholders.Runs(text ?? "")
        .Select(run => (JsonNode)new JsonObject
        {
            ["text"] = run.Text,
            ["placeholder"] = run.IsPlaceholder
        }).ToArray());

    /// <summary>
    /// Line breaks are folded into single spaces, and each line is trimmed. For example, "a\r\n
    /// b\n" becomes "a b". Null gives "".
    /// </summary>
    private static string OneLine(JsonNode? text) => string.Join(' ', (text?.GetValue<string>() ?? "")
        .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    /// <summary>
    /// Captions lose trailing periods only. Colons and spaces inside are kept.
    /// </summary>
    private static string Caption(JsonNode? text) => OneLine(text).TrimEnd('.');

    private static List<string> Cells(JsonNode? row, int width)
    {
        // Cells beyond the width are cut, and missing cells are padded with "". The result always
        // has exactly the given width.
        var cells = (row?.AsArray() ?? []).Select(c => c?.GetValue<string>()?.Trim() ?? "").Take(width).ToList();
        while (cells.Count < width) cells.Add("");
        return cells;
    }

    /// <summary>
    /// Anything that is not a finite JSON number becomes 0. This covers strings, nulls, NaN and
    /// infinities.
    /// </summary>
    private static double Number(JsonNode? value) =>
        value is JsonValue v && v.TryGetValue(out double number) && double.IsFinite(number) ? number : 0;

    /// <summary>
    /// Every property is listed as required and no others are allowed. Optional values are
    /// expressed as a type that also admits null.
    /// </summary>
    private static JsonObject Obj(Dictionary<string, JsonNode> properties) => new()
    {
        ["type"] = "object",
        ["properties"] = new JsonObject(properties.Select(p => KeyValuePair.Create(p.Key, p.Value))),
        ["required"] = new JsonArray(properties.Keys.Select(k => (JsonNode)k).ToArray()),
        ["additionalProperties"] = false
    };

    private static JsonObject Arr(JsonObject items) => new()
    {
        ["type"] = "array",
        ["items"] = items
    };

    private static JsonObject Str() => new()
    {
        ["type"] = "string"
    };

    private static JsonObject Bool() => new()
    {
        ["type"] = "boolean"
    };

    private static JsonObject Only(string value) => new()
    {
        ["type"] = "string",
        ["enum"] = new JsonArray(value)
    };

    private static JsonObject Nullable(JsonObject schema)
    {
        // The given schema is changed in place, so each call must be passed a fresh schema object.
        schema["type"] = new JsonArray(schema["type"]!.GetValue<string>(), "null");
        return schema;
    }
}
