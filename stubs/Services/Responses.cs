// Stand-in for the OpenAI Responses API: POST {OpenAI:BaseUrl}/responses, answered with server-sent events
// in the form the engine's Assistant/OpenAiResponses.cs reads them. No model can be had here, so this is a plain
// stand-in, not a model: every answer is built from the request it answers.
// - A request offering function tools that holds no tool output yet first gets a call of one of them, with
//   arguments fitting the tool's schema; after that output, a tool whose parameters name the tool just
//   called (a search, then the read of what it found) may be called once more.
// - The final answer is a message whose text is JSON fitting the request's text.format schema (plain text
//   without one), its strings taken from the request's own input: the tool outputs, then what the user sent.
// - With web_search offered, the answer carries a web_search_call and a url_citation whose link is on this server.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Sollanex.Stubs.Services;

static partial class Responses
{
    /// <summary>The tool calls one conversation gets before it is answered: a search and the read that follows it.</summary>
    const int MaxCalls = 2;

    public static void Map(WebApplication app)
    {
        app.MapPost("/v1/responses", async (HttpContext http) =>
        {
            if (StandIn.Bearer(http) is null)
            {
                await StandIn.Error(401, "You didn't provide an API key.", "invalid_api_key").ExecuteAsync(http);
                return;
            }
            if (await JsonNode.ParseAsync(http.Request.Body) is not JsonObject { } body || body["input"] is null)
            {
                await StandIn.Error(400, "The request needs an input.", "invalid_request").ExecuteAsync(http);
                return;
            }
            var output = new Turn(body, StandIn.Self(http)).Output();
            await StreamAsync(http, body, output);
        });
    }

    /// <summary>The events of one answer: created, each item added and done (a message's text as one delta), completed.</summary>
    static async Task StreamAsync(HttpContext http, JsonObject body, JsonArray output)
    {
        http.Response.ContentType = "text/event-stream";
        var id = "resp_" + Guid.NewGuid().ToString("N");
        async Task Send(JsonObject ev)
        {
            await http.Response.WriteAsync($"event: {ev["type"]}\ndata: {ev.ToJsonString(Relaxed)}\n\n");
            await http.Response.Body.FlushAsync();
        }
        JsonObject Response(string status, JsonArray items) => new()
        {
            ["id"] = id, ["object"] = "response", ["created_at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["status"] = status, ["model"] = body["model"]?.DeepClone(), ["output"] = items,
        };
        await Send(new() { ["type"] = "response.created", ["response"] = Response("in_progress", []) });
        for (var i = 0; i < output.Count; i++)
        {
            var item = output[i]!;
            await Send(new() { ["type"] = "response.output_item.added", ["output_index"] = i, ["item"] = item.DeepClone() });
            if (item["content"]?[0]?["text"] is { } text)
                await Send(new() { ["type"] = "response.output_text.delta", ["output_index"] = i, ["content_index"] = 0, ["item_id"] = item["id"]?.DeepClone(), ["delta"] = text.DeepClone() });
            await Send(new() { ["type"] = "response.output_item.done", ["output_index"] = i, ["item"] = item.DeepClone() });
        }
        var done = Response("completed", output);
        done["usage"] = new JsonObject { ["input_tokens"] = body.ToJsonString().Length / 4, ["output_tokens"] = output.ToJsonString().Length / 4 };
        await Send(new() { ["type"] = "response.completed", ["response"] = done });
    }

    static readonly JsonSerializerOptions Relaxed = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    static string? Type(JsonNode? node) => node?["type"] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>One request's answer, worked out from what it holds.</summary>
    sealed partial class Turn
    {
        readonly JsonObject _body;
        readonly string _self;
        readonly string _instructions;
        readonly List<JsonObject> _items = [];
        /// <summary>The input's texts: the tool outputs newest first, then what the user sent, newest first.</summary>
        readonly List<string> _texts = [];
        /// <summary>The newest thing the user sent: what a tool is chosen by and a search looks for.</summary>
        readonly string _asked;
        readonly List<string> _sentences = [];
        readonly HashSet<string> _used = [];
        readonly Dictionary<string, int> _counts = [];
        int _next;
        /// <summary>The first text of each object being made, innermost last: a quote is taken from the one it sits in.</summary>
        readonly List<string?> _said = [];
        /// <summary>Set while a tool call's arguments are made: what may be null is then left null.</summary>
        bool _arguments;

        public Turn(JsonObject body, string self)
        {
            (_body, _self) = (body, self);
            _instructions = body["instructions"]?.ToString() ?? "";
            if (body["input"] is JsonArray items)
            {
                _items.AddRange(items.OfType<JsonObject>());
                _texts.AddRange(_items.Where(i => Type(i) == "function_call_output").Reverse().SelectMany(i => Parts(i["output"])));
                var said = _items.Where(i => i["role"]?.ToString() is "user" or "system" or "developer").Reverse().SelectMany(i => Parts(i["content"])).ToList();
                _asked = said.FirstOrDefault() ?? "";
                _texts.AddRange(said);
            }
            else
            {
                _asked = body["input"]!.ToString();
                _texts.Add(_asked);
            }
            foreach (var sentence in _texts.SelectMany(Lines).SelectMany(l => SentenceEnd().Split(l)).Select(Clean).OfType<string>())
                if (!_sentences.Contains(sentence)) _sentences.Add(sentence);
        }

        /// <summary>A tool call, or the final answer: a web search where one is offered, and the message.</summary>
        public JsonArray Output()
        {
            var tools = _body["tools"] as JsonArray ?? [];
            if (NextCall(tools.OfType<JsonObject>().Where(t => Type(t) == "function").ToList()) is { } tool)
            {
                _arguments = true;
                var arguments = Make(tool["parameters"] as JsonObject ?? new JsonObject(), "", 0) ?? new JsonObject();
                _arguments = false;
                return [new JsonObject
                {
                    ["type"] = "function_call", ["id"] = "fc_" + Guid.NewGuid().ToString("N"), ["call_id"] = "call_" + Guid.NewGuid().ToString("N")[..24],
                    ["name"] = tool["name"]!.DeepClone(), ["arguments"] = arguments.ToJsonString(), ["status"] = "completed",
                }];
            }
            var output = new JsonArray();
            var annotations = new JsonArray();
            if (tools.Any(t => Type(t) == "web_search"))
            {
                var query = Words(SentenceEnd().Split(_asked.Trim()).Select(Clean).OfType<string>().FirstOrDefault() ?? _asked, 12);
                var page = $"{_self}/pages/{string.Join('-', WordPattern().Matches(query.ToLowerInvariant()).Select(m => m.Value)).Trim('-')}";
                output.Add(new JsonObject
                {
                    ["type"] = "web_search_call", ["id"] = "ws_" + Guid.NewGuid().ToString("N"), ["status"] = "completed",
                    ["action"] = new JsonObject { ["type"] = "search", ["query"] = query },
                });
                annotations.Add(new JsonObject { ["type"] = "url_citation", ["start_index"] = 0, ["end_index"] = 0, ["url"] = page, ["title"] = query });
                Urls.Insert(0, page);
            }
            var text = _body["text"]?["format"]?["schema"] is JsonObject schema
                ? (Make(schema, "", 0) ?? new JsonObject()).ToJsonString()
                : string.Join(' ', Enumerable.Range(0, Math.Min(3, Math.Max(1, _sentences.Count))).Select(_ => Sentence()));
            foreach (var annotation in annotations) annotation!["end_index"] = text.Length;
            output.Add(new JsonObject
            {
                ["type"] = "message", ["id"] = "msg_" + Guid.NewGuid().ToString("N"), ["status"] = "completed", ["role"] = "assistant",
                ["content"] = new JsonArray(new JsonObject { ["type"] = "output_text", ["text"] = text, ["annotations"] = annotations }),
            });
            return output;
        }

        /// <summary>
        /// The tool to call now: with nothing called since the user's last message, one the instructions name (first) or the user names, else the one whose
        /// name and description share the most words with what the user sent (the first on a tie); after an output, one whose parameters say they come from
        /// the tool just called; past <see cref="MaxCalls"/>, none.
        /// </summary>
        JsonObject? NextCall(List<JsonObject> functions)
        {
            // Only what came after the user's last message counts: a conversation's earlier questions had their own calls.
            var recent = _items.Skip(_items.FindLastIndex(i => i["role"]?.ToString() == "user") + 1).ToList();
            var calls = recent.Where(i => Type(i) == "function_call").ToList();
            var answered = recent.Count(i => Type(i) == "function_call_output");
            if (functions.Count == 0) return null;
            if (calls.Count == 0 && answered == 0)
            {
                var asked = Stems(_asked);
                return functions.MaxBy(f => (_asked.Contains(f["name"]!.ToString()) ? 100 : 0) + (Named(f["name"]!.ToString()) ? 1000 : 0)
                    + 3 * Stems(f["name"]!.ToString().Replace('_', ' ')).Count(asked.Contains)
                    + Stems(f["description"]?.ToString() ?? "").Count(asked.Contains));
            }
            if (calls.Count >= MaxCalls || answered < calls.Count) return null;
            var last = calls[^1]["name"]?.ToString() ?? "";
            return functions.FirstOrDefault(f => f["name"]?.ToString() != last
                && (f["parameters"]?["properties"] as JsonObject ?? []).Any(p => p.Value?["description"]?.ToString().Contains(last) == true));
        }

        /// <summary>Whether the instructions name a tool, by its name or, for a server's tool (server__tool), by the tool's own.</summary>
        bool Named(string tool) => Regex.IsMatch(_instructions, $@"\b{Regex.Escape(tool[(tool.LastIndexOf("__") is >= 0 and var at ? at + 2 : 0)..])}\b");

        /// <summary>A value fitting <paramref name="schema"/>, for the property <paramref name="name"/>, as the <paramref name="index"/>th of its list.</summary>
        JsonNode? Make(JsonObject schema, string name, int index)
        {
            // One of several shapes: the items of a list take them in turn, so a list of blocks holds one of each kind.
            if (schema["anyOf"] is JsonArray any)
            {
                var shapes = any.OfType<JsonObject>().Where(s => Type(s) != "null").ToList();
                return shapes.Count == 0 ? null : Make(shapes[index % shapes.Count], name, index);
            }
            var types = schema["type"] switch { JsonArray a => a.Select(t => t!.ToString()).ToList(), JsonValue v => [v.ToString()], _ => [] };
            var nullable = types.Contains("null") || (schema["enum"] as JsonArray)?.Any(e => e is null) == true;
            var type = types.FirstOrDefault(t => t != "null")
                ?? (schema["properties"] is not null ? "object" : schema["items"] is not null ? "array" : "string");
            // A tool call gives only what it must and what it searches for; an answer leaves out the numbers and flags
            // it may leave out.
            if (nullable && (_arguments && name != "query" || type is "integer" or "number" or "boolean")) return null;
            if (schema["const"] is { } fixedValue) return fixedValue.DeepClone();
            if (schema["enum"] is JsonArray choices)
            {
                // Every use of the same list of choices takes the next one, so no choice is given twice while
                // others are left, and null (where allowed) once all have been given.
                var values = choices.Where(c => c is not null).ToList();
                var n = Bump("enum:" + choices.ToJsonString());
                return n < values.Count ? values[n]!.DeepClone() : nullable || values.Count == 0 ? null : values[n % values.Count]!.DeepClone();
            }
            return type switch
            {
                "object" => Object(schema, index),
                "array" => new JsonArray(Enumerable.Range(0, Count(schema)).Select(i => Make(schema["items"] as JsonObject ?? new JsonObject(), name, i)).ToArray()),
                "integer" => Reference(name, schema) && Candidates(name, schema).Select(c => long.TryParse(c, out var id) ? (long?)id : null).OfType<long>().ToList() is { Count: > 0 } ids
                    ? ids[Bump("ref:" + name) % ids.Count]
                    : Math.Clamp(index + 1, (long?)schema["minimum"] ?? long.MinValue, (long?)schema["maximum"] ?? long.MaxValue),
                "number" => Numbers.Count > 0 ? Numbers[Bump("number") % Numbers.Count] : index + 1,
                "boolean" => true,
                _ => Text(schema, name, nullable),
            };
        }

        /// <summary>An object with the properties it requires (every one where it lists none), each the same item of its list as the object.</summary>
        JsonObject Object(JsonObject schema, int index)
        {
            var required = (schema["required"] as JsonArray)?.Select(r => r!.ToString()).ToHashSet();
            var made = new JsonObject();
            _said.Add(null);
            foreach (var (key, property) in schema["properties"] as JsonObject ?? [])
                if (required is null || required.Contains(key)) made[key] = Make(property as JsonObject ?? new JsonObject(), key, index);
            _said.RemoveAt(_said.Count - 1);
            return made;
        }

        /// <summary>
        /// How many items a list gets: one for each choice its items pick among (the kinds of block, the kinds of
        /// question, the rows of a form), up to eight, else two; within the schema's own bounds.
        /// </summary>
        static int Count(JsonObject schema)
        {
            var items = schema["items"] as JsonObject;
            var choices = items?["anyOf"] is JsonArray any ? any.Count(s => Type(s) != "null")
                : (items?["properties"] as JsonObject ?? []).Select(p => p.Value?["enum"] as JsonArray).FirstOrDefault(e => e is not null)?.Count(v => v is not null) ?? 0;
            return Math.Clamp(choices > 0 ? Math.Min(choices, 8) : 2, (int?)schema["minItems"] ?? 0, (int?)schema["maxItems"] ?? int.MaxValue);
        }

        /// <summary>A string, by what the property is for, else the next sentence of the input.</summary>
        string? Text(JsonObject schema, string name, bool nullable)
        {
            var about = schema["description"]?.ToString() ?? "";
            string? text;
            if (Reference(name, schema))
            {
                // An id names a thing once: past the ones the input holds, new ones are made from what is said.
                var (found, n) = (Candidates(name, schema), Bump("ref:" + name));
                text = n < found.Count || found.Count > 0 && name != "id" ? found[n % found.Count] : nullable ? null : name == "id" ? Slug(Sentence()) : Sentence();
            }
            else if (name is "link" or "url" || LinkWords().IsMatch(about))
                text = Urls.Count > 0 ? Urls[Bump("url") % Urls.Count] : nullable ? null : Sentence();
            else if (about.Contains("YYYY-MM-DD"))
                text = Day();
            else if (name.Contains("expression"))
                text = Numbers.Count >= 2 ? string.Create(CultureInfo.InvariantCulture, $"sum({Numbers[0]}, {Numbers[1]})") : "1 + 1";
            else if (Example().Match(about) is { Success: true } example)
                text = example.Groups["x"].Value;
            else if (name == "quote")
                text = Words(_said.SkipLast(1).LastOrDefault(t => t is not null) ?? Sentence(), 6);
            else if (WordCount().Match(about) is { Success: true } count)
                text = Words(Sentence(), int.Parse(count.Groups[1].Value));
            else if (name == "query")
                text = Keyword();
            else
                text = Sentence();
            if (_said.Count > 0) _said[^1] ??= text;
            return text;
        }

        /// <summary>Whether a property names something the input holds (an id, a key, a block, a heading or a file) rather than saying something.</summary>
        static bool Reference(string name, JsonObject schema) =>
            name is "id" or "block" or "heading" or "file" || name.EndsWith("_id") || IdWords().IsMatch(schema["description"]?.ToString() ?? "");

        /// <summary>
        /// What a reference may name: values the input labels with the property's name or the names its description
        /// uses (`"id": "…"`, `heading_id 3_1`), the newest tool output first; then the keys the input writes in square
        /// brackets, those listed under a heading naming the property first, made-up ids before plain words and numbers; for a heading, the input's own headings. Those the
        /// instructions mention come first.
        /// </summary>
        List<string> Candidates(string name, JsonObject schema)
        {
            var labels = IdentifierWords().Matches(schema["description"]?.ToString() ?? "").Select(m => m.Value).Prepend(name).ToList();
            if (name.EndsWith("_id")) labels.Add("id");
            var found = new List<string>();
            foreach (var text in _texts)
                foreach (var label in labels.Distinct())
                    found.AddRange(Regex.Matches(text, $"\"{Regex.Escape(label)}\"\\s*:\\s*(?:\"(?<v>[^\"]+)\"|(?<v>\\d+))|(?<![\\w\"]){Regex.Escape(label)}[ :=]+(?<v>[\\w-]*\\d[\\w-]*)")
                        .Select(m => m.Groups["v"].Value));
            // Keys listed under a heading that names the property (a "block by block" listing for a block) come first.
            found.AddRange(_texts.SelectMany(t => Bracketed().Matches(t).Select(m => (Key: m.Groups[1].Value,
                    Under: MarkdownHeading().Matches(t).LastOrDefault(h => h.Index < m.Index) is { } h && Regex.IsMatch(h.Value, $@"\b{Regex.Escape(name)}\b", RegexOptions.IgnoreCase))))
                .OrderBy(k => k.Under ? 0 : 1).ThenBy(k => k.Key.Any(char.IsDigit) && k.Key.Any(char.IsLetter) ? k.Key.Length >= 6 ? 0 : 1 : 2).Select(k => k.Key));
            if (name.Contains("heading")) found.AddRange(_texts.SelectMany(t => MarkdownHeading().Matches(t)).Select(m => m.Groups[1].Value));
            return found.Distinct().OrderBy(f => f.Length >= 4 && _instructions.Contains(f) ? 0 : 1).ToList();
        }

        /// <summary>The next sentence of the input not given yet; once all are given, they come round again.</summary>
        string Sentence()
        {
            if (_sentences.Count == 0) return "Nothing was given to write from.";
            for (var i = 0; i < _sentences.Count; i++)
            {
                var sentence = _sentences[(_next + i) % _sentences.Count];
                if (_used.Add(sentence))
                {
                    _next += i + 1;
                    return sentence;
                }
            }
            return _sentences[_next++ % _sentences.Count];
        }

        /// <summary>
        /// A word to search for from what the user sent: its longest name (a capitalised word past the first), else its
        /// longest word; never a word of a tool's name, which says where to look rather than what for.
        /// </summary>
        string Keyword()
        {
            var tools = (_body["tools"] as JsonArray ?? []).SelectMany(t => (t?["name"]?.ToString() ?? "").Split('_')).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var words = WordPattern().Matches(_asked).Select((m, i) => (Word: m.Value, First: i == 0))
                .Where(w => w.Word.Length >= 3 && !Stop.Contains(w.Word.ToLowerInvariant()) && !tools.Contains(w.Word)).ToList();
            return words.Where(w => !w.First && char.IsUpper(w.Word[0])).Select(w => w.Word).MaxBy(w => w.Length)
                ?? words.Select(w => w.Word).MaxBy(w => w.Length) ?? Words(Sentence(), 3);
        }

        /// <summary>A day the input mentions: the earliest for the first date asked for, the latest for the next; a year around today when it names none.</summary>
        string Day()
        {
            var days = _texts.SelectMany(t => IsoDay().Matches(t)).Select(m => DateOnly.TryParse(m.Value, CultureInfo.InvariantCulture, out var d) ? d : (DateOnly?)null).OfType<DateOnly>().ToList();
            var today = DateOnly.FromDateTime(DateTime.UtcNow);
            var from = days.Count > 0 ? days.Min() : today.AddDays(-183);
            var to = days.Count > 0 && days.Max() > from ? days.Max() : days.Count > 0 ? from.AddDays(30) : today.AddDays(182);
            return (Bump("day") % 2 == 0 ? from : to).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        int Bump(string key)
        {
            var n = _counts.GetValueOrDefault(key);
            _counts[key] = n + 1;
            return n;
        }

        /// <summary>The links the input holds, the page a search here cites first.</summary>
        List<string> Urls => _urls ??= _texts.SelectMany(t => Url().Matches(t)).Select(m => m.Value.TrimEnd('.', ',')).Distinct().ToList();
        List<string>? _urls;
        /// <summary>The figures the input holds, thousands separators and all.</summary>
        List<double> Numbers => _numbers ??= _texts.SelectMany(t => Figure().Matches(t))
            .Select(m => double.Parse(m.Value.Replace(",", ""), CultureInfo.InvariantCulture)).Distinct().Take(50).ToList();
        List<double>? _numbers;

        /// <summary>The texts of an input item's content or a tool's output: a string, or the text parts of a list.</summary>
        static IEnumerable<string> Parts(JsonNode? node) => node switch
        {
            JsonValue v => [v.ToString()],
            JsonArray a => a.Select(p => p?["text"]?.ToString()).OfType<string>(),
            _ => [],
        };

        /// <summary>A text's lines; a line that is JSON gives the strings in it instead.</summary>
        static IEnumerable<string> Lines(string text) => text.Split('\n').SelectMany(line =>
        {
            if (line.TrimStart() is ['{' or '[', ..] json)
                try { return Strings(JsonNode.Parse(json)); } catch (JsonException) { }
            return [line];
        });

        static IEnumerable<string> Strings(JsonNode? node) => node switch
        {
            JsonObject o => o.SelectMany(p => Strings(p.Value)),
            JsonArray a => a.SelectMany(Strings),
            JsonValue v when v.TryGetValue<string>(out var s) => s.Split('\n'),
            _ => [],
        };

        /// <summary>A sentence fit to be written: two words or more, not a heading's colon or a bare link, cut near 160 characters.</summary>
        static string? Clean(string text)
        {
            var s = LeadingKey().Replace(text.Trim().TrimStart('#', '-', '•', '*', '>', ' '), "").Trim();
            if (s.Length == 0 || s.EndsWith(':') || s.StartsWith("http") || !s.Any(char.IsLetter) || s.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length < 2) return null;
            return s.Length <= 160 ? s : s[..(s.LastIndexOf(' ', 160) is > 0 and var cut ? cut : 160)];
        }

        static string Words(string text, int count) => string.Join(' ', text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(count)).TrimEnd('.', ',', ':', ';');

        static string Slug(string text) => string.Join('_', WordPattern().Matches(text.ToLowerInvariant()).Select(m => m.Value).Take(5));

        static readonly HashSet<string> Stop = ["what", "which", "when", "where", "that", "this", "with", "from", "about", "have", "does", "your", "their", "there", "they", "were", "said", "say", "the", "and", "for", "please", "could", "would", "should", "tell", "give", "find", "into", "them", "then", "than", "been", "will", "just", "only", "also", "over", "under", "some", "each"];

        /// <summary>The words of a text that matching counts: four letters or more, not common words, by their first five letters.</summary>
        static HashSet<string> Stems(string text) => WordPattern().Matches(text.ToLowerInvariant()).Select(m => m.Value)
            .Where(w => w.Length >= 4 && !Stop.Contains(w)).Select(w => w[..Math.Min(5, w.Length)]).ToHashSet();

        [GeneratedRegex(@"(?<=[.!?])\s+")] private static partial Regex SentenceEnd();
        [GeneratedRegex(@"^\[[^\]]*\]\s*")] private static partial Regex LeadingKey();
        [GeneratedRegex(@"[\p{L}\p{N}]+")] private static partial Regex WordPattern();
        [GeneratedRegex(@"\b(id|key)\b|_id\b|[a-z]Id\b")] private static partial Regex IdWords();
        [GeneratedRegex(@"\b[a-z]+(?:_[a-z]+)+\b|\b[a-z]+[A-Z][A-Za-z]*\b")] private static partial Regex IdentifierWords();
        [GeneratedRegex(@"\b(link|url)\b", RegexOptions.IgnoreCase)] private static partial Regex LinkWords();
        [GeneratedRegex(@"\[([\w-]{1,64})\](?!\()")] private static partial Regex Bracketed();
        [GeneratedRegex(@"(?m)^#{1,6}[ \t]+(.+?)[ \t]*$")] private static partial Regex MarkdownHeading();
        [GeneratedRegex(@"e\.g\.\s*(""?)(?<x>(?=[^\s""]*[\d_(])[\w./+*^-]+(?:\([^)]*\))?)\1")] private static partial Regex Example();
        [GeneratedRegex(@"\d+ to (\d+) words")] private static partial Regex WordCount();
        [GeneratedRegex(@"\b(?:19|20)\d\d-\d\d-\d\d\b")] private static partial Regex IsoDay();
        [GeneratedRegex(@"https?://[^\s""'<>)\]]+")] private static partial Regex Url();
        [GeneratedRegex(@"(?<![\w.,-])\d{1,3}(?:,\d{3})+(?:\.\d+)?(?![\w,])|(?<![\w.,-])\d+(?:\.\d+)?(?![\w,])")] private static partial Regex Figure();
    }
}
