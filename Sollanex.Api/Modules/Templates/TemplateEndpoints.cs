/*
 * Serves the template catalogue over HTTP by merging the built-in templates from TemplateLibrary
 * with own templates stored in the database. The list puts built-ins first, then own summaries.
 * Lookup by id tries the library before the database, so a built-in id shadows an own template
 * with the same id. Deletion is handed to OwnTemplateEndpoints.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Sollanex.Core.Data;

namespace Sollanex.Api.Modules.Templates;

public static class TemplateEndpoints
{
    public static IEndpointRouteBuilder MapTemplateEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/templates").WithTags("Templates");

        group.MapGet("/", async (TemplateLibrary library, SollanexDbContext db, CancellationToken ct) =>
        {
            IEnumerable<TemplateSummary> built = library.All.Select(Summarize);
            var own = await OwnTemplateEndpoints.SummariesAsync(db, ct);
            return TypedResults.Ok(built.Concat(own).ToList());
        });

        group.MapGet("/{id}", async Task<Results<Ok<StudyTemplate>, Ok<OwnTemplateDetail>, NotFound>>
            (string id, TemplateLibrary library, SollanexDbContext db, CancellationToken ct) =>
        {
            if (library.Find(id) is { } template) return TypedResults.Ok(template);
            var own = await OwnTemplateEndpoints.FindAsync(db, id, ct);
            return own is null ? TypedResults.NotFound() : TypedResults.Ok(OwnTemplateEndpoints.Detail(own));
        });

        group.MapDelete("/{id}", OwnTemplateEndpoints.DeleteAsync);

        app.MapGet("/api/projects/{projectId:guid}/outline", async Task<Results<Ok<StudyOutline>, NotFound>> (
                Guid projectId, SollanexDbContext db, TemplateLibrary library, CancellationToken ct) =>
            {
                // The existence check comes first so that an unknown project gives 404, while a
                // known project with no stored outline gets StudyOutline.Empty.
                if (!await db.Projects.AnyAsync(p => p.Id == projectId, ct)) return TypedResults.NotFound();
                return TypedResults.Ok(await StudyOutlines.LoadAsync(db, library, projectId, ct) ?? StudyOutline.Empty);
            })
            .WithTags("Templates");

        return app;
    }

    /// <summary>
    /// Nested children count too, so one section with two children adds three.
    /// </summary>
    private static TemplateSummary Summarize(StudyTemplate t) => new(
        t.Id, t.Name, t.NameAr, t.Group, t.Description, TemplateLibrary.CountSections(t.Sections));
}
