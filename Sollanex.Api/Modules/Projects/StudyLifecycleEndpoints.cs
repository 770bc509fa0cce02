/*
 * Exposes HTTP endpoints under /api/projects that edit a study, soft-delete it, list soft-deleted
 * studies, restore one and purge one permanently. A soft delete only stamps DeletedAt and
 * DeletedBy. Restore clears both stamps. A permanent purge is allowed only on a study that already
 * has DeletedAt set, so deletion always passes through the recently deleted stage first. Each
 * change calls db.Audit before SaveChangesAsync, so anything it stages is written in the same
 * save.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Sollanex.Api.Infrastructure;
using Sollanex.Core.Data;
using Sollanex.Core.Domain;

namespace Sollanex.Api.Modules.Projects;

/// <summary>
/// Editing and deletion of an existing study.
/// </summary>
public static class StudyLifecycleEndpoints
{
    public static IEndpointRouteBuilder MapStudyLifecycleEndpoints(this IEndpointRouteBuilder app)
    {
        var studies = app.MapGroup("/api/projects").WithTags("Projects");

        studies.MapPatch("/{id:guid}", UpdateDetails);
        studies.MapDelete("/{id:guid}", MoveToRecentlyDeleted);
        studies.MapGet("/deleted", ListDeleted);
        studies.MapPost("/{id:guid}/restore", Restore);
        studies.MapDelete("/{id:guid}/permanent", DeleteNow);

        return app;
    }

    static async Task<Results<Ok<ProjectSummary>, NotFound, ValidationProblem>> UpdateDetails(
        Guid id, StudyDetailsRequest request, SollanexDbContext db, IUserContext user, TimeProvider clock,
        CancellationToken ct)
    {
        var project = await db.Projects.FirstOrDefaultAsync(p => p.Id == id, ct);
        if (project is null) return TypedResults.NotFound();

        // Name and folder problems are merged into one dictionary, so the client sees every error
        // at once and the entity is left untouched on any failure.
        var errors = StudyDetails.Problems(request.Name);
        var folderProblem = await FolderEndpoints.ProblemAsync(db, request.FolderId, ct);
        if (folderProblem is not null) errors["folderId"] = [folderProblem];
        if (errors.Count > 0) return TypedResults.ValidationProblem(errors);

        var now = clock.GetUtcNow();
        project.Name = request.Name.Trim();
        // A null Client is stored as an empty string rather than null.
        project.Client = request.Client?.Trim() ?? "";
        project.FolderId = request.FolderId;
        project.UpdatedAt = now;

        db.Audit(user.Name, "project.details", id, project.Name, now);
        await db.SaveChangesAsync(ct);

        // The summary is queried again after saving, so it reflects the persisted values rather
        // than the in-memory entity.
        return TypedResults.Ok(await ProjectEndpoints.Summaries(db, db.Projects.Where(p => p.Id == id)).FirstAsync(ct));
    }

    static async Task<Results<NoContent, NotFound>> MoveToRecentlyDeleted(
        Guid id, SollanexDbContext db, IUserContext user, TimeProvider clock, CancellationToken ct)
    {
        var project = await db.Projects.FirstOrDefaultAsync(p => p.Id == id, ct);
        if (project is null) return TypedResults.NotFound();

        var now = clock.GetUtcNow();
        project.DeletedAt = now;
        project.DeletedBy = user.Name;

        db.Audit(user.Name, "project.deleted", id, project.Name, now);
        await db.SaveChangesAsync(ct);

        return TypedResults.NoContent();
    }

    static async Task<Ok<List<DeletedStudy>>> ListDeleted(SollanexDbContext db, CancellationToken ct)
    {
        // IgnoreQueryFilters makes rows that global query filters would exclude reachable, and the
        // DeletedAt check keeps only soft-deleted ones.
        var deleted = db.Projects.IgnoreQueryFilters().AsNoTracking().Where(p => p.DeletedAt != null);

        var rows = await deleted
            .Select(p => new
            {
                p.Id, p.Name, p.Client, DeletedAt = p.DeletedAt!.Value, p.DeletedBy,
                Version = db.ReportVersions.Where(v => v.ProjectId == p.Id)
                    .OrderByDescending(v => v.SavedAt).Select(v => v.Name).FirstOrDefault()
            })
            .ToListAsync(ct);

        // Ordering and the PurgeAt call run in memory after materialization, so
        // StudyRetention.PurgeAt never has to be translated to SQL.
        return TypedResults.Ok(rows
            .OrderByDescending(d => d.DeletedAt)
            .Select(d => new DeletedStudy(
                d.Id, d.Name, d.Client, d.Version, d.DeletedAt, d.DeletedBy,
                StudyRetention.PurgeAt(d.DeletedAt)))
            .ToList());
    }

    static async Task<Results<Ok<ProjectSummary>, NotFound>> Restore(
        Guid id, SollanexDbContext db, IUserContext user, TimeProvider clock, CancellationToken ct)
    {
        // The DeletedAt condition means restoring a study that isn't deleted returns 404 rather
        // than succeeding silently.
        var project = await db.Projects.IgnoreQueryFilters().FirstOrDefaultAsync(p => p.Id == id && p.DeletedAt != null, ct);
        if (project is null) return TypedResults.NotFound();

        var now = clock.GetUtcNow();
        project.DeletedAt = null;
        project.DeletedBy = null;

        db.Audit(user.Name, "project.restored", id, project.Name, now);
        await db.SaveChangesAsync(ct);

        return TypedResults.Ok(await ProjectEndpoints.Summaries(db, db.Projects.Where(p => p.Id == id)).FirstAsync(ct));
    }

    static async Task<Results<NoContent, NotFound, Conflict<string>>> DeleteNow(
        Guid id, SollanexDbContext db, StudyPurge purge, IUserContext user, CancellationToken ct)
    {
        // No tracking is needed because this method never changes the entity; the purge service
        // does the removal.
        var project = await db.Projects.IgnoreQueryFilters().AsNoTracking().FirstOrDefaultAsync(p => p.Id == id, ct);
        if (project is null) return TypedResults.NotFound();

        // Example: calling this on a live study returns 409 and deletes nothing.
        if (project.DeletedAt is null)
            return TypedResults.Conflict("Delete the document first; it can then be deleted for good from Recently Deleted.");

        await purge.PurgeAsync([id], user.Name, ct);
        return TypedResults.NoContent();
    }
}
