/*
 * Keeps the brief of a document: entries made on its template's sections, the answers to their
 * questions and the files attached to them, with rows in the database and file bytes on disk in
 * one folder per project. BriefFiles writes an upload to a ".part" file while counting and hashing
 * it, then moves it into place. BriefStore checks the file's name and type, stores the bytes, then
 * adds the row, and deletes the bytes again if saving the row fails. Removals go the other way:
 * the rows are saved first and the stored files are deleted after. Each change records an audit
 * entry and stamps the project's UpdatedAt in the same save.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Sollanex.Api.Infrastructure;
using Sollanex.Api.Modules.Reference;
using Sollanex.Api.Modules.Templates;
using Sollanex.Core.Data;
using Sollanex.Core.Domain;

namespace Sollanex.Api.Modules.Brief;

/// <summary>Size and SHA-256 hash of a saved file.</summary>
public sealed record StoredFile(long Size, string Sha256);

/// <summary>
/// The limit is shown in whole megabytes by integer division: 52,428,800 / 1024 / 1024 gives 50, so
/// the message says "50 MB".
/// </summary>
public sealed class FileTooLargeException(long limit) : Exception($"A file can be at most {limit / 1024 / 1024} MB.");

/// <summary>
/// Under the root, each project gets a folder named by its id in "N" form (32 hex digits, no
/// hyphens), and each file inside is named by its attachment id with no extension.
/// </summary>
public sealed class BriefFiles(string root)
{
    /// <summary>
    /// The L suffix keeps the product a long; 50 × 1024 × 1024 = 52,428,800 bytes.
    /// </summary>
    public const long MaxFileSize = 50L * 1024 * 1024;

    public static BriefFiles In(string dataPath) => new(Path.Combine(dataPath, "storage", "briefs"));

    string Folder(Guid projectId) => Path.Combine(root, projectId.ToString("N"));

    string PathOf(Guid projectId, Guid attachmentId) => Path.Combine(Folder(projectId), attachmentId.ToString("N"));

    public async Task<StoredFile> SaveAsync(Guid projectId, Guid attachmentId, Stream content, CancellationToken ct)
    {
        // CreateDirectory does nothing when the folder already exists, so every save can call it.
        Directory.CreateDirectory(Folder(projectId));
        var target = PathOf(projectId, attachmentId);
        // Writing to a side file means a failed or cancelled upload never leaves partial bytes
        // under the real name, and a file already at the target stays as it was until the move.
        var partial = target + ".part";

        try
        {
            long size = 0;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var file = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 80 * 1024, useAsync: true))
            {
                var buffer = new byte[80 * 1024];
                int read;
                while ((read = await content.ReadAsync(buffer, ct)) > 0)
                {
                    size += read;
                    // The size includes the current read and is checked before those bytes are
                    // written: a stream of exactly 52,428,800 bytes passes, and one more byte
                    // throws with nothing further written.
                    if (size > MaxFileSize) throw new FileTooLargeException(MaxFileSize);
                    hash.AppendData(buffer, 0, read);
                    await file.WriteAsync(buffer.AsMemory(0, read), ct);
                }
                await file.FlushAsync(ct);
            }

            // The using block above has already closed the stream; overwrite replaces a file
            // already stored under the same id.
            File.Move(partial, target, overwrite: true);
            // The SHA-256 digest is 32 bytes, so this gives 64 lowercase hex characters.
            return new StoredFile(size, Convert.ToHexStringLower(hash.GetHashAndReset()));
        }
        catch
        {
            // This runs for any failure, including cancellation and the size limit; the exception
            // is rethrown unchanged after the side file is removed.
            File.Delete(partial);
            throw;
        }
    }

    /// <summary>
    /// Returns null when no file is stored; otherwise the caller owns the stream and must dispose
    /// it, and FileShare.Read lets other readers open it at the same time.
    /// </summary>
    public Stream? Open(Guid projectId, Guid attachmentId)
    {
        var path = PathOf(projectId, attachmentId);
        return File.Exists(path) ? new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 80 * 1024, useAsync: true) : null;
    }

    public void Delete(Guid projectId, Guid attachmentId) => File.Delete(PathOf(projectId, attachmentId));

    public void DeleteAll(Guid projectId)
    {
        // The recursive delete also takes any ".part" files left in the project's folder.
        if (Directory.Exists(Folder(projectId))) Directory.Delete(Folder(projectId), recursive: true);
    }
}

/// <summary>
/// The brief of the <b>current</b> document: the entries made on the template's brief sections,
/// their answers and the files attached to them.
/// </summary>
public sealed class BriefStore(SollanexDbContext db, BriefFiles files, TemplateLibrary library, SaudiCities cities,
    IUserContext user, TimeProvider clock)
{
    public const int MaxNameLength = 200;

    /// <summary>The files a brief takes — what the assistant can read: documents, images and emails.</summary>
    private static readonly Dictionary<string, string> Types = new(StringComparer.OrdinalIgnoreCase)
    {
        [".pdf"] = "application/pdf", [".doc"] = "application/msword",
        [".docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        [".rtf"] = "application/rtf", [".ppt"] = "application/vnd.ms-powerpoint",
        [".pptx"] = "application/vnd.openxmlformats-officedocument.presentationml.presentation",
        [".xls"] = "application/vnd.ms-excel",
        [".xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        [".csv"] = "text/csv", [".txt"] = "text/plain", [".eml"] = "message/rfc822",
        [".png"] = "image/png", [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".gif"] = "image/gif", [".webp"] = "image/webp",
    };

    /// <summary>The template's sections with every entry, answer and file, or <c>null</c> for an unknown document.</summary>
    public async Task<StudyBrief?> ReadAsync(Guid projectId, CancellationToken ct)
    {
        // This is a read only, so nothing is tracked.
        var project = await db.Projects.AsNoTracking().FirstOrDefaultAsync(p => p.Id == projectId, ct);
        if (project is null) return null;

        // The split query loads answers and attachments in separate queries rather than one joined
        // result. Ordering by CreatedAt then Id keeps the order stable when two entries share a
        // timestamp.
        var entries = await db.BriefEntries.AsNoTracking().Where(e => e.ProjectId == projectId)
            .Include(e => e.Answers).Include(e => e.Attachments).AsSplitQuery()
            .OrderBy(e => e.CreatedAt).ThenBy(e => e.Id).ToListAsync(ct);
        var information = await db.BriefInformation.AsNoTracking().Where(i => i.ProjectId == projectId)
            .Include(i => i.Files).OrderBy(i => i.CreatedAt).ThenBy(i => i.Id).ToListAsync(ct);
        return new StudyBrief(Sections(project), entries.Select(View).ToList(), information.Select(InformationStore.View).ToList());
    }

    /// <summary>Starts an entry on a section; a section without a repeat holds one.</summary>
    public async Task<BriefEntryView> AddEntryAsync(Guid projectId, string sectionId, CancellationToken ct)
    {
        // The project is tracked here, so setting UpdatedAt below is saved with the new entry.
        var project = await ProjectAsync(projectId, ct);
        var section = Sections(project).FirstOrDefault(s => s.Id == sectionId) ?? throw BriefException.NotFound("The section");
        // A section whose Repeat is null takes one entry per document; a second add on it is
        // refused.
        if (section.Repeat is null && await db.BriefEntries.AnyAsync(e => e.ProjectId == projectId && e.SectionId == sectionId, ct))
            throw new BriefException($"“{section.Title}” is answered once.");

        var now = clock.GetUtcNow();
        var entry = new BriefEntry { ProjectId = projectId, SectionId = sectionId, CreatedAt = now };
        db.BriefEntries.Add(entry);
        db.Audit(user.Name, "brief.entry.added", projectId, section.Title, now);
        project.UpdatedAt = now;
        await db.SaveChangesAsync(ct);
        return View(entry);
    }

    public async Task<BriefEntryView> RenameEntryAsync(Guid projectId, Guid entryId, string? name, CancellationToken ct)
    {
        var entry = await EntryAsync(projectId, entryId, ct);
        // A null name becomes empty, and the name is trimmed before the length check, so
        // surrounding spaces don't count. An empty name is accepted.
        var clean = (name ?? "").Trim();
        if (clean.Length > MaxNameLength) throw new BriefException($"Give it a name of at most {MaxNameLength} characters.");
        entry.Name = clean;
        db.Audit(user.Name, "brief.entry.renamed", projectId, clean, clock.GetUtcNow());
        await TouchAsync(projectId, ct);
        return View(entry);
    }

    /// <summary>Removes an entry with its answers and the files attached to them.</summary>
    public async Task RemoveEntryAsync(Guid projectId, Guid entryId, CancellationToken ct)
    {
        var entry = await EntryAsync(projectId, entryId, ct);
        // The ids are read from the loaded attachments before the removal is saved, so the files
        // can still be found afterwards.
        var stored = entry.Attachments.Select(a => a.Id).ToList();
        db.BriefEntries.Remove(entry);
        db.Audit(user.Name, "brief.entry.removed", projectId, entry.Name, clock.GetUtcNow());
        await TouchAsync(projectId, ct);
        // As in InformationStore: the stored files go only once the rows are gone.
        foreach (var id in stored) files.Delete(projectId, id);
    }

    /// <summary>
    /// Writes the answer to one question of the entry's section: the text of a text question, or the
    /// cities of a cities question, each recorded under its canonical name.
    /// </summary>
    public async Task<BriefAnswerView> AnswerAsync(Guid projectId, Guid entryId, string questionId, string? text,
        IReadOnlyList<string>? picked, CancellationToken ct)
    {
        var entry = await EntryAsync(projectId, entryId, ct);
        var question = await QuestionAsync(projectId, entry, questionId, ct);
        var answerCities = new List<string>();
        if (question.Kind == BriefQuestion.Cities)
        {
            // A null list clears the cities. Each name is mapped to its canonical form and any
            // name not in the list fails the whole call; two spellings of one city are stored
            // once, in the order first picked.
            foreach (var name in picked ?? [])
            {
                var city = cities.Canonical(name) ?? throw new BriefException($"“{name}” isn't a city in the list.");
                if (!answerCities.Contains(city)) answerCities.Add(city);
            }
        }

        var now = clock.GetUtcNow();
        // Only answers loaded with the entry are searched, so each question keeps at most one
        // answer on an entry.
        var answer = entry.Answers.FirstOrDefault(a => a.QuestionId == questionId);
        if (answer is null)
        {
            answer = new BriefAnswer { EntryId = entry.Id, QuestionId = questionId, UpdatedBy = user.Name };
            // Added through its set: its id is already set, so found only on the entry's list it
            // would be taken for a stored row and updated.
            db.BriefAnswers.Add(answer);
        }
        // A cities question stores empty text, and any other question stores an empty city list,
        // since answerCities is filled only for cities questions.
        answer.Text = question.Kind == BriefQuestion.Cities ? "" : (text ?? "").Trim();
        answer.Cities = answerCities;
        answer.UpdatedAt = now;
        answer.UpdatedBy = user.Name;
        db.Audit(user.Name, "brief.answered", projectId, question.Question, now);
        await TouchAsync(projectId, ct);
        return View(entry, questionId);
    }

    public async Task<BriefAttachmentView> AttachAsync(Guid projectId, Guid entryId, string questionId, string? fileName,
        Stream content, CancellationToken ct)
    {
        var entry = await EntryAsync(projectId, entryId, ct);
        // Only checks that the question belongs to the entry's section; the result itself is not
        // needed.
        await QuestionAsync(projectId, entry, questionId, ct);
        // The name and type are checked before any bytes are written, so a refused file never
        // reaches the disk.
        var (name, contentType) = CheckFile(fileName);
        // A version 7 Guid is time-ordered, so ordering attachments by id follows the order they
        // were added.
        var id = Guid.CreateVersion7();
        var stored = await StoreAsync(files, projectId, id, content, ct);

        var attachment = new BriefAttachment
        {
            Id = id, EntryId = entry.Id, QuestionId = questionId, FileName = name, ContentType = contentType,
            Size = stored.Size, Sha256 = stored.Sha256, AddedAt = clock.GetUtcNow(), AddedBy = user.Name,
        };
        // If the row can't be saved, the bytes already stored under this id are deleted, so no
        // file is left without a row.
        try
        {
            db.BriefAttachments.Add(attachment);
            db.Audit(user.Name, "brief.attachment.added", projectId, name, attachment.AddedAt);
            await TouchAsync(projectId, ct);
        }
        catch
        {
            files.Delete(projectId, id);
            throw;
        }
        return View(attachment);
    }

    /// <summary>An attachment's own metadata and stream, or <c>null</c>.</summary>
    public async Task<(BriefAttachmentView Info, Stream Stream)?> OpenAsync(Guid projectId, Guid attachmentId, CancellationToken ct)
    {
        var attachment = await AttachmentAsync(projectId, attachmentId, ct);
        // Null both when no attachment of this project has the id and when its row exists but the
        // stored file is missing.
        if (attachment is null || files.Open(projectId, attachmentId) is not { } stream) return null;
        return (View(attachment), stream);
    }

    /// <summary>False when it is gone.</summary>
    public async Task<bool> RemoveAttachmentAsync(Guid projectId, Guid attachmentId, CancellationToken ct)
    {
        var attachment = await AttachmentAsync(projectId, attachmentId, ct);
        if (attachment is null) return false;
        // The row goes first; if the save throws, the file is still on disk and the attachment
        // remains whole.
        db.BriefAttachments.Remove(attachment);
        db.Audit(user.Name, "brief.attachment.removed", projectId, attachment.FileName, clock.GetUtcNow());
        await TouchAsync(projectId, ct);
        files.Delete(projectId, attachmentId);
        return true;
    }

    /// <summary>The file's own name, and its media type, for a file of a type the brief takes.</summary>
    public static (string Name, string ContentType) CheckFile(string? fileName)
    {
        // Only the last part of the path is kept, so "../report.pdf" becomes "report.pdf"; the
        // length is checked after trimming and stripping.
        var name = Path.GetFileName((fileName ?? "").Trim());
        if (name.Length is 0 or > 255) throw new BriefException("Give the file a name of at most 255 characters.");
        // The extension includes its dot and the table ignores case, so "SCAN.PDF" matches ".pdf".
        if (!Types.TryGetValue(Path.GetExtension(name), out var contentType))
            throw new BriefException($"{Path.GetExtension(name)} files can't be added. Add documents, images or emails ({string.Join(", ", Types.Keys)}).");
        return (name, contentType);
    }

    /// <summary>Stores the content; a file over the size limit becomes the brief's own error.</summary>
    public static async Task<StoredFile> StoreAsync(BriefFiles files, Guid projectId, Guid fileId, Stream content, CancellationToken ct)
    {
        // Both ways a file can exceed the limit become a BriefException with the same text.
        try
        {
            return await files.SaveAsync(projectId, fileId, content, ct);
        }
        catch (FileTooLargeException tooLarge)
        {
            throw new BriefException(tooLarge.Message);
        }
        // A body without a length is stopped by the server itself once it passes the limit.
        catch (BadHttpRequestException tooLarge) when (tooLarge.StatusCode == StatusCodes.Status413PayloadTooLarge)
        {
            throw new BriefException(new FileTooLargeException(BriefFiles.MaxFileSize).Message);
        }
    }

    /// <summary>
    /// With no template id, a template that can't be found or one without a brief, the list is
    /// empty, so every section or question lookup then fails as not found.
    /// </summary>
    private IReadOnlyList<BriefSection> Sections(Project project) =>
        (project.TemplateId is { } id ? library.Find(id)?.Brief : null)?.Sections ?? [];

    private async Task<Project> ProjectAsync(Guid projectId, CancellationToken ct) =>
        await db.Projects.FirstOrDefaultAsync(p => p.Id == projectId, ct) ?? throw BriefException.NotFound("The document");

    /// <summary>
    /// The project id is part of the filter, so an entry id from another project is reported as not
    /// found. The entry is tracked, so changes made to it are saved by TouchAsync.
    /// </summary>
    private async Task<BriefEntry> EntryAsync(Guid projectId, Guid entryId, CancellationToken ct) =>
        await db.BriefEntries.Include(e => e.Answers).Include(e => e.Attachments).AsSplitQuery()
            .FirstOrDefaultAsync(e => e.Id == entryId && e.ProjectId == projectId, ct)
        ?? throw BriefException.NotFound("The entry");

    /// <summary>
    /// The question is looked up only within the entry's own section; a section no longer in the
    /// template gives not found.
    /// </summary>
    private async Task<BriefQuestion> QuestionAsync(Guid projectId, BriefEntry entry, string questionId, CancellationToken ct) =>
        Sections(await ProjectAsync(projectId, ct)).FirstOrDefault(s => s.Id == entry.SectionId)?.Questions
            .FirstOrDefault(q => q.Id == questionId) ?? throw BriefException.NotFound("The question");

    /// <summary>
    /// The subquery makes sure the attachment's entry belongs to this project.
    /// </summary>
    private Task<BriefAttachment?> AttachmentAsync(Guid projectId, Guid attachmentId, CancellationToken ct) =>
        db.BriefAttachments.FirstOrDefaultAsync(a => a.Id == attachmentId
            && db.BriefEntries.Any(e => e.Id == a.EntryId && e.ProjectId == projectId), ct);

    /// <summary>Saves every pending change with the document marked as changed.</summary>
    private async Task TouchAsync(Guid projectId, CancellationToken ct)
    {
        (await ProjectAsync(projectId, ct)).UpdatedAt = clock.GetUtcNow();
        // This single save also commits everything the caller has queued: new or removed rows,
        // answer changes and the audit record.
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Each question that has an answer or a file, in the order first written.</summary>
    private static BriefEntryView View(BriefEntry entry) => new(entry.Id, entry.SectionId, entry.Name,
        entry.Answers.OrderBy(a => a.Id).Select(a => a.QuestionId)
            .Concat(entry.Attachments.OrderBy(a => a.Id).Select(a => a.QuestionId))
            .Distinct().Select(q => View(entry, q)).ToList());

    /// <summary>
    /// A question with files but no answer gets null text and no cities; its files come in the
    /// order added, with the id breaking ties.
    /// </summary>
    private static BriefAnswerView View(BriefEntry entry, string questionId)
    {
        var answer = entry.Answers.FirstOrDefault(a => a.QuestionId == questionId);
        return new(questionId, answer?.Text, answer?.Cities ?? [],
            entry.Attachments.Where(a => a.QuestionId == questionId).OrderBy(a => a.AddedAt).ThenBy(a => a.Id).Select(View).ToList());
    }

    /// <summary>
    /// The view leaves out the hash and the name of whoever added the file.
    /// </summary>
    private static BriefAttachmentView View(BriefAttachment a) => new(a.Id, a.FileName, a.ContentType, a.Size, a.AddedAt);
}
