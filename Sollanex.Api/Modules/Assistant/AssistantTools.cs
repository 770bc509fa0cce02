using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Sollanex.Api.Modules.Brief;
using Sollanex.Api.Modules.Mcp;
using Sollanex.Api.Modules.Templates;
using Sollanex.Core.Data;
using Sollanex.Core.Domain;

namespace Sollanex.Api.Modules.Assistant;

/// <summary>
/// What Brief Assistant can do while it writes a subheading, and the names it is shown them by.
///
/// Deterministic code tools come first (the study, its sections, past studies, arithmetic and the
/// brief's files) and the MCP servers a template lists for the subheading follow, with the platform's
/// server-side web search last. Every tool's description says when to reach for it.
///
/// Every MCP call the assistant makes is saved with the study (StudyLookup), with its arguments and
/// their hash, tagged with the heading the study was writing. For as many days as the study's
/// assistant settings keep them (<c>LookupDays</c>), the same call is answered from the saved result.
///
/// Every tool input carries a <c>title</c> argument: two to four words saying what the call does
/// for this study.
/// </summary>
/// <remarks>
/// Built once per pass with <see cref="CreateAsync"/>: the definitions the model is offered,
/// how each call is run, and what each is called.
/// </remarks>
public sealed class AssistantTools
{
    private const string TitleArgument = "title";

    private static readonly JsonObject TitleSchema = new()
    {
        ["type"] = "string",
        ["description"] =
            "2 to 4 words saying what this call does for the consultant, specific to the study. Present participle, no full stop.",
    };

    /// <summary>The past studies offered for a subheading, the most similar first.</summary>
    private const int PastStudies = 3;

    /// <summary>
    /// How much of another study's text under the heading is offered, in characters: enough to show
    /// how the subheading was written without putting whole appendices back in.
    /// </summary>
    private const int PastStudyChars = 5000;

    /// <summary>
    /// Bytes of brief files one pass may bring in. Counted on the file's stored size before it is read,
    /// so that a pass never reads or encodes a file it has to leave out.
    /// </summary>
    private const long MaxFileBytesPerPass = 30L * 1024 * 1024;

    /// <summary>The most characters of an <c>.eml</c> file's text that are passed to the model.</summary>
    private const int MaxEmailChars = 200_000;

    /// <summary>Extensions the model reads as documents (the keys case-insensitive).</summary>
    private static readonly HashSet<string> Documents =
        new(StringComparer.OrdinalIgnoreCase) { ".pdf", ".doc", ".docx", ".rtf", ".ppt", ".pptx", ".xls", ".xlsx", ".csv", ".txt" };

    /// <summary>Extensions the model reads as images.</summary>
    private static readonly HashSet<string> Images =
        new(StringComparer.OrdinalIgnoreCase) { ".png", ".jpg", ".jpeg", ".gif", ".webp" };

    /// <summary>The brief files this pass has read, by key; a file is read once per pass.</summary>
    private readonly HashSet<string> _read = new(StringComparer.Ordinal);

    /// <summary>The bytes of brief files this pass has read, against <see cref="MaxFileBytesPerPass"/>.</summary>
    private long _readBytes;

    private readonly StudyContext _study;
    private readonly McpServers _mcp;
    private readonly BriefFiles _files;
    private readonly IServiceScopeFactory _scopes;
    private readonly TimeProvider _clock;

    /// <summary>
    /// The instructions the servers in this pass publish for using their tools, ordered by server;
    /// empty when none publishes any. The caller puts it at the top of the instructions it gives the
    /// model in this pass.
    /// </summary>
    public string Guide { get; private set; } = "";

    /// <summary>The definitions the model is offered, each with its <c>title</c> argument appended.</summary>
    public JsonArray Definitions { get; }

    private readonly Dictionary<string, (string ServerId, string Tool, string ServerName)> _mcpTools = new(StringComparer.Ordinal);
    public bool WebSearch { get; }

    private AssistantTools(StudyContext study, McpServers mcp, BriefFiles files, IServiceScopeFactory scopes, TimeProvider clock, JsonArray definitions, bool webSearch)
    {
        (_study, _mcp, _files, _scopes, _clock) = (study, mcp, files, scopes, clock);
        Definitions = definitions;
        WebSearch = webSearch;
    }

    /// <summary>
    /// Builds the tool set that the template's tool list and MCP list allow for this study.
    /// Servers that are configured but unreachable are left out rather than failing the turn.
    /// </summary>
    /// <param name="only">
    /// A template section whose tool and MCP lists are used instead of the study's own source
    /// (StudyContext.Source); null uses the study's.
    /// </param>
    public static async Task<AssistantTools> CreateAsync(
        StudyContext study, McpServers mcp, BriefFiles files, IServiceScopeFactory scopes, TimeProvider clock,
        bool webSearch, ILogger log, CancellationToken ct, TemplateSection? only = null)
    {
        // What the template defines for this study; no tool list means every tool is offered.
        var source = only ?? study.Source;
        // A source with no tool list, or no source at all, offers every code tool. A list offers
        // only the names it contains.
        bool Tool(string tool) => source?.Tools is not { } t || t.Contains(tool);

        // Web search needs both the caller's flag and the template's permission.
        webSearch &= Tool("web_search");

        var definitions = new JsonArray();
        if (Tool("get_study"))
        {
            definitions.Add(Function(
                "get_study",
                "The study's details (name, client, products, locations, template), its work order, and its outline: "
                + "every heading with its heading_id and how much is written under it.",
                Strict(new JsonObject())));
        }

        if (Tool("read_section"))
        {
            definitions.Add(Function(
                "read_section",
                "What the study's document says under one heading, including the headings beneath it. "
                + "Use it to stay consistent with what other sections already say.",
                Strict(new JsonObject
                {
                    ["heading_id"] = new JsonObject { ["type"] = "string", ["description"] = "The heading_id from get_study's outline.", },
                })));
        }

        if (Tool("past_studies"))
        {
            definitions.Add(Function(
                "past_studies",
                "What the firm's other studies on this computer wrote under this same subheading, the most similar "
                + "products first: how the firm has handled it before, and facts worth checking again. They are other "
                + "clients' studies: learn from them, never copy client facts across.",
                Strict(new JsonObject
                {
                    ["query"] = new JsonObject { ["type"] = "string", ["description"] = "Words for the products or sectors to prefer." },
                })));
        }

        if (Tool("calculate"))
        {
            definitions.Add(Function(
                "calculate",
                "Works out arithmetic exactly: totals, averages, a value per unit, shares, growth rates, a market size from its parts. "
                + "Every figure in the study that is worked out from other figures comes from this tool, never from your own arithmetic. "
                + "Give all the calculations a table needs in one call. "
                + "An expression has numbers written plain, without thousands separators (1234567, never 1,234,567: a comma only parts the values of a function), "
                + "+ - * / ^, brackets, the names of calculations before it in the same call, and the functions sum(...), avg(...), min(...), max(...), abs(x), round(x, places), "
                + "pct(part, whole) for a share in percent, growth(from, to) for a change in percent, and cagr(first, last, periods) for a compound annual growth rate in percent, where periods is the number of years between the two figures (2016 to 2025 is 9).",
                Strict(new JsonObject
                {
                    ["calculations"] = new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject
                        {
                            ["type"] = "object",
                            ["properties"] = new JsonObject
                            {
                                ["name"] = new JsonObject
                                {
                                    ["type"] = "string",
                                    ["description"] =
                                        "What the result is, in lower-case words joined by underscores, e.g. imports_total_kg. "
                                        + "Later calculations in the call can use it by this name.",
                                },
                                ["expression"] = new JsonObject { ["type"] = "string", ["description"] = "e.g. sum(120500, 131200, 98000) or cagr(120500, 98000, 9) or imports_total_sar / imports_total_kg" },
                            },
                            ["required"] = new JsonArray { "name", "expression" },
                            ["additionalProperties"] = false,
                        },
                    },
                })));
        }

        // The firm's own files for the project, offered to the model only when the study has some.
        if (Tool("read_brief_file") && study.ProjectBrief.Files.Count > 0)
        {
            definitions.Add(Function(
                "read_brief_file",
                "Reads a file attached to the study's project brief (a quotation, a survey, a licence, meeting minutes): "
                + "you receive the file itself. The brief in your input lists every file by a key in square brackets with what it is "
                + "attached to. Read each file that bears on this subheading before you ask the consultant or write; a file stays read "
                + "for the rest of the pass. A PDF comes with its pages as images, so scans and drawings can be read; of a spreadsheet "
                + "you get up to the first 1,000 rows of each sheet.",
                Strict(new JsonObject
                {
                    ["file"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "The file's key from the brief, e.g. \"F2\".",
                    },
                })));
        }

        var tools = new AssistantTools(study, mcp, files, scopes, clock, definitions, webSearch);

        var guides = new List<string>();
        foreach (var server in mcp.For(study.Template.Id).Where(s => Offered(source, s.Id)))
        {
            // Each server is tried on its own, so a failing server drops only its own tools.
            // Definitions it had already added before failing stay in the list.
            try
            {
                // The server's published instructions for its tools.
                var guide = await mcp.InstructionsAsync(server, ct);
                // The prefix printed in the guide is built the same way as the tool names below,
                // so the model can match the instructions to the tools.
                if (guide is { Length: > 0 }) guides.Add($"{server.Name} (tools named {server.Id.Replace('-', '_')}__…): {guide}");

                foreach (var tool in await mcp.ToolsAsync(server, ct))
                {
                    // Namespaced so it can never clash with a code tool or an MCP tool of another
                    // server; the call goes back to the server by its original name.
                    var name = $"{server.Id.Replace('-', '_')}__{tool.Name}";
                    tools._mcpTools[name] = (server.Id, tool.Name, server.Name);

                    // The server's schema is parsed into a new node, so adding the title never
                    // changes the tool description that McpServers holds.
                    var schema = JsonNode.Parse(tool.InputSchema.GetRawText())!.AsObject();
                    var properties = schema["properties"] as JsonObject ?? new JsonObject();
                    // DeepClone is needed because a JsonNode can belong to only one parent, and
                    // this schema is shared by every tool.
                    properties[TitleArgument] = TitleSchema.DeepClone();
                    schema["properties"] = properties;
                    var required = schema["required"] as JsonArray ?? new JsonArray();
                    // The title is required on server tools too, added after whatever the server
                    // already requires.
                    required.Add(TitleArgument);
                    schema["required"] = required;

                    // Not strict, because a server's own schema need not declare
                    // additionalProperties everywhere.
                    definitions.Add(new JsonObject
                    {
                        ["type"] = "function",
                        ["name"] = name,
                        ["description"] = $"[{server.Name}] {tool.Description}",
                        ["parameters"] = schema,
                        ["strict"] = false,
                    });
                }
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                // A server that is configured but not answering is left out; the pass runs on without it.
                log.LogWarning(error, "MCP server {Server} is unavailable to the assistant", server.Id);
            }
        }

        // Server-side web search.
        if (webSearch)
            definitions.Add(new JsonObject { ["type"] = "web_search" });

        if (guides.Count > 0)
            tools.Guide = "How to use the MCP servers, in their own words:\n" + string.Join('\n', guides.Select(g => "- " + g));

        return tools;
    }

    /// <summary>
    /// Whether the template section offers the MCP server: one with no MCP list offers every server;
    /// one with a list offers the servers it names and any server one of its research steps calls.
    /// </summary>
    private static bool Offered(TemplateSection? heading, string server)
    {
        // A section with no MCP list allows every server. A research step whose tool begins
        // "serverid/" brings its server in even when the list leaves it out.
        return heading?.Mcp is not { } mcp
            || mcp.Contains(server)
            || (heading.Research?.Steps ?? []).Any(step => step.Tool.StartsWith(server + "/", StringComparison.Ordinal));
    }

    /// <summary>The words of a text that ranking counts: longer than two letters, in lower case.</summary>
    private static HashSet<string> Words(string text) =>
        text.Split([' ', ',', ';', '/', '-', '(', ')'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(w => w.Length > 2)
            .Select(w => w.ToLowerInvariant())
            .ToHashSet();

    /// <summary>
    /// The title the caller puts on a call so the consultant sees what it is doing: the words the model
    /// wrote for it, else one made from the tool's name and what it does.
    /// </summary>
    public string Title(string name, string arguments)
    {
        // Spaces and any trailing full stops are removed, so "Summing imports." shows as "Summing
        // imports". A title that is blank or only dots falls back to the name-based title.
        var written = Parse(arguments)[TitleArgument]?.GetValue<string>()?.Trim().TrimEnd('.');

        // Each fallback parses the arguments again, because this method runs separately from
        // CallAsync.
        return written is { Length: > 0 } ? written : name switch
        {
            "get_study" => "Reading the document details",
            "read_section" => "Reading " + Label(Parse(arguments)["heading_id"]?.GetValue<string>() ?? ""),
            "past_studies" => "Checking past documents",
            "read_brief_file" => "Reading " + (File(Parse(arguments)["file"]?.GetValue<string>())?.Name ?? "a file of the brief"),
            "calculate" => "Working out the figures",
            _ => _mcpTools.TryGetValue(name, out var mcp) ? "Searching the " + mcp.ServerName : "Trying " + name,
        };
    }

    /// <summary>
    /// Runs one tool the model called. A tool that fails or is refused goes back to the model as the
    /// call's answer rather than failing the pass, so the model can work without it. The title is taken
    /// off the arguments first: it is the caller's, not the tool's.
    /// </summary>
    public async Task<(JsonNode? Result, bool IsError)> CallAsync(string name, string arguments, CancellationToken ct)
    {
        var parsed = Parse(arguments);
        // The title is removed before dispatch. MCP servers never receive it, and the lookup hash
        // below does not change with whatever title the model wrote.
        parsed.Remove(TitleArgument);

        switch (name)
        {
            case "get_study":
                return (_study.Details().ToJsonString(), IsError: false);

            case "read_section":
                return Text(ReadSection(parsed["heading_id"]?.GetValue<string>() ?? ""));

            case "past_studies":
                return Text(await PastStudiesAsync(parsed["query"]?.GetValue<string>(), ct));

            case "read_brief_file":
                return await ReadBriefFileAsync(parsed["file"]?.GetValue<string>(), ct);

            case "calculate":
                return Text(Calculate(parsed["calculations"] as JsonArray));

            default:
                if (_mcpTools.TryGetValue(name, out var mcp))
                {
                    // JSON null values become null entries. CallMcpAsync leaves them out of the
                    // hash, so the same call with or without a null argument finds the same saved
                    // lookup.
                    var answer = await CallMcpAsync(mcp.ServerId, mcp.Tool,
                        parsed.ToDictionary(a => a.Key, a => a.Value is null
                            ? (JsonElement?)null
                            : JsonSerializer.Deserialize<JsonElement>(a.Value.ToJsonString())),
                        ct);
                    return Text(answer);
                }
                return ($"There is no tool named {name}.", IsError: true);
        }
    }

    /// <summary>
    /// Arithmetic for the assistant: each calculation in the order given, later ones able to use earlier
    /// ones by name. A calculation the calculator refuses comes back as a line the model can act on, and
    /// the others still come back; the call is an error only when none could be worked out.
    /// </summary>
    private static (string Text, bool IsError) Calculate(JsonArray? calculations)
    {
        // A missing list, an empty list and a non-array all get the same refusal.
        if (calculations is not { Count: > 0 })
            return ("Give at least one calculation.", IsError: true);

        var calculator = new Calculator();
        var lines = new List<string>();
        int ok = 0;
        foreach (JsonNode? item in calculations)
        {
            var name = item?["name"]?.GetValue<string>()?.Trim() ?? "";
            var expression = item?["expression"]?.GetValue<string>() ?? "";
            try
            {
                // Evaluate is given the name, so later expressions in the same call can use this
                // result by name.
                lines.Add($"{name} = {Calculator.Format(calculator.Evaluate(name, expression))}");
                ok++;
            }
            catch (FormatException error)
            {
                // Only FormatException is turned into a line for the model. Any other exception
                // from the calculator leaves this method.
                lines.Add($"{name}: couldn't be worked out from “{expression}”: {error.Message}.");
            }
        }
        // The call counts as an error only when every line failed. For example, 3 calculations
        // with 1 failure return all 3 lines and IsError false.
        return (string.Join('\n', lines), IsError: ok == 0);
    }

    private static (JsonNode? Result, bool IsError) Text((string Text, bool IsError) result) =>
        (result.Text, result.IsError);

    /// <summary>
    /// The study's file that the key names, ignoring the brackets the brief writes it in; null when there
    /// is none.
    /// </summary>
    private BriefFile? File(string? key) => _study.ProjectBrief.Files
        .FirstOrDefault(f => string.Equals(f.Key, key?.Trim().Trim('[', ']'), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Reads one of the firm's own files: put in front of the model as one image or document part, or as
    /// text for an email, so a figure attached to the study is read rather than invented. Once per key per
    /// pass; an extension the model does not read comes back as an error that tells the model to ask the
    /// consultant instead.
    /// </summary>
    private async Task<(JsonNode? Result, bool IsError)> ReadBriefFileAsync(string? key, CancellationToken ct)
    {
        if (File(key) is not { } file)
            return ($"The brief has no file “{key}”. Its files are: " +
                string.Join(", ", _study.ProjectBrief.Files.Select(f => f.Key + " " + f.Name)) + ".", IsError: true);

        // Add both marks the key and tells whether it was already marked. A key only counts as
        // read once its content has actually gone back to the model.
        if (!_read.Add(file.Key))
            return ($"{file.Key} {file.Name} is already in this conversation: you read it above.", IsError: false);

        var extension = Path.GetExtension(file.Name);
        var asDocument = Documents.Contains(extension);
        // .eml is read as text, neither as a document nor as an image.
        if (!asDocument && !Images.Contains(extension) && !extension.Equals(".eml", StringComparison.OrdinalIgnoreCase))
        {
            // Unmarked too: nothing of the file went back to the model.
            _read.Remove(file.Key);
            return ($"{file.Name} is a {extension} file, which can't be read here. Say what the brief says it is ({file.Where}), "
                + "and ask the consultant for what it says if this subheading needs it.", IsError: true);
        }

        // Refused before the file is read, so a file over what the pass can still take is never loaded.
        if (_readBytes + file.Size > MaxFileBytesPerPass)
        {
            // The key is unmarked because this file was refused, not read. A later call can then
            // get the same size refusal instead of being told it is already in the conversation.
            _read.Remove(file.Key);
            // Whole megabytes by integer division, so a 1.5 MB file shows as 1 MB and anything
            // under 1 MB shows as 0.
            return ($"{file.Name} ({file.Size / (1024 * 1024)} MB) is more than this pass can still read: " +
                "the files read so far, with it, pass the 30 MB one pass can carry. Work from the files already read, " +
                "and tell the consultant this one wasn't read.", IsError: true);
        }

        // A missing file comes back as a null stream, which is answered below. The key stays
        // marked as read in that case.
        await using var content = _files.Open(_study.Project.Id, file.Id);
        if (content is null)
            return (file.Name + " is no longer stored with the study.", IsError: true);

        using var memory = new MemoryStream();
        await content.CopyToAsync(memory, ct);
        // The budget grows by the bytes actually copied, which may differ from the stored size
        // that the check above used.
        _readBytes += memory.Length;

        var label = new JsonObject
        {
            ["type"] = "input_text",
            ["text"] = $"{file.Key} {file.Name}, {file.Where}. It is the client's own document: cite it by its name.",
        };

        // An email goes to the model as its own text, cut at MaxEmailChars.
        if (extension.Equals(".eml", StringComparison.OrdinalIgnoreCase))
        {
            // GetBuffer can be longer than the data written to it, so only the first Length bytes
            // are decoded. This reads the stream's own buffer rather than taking a copy of it.
            var message = Encoding.UTF8.GetString(memory.GetBuffer(), 0, (int)memory.Length);
            return ((JsonNode)new JsonArray(label, new JsonObject
            {
                ["type"] = "input_text",
                ["text"] = message.Length <= MaxEmailChars ? message : message[..MaxEmailChars] + " …",
            }), IsError: false);
        }

        // The same Length bound applies here. The content type from the stored file becomes the
        // media type of the data URI.
        var uri = "data:" + file.ContentType + ";base64," + Convert.ToBase64String(memory.GetBuffer(), 0, (int)memory.Length);
        var part = asDocument
            ? new JsonObject { ["type"] = "input_file", ["filename"] = file.Name, ["file_data"] = uri }
            : new JsonObject { ["type"] = "input_image", ["image_url"] = uri };
        return ((JsonNode)new JsonArray(label, part), IsError: false);
    }

    /// <summary>
    /// What the document says under one heading. A heading with nothing written under it yet says so; a
    /// heading the outline does not name comes back as an error instead.
    /// </summary>
    public (string Text, bool IsError) ReadSection(string headingId)
    {
        // A section is cut at 20,000 characters.
        switch (_study.Text.Section(headingId, 20_000))
        {
            // An empty section and an unwritten outline heading give the same answer, so the model
            // sees no difference between them.
            case "":
                return (NothingWritten, false);

            case { } text:
                return (text, IsError: false);

            // A null section means the text has no such heading. A heading the outline still lists
            // just has nothing written yet, so it is not an error.
            case null when StudyContext.Flatten(_study.Outline.Items).Any(item => item.Id == headingId):
                return (NothingWritten, false);

            default:
                return ($"There is no heading {headingId} in the document.", IsError: true);
        }
    }

    /// <summary><c>read_section</c>'s answer when nothing is written under the heading (see its use above).</summary>
    public const string NothingWritten = "Nothing is written under this heading yet.";

    /// <summary>
    /// How the firm's other studies of the same template wrote the subheading in hand: each ranked by how
    /// many words of its name are in the query (else this study's named products and its name), the most
    /// recently updated first on a tie, and the first <see cref="PastStudies"/> that have text under the
    /// heading offered. Of each study its open version is read, else its latest saved one.
    /// </summary>
    /// <param name="query">Words to rank by; null ranks by this study's products and name.</param>
    public async Task<(string Text, bool IsError)> PastStudiesAsync(string? query, CancellationToken ct)
    {
        await using var scope = _scopes.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<SollanexDbContext>();

        var others = await db.Projects.AsNoTracking()
            .Where(p => p.Id != _study.Project.Id && p.TemplateId == _study.Project.TemplateId)
            .Select(p => new { p.Id, p.Name, p.UpdatedAt, p.OpenVersionId })
            .ToListAsync(ct);

        // Only a null query falls back to the profile terms and the study name. An empty query
        // gives no words, so every study scores 0 and they are ordered by update time alone.
        var words = Words(query
            ?? string.Join(' ', _study.Profile.SelectMany(p => p.Terms.Append(p.Generic)).Append(_study.Project.Name)));

        // The score counts distinct name words, longer than two letters, that appear in the query.
        // For "Dates Export Saudi" and the query "dates imports saudi", the score is 2.
        var ranked = others
            .Select(o => (Other: o, Score: Words(o.Name).Count(words.Contains)))
            .OrderByDescending(o => o.Score)
            .ThenByDescending(o => o.Other.UpdatedAt);

        var parts = new List<string>();
        foreach (var (other, _) in ranked)
        {
            // A study with no text under the heading uses up no slot. The search stops after three
            // studies that do have text.
            if (parts.Count == PastStudies) break;

            var versions = await db.ReportVersions.AsNoTracking()
                .Where(v => v.ProjectId == other.Id)
                .Select(v => new { v.Id, v.SavedAt, v.Sfdt, v.DraftSfdt })
                .ToListAsync(ct);

            // The open version is preferred. Failing that, the one saved last is used. Within a
            // version, the draft is used before the saved text.
            var version = versions.FirstOrDefault(v => v.Id == other.OpenVersionId) ?? versions.MaxBy(v => v.SavedAt);
            // The heading is matched by id, so only studies whose outline uses the same heading_id
            // can contribute.
            var text = new StudyText(version?.DraftSfdt ?? version?.Sfdt).Section(_study.Heading.Id, PastStudyChars);
            if (!string.IsNullOrWhiteSpace(text))
                parts.Add($"### {other.Name}\n{text}");
        }

        var answer = parts.Count == 0
            ? $"No other study on this computer has {_study.HeadingLabel} written yet."
            : $"How the firm's other studies wrote {_study.HeadingLabel} (other clients' studies: use them for approach and for facts to re-check, never as this client's facts):\n\n"
                + string.Join("\n\n", parts);
        return (answer, IsError: false);
    }

    /// <summary>
    /// Calls one tool of an MCP server the template offers. A call with the same arguments that the study
    /// saved within its lookup days is answered from the saved result; a fresh answer that is not an error
    /// is saved. A call that fails comes back as an error answer.
    /// </summary>
    public async Task<(string Text, bool IsError)> CallMcpAsync(string server, string tool, IReadOnlyDictionary<string, JsonElement?> arguments, CancellationToken ct)
    {
        if (_mcp.Find(_study.Template.Id, server) is not { } found)
            return ($"There is no MCP server {server}.", IsError: true);

        var keep = _study.Assistant.LookupDays;

        // The arguments in key order, so the same call hashes the same way.
        var asked = new JsonObject(arguments
            .Where(a => a.Value.HasValue)
            .OrderBy(a => a.Key, StringComparer.Ordinal)
            .Select(a => KeyValuePair.Create(a.Key, JsonNode.Parse(a.Value!.Value.GetRawText()))))
            .ToJsonString();
        // The hash is computed on the normalised JSON text. It is looked up together with project,
        // server and tool, so identical arguments sent to different tools never match each other.
        var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(asked)));

        try
        {
            // When LookupDays is zero or less, every call goes to the server and nothing is read
            // or saved.
            if (keep > 0)
            {
                await using var reading = _scopes.CreateAsyncScope();
                var saved = await reading.ServiceProvider.GetRequiredService<SollanexDbContext>().StudyLookups.AsNoTracking()
                    .FirstOrDefaultAsync(l => l.ProjectId == _study.Project.Id && l.Server == server && l.Tool == tool && l.Hash == hash, ct);
                // A saved answer is used only inside the window. With keep 7, a lookup saved 1
                // June is used until 8 June at the same time of day; after that the server is
                // asked again.
                if (saved is not null && saved.At > _clock.GetUtcNow().AddDays(-keep))
                    return ($"[Answered from the study's saved lookups: {found.Name} gave this on {saved.At:d MMM yyyy}.]\n{saved.Output}", IsError: false);
            }

            // The arguments passed to the server still include nulls; only the hash leaves them
            // out.
            var result = await _mcp.CallAsync(found, tool, arguments.ToDictionary(a => a.Key, a => (object?)a.Value), ct);
            var output = string.Join("\n", result.Text);
            // Error answers are never saved, so a failed call is retried next time rather than
            // replayed.
            if (keep > 0 && !result.IsError)
                await SaveLookupAsync(server, tool, asked, hash, output, ct);

            // IsError from the server is passed through, so the model sees the reported error as
            // the call's answer.
            return (result.IsError ? "The tool reported an error: " + output : output, result.IsError);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            return ("The tool couldn't run: " + error.Message, IsError: true);
        }
    }

    /// <summary>Saves an MCP answer with the study, replacing the one saved for the same call.</summary>
    private async Task SaveLookupAsync(string server, string tool, string asked, string hash, string output, CancellationToken ct)
    {
        try
        {
            await using var scope = _scopes.CreateAsyncScope();
            var db = scope.ServiceProvider.GetRequiredService<SollanexDbContext>();

            // The lookup is read again with tracking in a fresh scope. A second call with the same
            // hash then updates the existing row instead of adding a duplicate.
            var lookup = await db.StudyLookups
                .FirstOrDefaultAsync(l => l.ProjectId == _study.Project.Id && l.Server == server && l.Tool == tool && l.Hash == hash, ct);
            if (lookup is null)
            {
                lookup = new StudyLookup
                {
                    ProjectId = _study.Project.Id,
                    Server = server,
                    Tool = tool,
                    Arguments = asked,
                    Hash = hash,
                    Output = output,
                    HeadingId = _study.Heading.Id,
                };
                db.StudyLookups.Add(lookup);
            }

            // These fields are set on both paths, so an existing lookup takes the new output, the
            // current heading and a new time. That restarts its keep window.
            lookup.Output = output;
            lookup.HeadingId = _study.Heading.Id;
            lookup.At = _clock.GetUtcNow();
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException)
        {
            // A lookup that cannot be saved leaves the answer as it is.
        }
    }

    /// <summary>The call's arguments as an object; an empty one when there are none or they are not an object.</summary>
    private static JsonObject Parse(string arguments) =>
        JsonNode.Parse(string.IsNullOrWhiteSpace(arguments) ? "{}" : arguments) as JsonObject ?? new JsonObject();

    /// <summary>A heading's number and title, or "a heading" when the outline does not name it.</summary>
    private string Label(string headingId)
    {
        var item = StudyContext.Flatten(_study.Outline.Items).FirstOrDefault(i => i.Id == headingId);
        if (item is null)
            return "a heading";
        // A heading without a number shows only its title.
        return item.Number is { } number ? number + " " + item.Title : item.Title;
    }

    private static JsonObject Function(string name, string description, JsonObject parameters) => new()
    {
        ["type"] = "function",
        ["name"] = name,
        ["description"] = description,
        ["parameters"] = parameters,
        ["strict"] = true,
    };

    /// <summary>A strict schema: every property required, the title among them, and no others allowed.</summary>
    private static JsonObject Strict(JsonObject properties)
    {
        // Strict mode requires every property to be listed in required, so the title is added
        // before that list is built from the keys.
        properties[TitleArgument] = TitleSchema.DeepClone();
        return new JsonObject
        {
            ["type"] = "object",
            ["properties"] = properties,
            ["required"] = new JsonArray(properties.Select(p => (JsonNode?)p.Key).ToArray()),
            ["additionalProperties"] = false,
        };
    }
}
