// Stand-in for Clio Manage's API v4 (https://{app|eu.app|ca.app|au.app}.clio.com/api/v4/…) and iManage Work's
// account check (https://{host}/api), as the engine's Connectors/ClioTools.cs and ConnectorAccounts.cs call
// them, reached at {this server}/{host}{path}. The matters, contacts, documents, notes, tasks, communications
// and calendar entries come from data.json, searched and filtered by what the engine sends (query, matter_id,
// type, from/to, limit), each cut to the `fields` it asks for.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Primitives;

namespace Sollanex.Stubs.Services;

sealed class Clio(JsonObject data, Accounts accounts)
{
    readonly JsonObject _clio = data["clio"]!.AsObject();

    public void Map(WebApplication app)
    {
        var clio = app.MapGroup("/{host}/api/v4").AddEndpointFilter(StandIn.Requires(accounts.Accepts, Results.Json(new JsonObject
        {
            ["error"] = new JsonObject { ["type"] = "AuthenticationError", ["message"] = "The access token is invalid or has expired." },
        }, statusCode: 401)));
        clio.MapGet("/users/who_am_i", (string? fields) => Results.Json(new JsonObject { ["data"] = Pick(_clio["user"]!.AsObject(), fields) }));
        clio.MapGet("/{kind}.json", List);
        clio.MapGet("/{kind}/{id:long}.json", (string kind, long id, string? fields) => Find(kind, id) is { } item
            ? Results.Json(new JsonObject { ["data"] = Pick(item, fields) }) : Missing(kind));
        // The file itself, in its own kind, as the download answers once its redirect is followed.
        clio.MapGet("/documents/{id:long}/download.json", (long id) => Find("documents", id) is { } document
            ? Results.Bytes(Encoding.UTF8.GetBytes(document["text"]?.ToString() ?? ""), document["content_type"]!.ToString(), document["name"]!.ToString())
            : Missing("documents"));

        // iManage Work: only the sign-in's check, which names the user behind the token.
        app.MapGet("/{host}/api", () => Results.Json(new JsonObject
        {
            ["data"] = new JsonObject
            {
                ["user"] = new JsonObject { ["id"] = "LMANSOUR", ["email"] = data["owner"]!["address"]!.DeepClone(), ["full_name"] = data["owner"]!["name"]!.DeepClone() },
            },
        })).AddEndpointFilter(StandIn.Requires(accounts.Accepts, StandIn.Error(401, "The access token is invalid or has expired.", "unauthorized")));
    }

    JsonObject? Find(string kind, long id) => (_clio[kind] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(i => (long?)i["id"] == id);

    static IResult Missing(string kind) => Results.Json(new JsonObject
    {
        ["error"] = new JsonObject { ["type"] = "RecordNotFound", ["message"] = $"There is no such record in {kind}." },
    }, statusCode: 404);

    /// <summary>One page of a list: every word of `query` in the record, its `matter_id`, `type`, and for the calendar the `from`–`to` window.</summary>
    IResult List(string kind, HttpContext http)
    {
        if (_clio[kind] is not JsonArray all) return Missing(kind);
        var query = http.Request.Query;
        IEnumerable<JsonObject> found = all.OfType<JsonObject>();
        foreach (var word in query["query"].ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries))
            found = found.Where(i => StandIn.Mentions(string.Join('\n', Strings(i)), word));
        if (long.TryParse(query["matter_id"], out var matter)) found = found.Where(i => (long?)i["matter"]?["id"] == matter);
        if (query["type"].ToString() is { Length: > 0 } type) found = found.Where(i => i["type"]?.ToString() == type);
        if (DateTimeOffset.TryParse(query["from"], CultureInfo.InvariantCulture, out var from)) found = found.Where(i => At(i["end_at"]) > from);
        if (DateTimeOffset.TryParse(query["to"], CultureInfo.InvariantCulture, out var to)) found = found.Where(i => At(i["start_at"]) < to);
        var list = found.ToList();
        var (limit, skip) = (int.TryParse(query["limit"], out var l) ? Math.Clamp(l, 1, 200) : 200, int.TryParse(query["page_token"], out var s) ? s : 0);
        var paging = new JsonObject();
        // The next page's link is in Clio's own form, as the engine would follow it.
        if (list.Count > skip + limit)
            paging["next"] = "https:/" + http.Request.Path + QueryString.Create(query.Where(p => p.Key != "page_token")
                .Append(KeyValuePair.Create("page_token", new StringValues((skip + limit).ToString(CultureInfo.InvariantCulture)))));
        return Results.Json(new JsonObject
        {
            ["data"] = new JsonArray([.. list.Skip(skip).Take(limit).Select(i => (JsonNode)Pick(i, query["fields"]))]),
            ["meta"] = new JsonObject { ["paging"] = paging, ["records"] = list.Count },
        });
    }

    static DateTimeOffset At(JsonNode? node) => DateTimeOffset.Parse(node!.ToString(), CultureInfo.InvariantCulture);

    static IEnumerable<string> Strings(JsonNode? node) => node switch
    {
        JsonObject o => o.SelectMany(p => Strings(p.Value)),
        JsonArray a => a.SelectMany(Strings),
        JsonValue v => [v.ToString()],
        _ => [],
    };

    /// <summary>
    /// The record cut to Clio's `fields`: names, and a nested record's own fields in braces, e.g.
    /// <c>id,name,client{id,name}</c>. Without `fields`, Clio gives the id alone.
    /// </summary>
    static JsonObject Pick(JsonObject item, string? fields)
    {
        var picked = new JsonObject();
        var (depth, start) = (0, 0);
        fields = string.IsNullOrEmpty(fields) ? "id" : fields;
        for (var i = 0; i <= fields.Length; i++)
        {
            if (i < fields.Length)
            {
                depth += fields[i] == '{' ? 1 : fields[i] == '}' ? -1 : 0;
                if (fields[i] != ',' || depth > 0) continue;
            }
            var field = fields[start..i].Trim();
            start = i + 1;
            var brace = field.IndexOf('{');
            var (name, inner) = brace < 0 ? (field, null) : (field[..brace], field[(brace + 1)..^1]);
            if (!item.TryGetPropertyValue(name, out var value)) continue;
            picked[name] = inner is null || value is null ? value?.DeepClone()
                : value is JsonArray list ? new JsonArray([.. list.Select(v => (JsonNode)Pick(v!.AsObject(), inner))]) : Pick(value.AsObject(), inner);
        }
        return picked;
    }
}
