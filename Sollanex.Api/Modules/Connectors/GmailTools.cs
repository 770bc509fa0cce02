using System.Buffers.Text;
using System.Globalization;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Sollanex.Api.Modules.Assistant;

namespace Sollanex.Api.Modules.Connectors;

/// <summary>
/// Reading one of the lawyer's own mailboxes through the Gmail API (https://developers.google.com/gmail/api/reference/rest),
/// opened through the Google connector: search the mail, read one email in full, or a whole conversation. Gmail hands each
/// body over Base64Url-encoded; it is decoded here to plain text.
/// </summary>
public sealed partial class GmailTools(
    ConnectorSession session,
    List<ChatSource> sources) : ConnectorTools(session, sources)
{
    /// <summary>The API's root, of the lawyer's own inbox ("me").</summary>
    public const string Api = "https://gmail.googleapis.com/gmail/v1/users/me";

    /// <summary>How much of an email's text is shown when it is read on its own.</summary>
    private const int MaxBodyChars = 12_000;

    /// <summary>How many emails a search gives in one round trip, and how many it may give at most.</summary>
    private const int DefaultTop = 10;
    private const int MaxTop = 15;

    /// <summary>How many of the search's emails are read at the same time: one request per email.</summary>
    private const int AtOnce = 4;

    /// <summary>How many of a conversation's latest emails are laid out, and the text budget their bodies share.</summary>
    private const int MaxThreadMessages = 20;
    private const int ThreadBodyChars = 16_000;

    /// <summary>A link that opens the email itself in Gmail's own app, by the very id the results give.</summary>
    public static string Link(string id)
        => "https://mail.google.com/mail/u/0/#all/" + Uri.EscapeDataString(id);

    public override IEnumerable<JsonObject> Definitions()
    {
        yield return ChatTools.Function("gmail_search_email",
            "Searches the lawyer’s Gmail (all mail but spam and trash), newest first. Gives each email’s id, threadId, "
            + "subject, sender, date, a short snippet and its link. Read one in full with gmail_read_email, or its whole "
            + "conversation with gmail_read_thread.",
            EmailSearch("Words to look for, as in Gmail's search box, e.g. a client, a matter or a topic; Gmail's operators work too (subject:, to:, has:attachment, filename:pdf). Null for the latest emails.",
                defaultTop: DefaultTop, maxTop: MaxTop));

        yield return ChatTools.Function("gmail_read_email",
            "Reads one email from the lawyer’s Gmail in full: subject, sender, recipients, date, the body as plain text, "
            + "and its attachments' names.",
            new JsonObject { ["id"] = Param("string", "The email's id, from gmail_search_email.") });

        yield return ChatTools.Function("gmail_read_thread",
            "Reads a whole conversation in the lawyer’s Gmail, oldest first: each email’s sender, recipients, date, "
            + "body (shortened) and attachments' names.",
            new JsonObject { ["thread_id"] = Param("string", "The conversation's threadId, from gmail_search_email.") });
    }

    public override string Title(string name, JsonObject args) => name switch
    {
        "gmail_search_email" => EmailSearchTitle("Gmail", args),
        "gmail_read_email" => "Reading an email in Gmail",
        "gmail_read_thread" => "Reading an email conversation in Gmail",
        _ => "Reading Gmail",
    };

    protected override Task<string> ReadAsync(string name, JsonObject args, CancellationToken ct) => name switch
    {
        "gmail_search_email" => SearchAsync(args, ct),
        "gmail_read_email" => ReadEmailAsync(GmailId(args, "id"), ct),
        "gmail_read_thread" => ReadThreadAsync(GmailId(args, "thread_id"), ct),
        _ => throw new ArgumentException($"There is no tool named {name}."),
    };

    /// <summary>
    /// A search is two rounds: first the list of matching ids, then each email in it (metadata only - the subject, the
    /// sender, the date and a snippet), a few at the same time. Newest first, as Gmail lists them.
    /// </summary>
    private async Task<string> SearchAsync(JsonObject args, CancellationToken ct)
    {
        var query = Query(Text(args, "query"), Text(args, "from"),
            after: When(args, "after"), before: When(args, "before", endOfDay: true));
        // A missing top means DefaultTop; any value is then held between 1 and MaxTop, so 0
        // becomes 1 and 50 becomes 15.
        var top = Math.Clamp(Number(args, "top") ?? DefaultTop, 1, MaxTop);
        var list = await Session.GetJsonAsync(
            $"{Api}/messages?maxResults={top}{(query.Length > 0 ? "&q=" + Uri.EscapeDataString(query) : "")}", "email", ct);
        // Take(top) bounds the per-email reads by top even if the list returns more ids than
        // maxResults asked for.
        var ids = (list["messages"] as JsonArray ?? []).OfType<JsonNode>().Select(m => Str(m?["id"]))
                  .OfType<string>()
                  .Take(top).ToList();
        using var gate = new SemaphoreSlim(AtOnce);
        // Task.WhenAll keeps the input order, so zipping ids with read below pairs each id with
        // its own response even though the reads finish in any order.
        var read = await Task.WhenAll(ids.Select(async id =>
        {
            // The wait sits outside the try, so a cancelled wait never reaches the finally and
            // never releases a slot it didn't take.
            await gate.WaitAsync(ct);
            try { return (Message: await Session.GetJsonAsync($"{Api}/messages/{Uri.EscapeDataString(id)}?format=metadata&metadataHeaders=From&metadataHeaders=Subject&metadataHeaders=Date", "email", ct), Failure: (ConnectorReadException?)null); }
            catch (ConnectorReadException e) { return (Message: (JsonNode?)null, Failure: e); }
            finally { gate.Release(); }
        }));
        // Only when every read failed does the search itself fail, with the first error; if even
        // one email came back, the others are listed as unreadable and the search still succeeds.
        // An empty id list skips this, so no matches gives an empty result rather than an error.
        if (read.Length > 0 && read.All(r => r.Failure != null)) throw read[0].Failure!;
        // The presence of nextPageToken tells Results that more matches exist beyond this page.
        return Results(ids.Zip(read, (id, r) => r.Message is null
            ? new JsonObject { ["id"] = id, ["unreadable"] = r.Failure!.Message }
            : new JsonObject
            {
                ["id"] = id,
                ["threadId"] = Str(r.Message["threadId"]),
                ["subject"] = Header(r.Message, "Subject"),
                ["from"] = People(Header(r.Message, "From")).FirstOrDefault(),
                ["date"] = Date(r.Message),
                ["snippet"] = Cut(WebUtility.HtmlDecode(Str(r.Message["snippet"]) ?? ""), 300),
                ["link"] = Link(id),
            }), list["nextPageToken"] is JsonValue, 23_800);
    }

    /// <summary>
    /// Gmail's own search operators get into the string as they are. A sender with a space in it is quoted as one phrase;
    /// "after"/"before" become Gmail's after:/before: terms, by the day when the time is midnight UTC and by the exact
    /// second otherwise.
    /// </summary>
    public static string Query(string? words, string? from, DateTimeOffset? after, DateTimeOffset? before)
    {
        var parts = new List<string>();
        // The words go in unchanged, so Gmail operators inside them still work.
        if (words != null) parts.Add(words);
        // Double quotes are turned into spaces so they can't close the quoted phrase early; a
        // sender made only of quotes or blanks adds no from: term.
        if (from?.Replace("\"", " ").Trim() is { Length: > 0 } sender)
            parts.Add(sender.Contains(' ') ? $"from:\"{sender}\"" : $"from:{sender}");
        if (after is { } start) parts.Add($"after:{Day(start)}");
        if (before is { } end) parts.Add($"before:{Day(end)}");
        return string.Join(' ', parts);
    }

    /// <summary>
    /// A point in time as Gmail's search takes it: the day's own date when it falls at midnight UTC, and seconds since the
    /// epoch otherwise.
    /// </summary>
    private static string Day(DateTimeOffset at)
        => at.UtcDateTime.TimeOfDay == TimeSpan.Zero
            ? at.UtcDateTime.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture)
            : at.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The whole email: its body falls to HTML when there isn't any plain text, and is cited as a source.
    /// </summary>
    private async Task<string> ReadEmailAsync(string id, CancellationToken ct)
    {
        var message = await Session.GetJsonAsync($"{Api}/messages/{Uri.EscapeDataString(id)}?format=full", "email", ct);
        // The id Gmail returns is preferred to the one requested, and it is the one used in both
        // the result and the link.
        var shown = Email(message, Str(message["id"]) ?? id, MaxBodyChars, maxPeople: 50);
        CiteEmail(Header(message, "Subject"), Sender(message), Received(message), Link(Str(message["id"]) ?? id));
        return shown.ToJsonString(Options);
    }

    /// <summary>
    /// A whole conversation: its latest emails laid out oldest first, each one's body shortened to a share of
    /// ThreadBodyChars. What doesn't fit falls out one at a time, oldest first, and can still be opened by its own id.
    /// </summary>
    private async Task<string> ReadThreadAsync(string id, CancellationToken ct)
    {
        var thread = await Session.GetJsonAsync($"{Api}/threads/{Uri.EscapeDataString(id)}?format=full", "conversation", ct);
        // Entries that aren't objects are skipped, so a null in the array neither counts toward
        // count nor breaks Email.
        var found = (thread["messages"] as JsonArray ?? []).OfType<JsonNode>().Where(m => m is JsonObject).ToList();
        if (found.Count == 0) throw new ConnectorReadException("Gmail has no emails in that conversation.");
        var newest = found.TakeLast(MaxThreadMessages).ToList();
        // The shared budget is split evenly, then held between 600 and 4,000 characters: 20 emails
        // get 800 each, 2 emails get 4,000 each instead of 8,000, and 40 emails would get 400 but
        // are raised to 600.
        var bodyChars = Math.Clamp(ThreadBodyChars / newest.Count, 600, 4_000);
        // Each email is bounded on its own; while the whole is still too long, the oldest one left is dropped.
        var emails = newest.Select(m => Email(m, Str(m["id"]) ?? "", bodyChars, DefaultTop)).ToList();
        while (emails.Count > 1 && emails.Sum(e => e.ToJsonString(Options).Length) > 23_000) emails.RemoveAt(0);
        // older counts both the emails past MaxThreadMessages and those dropped for length, so
        // with 30 found and 12 kept the note says 18.
        var older = found.Count - emails.Count;
        var subject = Header(found[0], "Subject");
        var shown = new JsonObject
        {
            ["threadId"] = Str(thread["id"]) ?? id,
            ["subject"] = Header(found[0], "Subject"),
            ["count"] = found.Count,
            ["link"] = Link(Str(thread["id"]) ?? id),
            ["emails"] = new JsonArray(emails.ToArray()),
        };
        if (older > 0) shown["note"] = $"The {older} earliest of its {found.Count} emails are left out for length; each one can be read with gmail_read_email.";
        // The date in the citation is the last email Gmail lists in the thread, whether or not it
        // is among those shown.
        Cite($"Email conversation: “{(subject is { Length: > 0 } ? subject : "(no subject)")}” ({found.Count} email{(found.Count == 1 ? "" : "s")}{(Received(found[^1]) is { } latest ? ", latest " + latest.ToString("d MMM yyyy", CultureInfo.InvariantCulture) : "")})", Link(Str(thread["id"]) ?? id));
        return shown.ToJsonString(Options);
    }

    /// <summary>One message in full: whose, when, about what, the text itself and its attachments' names.</summary>
    private static JsonObject Email(JsonNode m, string id, int bodyChars, int maxPeople)
    {
        var body = new Body();
        var payload = m["payload"];
        body.Walk(payload);
        var text = body.Text();
        var shown = new JsonObject
        {
            ["id"] = id,
            ["threadId"] = Str(m["threadId"]),
            ["subject"] = Header(m, "Subject"),
            ["from"] = People(Header(m, "From")).FirstOrDefault(),
            ["to"] = Few(People(Header(m, "To")), maxPeople),
            ["cc"] = Few(People(Header(m, "Cc")), maxPeople),
            ["date"] = Date(m),
            ["link"] = Link(id),
            ["body"] = text.Length == 0 ? "(The email has no text.)" : Cut(text, bodyChars),
        };
        if (body.Attachments.Count > 0) shown["attachments"] = Few(body.Attachments, 30);
        return shown;
    }

    /// <summary>One header's value by its name, matched in any case.</summary>
    private static string? Header(JsonNode? m, string name)
        => (((m?["payload"] ?? m)?["headers"] as JsonArray ?? []).FirstOrDefault(h =>
                   string.Equals(Str(h?["name"]), name, StringComparison.OrdinalIgnoreCase)))?["value"] is { } value
               ? Str(value)?.Trim()
               : null;

    /// <summary>
    /// A comma-separated address list as it arrives out of a header; what the parser won't take is kept as it came in.
    /// </summary>
    public static List<string> People(string? header)
    {
        if (string.IsNullOrWhiteSpace(header)) return [];
        // When an address has neither a display name nor an address, Person may give null, and
        // that entry is left out. If the whole header fails to parse, it is returned as one raw
        // entry.
        try { return new MailAddressCollection { header }.Select(a => Person(a.DisplayName, a.Address)).OfType<string>().ToList(); }
        catch (FormatException) { return [header.Trim()]; }
    }

    /// <summary>Who an email is from: their name when the sender gave one, else the address.</summary>
    private static string? Sender(JsonNode m)
    {
        var from = Header(m, "From");
        // A From value that won't parse is returned as it stands instead of throwing.
        try { return from is { Length: > 0 } ? new MailAddress(from).DisplayName is { Length: > 0 } name ? name : new MailAddress(from).Address : null; }
        catch (FormatException) { return from; }
    }

    /// <summary>When an email was received, from Gmail's own millisecond counter on the message itself.</summary>
    private static DateTimeOffset? Received(JsonNode m)
        => long.TryParse(Str(m["internalDate"]), NumberStyles.None, CultureInfo.InvariantCulture, out var internalDate)
            ? DateTimeOffset.FromUnixTimeMilliseconds(internalDate)
            : null;

    /// <summary>When an email was received: Gmail's own epoch on the message, the Date header only when it's missing.</summary>
    private static string? Date(JsonNode m)
        => Received(m) is { } at ? Iso(at) : Header(m, "Date");

    /// <summary>A message or conversation id from the arguments, no longer than an id can be.</summary>
    private static string GmailId(JsonObject args, string name)
    {
        var id = Required(args, name);
        // Only the length is checked here; the id is escaped wherever it goes into a URL.
        if (id.Length > 200) throw new ArgumentException($"That isn’t a Gmail {name} from gmail_search_email.");
        return id;
    }

    /// <summary>
    /// The message's text falls to HTML when there isn't any plain text - every HTML part on its own (an HTML part may sit
    /// next to a plain one) - and the names of the attachment files come out on their own.
    /// </summary>
    private sealed class Body
    {
        private readonly List<string> _plain = [];
        private readonly List<string> _html = [];
        public List<string> Attachments { get; } = [];

        /// <summary>
        /// Plain text wins outright: if there is any plain part, every HTML part is ignored, even
        /// one that belongs to a different alternative.
        /// </summary>
        public string Text() => (_plain.Count > 0 ? string.Join("\n\n", _plain) : string.Join("\n\n", _html.Select(PlainText))).Trim();

        public void Walk(JsonNode? part, int depth = 0)
        {
            // The depth limit stops the recursion on a deeply nested payload; anything below level
            // 30 adds neither text nor attachments.
            if (part is not JsonObject || depth > 30) return;   // a body nested deeper than this is no email at all
            // A part with a filename counts as an attachment even when its type is text/plain or
            // text/html, so its contents never join the body.
            if (Str(part["filename"]) is { Length: > 0 } file) { Attachments.Add(file); return; }   // an attachment: its own note
            // A container part contributes only through its children; its own body data, if any,
            // is never read.
            if (part["parts"] is JsonArray more) { foreach (var child in more) Walk(child, depth + 1); return; }
            var mime = Str(part["mimeType"])?.ToLowerInvariant();
            if (mime is not ("text/plain" or "text/html") || Str(part["body"]?["data"]) is not { Length: > 0 } data) return;
            // Gmail hands every text body over Base64Url-encoded, in the charset its own Content-Type names.
            if (Decode(data, Charset(Header(part, "Content-Type"))) is not { } text) return;
            // Plain parts get CRLF turned into LF and are trimmed; HTML parts are kept raw until
            // PlainText converts them in Text().
            if (mime == "text/plain") _plain.Add(text.Replace("\r\n", "\n").Trim());
            else _html.Add(text);
        }
    }

    /// <summary>The charset a part declares it is in, within its own Content-Type - none when it declares none at all.</summary>
    private static string? Charset(string? contentType)
        => contentType is null ? null : CharsetIn().Match(contentType) is { Success: true } match ? match.Groups[1].Value : null;

    /// <summary>
    /// A Gmail body part's data, decoded by Base64Url (RFC 4648's URL-safe alphabet: dash and underscore for + and /,
    /// padding optional), in the part's own charset when it declares one, UTF-8 when not or when the name doesn't resolve.
    /// Null when the data isn't Base64Url at all.
    /// </summary>
    public static string? Decode(string data, string? charset = null)
    {
        try
        {
            // Trailing '=' is removed before decoding, so both padded and unpadded data decode the
            // same way.
            var bytes = Base64Url.DecodeFromChars(data.Trim().TrimEnd('=').AsSpan());
            var encoding = Encoding.UTF8;
            if (charset is { Length: > 0 })
                try { encoding = Encoding.GetEncoding(charset); } catch (ArgumentException) { }
            return encoding.GetString(bytes);
        }
        catch (FormatException) { return null; }
    }

    /// <summary>The charset a Content-Type names, inside its charset= parameter.</summary>
    [GeneratedRegex("charset\\s*=\\s*\"?([^\";\\s]+)", RegexOptions.IgnoreCase)]
    private static partial Regex CharsetIn();
}
