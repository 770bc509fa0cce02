using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Primitives;

namespace Sollanex.Api.Modules.Connectors;

/// <summary>The tool connectors the assistant can search — Outlook, Gmail, Clio and iManage.</summary>
public sealed record ConnectorService(string Id, string Name, string Reads, string? DefaultHost = null, Regex? Hosts = null);

/// <summary>
/// The connectors list and the account lookups that turn a sign-in into the name shown in the
/// firm's settings. Each lookup rides the sign-in's own access token to its service's account
/// endpoint, so connecting names the account without granting anything more.
/// </summary>
public sealed partial class ConnectorAccounts
{
    /// <summary>The connectors the desk can bring in; the sign-in's scopes are built from this list.</summary>
    public static readonly IReadOnlyList<ConnectorService> Services =
    [
        new("outlook", "Outlook", "Emails and calendar in Microsoft 365"),
        new("gmail", "Gmail", "Emails in Google Workspace or Gmail"),
        new("clio", "Clio", "Matters, contacts, documents and notes in Clio Manage", "app.clio.com",
            Hosts: ClioHosts()),
        new("imanage", "iManage", "Documents and emails filed in iManage Work", "cloudimanage.com",
            Hosts: IManageHosts()),
    ];

    /// <summary>Clio's regional app hosts.</summary>
    [GeneratedRegex(@"^(app|eu\.app|ca\.app|au\.app)\.clio\.com$")]
    private static partial Regex ClioHosts();

    /// <summary>iManage Work's cloud hosts — the firms' own, and the generic one new firms start on.</summary>
    [GeneratedRegex(@"^([a-z0-9-]+\.)*cloudimanage\.com$")]
    private static partial Regex IManageHosts();

    private readonly HttpClient _http;

    public ConnectorAccounts(HttpClient http) => _http = http;

    /// <summary>The service with that id, or null.</summary>
    public static ConnectorService? Find(string id) => Services.FirstOrDefault(s => s.Id == id);

    /// <summary>The host to ask, from the sign-in's request or the service's own; empty when the service has none to name.</summary>
    public static string? HostFor(ConnectorService service, string? host)
    {
        // Outlook and Gmail have fixed endpoints, so they get an empty host rather than null.
        if (service.Hosts is null) return "";
        // A missing host falls back to the service's default; a given one is trimmed and
        // lower-cased before matching.
        var target = string.IsNullOrWhiteSpace(host) ? service.DefaultHost! : host!.Trim().ToLowerInvariant();
        // Null means the requested host isn't one of the service's known hosts, which keeps the
        // bearer token from going to any other server.
        return service.Hosts.IsMatch(target) ? target : null;
    }

    /// <summary>The account behind the token, on that service's own account endpoint.</summary>
    /// <exception cref="ConnectorException">The connector can't be reached or didn't accept the token.</exception>
    public async Task<string> WhoAsync(ConnectorService service, string? host, string accessToken, CancellationToken ct)
    {
        // Each service answers in its own shape, so each gets its own URL and a reader that tries
        // the fields in order of preference.
        var (url, read) = service.Id switch
        {
            "outlook" => ("https://graph.microsoft.com/v1.0/me?$select=mail,userPrincipalName,displayName",
                (Func<JsonNode, string?>)(me => Text(me["mail"]) ?? Text(me["userPrincipalName"]) ?? Text(me["displayName"]))),
            "gmail" => ("https://gmail.googleapis.com/gmail/v1/users/me/profile",
                (Func<JsonNode, string?>)(me => Text(me["emailAddress"]))),
            "clio" => ($"https://{host}/api/v4/users/who_am_i?fields=name,email",
                (Func<JsonNode, string?>)(me => Text(me["data"]?["email"]) ?? Text(me["data"]?["name"]))),
            "imanage" => ($"https://{host}/api",
                (Func<JsonNode, string?>)(me => Text(me["data"]?["user"]?["email"]) ?? Text(me["data"]?["user"]?["full_name"]) ?? Text(me["data"]?["user"]?["id"]))),
            _ => throw new ConnectorException("There is no such connector."),
        };

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new("Bearer", accessToken);
        request.Headers.Accept.Add(new("application/json"));
        HttpResponseMessage response;
        // Only network failures are rewrapped; cancellation propagates to the caller unchanged.
        try { response = await _http.SendAsync(request, ct); }
        catch (HttpRequestException) { throw new ConnectorException($"{service.Name} couldn’t be reached. Check the internet connection, then try again."); }
        using (response)
        {
            if (!response.IsSuccessStatusCode)
                throw new ConnectorException($"{service.Name} didn’t accept the sign-in (it answered {(int)response.StatusCode}). Try connecting again.");
            // A JSON null body becomes an empty object, so the reader finds no fields and the
            // service name is returned.
            var me = JsonNode.Parse(await response.Content.ReadAsStringAsync(ct)) ?? new JsonObject();
            var name = read(me);
            // When no readable account field comes back, the service's display name stands in.
            return name is { Length: > 0 } ? name : service.Name;
        }
    }

    /// <summary>The node's text when it holds any — numbers, objects and empty strings give null.</summary>
    private static string? Text(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) && text.Length > 0 ? text : null;
}

/// <summary>A connector sign-in that was unreachable, turned away, or named no known connector.</summary>
public sealed class ConnectorException : Exception
{
    public ConnectorException(string message) : base(message) { }
}
