using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Sollanex.Api.Infrastructure;
using Sollanex.Api.Modules.Documents;
using Sollanex.Api.Modules.Templates;
using Sollanex.Core.Data;
using Sollanex.Core.Domain;
using Sollanex.Core.Search;

namespace Sollanex.Api.Modules.Projects;

/// <summary>
/// Maps the project list, single-project lookup and creation under /api/projects; the id route only
/// matches a well-formed GUID, so anything else never reaches Get.
/// </summary>
public static class ProjectEndpoints
{
    public static IEndpointRouteBuilder MapProjectEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/projects").WithTags("Projects");

        group.MapGet("/", List);
        group.MapGet("/{id:guid}", Get);
        group.MapPost("/", Create);

        return app;
    }

    private static async Task<Results<Ok<ProjectSearchResult>, ValidationProblem>> List(
        string? q, int? limit, ProjectSearch search, CancellationToken ct)
    {
        var problems = new Dictionary<string, string[]>();
        // Requests over the limits are turned away as a whole rather than trimmed, so the caller
        // learns why nothing came back.
        if (q?.Length > SearchText.MaxQueryLength) problems["q"] = [$"Search text can be at most {SearchText.MaxQueryLength} characters."];
        // A missing limit is allowed and defaults to 60 below; zero or negative counts are
        // rejected, not treated as "all".
        if (limit is < 1 or > 100) problems["limit"] = ["Use a limit between 1 and 100."];

        return problems.Count > 0
            ? TypedResults.ValidationProblem(problems)
            : TypedResults.Ok(await search.SearchAsync(q, limit ?? 60, ct));
    }

    private static async Task<Results<Ok<ProjectSummary>, NotFound>> Get(
        Guid id, SollanexDbContext db, CancellationToken ct)
    {
        // The same projection the list uses, so one project is served in exactly the shape it has
        // in the tree; no row means 404, not an empty summary.
        var found = await Summaries(db, db.Projects.Where(p => p.Id == id)).FirstOrDefaultAsync(ct);
        return found is null ? TypedResults.NotFound() : TypedResults.Ok(found);
    }

    /// <summary>
    /// Creates the project together with its first report: the copy of the chosen template,
    /// saved as version 1.0, open. Both land in one save, so a project never exists without a
    /// report for it, and a report never exists without the project.
    /// </summary>
    private static async Task<Results<Created<ProjectSummary>, ValidationProblem>> Create(
        CreateProjectRequest request, SollanexDbContext db, IUserContext user,
        TemplateLibrary templates, TimeProvider clock, CancellationToken ct)
    {
        var problems = StudyDetails.Problems(request.Name);

        // A blank id simply means "no template" — the first version is then an empty document.
        // An id that names nothing we know is a mistake worth saying so about. The bundled
        // templates aren't rows (they are the application's, not someone's), so the library is
        // consulted first; only a template someone actually saved — or the study reports a
        // project was opened on, which live in the same table — is looked for in the database.
        var template = string.IsNullOrWhiteSpace(request.TemplateId)
            ? null
            : templates.Find(request.TemplateId);
        // The database is only asked when the id was given and the bundled library didn't know it,
        // so an application template always wins over a saved one with the same id.
        var own = template is null && !string.IsNullOrWhiteSpace(request.TemplateId)
            ? await OwnTemplateEndpoints.FindAsync(db, request.TemplateId!, ct)
            : null;
        if (!string.IsNullOrWhiteSpace(request.TemplateId) && template is null && own is null)
            problems["templateId"] = ["That template isn't in this copy of the app. Choose another, or Blank Document."];

        // The destination, if one was named, must be somewhere to put it and not a trash can.
        var folderProblem = await FolderEndpoints.ProblemAsync(db, request.FolderId, ct);
        if (folderProblem is not null) problems["folderId"] = [folderProblem];

        // Every problem is gathered before this point, so a request with a bad name, template and
        // folder reports all three at once.
        if (problems.Count > 0) return TypedResults.ValidationProblem(problems);

        var at = clock.GetUtcNow();

        var project = new Project
        {
            Name     = request.Name.Trim(),
            Client   = request.Client?.Trim() ?? "",
            TemplateId = template?.Id ?? own?.TemplateId,
            FolderId = request.FolderId,
            CreatedAt = at,
            UpdatedAt = at,
        };

        // An application template is fully built into a document here, because it can be
        // built: its wording refers to the project's own name, client, month and thresholds,
        // which the editor couldn't supply at this point.
        //
        // Someone else's template carries no such wording, so it's copied as is — the
        // conductor fills their sentences in, on the report, exactly as if they'd saved them.
        // Either way the searchable text comes from the same finished output the editor's own
        // saves use, so a fresh project is findable from its first moment.
        string? sfdt = null;
        if (template is not null)
        {
            // The month comes from the server's local clock reading of the creation instant, so
            // near a month boundary it can differ from the UTC month stored as CreatedAt.
            var (builtSfdt, searchText) = StudyDocument.Build(template, new StudyInfo(
                project.Name, project.Client, DateOnly.FromDateTime(at.LocalDateTime)));
            sfdt = builtSfdt;
            project.SearchText = searchText;
        }
        else if (own is not null)
        {
            sfdt = own.Sfdt;
            var ownText = WordDocuments.GetText(own.Sfdt);
            // The search text is capped at 200000 characters; a longer saved document is still
            // copied whole, only its searchable text is cut.
            project.SearchText = ownText.Length > DocumentSearchText.MaxChars
                ? ownText[..DocumentSearchText.MaxChars]
                : ownText;
        }

        var templateName = template?.Name ?? own?.Name;
        var first = new ReportVersion
        {
            ProjectId = project.Id,
            Major = 1,
            Minor = 0,
            Name = VersionNumber.Label(1, 0),
            // A project's first version has no predecessor to describe differences from;
            // the bootstrap is itself the statement of what this study reports.
            Notes    = templateName is not null
                ? $"Created from the {templateName} template"
                : "Created as a blank document",
            Sfdt = sfdt,
            CreatedAt = at, CreatedBy = user.Name,
            SavedAt   = at, SavedBy   = user.Name,
        };

        // The first version is the open one from the start, so a project never exists without
        // an open version of its report.
        project.OpenVersionId = first.Id;

        db.Projects.Add(project);
        db.ReportVersions.Add(first);
        db.Audit(user.Name, "project.created", project.Id, project.Name, at);

        await db.SaveChangesAsync(ct);

        // Built from the in-memory objects rather than re-queried; it matches what Summaries would
        // return, since the only version is the one just saved.
        var summary = new ProjectSummary(
            project.Id, project.Name, project.Client, project.TemplateId, project.FolderId,
            project.UpdatedAt, first.Name, first.SavedBy);

        return TypedResults.Created($"/api/projects/{project.Id}", summary);
    }

    /// <summary>The shape every project is served in, in and out of the tree.</summary>
    internal static IQueryable<ProjectSummary> Summaries(SollanexDbContext db, IQueryable<Project> projects) =>
        projects.Select(p => new ProjectSummary(
            p.Id,
            p.Name,
            p.Client,
            p.TemplateId,
            p.FolderId,
            p.UpdatedAt,
            db.ReportVersions.Where(v => v.ProjectId == p.Id).OrderByDescending(v => v.SavedAt).Select(v => v.Name).FirstOrDefault(),
            db.ReportVersions.Where(v => v.ProjectId == p.Id).OrderByDescending(v => v.SavedAt).Select(v => v.SavedBy).FirstOrDefault()));
}
