using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Sollanex.Api.Infrastructure;
using Sollanex.Api.Modules.Documents;
using Sollanex.Core.Data;
using Sollanex.Core.Domain;

namespace Sollanex.Api.Modules.Versions;

/// <summary>
/// Versions of a project's report.
///
/// This is the editor's contract, and almost every decision here is about what
/// happens when two tabs act without each other knowing. The baseline is only
/// replaced by a save. The draft is what the tab is actually holding and is
/// thrown away by discard. Every change carries the revision it was read at,
/// and a stale revision is a conflict rather than a silent last-write-wins,
/// because the document is tens of megabytes and nobody gets their work merged
/// unnoticed.
///
/// The document never travels with the version list. It travels with a save and
/// with opening a version, which is exactly when somebody is about to look at it.
/// </summary>
public static class VersionEndpoints
{
    /// <summary>The biggest single document before the ceiling is widened.</summary>
    const long MaxDocumentBytes = 100 * 1024 * 1024;

    /// <summary>The longest search text kept for a project.</summary>
    internal const int MaxSearchTextChars = 200000;

    public static IEndpointRouteBuilder MapVersionEndpoints(this IEndpointRouteBuilder app)
    {
        var versions = app.MapGroup("/api/projects/{projectId:guid}/versions").WithTags("Versions");

        versions.MapGet("/", List);
        versions.MapPost("/", Create).WithMetadata(new RequestSizeLimitAttribute(MaxDocumentBytes));
        versions.MapPost("/{versionId:guid}/open", Open);
        versions.MapPut("/{versionId:guid}/draft", KeepDraft).WithMetadata(new RequestSizeLimitAttribute(MaxDocumentBytes));
        versions.MapDelete("/{versionId:guid}/draft", Discard);
        versions.MapPost("/{versionId:guid}/save", Save).WithMetadata(new RequestSizeLimitAttribute(MaxDocumentBytes));
        versions.MapPatch("/{versionId:guid}", UpdateDetails);

        return app;
    }

    static async Task<Results<Ok<List<VersionSummary>>, NotFound>> List(Guid projectId, SollanexDbContext db, CancellationToken ct)
    {
        // A missing project is not found; a project without versions is an empty list.
        var exists = await db.Projects.AnyAsync(p => p.Id == projectId, ct);
        if (!exists)
        {
            return TypedResults.NotFound();
        }

        var summaries = await db.ReportVersions.AsNoTracking()
            .Where(v => v.ProjectId == projectId)
            .Select(v => new VersionSummary(
                v.Id,
                v.Name,
                v.Notes,
                v.Major + "." + v.Minor,
                v.SavedAt,
                v.SavedBy,
                v.DraftSfdt != null,
                v.DraftUpdatedAt))
            .ToListAsync(ct);

        // Newest first, and within the instant of a save, the higher number first.
        var ordered = summaries.OrderByDescending(v => v.SavedAt).ThenByDescending(v => Version.Parse(v.Number)).ToList();

        return TypedResults.Ok(ordered);
    }

    static async Task<Results<Ok<VersionDetail>, NotFound>> Open(Guid projectId, Guid versionId, SollanexDbContext db, CancellationToken ct)
    {
        var project = await db.Projects.FirstOrDefaultAsync(p => p.Id == projectId, ct);
        // The version is read without tracking because opening never edits it; only the project
        // row is saved here.
        var version = await db.ReportVersions.AsNoTracking()
            .FirstOrDefaultAsync(v => v.ProjectId == projectId && v.Id == versionId, ct);

        if (project is null || version is null)
        {
            return TypedResults.NotFound();
        }

        // Opening records the version as the project's open one, and only writes when it changes,
        // so opening the same version again costs no write.
        if (project.OpenVersionId != versionId)
        {
            project.OpenVersionId = versionId;
            await db.SaveChangesAsync(ct);
        }

        return TypedResults.Ok(ToDetail(version));
    }

    static async Task<Results<Ok<DraftResponse>, NotFound, Conflict<VersionConflict>>> KeepDraft(
        Guid projectId,
        Guid versionId,
        DraftRequest request,
        SollanexDbContext db,
        IUserContext user,
        TimeProvider clock,
        CancellationToken ct)
    {
        var (project, version) = await LoadAsync(db, projectId, versionId, ct);
        if (project is null || version is null)
        {
            return TypedResults.NotFound();
        }

        // The revision the client read must match exactly; a stale one is refused before anything
        // is written, so a second tab cannot overwrite a draft it never saw.
        if (version.Revision != request.Revision)
        {
            return Conflict(version);
        }

        var now = clock.GetUtcNow();
        version.DraftSfdt = request.Sfdt;
        version.DraftUpdatedAt = now;
        version.DraftUpdatedBy = user.Name;
        // Every change to the draft bumps the revision, so the tab that sent it must use the
        // returned revision next time or its following save is a conflict.
        version.Revision++;
        project.UpdatedAt = now;

        if (!await TrySaveAsync(db, ct))
        {
            // The tracker is cleared first so the reload reads the row as stored now, not the
            // edits this request just failed to write; the conflict then reports the revision the
            // other writer left.
            return Conflict(await ReloadAsync(db, versionId, ct));
        }

        return TypedResults.Ok(new DraftResponse(version.Revision, now));
    }

    static async Task<Results<Ok<VersionDetail>, NotFound, Conflict<VersionConflict>>> Discard(
        Guid projectId,
        Guid versionId,
        SollanexDbContext db,
        IUserContext user,
        TimeProvider clock,
        CancellationToken ct)
    {
        var (project, version) = await LoadAsync(db, projectId, versionId, ct);
        if (project is null || version is null)
        {
            return TypedResults.NotFound();
        }

        // Discarding when there is no draft changes nothing, writes no audit entry and leaves the
        // revision alone, so a repeated discard is harmless.
        if (version.HasDraft)
        {
            var now = clock.GetUtcNow();
            version.DraftSfdt = null;
            version.DraftUpdatedAt = null;
            version.DraftUpdatedBy = null;
            // Discard takes no revision from the client, but bumping it here makes any other tab
            // still holding the dropped draft get a conflict on its next keep or save.
            version.Revision++;
            db.Audit(user.Name, "version.changes-discarded", projectId, version.Name, now);
            if (!await TrySaveAsync(db, ct))
            {
                return Conflict(await ReloadAsync(db, versionId, ct));
            }
        }

        return TypedResults.Ok(ToDetail(version));
    }

    static async Task<Results<Ok<VersionDetail>, NotFound, Conflict<VersionConflict>>> Save(
        Guid projectId,
        Guid versionId,
        SaveRequest request,
        SollanexDbContext db,
        IUserContext user,
        TimeProvider clock,
        CancellationToken ct)
    {
        var (project, version) = await LoadAsync(db, projectId, versionId, ct);
        if (project is null || version is null)
        {
            return TypedResults.NotFound();
        }

        if (version.Revision != request.Revision)
        {
            return Conflict(version);
        }

        var now = clock.GetUtcNow();
        // The saved document replaces the baseline and the draft is cleared in the same write, so
        // a save never leaves a draft behind that would be shown instead of it.
        version.Sfdt = request.Sfdt;
        version.DraftSfdt = null;
        version.DraftUpdatedAt = null;
        version.DraftUpdatedBy = null;
        version.SavedAt = now;
        version.SavedBy = user.Name;
        version.Revision++;
        // Save requires the caller to send the text; it is clipped to the search ceiling and never
        // read back out of the document here.
        Touch(project, request.Text, now);
        db.Audit(user.Name, "version.saved", projectId, version.Name, now);

        if (!await TrySaveAsync(db, ct))
        {
            return Conflict(await ReloadAsync(db, versionId, ct));
        }

        return TypedResults.Ok(ToDetail(version));
    }

    static async Task<Results<Created<VersionDetail>, NotFound, Conflict<string>, ValidationProblem>> Create(
        Guid projectId,
        CreateVersionRequest request,
        SollanexDbContext db,
        IUserContext user,
        TimeProvider clock,
        CancellationToken ct)
    {
        // The source version must belong to the same project; a source from another project is
        // reported as not found.
        var (project, from) = await LoadAsync(db, projectId, request.FromVersionId, ct);
        if (project is null || from is null)
        {
            return TypedResults.NotFound();
        }

        // An undefined value of the kind enum, such as a raw integer the client sent, is refused
        // before any numbering is worked out.
        if (!Enum.IsDefined(request.Kind))
        {
            return Invalid("kind", "Use Revision or Milestone.");
        }

        var now = clock.GetUtcNow();
        // The next number is computed from every number the project already has, so two forks
        // started at once can arrive at the same pair; the failed save below covers that.
        var (major, minor) = VersionNumber.Next(await db.VersionNumbersAsync(projectId, ct), from.Major, request.Kind);

        // The number sequence is shared, so the name is what tells two files that
        // became the same fork apart. By default it follows the number; a name the
        // architect chose is kept, trimmed.
        var name = string.IsNullOrWhiteSpace(request.Name) ? VersionNumber.Label(major, minor) : request.Name.Trim();

        // The new file copies the employee's view rather than what is saved
        // underneath it. Otherwise Save As is a quiet undo for anybody who forked
        // halfway through a rewrite, and branching a file should never cost a save.
        var sfdt = request.Sfdt ?? from.DraftSfdt ?? from.Sfdt;

        var version = new ReportVersion
        {
            ProjectId = projectId,
            Major = major,
            Minor = minor,
            Name = name,
            Notes = string.IsNullOrWhiteSpace(request.Notes) ? null : request.Notes.Trim(),
            Sfdt = sfdt,
            BasedOnId = from.Id,
            CreatedAt = now,
            CreatedBy = user.Name,
            SavedAt = now,
            SavedBy = user.Name,
        };

        db.ReportVersions.Add(version);

        // Forking settles the source's pending changes into the new copy, so
        // coming back does not resume a draft the architect threw away by turning
        // their back on it.
        if (from.HasDraft)
        {
            // The source's revision is bumped along with clearing its draft, so a tab still
            // editing the source gets a conflict instead of quietly bringing the draft back.
            from.DraftSfdt = null;
            from.DraftUpdatedAt = null;
            from.DraftUpdatedBy = null;
            from.Revision++;
        }

        // The new version becomes the open one in the same write as its creation, so a failed save
        // leaves the open version as it was.
        project.OpenVersionId = version.Id;
        // The search text comes from the request first, then from reading the copied document, and
        // keeps the project's existing text when the document cannot be read.
        Touch(project, request.Text ?? TextOf(sfdt) ?? project.SearchText, now);
        db.Audit(user.Name, "version.created", projectId, $"{version.Name} from {from.Name}", now);

        if (!await TrySaveAsync(db, ct))
        {
            // Two people forking the same source can compute the same number. The
            // index refuses the second row rather than writing a fork twice, and
            // asking them to go again is better than inventing another number.
            return TypedResults.Conflict("Someone created a version at the same moment. Try again.");
        }

        return TypedResults.Created($"/api/projects/{projectId}/versions/{version.Id}", ToDetail(version));
    }

    static async Task<Results<Ok<VersionSummary>, NotFound, ValidationProblem>> UpdateDetails(
        Guid projectId,
        Guid versionId,
        VersionDetailsRequest request,
        SollanexDbContext db,
        IUserContext user,
        TimeProvider clock,
        CancellationToken ct)
    {
        var (project, version) = await LoadAsync(db, projectId, versionId, ct);
        if (project is null || version is null)
        {
            return TypedResults.NotFound();
        }

        // A name that is present but blank is refused; leaving the name out altogether keeps the
        // current one.
        if (request.Name is not null && string.IsNullOrWhiteSpace(request.Name))
        {
            return Invalid("name", "A version needs a name.");
        }

        // Renaming leaves the number and the search text alone: the number is the
        // fork's identity in the tree and the search text is derived from the
        // document, not from who talks about it.
        if (request.Name is not null)
        {
            version.Name = request.Name.Trim();
        }

        if (request.Notes is not null)
        {
            // Sending blank notes clears them; leaving notes out keeps them as they are.
            version.Notes = string.IsNullOrWhiteSpace(request.Notes) ? null : request.Notes.Trim();
        }

        // An audit entry is written even when nothing actually changed, since the request is
        // recorded and not compared.
        db.Audit(user.Name, "version.details", projectId, version.Name, clock.GetUtcNow());
        await db.SaveChangesAsync(ct);

        return TypedResults.Ok(new VersionSummary(
            version.Id,
            version.Name,
            version.Notes,
            version.Number,
            version.SavedAt,
            version.SavedBy,
            version.HasDraft,
            version.DraftUpdatedAt));
    }

    /// <summary>
    /// The editor is offered the draft when there is one, because that is what
    /// the office is mid-way through; the baseline is only shown after a save or
    /// when there is nothing pending.
    /// </summary>
    public static VersionDetail ToDetail(ReportVersion v) => new(
        v.Id,
        v.Name,
        v.Notes,
        v.Number,
        v.Major,
        v.Minor,
        v.DraftSfdt ?? v.Sfdt,
        v.HasDraft,
        v.Revision,
        v.SavedAt,
        v.SavedBy,
        v.DraftUpdatedAt);

    /// <summary>
    /// Reads the report's own text, for callers that have a document but no
    /// paragraphs list. Empty when there is no document, and <c>null</c> when it
    /// cannot be read, which is a shorter search index rather than a reason to
    /// refuse the save.
    /// </summary>
    static string? TextOf(string? sfdt)
    {
        if (sfdt is null)
        {
            return "";
        }

        try
        {
            return WordDocuments.GetText(sfdt);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The search index is clipped to the ceiling, so one unusually long
    /// report cannot carry the record, and stamps the change.
    /// </summary>
    static void Touch(Project project, string text, DateTimeOffset now)
    {
        // A text of exactly the ceiling length is kept whole; with a ceiling of 200000, a
        // 250000-character text keeps its first 200000 characters.
        project.SearchText = text.Length > MaxSearchTextChars
            ? text[..MaxSearchTextChars]
            : text;
        project.UpdatedAt = now;
    }

    static async Task<(Project? Project, ReportVersion? Version)> LoadAsync(
        SollanexDbContext db, Guid projectId, Guid versionId, CancellationToken ct)
    {
        var project = await db.Projects.FirstOrDefaultAsync(p => p.Id == projectId, ct);
        // The version is only looked up when the project exists, and must belong to that project,
        // so an id from another project reads as not found.
        var version = project is null
            ? null
            : await db.ReportVersions.FirstOrDefaultAsync(v => v.ProjectId == projectId && v.Id == versionId, ct);

        return (project, version);
    }

    static async Task<ReportVersion> ReloadAsync(SollanexDbContext db, Guid versionId, CancellationToken ct)
    {
        db.ChangeTracker.Clear();
        return await db.ReportVersions.AsNoTracking().FirstAsync(v => v.Id == versionId, ct);
    }

    /// <summary>
    /// A concurrency conflict and a racing-create conflict both mean
    /// <em>re-read</em>, and a server fault is not the right answer when two
    /// clients collided.
    /// </summary>
    static async Task<bool> TrySaveAsync(SollanexDbContext db, CancellationToken ct)
    {
        try
        {
            await db.SaveChangesAsync(ct);
            return true;
        }
        catch (DbUpdateException ex) when (ex is DbUpdateConcurrencyException || DbErrors.IsUniqueViolation(ex))
        {
            return false;
        }
    }

    /// <summary>
    /// The conflict carries the revision, save time and saver as they are now, so the client can
    /// tell who got there first and re-read from that revision.
    /// </summary>
    static Conflict<VersionConflict> Conflict(ReportVersion v) => TypedResults.Conflict(new VersionConflict(
        "This version was changed somewhere else. Reload to get the latest.",
        v.Revision,
        v.SavedAt,
        v.SavedBy));

    static ValidationProblem Invalid(string field, string message) => TypedResults.ValidationProblem(
        new Dictionary<string, string[]> { [field] = [message] });
}
