using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Sollanex.Api.Modules.Reference;
using Sollanex.Api.Modules.Templates;

namespace Sollanex.Api.Modules.Assistant;

/// <summary>
/// The phases of preparing one section, each a call to the model with the template's instructions for the section.
/// </summary>
public sealed partial class AssistantPhases(OpenAiResponses openAi, SaudiCities cities)
{
    private const int MaxTurns = 30;        // model calls in one phase before it gives up
    private const int MaxStepOutput = 12_000; // characters kept from each answer a step gets
    private const int MaxConversation = 200_000; // characters of the conversation sent back on each turn, newest first

    /// <summary>Past a few steps running in parallel, a provider starts rejecting requests it would have accepted one after another.</summary>
    private const int StepsAtOnce = 4;

    /// <summary>The largest number of search terms a product is researched under.</summary>
    private const int MaxTerms = 4;

    /// <summary>The largest number of tariff headings a product is researched under.</summary>
    private const int MaxHeadings = 3;

    /// <summary>A draft may run this many times the words the section asks for before it is asked to tighten.</summary>
    private const double LengthTolerance = 1.25;

    // Reports one phase's progress: what just finished, and what is running now.
    public delegate Task Progress(string? done, string? working);

    private static readonly JsonObject Question = Obj(new()
    {
        ["id"] = Str(),
        ["question"] = Str(),
        ["why"] = Nullable(Str()),
        ["kind"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray((JsonNode)"choice", "multi", "number", "text") },
        ["options"] = new JsonObject { ["type"] = new JsonArray((JsonNode)"array", (JsonNode)"null"), ["items"] = Str() },
        ["unit"] = Nullable(Str()),
        ["placeholder"] = Nullable(Str()),
    });

    private static readonly JsonObject Source = Obj(new()
    {
        ["number"] = new JsonObject { ["type"] = "integer" },
        ["title"] = Str(),
        ["location"] = Nullable(Str()),
    });

    private static readonly JsonObject QuestionsSchema = Format("subheading_questions", Obj(new()
    {
        ["findings"] = Str(),
        ["questions"] = Arr(Question.DeepClone().AsObject()),
    }));

    private static readonly JsonObject ProfileSchema = Format("product_profile", Obj(new()
    {
        ["products"] = Arr(Obj(new()
        {
            ["product"] = Str(),
            ["is"] = Str(),
            ["name_kind"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray((JsonNode)"generic", (JsonNode)"brand_or_working_name") },
            ["generic"] = Str(),
            ["generic_ar"] = Str(),
            ["terms"] = Arr(Str()),
            ["hs"] = Arr(Obj(new() { ["code"] = Str(), ["description"] = Str() })),
            ["related"] = Arr(Str()),
            ["regulators"] = Arr(Str()),
            ["confident"] = new JsonObject { ["type"] = "boolean" },
        })),
    }));

    // The tools the planner reads the document with.
    public static readonly TemplateSection PlanTools = new("", null, null, null, null, null, null, TemplateSection.Written, null, [],
        ["get_study", "read_section", "read_brief_file"], true, null, null, null);

    private const int MaxGroupMessages = 40;
    private const int VersionsRead = 6;
    private const string NothingAsked = "No questions were asked.";

    /// <summary>The instructions of a phase: the assistant's role, the rules for the section's kind and the section's own instructions, followed by the phase's parts.</summary>
    private static string Instructions(StudyContext study, params string?[] parts) =>
        string.Join('\n', new[]
        {
            study.Assistant.Role,
            study.Source is { } source ? study.Assistant.Kinds.GetValueOrDefault(source.Kind) : null,
            study.Source?.Instructions,
        }.Concat(parts).Where(p => !string.IsNullOrWhiteSpace(p)));

    /// <summary>The writing rules a phase that writes text is given, with the size the section asks for where it names one.</summary>
    private static string Writing(StudyContext study) =>
        string.Join('\n', new[]
        {
            study.Assistant.Writing,
            SectionDraft.Rules(study.Assistant, study.Source),
            study.Source?.Words is int words ? study.Assistant.Length.Replace("{words}", words.ToString()) : null,
        }.Where(rule => !string.IsNullOrWhiteSpace(rule)));

    /// <summary>Adds the facts the study records to a schema's properties, where the study records any.</summary>
    private static Dictionary<string, JsonNode?> WithFacts(StudyContext study, Dictionary<string, JsonNode?> properties)
    {
        if (study.Assistant.FactTopics.Count > 0)
        {
            properties["facts"] = StudyFacts.Schema(study.Assistant.FactTopics);
        }
        return properties;
    }

    /// <summary>The rules for recording facts, where the study records any.</summary>
    private static string? Facts(StudyContext study) => study.Assistant.FactTopics.Count > 0 ? study.Assistant.Facts : null;

    private static JsonObject ResearchSchema(StudyContext study) => Format("subheading_research", Obj(WithFacts(study, new()
    {
        ["notes"] = Str(),
        ["sources"] = Arr(Source.DeepClone().AsObject()),
        ["ready"] = new JsonObject { ["type"] = "boolean" },
        ["follow_ups"] = Arr(Question.DeepClone().AsObject()),
    })));

    private static JsonObject DraftSchema(StudyContext study) => Format("subheading_text", SectionDraft.Schema(study.Source));

    /// <summary>The schema a reply is given: a rewrite of the text for a paragraph section, and edits, a version to restore and sources for a section of blocks.</summary>
    private static JsonObject ReplySchema(StudyContext study) => Format("subheading_reply", SectionDraft.ShapeOf(study.Source) != DraftShape.Blocks
        ? Obj(WithFacts(study, new()
        {
            ["reply"] = Str(),
            ["rewrite"] = new JsonObject
            {
                ["anyOf"] = new JsonArray((JsonNode)SectionDraft.Schema(study.Source), new JsonObject { ["type"] = "null" }),
            },
            ["findings"] = Nullable(Str()),
        }))
        : Obj(WithFacts(study, new()
        {
            ["reply"] = Str(),
            ["edits"] = new JsonObject
            {
                ["anyOf"] = new JsonArray((JsonNode)SectionEdits.Schema(false), new JsonObject { ["type"] = "null" }),
            },
            ["restore"] = new JsonObject { ["type"] = new JsonArray((JsonNode)"integer", (JsonNode)"null") },
            ["sources"] = SectionDraft.SourcesSchema(),
            ["findings"] = Nullable(Str()),
        })));

    /// <summary>
    /// Works out what the study makes from the title, the client and the brief: the products it is about, in the names the customs tariff and the regulations use.
    /// </summary>
    public async Task<string> ProfileAsync(StudyContext study, AssistantTools tools, string? rounds, Progress progress, CancellationToken ct)
    {
        var input = $"Study title: {study.Project.Name}\nClient: {study.Project.Client}";
        if (study.ProjectBrief.Text.Length > 0)
        {
            input += $"\n\nThe project brief, as the client and the consultant have filled it in so far:\n{study.ProjectBrief.Text}";
        }
        if (rounds is not null)
        {
            input += $"\n\nAsked what the products are, the consultant said (take this as what they are):\n{Answers(rounds)}";
        }
        var shown = await RunAsync(study.Assistant.Profile, Brief(input), ProfileSchema, tools,
            new Steps(progress), $"Working out what {study.Project.Name} makes", ct);
        var products = JsonNode.Parse(shown.GetProperty("products").GetRawText())!;
        Plain(products);
        return products.ToJsonString();
    }

    private static JsonObject PlanSchema(TemplateSection subsection)
    {
        // A planned heading: its title, which of the usual headings at its level it is, if any, its brief, and the headings under it where it has a level below.
        JsonObject Nested(bool nested, JsonObject? under)
        {
            var properties = new Dictionary<string, JsonNode?>
            {
                ["title"] = Str(),
                ["usual"] = new JsonObject
                {
                    ["type"] = new JsonArray((JsonNode)"string", (JsonNode)"null"),
                    ["enum"] = new JsonArray([.. TemplateOutline.Usual(subsection).Where(u => u.Deeper == nested).Select(u => (JsonNode?)u.Title), null]),
                },
                ["brief"] = Nullable(Str()),
            };
            if (under is not null)
            {
                properties["headings"] = Arr(under);
            }
            return Obj(properties);
        }

        return Format("subheading_plan", Obj(new()
        {
            ["headings"] = Arr(Nested(false, Nested(true, null)))
        }));
    }

    /// <summary>
    /// Works out the sub-headings a heading of the study should have, from the usual ones the template lists under it: which usual ones it keeps, what it adds of its own, and the level below. Fails when the plan has no headings, an unusable or repeated title, a usual heading twice, or a heading without the one it is written from.
    /// </summary>
    public async Task<IReadOnlyList<PlannedHeading>> PlanAsync(StudyContext study, TemplateSection subsection,
        AssistantTools tools, Progress progress, CancellationToken ct)
    {
        var usual = TemplateOutline.Usual(subsection).ToList();
        var needs = usual.SelectMany(u => (u.Section.Research?.Steps ?? [])
                .Where(step => step is { Tool: "read_section", Required: true }
                    && step.Input?.GetValueOrDefault("heading") is { ValueKind: JsonValueKind.String })
                .Select(step => (Heading: u.Title, ReadFrom: usual.FirstOrDefault(other => other.Section.Title == step.Input!["heading"].GetString()).Title)))
            .Where(n => n.ReadFrom is not null && n.ReadFrom != n.Heading).ToList();
        var listing = string.Join('\n', usual.Select(u =>
            $"{(u.Deeper ? "  - " : "- ")}“{u.Title}”{(u.Section.Words is int w ? $" (about {w} words)" : "")}: {u.Section.Instructions}"
                + (needs.Where(n => n.ReadFrom == u.Title).Select(n => $"“{n.Heading}”").Distinct().ToList() is { Count: > 0 } readers
                    ? $" Written first, and read by {string.Join(", ", readers)}: where any of those is in the plan, so is this." : "")));
        var input = $"{study.Brief()}\n\nThe sub-headings a study usually has under {study.HeadingLabel}, in their order, each by its name and what it holds:\n{listing}";
        var system = string.Join('\n', new[] { study.Assistant.Role, study.Assistant.Plan, subsection.Plan }.Where(p => !string.IsNullOrWhiteSpace(p)));
        var shown = await RunAsync(system, Brief(input),
            PlanSchema(subsection), tools, new Steps(progress), $"Planning the headings of {study.HeadingLabel}", ct);
        var planned = shown.GetProperty("headings").EnumerateArray().Select(ReadHeading).ToList();
        var existing = planned.SelectMany(h => h.Under.Prepend(h)).ToList();
        if (planned.Count == 0)
        {
            throw new OpenAiException($"The assistant planned no headings under {study.HeadingLabel}. Start it again.");
        }
        if (existing.Any(h => h.Title.Length is > 200 or 0))
        {
            throw new OpenAiException($"The assistant planned a heading under {study.HeadingLabel} without a usable title. Start it again.");
        }
        // Two headings of the same title side by side, or a usual heading planned twice, would be taken for one heading.
        foreach (var under in planned.Select(h => h.Under).Prepend(planned))
        {
            if (under.GroupBy(h => h.Title, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1) is { } twice)
            {
                throw new OpenAiException($"The assistant planned two headings titled “{twice.Key}” side by side under {study.HeadingLabel}. Start it again.");
            }
        }
        if (existing.Where(h => h.Usual is not null).GroupBy(h => h.Usual!).FirstOrDefault(g => g.Count() > 1) is { } doubled)
        {
            throw new OpenAiException($"The assistant planned “{doubled.Key}” twice under {study.HeadingLabel}. Start it again.");
        }
        // A heading the plan kept that reads from one it dropped could not be written: its research reaches for a heading that is not there.
        var plannedUsual = existing.Where(h => h.Usual is not null).Select(h => h.Usual!).ToHashSet();
        if (needs.FirstOrDefault(n => plannedUsual.Contains(n.Heading) && !plannedUsual.Contains(n.ReadFrom)) is ({ } kept, var dropped))
        {
            throw new OpenAiException($"The assistant's plan for {study.HeadingLabel} has “{kept}” without “{dropped}”, which it is written from. Start it again.");
        }
        return planned;
    }

    /// <summary>A planned heading as the model wrote it: its title, which usual heading it is, its brief, and the headings under it.</summary>
    internal static PlannedHeading ReadHeading(JsonElement heading)
    {
        // The title and the brief are stripped of the model's citations, as a draft's text is.
        var title = Uncited(heading.GetProperty("title").GetString() ?? "").TrimEnd('.', ':');
        var usual = heading.GetProperty("usual").GetString();
        var brief = heading.GetProperty("brief").GetString();
        return new(title, usual, brief is { } text && !string.IsNullOrWhiteSpace(text) ? Uncited(text) : null,
            heading.TryGetProperty("headings", out var under) ? new List<PlannedHeading>(under.EnumerateArray().Select(ReadHeading)) : (IReadOnlyList<PlannedHeading>)[]);
    }

    private static void Plain(JsonNode node)
    {
        switch (node)
        {
            case JsonObject o:
                foreach (var (key, child) in o.ToList())
                {
                    if (child is JsonValue v && v.TryGetValue<string>(out var text))
                    {
                        o[key] = Uncited(text);
                    }
                    else if (child is not null) { Plain(child); }
                }
                break;
            case JsonArray a:
                for (var i = 0; i < a.Count; i++)
                {
                    if (a[i] is JsonValue v && v.TryGetValue<string>(out var text))
                    {
                        a[i] = Uncited(text);
                    }
                    else if (a[i] is { } child) { Plain(child); }
                }
                break;
        }
    }

    /// <summary>Strips the citations a model writes into text: a markdown link in parentheses after a sentence, and any other markdown link, kept as its words.</summary>
    private static string Uncited(string text) => MarkdownLink().Replace(CitationInBrackets().Replace(text, ""), "$1").Trim();
    [GeneratedRegex(@"\s*\(\[[^\]]*\]\([^)]*\)\)")] private static partial Regex CitationInBrackets();
    [GeneratedRegex(@"\[([^\]]*)\]\([^)]*\)")] private static partial Regex MarkdownLink();

    /// <summary>
    /// Gathers the section's evidence and works out what to ask the consultant before researching it.
    /// </summary>
    public async Task<Understood> UnderstandAsync(StudyContext study, AssistantTools tools,
        Progress progress, CancellationToken ct)
    {
        var steps = new Steps(progress);
        var ready = study.Profile.All(p => p.Confident); // Nothing certain to search for means asking first, so the research steps wait for the answers.
        var (evidence, results) = await GatherAsync(study, tools, ready ? study.Source?.Research?.Steps ?? [] : [], steps, ct);
        var shown = await RunAsync(Instructions(study, study.Assistant.Understand), Brief(study.Brief() + "\n\n" + evidence),
            QuestionsSchema, tools, steps, "Choosing what to ask", ct);
        var found = shown.GetProperty("findings").GetString();
        if (found is { Length: > 0 })
        {
            results.Add(new StepResult("What the assistant found while preparing the questions", "assistant", found, false));
        }
        var questions = JsonNode.Parse(shown.GetProperty("questions").GetRawText())!;
        Plain(questions);
        return new Understood(questions.ToJsonString(), results);
    }

    /// <summary>
    /// Runs the section's research steps alone, for a run that asks no questions.
    /// </summary>
    public async Task<IReadOnlyList<StepResult>> EvidenceAsync(StudyContext study, AssistantTools tools,
        Progress progress, CancellationToken ct)
    {
        var (_, results) = await GatherAsync(study, tools, study.Source?.Research?.Steps ?? [], new Steps(progress), ct);
        return results;
    }

    /// <summary>
    /// Does the research for a gathering round: looks around a section and the document and records notes with their sources, and where there are still things only the consultant knows, asks in this round's questions.
    /// </summary>
    public async Task<ResearchRound> ResearchAsync(StudyContext study, AssistantTools tools,
        string? rounds, string? evidence, string? research, bool mayAsk, Progress progress, CancellationToken ct)
    {
        var input = $"{study.Brief()}\r\n\r\n{Answers(rounds)}\r\n\r\nThe evidence gathered before the questions:\r\n{Evidence(evidence)}"
            + $"\r\n\r\nThe research so far:\r\n{research ?? "None yet: this is the first round."}";
        // The rules for the study's recorded facts join the rules the round researches by.
        var shown = await RunAsync(Instructions(study, study.Assistant.Research, mayAsk ? null : study.Assistant.ResearchLastRound, Facts(study)), Brief(input),
            ResearchSchema(study), tools, new Steps(progress), Answers(rounds) == NothingAsked ? "Researching" : research is null ? "Researching from your answers" : "Reviewing your answers", ct);
        var notes = new JsonObject { ["notes"] = shown.GetProperty("notes").GetString(), ["sources"] = JsonNode.Parse(shown.GetProperty("sources").GetRawText()) }.ToJsonString();
        var more = JsonNode.Parse(shown.GetProperty("follow_ups").GetRawText())!.AsArray();
        Plain(more);
        return new ResearchRound(notes, mayAsk && !shown.GetProperty("ready").GetBoolean() && more.Count > 0 ? more.ToJsonString() : null, StudyFacts.Recorded(study, shown));
    }

    /// <summary>
    /// Writes the section from what was found.
    /// </summary>
    public async Task<string> DraftAsync(StudyContext study, AssistantTools tools, string? rounds, string? research, Progress progress, CancellationToken ct)
    {
        var input = $"{study.Brief()}\r\n\r\n{Answers(rounds)}\r\n\r\nThe research:\r\n{research ?? "None: nothing was researched."}";
        var steps = new Steps(progress);
        var shown = await RunAsync(Instructions(study, study.Assistant.Draft, Writing(study)), Brief(input), DraftSchema(study), tools, steps, "Writing the section", ct);
        var draft = SectionDraft.Normalise(shown, study.Source);

        // Past the size the outline asks, it is asked once to tighten, and the shorter draft kept.
        if (study.Source?.Words is not { } words || SectionDraft.Words(draft) <= words * LengthTolerance)
        {
            return draft;
        }
        var told = study.Assistant.Tighten.Replace("{words}", words.ToString()).Replace("{written}", SectionDraft.Words(draft).ToString());
        var sent = $"{input}\n\nYour draft, to tighten:\n{SectionDraft.Read(draft)}";
        var given = SectionDraft.Normalise(await RunAsync(Instructions(study, told, Writing(study)), Brief(sent),
            DraftSchema(study), tools, steps, "Tightening the section", ct), study.Source);
        var givenWords = SectionDraft.Words(given);
        return givenWords > 0 && givenWords < SectionDraft.Words(draft) ? given : draft;
    }

    /// <summary>
    /// Answers one message about a single study's section: for a paragraph section the answer and the passage to use, and for a section of blocks where the document should change. The document itself, the sources behind it and its versions are what the conversation is about.
    /// </summary>
    public async Task<ChatTurn> ReplyAsync(StudyContext study, AssistantTools tools, SectionRecord record, Progress progress, CancellationToken ct)
    {
        var sent = new JsonArray([new JsonObject { ["role"] = "user", ["content"] = Record(study, record) }]);
        // One text sent large enough makes a conversation no further can go on: the oldest text gives way first, and the one that doesn't fit keeps as it came.
        var kept = new List<(bool Mine, string Text)>();
        var size = 0;
        foreach (var (mine, text) in record.Messages.AsEnumerable().Reverse())
        {
            if (kept.Count > 0 && size + text.Length > MaxConversation)
            {
                break;
            }
            kept.Insert(0, (mine, text));
            size += text.Length;
        }
        if (kept.Count < record.Messages.Count)
        {
            sent.Add(new JsonObject { ["role"] = "user", ["content"] = $"[The conversation's {record.Messages.Count - kept.Count} oldest messages are left out for length.]" });
        }
        foreach (var (mine, text) in kept)
        {
            sent.Add(new JsonObject { ["role"] = mine ? "user" : "assistant", ["content"] = text });
        }
        var blocks = SectionDraft.ShapeOf(study.Source) == DraftShape.Blocks;
        var scope = record.Scope is { } r
            ? study.Assistant.ReplyScope.Replace("{heading}", r.Title).Replace("{blocks}", string.Join(", ", r.Blocks))
            : null;
        var shown = await RunAsync(Instructions(study, study.Assistant.Reply, blocks ? study.Assistant.ReplyEdits : study.Assistant.ReplyRewrite, scope, Facts(study), Writing(study)), sent,
            ReplySchema(study), tools, new Steps(progress), "Working on your message", ct);
        var reply = shown.GetProperty("reply").GetString() ?? "";
        var notes = shown.GetProperty("findings") is { ValueKind: JsonValueKind.String } s && s.GetString() is { Length: > 0 } finding ? finding : null;
        if (!blocks)
        {
            var wrote = shown.GetProperty("rewrite");
            return new ChatTurn(reply, notes, null, null, null, wrote.ValueKind == JsonValueKind.Object ? SectionDraft.Normalise(wrote, study.Source) : null,
                StudyFacts.Recorded(study, shown));
        }
        var edits = shown.GetProperty("edits");
        var restore = shown.GetProperty("restore");
        return new ChatTurn(reply, notes,
            edits.ValueKind == JsonValueKind.Array && edits.GetArrayLength() > 0 ? edits.Clone() : null,
            restore.ValueKind == JsonValueKind.Number ? restore.GetInt32() : null,
            shown.GetProperty("sources").GetRawText(), null, StudyFacts.Recorded(study, shown));
    }

    /// <summary>
    /// Answers one message across several headings of a study, each part read as it stands in the document and with the research kept under it. In one reply, the answer may put changes into more than one of them, each change told apart by the heading it is in. The grouped counterpart of <see cref="ReplyAsync"/>.
    /// </summary>
    public async Task<ChatTurn> ReplyGroupAsync(StudyContext study, AssistantTools tools, IReadOnlyList<GroupPart> parts,
        IReadOnlyList<(bool Mine, string Text)> messages, Progress progress, CancellationToken ct)
    {
        var input = $"{study.Brief()}\n\n# The headings of {study.HeadingLabel} that are written\n\n{string.Join("\n\n", parts.Select(part =>
            $"## {part.Heading.Number} {part.Heading.Title} (heading_id {part.Heading.Id})\r\n### Its research notes and their sources\r\n{Notes(part.Research)}\r\n### As it stands in the document now, block by block, each under its id\r\n{SectionDraft.Read(JsonNode.Parse(part.Blocks)!.AsArray(), true, id => study.Sources.FirstOrDefault(s => s.Id.ToString("N") == id)?.Name)}\r\n### Its sources, in the study's sources table\r\n{SectionDraft.ReadSources(part.Draft)}"))}";
        var sent = new JsonArray([new JsonObject { ["role"] = "user", ["content"] = input }]);
        foreach (var (mine, text) in messages.TakeLast(MaxGroupMessages))
        {
            sent.Add(new JsonObject { ["role"] = mine ? "user" : "assistant", ["content"] = text });
        }
        var schema = Format("subheading_reply", Obj(WithFacts(study, new()
        {
            ["reply"] = Str(),
            ["edits"] = new JsonObject
            {
                ["anyOf"] = new JsonArray((JsonNode)SectionEdits.Schema(group: true), new JsonObject { ["type"] = "null" }),
            },
            ["sources"] = SectionDraft.SourcesSchema(),
            ["findings"] = Nullable(Str()),
        })));
        var shown = await RunAsync(Instructions(study, study.Assistant.Reply, study.Assistant.ReplyGroup, study.Assistant.ReplyEdits, Facts(study), Writing(study)), sent, schema, tools, new Steps(progress), "Working on your message", ct);
        var edits = shown.GetProperty("edits");
        var reply = shown.GetProperty("reply").GetString() ?? "";
        var notes = shown.GetProperty("findings") is { ValueKind: JsonValueKind.String } s && s.GetString() is { Length: > 0 } finding ? finding : null;
        return new ChatTurn(reply, notes,
            edits.ValueKind == JsonValueKind.Array && edits.GetArrayLength() > 0 ? edits.Clone() : null,
            null, shown.GetProperty("sources").GetRawText(), null, StudyFacts.Recorded(study, shown));
    }

    /// <summary>What the assistant is shown of a section before the conversation: the questions and answers, the research, and the section as it stands, with its earlier versions where it is made of blocks.</summary>
    private static string Record(StudyContext study, SectionRecord record)
    {
        var answered = $"{study.Brief()}\r\n\r\n## The questions you asked, and the consultant's answers\r\n{(record.Rounds is null ? NothingAsked : Answers(record.Rounds))}"
            + $"\r\n\r\n## What the research steps returned\r\n{Evidence(record.StepResults)}" +
            $"\r\n\r\n## Your research notes and their sources\r\n{Notes(record.Research)}";
        if (SectionDraft.ShapeOf(study.Source) != DraftShape.Blocks)
        {
            return $"{answered}\r\n\r\n## What you last wrote\r\n{SectionDraft.Read(record.Draft)}"
                + $"\r\n\r\n## {study.HeadingLabel} as it stands in the document now\r\n{(string.IsNullOrWhiteSpace(record.SectionText) ? "Empty." : record.SectionText)}";
        }
        var earlier = record.Versions.Take(record.Versions.Count - 1).ToList();
        var read = earlier.Take(1).Concat(earlier.Skip(1).TakeLast(VersionsRead - 1)).ToHashSet();
        return $"{answered}\r\n\r\n## {study.HeadingLabel} as it stands in the document now, block by block, each under its id (the consultant's own edits included)\r\n{SectionDraft.Read(JsonNode.Parse(record.SectionBlocks ?? "[]")!.AsArray(), true, id => study.Sources.FirstOrDefault(s => s.Id.ToString("N") == id)?.Name)}"
            + $"\r\n\r\n## Its sources, in the study's sources table\r\n{SectionDraft.ReadSources(record.Draft)}"
            + $"\r\n\r\n## Its earlier versions, oldest first\r\n{(earlier.Count == 0 ? "None: it stands as first written." : string.Join("\n\n", earlier.Select(v =>
                $"### Version {v.Number}: {v.Note} ({v.By}, {v.At:d MMM yyyy HH:mm} UTC)" + (read.Contains(v) ? $"\n{SectionDraft.Read(JsonNode.Parse(v.Blocks)!.AsArray(), false)}" : ""))))}";
    }

    /// <summary>What a step brought back, as the assistant is shown it.</summary>
    private static string Evidence(string? stepResults)
    {
        var found = JsonNode.Parse(stepResults ?? "[]")?.AsArray() ?? [];
        return found.Count == 0
            ? "None was gathered."
            : string.Join("\n\n", found.Select(r =>
                $"### {r?["title"]} ({r?["tool"]}){(r?["failed"]?.GetValue<bool>() == true ? " (no answer)" : "")}\n{r?["output"]}"));
    }

    /// <summary>The research notes and their numbered sources, as the assistant is shown them.</summary>
    private static string Notes(string? research)
    {
        if (JsonNode.Parse(research ?? "null") is not JsonObject notes)
        {
            return "None.";
        }
        var sources = (notes["sources"]?.AsArray() ?? []).Select(source =>
            $"[{source?["number"]}] {source?["title"]}{(source?["location"] is { } location ? $", {location}" : "")}");
        return $"{notes["notes"]}\n\nSources:\n{string.Join('\n', sources)}";
    }

    /// <summary>The consultant's answers to each round of questions, as the assistant is shown them.</summary>
    private static string Answers(string? rounds)
    {
        var all = JsonNode.Parse(rounds ?? "[]")?.AsArray() ?? [];
        var lines = new List<string>();
        for (var i = 0; i < all.Count; i++)
        {
            var questions = all[i]?["questions"]?.AsArray() ?? [];
            var answers = all[i]?["answers"]?.AsObject() ?? new JsonObject();
            if (questions.Count == 0)
            {
                continue;
            }
            lines.Add(i == 0 ? "The consultant's answers:" : $"Follow-up round {i}, the consultant's answers:");
            foreach (var question in questions)
            {
                var id = question?["id"]?.GetValue<string>() ?? "";
                var answer = answers[id] is { } given ? Describe(given) : "Not answered: use a placeholder.";
                lines.Add("- " + question?["question"]?.GetValue<string>() + " " + answer);
            }
        }
        return lines.Count == 0 ? NothingAsked : string.Join('\n', lines);
    }

    /// <summary>
    /// Runs one phase: asks the model, runs the tools it calls and feeds their results back, until it gives its structured answer. Each tool call is reported as a step while it runs, marked "(no answer)" when it failed.
    /// </summary>
    private async Task<JsonElement> RunAsync(string instructions, JsonArray input, JsonObject format,
        AssistantTools tools, Steps steps, string phase, CancellationToken ct)
    {
        await steps.PhaseAsync(phase);
        for (var turn = 0; turn < MaxTurns; turn++)
        {
            var shown = await openAi.StreamAsync(new JsonObject
            {
                ["instructions"] = tools.Guide.Length == 0
                    ? instructions
                    : instructions + "\n" + tools.Guide, // The tools' guide is added only where there is one.
                ["input"] = input.DeepClone(),
                ["tools"] = tools.Definitions.DeepClone(),
                ["text"] = new JsonObject { ["format"] = format.DeepClone() },
            }, async chunk =>
            {
                if (chunk["type"]?.GetValue<string>() is "response.output_item.added" && Type(chunk["item"]) == "web_search_call")
                {
                    await steps.BeginAsync("Searching the web");
                }
                else if (chunk["type"]?.GetValue<string>() is "response.output_item.done" && Type(chunk["item"]) == "web_search_call")
                {
                    var query = chunk["item"]?["action"]?["query"]?.GetValue<string>();
                    await steps.FinishAsync(query is null ? "Searched the web" : $"Searched the web for “{query}”");
                }
            }, ct);
            var output = shown["output"]?.AsArray() ?? [];
            foreach (var item in output)
            {
                input.Add(item?.DeepClone());
            }
            var calls = output.Where(i => Type(i) == "function_call").ToList();
            if (calls.Count == 0)
            {
                await steps.EndPhaseAsync();
                return FinalAnswer(output);
            }
            // Runs the tool calls one answer asks for, one after another.
            foreach (var call in calls)
            {
                var name = call["name"]!.GetValue<string>();
                var arguments = call["arguments"]?.GetValue<string>() ?? "{}";
                var title = tools.Title(name, arguments);
                await steps.BeginAsync(title);
                var (result, failed) = await tools.CallAsync(name, arguments, ct);
                input.Add(new JsonObject { ["type"] = "function_call_output", ["call_id"] = call["call_id"]!.GetValue<string>(), ["output"] = result });
                await steps.FinishAsync(failed ? $"{title} (no answer)" : title);
            }
        }
        throw new OpenAiException("The assistant took too many steps without finishing.");
    }

    /// <summary>The input of a phase: one user message holding the text.</summary>
    private static JsonArray Brief(string text) => new()
    {
        new JsonObject { ["role"] = "user", ["content"] = text },
    };

    /// <summary>
    /// Collects the evidence a phase starts from: the study details and each of the section's research steps, run a few at a time. Returns the text the model is shown and the results to record.
    /// </summary>
    private async Task<(string Text, List<StepResult> Results)> GatherAsync(StudyContext study, AssistantTools tools,
        IReadOnlyList<ResearchStep> template, Steps steps, CancellationToken ct)
    {
        await steps.BeginAsync("Reading the document details");
        var results = new List<string> { $"### The study details (get_study)\n{study.Details().ToJsonString()}" };
        await steps.FinishAsync();
        var planned = Expand(study, template.Where(s => s.Tool != "web_search" || tools.WebSearch).ToList()).ToList();
        using var atOnce = new SemaphoreSlim(StepsAtOnce);
        // A server that failed once is not asked again: its later steps answer with the same failure.
        var unreachable = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
        var running = planned.Select(async step =>
        {
            await atOnce.WaitAsync(ct);
            try
            {
                var server = step.Tool.Contains('/') ? step.Tool[..step.Tool.IndexOf('/')] : null;
                if (server is not null && unreachable.TryGetValue(server, out var reason))
                {
                    return (Output: reason, Failed: true);
                }
                var result = await RunStepAsync(study, tools, step.Tool, step.Input, ct);
                if (server is not null && result.Failed)
                {
                    unreachable.TryAdd(server, result.Output);
                }
                return result;
            }
            finally
            {
                atOnce.Release();
            }
        }).ToList();
        var record = new List<StepResult>();
        for (var i = 0; i < planned.Count; i++)
        {
            var (title, tool, _, _) = planned[i];
            await steps.BeginAsync(title);
            var (output, failed) = await running[i];
            await steps.FinishAsync(failed ? $"{title} (no answer)" : title);
            var kept = output.Length > MaxStepOutput ? output[..MaxStepOutput] + " …" : output;
            results.Add($"### {title} ({tool})\n{kept}");
            record.Add(new StepResult(title, tool, kept, failed));
        }
        // A required step is what its heading is written from: when none of its runs brought anything back, the section is not written.
        foreach (var required in template.Where(s => s.Required))
        {
            var answers = Enumerable.Range(0, planned.Count).Where(i => planned[i].Step == required).Select(i => record[i]).ToList();
            if (answers.Count > 0 && !answers.Any(a => !a.Failed && a.Output != AssistantTools.NothingWritten))
            {
                var answer = answers[0];
                if (answer.Output != AssistantTools.NothingWritten) // It failed, rather than finding its heading unwritten.
                {
                    throw new OpenAiException($"{study.HeadingLabel} can't be written without “{answer.Title}”, and it got no answer. {answer.Output}");
                }
                var needs = required.Input?.GetValueOrDefault("heading").ToString() ?? "";
                var from = study.Find(needs) is { } heading ? (heading.Number + " " + heading.Title).Trim() : "another heading";
                throw new OpenAiException($"{study.HeadingLabel} is worked out from {from}, which isn't written yet. Write that heading first, then start this one.");
            }
        }
        return ("The evidence gathered for this subheading:\n\n" + string.Join("\n\n", results), record);
    }

    /// <summary>
    /// Runs one of the template's research steps: a section of the study, the web, past studies, or a tool on a connected server. A failure comes back as an answer the assistant is shown, so it can say what it could not get and carry on; Failed says whether it came to nothing.
    /// </summary>
    private async Task<(string Output, bool Failed)> RunStepAsync(StudyContext study, AssistantTools tools, string tool,
        Dictionary<string, JsonElement>? input, CancellationToken ct)
    {
        switch (tool)
        {
            case "read_section" when study.Find(input!.GetValueOrDefault("heading").ToString()) is { } section:
                return tools.ReadSection(section.Id);
            case "read_section":
                return ("There is no such heading in the study.", true);
            case "web_search":
                return await WebSearchAsync(study.Assistant.WebSearch, input!.GetValueOrDefault("query").ToString(), ct);
            case "past_studies":
                return await tools.PastStudiesAsync(null, ct);
        }
        var dot = tool.IndexOf('/');
        return await tools.CallMcpAsync(tool[..dot], tool[(dot + 1)..],
            input!.ToDictionary(a => a.Key, a => (JsonElement?)a.Value), ct);
    }

    /// <summary>A web search step, as a model call of its own with the study's search instructions. A failed search comes back as an answer, so the notes can say what could not be found.</summary>
    private async Task<(string Output, bool Failed)> WebSearchAsync(string instructions, string query, CancellationToken ct)
    {
        try
        {
            var shown = await openAi.StreamAsync(new JsonObject
            {
                ["instructions"] = instructions,
                ["input"] = query,
                ["tools"] = new JsonArray([new JsonObject { ["type"] = "web_search", ["search_context_size"] = "low" }]),
            }, _ => Task.CompletedTask, ct);
            var output = shown["output"]?.AsArray() ?? [];
            var replies = output.Where(i => Type(i) == "message")
                .SelectMany(m => m["content"]?.AsArray() ?? [])
                .ToList();
            var text = string.Concat(replies.Where(c => Type(c) == "output_text").Select(c => c["text"]?.GetValue<string>()));
            var sources = replies.SelectMany(c => c?["annotations"]?.AsArray() ?? [])
                .Select(a => a?["url"]?.GetValue<string>()).OfType<string>().Distinct().ToList();
            if (sources.Count > 0)
            {
                text += "\nSources: " + string.Join(", ", sources);
            }
            return string.IsNullOrWhiteSpace(text) ? ("The search found nothing.", true) : (text, false);
        }
        catch (OpenAiException error)
        {
            return ("The search couldn't run: " + error.Message, true);
        }
    }

    /// <summary>
    /// The template's research steps as this study runs them: the {placeholders} in each step's title and input filled with the study's details, and a step that names a product's search term, tariff heading, a location or a region run once for each of them, for each product it names. A step naming a detail the study has none of is not run, unless the template's assistant gives a value for that placeholder.
    /// </summary>
    private IEnumerable<(string Title, string Tool, Dictionary<string, JsonElement>? Input, ResearchStep Step)> Expand(StudyContext study, IReadOnlyList<ResearchStep> steps)
    {
        List<string> Or(string name, IEnumerable<string> values) => values.Where(v => !string.IsNullOrWhiteSpace(v)).ToList() is { Count: > 0 } given ? given
            : study.Assistant.Placeholders.TryGetValue(name, out var stand) ? [stand] : [];
        var regions = Regions(study.Locations);
        foreach (var step in steps)
        {
            var used = (step.Input ?? []).Values.SelectMany(Strings).Prepend(step.Title)
                .SelectMany(text => Placeholder().Matches(text)).Select(m => m.Groups[1].Value).ToHashSet();
            // A step about no product in particular runs once, not once for each product.
            foreach (var product in used.Overlaps(["product", "generic", "regulators", "term", "hs"]) ? study.Products : study.Products.Take(1))
            {
                var profile = study.Profile.FirstOrDefault(p => p.Product == product);
                var details = new Dictionary<string, List<string>>
                {
                    ["name"] = Or("name", [study.Project.Name]),
                    ["client"] = Or("client", [study.Project.Client]),
                    ["products"] = Or("products", [string.Join(", ", study.Products)]),
                    ["locations"] = Or("locations", [string.Join(", ", study.Locations)]),
                    ["year"] = [study.Project.CreatedAt.Year.ToString()],
                    ["product"] = [product],
                    ["generic"] = [profile?.Generic is { Length: > 0 } generic ? generic : product],
                    ["regulators"] = Or("regulators", [string.Join(", ", profile?.Regulators ?? [])]),
                    ["term"] = Or("term", (profile?.Terms ?? []).Take(MaxTerms)),
                    ["hs"] = Or("hs", (profile?.Hs ?? []).Take(MaxHeadings).Select(h => h.Code)),
                    ["location"] = Or("location", study.Locations),
                    ["region"] = Or("region", regions),
                };
                // Every combination of the values the step names; an unknown name is left as written.
                IEnumerable<Dictionary<string, string>> fills = [new Dictionary<string, string>()];
                foreach (var name in used.Where(details.ContainsKey))
                {
                    fills = fills.SelectMany(fill => details[name].Select(value => new Dictionary<string, string>(fill) { [name] = value }));
                }
                foreach (var fill in fills)
                {
                    string Fill(string text) => Placeholder().Replace(text, m => fill.GetValueOrDefault(m.Groups[1].Value, m.Value));
                    yield return (Fill(step.Title), step.Tool, step.Input?.ToDictionary(i => i.Key, i => Filled(i.Value, Fill)), step);
                }
            }
        }
    }

    /// <summary>Every string in a JSON value, however deep.</summary>
    private static IEnumerable<string> Strings(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => [value.GetString()!],
        JsonValueKind.Array => value.EnumerateArray().SelectMany(Strings),
        JsonValueKind.Object => value.EnumerateObject().SelectMany(p => Strings(p.Value)),
        _ => [],
    };

    /// <summary>A JSON value with every string in it passed through <paramref name="fill"/>.</summary>
    private static JsonElement Filled(JsonElement value, Func<string, string> fill) => value.ValueKind switch
    {
        JsonValueKind.String => JsonSerializer.SerializeToElement(fill(value.GetString()!)),
        JsonValueKind.Array => JsonSerializer.SerializeToElement(value.EnumerateArray().Select(v => Filled(v, fill))),
        JsonValueKind.Object => JsonSerializer.SerializeToElement(value.EnumerateObject().ToDictionary(p => p.Name, p => Filled(p.Value, fill))),
        _ => value,
    };

    /// <summary>The regions the given cities lie in, by their short names.</summary>
    private List<string> Regions(IEnumerable<string> locations) => cities.Regions
        .Where(r => r.Cities.Any(c => locations.Contains(c.Name, StringComparer.OrdinalIgnoreCase)))
        .Select(r => r.Region.Replace(" Region", "").Replace(" Province", ""))
        .Distinct()
        .ToList();

    [GeneratedRegex(@"\{([a-z_]+)\}")] private static partial Regex Placeholder();

    /// <summary>The model's structured final answer: a refusal or an empty answer fails the phase.</summary>
    private static JsonElement FinalAnswer(JsonArray output)
    {
        var content = output.Where(i => Type(i) == "message").SelectMany(m => m["content"]?.AsArray() ?? []).ToList();
        if (content.FirstOrDefault(c => Type(c) == "refusal") is { } refusal)
        {
            throw new OpenAiException($"The model declined: {refusal["refusal"]}");
        }
        var text = string.Concat(content.Where(c => Type(c) == "output_text").Select(c => c["text"]?.GetValue<string>()));
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new OpenAiException("The model finished without an answer.");
        }
        return JsonSerializer.Deserialize<JsonElement>(text);
    }

    /// <summary>Shows one answer as text: a list of choices joined by commas.</summary>
    private static string? Describe(JsonNode answer) => answer is JsonArray list ? string.Join(", ", list.Select(a => a?.ToString())) : answer.ToString();

    /// <summary>The type of an output item or content part.</summary>
    private static string? Type(JsonNode? item) => item?["type"]?.GetValue<string>();

    // The structured output named object the schemas need (strict mode).
    private static JsonObject Format(string name, JsonObject schema) => new()
    {
        ["type"] = "json_schema",
        ["name"] = name,
        ["strict"] = true,
        ["schema"] = schema,
    };

    private static JsonObject Obj(Dictionary<string, JsonNode?> properties) => new()
    {
        ["type"] = "object",
        ["properties"] = new JsonObject(properties.Select(p => KeyValuePair.Create(p.Key, p.Value))),
        ["required"] = new JsonArray(properties.Keys.Select(k => (JsonNode)k).ToArray()),
        ["additionalProperties"] = false,
    };

    private static JsonObject Arr(JsonObject items) => new() { ["type"] = "array", ["items"] = items };
    private static JsonObject Str() => new() { ["type"] = "string" };

    /// <summary>Makes a type accept an absent value as well, which the schemas' shape for an optional input takes: their parameters are read as required.</summary>
    private static JsonObject Nullable(JsonObject schema)
    {
        schema["type"] = new JsonArray((JsonNode)schema["type"]!.GetValue<string>(), (JsonNode)"null");
        return schema;
    }

    /// <summary>One heading of a group reply: the heading, its research, its draft and its blocks as they stand.</summary>
    public sealed record GroupPart(OutlineItem Heading, string Research, string Draft, string Blocks);

    /// <summary>Reports the steps of a phase as they begin and finish.</summary>
    private sealed class Steps(Progress progress)
    {
        private string? _current;
        private string? _phase;

        public async Task BeginAsync(string title)
        {
            if (title == _current)
            {
                return;
            }
            await progress(_current, title);
            _current = title;
        }

        public async Task FinishAsync(string? done = null)
        {
            await progress(done ?? _current, _phase);
            _current = null;
        }

        public async Task PhaseAsync(string title)
        {
            _phase = title;
            await progress(_current, title);
            _current = null;
        }

        public async Task EndPhaseAsync()
        {
            await progress(_phase, null);
            _phase = null;
        }
    }
}
