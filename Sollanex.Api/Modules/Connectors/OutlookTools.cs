/*
 * Exposes three read-only assistant tools over the lawyer's Outlook through Microsoft Graph: email
 * search, reading one email in full, and listing calendar events. Definitions describes the tools
 * to the model, Title gives a status line, and ReadAsync sends each call by name to one of three
 * private methods. Each of those builds a URL under /me, fetches JSON through Session.GetJsonAsync
 * with optional extra headers, and reshapes the reply into a smaller JSON result. Reading an email
 * also records a citation through CiteEmail, and bad arguments surface as ArgumentException.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Sollanex.Api.Modules.Assistant;

namespace Sollanex.Api.Modules.Connectors;

/// <summary>
/// What the assistant can read in the lawyer's own mailbox and calendar: the Outlook account he signed in
/// through Microsoft. Microsoft Graph, so every read runs as the lawyer over his delegated permission.
/// </summary>
public sealed class OutlookTools(ConnectorSession session, List<ChatSource> sources)
    : ConnectorTools(session, sources)
{
    /// <summary>
    /// Every request path below is built on this Graph v1.0 root.
    /// </summary>
    public const string Graph = "https://graph.microsoft.com/v1.0";

    /// <summary>The longest email body handed on.</summary>
    private const int MaxBodyChars = 12_000;
    /// <summary>
    /// DefaultTop is used when the search call gives no "top", and MaxTop is the most it may ask
    /// for.
    /// </summary>
    private const int DefaultTop = 10;
    private const int MaxTop = 15;
    /// <summary>
    /// Besides capping the calendar list, this also caps the to, cc and attachment-name lists of a
    /// read email.
    /// </summary>
    private const int MaxEvents = 50;

    /// <summary>
    /// The search schema comes from the shared EmailSearch helper with this file's default and
    /// maximum, while the read and calendar schemas are written out here.
    /// </summary>
    public override IEnumerable<JsonObject> Definitions() =>
    [
        ChatTools.Function("outlook_search_email",
            "Searches the lawyer’s Outlook email (all folders), newest first. " +
            "Gives each email’s id, subject, sender, when it arrived, a short preview and its link. Read one in full with outlook_read_email.",
            EmailSearch("Words to look for in the subject, body or attachments' names, e.g. a client, a matter or a topic; null for the latest emails.", DefaultTop, MaxTop)),

        ChatTools.Function("outlook_read_email",
            "Reads one email from the lawyer’s Outlook in full: subject, sender, recipients, date, the body as plain text, and its attachments' names.",
            new JsonObject
            {
                ["id"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "The email's id, from outlook_search_email."
                }
            }),

        ChatTools.Function("outlook_calendar",
            "Lists the events in the lawyer’s Outlook calendar between two dates (times in UTC): subject, start, end, location and attendees.",
            new JsonObject
            {
                ["start"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "From this date (YYYY-MM-DD) or date and time."
                },
                ["end"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Up to this date (YYYY-MM-DD, the whole day included) or date and time."
                },
                ["query"] = Nullable("string", "Only events whose subject, location or attendees mention this; null for all.")
            })
    ];

    /// <summary>
    /// An unknown tool name still gets a generic title here, whereas ReadAsync throws for one.
    /// </summary>
    public override string Title(string name, JsonObject? args) => name switch
    {
        "outlook_search_email" => EmailSearchTitle("Outlook", args),
        "outlook_read_email" => "Reading an email in Outlook",
        "outlook_calendar" => "Checking the Outlook calendar",
        _ => "Reading Outlook"
    };

    protected override Task<string> ReadAsync(string name, JsonObject args, CancellationToken ct) => name switch
    {
        "outlook_search_email" => SearchAsync(args, ct),
        "outlook_read_email" => ReadEmailAsync(args, ct),
        "outlook_calendar" => CalendarAsync(args, ct),
        _ => throw new ArgumentException($"There is no tool named {name}.")
    };

    /// <summary>
    /// Takes one of two request shapes: a KQL $search when there are words or a sender, otherwise a
    /// date $filter with newest-first ordering.
    /// </summary>
    private async Task<string> SearchAsync(JsonObject args, CancellationToken ct)
    {
        var query = Text(args, "query");
        var from = Text(args, "from");
        var after = When(args, "after", false);
        var before = When(args, "before", true);
        // A missing top becomes 10, and anything else is clamped into 1..15, so 40 asks for 15 and
        // 0 asks for 1.
        var top = Math.Clamp(Number(args, "top") ?? DefaultTop, 1, MaxTop);

        var select = "id,subject,from,receivedDateTime,bodyPreview,hasAttachments,webLink";
        var path = new StringBuilder($"{Graph}/me/messages?$select={select}&$top={top}");
        IReadOnlyDictionary<string, string>? headers = null;

        if (query is not null || from is not null)
        {
            // $search can't sit beside $orderby or $filter, so dates and the sender travel as query words,
            // which the search's KQL understands; the server hands back the best matches first.
            var words = new List<string>();
            if (query is not null) words.Add(Clean(query));
            // A sender with a space is wrapped in backslash-escaped quotes because the whole KQL
            // string is itself sent inside double quotes, so two words become from:\"two words\".
            if (from is not null) words.Add(Clean(from).Contains(' ') ? $"from:\\\"{Clean(from)}\\\"" : $"from:{Clean(from)}");
            if (after is { } low) words.Add($"received>={low:yyyy-MM-dd}");
            // The filter path uses this bound with lt, so it is exclusive; KQL's received<= is
            // inclusive, so the date sent is one day earlier, and a bound of day D becomes
            // received<=D-1.
            if (before is { } high) words.Add($"received<={high.AddDays(-1):yyyy-MM-dd}");
            // Clean can leave an empty string (a query of only quotes), so empty words are dropped
            // before joining.
            path.Append("&$search=").Append(Uri.EscapeDataString($"\"{string.Join(' ', words.Where(w => w.Length > 0))}\""));
            // Only the search path sends the ConsistencyLevel header; the filter path sends none.
            headers = Eventual;
        }
        else
        {
            var where = new List<string>();
            // ge and lt make the window half-open, matching the exclusive before bound used on the
            // search path.
            if (after is { } low) where.Add($"receivedDateTime ge {Iso(low)}");
            if (before is { } high) where.Add($"receivedDateTime lt {Iso(high)}");
            if (where.Count > 0) path.Append("&$filter=").Append(Uri.EscapeDataString(string.Join(" and ", where)));
            path.Append("&$orderby=").Append(Uri.EscapeDataString("receivedDateTime desc"));
        }

        var document = await Session.GetJsonAsync(path.ToString(), "email", ct, headers);
        // A reply with no value array is treated as no mail rather than an error.
        var mail = document["value"] as JsonArray ?? [];
        return Results(mail.Select(m => (JsonNode)new JsonObject
        {
            // hasAttachments is deep-cloned because a System.Text.Json node can belong to only one
            // parent, and the preview is cut to 300 characters.
            ["id"] = Str(m?["id"]),
            ["subject"] = Str(m?["subject"]),
            ["from"] = Address(m?["from"]),
            ["received"] = Str(m?["receivedDateTime"]),
            ["preview"] = Cut(Str(m?["bodyPreview"]) ?? "", 300),
            ["hasAttachments"] = m?["hasAttachments"]?.DeepClone(),
            ["link"] = Str(m?["webLink"])
        }), document["@odata.nextLink"] is not null, 23_800);
    }

    /// <summary>
    /// Fetches one message, returns its body as plain text with its addresses and attachment names,
    /// and records the email as a cited source.
    /// </summary>
    private async Task<string> ReadEmailAsync(JsonObject args, CancellationToken ct)
    {
        var id = Required(args, "id");
        // Overlong ids are refused before any request is made.
        if (id.Length > 1000) throw new ArgumentException("That isn’t an email id from outlook_search_email.");

        // Escaping keeps the id inside a single path segment even if it contains slashes or other
        // reserved characters.
        var path = $"{Graph}/me/messages/{Uri.EscapeDataString(id)}";
        var fields = "subject,from,toRecipients,ccRecipients,receivedDateTime,sentDateTime,body,hasAttachments,webLink";
        // The TextBody header asks Graph for a plain-text body, and the check below still converts
        // the body if HTML comes back anyway.
        var message = await Session.GetJsonAsync($"{path}?$select={fields}", "email", ct, TextBody);

        var body = Str(message["body"]?["content"]) ?? "";
        if (string.Equals(Str(message["body"]?["contentType"]), "html", StringComparison.OrdinalIgnoreCase))
            body = PlainText(body);

        var email = new JsonObject
        {
            ["id"] = id,
            ["subject"] = Str(message["subject"]),
            ["from"] = Address(message["from"]),
            ["to"] = Addresses(message["toRecipients"], MaxEvents),
            ["cc"] = Addresses(message["ccRecipients"], MaxEvents),
            ["received"] = Str(message["receivedDateTime"]),
            ["sent"] = Str(message["sentDateTime"]),
            ["link"] = Str(message["webLink"]),
            ["body"] = Cut(body.Trim(), MaxBodyChars)
        };

        // The attachment names cost a second request, so it is made only when the message says it
        // has attachments.
        if (message["hasAttachments"]?.GetValue<bool>() == true)
        {
            try
            {
                // At most 30 names are requested, which keeps the list under the MaxEvents cap
                // applied next.
                var files = await Session.GetJsonAsync($"{path}/attachments?$select=name,size,contentType&$top=30",
                    "the email’s attachments", ct, null);
                email["attachments"] = Few((files["value"] as JsonArray ?? []).Select(a => Str(a?["name"])), MaxEvents);
            }
            catch (ConnectorReadException)
            {
                // A failed attachment read leaves the rest of the email usable, with a note in
                // place of the names.
                email["attachments"] = "The email has attachments, but their names couldn’t be read.";
            }
        }

        // Times without an offset are taken as UTC, and an unparsable or missing time gives a null
        // date for the citation.
        var received = DateTimeOffset.TryParse(Str(message["receivedDateTime"]),
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var when) ? (DateTimeOffset?)when : null;
        // The sender's display name is preferred, with the bare address used when there is no
        // name.
        var sender = Str(message["from"]?["emailAddress"]?["name"]) ?? Str(message["from"]?["emailAddress"]?["address"]);
        // The citation is recorded only once the message has been read successfully.
        CiteEmail(Str(message["subject"]), sender, received, Str(message["webLink"]));

        return email.ToJsonString(Options);
    }

    /// <summary>
    /// Lists calendar occurrences in a window of at most 366 days, optionally filtered here by a
    /// text match.
    /// </summary>
    private async Task<string> CalendarAsync(JsonObject args, CancellationToken ct)
    {
        // The end is parsed with the flag that the tool describes as including the whole day, and
        // the start without it.
        var start = When(args, "start", false) ?? throw new ArgumentException("Give start, a date (YYYY-MM-DD).");
        var end = When(args, "end", true) ?? throw new ArgumentException("Give end, a date (YYYY-MM-DD).");
        if (end <= start) throw new ArgumentException("end must be after start.");
        if (end - start > TimeSpan.FromDays(366)) throw new ArgumentException("Ask for a year at most at a time.");
        var query = Text(args, "query");

        // calendarView is every occurrence of a recurring meeting that falls in the window, already in time order.
        var select = "subject,start,end,isAllDay,location,attendees,organizer,webLink";
        // With a query, up to 200 events are fetched so that local filtering still has enough to
        // keep MaxEvents; without one, only MaxEvents are fetched.
        var path = $"{Graph}/me/calendarView?startDateTime={Uri.EscapeDataString(Iso(start))}" +
                   $"&endDateTime={Uri.EscapeDataString(Iso(end))}&$select={select}" +
                   $"&$orderby={Uri.EscapeDataString("start/dateTime")}&$top={(query is null ? MaxEvents : 200)}";
        // The Utc header makes Graph return times in UTC, which the note on the result states.
        var document = await Session.GetJsonAsync(path, "the calendar", ct, Utc);

        // An empty location string becomes null so the model sees no place rather than a blank
        // one.
        var events = (document["value"] as JsonArray ?? [])
            .Select(e => new JsonObject
            {
                ["subject"] = Str(e?["subject"]),
                ["start"] = Str(e?["start"]?["dateTime"]),
                ["end"] = Str(e?["end"]?["dateTime"]),
                ["allDay"] = e?["isAllDay"]?.DeepClone(),
                ["location"] = Str(e?["location"]?["displayName"]) is { Length: > 0 } place ? place : null,
                ["organizer"] = Address(e?["organizer"]),
                ["attendees"] = Addresses(e?["attendees"], 20),
                ["link"] = Str(e?["webLink"])
            });
        // Only the fields the tool describes are searched, as the text they hold.
        if (query is not null)
            events = events.Where(e => string.Join('\n', new[] { e["subject"], e["location"] }.Concat(e["attendees"]!.AsArray()).Select(Str))
                .Contains(query, StringComparison.OrdinalIgnoreCase));

        // The filtered sequence is materialised once so its count can show whether more than
        // MaxEvents matched.
        var kept = events.ToList();
        // More results are flagged when Graph reports another page or when local matches exceed
        // MaxEvents, e.g. 70 matches return 50 with the flag set.
        return Results(kept.Take(MaxEvents), document["@odata.nextLink"] is not null || kept.Count > MaxEvents,
            23_800, note: "Times are UTC.");
    }

    /// <summary>A sender, recipient or organizer, as a name and address.</summary>
    private static string? Address(JsonNode? who) => Person(Str(who?["emailAddress"]?["name"]), Str(who?["emailAddress"]?["address"]));

    /// <summary>A recipient list, as names and addresses.</summary>
    private static JsonArray Addresses(JsonNode? list, int max = MaxEvents) =>
        Few((list as JsonArray ?? []).Select(Address), max);

    /// <summary>Search words stripped of what breaks out of the quotes they're sent in.</summary>
    private static string Clean(string text) => text.Replace("\"", " ").Replace("\\", " ").Trim();

    /// <summary>The header sent along with a <c>$search</c>.</summary>
    private static readonly Dictionary<string, string> Eventual = new() { ["ConsistencyLevel"] = "eventual" };

    /// <summary>Asks for an email's body as plain text.</summary>
    private static readonly Dictionary<string, string> TextBody = new() { ["Prefer"] = "outlook.body-content-type=\"text\"" };

    /// <summary>Asks for calendar times in UTC.</summary>
    private static readonly Dictionary<string, string> Utc = new() { ["Prefer"] = "outlook.timezone=\"UTC\"" };
}
