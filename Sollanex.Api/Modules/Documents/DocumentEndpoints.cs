using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Sollanex.Api.Modules.Versions;
using Sollanex.Core.Data;
using Sollanex.Core.Domain;

namespace Sollanex.Api.Modules.Documents;

/// <summary>
/// The live document model behind the editor — where the writing happens.
///
/// The report studio has to know which project it is showing and at which
/// version. This is the small read endpoint that gives it both: the
/// project's name and client for the header, and the version it should
/// open at — the one explicitly opened, or, lacking that, the most
/// recently saved.
///
/// Read-only by design: nothing here writes the document.
/// </summary>
public static class DocumentEndpoints
{
    public static IEndpointRouteBuilder MapDocumentEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/projects/{projectId:guid}/document")
            .WithTags("Documents");

        group.MapGet("/", Get);

        return app;
    }

    private static async Task<Results<Ok<ReportWorkspace>, NotFound>> Get(
        Guid projectId, SollanexDbContext db, CancellationToken ct)
    {
        // AsNoTracking suits this read-only path, since nothing loaded here is ever saved back.
        var project = await db.Projects.AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == projectId, ct);
        if (project is null) return TypedResults.NotFound();

        // Every version of the project is loaded so the opened one can be matched by id and,
        // failing that, the newest picked in memory; the load grows with the version count.
        var versions = await db.ReportVersions.AsNoTracking()
            .Where(v => v.ProjectId == projectId)
            .ToListAsync(ct);

        // Prefer the version the user had open; fall back to the latest save.
        var version = versions.FirstOrDefault(v => v.Id == project.OpenVersionId)
                   ?? versions.OrderByDescending(v => v.SavedAt).FirstOrDefault();

        // A project with no saved versions answers 404 just like a missing project, so a caller
        // cannot tell the two apart from the status alone.
        return version is null
            ? TypedResults.NotFound()
            : TypedResults.Ok(new ReportWorkspace(
                projectId, project.Name, project.Client, VersionEndpoints.ToDetail(version)));
    }
}

public sealed record ReportWorkspace(
    Guid ProjectId, string Name, string Client, VersionDetail Version);
