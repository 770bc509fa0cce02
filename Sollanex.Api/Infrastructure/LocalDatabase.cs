using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Sollanex.Api.Modules.Templates;
using Sollanex.Core.Data;

namespace Sollanex.Api.Infrastructure;

/// <summary>
/// Everything that runs against the local database file before the server
/// opens it, and once migrations have been applied.
/// </summary>
public static class LocalDatabase
{
    private const int BackupsKept = 3;
    private const int DataGeneration = 2;
    private const string GenerationFile = "data-generation";

    /// <summary>
    /// Discards the files of a data generation this build does not use, before
    /// anything opens them, so the server starts against a fresh copy.
    /// </summary>
    /// <remarks>
    /// A file that has no marker is generation 1: nothing was recording one
    /// until now. The copy is removed, not moved aside, because a second copy
    /// under another name is easy to mistake for the one in use.
    /// </remarks>
    public static void ResetIfOlder(string dataPath, ILogger logger)
    {
        var markerFile = Path.Combine(dataPath, GenerationFile);
        // A marker that is missing or does not parse as a number counts as generation 1, so an
        // unreadable marker also leads to a reset.
        var generation = File.Exists(markerFile) &&
            int.TryParse(File.ReadAllText(markerFile).Trim(), out var written) ? written : 1;
        var databaseFile = Path.Combine(dataPath, "sollanex.db");
        // A generation newer than this build is left alone; only older ones with a database file
        // present are discarded.
        if (generation < DataGeneration && File.Exists(databaseFile))
        {
            // The write-ahead log belongs to the database file and means
            // nothing on its own.
            foreach (var file in new[] { databaseFile, $"{databaseFile}-wal", $"{databaseFile}-shm" }
                .Where(File.Exists))
            {
                File.Delete(file);
            }

            // Backups and stored files belong to the old generation too.
            foreach (var folder in new[] { "backups", "storage" }
                .Select(folder => Path.Combine(dataPath, folder)).Where(Directory.Exists))
            {
                Directory.Delete(folder, recursive: true);
            }

            logger.LogWarning(
                "Deleted the local data of data generation {Old}: this version starts afresh at generation {New}",
                generation, DataGeneration);
        }

        // The marker is written even when there was no database to delete, so a fresh install is
        // stamped with the current generation; a newer generation's marker is left as it is.
        if (generation < DataGeneration)
        {
            File.WriteAllText(markerFile, DataGeneration.ToString());
        }
    }

    /// <summary>
    /// Copies the database file aside before pending migrations, applies them,
    /// then runs the data work some of them need.
    /// </summary>
    /// <remarks>
    /// Backups are kept only when there is an applied database to preserve,
    /// and only the most recent few of them.
    /// </remarks>
    public static async Task PrepareAsync(
        IServiceProvider services, string databasePath, ILogger logger)
    {
        await using var scope = services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<SollanexDbContext>();

        // Both lists are read before migrating; afterwards the pending list would be empty and the
        // data-work checks below would never match.
        var pending = (await db.Database.GetPendingMigrationsAsync()).ToList();
        var existing = (await db.Database.GetAppliedMigrationsAsync()).Any();
        // A brand-new database has no applied migrations and nothing worth copying, so no backup
        // is made.
        if (pending.Count > 0 && existing)
        {
            var directory = Path.GetDirectoryName(databasePath)!;
            var backups = Path.Combine(directory, "backups");
            Directory.CreateDirectory(backups);
            // The timestamp format sorts the same as text and as time, which the pruning below
            // depends on.
            var target = Path.Combine(backups, $"sollanex-{DateTime.UtcNow:yyyyMMdd-HHmmss}.db");

            // VACUUM INTO copies through the engine: it checkpoints the
            // write-ahead log and leaves a single self-contained file.
            await db.Database.ExecuteSqlAsync($"VACUUM INTO {target}");

            // Names sort newest first, so skipping three keeps the three most recent backups,
            // including the one just written.
            foreach (var stale in Directory.GetFiles(backups, "sollanex-*.db")
                .OrderDescending().Skip(BackupsKept))
            {
                File.Delete(stale);
            }

            logger.LogInformation("Backed up the database to {Backup} before applying {Count} migrations",
                target, pending.Count);
        }

        await db.Database.MigrateAsync();

        // Stored files of the removed sources go with the migration that
        // removed them.
        if (pending.Any(m => m.EndsWith("_RemoveSources", StringComparison.Ordinal)))
        {
            var storage = Path.Combine(Path.GetDirectoryName(databasePath)!, "storage");
            if (Directory.Exists(storage))
            {
                Directory.Delete(storage, recursive: true);
            }
        }

        if (pending.Any(m => m.EndsWith("_StudyHeadings", StringComparison.Ordinal)))
        {
            var kept = await AdoptHeadingsAsync(db,
                scope.ServiceProvider.GetRequiredService<TemplateLibrary>());
            if (kept > 0)
            {
                logger.LogInformation("Kept the sub-headings of {Count} started subsections as their studies' own",
                    kept);
            }
        }

        // WAL mode is set after migrating, and the pools are cleared so later connections open the
        // file fresh in that mode.
        await db.Database.ExecuteSqlRawAsync("PRAGMA journal_mode = WAL;");
        SqliteConnection.ClearAllPools();
    }

    /// <summary>
    /// Gives every templated study its own copy of the usual sub-headings of
    /// each subsection it has started, where it holds none of its own yet.
    /// </summary>
    public static async Task<int> AdoptHeadingsAsync(
        SollanexDbContext db, TemplateLibrary library)
    {
        var adopted = 0;

        // Read once: the checks below run for every subsection of every study.
        var assisted = (await db.SectionAssists.Select(a => new { a.ProjectId, a.HeadingId }).Distinct().ToListAsync())
            .ToLookup(a => a.ProjectId, a => a.HeadingId);
        // Subsections that already hold their own headings are skipped, so running this twice adds
        // nothing new.
        var held = (await db.StudyHeadings.Select(h => new { h.ProjectId, h.ParentId }).Distinct().ToListAsync())
            .ToLookup(h => h.ProjectId, h => h.ParentId);

        // Only templated studies: their usuals are locations in the template.
        var projects = await db.Projects.Where(p => p.TemplateId != null)
            .Select(p => new { p.Id, p.TemplateId }).ToListAsync();
        foreach (var project in projects)
        {
            // A study whose template is no longer in the library has no usuals to copy, so it is
            // skipped.
            if (library.Find(project.TemplateId) is not { } template)
            {
                continue;
            }

            for (var i = 0; i < template.Sections.Count; i++)
            {
                var children = template.Sections[i].Children ?? [];
                for (var j = 0; j < children.Count; j++)
                {
                    // Bookmarks are numbered from one: the second child of the first section is
                    // bookmarked as [1, 2].
                    var id = TemplateOutline.Bookmark([i + 1, j + 1]);
                    // Only subsections with usual sub-headings, none held yet, and at least one
                    // assist under this bookmark are adopted.
                    if (children[j].Usual is not { Count: > 0 } ||
                        held[project.Id].Contains(id) ||
                        !assisted[project.Id].Any(heading => heading.StartsWith(id + "_", StringComparison.Ordinal)))
                    {
                        continue;
                    }

                    db.StudyHeadings.AddRange(StudyOutlines.AsUsual(project.Id, id, children[j], DateTimeOffset.UtcNow));
                    adopted++;
                }
            }
        }

        // All additions are saved together in a single save, and the count is how many subsections
        // were adopted.
        await db.SaveChangesAsync();
        return adopted;
    }
}
