/*
 * Manages the notes and document descriptions of a project, checking each write against item,
 * length and file limits before saving it together with an audit entry and a fresh project
 * UpdatedAt. Every lookup goes through ItemAsync or FileAsync, which also match the project id, so
 * an id from another project behaves as missing. File bytes are kept in BriefFiles, outside the
 * database: they are written before their row is saved and deleted only after the row's removal is
 * saved. TouchAsync is the shared commit point for changes to an existing item.
 */
using Sollanex.Api.Infrastructure;
using Sollanex.Core.Data;
using Sollanex.Core.Domain;
using Microsoft.EntityFrameworkCore;

namespace Sollanex.Api.Modules.Brief;

/// <summary>
/// Additional information of the <b>current</b> document — notes and descriptions with
/// their files.
/// </summary>
public sealed class InformationStore(SollanexDbContext db, BriefFiles files, IUserContext user, TimeProvider clock)
{
    /// <summary>
    /// Checked with &gt;=, so a project that already holds 200 items refuses the next one.
    /// </summary>
    public const int MaxItems = 200;
    public const int MaxNoteLength = 100_000;
    public const int MaxDescriptionLength = 2_000;
    /// <summary>
    /// Counted against the item's loaded Files, so the 21st file is refused.
    /// </summary>
    public const int MaxFilesPerItem = 20;

    /// <summary>Adds a note or a description.</summary>
    public async Task<InformationView> AddAsync(Guid projectId, InformationKind kind, string? title, string? text, CancellationToken ct)
    {
        var project = await db.Projects.FirstOrDefaultAsync(p => p.Id == projectId, ct)
            ?? throw BriefException.NotFound("The document");
        // Guards against numeric values cast to the enum that match no defined kind.
        if (!Enum.IsDefined(kind)) throw new BriefException("Add a note or documents.");
        var (cleanTitle, cleanText) = Check(kind, title, text);

        // Count and insert are separate steps, so two requests at once can both pass the limit.
        var count = await db.BriefInformation.CountAsync(i => i.ProjectId == projectId, ct);
        if (count >= MaxItems)
            throw new BriefException($"A document can hold at most {MaxItems} pieces of additional information.");

        var now = clock.GetUtcNow();
        var item = new BriefInformation
        {
            ProjectId = projectId, Kind = kind, Title = cleanTitle, Text = cleanText,
            CreatedAt = now, CreatedBy = user.Name, UpdatedAt = now,
        };
        db.BriefInformation.Add(item);
        db.Audit(user.Name, "brief.information.added", projectId, cleanTitle, now);
        project.UpdatedAt = now;
        // One save commits the item, the audit row and the project timestamp together.
        await db.SaveChangesAsync(ct);
        return View(item);
    }

    /// <summary>Retitles an item and replaces its text; a part left out (null) stays as it is.</summary>
    public async Task<InformationView> ChangeAsync(Guid projectId, Guid informationId, string? title, string? text, CancellationToken ct)
    {
        var item = await ItemAsync(projectId, informationId, ct);
        (item.Title, item.Text) = Check(item.Kind, title ?? item.Title, text ?? item.Text);
        await TouchAsync(item, ct);
        return View(item);
    }

    /// <summary>Removes an item together with its files.</summary>
    public async Task RemoveAsync(Guid projectId, Guid informationId, CancellationToken ct)
    {
        var item = await ItemAsync(projectId, informationId, ct);
        // The ids are copied before the removal is saved, so the stored files can still be deleted
        // afterwards.
        var stored = item.Files.Select(f => f.Id).ToList();
        var now = clock.GetUtcNow();

        db.BriefInformation.Remove(item);
        db.Audit(user.Name, "brief.information.removed", projectId, item.Title, now);
        var project = await db.Projects.FirstAsync(p => p.Id == projectId, ct);
        project.UpdatedAt = now;
        await db.SaveChangesAsync(ct);
        // Files are deleted only after the save succeeds, so a failed save leaves the item and its
        // files intact.
        foreach (var fileId in stored) files.Delete(projectId, fileId);
    }

    /// <summary>Attaches a file to a <b>description</b>.</summary>
    public async Task<BriefAttachmentView> AddFileAsync(Guid projectId, Guid informationId, string? fileName, Stream content, CancellationToken ct)
    {
        var item = await ItemAsync(projectId, informationId, ct);
        // Only Documents items take files; notes are refused here.
        if (item.Kind != InformationKind.Documents) throw new BriefException("A note takes no files. Add them as documents.");
        if (item.Files.Count >= MaxFilesPerItem)
            throw new BriefException($"One piece of information can hold at most {MaxFilesPerItem} files.");

        var (name, contentType) = BriefStore.CheckFile(fileName);
        var fileId = Guid.CreateVersion7();
        // Bytes are written before any database row exists, which is why the catch below deletes
        // them if saving fails.
        var stored = await BriefStore.StoreAsync(files, projectId, fileId, content, ct);

        var now = clock.GetUtcNow();
        var file = new BriefInformationFile
        {
            Id = fileId, InformationId = item.Id, FileName = name, ContentType = contentType,
            Size = stored.Size, Sha256 = stored.Sha256, AddedAt = now, AddedBy = user.Name,
        };
        try
        {
            db.BriefInformationFiles.Add(file);
            db.Audit(user.Name, "brief.information.file.added", projectId, name, now);
            // TouchAsync performs the save that commits the file row and the audit entry.
            await TouchAsync(item, ct);
        }
        catch
        {
            files.Delete(projectId, fileId);
            throw;
        }
        return View(file);
    }

    /// <summary>A file's own metadata and stream, or <c>null</c>.</summary>
    public async Task<(BriefAttachmentView Info, Stream Stream)?> OpenFileAsync(Guid projectId, Guid fileId, CancellationToken ct)
    {
        var file = await FileAsync(projectId, fileId, ct);
        // Returns null both when the row is missing and when BriefFiles has no stream for it.
        if (file is null || files.Open(projectId, fileId) is not { } stream) return null;
        return (View(file), stream);
    }

    /// <summary>Detaches a file from a description (its only file stays — remove the item
    /// instead). False when it is gone.</summary>
    public async Task<bool> RemoveFileAsync(Guid projectId, Guid fileId, CancellationToken ct)
    {
        var file = await FileAsync(projectId, fileId, ct);
        if (file is null) return false;
        var item = await ItemAsync(projectId, file.InformationId, ct);
        // An item down to one file refuses to lose it, so documents never end up empty this way.
        if (item.Files.Count <= 1) throw new BriefException("Documents keep at least one file. Remove the whole item instead.");

        db.BriefInformationFiles.Remove(file);
        db.Audit(user.Name, "brief.information.file.removed", projectId, file.FileName, clock.GetUtcNow());
        await TouchAsync(item, ct);
        // Deleted after the save in TouchAsync, so a failed save keeps the file on disk.
        files.Delete(projectId, fileId);
        return true;
    }

    /// <summary>
    /// Loads Files as well, because the file limits and views read item.Files.
    /// </summary>
    private async Task<BriefInformation> ItemAsync(Guid projectId, Guid informationId, CancellationToken ct) =>
        await db.BriefInformation.Include(i => i.Files)
            .FirstOrDefaultAsync(i => i.Id == informationId && i.ProjectId == projectId, ct)
        ?? throw BriefException.NotFound("The information");

    private Task<BriefInformationFile?> FileAsync(Guid projectId, Guid fileId, CancellationToken ct) =>
        db.BriefInformationFiles.FirstOrDefaultAsync(
            f => f.Id == fileId && f.Information.ProjectId == projectId && f.Information.Project.Id == projectId, ct);

    /// <summary>
    /// Sets both timestamps and saves every pending change, so callers stage their adds, removals
    /// and audit rows before calling it.
    /// </summary>
    private async Task TouchAsync(BriefInformation item, CancellationToken ct)
    {
        var now = clock.GetUtcNow();
        item.UpdatedAt = now;
        var project = await db.Projects.FirstAsync(p => p.Id == item.ProjectId, ct);
        project.UpdatedAt = now;
        await db.SaveChangesAsync(ct);
    }

    private static (string Title, string Text) Check(InformationKind kind, string? title, string? text)
    {
        // Null becomes empty and surrounding spaces are cut, so "  Plan  " is stored as "Plan" and
        // "   " counts as no title.
        var cleanTitle = (title ?? "").Trim();
        var cleanText = (text ?? "").Trim();
        if (cleanTitle.Length is 0 or > BriefStore.MaxNameLength)
            throw new BriefException($"Give it a title of at most {BriefStore.MaxNameLength} characters.");
        // A description may have empty text, but a note may not.
        if (kind == InformationKind.Note && cleanText.Length == 0)
            throw new BriefException("Write the note's text.");
        // For example, a note of 2,500 characters passes, while the same text as a description
        // fails its 2,000 limit.
        var limit = kind == InformationKind.Note ? MaxNoteLength : MaxDescriptionLength;
        if (cleanText.Length > limit) throw new BriefException($"The text can be at most {limit:N0} characters.");
        return (cleanTitle, cleanText);
    }

    public static InformationView View(BriefInformation item) => new(
        item.Id, item.Kind, item.Title, item.Text,
        item.Files.OrderBy(f => f.AddedAt).ThenBy(f => f.Id).Select(View).ToList(),
        item.CreatedAt, item.CreatedBy);

    private static BriefAttachmentView View(BriefInformationFile f) =>
        new(f.Id, f.FileName, f.ContentType, f.Size, f.AddedAt);
}
