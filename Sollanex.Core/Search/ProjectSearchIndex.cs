using Microsoft.EntityFrameworkCore;
using Sollanex.Core.Data;
using Sollanex.Core.Domain;

namespace Sollanex.Core.Search;

/// <summary>The SQLite full-text index that powers the command panel, including a
/// project's own document.</summary>
public static class ProjectSearchIndex
{
    public const string Table = "project_search";

    /// <summary>
    /// project_id is UNINDEXED so ids never match a query. Diacritic removal is off here because
    /// Normalize already drops tatweel and the harakat and folds alef forms itself.
    /// </summary>
    public const string CreateSql = """
        CREATE VIRTUAL TABLE project_search USING fts5(
            project_id UNINDEXED, name, client, body,
            tokenize = 'unicode61 remove_diacritics 0')
        """;

    /// <summary>What a save is about to change, taken from the change tracker while the
    /// project is still in hand. Name is empty for a deletion.</summary>
    public sealed record Change(Guid ProjectId, bool Deleted, string Name, string Client, string Body);

    /// <summary>Reads the pending change for every project in the context's tracker, so
    /// the text saved is exactly the text indexed.</summary>
    public static List<Change> PendingChanges(SollanexDbContext db)
    {
        // Read from the tracker before SaveChanges, since once the save completes, deleted entries
        // are detached and Modified flags are cleared.
        var pending = new List<Change>();
        foreach (var entry in db.ChangeTracker.Entries<Project>())
        {
            var p = entry.Entity;
            switch (entry.State)
            {
                // A deletion carries empty text; ApplyAsync only removes the row for it.
                case EntityState.Deleted:
                    pending.Add(new Change(p.Id, true, "", "", ""));
                    break;
                case EntityState.Added:
                    pending.Add(new Change(p.Id, false, p.Name, p.Client ?? "", p.SearchText));
                    break;
                // Only a change to a searched column reindexes, so edits such as moving a project
                // to another folder leave the index alone.
                case EntityState.Modified
                    when entry.Property(x => x.Name).IsModified
                      || entry.Property(x => x.Client).IsModified
                      || entry.Property(x => x.SearchText).IsModified:
                    pending.Add(new Change(p.Id, false, p.Name, p.Client ?? "", p.SearchText));
                    break;
            }
        }
        return pending;
    }

    public static async Task ApplyAsync(SollanexDbContext db,
        IEnumerable<Change> changes, CancellationToken ct)
    {
        // Each change deletes and then inserts, so a project keeps at most one row, and repeating
        // a change leaves the same result.
        foreach (var c in changes)
        {
            // The id is bound as text, so every write and lookup must use the same Guid.ToString()
            // form to match.
            var id = c.ProjectId.ToString();
            await db.Database.ExecuteSqlAsync(
                $"DELETE FROM project_search WHERE project_id = {id}", ct);
            if (!c.Deleted)
            {
                // Stored text is normalized here, so queries built by SearchText.Words match it
                // without any extra folding.
                var name = SearchText.Normalize(c.Name);
                var client = SearchText.Normalize(c.Client);
                var body = SearchText.Normalize(c.Body);
                // The interpolated values become SQL parameters, so project text is never spliced
                // into the statement.
                await db.Database.ExecuteSqlAsync(
                    $"INSERT INTO project_search (project_id, name, client, body) VALUES ({id}, {name}, {client}, {body})", ct);
            }
        }
    }
}
