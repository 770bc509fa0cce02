using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Sollanex.Core.Data;
using Sollanex.Core.Domain;

namespace Sollanex.Api.Modules.Assistant;

// Every number, list and name a study carries, held outside the prose so the inside of the study never disagrees with itself. The assistant records these as it
// drafts; this store keeps them; every later pass is written with them in front of it.
public static partial class StudyFacts
{
    const int MaxStatement = 800;

    public static JsonObject Schema(IReadOnlyList<string> topics) => new()
    {
        ["type"] = "array",
        ["items"] = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["key"] = new JsonObject { ["type"] = "string" },
                ["topic"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray(topics.Select(t => (JsonNode)t).ToArray()) },
                ["fact"] = new JsonObject { ["type"] = "string" },
                ["source"] = new JsonObject { ["type"] = "string" },
                ["link"] = new JsonObject { ["type"] = new JsonArray("string", "null") },
                ["kind"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("published", "client") },
                ["where"] = new JsonObject { ["type"] = new JsonArray("string", "null") }
            },
            ["required"] = new JsonArray("key", "topic", "fact", "source", "link", "kind", "where"),
            ["additionalProperties"] = false
        }
    };

    // A key is lower-case letters and digits joined by underscores. The model will also send a fact again with a different way of writing its name,
    // and that would otherwise arrive as a second record rather than as a correction.
    [GeneratedRegex("[^a-z0-9]+")] private static partial Regex NotKey();
    static string Key(string? given)
    {
        var key = NotKey().Replace((given ?? "").ToLowerInvariant(), "_").Trim('_');
        // Cutting at 100 can leave an underscore at the end, so it is trimmed again; "a_b" cut to
        // "a_" becomes "a".
        return key.Length <= 100 ? key : key[..100].Trim('_');
    }

    // The record-which-facts step returns the array itself, or nothing when the assistant records no topics or none were returned.
    public static string? Recorded(StudyContext study, JsonElement output) =>
        study.Assistant.FactTopics.Count > 0 && output.TryGetProperty("facts", out var facts) && facts.ValueKind == JsonValueKind.Array && facts.GetArrayLength() > 0
            ? facts.GetRawText() : null;

    // An entry without a key, with a topic the assistant does not record, or with a source that cannot be resolved is left out; a fact already kept under
    // the same key is corrected, and one emptied is taken out again.
    public static async Task KeepAsync(SollanexDbContext db, StudyContext study, string recorded, DateTimeOffset at, CancellationToken ct)
    {
        var node = JsonNode.Parse(recorded ?? "null");
        if (node is not JsonArray facts) return;
        var sources = new StudySources(db, study, at);
        // All facts of the project are loaded once, keyed by their normalized key, so each entry
        // is matched without another query.
        var known = await db.StudyFacts.Where(f => f.ProjectId == study.Project.Id).ToDictionaryAsync(f => f.Key, ct);
        foreach (var fact in facts.OfType<JsonObject>())
        {
            var key = Key(fact["key"]?.GetValue<string>());
            var topic = fact["topic"]?.GetValue<string>() ?? "";
            if (key.Length == 0 || !study.Assistant.FactTopics.Contains(topic)) continue;
            // Line breaks are folded into single spaces so each fact stays on one line of the
            // written-back list.
            var statement = string.Join(' ', (fact["fact"]?.GetValue<string>() ?? "").Split([ '\r', '\n' ], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            // The cut happens after folding, so the 800-character limit counts the joined text.
            if (statement.Length > MaxStatement) statement = statement[..MaxStatement];
            known.TryGetValue(key, out var kept);
            if (statement.Length == 0)
            {
                // An emptied statement removes the kept fact before its source is looked at, so a
                // deletion succeeds even when the source given cannot be resolved.
                if (kept is not null) db.StudyFacts.Remove(kept);
                // Dropping the key from the lookup means a later entry under the same key in this
                // batch is added as a new record.
                known.Remove(key);
                continue;
            }
            var source = await sources.ResolveAsync(fact["source"]?.GetValue<string>(), fact["link"]?.GetValue<string>(), fact["kind"]?.GetValue<string>(), ct);
            if (source is null) continue;
            // A new record gets its key in both the tracked set and the lookup, so a second entry
            // with the same normalized key later in this batch corrects it instead of adding a
            // duplicate row.
            if (kept is null) db.StudyFacts.Add(kept = known[key] = new StudyFact { ProjectId = study.Project.Id, Key = key, Topic = topic, Statement = statement, HeadingId = study.Heading.Id });
            kept.Topic = topic;
            kept.Statement = statement;
            kept.SourceId = source.Id;
            var place = fact["where"]?.GetValue<string>()?.Trim();
            // Blank or whitespace-only places are stored as null; longer ones keep their first 600
            // characters.
            kept.Evidence = place is { Length: > 0 } ? place.Length > 600 ? place[..600] : place : null;
            // A corrected fact moves to the heading being drafted now, as does its time.
            kept.HeadingId = study.Heading.Id;
            kept.At = at;
        }
    }

    // Written back with every pass, grouped by topic, each fact with its source and the heading it was established under.
    public static string Read(StudyContext study)
    {
        if (study.Facts.Count == 0) return "Nothing is recorded yet.";
        string Place(Guid id)
        {
            // A fact whose source is not among the study's sources is still listed, marked as not
            // on record.
            var source = study.Sources.FirstOrDefault(s => s.Id == id);
            return source is null ? "not on record" : source.Name + (source.Link is null ? "" : ", " + source.Link);
        }
        string Heading(string id)
        {
            var item = StudyContext.Flatten(study.Outline.Items).FirstOrDefault(i => i.Id == id);
            return item is null ? "the study" : item.Number ?? item.Title;
        }
        // Groups follow the order of the assistant's topics, facts within a group are ordered by
        // key, and topics with no facts are left out.
        return string.Join("\n\n", study.Assistant.FactTopics.Select(topic => (topic,
                facts: study.Facts.Where(f => f.Topic == topic).OrderBy(f => f.Key, StringComparer.Ordinal).ToList()))
            .Where(group => group.facts.Count > 0)
            .Select(group => "## " + group.topic + "\n" + string.Join('\n', group.facts.Select(f =>
                $"- [{f.Key}] {f.Statement} (Source: {Place(f.SourceId)}; established under {Heading(f.HeadingId)} on {f.At:d MMM yyyy})"))));
    }
}
