/*
 * Drives the writing assistant end to end over HTTP against an in-process Engine, with Services
 * standing in for the model's Responses endpoint. Most tests make a study from the template, find
 * a heading by its outline number, start a pass by POSTing to the heading's assistant URL, then
 * long-poll with SettledAsync until the status leaves the running set. Some tests then open a DI
 * scope and read SectionAssists.StepResults from the database to check which research steps ran.
 * Send fails the test on any non-success status, and Json parses a GET. The calculator test calls
 * Calculator directly, with no engine.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Sollanex.Api.Modules.Assistant;
using Sollanex.Core.Data;

namespace Sollanex.Tests;

/// <summary>The writing assistant, through the engine, with the Responses stand-in answering for the model.</summary>
public sealed class AssistantTests
{
    /// <summary>
    /// SettledAsync keeps polling only while the status is one of these. Any other status, such as
    /// Answering, Drafted, Written or Failed, counts as settled, so a running status missing from
    /// this list would make it return too early.
    /// </summary>
    private static readonly string[] Running = ["Planning", "Thinking", "Writing", "Editing"];

    [Fact]
    public async Task Is_set_up_by_the_assistant_key()
    {
        // Built without settings, the engine starts not ready and refuses a pass with 503. A blank
        // key is rejected with 400, and only a stored non-blank key turns ready to true.
        using var engine = new Engine();
        var http = engine.CreateClient();
        var project = await ProjectAsync(http);

        Assert.False((bool)(await Json(http, "/api/assistant"))["ready"]!);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await http.PostAsync($"/api/projects/{project}/assistant/{await HeadingAsync(http, project, "1.2")}", null)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PutAsJsonAsync("/api/admin/assistant-key", new { apiKey = " " })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await http.PutAsJsonAsync("/api/admin/assistant-key", new { apiKey = "jrs_key" })).StatusCode);
        Assert.True((bool)(await Json(http, "/api/assistant"))["ready"]!);
    }

    [Fact]
    public async Task A_subheading_goes_from_questions_to_written_and_is_then_changed_by_a_reply()
    {
        await using var services = await Services.StartAsync();
        using var engine = new Engine(services.Settings);
        var http = engine.CreateClient();
        var project = await ProjectAsync(http);
        var url = $"/api/projects/{project}/assistant/{await HeadingAsync(http, project, "1.2")}";

        // A new pass reports Planning at once, then settles at Answering with a first round of
        // questions, whose first id is answered below.
        Assert.Equal("Planning", (string)(await Send(http, HttpMethod.Post, url))["status"]!);
        var asked = await SettledAsync(http, url);
        Assert.Equal("Answering", (string)asked["status"]!);
        Assert.NotEmpty(asked["rounds"]![0]!["questions"]!.AsArray());
        var question = (string)asked["rounds"]![0]!["questions"]![0]!["id"]!;

        // Answers are keyed by question id. Sending them restarts the pass as Thinking, and it
        // should settle at Drafted.
        Assert.Equal("Thinking", (string)(await Send(http, HttpMethod.Put, url + "/answers", new { answers = new Dictionary<string, string> { [question] = "Fresh milk and laban for households in Riyadh." } }))["status"]!);
        Assert.Equal("Drafted", (string)(await SettledAsync(http, url))["status"]!);
        var drafted = await Json(http, url + "/draft");
        Assert.NotEmpty(drafted["draft"]!["blocks"]!.AsArray());
        // The project's drafted list must hold exactly this one heading, compared in order as
        // strings.
        Assert.Equal([drafted["headingId"]!.ToString()], (await Json(http, $"/api/projects/{project}/assistant"))["drafted"]!.AsArray().Select(h => h!.ToString()));

        // Marking the draft written moves the pass to Written, adds a message, records the heading
        // as written and leaves citations that all belong to it.
        var written = await Send(http, HttpMethod.Post, url + "/written");
        Assert.Equal("Written", (string)written["status"]!);
        Assert.StartsWith("I’ve written 1.2", (string)written["messages"]![0]!["text"]!);
        Assert.Contains(drafted["headingId"]!.ToString(), (await Json(http, $"/api/projects/{project}/assistant"))["written"]!.AsArray().Select(h => h!.ToString()));
        var citations = (await Json(http, $"/api/projects/{project}/citations")).AsArray();
        Assert.NotEmpty(citations);
        Assert.All(citations, c => Assert.Equal(drafted["headingId"]!.ToString(), (string)c!["headingId"]!));
        // SingleAsync works here only because this test ran one heading, so there is one
        // SectionAssist row. A second pass would make it throw.
        using (var scope = engine.Services.CreateScope())
        {
            // The research steps ran: the past studies once, though the study has more than one product.
            var steps = JsonNode.Parse((await scope.ServiceProvider.GetRequiredService<SollanexDbContext>().SectionAssists.SingleAsync()).StepResults!)!.AsArray();
            Assert.Single(steps, s => (string)s!["tool"]! == "past_studies");
        }

        // A reply with edits to the blocks as the document holds them makes a new draft and a version.
        var blocks = Blocks((await Json(http, url + "/draft"))["draft"]!);
        Assert.Equal("Editing", (string)(await Send(http, HttpMethod.Post, url + "/messages", new { text = "Shorten the first paragraph.", section = "", blocks }))["status"]!);
        var replied = await SettledAsync(http, url);
        Assert.Equal("Drafted", (string)replied["status"]!);
        Assert.NotNull(replied["draft"]!["edits"]);
        Assert.Equal(["Assistant", "User", "Assistant"], replied["messages"]!.AsArray().Select(m => (string)m!["role"]!));
        Assert.Equal("Written", (string)(await Send(http, HttpMethod.Post, url + "/written"))["status"]!);
    }

    [Fact]
    public async Task A_group_heading_is_planned_then_written_one_subheading_after_another_and_answers_for_all_of_them()
    {
        await using var services = await Services.StartAsync();
        using var engine = new Engine(services.Settings);
        var http = engine.CreateClient();
        var project = await ProjectAsync(http);
        var group = await HeadingAsync(http, project, "2.3");
        var url = $"/api/projects/{project}/assistant/{group}";

        // This drives the group by hand, for at most 300 rounds of 100 ms plus request time. An
        // Answering status gets empty answers, and a part whose draft is Drafted is marked
        // written, which lets the group go on to its next subheading.
        await Send(http, HttpMethod.Post, url);
        for (var i = 0; i < 300; i++)
        {
            var view = await Json(http, url);
            if ((string)view["status"]! == "Written") break;
            var part = (string?)view["part"];
            if ((string)view["status"]! == "Answering")
                await Send(http, HttpMethod.Put, url + "/answers", new { answers = new { } });
            else if (part is not null && (string)(await Json(http, $"/api/projects/{project}/assistant/{part}/draft"))["status"]! == "Drafted")
                await Send(http, HttpMethod.Post, $"/api/projects/{project}/assistant/{part}/written");
            await Task.Delay(100);
        }

        var whole = await Json(http, url);
        Assert.Equal("Written", (string)whole["status"]!);
        Assert.StartsWith("I’ve written 2.3", (string)whole["messages"]![0]!["text"]!);
        // The inner Flatten finds the group anywhere in the outline. The outer one lists all of
        // its descendants, so parts holds every subheading under 2.3, nested ones included.
        var parts = Flatten(Flatten((await Json(http, $"/api/projects/{project}/outline"))["items"]!).Single(i => (string)i["id"]! == group)["children"]!)
            .Select(c => (string)c["id"]!).ToList();
        Assert.True(parts.Count > 1);
        // xUnit's Subset takes the superset first, so this checks that every part is in the
        // written list.
        Assert.Subset(((await Json(http, $"/api/projects/{project}/assistant"))["written"]!.AsArray().Select(h => h!.ToString())).ToHashSet(), parts.ToHashSet());
        using (var scope = engine.Services.CreateScope())
        {
            // With no cities in the brief, the producers are looked for under the template's stand-in for a location.
            var steps = await scope.ServiceProvider.GetRequiredService<SollanexDbContext>().SectionAssists.Select(a => a.StepResults).ToListAsync();
            // The match is on the raw JSON text, so it depends on the step being stored with no
            // space after the colons.
            Assert.Contains(steps, s => s != null && s.Contains("\"title\":\"Producers near Saudi Arabia\""));
        }

        // A message to the group works on the written sections as the document holds them, and changes them there.
        var sections = new List<object>();
        // Each part's blocks are taken from its draft. The group itself sends no blocks, so the
        // reply can only work through sections.
        foreach (var part in parts)
            sections.Add(new { headingId = part, blocks = Blocks((await Json(http, $"/api/projects/{project}/assistant/{part}/draft"))["draft"]!) });
        Assert.Equal("Editing", (string)(await Send(http, HttpMethod.Post, url + "/messages", new { text = "Make the competitors shorter.", blocks = Array.Empty<object>(), sections }))["status"]!);
        var replied = await SettledAsync(http, url);
        // A reply to a group settles at Written, not Drafted, yet the project's drafted list must
        // not be empty afterwards.
        Assert.Equal("Written", (string)replied["status"]!);
        Assert.Equal("Assistant", (string)replied["messages"]!.AsArray()[^1]!["role"]!);
        Assert.NotEmpty((await Json(http, $"/api/projects/{project}/assistant"))["drafted"]!.AsArray());
    }

    [Fact]
    public async Task Stop_steps_a_pass_back_and_reset_clears_it()
    {
        await using var services = await Services.StartAsync();
        using var engine = new Engine([.. services.Settings, ("OpenAI:RetrySeconds", "60")]);
        var http = engine.CreateClient();
        var project = await ProjectAsync(http);
        var url = $"/api/projects/{project}/assistant/{await HeadingAsync(http, project, "1.2")}";
        await Send(http, HttpMethod.Post, url);
        Assert.Equal("Answering", (string)(await SettledAsync(http, url))["status"]!);
        // Nothing is running while the pass is Answering, so stop answers 409.
        Assert.Equal(HttpStatusCode.Conflict, (await http.PostAsync(url + "/stop", null)).StatusCode);

        // With the model gone the research waits to try again, and is stopped while it waits.
        await services.DisposeAsync();
        await Send(http, HttpMethod.Put, url + "/answers", new { answers = new { } });
        // Stop returns the pass to Answering with its rounds kept and no error recorded.
        var stopped = await Send(http, HttpMethod.Post, url + "/stop");
        Assert.Equal("Answering", (string)stopped["status"]!);
        Assert.Null(stopped["error"]);
        Assert.NotEmpty(stopped["rounds"]!.AsArray());

        // Reset deletes the pass. A GET then answers 204 with no body, and a second delete answers
        // 404.
        Assert.Equal(HttpStatusCode.NoContent, (await http.DeleteAsync(url)).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await http.GetAsync(url)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.DeleteAsync(url)).StatusCode);
    }

    [Fact]
    public async Task A_failed_model_call_leaves_the_pass_failed_with_its_error()
    {
        await using var services = await Services.StartAsync();
        using var engine = new Engine([.. services.Settings, ("OpenAI:BaseUrl", services.Url + "/elsewhere/v1")]);
        var http = engine.CreateClient();
        var project = await ProjectAsync(http);
        var url = $"/api/projects/{project}/assistant/{await HeadingAsync(http, project, "1.2")}";

        await Send(http, HttpMethod.Post, url);
        var failed = await SettledAsync(http, url);
        Assert.Equal("Failed", (string)failed["status"]!);
        Assert.Equal("OpenAI answered 404.", (string)failed["error"]!);
        Assert.Null(failed["working"]);
    }

    [Fact]
    public async Task Research_steps_run_once_for_each_search_term_of_each_product_and_each_region_of_the_briefs_cities()
    {
        await using var services = await Services.StartAsync();
        using var engine = new Engine(services.Settings);
        var http = engine.CreateClient();
        var project = await ProjectAsync(http);
        var url = $"/api/projects/{project}/assistant/{await HeadingAsync(http, project, "2.1")}";
        // This adds a locations entry to the brief and gives it two cities, before any pass
        // starts.
        var cities = (string)(await Send(http, HttpMethod.Post, $"/api/projects/{project}/brief/sections/locations/entries"))["id"]!;
        await Send(http, HttpMethod.Put, $"/api/projects/{project}/brief/entries/{cities}/answers/cities", new { cities = new[] { "Riyadh", "Jeddah" } });

        await Send(http, HttpMethod.Post, url);
        Assert.Equal("Answering", (string)(await SettledAsync(http, url))["status"]!);

        using var scope = engine.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<SollanexDbContext>();
        var products = JsonNode.Parse((await db.Projects.SingleAsync()).Profile!)!["products"]!.AsArray();
        Assert.True(products.Count > 1);
        // Expected, in order: up to four market-size searches for each product's terms, product by
        // product, then one imports search for each product by its generic name. Assert.Equal
        // compares the sequences in order, so a change in step order fails the test.
        var expected = products.SelectMany(p => p!["terms"]!.AsArray().Take(4).Select(t => $"Searching for {t} market size"))
            .Concat(products.Select(p => $"Searching for {p!["generic"]} imports"));
        var steps = JsonNode.Parse((await db.SectionAssists.SingleAsync()).StepResults!)!.AsArray().Where(s => (string)s!["tool"]! == "web_search");
        Assert.Equal(expected, steps.Select(s => (string)s!["title"]!));
        Assert.All(steps, s => Assert.Contains("Sources: http://127.0.0.1", (string)s!["output"]!));

        // The group's first planned heading is the usual "Demand by region": one step for each region, for each product.
        var group = $"/api/projects/{project}/assistant/{await HeadingAsync(http, project, "2.3")}";
        await Send(http, HttpMethod.Post, group);
        var demand = (await SettledAsync(http, group))["activity"]!.AsArray().Select(a => (string)a!).Where(a => a.StartsWith("Demand in "));
        // The two cities give the regions Riyadh and Makkah. Demand steps are expected in that
        // order, repeated once for each product.
        Assert.Equal(products.SelectMany(_ => new[] { "Demand in Riyadh", "Demand in Makkah" }), demand);
    }

    [Fact]
    public void The_calculator_works_figures_out_exactly_and_says_what_it_cannot_read()
    {
        var calculator = new Calculator();
        // A non-empty name stores the result, so later expressions can use it. Here "imports" is
        // 349700 and duty is 349700 × 0.17 = 59449.
        string Worked(string name, string expression) => Calculator.Format(calculator.Evaluate(name, expression));
        Assert.Equal("349700", Worked("imports", "sum(120500, 131200, 98000)"));
        // This checks precedence: 2 ^ 2 = 4, then 3 * 4 = 12, then 2 + 12 = 14.
        Assert.Equal("14", Worked("", "2 + 3 * 2 ^ 2"));
        // Subtraction is left-associative: (10 − 3) − 2 = 5.
        Assert.Equal("5", Worked("", "10 - 3 - 2"));
        // Power is right-associative: 2 ^ (3 ^ 2) = 2 ^ 9 = 512, not 8 ^ 2 = 64.
        Assert.Equal("512", Worked("", "2 ^ 3 ^ 2"));
        Assert.Equal("59449", Worked("duty", "imports * 17%"));
        // Names match regardless of case: 349700 + 59449 = 409149.
        Assert.Equal("409149", Worked("", "IMPORTS + duty"));
        Assert.Equal("25", Worked("", "growth(2000, 2500)"));
        // 5200 / 42000 × 100 = 12.3809…, which rounds to 12.38.
        Assert.Equal("12.38", Worked("", "round(pct(5200, 42000), 2)"));
        // (3050 / 2000) ^ (1/5) − 1 = 1.525 ^ 0.2 − 1 ≈ 0.088, shown as 8.8 in percent.
        Assert.Equal("8.8", Worked("", "round(cagr(2000, 3050, 5), 1)"));
        // The sum 50000004.0 must be formatted with no fraction, and the trailing space must be
        // accepted.
        Assert.Equal("50000004", Worked("", "50000000.1 + 3.9 "));

        // Each bad expression must throw FormatException with a message containing the phrase.
        // "exports" fails because nothing has been evaluated under that name.
        foreach (var (expression, says) in new[]
        {
            ("1,234 + 1", "comma"), ("1 / 0", "division by zero"), ("growth(0, 5)", "growth rate from nothing"),
            ("exports * 2", "hasn't been worked out"), ("median(1, 2)", "no function"), ("(1 + 2", "isn't closed"),
            ("abs(1, 2)", "abs takes 1 value"), ("2 3", "unexpected"), ("1.2.3", "isn't a number"), ("avg()", "avg of nothing"),
        })
            Assert.Contains(says, Assert.Throws<FormatException>(() => calculator.Evaluate("bad", expression)).Message);
    }

    /// <summary>A study made from the built-in template.</summary>
    internal static async Task<Guid> ProjectAsync(HttpClient http) =>
        await http.ProjectAsync("Dairy plant", "market-study", "Almarai Trading");

    /// <summary>The id of the outline's heading with this number.</summary>
    internal static async Task<string> HeadingAsync(HttpClient http, Guid project, string number) =>
        (string)Flatten((await Json(http, $"/api/projects/{project}/outline"))["items"]!).Single(i => (string?)i["number"] == number)["id"]!;

    /// <summary>The heading's work once it has stopped running, waited for with the long poll a screen uses.</summary>
    internal static async Task<JsonNode> SettledAsync(HttpClient http, string url)
    {
        // The first read takes the current view. Each later read passes the last updatedAt as
        // after, so the server answers on the next change, and the loop stops after two minutes.
        var view = await Json(http, url);
        // Each answer comes on the next change (every step a pass takes), so this is bounded by time, not by answers.
        for (var until = DateTime.UtcNow.AddMinutes(2); DateTime.UtcNow < until && Running.Contains((string)view["status"]!);)
            view = await Json(http, $"{url}?after={Uri.EscapeDataString((string)view["updatedAt"]!)}");
        return view;
    }

    internal static async Task<JsonNode> Json(HttpClient http, string url) => JsonNode.Parse(await http.GetStringAsync(url))!;

    internal static async Task<JsonNode> Send(HttpClient http, HttpMethod method, string url, object? body = null)
    {
        // A null body sends no content. Otherwise the object is serialized as JSON.
        var response = await http.SendAsync(new HttpRequestMessage(method, url) { Content = body is null ? null : JsonContent.Create(body) });
        // The failure message carries the method, URL, status code and response body, so a failing
        // call shows why.
        Assert.True(response.IsSuccessStatusCode, $"{method} {url}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
    }

    /// <summary>
    /// Depth-first and pre-order, each item before its children. Every item must carry a children
    /// array, or the null-forgiving access throws.
    /// </summary>
    private static IEnumerable<JsonNode> Flatten(JsonNode items) =>
        items.AsArray().SelectMany(i => Flatten(i!["children"]!).Prepend(i!));

    /// <summary>A draft's blocks as the editor sends them back: each by its id, kind and text, a table with its cells.</summary>
    private static List<object> Blocks(JsonNode draft) => [.. draft["blocks"]!.AsArray().Select(b => (string)b!["type"]! switch
    {
        "bullets" => new { id = (string)b["id"]!, kind = "bullets", text = string.Join('\n', b["items"]!.AsArray().Select(i => (string)i!)) },
        "table" => new { id = (string)b["id"]!, kind = "table", text = $"Table 1: {b["caption"]}", columns = b["columns"], rows = b["rows"] },
        "chart" => new { id = (string)b["id"]!, kind = "chart", text = $"Figure 1: {b["caption"]}" },
        "steps" => (object)new { id = (string)b["id"]!, kind = "steps", text = "" },
        var kind => new { id = (string)b["id"]!, kind, text = (string)b["text"]! },
    })];
}
