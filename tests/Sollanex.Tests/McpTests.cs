/*
 * Exercises the engine's MCP routes with the server under stubs/mcp. The tests cover listing
 * servers, listing and calling a server's tools for a template given in the query, the assistant's
 * research storing a tool call as a lookup, and the error statuses for an unknown server, an
 * unstartable one and a template that names a missing one. The Json, Send, ProjectAsync,
 * HeadingAsync and SettledAsync helpers come from AssistantTests through the static using.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Sollanex.Core.Data;
using static Sollanex.Tests.AssistantTests;

namespace Sollanex.Tests;

/// <summary>The MCP servers, through the engine, with the stand-in server in stubs/mcp.</summary>
public sealed class McpTests
{
    /// <summary>
    /// The tool route of the one listed server. Each test adds the template query, because tools
    /// are listed and called for a template.
    /// </summary>
    private const string Tools = "/api/mcp/trade-data/tools";

    [Fact]
    public async Task Lists_the_servers()
    {
        using var engine = new Engine();
        var server = Assert.Single((await Json(engine.CreateClient(), "/api/mcp")).AsArray())!;
        Assert.Equal("trade-data", (string)server["id"]!);
        Assert.Equal("Trade data", (string)server["name"]!);
        // The listed server carries a null template field.
        Assert.Null(server["template"]);
    }

    [Fact]
    public async Task Lists_a_servers_tools_for_the_active_template()
    {
        using var engine = new Engine();
        var tools = (await Json(engine.CreateClient(), Tools + "?template=market-study")).AsArray();
        // The names are compared in sequence, so the tool order matters as well as the set.
        Assert.Equal(["hs_lookup", "hs_search", "duty_estimate"], tools.Select(t => (string)t!["name"]!));
        Assert.Equal("code", (string)tools[0]!["inputSchema"]!["required"]![0]!);
    }

    [Fact]
    public async Task Calls_a_tool_with_arguments()
    {
        using var engine = new Engine();
        var http = engine.CreateClient();

        var estimate = await Send(http, HttpMethod.Post, Tools + "/duty_estimate?template=market-study", new { arguments = new { code = "0804", customs_value = 10000 } });
        Assert.False((bool)estimate["isError"]!);
        // A customs value of 10000 at a 25% duty gives 2,500, which the first text item must show.
        Assert.Contains("Duty at 25%: SAR 2,500", (string)estimate["text"]![0]!);

        // A tool that answers with an error of its own is still an answer.
        var none = await Send(http, HttpMethod.Post, Tools + "/hs_lookup?template=market-study", new { arguments = new { code = "9999" } });
        // The tool's own error comes back as a normal answer with isError set and its message as
        // text, not as an HTTP error status.
        Assert.True((bool)none["isError"]!);
        Assert.Equal("No tariff heading matches HS 9999.", (string)none["text"]![0]!);
    }

    [Fact]
    public async Task The_assistants_research_calls_a_servers_tool_and_keeps_its_answer_as_a_lookup()
    {
        // Starts the outside services on a loopback port; its settings point the engine's
        // assistant at them.
        await using var services = await Services.StartAsync();
        using var engine = new Engine(services.Settings);
        var http = engine.CreateClient();
        var project = await ProjectAsync(http);
        var heading = await HeadingAsync(http, project, "2.2");
        var url = $"/api/projects/{project}/assistant/{heading}";

        // The assistant runs in the background. Each request starts a step and SettledAsync waits
        // until the status settles: first Answering, then Drafted once empty answers are given.
        await Send(http, HttpMethod.Post, url);
        Assert.Equal("Answering", (string)(await SettledAsync(http, url))["status"]!);
        await Send(http, HttpMethod.Put, url + "/answers", new { answers = new { } });
        Assert.Equal("Drafted", (string)(await SettledAsync(http, url))["status"]!);

        using var scope = engine.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<SollanexDbContext>();
        // SingleAsync requires exactly one stored hs_lookup call, so a repeated or missing call
        // fails here.
        var lookup = await db.StudyLookups.SingleAsync(l => l.Tool == "hs_lookup");
        Assert.Equal(("trade-data", heading), (lookup.Server, lookup.HeadingId));
        Assert.Contains("Customs duty", lookup.Output);
        // The text before the first full stop of the tool's output must reappear in the notes of
        // the single section assist's research JSON.
        Assert.Contains(lookup.Output.Split('.')[0], (string)JsonNode.Parse((await db.SectionAssists.SingleAsync()).Research!)!["notes"]!);
    }

    [Fact]
    public async Task An_unknown_server_is_not_found_and_one_that_cannot_start_is_a_bad_gateway()
    {
        using (var engine = new Engine())
        {
            var http = engine.CreateClient();
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/api/mcp/no-such/tools?template=market-study")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await http.PostAsJsonAsync("/api/mcp/no-such/tools/hs_lookup?template=market-study", new { arguments = new { } })).StatusCode);
        }

        // Points the node executable at a path that does not exist. The server cannot start, so
        // listing its tools answers 502 with a message naming the server.
        using var broken = new Engine(("Mcp:Node", Path.Combine(Path.GetTempPath(), "no-node-here")));
        var answer = await broken.CreateClient().GetAsync(Tools + "?template=market-study");
        Assert.Equal(HttpStatusCode.BadGateway, answer.StatusCode);
        Assert.Contains("The MCP server 'trade-data' isn't available.", await answer.Content.ReadAsStringAsync());
    }

    [Fact]
    public void A_template_naming_a_server_that_isnt_there_is_refused()
    {
        // Points the MCP folder at one without the trade-data server. The check runs when the host
        // starts, so CreateClient itself throws.
        using var engine = new Engine(("Mcp:Path", Path.Combine(Engine.Repository, "Sollanex.Api")));
        var error = Assert.Throws<InvalidDataException>(() => engine.CreateClient());
        Assert.Equal("Template market-study uses MCP servers that neither it nor the app has: trade-data.", error.Message);
    }
}
