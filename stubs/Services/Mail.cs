// Stand-in for Microsoft Graph (https://graph.microsoft.com/v1.0/me…) and the Gmail API
// (https://gmail.googleapis.com/gmail/v1/users/me…), as the engine's Connectors/ConnectorAccounts.cs,
// OutlookTools.cs and GmailTools.cs call them, reached at {this server}/{host}{path}. Both serve the one
// mailbox in data.json, and Graph its calendar, searched for real: words, senders, subjects, attachments and
// dates, as each service's query language writes them.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Primitives;

namespace Sollanex.Stubs.Services;

sealed partial class Mail(JsonObject data, Accounts accounts)
{
    /// <summary>The mailbox, newest first.</summary>
    readonly List<JsonObject> _mail = [.. data["mail"]!.AsArray().OfType<JsonObject>().OrderByDescending(m => Received(m))];
    readonly List<JsonObject> _events = [.. data["events"]!.AsArray().OfType<JsonObject>().OrderBy(e => At(e["start"]))];
    readonly JsonObject _owner = data["owner"]!.AsObject();

    public void Map(WebApplication app)
    {
        var graph = app.MapGroup("/graph.microsoft.com/v1.0/me").AddEndpointFilter(StandIn.Requires(accounts.Accepts, Results.Json(new JsonObject
        {
            ["error"] = new JsonObject { ["code"] = "InvalidAuthenticationToken", ["message"] = "Access token has expired or is not yet valid." },
        }, statusCode: 401)));
        // The id is a fixed value here for every account, where Graph returns the signed-in user's
        // own directory object id.
        graph.MapGet("", (HttpContext http) => Results.Json(Select(new JsonObject
        {
            ["id"] = "6f1c1d2e-0000-4000-8000-000000000001", ["displayName"] = _owner["name"]!.DeepClone(),
            ["mail"] = _owner["address"]!.DeepClone(), ["userPrincipalName"] = _owner["address"]!.DeepClone(),
        }, http)));
        graph.MapGet("/messages", (HttpContext http) =>
        {
            var query = http.Request.Query;
            IEnumerable<JsonObject> found = _mail;
            // $search comes as one quoted string of KQL: words, from:, received>= and received<=.
            if (query["$search"].ToString() is { Length: > 0 } search)
                found = found.Where(m => Matches(m, search.Trim() is ['"', .. var inner, '"'] ? inner.Replace("\\\"", "\"") : search));
            foreach (Match term in GraphFilter().Matches(query["$filter"].ToString()))
            {
                var (op, at) = (term.Groups[1].Value, At(term.Groups[2].Value));
                // Only receivedDateTime comparisons in $filter are applied here; any other clause
                // is silently ignored, where Graph applies it or rejects the request.
                found = found.Where(m => op switch { "ge" => Received(m) >= at, "gt" => Received(m) > at, "le" => Received(m) <= at, _ => Received(m) < at });
            }
            return GraphPage(http, found.Select(m => Select(GraphMessage(m, text: false), http)));
        });
        graph.MapGet("/messages/{id}", (string id, HttpContext http) => Find(id) is { } m
            ? Results.Json(Select(GraphMessage(m, http.Request.Headers["Prefer"].ToString().Contains("outlook.body-content-type=\"text\"")), http))
            : GraphMissing());
        // The listing leaves out contentBytes, which Graph returns with each file attachment, so
        // the attachment's content can't be read through this stub.
        graph.MapGet("/messages/{id}/attachments", (string id, HttpContext http) => Find(id) is { } m
            ? GraphPage(http, m["attachments"]!.AsArray().Select((a, i) => Select(new JsonObject
            {
                ["@odata.type"] = "#microsoft.graph.fileAttachment", ["id"] = $"{id}-{i + 1}", ["name"] = a!["name"]!.DeepClone(),
                ["contentType"] = a["contentType"]!.DeepClone(), ["size"] = a["size"]!.DeepClone(), ["isInline"] = false,
            }, http)))
            : GraphMissing());
        graph.MapGet("/calendarView", (HttpContext http) =>
        {
            var query = http.Request.Query;
            if (query["startDateTime"].Count == 0 || query["endDateTime"].Count == 0)
                return Results.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = "ErrorInvalidParameter", ["message"] = "This request requires a time window specified by the query string parameters StartDateTime and EndDateTime." } }, statusCode: 400);
            var (from, to) = (At(query["startDateTime"].ToString()), At(query["endDateTime"].ToString()));
            // Times are always given in UTC here; Graph also defaults to UTC but converts to the
            // zone named in a Prefer: outlook.timezone header, which this stub ignores.
            return GraphPage(http, _events.Where(e => At(e["start"]) < to && At(e["end"]) > from).Select(e => Select(new JsonObject
            {
                ["id"] = e["id"]!.DeepClone(), ["subject"] = e["subject"]!.DeepClone(),
                ["start"] = GraphTime(At(e["start"])), ["end"] = GraphTime(At(e["end"])), ["isAllDay"] = e["allDay"]!.DeepClone(),
                ["location"] = new JsonObject { ["displayName"] = e["location"]!.DeepClone() },
                ["organizer"] = Address(e["organizer"]),
                ["attendees"] = new JsonArray([.. e["attendees"]!.AsArray().Select(a => (JsonNode)new JsonObject
                {
                    // Every attendee is listed as required and without a response status, where
                    // Graph gives each attendee's own type (required, optional or resource) and
                    // status.
                    ["type"] = "required", ["emailAddress"] = Address(a)["emailAddress"]!.DeepClone(),
                })]),
                ["webLink"] = "https://outlook.office365.com/owa/?itemid=" + Uri.EscapeDataString(e["id"]!.ToString()) + "&exvsurl=1&path=/calendar/item",
            }, http)));
        });

        var gmail = app.MapGroup("/gmail.googleapis.com/gmail/v1/users/me").AddEndpointFilter(StandIn.Requires(accounts.Accepts, Results.Json(new JsonObject
        {
            ["error"] = new JsonObject { ["code"] = 401, ["message"] = "Request had invalid authentication credentials.", ["status"] = "UNAUTHENTICATED" },
        }, statusCode: 401)));
        gmail.MapGet("/profile", () => Results.Json(new JsonObject
        {
            ["emailAddress"] = _owner["address"]!.DeepClone(),
        }));
        // Page tokens here are plain offsets into the result list, where Gmail's are opaque
        // strings.
        gmail.MapGet("/messages", (string? q, int? maxResults, string? pageToken) =>
        {
            var found = _mail.Where(m => q is null || Matches(m, q)).ToList();
            var (skip, take) = (int.TryParse(pageToken, out var s) ? s : 0, Math.Clamp(maxResults ?? 100, 1, 500));
            var list = new JsonObject { ["resultSizeEstimate"] = found.Count };
            if (found.Count > skip)
                list["messages"] = new JsonArray([.. found.Skip(skip).Take(take).Select(m => (JsonNode)new JsonObject { ["id"] = m["id"]!.DeepClone(), ["threadId"] = m["thread"]!.DeepClone() })]);
            if (found.Count > skip + take) list["nextPageToken"] = (skip + take).ToString(CultureInfo.InvariantCulture);
            return Results.Json(list);
        });
        // Any format other than metadata, including minimal and raw, gets the full MIME tree here,
        // unlike Gmail, which gives no payload for minimal and a raw field for raw.
        gmail.MapGet("/messages/{id}", (string id, string? format, HttpContext http) => Find(id) is { } m
            ? Results.Json(GmailMessage(m, format ?? "full", http.Request.Query["metadataHeaders"]))
            : GmailMissing());
        gmail.MapGet("/threads/{id}", (string id, string? format, HttpContext http) =>
            _mail.Where(m => m["thread"]!.ToString() == id).Reverse().ToList() is { Count: > 0 } thread
                ? Results.Json(new JsonObject
                {
                    ["id"] = id,
                    ["messages"] = new JsonArray([.. thread.Select(m => (JsonNode)GmailMessage(m, format ?? "full", http.Request.Query["metadataHeaders"]))]),
                })
                : GmailMissing());
    }

    JsonObject? Find(string id) => _mail.FirstOrDefault(m => m["id"]!.ToString() == id);

    static IResult GraphMissing() => Results.Json(new JsonObject
    {
        ["error"] = new JsonObject { ["code"] = "ErrorItemNotFound", ["message"] = "The specified object was not found in the store." },
    }, statusCode: 404);

    static IResult GmailMissing() => Results.Json(new JsonObject
    {
        ["error"] = new JsonObject { ["code"] = 404, ["message"] = "Requested entity was not found.", ["status"] = "NOT_FOUND" },
    }, statusCode: 404);

    /// <summary>
    /// Whether a message answers a search, Gmail's or Graph's KQL: every term must hold. A bare word or a quoted
    /// phrase is looked for in the subject, body, people and attachment names; from:, to:, subject:, has:attachment,
    /// filename:, after:, before: and received&gt;=/&lt;= look where they say.
    /// </summary>
    static bool Matches(JsonObject m, string query) => SearchTerm().Matches(query).All(term =>
    {
        var value = term.Groups["value"].Value;
        var attachments = m["attachments"]!.AsArray().Select(a => a!["name"]!.ToString()).ToList();
        var received = Received(m);
        var day = Day(value);
        // Label and folder terms (in:, is:, label:, category:) match every message here, where
        // Gmail and Graph narrow the results by them; an unknown key is searched for as plain
        // text, key included.
        return (term.Groups["key"].Value.ToLowerInvariant(), term.Groups["op"].Value) switch
        {
            ("from", _) => StandIn.Mentions(Person(m["from"]), value),
            ("to", _) => StandIn.Mentions(string.Join(", ", m["to"]!.AsArray().Concat(m["cc"]!.AsArray()).Select(Person)), value),
            ("subject", _) => StandIn.Mentions(m["subject"]!.ToString(), value),
            ("has" or "hasattachment" or "hasattachments", _) => attachments.Count > 0 == (value is "attachment" or "true"),
            ("filename", _) => attachments.Any(a => a.Contains(value, StringComparison.OrdinalIgnoreCase)),
            ("after", _) => day is { } after && received >= after,
            ("before", _) => day is { } before && received < before,
            ("received", ">=") => day is { } a && received >= a,
            ("received", ">") => day is { } b && received >= b.AddDays(1),
            ("received", "<=") => day is { } c && received < c.AddDays(1),
            ("received", "<") => day is { } d && received < d,
            ("in" or "is" or "label" or "category", _) => true,
            ("", _) => StandIn.Mentions(Everything(m), value),
            _ => StandIn.Mentions(Everything(m), term.Value),
        };
    });

    static string Everything(JsonObject m) => string.Join('\n', new[] { m["subject"]!.ToString(), m["body"]!.ToString(), Person(m["from"]) }
        .Concat(m["to"]!.AsArray().Concat(m["cc"]!.AsArray()).Select(Person))
        .Concat(m["attachments"]!.AsArray().Select(a => a!["name"]!.ToString())));

    /// <summary>A date as a search writes it: 2026/11/01, 2026-11-01, or seconds since 1970.</summary>
    static DateTimeOffset? Day(string value) =>
        DateTime.TryParseExact(value, ["yyyy/MM/dd", "yyyy/M/d", "yyyy-MM-dd"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var day)
            ? new DateTimeOffset(day, TimeSpan.Zero)
            : long.TryParse(value, out var seconds) ? DateTimeOffset.FromUnixTimeSeconds(seconds) : null;

    static DateTimeOffset At(JsonNode? node) => At(node!.ToString());
    static DateTimeOffset At(string text) => DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal).ToUniversalTime();
    static DateTimeOffset Received(JsonObject m) => At(m["received"]);

    static string Person(JsonNode? who) => $"{who?["name"]} <{who?["address"]}>";

    /// <summary>The properties $select names (the id always), or all when it names none.</summary>
    static JsonObject Select(JsonObject item, HttpContext http)
    {
        if (http.Request.Query["$select"].ToString() is not { Length: > 0 } select) return item;
        var wanted = select.Split(',', StringSplitOptions.TrimEntries).Append("id").ToHashSet(StringComparer.OrdinalIgnoreCase);
        return new JsonObject(item.Where(p => wanted.Contains(p.Key)).Select(p => KeyValuePair.Create(p.Key, p.Value?.DeepClone())));
    }

    /// <summary>One page of a Graph list, by $top and $skip, with the link to the next page where there is one.</summary>
    static IResult GraphPage(HttpContext http, IEnumerable<JsonObject> items)
    {
        var query = http.Request.Query;
        var (top, skip) = (int.TryParse(query["$top"], out var t) ? t : 10, int.TryParse(query["$skip"], out var s) ? s : 0);
        var all = items.ToList();
        var page = new JsonObject { ["value"] = new JsonArray([.. all.Skip(skip).Take(top)]) };
        // The link is in Graph's own form, as the engine would follow it.
        if (all.Count > skip + top)
            page["@odata.nextLink"] = "https:/" + http.Request.Path + QueryString.Create(query.Where(p => p.Key != "$skip")
                .Append(KeyValuePair.Create("$skip", new StringValues((skip + top).ToString(CultureInfo.InvariantCulture)))));
        return Results.Json(page);
    }

    static JsonObject Address(JsonNode? who) => new()
    {
        ["emailAddress"] = new JsonObject { ["name"] = who?["name"]?.DeepClone(), ["address"] = who?["address"]?.DeepClone() },
    };

    static JsonObject GraphTime(DateTimeOffset at) => new()
    {
        ["dateTime"] = at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff", CultureInfo.InvariantCulture), ["timeZone"] = "UTC",
    };

    /// <summary>A message as Graph gives it, its body as text or as HTML (Graph's default).</summary>
    static JsonObject GraphMessage(JsonObject m, bool text) => new()
    {
        ["id"] = m["id"]!.DeepClone(), ["subject"] = m["subject"]!.DeepClone(), ["from"] = Address(m["from"]),
        ["toRecipients"] = new JsonArray([.. m["to"]!.AsArray().Select(a => (JsonNode)Address(a))]),
        ["ccRecipients"] = new JsonArray([.. m["cc"]!.AsArray().Select(a => (JsonNode)Address(a))]),
        ["receivedDateTime"] = m["received"]!.DeepClone(), ["sentDateTime"] = m["received"]!.DeepClone(),
        ["bodyPreview"] = Preview(m, 255), ["hasAttachments"] = m["attachments"]!.AsArray().Count > 0,
        ["webLink"] = "https://outlook.office365.com/owa/?ItemID=" + Uri.EscapeDataString(m["id"]!.ToString()) + "&exvsurl=1&viewmodel=ReadMessageItem",
        ["body"] = new JsonObject { ["contentType"] = text ? "text" : "html", ["content"] = text ? m["body"]!.ToString() : Html(m) },
    };

    static string Preview(JsonObject m, int length) => string.Join(' ', m["body"]!.ToString().Split((char[])[' ', '\n'], StringSplitOptions.RemoveEmptyEntries)) is var flat && flat.Length > length ? flat[..length] : flat;

    static string Html(JsonObject m) => "<html><head><style>p{margin:0}</style></head><body><div dir=\"ltr\">"
        + string.Concat(m["body"]!.ToString().Split("\n\n").Select(p => "<p>" + WebUtility.HtmlEncode(p).Replace("\n", "<br>") + "</p>")) + "</div></body></html>";

    /// <summary>
    /// A message as Gmail gives it: its headers, and for the full format its MIME parts, the text in plain and
    /// HTML, Base64Url-encoded, with the attachments as parts of their own.
    /// </summary>
    JsonObject GmailMessage(JsonObject m, string format, StringValues wantedHeaders)
    {
        var attachments = m["attachments"]!.AsArray();
        var headers = new List<(string Name, string Value)>
        {
            ("From", Quoted(m["from"])), ("To", string.Join(", ", m["to"]!.AsArray().Select(Quoted))), ("Subject", m["subject"]!.ToString()),
            ("Date", Received(m).ToString("ddd, d MMM yyyy HH:mm:ss '+0000'", CultureInfo.InvariantCulture)), ("Message-ID", $"<{m["id"]}@mail.example>"),
        };
        if (m["cc"]!.AsArray().Count > 0) headers.Add(("Cc", string.Join(", ", m["cc"]!.AsArray().Select(Quoted))));
        var top = attachments.Count > 0 ? "multipart/mixed" : "multipart/alternative";
        JsonObject payload;
        if (format == "metadata")
            payload = new JsonObject
            {
                ["mimeType"] = top,
                ["headers"] = Headers(headers.Where(h => wantedHeaders.Count == 0 || wantedHeaders.Contains(h.Name, StringComparer.OrdinalIgnoreCase))),
            };
        else
        {
            var inner = attachments.Count > 0 ? "0." : "";
            var alternative = Part(attachments.Count > 0 ? "0" : "", "multipart/alternative", "",
                attachments.Count > 0 ? [("Content-Type", "multipart/alternative; boundary=\"alt\"")] : [.. headers, ("Content-Type", "multipart/alternative; boundary=\"alt\"")],
                new JsonObject { ["size"] = 0 },
                [Part(inner + "0", "text/plain", "", [("Content-Type", "text/plain; charset=\"UTF-8\"")], Data(m["body"]!.ToString())),
                 Part(inner + "1", "text/html", "", [("Content-Type", "text/html; charset=\"UTF-8\"")], Data(Html(m)))]);
            payload = attachments.Count == 0 ? alternative : Part("", top, "", [.. headers, ("Content-Type", "multipart/mixed; boundary=\"mixed\"")], new JsonObject { ["size"] = 0 },
                [alternative, .. attachments.Select((a, i) => Part($"{i + 1}", a!["contentType"]!.ToString(), a["name"]!.ToString(),
                    [("Content-Type", $"{a["contentType"]}; name=\"{a["name"]}\""), ("Content-Disposition", $"attachment; filename=\"{a["name"]}\"")],
                    new JsonObject { ["attachmentId"] = $"ANGj{m["id"]}{i + 1}", ["size"] = a["size"]!.DeepClone() }))]);
        }
        // Each message carries a single label here, SENT when the owner sent it and INBOX
        // otherwise, where Gmail also lists labels such as UNREAD and IMPORTANT.
        return new JsonObject
        {
            ["id"] = m["id"]!.DeepClone(), ["threadId"] = m["thread"]!.DeepClone(),
            ["labelIds"] = new JsonArray(m["from"]?["address"]?.ToString() == _owner["address"]!.ToString() ? "SENT" : "INBOX"),
            ["snippet"] = WebUtility.HtmlEncode(Preview(m, 200)),
            ["internalDate"] = Received(m).ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture),
            ["sizeEstimate"] = Encoding.UTF8.GetByteCount(m.ToJsonString()), ["payload"] = payload,
        };
    }

    static string Quoted(JsonNode? who) => $"\"{who?["name"]}\" <{who?["address"]}>";

    static JsonArray Headers(IEnumerable<(string Name, string Value)> headers) =>
        new([.. headers.Select(h => (JsonNode)new JsonObject { ["name"] = h.Name, ["value"] = h.Value })]);

    static JsonObject Part(string id, string mime, string filename, IEnumerable<(string, string)> headers, JsonObject body, IEnumerable<JsonObject>? parts = null)
    {
        var part = new JsonObject { ["partId"] = id, ["mimeType"] = mime, ["filename"] = filename, ["headers"] = Headers(headers), ["body"] = body };
        if (parts is not null) part["parts"] = new JsonArray([.. parts]);
        return part;
    }

    static JsonObject Data(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        return new JsonObject { ["size"] = bytes.Length, ["data"] = Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_') };
    }

    [GeneratedRegex(@"(?:(?<key>[A-Za-z]+)(?<op>>=|<=|:|>|<))?(?:""(?<value>[^""]*)""|(?<value>\S+))")] private static partial Regex SearchTerm();
    [GeneratedRegex(@"receivedDateTime\s+(ge|gt|le|lt)\s+(\S+)")] private static partial Regex GraphFilter();
}
