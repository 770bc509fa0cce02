/*
 * Loads Node-based MCP server definitions from the app's own list and from each template's "mcp"
 * folder, then starts those servers on demand as child processes over stdio and talks to them. The
 * constructor reads every servers.json and manifest once, and fails on bad ids, non-Node servers
 * or templates naming servers nobody defines. Lookups merge the app's servers with a template's,
 * and the app's ids win. Tool listing, instructions and tool calls all go through ClientAsync,
 * which keeps one client per bundle key behind a per-key semaphore and restarts a client whose
 * session has ended.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using ModelContextProtocol.Client;
using Sollanex.Api.Modules.Templates;
using ModelContextProtocol.Protocol;
using Microsoft.Extensions.AI;

namespace Sollanex.Api.Modules.Mcp;

public sealed partial class McpServers : IAsyncDisposable
{
    private readonly McpSetup _setup;
    private readonly ILoggerFactory _logs;
    private readonly ILogger _log;
    /// <summary>
    /// App-level servers keyed by server id; in Find and For they shadow a template server with the
    /// same id.
    /// </summary>
    private readonly Dictionary<string, Bundle> _own;
    /// <summary>
    /// Template id to (server id to bundle); filled in the constructor and only read afterwards.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, Bundle>> _ofTemplate = new(StringComparer.Ordinal);
    /// <summary>
    /// One semaphore per bundle key, created on first start and never removed, so concurrent
    /// callers start at most one process per server while different servers start in parallel.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _starting = new();
    /// <summary>
    /// Keyed by Bundle.Key, so app server "notes" and template "t"'s "notes" ("t/notes") get
    /// separate processes.
    /// </summary>
    private readonly ConcurrentDictionary<string, McpClient> _clients = new();

    public McpServers(McpSetup setup, TemplateLibrary templates, ILoggerFactory logs)
    {
        _setup = setup;
        _logs = logs;
        _log = logs.CreateLogger<McpServers>();
        // Load is lazy, so ToDictionary forces all reading here; a list naming the same id twice
        // makes ToDictionary throw.
        _own = Load(setup.ListPath, template: null)
                    .ToDictionary(b => b.Info.Id, StringComparer.Ordinal);
        foreach (var template in templates.All)
        {
            _ofTemplate[template.Id] = Load(Path.Combine(templates.Folder(template.Id), "mcp"), template.Id)
                                            .ToDictionary(b => b.Info.Id, StringComparer.Ordinal);
            // Runs after this template's bundles are stored, because Find looks in _ofTemplate; an
            // id counts as present if the app or the template has it.
            var missing = TemplateOutline.McpServersNamed(template)
                                         .Where(id => Find(template.Id, id) is null)
                                         .ToList();
            if (missing.Count > 0)
            {
                throw new InvalidDataException($"Template {template.Id} uses MCP servers that neither it nor the app has: {string.Join(", ", missing)}.");
            }
        }
        // Includes every template's servers, even ones whose id the app also has, so an id can
        // appear more than once.
        All = [.. _own.Values.Select(b => b.Info),
               .. _ofTemplate.Values.SelectMany(t => t.Values).Select(b => b.Info)];
    }

    public IReadOnlyList<McpServerInfo> All { get; }

    /// <summary>
    /// Example: template has a and b, app has b and c; the template's b is dropped, giving a, then
    /// the app's b and c. An unknown template yields only app servers.
    /// </summary>
    public IReadOnlyList<McpServerInfo> For(string template)
    {
        return [.. Of(template).Values.Where(b => !_own.ContainsKey(b.Info.Id))
                                      .Select(b => b.Info)
                                      .Concat(_own.Values.Select(b => b.Info))];
    }
    /// <summary>
    /// Gets a server by its template id and server id.
    /// </summary>
    /// <param name="template">The active template id, or null.</param>
    /// <param name="id">The server id.</param>
    /// <returns>The server, or null when neither the app nor the template has it.</returns>
    public McpServerInfo? Find(string template, string id)
    {
        // App servers are checked first, so a template cannot replace one.
        if (_own.TryGetValue(id, out var own))
        {
            return own.Info;
        }
        return Of(template).TryGetValue(id, out var b) ? b.Info : null;
    }
    /// <summary>
    /// Asks a server which tools it offers.
    /// </summary>
    /// <param name="server">The server.</param>
    /// <param name="ct">Cancels the request.</param>
    /// <returns>The server's tools.</returns>
    public async Task<IReadOnlyList<McpToolInfo>> ToolsAsync(McpServerInfo server, CancellationToken ct)
    {
        var client = await ClientAsync(server, ct);
        var tools = await client.ListToolsAsync(cancellationToken: ct);
        // Keeps the tool's name, description and input JSON schema.
        return [.. tools.Select(t => new McpToolInfo(t.Name, t.Description, t.JsonSchema))];
    }
    /// <summary>
    /// Gets what a server says about itself in prompts.
    /// </summary>
    /// <param name="server">The server.</param>
    /// <param name="ct">Cancels the request.</param>
    /// <returns>Its instructions, or null.</returns>
    public async Task<string?> InstructionsAsync(McpServerInfo server, CancellationToken ct)
    {
        var client = await ClientAsync(server, ct);
        return client.ServerInstructions;
    }
    /// <summary>
    /// Calls a tool on a server.
    /// </summary>
    /// <param name="server">The server.</param>
    /// <param name="tool">The tool.</param>
    /// <param name="arguments">Its arguments, matching its input schema.</param>
    /// <param name="ct">Cancels the call.</param>
    /// <returns>The tool's answer.</returns>
    public async Task<McpToolResult> CallAsync(McpServerInfo server, string tool,
        IReadOnlyDictionary<string, object?> arguments, CancellationToken ct)
    {
        var client = await ClientAsync(server, ct);
        var result = await client.CallToolAsync(tool, arguments, cancellationToken: ct);
        // Only text blocks are kept; other content block types are left out of the result.
        var text = result.Content.OfType<TextContentBlock>().Select(c => c.Text).ToList();
        // IsError is nullable, and null counts as success.
        return new McpToolResult(result.IsError == true, text);
    }
    /// <summary>
    /// Closes every server this process started.
    /// </summary>
    /// <returns>A task that completes when the servers are closed.</returns>
    public async ValueTask DisposeAsync()
    {
        foreach (var client in _clients.Values)
        {
            await client.DisposeAsync();
        }
        // Emptying the map means a later ClientAsync would start fresh processes.
        _clients.Clear();
    }

    /// <summary>
    /// Manifest keys bind in snake_case, e.g. "display_name" to DisplayName and "mcp_config" to
    /// McpConfig; matching ignores case and // comments are skipped.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
    };

    /// <summary>
    /// Matches "file-tools" and "x2" but not "File", "a--b", "-a" or an empty id; the id becomes a
    /// folder name and part of the data path.
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9]+(-[a-z0-9]+)*$")]
    private static partial Regex IdPattern();

    /// <summary>
    /// A server as its manifest describes it, with what it needs to run settled.
    /// </summary>
    /// <param name="Key">Its id, prefixed by its template's id when a template bundles it.</param>
    /// <param name="Info">What it is.</param>
    /// <param name="Directory">The folder it is installed in.</param>
    /// <param name="Arguments">Its node arguments, from today's paths.</param>
    /// <param name="Environment">Its environment, from today's paths.</param>
    /// <param name="DataPath">Where it keeps what it writes.</param>
    private sealed record Bundle(
        string Key,
        McpServerInfo Info,
        string Directory,
        IReadOnlyList<string> Arguments,
        Dictionary<string, string> Environment,
        string DataPath);

    /// <summary>
    /// Iterator: nothing is read until enumeration, and a missing servers.json yields no servers
    /// instead of throwing. Each entry needs listPath/id/manifest.json describing a node server.
    /// </summary>
    private IEnumerable<Bundle> Load(string listPath, string? template)
    {
        var listFile = Path.Combine(listPath, "servers.json");
        if (!File.Exists(listFile))
        {
            yield break;
        }
        var list = JsonSerializer.Deserialize<McpList>(File.ReadAllText(listFile), ManifestJson)
                        ?? throw new InvalidDataException($"The MCP list at {listFile} is empty.");
        foreach (var entry in list.Servers)
        {
            if (!IdPattern().IsMatch(entry.Id))
            {
                throw new InvalidDataException($"MCP server id '{entry.Id}' must be lower-case words joined by hyphens.");
            }
            var directory = Path.Combine(listPath, entry.Id);
            var manifestFile = Path.Combine(directory, "manifest.json");
            if (!File.Exists(manifestFile))
            {
                throw new InvalidDataException($"MCP server '{entry.Id}' has no manifest at {manifestFile}.");
            }
            var manifest = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(manifestFile), ManifestJson)
                        ?? throw new InvalidDataException($"MCP server '{entry.Id}' has an empty manifest.");
            if (manifest.Server.Type != "node")
            {
                throw new InvalidDataException($"MCP server '{entry.Id}' is a {manifest.Server.Type} server; only Node servers can run inside the app.");
            }
            // App servers write under DataPath/id and template servers under DataPath/template/id,
            // so the same id in two templates keeps separate data.
            var data = template is null ? Path.Combine(_setup.DataPath, entry.Id)
                                        : Path.Combine(_setup.DataPath, template, entry.Id);
            // With directory /srv/mcp/notes, "${__dirname}/index.js" becomes
            // /srv/mcp/notes/index.js; "${data}" becomes the data folder.
            string Expand(string value) => value.Replace("${__dirname}", directory).Replace("${data}", data);
            var environment = new Dictionary<string, string>(StringComparer.Ordinal);
            // Manifest variables come first and the list entry's after, so an entry overrides a
            // manifest variable of the same name.
            foreach (var (name, value) in (manifest.Server.McpConfig.Env ?? new()).Concat(entry.Env ?? new()))
            {
                environment[name] = Expand(value);
            }
            // When the configured node binary is Electron, this variable makes it run the script
            // as plain Node.
            if (_setup.NodeIsElectron)
            {
                environment["ELECTRON_RUN_AS_NODE"] = "1";
            }
            // Key is "notes" for an app server and "tmpl/notes" for template tmpl's.
            yield return new Bundle(template is null ? entry.Id : $"{template}/{entry.Id}",
                new McpServerInfo(entry.Id,
                                manifest.DisplayName ?? manifest.Name,
                                manifest.Version,
                                manifest.Description,
                                Template: template),
                directory,
                [.. (manifest.Server.McpConfig.Args ?? []).Select(Expand)],
                environment,
                data);
        }
    }

    /// <summary>
    /// Shapes of servers.json and manifest.json as read with ManifestJson, e.g.
    /// server.mcp_config.args.
    /// </summary>
    private sealed record McpList(IReadOnlyList<McpListEntry> Servers);
    private sealed record McpListEntry(string Id, Dictionary<string, string>? Env);
    private sealed record Manifest(string Name, string? DisplayName, string? Version, string? Description, ManifestServer Server);
    private sealed record ManifestServer(string Type, ManifestCommand McpConfig);
    private sealed record ManifestCommand(IReadOnlyList<string>? Args, Dictionary<string, string>? Env);

    /// <summary>
    /// A null or unknown template yields a fresh empty dictionary, so lookups need no null checks.
    /// </summary>
    private Dictionary<string, Bundle> Of(string? template)
        => template is not null && _ofTemplate.TryGetValue(template, out var m)
            ? m : new Dictionary<string, Bundle>(StringComparer.Ordinal);

    private async Task<McpClient> ClientAsync(McpServerInfo server, CancellationToken ct)
    {
        // The info's Template picks the map, so a template server shadowed by an app server of the
        // same id is still reachable through an info carrying its template.
        var bundle = (server.Template is null ? _own : Of(server.Template)).GetValueOrDefault(server.Id)
                        ?? throw new KeyNotFoundException($"No MCP server '{server.Id}'.");
        var key = bundle.Key;
        // Lock-free fast path; a completed Completion means the session has ended, e.g. the
        // process exited.
        if (_clients.TryGetValue(key, out var open) && !open.Completion.IsCompleted)
        {
            return open;
        }
        var gate = _starting.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        // The wait sits outside the try, so a wait cancelled by ct never releases a semaphore it
        // did not take.
        await gate.WaitAsync(ct);
        try
        {
            // Re-checked under the gate because another caller may have started or restarted the
            // server while this one waited.
            if (_clients.TryGetValue(key, out open))
            {
                if (!open.Completion.IsCompleted)
                {
                    return open;
                }
                _log.LogWarning("MCP server {Server} had stopped; starting it again", key);
                await open.DisposeAsync();
            }
            // Created before start, since ${data} in arguments or environment can point the server
            // into this folder.
            Directory.CreateDirectory(bundle.DataPath);
            // Runs the configured node command with the bundle's arguments in the install folder;
            // each stderr line is logged at information level, tagged with the key.
            var transport = new StdioClientTransport(new()
            {
                Name = server.Id,
                Command = _setup.Node,
                Arguments = [.. bundle.Arguments],
                EnvironmentVariables = bundle.Environment,
                WorkingDirectory = bundle.Directory,
                StandardErrorLines = line => _log.LogInformation("[{Server}] {Line}", key, line),
            });
            // If creation throws, nothing is stored and the next call tries again.
            var client = await McpClient.CreateAsync(transport, loggerFactory: _logs, cancellationToken: ct);
            _clients[key] = client;
            _log.LogInformation("Started MCP server {Server} {Version}", key, bundle.Info.Version);
            return client;
        }
        finally
        {
            // Released on every path, including a failed start.
            gate.Release();
        }
    }
}
