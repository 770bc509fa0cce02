/*
 * Covers connecting accounts through /api/connectors. A token pair signed in at the account server
 * is posted to a connector id, then listed, switched off and on, disconnected, renewed, and used
 * by chat answers that search the connected service. Scalar opens the engine's SQLite file under
 * DataPath directly, to check the connections table's row count or its needs_reconnect flag. Tests
 * that revoke or refresh tokens through Chat.Account change the account server's state behind the
 * engine's back, which drives the renewal and reconnect paths.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace Sollanex.Tests;

public sealed class ConnectorTests
{
    /// <summary>
    /// The account that a connect response for the clio sign-in names as its owner.
    /// </summary>
    private const string Owner = "layla.mansour@mansourlegal.example";

    [Fact]
    public async Task Lists_every_connector_connected_or_not()
    {
        await using var services = await Services.StartAsync();
        using var engine = new Engine(services.Settings);
        var http = engine.CreateClient();
        await Chat.ConnectAsync(http, "gmail", await Chat.SignInAsync(services, "gmail"));

        var list = (await http.GetFromJsonAsync<JsonArray>("/api/connectors"))!;
        // The list always shows all four connectors in a fixed order, and only the one connected
        // here reports connected.
        Assert.Equal(["outlook", "gmail", "clio", "imanage"], list.Select(c => c!["id"]!.ToString()));
        Assert.Equal([false, true, false, false], list.Select(c => c!["connected"]!.GetValue<bool>()));
    }

    [Fact]
    public async Task Connects_the_account_the_service_names()
    {
        await using var services = await Services.StartAsync();
        using var engine = new Engine(services.Settings);
        var clio = await Chat.ConnectAsync(engine.CreateClient(), "clio", await Chat.SignInAsync(services, "clio"), " EU.app.clio.com ");

        Assert.Equal(Owner, clio["account"]!.ToString());
        // The host is stored trimmed and lowercased, from " EU.app.clio.com " to
        // "eu.app.clio.com".
        Assert.Equal("eu.app.clio.com", clio["host"]!.ToString());
        Assert.True(clio["enabled"]!.GetValue<bool>());
    }

    [Fact]
    public async Task Switches_a_connection_off_and_on()
    {
        await using var services = await Services.StartAsync();
        using var engine = new Engine(services.Settings);
        var http = engine.CreateClient();
        await Chat.ConnectAsync(http, "outlook", await Chat.SignInAsync(services, "outlook"));

        var off = await (await http.PatchAsJsonAsync("/api/connectors/outlook", new { enabled = false })).Content.ReadFromJsonAsync<JsonObject>();
        Assert.False(off!["enabled"]!.GetValue<bool>());
        // [0] is outlook, first in the list order, and the list reflects the switch.
        Assert.False((await http.GetFromJsonAsync<JsonArray>("/api/connectors"))![0]!["enabled"]!.GetValue<bool>());
        var on = await (await http.PatchAsJsonAsync("/api/connectors/outlook", new { enabled = true })).Content.ReadFromJsonAsync<JsonObject>();
        Assert.True(on!["enabled"]!.GetValue<bool>());
        // Switching never connects.
        Assert.Equal(HttpStatusCode.NotFound, (await http.PatchAsJsonAsync("/api/connectors/gmail", new { enabled = true })).StatusCode);
    }

    [Fact]
    public async Task Disconnects_and_forgets_the_sign_in()
    {
        await using var services = await Services.StartAsync();
        using var engine = new Engine(services.Settings);
        var http = engine.CreateClient();
        await Chat.ConnectAsync(http, "gmail", await Chat.SignInAsync(services, "gmail"));

        Assert.Equal(HttpStatusCode.NoContent, (await http.DeleteAsync("/api/connectors/gmail")).StatusCode);
        // Disconnecting is idempotent: a second delete is 204 again, unlike the brief deletions,
        // which turn to 404.
        Assert.Equal(HttpStatusCode.NoContent, (await http.DeleteAsync("/api/connectors/gmail")).StatusCode);
        // [1] is gmail in the fixed list order.
        Assert.False((await http.GetFromJsonAsync<JsonArray>("/api/connectors"))![1]!["connected"]!.GetValue<bool>());
        // The row is removed, not merely flagged.
        Assert.Equal(0L, await Scalar(engine, "SELECT count(*) FROM connections"));
    }

    [Fact]
    public async Task Renews_a_token_near_its_expiry()
    {
        await using var services = await Services.StartAsync();
        using var engine = new Engine(services.Settings);
        var http = engine.CreateClient();
        // A 60-second lifetime puts the token near its expiry, so using it in the answer below
        // goes through renewal first.
        var tokens = await Chat.SignInAsync(services, "clio", expiresIn: 60);
        await Chat.ConnectAsync(http, "clio", tokens);

        var answer = await Chat.AnswerAsync(http, await Chat.ProjectAsync(http), "Search my Clio matters for Gulf Retail.");
        Assert.Contains("Clio matter 00123: Gulf Retail: Riyadh Park lease renewal <https://app.clio.com/nc/#/matters/1201>", Chat.Sources(answer));
        // Renewal rotates the pair, so the token connected with is spent.
        var spent = new HttpRequestMessage(HttpMethod.Get, services.Url + "/app.clio.com/api/v4/users/who_am_i") { Headers = { Authorization = new("Bearer", tokens["accessToken"]!.ToString()) } };
        // The token originally connected with is rejected with 401 by the service route.
        Assert.Equal(HttpStatusCode.Unauthorized, (await new HttpClient().SendAsync(spent)).StatusCode);
    }

    [Fact]
    public async Task A_401_is_renewed_and_a_refused_renewal_asks_for_a_reconnect()
    {
        await using var services = await Services.StartAsync();
        using var engine = new Engine(services.Settings);
        var http = engine.CreateClient();
        var project = await Chat.ProjectAsync(http);
        var tokens = await Chat.SignInAsync(services, "gmail");
        await Chat.ConnectAsync(http, "gmail", tokens);
        var account = Chat.Account(services);
        // Revoking the access token makes the engine's next call get a 401, which it answers by
        // renewing with the refresh token.
        await account.PostAsJsonAsync("/oauth/revoke", new { token = tokens["accessToken"] });

        var renewed = await Chat.AnswerAsync(http, project, "Search my Gmail emails from Nadia Farouk.");
        Assert.Contains(Chat.Sources(renewed), s => s.StartsWith("Email: “Re: Share purchase agreement") && s.Contains("<https://mail.google.com/"));
        // A renewal that succeeds leaves needs_reconnect at 0.
        Assert.Equal(0L, await Scalar(engine, "SELECT needs_reconnect FROM connections"));

        // A token withdrawn whose refresh token another renewal already spent can't be renewed.
        var again = await Chat.SignInAsync(services, "gmail");
        await Chat.ConnectAsync(http, "gmail", again);
        await account.PostAsJsonAsync("/oauth/revoke", new { token = again["accessToken"] });
        (await account.PostAsJsonAsync("/oauth/refresh", new { provider = "gmail", refreshToken = again["refreshToken"] })).EnsureSuccessStatusCode();

        var refused = await Chat.AnswerAsync(http, project, "Search my Gmail emails from Nadia Farouk.");
        // A refused renewal does not fail the answer; it ends Done, just without emails among its
        // sources.
        Assert.Equal("Done", refused["status"]!.ToString());
        Assert.DoesNotContain(Chat.Sources(refused), s => s.StartsWith("Email:"));
        Assert.Equal(1L, await Scalar(engine, "SELECT needs_reconnect FROM connections"));
        // Connecting again is the reconnect asked for.
        await Chat.ConnectAsync(http, "gmail", await Chat.SignInAsync(services, "gmail"));
        Assert.Equal(0L, await Scalar(engine, "SELECT needs_reconnect FROM connections"));
    }

    [Fact]
    public async Task Refuses_a_host_outside_the_service_and_a_token_it_rejects()
    {
        await using var services = await Services.StartAsync();
        using var engine = new Engine(services.Settings);
        var http = engine.CreateClient();
        var tokens = await Chat.SignInAsync(services, "clio");

        // Asserts a 400 and returns the errors object, whose keys name the field that was refused.
        async Task<JsonObject?> Refused(string id, object body)
        {
            var response = await http.PostAsJsonAsync($"/api/connectors/{id}", body);
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            return (await response.Content.ReadFromJsonAsync<JsonObject>())!["errors"]!.AsObject();
        }
        // Hosts that merely contain or end with the service's domain text are refused under the
        // host key.
        Assert.True((await Refused("clio", new { accessToken = tokens["accessToken"], host = "clio.example.com" }))!.ContainsKey("host"));
        Assert.True((await Refused("imanage", new { accessToken = tokens["accessToken"], host = "cloudimanage.com.example.com" }))!.ContainsKey("host"));
        await Chat.Account(services).PostAsJsonAsync("/oauth/revoke", new { token = tokens["accessToken"] });
        // Once revoked at the account server, the same token is refused under the accessToken key.
        Assert.True((await Refused("clio", new { accessToken = tokens["accessToken"] }))!.ContainsKey("accessToken"));
        // An id that is not one of the four connectors is 404.
        Assert.Equal(HttpStatusCode.NotFound, (await http.PostAsJsonAsync("/api/connectors/dropbox", new { accessToken = "t" })).StatusCode);
        // Refused attempts store no connection row.
        Assert.Equal(0L, await Scalar(engine, "SELECT count(*) FROM connections"));
    }

    [Fact]
    public async Task The_chat_reads_outlook_gmail_and_clio()
    {
        await using var services = await Services.StartAsync();
        using var engine = new Engine(services.Settings);
        var http = engine.CreateClient();
        var project = await Chat.ProjectAsync(http);
        foreach (var id in new[] { "outlook", "gmail", "clio" })
            await Chat.ConnectAsync(http, id, await Chat.SignInAsync(services, id));

        var outlook = await Chat.AnswerAsync(http, project, "Search my Outlook email for the disclosure letter.");
        Assert.Contains(Chat.Sources(outlook), s => s.StartsWith("Email: “Re: Share purchase agreement: disclosure letter”") && s.Contains("<https://outlook.office365.com/"));
        // The calendar is searched by what its events say, an accented name included.
        var calendar = await Chat.AnswerAsync(http, project, "Look in my Outlook calendar from 2026-12-01 to 2027-01-31 for meetings with Zoë.");
        // The event found is matched by its text, not by its title alone.
        Assert.Contains("Call with Omar Khalil: Riyadh Park renewal", calendar.ToJsonString());
        var gmail = await Chat.AnswerAsync(http, project, "Search my Gmail for the hearing date.");
        Assert.Contains(Chat.Sources(gmail), s => s.StartsWith("Email: “Hearing date set: case 4471/2026”") && s.Contains("<https://mail.google.com/"));
        var clio = await Chat.AnswerAsync(http, project, "Search my Clio matters for Al Noor.");
        Assert.Contains("Clio matter 00131: Al Noor Holdings: acquisition of Al Noor Logistics <https://app.clio.com/nc/#/matters/1202>", Chat.Sources(clio));

        // Switched off, a connection's tools are no longer offered.
        await http.PatchAsJsonAsync("/api/connectors/clio", new { enabled = false });
        var off = await Chat.AnswerAsync(http, project, "Search my Clio matters for Al Noor.");
        Assert.DoesNotContain(Chat.Sources(off), s => s.StartsWith("Clio"));
    }

    private static async Task<long> Scalar(Engine engine, string sql)
    {
        // The engine keeps its database as sollanex.db directly in DataPath.
        await using var db = new SqliteConnection($"Data Source={Path.Combine(engine.DataPath, "sollanex.db")}");
        await db.OpenAsync();
        var command = db.CreateCommand();
        command.CommandText = sql;
        // Counts and the needs_reconnect flag come back from SQLite as 64-bit integers, hence the
        // cast to long and the 0L and 1L comparisons.
        return (long)(await command.ExecuteScalarAsync())!;
    }
}
