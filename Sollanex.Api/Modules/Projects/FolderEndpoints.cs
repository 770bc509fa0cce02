/*
 * Serves a folder list and folder creation under /api/folders. Listing counts each folder's
 * projects inside the database query, then sorts the results by name in memory, using the current
 * culture and ignoring case. Creation trims and validates the name and rejects a duplicate that
 * differs only in case. It then queues the folder and its audit entry and saves both with one
 * call. ProblemAsync lets other endpoints check an optional folder reference.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Sollanex.Api.Infrastructure;
using Sollanex.Core.Data;
using Sollanex.Core.Domain;

namespace Sollanex.Api.Modules.Projects;

/// <summary>
/// Thin controllers for the Projects module — folders. Every mutation writes an audit entry.
/// </summary>
public static class FolderEndpoints
{
    public static IEndpointRouteBuilder MapFolderEndpoints(this IEndpointRouteBuilder app)
    {
        var folders = app.MapGroup("/api/folders").WithTags("Projects");
        folders.MapGet("/", List);
        folders.MapPost("/", Create);
        return app;
    }

    static async Task<Ok<List<FolderSummary>>> List(SollanexDbContext db, CancellationToken ct)
    {
        var entries = await db.Folders.AsNoTracking()
            .Select(f => new FolderSummary(f.Id, f.Name, db.Projects.Count(p => p.FolderId == f.Id)))
            .ToListAsync(ct);
        // The sort runs after the query so that it uses the current culture's case-insensitive
        // rules rather than the database's ordering.
        return TypedResults.Ok(entries.OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase).ToList());
    }

    static async Task<Results<Created<FolderSummary>, ValidationProblem>> Create(
        CreateFolderRequest request, SollanexDbContext db, IUserContext user, TimeProvider clock, CancellationToken ct)
    {
        // A null name becomes empty and fails the next check. For example, "  Alpha " is stored as
        // "Alpha".
        var name = request.Name?.Trim() ?? "";
        if (name.Length == 0)
            return TypedResults.ValidationProblem(new Dictionary<string, string[]> { ["name"] = ["Give the project a name."] });
        if (name.Length > 200)
            return TypedResults.ValidationProblem(new Dictionary<string, string[]> { ["name"] = ["Use at most 200 characters."] });

        var lower = name.ToLower();
        // Both sides are lower-cased, so "alpha" is rejected when "Alpha" already exists.
        if (await db.Folders.AnyAsync(f => f.Name.ToLower() == lower, ct))
            return TypedResults.ValidationProblem(new Dictionary<string, string[]>
            {
                ["name"] = [$"There is already a project called “{name}”."],
            });

        var now = clock.GetUtcNow();
        var folder = new Folder { Name = name, CreatedAt = now, CreatedBy = user.Name };
        db.Folders.Add(folder);
        // The audit entry is queued before SaveChangesAsync, so the folder and its entry are saved
        // by the same call.
        db.Audit(user.Name, "folder.created", projectId: null, detail: folder.Name, now);
        await db.SaveChangesAsync(ct);

        // The project count is 0 because a newly created folder holds no projects.
        return TypedResults.Created($"/api/folders/{folder.Id}", new FolderSummary(folder.Id, folder.Name, 0));
    }

    /// <summary>Null when no folder is named or the named folder exists; otherwise the message to show.</summary>
    internal static async Task<string?> ProblemAsync(SollanexDbContext db, Guid? folderId, CancellationToken ct)
    {
        // A null folderId skips the query and yields null.
        if (folderId is { } id && !await db.Folders.AnyAsync(f => f.Id == id, ct))
            return "That project no longer exists. Choose another.";
        return null;
    }
}
