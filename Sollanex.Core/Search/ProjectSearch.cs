/*
 * Ranks projects for a search box. With no search words it lists the most recently updated
 * projects. Otherwise it merges two signals by project id: FTS5 bm25 scores from FullTextAsync,
 * and trigram name similarity from NameMatch run over every project name in memory. Only the
 * matched ids are then loaded through Rows, which adds the signing tag, and sorted by combined
 * score and then recency. HitsAsync turns the top rows into hits, adding text snippets only when
 * there are search words.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using Sollanex.Core.Data;
using Sollanex.Core.Domain;

namespace Sollanex.Core.Search;

public sealed class ProjectSearch
{
    // Markers around highlighted spans.
    public const char HighlightStart = '\u0002';
    public const char HighlightEnd = '\u0003';

    // Minimum word similarity for a name to count as a fuzzy match.
    private const double NameSimilarityThreshold = 0.5;

    private SollanexDbContext db;

    public ProjectSearch(SollanexDbContext db) => this.db = db;

    /// Lean projection for search, with the signing state of the
    /// project's sent or completed signature request, if any.
    private IQueryable<Row> Rows(IQueryable<Project> projects) => projects.Select(p => new Row(p.Id, p.Name, p.Client, p.TemplateId, p.FolderId, p.UpdatedAt,
        db.SignatureRequests.Where(r => r.ProjectId == p.Id && (r.Status == SignatureRequestStatus.Sent || r.Status == SignatureRequestStatus.Completed))
            .Select(r => r.Status == SignatureRequestStatus.Completed ? SigningTags.Signed : SigningTags.Awaiting).FirstOrDefault()));

    /// Ranks projects by full-text score plus fuzzy name similarity.
    /// Without search words, returns the most recently updated projects.
    public async Task<ProjectSearchResult> SearchAsync(string? query,
        int limit, CancellationToken ct)
    {
        // Keeps the page size between 1 and 100, so 0 becomes 1 and 500 becomes 100.
        limit = Math.Clamp(limit, 1, 100);
        var words = SearchText.Words(query);
        if (words.Count == 0)
        {
            var recent = await Rows(db.Projects.AsNoTracking()
                .OrderByDescending(p => p.UpdatedAt).Take(limit)).ToListAsync(ct);
            var recentHits = await HitsAsync(recent, null, null, ct);
            // The total here is the count of all projects, not only the returned page.
            return new ProjectSearchResult(recentHits, await db.Projects.CountAsync(ct));
        }

        var scores = new Dictionary<Guid, double>();
        // FTS5 bm25 gives better matches more negative values, so negating makes higher mean
        // better, matching the similarity added below.
        foreach (var (id, score) in await FullTextAsync(SearchText.ToMatchQuery(words), ct))
            scores[id] = -score;

        var joined = string.Join(' ', words);
        var names = await db.Projects.AsNoTracking()
            .Select(p => new { p.Id, p.Name }).ToListAsync(ct);
        foreach (var project in names)
        {
            // The score is shared trigrams over all distinct trigrams. For example, query "ab"
            // against name "abc" shares 2 of 5, giving 0.4, which misses the threshold; against
            // "ab" it is 1.0.
            var similarity = NameMatch.WordSimilarity(joined, SearchText.Normalize(project.Name));
            // A similarity exactly at the threshold still counts; a project found only by name
            // gets its similarity as its whole score.
            if (similarity >= NameSimilarityThreshold)
                scores[project.Id] = scores.GetValueOrDefault(project.Id) + similarity;
        }

        // Ids come from both sources, so a full-text hit is kept even if its name similarity is
        // below the threshold.
        var matched = scores.Keys.ToList();
        var rows = await Rows(db.Projects.AsNoTracking()
            .Where(p => matched.Contains(p.Id))).ToListAsync(ct);
        // Equal scores fall back to the most recently updated project first.
        var top = rows
            .OrderByDescending(r => scores[r.Id])
            .ThenByDescending(r => r.UpdatedAt)
            .Take(limit)
            .ToList();
        var hits = await HitsAsync(top, scores, words, ct);
        // The total counts every matched row, not just the `limit` returned.
        return new ProjectSearchResult(hits, rows.Count);
    }

    private async Task<List<(Guid Id, double Score)>> FullTextAsync(string match,
        CancellationToken ct)
    {
        // The raw command runs on the context's own connection, so it needs the SQLite provider.
        var connection = (SqliteConnection)db.Database.GetDbConnection();
        // EF only closes the connection in the finally block if this call was the one that opened
        // it.
        await db.Database.OpenConnectionAsync(ct);
        try
        {
            await using var command = connection.CreateCommand();
            // bm25 weights apply to the table's columns in order.
            command.CommandText = @"SELECT project_id, bm25(project_search, 0.0, 10.0, 5.0, 1.0)
FROM project_search WHERE project_search MATCH $match";
            command.Parameters.AddWithValue("$match", match);
            var results = new List<(Guid, double)>();
            await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
                results.Add((Guid.Parse(reader.GetString(0)), reader.GetDouble(1)));
            return results;
        }
        finally { await db.Database.CloseConnectionAsync(); }
    }

    /// Turns rows into hits; snippets are built only when search words
    /// are given.
    private async Task<List<ProjectSearchHit>> HitsAsync(List<Row> rows,
        Dictionary<Guid, double>? scores,
        IReadOnlyList<string>? words, CancellationToken ct)
    {
        var ids = rows.Select(r => r.Id).ToList();
        Dictionary<Guid, string> texts;
        // The recent-projects path passes null words, so the SearchText query is skipped and every
        // snippet is null.
        if (words is null)
            texts = new Dictionary<Guid, string>();
        else
            texts = await db.Projects.AsNoTracking()
                .Where(p => ids.Contains(p.Id))
                .Select(p => new { p.Id, p.SearchText })
                .ToDictionaryAsync(p => p.Id, p => p.SearchText, ct);

        // Score stays null when scores is null, as on the recent-projects path.
        return rows.Select(r => new ProjectSearchHit(r.Id, r.Name, r.Client, r.TemplateId, r.FolderId, r.UpdatedAt,
            words is not null && texts.TryGetValue(r.Id, out string? text) ? Snippets.Around(text, words) : null,
            scores?.GetValueOrDefault(r.Id), r.Signing)).ToList();
    }

    /// Lean search row.
    private sealed record Row(
        Guid Id,
        string Name,
        string? Client,
        string? TemplateId,
        Guid? FolderId,
        DateTimeOffset UpdatedAt,
        string? Signing);
}
