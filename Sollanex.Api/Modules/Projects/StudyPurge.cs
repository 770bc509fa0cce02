using Microsoft.EntityFrameworkCore;
using Sollanex.Api.Modules.Brief;
using Sollanex.Core.Data;
using Sollanex.Core.Domain;

namespace Sollanex.Api.Modules.Projects;

/// <summary>
/// Permanently removes studies that are already deleted: writes each one in the activity log,
/// removes it from the database, and then deletes the project's stored files.
/// </summary>
public sealed class StudyPurge(SollanexDbContext db, BriefFiles briefFiles, TimeProvider clock)
{
    /// <summary>
    /// Removes the given studies that are marked deleted, in one save. Returns how many were
    /// found and removed.
    /// </summary>
    public async Task<int> PurgeAsync(IReadOnlyCollection<Guid> projectIds, string by, CancellationToken ct)
    {
        // An empty list returns 0 straight away, with no query and no save.
        if (projectIds.Count == 0)
        {
            return 0;
        }

        // Only studies that are already in Recently Deleted are purged.
        var projects = await db.Projects
            .IgnoreQueryFilters()
            .Where(p => projectIds.Contains(p.Id) && p.DeletedAt != null)
            .ToListAsync(ct);

        // One timestamp is shared by every log entry in this purge.
        var now = clock.GetUtcNow();
        foreach (var project in projects)
        {
            // The log entry is added to the same save as the removal, so both are kept or neither
            // is.
            db.Audit(by, "project.purged", project.Id, project.Name, now);
            db.Projects.Remove(project);
        }

        await db.SaveChangesAsync(ct);

        // The files go once the rows are gone.
        foreach (var project in projects)
        {
            // Files are deleted only after the save succeeds, so a failed save leaves them in
            // place.
            briefFiles.DeleteAll(project.Id);
        }

        return projects.Count;
    }
}
