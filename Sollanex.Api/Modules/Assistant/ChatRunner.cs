using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Sollanex.Api.Modules.Connectors;
using Sollanex.Core.Data;
using Sollanex.Core.Domain;

namespace Sollanex.Api.Modules.Assistant;

/// <summary>
/// Works out the chat's answers in the background, one at a time per project, each in its own
/// scope: the asking request is long gone by the time the answer is done. What it is doing is
/// written into the answer's row as it goes, so a look at the chat shows it.
/// </summary>
public sealed class ChatRunner(IServiceScopeFactory scopes, ILogger<ChatRunner> log)
{
    /// <summary>The most of the document put in front of the model; read_section reaches the rest.</summary>
    private const int MaxDocumentChars = 60_000;

    /// <summary>Model turns one answer may take before it is given up.</summary>
    private const int MaxTurns = 12;

    /// <summary>The answer's draft and sources are kept as JSON in the answer's row.</summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Answers now running, by project: how to stop each.</summary>
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _running = new();

    public bool IsRunning(Guid projectId) => _running.ContainsKey(projectId);

    /// <summary>Starts working out the answer; false when the project already has one running.</summary>
    public bool Start(Guid projectId, Guid answerId, string? documentSfdt)
    {
        var stop = new CancellationTokenSource();
        if (!_running.TryAdd(projectId, stop))
        {
            stop.Dispose();
            return false;
        }
        _ = Task.Run(() => RunAsync(projectId, answerId, documentSfdt, stop));
        return true;
    }

    /// <summary>Asks the running answer to end; it records the stop itself.</summary>
    public void Stop(Guid projectId)
    {
        if (_running.TryGetValue(projectId, out var stop)) stop.Cancel();
    }

    /// <summary>The draft an answer carries; empty when it has none.</summary>
    public static IReadOnlyList<DraftBlock> Draft(ChatMessage message) =>
        message.Draft is null ? [] : JsonSerializer.Deserialize<List<DraftBlock>>(message.Draft, Json) ?? [];

    /// <summary>The sources an answer draws on; empty when it has none.</summary>
    public static IReadOnlyList<ChatSource> Sources(ChatMessage message) =>
        message.Sources is null ? [] : JsonSerializer.Deserialize<List<ChatSource>>(message.Sources, Json) ?? [];

    private async Task RunAsync(Guid projectId, Guid answerId, string? documentSfdt, CancellationTokenSource stop)
    {
        var ct = stop.Token;
        try
        {
            await using var scope = scopes.CreateAsyncScope();
            var services = scope.ServiceProvider;
            var db = services.GetRequiredService<SollanexDbContext>();
            var answer = await db.ChatMessages.FirstAsync(m => m.Id == answerId, CancellationToken.None);
            try
            {
                await AnswerAsync(services, db, answer, documentSfdt, ct);
                answer.Status = ChatStatus.Done;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                answer.Status = ChatStatus.Stopped;
            }
            catch (OpenAiException e)
            {
                answer.Status = ChatStatus.Failed;
                answer.Error = e.Message;
            }
            catch (Exception e)
            {
                log.LogError(e, "The chat answer {Answer} failed", answerId);
                answer.Status = ChatStatus.Failed;
                answer.Error = "The answer couldn't be finished. Ask again.";
            }
            answer.Working = null;
            // Not cancellable: a stopped answer must still be recorded as stopped.
            await db.SaveChangesAsync(CancellationToken.None);
        }
        catch (Exception e)
        {
            // Left pending, the answer shows as cut off once the run is no longer listed.
            log.LogError(e, "The chat answer {Answer} couldn't be recorded", answerId);
        }
        // The source isn't disposed: a Stop that found it a moment ago may still cancel it.
        finally { _running.TryRemove(projectId, out _); }
    }

    /// <summary>The model's turns, with the tools it calls run in between, until it answers.</summary>
    private static async Task AnswerAsync(IServiceProvider services, SollanexDbContext db, ChatMessage answer,
        string? documentSfdt, CancellationToken ct)
    {
        var openAi = services.GetRequiredService<OpenAiResponses>();
        var document = new DocumentText(documentSfdt ?? "");

        // Each enabled connection offers its service's tools through a session of its own, and
        // they all cite what they read into one list.
        var cited = new List<ChatSource>();
        var accounts = new List<ConnectedAccount>();
        var sets = new List<IChatToolSet>();
        foreach (var connection in await db.Connections.Where(c => c.Enabled).ToListAsync(ct))
        {
            if (ConnectorAccounts.Find(connection.Provider) is not { } service) continue;
            accounts.Add(new ConnectedAccount(service.Id, service.Name, connection.Account, connection.Host, connection.NeedsReconnect));
            var session = new ConnectorSession(connection, service, db,
                services.GetRequiredService<ConnectorSecrets>(), services.GetRequiredService<IConnectorApi>(),
                services.GetRequiredService<IConnectorRenewal>(), services.GetRequiredService<TimeProvider>());
            IChatToolSet? set = service.Id switch
            {
                "outlook" => new OutlookTools(session, cited),
                "gmail" => new GmailTools(session, cited),
                "clio" => new ClioTools(session, cited),
                _ => null,
            };
            if (set is not null) sets.Add(set);
        }
        var tools = new ChatTools(document, sets);

        // The conversation so far, oldest first; the last message is the question being answered.
        var earlier = await db.ChatMessages
            .Where(m => m.ProjectId == answer.ProjectId && m.At < answer.At)
            .OrderBy(m => m.At).ThenBy(m => m.Id)
            .ToListAsync(ct);
        var question = earlier[^1];
        var input = new JsonArray();
        foreach (var message in earlier.SkipLast(1))
        {
            if (message.Role == ChatRole.User)
                input.Add(Message("user", message.Text));
            // Only finished answers: a failed or stopped one said nothing to carry on from.
            else if (message.Status == ChatStatus.Done)
                input.Add(Message("assistant", Draft(message) is { Count: > 0 } draft
                    ? message.Text + "\n\nThe draft:\n" + ChatDraft.ToText(draft)
                    : message.Text));
        }
        input.Add(Message("user", Question(question, document)));

        var instructions = ChatInstructions.For(accounts);
        for (var turn = 0; turn < MaxTurns; turn++)
        {
            var shown = await openAi.StreamAsync(new JsonObject
            {
                ["instructions"] = instructions,
                ["input"] = input.DeepClone(),
                ["tools"] = tools.Definitions(),
                ["text"] = new JsonObject { ["format"] = Format() },
            }, async chunk =>
            {
                if (chunk["type"]?.GetValue<string>() == "response.output_item.added" && Type(chunk["item"]) == "web_search_call")
                    await WorkingAsync(db, answer, "Searching the web", ct);
            }, ct);
            var output = shown["output"]?.AsArray() ?? [];
            foreach (var item in output)
                input.Add(item?.DeepClone());

            var calls = output.Where(i => Type(i) == "function_call").ToList();
            if (calls.Count == 0)
            {
                Keep(answer, output, cited);
                return;
            }
            foreach (var call in calls)
            {
                var name = call!["name"]!.GetValue<string>();
                JsonObject args;
                try { args = JsonNode.Parse(call["arguments"]?.GetValue<string>() ?? "{}") as JsonObject ?? new JsonObject(); }
                catch (JsonException) { args = new JsonObject(); }
                await WorkingAsync(db, answer, tools.Title(name, args), ct);
                var result = await tools.CallAsync(name, args, ct);
                input.Add(new JsonObject
                {
                    ["type"] = "function_call_output",
                    ["call_id"] = call["call_id"]!.GetValue<string>(),
                    ["output"] = result?.ToString() ?? "",
                });
            }
        }
        throw new OpenAiException("The assistant took too many steps without finishing.");
    }

    /// <summary>The question as the model is shown it: with the selection, the cursor and the document as it is now.</summary>
    private static string Question(ChatMessage question, DocumentText document)
    {
        var text = new System.Text.StringBuilder(question.Text);
        if (question.Selection is { } selection)
            text.Append("\n\nWhat the lawyer selected:\n\"\"\"\n").Append(selection).Append("\n\"\"\"");
        if (question.Heading is { } heading)
            text.Append("\n\nTheir cursor is under the heading: ").Append(heading);
        if (document.IsEmpty)
            return text.Append("\n\nThe document is empty.").ToString();
        var whole = document.Whole(int.MaxValue);
        text.Append("\n\nThe document as it is now (headings marked #):\n").Append(DocumentText.Cut(whole, MaxDocumentChars));
        // Cut short, the model is told what else there is to read.
        if (whole.Length > MaxDocumentChars)
            text.Append("\n\nRead the rest with read_section. The headings:\n").AppendJoin('\n', document.Headings);
        return text.ToString();
    }

    /// <summary>The model's structured answer, kept in the answer's row with what the tools read.</summary>
    private static void Keep(ChatMessage answer, JsonArray output, List<ChatSource> cited)
    {
        var content = output.Where(i => Type(i) == "message").SelectMany(m => m!["content"]?.AsArray() ?? []).ToList();
        if (content.FirstOrDefault(c => Type(c) == "refusal") is { } refusal)
            throw new OpenAiException($"The model declined: {refusal["refusal"]}");
        var text = string.Concat(content.Where(c => Type(c) == "output_text").Select(c => c!["text"]?.GetValue<string>()));
        if (string.IsNullOrWhiteSpace(text))
            throw new OpenAiException("The model finished without an answer.");

        var shown = JsonSerializer.Deserialize<Answer>(text, Json)
            ?? throw new OpenAiException("The model finished without an answer.");
        var draft = ChatDraft.Clean(shown.Draft);
        // The model's own sources first, then what the tools read that it didn't name.
        var sources = (shown.Sources ?? []).Where(s => !string.IsNullOrWhiteSpace(s.Title)).ToList();
        sources.AddRange(cited.Where(c => !sources.Any(s => s.Title == c.Title && s.Link == c.Link)));

        answer.Text = shown.Reply ?? "";
        answer.Draft = draft.Count > 0 ? JsonSerializer.Serialize(draft, Json) : null;
        answer.Sources = sources.Count > 0 ? JsonSerializer.Serialize(sources, Json) : null;
    }

    private static async Task WorkingAsync(SollanexDbContext db, ChatMessage answer, string title, CancellationToken ct)
    {
        answer.Working = title;
        await db.SaveChangesAsync(ct);
    }

    private static JsonObject Message(string role, string text) => new() { ["role"] = role, ["content"] = text };

    private static string? Type(JsonNode? item) => item?["type"]?.GetValue<string>();

    /// <summary>What the model answers with: its reply, the draft for the document (or null), and its sources.</summary>
    private static JsonObject Format() => new()
    {
        ["type"] = "json_schema",
        ["name"] = "chat_answer",
        ["strict"] = true,
        ["schema"] = new JsonObject
        {
            ["type"] = "object", ["additionalProperties"] = false, ["required"] = new JsonArray("reply", "draft", "sources"),
            ["properties"] = new JsonObject
            {
                ["reply"] = new JsonObject { ["type"] = "string" },
                ["draft"] = new JsonObject { ["type"] = new JsonArray("array", "null"), ["items"] = ChatDraft.BlockSchema() },
                ["sources"] = new JsonObject
                {
                    ["type"] = "array",
                    ["items"] = new JsonObject
                    {
                        ["type"] = "object", ["additionalProperties"] = false, ["required"] = new JsonArray("title", "link"),
                        ["properties"] = new JsonObject
                        {
                            ["title"] = new JsonObject { ["type"] = "string" },
                            ["link"] = new JsonObject { ["type"] = new JsonArray("string", "null") },
                        },
                    },
                },
            },
        },
    };

    private sealed record Answer(string? Reply, List<DraftBlock>? Draft, List<ChatSource>? Sources);
}
