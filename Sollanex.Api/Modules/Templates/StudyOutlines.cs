using Microsoft.EntityFrameworkCore;
using Sollanex.Core.Data;
using Sollanex.Core.Domain;

namespace Sollanex.Api.Modules.Templates;

/// <summary>
/// A file's outline: the template it was built from, together with the headings the file holds of its
/// own. Reading it writes nothing.
/// </summary>
public static class StudyOutlines
{
    public static Task<List<StudyHeading>> OwnAsync(SollanexDbContext db, Guid projectId, CancellationToken ct) =>
        db.StudyHeadings.AsNoTracking().Where(h => h.ProjectId == projectId).ToListAsync(ct);

    public static async Task<StudyOutline?> LoadAsync(SollanexDbContext db, TemplateLibrary library, Guid projectId, CancellationToken ct)
    {
        var project = await db.Projects.AsNoTracking()
            .Where(p => p.Id == projectId)
            .Select(p => new { p.TemplateId })
            .FirstOrDefaultAsync(ct);
        // A null result covers both a missing project and a template the library no longer has, so
        // callers cannot tell the two apart.
        if (project is null) return null;      // the file is not there
        // A project with no template gets the empty outline rather than null.
        if (project.TemplateId is null) return StudyOutline.Empty; // it has no study yet
        var template = library.Find(project.TemplateId); // what it was built from
        if (template is null) return null;               // the library no longer has it

        // The project's own headings are read in a separate query, after the template lookup
        // succeeds.
        return TemplateOutline.Build(template, await OwnAsync(db, projectId, ct));
    }

    /// <summary>The headings a subsection usually carries: one heading per category, and the category's
    /// own headings under it.</summary>
    public static IEnumerable<StudyHeading> AsUsual(Guid projectId, string subsectionId, TemplateSection subsection, DateTimeOffset at) =>
        (subsection.Usual ?? []).SelectMany((usual, i) =>
        {
            // Category ids extend the subsection id with a 1-based index, so subsection "3_2"
            // yields "3_2_1", and its headings yield "3_2_1_1" and so on.
            var id = $"{subsectionId}_{i + 1}";
            // Each category's own row is put before its child headings, so a parent always
            // precedes its children in the sequence. A category with no headings still yields its
            // own row.
            return (usual.Usual ?? []).Select((deeper, j) => new StudyHeading
            {
                ProjectId = projectId,
                HeadingId = $"{id}_{j + 1}",
                ParentId = id,
                Position = j + 1,
                Title = deeper.Title,
                // Under the category's own name: as a bare section title two categories sharing one, as
                // the valuations' "Comparables" does, would not be told apart.
                Usual = usual.Title + TemplateSection.UsualSeparator + deeper.Title,
                At = at,
            }).Prepend(new StudyHeading
            {
                ProjectId = projectId,
                HeadingId = id,
                ParentId = subsectionId,
                Position = i + 1,
                Title = usual.Title,
                Usual = usual.Title,
                At = at,
            });
        });
}
