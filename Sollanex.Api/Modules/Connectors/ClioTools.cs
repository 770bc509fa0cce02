using System.Text.Json;
using System.Text.Json.Nodes;
using Sollanex.Api.Modules.Assistant;

namespace Sollanex.Api.Modules.Connectors;

/// <summary>Clio: the lawyer's matters and contacts: the record that ties the rest together. Reading
///          only. Only what's needed for work is downloaded: the fields listed, and some texts cut
///          short, so the ends stay visible.</summary>
public sealed class ClioTools(ConnectorSession session, List<ChatSource> sources) : ConnectorTools(session, sources)
{
    /// <summary>Bytes: the largest document whose text can be read (Clio may hold any size).</summary>
    private const long MaxDocumentBytes = 15L * 1024 * 1024;
    /// <summary>Characters of a document's text to return.</summary>
    private const int MaxDocumentChars = 20_000;
    /// <summary>How many results one page asks for: the lists below.</summary>
    private const int Limit = 50;
    /// <summary>How many a search asks for: a name or number is a lookup, not a listing.</summary>
    private const int SearchLimit = 20;
    /// <summary>Matters seen so far, by id: a later list or calendar entry names a matter, not its
    ///          number.</summary>
    private readonly Dictionary<long, string> _matters = [];
    /// <summary>Clio's API on the lawyer's host.</summary>
    private string Api => "https://" + Session.Host + "/api/v4";
    /// <summary>A matter's link in Clio.</summary>
    public string MatterLink(long id) => $"https://{Session.Host}/nc/#/matters/{id}";
    /// <summary>What each tool does, as OpenAI reads it.</summary>
    public override IEnumerable<JsonObject> Definitions() =>
    [
        ChatTools.Function("clio_search_matters",
            "Searches the matters in the lawyer’s Clio by number, description or client. Gives each matter’s id, display number, description, client, status and practice area.",
            new JsonObject { ["query"] = Param("string", "A matter number, a client's name or words from the matter's description.") }),
        ChatTools.Function("clio_get_matter",
            "Reads one Clio matter in full: number, description, status, client, responsible and originating attorney, practice area, dates and its custom fields.",
            new JsonObject { ["id"] = Param("integer", "The matter's id, from clio_search_matters.") }),
        ChatTools.Function("clio_search_contacts",
            "Searches the contacts (people and companies) in the lawyer’s Clio. Gives each one’s id, name, type, email, phone and company.",
            new JsonObject { ["query"] = Param("string", "A name, an email address or a phone number.") }),
        ChatTools.Function("clio_list_documents",
            "Lists the documents filed on a Clio matter: id, name, type and dates. Read one with clio_read_document.",
            new JsonObject { ["matter_id"] = Param("integer", "The matter's id.") }),
        ChatTools.Function("clio_read_document",
            "Reads the text of a document filed in Clio (Word, PDF or text; at most 15 MB).",
            new JsonObject { ["id"] = Param("integer", "The document's id, from clio_list_documents.") }),
        ChatTools.Function("clio_matter_notes",
            "Reads the notes on a Clio matter: subject, text, date and author.",
            new JsonObject { ["matter_id"] = Param("integer", "The matter's id.") }),
        ChatTools.Function("clio_matter_tasks",
            "Lists the tasks on a Clio matter: name, description, status, priority, due date and who it is assigned to.",
            new JsonObject { ["matter_id"] = Param("integer", "The matter's id.") }),
        ChatTools.Function("clio_matter_communications",
            "Lists the communications logged on a Clio matter (emails and phone calls): type, subject, text, date, senders and receivers.",
            new JsonObject { ["matter_id"] = Param("integer", "The matter's id.") }),
        ChatTools.Function("clio_calendar",
            "Lists the entries in the lawyer’s Clio calendar between two dates (hearings, deadlines, meetings), for one matter or all.",
            new JsonObject
            {
                ["start"] = Param("string", "From this date (YYYY-MM-DD) or date and time."),
                ["end"] = Param("string", "Up to this date (YYYY-MM-DD, the whole day included) or date and time."),
                ["matter_id"] = Nullable("integer", "Only this matter's entries; null for all."),
            }),
    ];
    /// <summary>The display_number of a matter whose id we know, or nothing.</summary>
    private string Matter(string key, JsonObject args) => args[key] is JsonValue v && v.TryGetValue<long>(out var id)
        && _matters.TryGetValue(id, out var number) ? " " + number : "";
    /// <summary>What each tool called, in plain words.</summary>
    public override string Title(string name, JsonObject args) => name switch
    {
        "clio_search_matters" => "Searching Clio matters for “" + Text(args, "query") + "”",
        "clio_get_matter" => "Reading Clio matter" + Matter("id", args),
        "clio_search_contacts" => "Searching Clio contacts for “" + Text(args, "query") + "”",
        "clio_list_documents" => "Listing the documents of Clio matter" + Matter("matter_id", args),
        "clio_read_document" => "Reading a document in Clio",
        "clio_matter_notes" => "Reading the notes on Clio matter" + Matter("matter_id", args),
        "clio_matter_tasks" => "Reading the tasks on Clio matter" + Matter("matter_id", args),
        "clio_matter_communications" => "Reading the communications on Clio matter" + Matter("matter_id", args),
        "clio_calendar" => "Checking the Clio calendar",
        _ => "Reading Clio",
    };
    /// <summary>The named tool: the matter or contact asked for, only what's needed. The result's
    ///          length is counted and cut under the token budget.</summary>
    protected override Task<string> ReadAsync(string name, JsonObject args, CancellationToken ct) => name switch
    {
        "clio_search_matters" => SearchMattersAsync(Required(args, "query"), ct),
        "clio_get_matter" => GetMatterAsync(Id(args, "id"), ct),
        "clio_search_contacts" => ListAsync("contacts",
            "query=" + Uri.EscapeDataString(Required(args, "query")),
            "id,name,type,title,primary_email_address,primary_phone_number,company{name}",
            SearchLimit, "contacts", ct),
        "clio_list_documents" => OfMatterAsync(Id(args, "matter_id"), "documents", "",
            "id,name,content_type,created_at,updated_at", "documents", ct),
        "clio_read_document" => ReadDocumentAsync(Id(args, "id"), ct),
        "clio_matter_notes" => OfMatterAsync(Id(args, "matter_id"), "notes", "&type=Matter",
            "id,subject,detail,date,created_at,author{name}", "notes", ct),
        "clio_matter_tasks" => OfMatterAsync(Id(args, "matter_id"), "tasks", "",
            "id,name,description,status,priority,due_at,completed_at,assignee{name}", "tasks", ct),
        "clio_matter_communications" => OfMatterAsync(Id(args, "matter_id"), "communications", "",
            "id,type,subject,body,date,received_at,senders{name},receivers{name}", "communications", ct),
        "clio_calendar" => CalendarAsync(args, ct),
        _ => throw new ArgumentException("There is no tool named " + name + "."),
    };
    /// <summary>Matters by number, contents or client.</summary>
    private async Task<string> SearchMattersAsync(string query, CancellationToken ct)
    {
        // The query and the field list are both escaped: a client's name may hold an ampersand or
        // a space, and the braces in the field list would otherwise break the query string.
        var page = await Session.GetJsonAsync($"{Api}/matters.json?query={Uri.EscapeDataString(query)}"
            + $"&fields={Fields("id,display_number,description,status,open_date,close_date,client{id,name},practice_area{name}")}"
            + $"&limit={SearchLimit}", "matters", ct);
        // Each matter's strings are cut to 500 characters, so twenty matters stay short while the
        // display numbers and ids stay whole.
        var matters = Data(page).Select(m =>
        {
            var result = CutStrings(m, 500).AsObject();
            // A matter without a numeric id gets no link and isn't remembered; it is still
            // returned, so the model sees everything Clio sent.
            if (Long(m?["id"]) is { } id) { Remember(id, m); result["link"] = MatterLink(id); }
            return result;
        }).ToList();
        // The page is counted against a budget of 23,800, and More tells the model whether Clio
        // holds further matters beyond these twenty.
        return Results(matters, More(page), 23_800);
    }
    /// <summary>One matter, its contents and both attorneys, and what's asked about it.</summary>
    private async Task<string> GetMatterAsync(long id, CancellationToken ct)
    {
        // Only the data object is kept; a missing or non-object data is treated as an empty answer
        // rather than shown as a matter with no fields.
        var doc = (await Session.GetJsonAsync($"{Api}/matters/{id}.json?fields="
            + Fields("id,display_number,description,status,open_date,pending_date,close_date,billable,location,client_reference,client{id,name},responsible_attorney{id,name,email},originating_attorney{id,name},practice_area{name},custom_field_values{id,field_name,field_type,value}"),
            "matter", ct))["data"] as JsonObject
            ?? throw new ConnectorReadException("Clio sent an empty answer for that matter.");
        // Remembering comes before the cut, so the display number comes from Clio's full answer;
        // the citation below reads it back from _matters, which always holds this id by now.
        Remember(id, doc);
        // A single matter gets 4,000 characters per string, against 500 in a search, because the
        // description and custom fields are what was asked for.
        var matter = CutStrings(doc, 4000).AsObject();
        matter["link"] = MatterLink(id);
        // An empty or missing description leaves the citation as the bare number, for example
        // "Clio matter 00123" instead of "Clio matter 00123: ".
        var summary = Str(doc["description"]) is { Length: > 0 } description ? ": " + description : "";
        Cite("Clio matter " + _matters[id] + summary, MatterLink(id));
        return matter.ToJsonString(Options);
    }
    /// <summary>What a matter has on it: its notes, tasks or communications, or its documents,
    ///          seen from the matter. One page of each: the newest first. The link goes to the
    ///          matter: Clio has no page of its own for a note or a mail.</summary>
    private async Task<string> OfMatterAsync(long matterId, string kind, string extra,
        string fields, string what, CancellationToken ct)
    {
        var answer = await ListAsync(kind, $"matter_id={matterId}{extra}", fields, Limit, what, ct);
        // A matter never searched for or opened in this session is cited by its id, for example
        // "Clio matter 4521 (notes)", since its number isn't known.
        Cite($"Clio matter {(_matters.TryGetValue(matterId, out var number) ? number : matterId.ToString())} ({what})", MatterLink(matterId));
        return answer;
    }
    /// <summary>One page of a list.</summary>
    private async Task<string> ListAsync(string kind, string query, string fields, int limit,
        string what, CancellationToken ct)
    {
        var page = await Session.GetJsonAsync($"{Api}/{kind}.json?{query}&fields={Fields(fields)}&limit={limit}", what, ct);
        // Every item's strings are cut to 2,000 characters, so one long note or mail can't use up
        // the budget for the rest of the page.
        return Results(Data(page).Select(item => CutStrings(item, 2000)), More(page), 23_800);
    }
    /// <summary>Entries between two dates: hearings, deadlines, meetings on the lawyer's calendar,
    ///          for one matter or all.</summary>
    private async Task<string> CalendarAsync(JsonObject args, CancellationToken ct)
    {
        var start = When(args, "start", false) ?? throw new ArgumentException("Give start, a date (YYYY-MM-DD).");
        // End is read with its flag set, which the tool's description calls the whole day
        // included, so a start and end on the same date still form a range.
        var end = When(args, "end", true) ?? throw new ArgumentException("Give end, a date (YYYY-MM-DD).");
        // After end has been widened, an equal start and end can only come from two identical
        // times, and these are refused.
        if (end <= start) throw new ArgumentException("end must be after start.");
        // 366 days lets a leap year be asked for in one call.
        if (end - start > TimeSpan.FromDays(366)) throw new ArgumentException("Ask for a year at most at a time.");
        // A matter_id given as JSON null is not a JsonValue and means every matter; any other
        // value must be a valid id.
        var matter = args["matter_id"] is JsonValue ? Id(args, "matter_id") : (long?)null;
        var range = $"from={Uri.EscapeDataString(Iso(start))}&to={Uri.EscapeDataString(Iso(end))}"
            + (matter is { } id ? $"&matter_id={id}" : "");
        return await ListAsync("calendar_entries", range, "id,summary,description,start_at,end_at,all_day,location,matter{id,display_number}", Limit, "calendar entries", ct);
    }
    /// <summary>A document in text: its file read whole (the download answers with the file's own
    ///          kind), read into the text of a Word, PDF or text document; anything else is
    ///          refused.</summary>
    private async Task<string> ReadDocumentAsync(long id, CancellationToken ct)
    {
        var meta = await Session.GetJsonAsync($"{Api}/documents/{id}.json?fields="
            + Fields("id,name,content_type,matter{id,display_number}"), "document", ct);
        var doc = meta["data"] as JsonObject
            ?? throw new ConnectorReadException("Clio sent an empty answer for that document.");
        var name = Str(doc["name"]) ?? $"document {id}";
        var kind = Str(doc["content_type"]);
        // The kind is checked from the metadata before the download, so a file that can't be read
        // costs no bytes over the wire.
        if (!ConnectorDocuments.CanRead(name, kind))
            return $"Jural can read Word, PDF and text documents; “{name}” is {(kind is { Length: > 0 } ? kind : "another kind of file")}, so its text can’t be read.";
        // The download asks for any type, because the file comes back as its own kind and not as
        // JSON, and it is capped at 15 MB.
        var reply = await Session.GetAsync($"{Api}/documents/{id}/download.json", "document", ct,
            new Dictionary<string, string> { ["Accept"] = "*/*" }, MaxDocumentBytes);
        // A file that was cut off would give broken or partial text, so it is refused instead of
        // read.
        if (reply.Truncated) return "“" + name + "” is larger than 15 MB, too large to read here.";
        var text = ConnectorDocuments.Text(reply.Body, name, kind)
            ?? throw new ConnectorReadException("“" + name + "” couldn’t be read: it may be scanned, protected or damaged.");
        var matter = Str(doc["matter"]?["display_number"]);
        // No link is given, since this cites the document by its name and matter only.
        Cite("Clio document: " + name + (matter is null ? "" : " (matter " + matter + ")"), null);
        var page = new JsonObject
        {
            ["id"] = id,
            ["name"] = name,
            ["matter"] = matter,
            ["text"] = text.Length == 0 ? "(The document has no text.)" : Cut(text, MaxDocumentChars),
        };
        return page.ToJsonString(Options);
    }

    /// <summary>Remembers a matter's number for the next page of results.</summary>
    private void Remember(long id, JsonNode? matter) => _matters[id] = Str(matter?["display_number"]) is { Length: > 0 } number
        ? number : id.ToString();
    /// <summary>The results in a page.</summary>
    private static IEnumerable<JsonNode?> Data(JsonNode? page) => page?["data"] as JsonArray ?? new JsonArray();
    /// <summary>Whether Clio has another page after this one.</summary>
    private static bool More(JsonNode? page) => page?["meta"]?["paging"]?["next"] is JsonValue;
    /// <summary>A number that Clio sent as one.</summary>
    private static long? Long(JsonNode? node) => node is JsonValue v && v.TryGetValue<long>(out var value) ? value : null;
    /// <summary>Clio's field list, for its query string.</summary>
    private static string Fields(string fields) => Uri.EscapeDataString(fields);
}
