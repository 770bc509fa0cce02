using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Sollanex.Core.Data;
using Sollanex.Core.Domain;

namespace Sollanex.Api.Modules.Assistant;

public sealed class StudySources {
    private readonly SollanexDbContext _db;
    private readonly StudyContext _study;
    private readonly DateTimeOffset _at;
    private Dictionary<string, StudySource>? _known;

    public StudySources(SollanexDbContext db, StudyContext study, DateTimeOffset at) {
        _db = db;
        _study = study;
        _at = at;
    }

    /// The identity of a thing cited: the same URL with, or without, a `#page`, or
    /// named the same — one row.
    public static string Key(string name, string? link) {
        string subject = link?.Trim() ?? "";
        if (subject.Length > 0) {
            int fragment = subject.IndexOf('#');
            if (fragment >= 0) subject = subject[..fragment];
            string url = subject.TrimEnd('/').ToLowerInvariant();
            return url.Length <= 400 ? url : url[..400];
        }

        string words = "name:" + string.Join(' ', name.Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();
        return words.Length <= 400 ? words : words[..400];
    }

    private async Task<Dictionary<string, StudySource>> KnownAsync(CancellationToken ct)
        => _known ??= await _db.StudySources
            .Where(s => s.ProjectId == _study.Project.Id)
            .ToDictionaryAsync(s => s.Key, ct);

    /// The book's one row for this named thing — found by its link, or by name when
    /// the save came without one — made if new: whatever the model has wrongly joined
    /// is decided here, once, never per save.
    public async Task<StudySource?> ResolveAsync(string name, string? link, string? kind, CancellationToken ct) {
        name = name?.Trim() ?? "";
        if (name.Length == 0) return null;
        if (name.Length > 300) name = name[..300];
        link = link?.Trim() is { Length: > 0 and <= 2000 } l ? l : null;

        var known = await KnownAsync(ct);
        var source = known.GetValueOrDefault(Key(name, link))
            ?? known.Values.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

        if (source is null) {
            source = new StudySource {
                ProjectId = _study.Project.Id,
                Key = Key(name, link),
                Name = name,
                Link = link,
                Kind = kind == "client" ? "client" : "published",
                HeadingId = _study.Heading.Id,
                At = _at
            };
            _db.StudySources.Add(source);
            known[source.Key] = source;
        } else {
            source.Link ??= link;   // a second copy of it — this one's address
        }

        return source;
    }

    /// Settles each block's citations: who (a source, by the engine's identity) and,
    /// for a fact recorded under another heading, the fact's key. Citations that
    /// already carry an id are kept as they are.
    public async Task CiteAsync(JsonArray blocks, JsonArray? listed, CancellationToken ct) {
        var facts = _study.Facts.ToDictionary(f => f.Key, f => f);

        foreach (var block in blocks.OfType<JsonObject>()) {
            if (block["citations"] is not JsonArray citations) continue;

            var settled = new JsonArray();
            foreach (var citation in citations.OfType<JsonObject>()) {
                // Already settled — read back as it comes.
                if (citation["id"] is not null) {
                    settled.Add(citation.DeepClone());
                    continue;
                }
                facts.TryGetValue(citation["fact"]?.GetValue<string>() ?? "", out StudyFact? fact);
                string named = citation["source"]?.GetValue<string>()?.Trim() ?? "";
                JsonNode? listedSource = (listed ?? new JsonArray()).FirstOrDefault(s =>
                    string.Equals(s?["name"]?.GetValue<string>()?.Trim(), named, StringComparison.OrdinalIgnoreCase));

                StudySource? source = fact is not null
                    ? (await KnownAsync(ct)).Values.FirstOrDefault(s => s.Id == fact.SourceId)
                    : await ResolveAsync(named,
                        listedSource?["link"]?.GetValue<string>(), listedSource?["kind"]?.GetValue<string>(), ct);
                if (source == null) continue;

                settled.Add(new JsonObject {
                    ["id"]     = SectionDraft.NewId(),
                    ["quote"]  = citation["quote"]?.GetValue<string>(),
                    ["source"] = source.Id.ToString("N"),
                    ["took"]   = citation["took"]?.GetValue<string>()?.Trim(),
                    ["where"]  = citation["where"]?.GetValue<string>()?.Trim() is { Length: > 0 } w ? w : fact?.Evidence,
                    // Named by its key only when the fact was recorded under another heading.
                    ["fact"]   = fact is not null && fact.HeadingId != _study.Heading.Id ? fact.Key : null
                });
            }

            if (settled.Count > 0) block["citations"] = settled;
            else block.Remove("citations");
        }
    }
}
