/*
 * Exercises the project chat over HTTP. Each test starts an Engine, usually configured from a
 * Services instance started first, creates a project, posts questions and polls the chat until it
 * stops working. The static Chat helper wraps calls shared with the connector tests: creating the
 * project, asking and waiting, polling, getting token pairs from the account server's
 * /oauth/token, and posting them to a connector. Two tests point the engine's OpenAI base URL at a
 * local TcpListener that is started but never answered, so an answer stays running for the stop
 * and restart checks.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace Sollanex.Tests;

public sealed class ChatTests
{
    [Fact]
    public async Task Shows_the_conversation_of_a_project()
    {
        await using var services = await Services.StartAsync();
        using var engine = new Engine(services.Settings);
        var http = engine.CreateClient();
        var project = await Chat.ProjectAsync(http);

        // A new project's chat is exactly an empty message list with working false.
        Assert.Equal("""{"messages":[],"working":false}""", await http.GetStringAsync($"/api/projects/{project}/chat"));
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"/api/projects/{Guid.NewGuid()}/chat")).StatusCode);
    }

    [Fact]
    public async Task Answers_a_question_about_the_document_with_its_tools()
    {
        await using var services = await Services.StartAsync();
        using var engine = new Engine(services.Settings);
        var http = engine.CreateClient();
        var project = await Chat.ProjectAsync(http, "market-study");
        // The current document version's sfdt is read once and sent along with each question
        // below.
        var document = (await http.GetFromJsonAsync<JsonObject>($"/api/projects/{project}/document"))!["version"]!["sfdt"]!.ToString();

        // The stand-in calls the tool the question names, and answers from what it gave back.
        var section = await Chat.AnswerAsync(http, project, "Use read_section on the first heading.", document);
        // A finished answer is Done, cites a source whose link lies under the services URL's
        // /pages/ path, and carries a non-empty draft.
        Assert.Equal("Done", section["status"]!.ToString());
        Assert.Contains(section["sources"]!.AsArray(), s => s!["link"]!.ToString().StartsWith(services.Url + "/pages/"));
        Assert.NotEmpty(section["draft"]!.AsArray());

        var sum = await Chat.AnswerAsync(http, project, "Use calculate to add 1,320,000 and 1,450,000.", document);
        // 1,320,000 + 1,450,000 = 2,770,000, and the sum shows up in the answer's JSON without
        // separators.
        Assert.Contains("= 2770000", sum.ToJsonString());
        // The conversation so far goes with each question: both answers are kept, in order.
        var chat = await http.GetFromJsonAsync<JsonObject>($"/api/projects/{project}/chat");
        // Two questions, each followed by its answer, give four messages in alternating roles.
        Assert.Equal(["User", "Assistant", "User", "Assistant"], chat!["messages"]!.AsArray().Select(m => m!["role"]!.ToString()));
    }

    [Fact]
    public async Task Gives_an_answers_draft_as_sfdt()
    {
        await using var services = await Services.StartAsync();
        using var engine = new Engine(services.Settings);
        var http = engine.CreateClient();
        var project = await Chat.ProjectAsync(http);
        var answer = await Chat.AnswerAsync(http, project, "Draft a clause on the annual rent of SAR 1,450,000.");

        var draft = await http.GetFromJsonAsync<JsonObject>($"/api/projects/{project}/chat/{answer["id"]}/draft");
        // The draft route renders the answer's draft as sfdt, which must contain the first draft
        // item's text.
        Assert.Contains(answer["draft"]![0]!["text"]!.ToString(), draft!["sfdt"]!.ToString());
        // A question carries no draft.
        var question = (await http.GetFromJsonAsync<JsonObject>($"/api/projects/{project}/chat"))!["messages"]![0]!["id"];
        // Message 0 is the user's question, so asking for its draft is 404.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"/api/projects/{project}/chat/{question}/draft")).StatusCode);
    }

    [Fact]
    public async Task Stops_a_running_answer_and_clears_only_once_it_has_ended()
    {
        // A model that takes the request and never answers keeps the answer running.
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        // Port 0 lets the OS choose a free port, which is read back from LocalEndpoint to build
        // the base URL.
        using var engine = new Engine(("OpenAI:BaseUrl", $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/v1"), ("OpenAI:ApiKey", "jrs_test"));
        var http = engine.CreateClient();
        var project = await Chat.ProjectAsync(http);
        var chat = $"/api/projects/{project}/chat";

        // The post returns at once with working true while the model call hangs.
        Assert.True((await (await http.PostAsJsonAsync(chat, new { text = "How long is the lease?" })).Content.ReadFromJsonAsync<JsonObject>())!["working"]!.GetValue<bool>());
        // While an answer runs, a second question and clearing the chat are both 409 Conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await http.PostAsJsonAsync(chat, new { text = "And the rent?" })).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await http.DeleteAsync(chat)).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await http.PostAsync(chat + "/stop", null)).StatusCode);
        // After stop, the question stays Done and the cut-off answer is Stopped.
        var stopped = await Chat.SettledAsync(http, project);
        Assert.Equal(["Done", "Stopped"], stopped["messages"]!.AsArray().Select(m => m!["status"]!.ToString()));

        // Once nothing runs, clearing succeeds with 204 and the message list is empty.
        Assert.Equal(HttpStatusCode.NoContent, (await http.DeleteAsync(chat)).StatusCode);
        Assert.Empty((await http.GetFromJsonAsync<JsonObject>(chat))!["messages"]!.AsArray());
    }

    [Fact]
    public async Task A_look_at_the_chat_as_an_answer_ends_keeps_it_done()
    {
        await using var services = await Services.StartAsync();
        using var engine = new Engine(services.Settings);
        var http = engine.CreateClient();
        var project = await Chat.ProjectAsync(http);

        // The app asks again and again while an answer runs; none of those looks may take the
        // answer just finished for one a restart cut off.
        for (var i = 0; i < 5; i++)
        {
            (await http.PostAsJsonAsync($"/api/projects/{project}/chat", new { text = "How long is the lease?" })).EnsureSuccessStatusCode();
            // Two polls with no pause run at once, racing the end of each answer; five rounds give
            // several chances for the race.
            await Task.WhenAll(Enumerable.Range(0, 2).Select(_ => Chat.SettledAsync(http, project, pause: 0)));
        }
        var chat = await http.GetFromJsonAsync<JsonObject>($"/api/projects/{project}/chat");
        // Every message, questions and answers alike, must end Done.
        Assert.All(chat!["messages"]!.AsArray(), m => Assert.Equal("Done", m!["status"]!.ToString()));
    }

    [Fact]
    public async Task A_pending_answer_left_by_a_restart_shows_as_failed()
    {
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        using var before = new Engine(("OpenAI:BaseUrl", $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/v1"), ("OpenAI:ApiKey", "jrs_test"));
        var project = await Chat.ProjectAsync(before.CreateClient());
        // The post leaves an answer pending against the silent listener; its response is not
        // awaited further.
        await before.CreateClient().PostAsJsonAsync($"/api/projects/{project}/chat", new { text = "How long is the lease?" });

        // Another engine on the same data folder runs nothing of the first one's.
        using var after = new Engine(("Sollanex:DataPath", before.DataPath));
        // Messages[1] is the answer that followed the question.
        var answer = (await after.CreateClient().GetFromJsonAsync<JsonObject>($"/api/projects/{project}/chat"))!["messages"]![1]!;
        Assert.Equal("Failed", answer["status"]!.ToString());
        // The failed answer carries an error alongside its Failed status.
        Assert.NotNull(answer["error"]);
    }
}

/// <summary>What the chat and connector tests do through the engine and the stand-in.</summary>
static class Chat
{
    /// <summary>
    /// Each chat project gets the same name; the id comes back as a string for building routes.
    /// </summary>
    public static async Task<string> ProjectAsync(HttpClient http, string? template = null) =>
        (await http.ProjectAsync("Riyadh Park lease", template)).ToString();

    /// <summary>Asks, waits for the answer to end, and gives it back.</summary>
    public static async Task<JsonNode> AnswerAsync(HttpClient http, string project, string text, string? document = null)
    {
        (await http.PostAsJsonAsync($"/api/projects/{project}/chat", new { text, document })).EnsureSuccessStatusCode();
        // [^1] picks the last message, which is the answer to the question just posted.
        return (await SettledAsync(http, project))["messages"]!.AsArray()[^1]!;
    }

    /// <summary>The conversation once nothing runs in it.</summary>
    public static async Task<JsonObject> SettledAsync(HttpClient http, string project, int pause = 50)
    {
        // Polls until working is false or a cap is hit. The cap is 10_000 / pause polls, so the
        // default pause of 50 allows 200 polls of about 50 ms each. A pause of 0 is raised to 1 in
        // the division, allowing 10,000 polls with Task.Delay(0).
        for (var i = 0; ; i++)
        {
            var chat = (await http.GetFromJsonAsync<JsonObject>($"/api/projects/{project}/chat"))!;
            // At the cap, the chat is returned even if it is still working, and the caller's
            // assertions decide.
            if (!chat["working"]!.GetValue<bool>() || i == 10_000 / Math.Max(pause, 1)) return chat;
            await Task.Delay(pause);
        }
    }

    /// <summary>A first token pair from the stand-in's sign-in, for <paramref name="provider"/>.</summary>
    public static async Task<JsonObject> SignInAsync(Services services, string provider, int expiresIn = 3600) =>
        (await (await Account(services).PostAsJsonAsync("/oauth/token", new { provider, expiresIn })).Content.ReadFromJsonAsync<JsonObject>())!;

    /// <summary>The account server, with the engine's key.</summary>
    public static HttpClient Account(Services services) => new()
    {
        BaseAddress = new Uri(services.Url), DefaultRequestHeaders = { Authorization = new("Bearer", "jrs_test") },
    };

    public static async Task<JsonObject> ConnectAsync(HttpClient http, string id, JsonObject tokens, string? host = null)
    {
        // The pair is deep-cloned so that adding host does not change the caller's object, which
        // tests reuse later to revoke or refresh. A null host is still sent, as JSON null.
        var sent = tokens.DeepClone().AsObject();
        sent["host"] = host;
        var response = await http.PostAsJsonAsync($"/api/connectors/{id}", sent);
        // A non-success status throws here, so callers only ever get a connection's JSON back.
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonObject>())!;
    }

    /// <summary>The sources an answer cites, as "title &lt;link&gt;".</summary>
    public static List<string> Sources(JsonNode answer) => answer["sources"]!.AsArray().Select(s => $"{s!["title"]} <{s["link"]}>").ToList();
}
