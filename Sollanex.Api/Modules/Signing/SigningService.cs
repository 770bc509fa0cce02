using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Syncfusion.DocIO.DLS;
using Sollanex.Api.Infrastructure;
using Sollanex.Api.Modules.Assistant;
using Sollanex.Api.Modules.Documents;
using Sollanex.Core.Data;
using Sollanex.Core.Domain;

namespace Sollanex.Api.Modules.Signing;

/// <summary>
/// The app's side of a signing request: what is on screen, the field markers in the
/// document, Jural's synced signatures, and the locks that follow from them.
/// </summary>
/// <remarks>
/// <para>
/// The signers and the positions of the fields are sent to the signing service. Once
/// everyone has signed, the signatures are written into the document here.
/// </para>
/// <para>
/// Syncing is idempotent. A signature is written into the document at most once, through
/// a field name that holds the signature's id
/// (<see cref="SignatureFields.Name"/>), so refreshing, re-syncing, or two tabs
/// refreshing at once can never put the same signature in twice.
/// </para>
/// </remarks>
public sealed class SigningService(
    SollanexDbContext db,
    ISigningCloud cloud,
    AssistantKey key,
    IConfiguration config,
    IUserContext user,
    TimeProvider clock,
    SigningLocks locks,
    ILogger<SigningService> log)
{
    /// <summary>The longest a signer's name can be.</summary>
    public const int MaxNameLength = 120;

    /// <summary>The most people who can be asked to sign one document.</summary>
    public const int MaxSigners = 10;

    /// <summary>The most signature fields in one document.</summary>
    public const int MaxFields = 100;

    /// <summary>How long an unsent request is kept.</summary>
    private static readonly TimeSpan DraftsKeptFor = TimeSpan.FromMinutes(10);

    private static readonly JsonSerializerOptions SnapshotJson = SigningCloud.Json;

    // ---- the project's requests -----------------------------------------------------------------

    /// <summary>Whether the document is out for signature, so changing its signers is blocked.</summary>
    public static Task<bool> IsLockedAsync(SollanexDbContext db, Guid projectId, CancellationToken ct) =>
        db.SignatureRequests.AnyAsync(r => r.ProjectId == projectId
            && (r.Status == SignatureRequestStatus.Sent || r.Status == SignatureRequestStatus.Completed), ct);

    private static IQueryable<SignatureRequest> Active(SollanexDbContext db, Guid projectId) =>
        db.SignatureRequests.Where(r => r.ProjectId == projectId
            && (r.Status == SignatureRequestStatus.Sent || r.Status == SignatureRequestStatus.Completed));

    /// <summary>Who is signed in to Jural, or a refusal asking to sign in.</summary>
    private string Session() =>
        SigningSession.Current(key, config) ?? throw new SigningRefusal(401, SigningMessages.SignIn);

    private async Task<Project> ProjectAsync(Guid projectId, CancellationToken ct) =>
        await db.Projects.FirstOrDefaultAsync(p => p.Id == projectId, ct)
        ?? throw new SigningRefusal(404, "That document isn't there.");

    /// <summary>
    /// The study document lives in the project's open version; its saved document is
    /// <see cref="ReportVersion.Sfdt"/>.
    /// </summary>
    private Task<ReportVersion> OpenAsync(Project project, CancellationToken ct) =>
        db.ReportVersions.FirstAsync(v => v.Id == project.OpenVersionId, ct);

    public async Task<SigningView> ViewAsync(Guid projectId, CancellationToken ct)
    {
        if (!await db.Projects.AnyAsync(p => p.Id == projectId, ct))
            throw new SigningRefusal(404, "That document isn't there.");

        var signers = await SignersAsync(projectId, ct);
        // The newest request that isn't a draft decides how the panel looks; a voided one
        // only shows when nothing else is left.
        var all = await db.SignatureRequests
            .AsNoTracking()
            .Where(r => r.ProjectId == projectId && r.Status != SignatureRequestStatus.Draft)
            .OrderByDescending(r => r.CreatedAt)
            .ToListAsync(ct);
        // Rows are newest first, so this picks the newest non-voided request. Only when every
        // request was voided does the newest voided one show, so the panel can say it was
        // cancelled.
        var current = all.FirstOrDefault(r => r.Status != SignatureRequestStatus.Voided) ?? all.FirstOrDefault();

        return new SigningView(
            signers.Select(s => new SignerView(s.Id, s.Name, s.Email)).ToList(),
            current is null ? null : View(current),
            current is { Status: SignatureRequestStatus.Sent or SignatureRequestStatus.Completed });
    }

    private static SignatureRequestView View(SignatureRequest request)
    {
        var snapshot = Snapshot(request);
        var signers = snapshot?.Signers.Select(s => new RequestSignerView(
                s.Id, s.Name, s.Email, s.Link, s.Status, s.ViewedAt, s.SignedAt))
            .ToList() ?? [];
        return new SignatureRequestView(
            request.Id, StatusName(request.Status), request.Title, request.SentAt,
            request.CompletedAt, request.VoidedAt, request.LastSyncedAt, request.LastError, signers);
    }

    private static CloudRequestView? Snapshot(SignatureRequest request)
    {
        // A missing or unreadable snapshot shows the request with no signers, rather than failing
        // the whole panel.
        if (request.Snapshot is null) return null;
        try
        {
            return JsonSerializer.Deserialize<CloudRequestView>(request.Snapshot, SnapshotJson);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>A request's status, lower-cased for the app.</summary>
    public static string StatusName(SignatureRequestStatus status) => status.ToString().ToLowerInvariant();

    private Task<List<DocumentSigner>> SignersAsync(Guid projectId, CancellationToken ct) =>
        db.DocumentSigners.Where(s => s.ProjectId == projectId).OrderBy(s => s.Position).ToListAsync(ct);

    // ---- signers --------------------------------------------------------------------------------

    /// <summary>
    /// The problems with a signer's details, keyed by the field the app puts the message
    /// under: <c>name</c> or <c>email</c>. Always non-null — an empty dictionary means the
    /// details are fine.
    /// </summary>
    /// <remarks>
    /// Done in code rather than as <c>DataAnnotations</c>, so the wording and the shape
    /// (<c>field → problems</c>) are exactly what the app's form expects.
    /// </remarks>
    public static Dictionary<string, string[]> Problems(string? name, string? email, bool partial)
    {
        var problems = new Dictionary<string, string[]>();

        // With partial set, a null field means "unchanged" and is skipped. An empty or blank value
        // is still checked, and is refused.
        if (!partial || name is not null)
        {
            if (string.IsNullOrWhiteSpace(name))
                problems["name"] = ["Give the signer's name."];
            else if (name.Trim().Length > MaxNameLength)
                problems["name"] = [$"A name can be at most {MaxNameLength} characters."];
        }
        if (!partial || email is not null)
        {
            if (!IsEmail(email))
                problems["email"] = ["Enter the signer's email address, like name@example.com."];
        }
        return problems;
    }

    /// <summary>Whether <paramref name="email"/> is a plausible email address.</summary>
    /// <remarks>
    /// Not full RFC 5322 — this rejects what a signing email can't survive: spaces,
    /// display names, and an address with no host or no dot in it. It has to be far
    /// stricter than "contains an @", because the service sends to whatever is here.
    /// </remarks>
    private static bool IsEmail(string? email)
    {
        if (string.IsNullOrWhiteSpace(email)) return false;
        email = email.Trim();
        // 254 is the longest address the mail standards allow. Whitespace anywhere is refused
        // before parsing, because MailAddress accepts some spaced forms.
        if (email.Length > 254 || email.Any(char.IsWhiteSpace)) return false;
        if (!System.Net.Mail.MailAddress.TryCreate(email, out var parsed)
            || !string.Equals(parsed.Address, email, StringComparison.Ordinal)
            || parsed.DisplayName.Length > 0)
            return false;
        var host = parsed.Host;
        // The host needs an inner dot, so "a@localhost" and "a@example." are refused.
        return host.Contains('.') && !host.StartsWith('.') && !host.EndsWith('.');
    }

    public async Task<SignerView> AddSignerAsync(Guid projectId, SignerRequest request, CancellationToken ct)
    {
        var project = await ProjectAsync(projectId, ct);
        var problems = Problems(request.Name, request.Email, partial: false);
        var existing = await SignersAsync(projectId, ct);
        var email = request.Email?.Trim() ?? "";

        if (!problems.ContainsKey("email") && existing.Any(s => s.Email.Equals(email, StringComparison.OrdinalIgnoreCase)))
            problems["email"] = ["Another signer already has this email address."];
        if (problems.Count > 0) throw new SigningValidation(problems);
        if (await IsLockedAsync(db, projectId, ct))
            throw new SigningRefusal(409, "The document was sent for signature, so its signers can't be changed. Cancel the request first.");

        string id;
        // The alphabet leaves out look-alike characters such as l, o, 0 and 1. An id like "s7k2mq"
        // is 6 characters: "s" plus 5 drawn characters. The id is checked against both the loaded
        // list and the database, in case a signer was added after the list was read.
        do { id = "s" + RandomNumberGenerator.GetString("abcdefghijkmnpqrstuvwxyz23456789", 5); }
        while (existing.Any(s => s.Id == id)
            || await db.DocumentSigners.AnyAsync(s => s.ProjectId == projectId && s.Id == id, ct));

        var now = clock.GetUtcNow();
        var signer = new DocumentSigner
        {
            ProjectId = projectId, Id = id, Name = request.Name!.Trim(), Email = email,
            Position = existing.Count == 0 ? 0 : existing.Max(s => s.Position) + 1,
            CreatedAt = now,
        };
        db.DocumentSigners.Add(signer);
        db.Audit(user.Name, "signing.signer-added", projectId, $"{project.Name}: {signer.Name} <{signer.Email}>", now);
        await db.SaveChangesAsync(ct);

        return new SignerView(signer.Id, signer.Name, signer.Email);
    }

    public async Task<SignerView> UpdateSignerAsync(Guid projectId, string signerId, SignerRequest request, CancellationToken ct)
    {
        var project = await ProjectAsync(projectId, ct);
        var signer = await db.DocumentSigners.FirstOrDefaultAsync(s => s.ProjectId == projectId && s.Id == signerId, ct)
            ?? throw new SigningRefusal(404, "That signer isn't there.");
        var problems = Problems(request.Name, request.Email, partial: true);
        var email = request.Email?.Trim();
        // Case is ignored through ToLower on both sides, so the comparison can run in the
        // database.
        if (email is not null && !problems.ContainsKey("email")
            && await db.DocumentSigners.AnyAsync(s => s.ProjectId == projectId && s.Id != signerId
                && s.Email.ToLower() == email.ToLower(), ct))
            problems["email"] = ["Another signer already has this email address."];
        // The signer's details are validated before the lock check, so a bad form gets field
        // messages even while the document is locked.
        if (problems.Count > 0) throw new SigningValidation(problems);
        if (await IsLockedAsync(db, projectId, ct))
            throw new SigningRefusal(409, "The document was sent for signature, so its signers can't be changed. Cancel the request first.");

        if (request.Name is not null) signer.Name = request.Name.Trim();
        if (email is not null) signer.Email = email;
        db.Audit(user.Name, "signing.signer-changed", projectId, $"{project.Name}: {signer.Name} <{signer.Email}>", clock.GetUtcNow());
        await db.SaveChangesAsync(ct);

        return new SignerView(signer.Id, signer.Name, signer.Email);
    }

    public async Task RemoveSignerAsync(Guid projectId, string signerId, CancellationToken ct)
    {
        var project = await ProjectAsync(projectId, ct);
        var signer = await db.DocumentSigners.FirstOrDefaultAsync(s => s.ProjectId == projectId && s.Id == signerId, ct)
            ?? throw new SigningRefusal(404, "That signer isn't there.");
        if (await IsLockedAsync(db, projectId, ct))
            throw new SigningRefusal(409, "The document was sent for signature, so its signers can't be changed. Cancel the request first.");

        // A signer with fields in the document stays until those fields are gone —
        // otherwise their field would be signed and never answered for.
        var open = await OpenAsync(project, ct);
        using (WordDocument doc = WordDocuments.ToWord(open.Sfdt))
        {
            // This reads the saved document, so fields added in the editor but not yet saved don't
            // count.
            if (SignatureFields.In(doc).Any(f => f.SignerId == signerId))
                throw new SigningRefusal(409,
                    $"{signer.Name} still has signature fields in the document. Delete them first.");
        }

        db.DocumentSigners.Remove(signer);
        db.Audit(user.Name, "signing.signer-removed", projectId, $"{project.Name}: {signer.Name} <{signer.Email}>", clock.GetUtcNow());
        await db.SaveChangesAsync(ct);
    }

    // ---- sending --------------------------------------------------------------------------------

    public async Task<SigningView> SendAsync(Guid projectId, CancellationToken ct)
    {
        // Sending, cancelling and refreshing all hold this per-project lock, so two tabs can't
        // create two requests or adopt the same answer at once. The check below runs only after
        // the lock is taken, so a second sender waiting here sees the first one's request.
        using var _ = await locks.HoldAsync(projectId, ct);
        var project = await ProjectAsync(projectId, ct);
        if (await IsLockedAsync(db, projectId, ct))
            throw new SigningRefusal(409, "This document was already sent for signature.");

        var session = Session();
        // Taken before rendering and compared again just before sending. Any save to the project
        // between the two moves UpdatedAt, and the send is refused rather than asking people to
        // sign a PDF that no longer matches the document.
        var renderedAt = project.UpdatedAt;
        var signers = await SignersAsync(projectId, ct);

        var (pdf, fields) = Render(await OpenAsync(project, ct), signers);

        // Only signers who actually have a field in the document are asked — a signer
        // with nothing to sign would block completion forever. The full list was already
        // validated, so every field's signer is among them.
        var used = signers.Where(s => fields.Any(f => f.SignerId == s.Id)).ToList();

        var created = await Cloud(() => cloud.CreateAsync(
            session,
            new NewCloudRequest(
                Title: project.Name,
                Signers: used.Select(s => new CloudSignerInput(s.Id, s.Name, s.Email)).ToList(),
                Fields: fields,
                Pdf: new CloudPdfInput(Convert.ToHexStringLower(SHA256.HashData(pdf)), pdf.LongLength)),
            ct));

        // The row is saved as a Draft before the upload. It records the remote id, so a failure
        // from here on can still cancel the cloud request. IsLockedAsync ignores drafts, so it
        // never blocks signer changes.
        var now = clock.GetUtcNow();
        var request = new SignatureRequest
        {
            ProjectId = projectId, RemoteId = created.Id,
            Status = SignatureRequestStatus.Draft, Title = project.Name,
            SentBy = user.Name, CreatedAt = now,
        };
        db.SignatureRequests.Add(request);
        await db.SaveChangesAsync(ct);

        CloudRequestView sent;
        try
        {
            // A failed upload is what the recovery is for: the request has no document, so
            // the cloud can't sign it.
            await Cloud(() => cloud.UploadAsync(created.Upload, pdf, ct));

            // Only send once the document really is at the cloud, and only if it hasn't
            // changed since the PDF was rendered: a changed document is not what was
            // uploaded.
            var current = await db.Projects.AsNoTracking().Where(p => p.Id == projectId)
                .Select(p => p.UpdatedAt).FirstAsync(ct);
            if (current != renderedAt)
                throw new SigningRefusal(409, "The document changed while it was being sent. Send it again.");

            sent = await Cloud(() => cloud.SendAsync(session, created.Id, ct));
        }
        catch
        {
            // A request nobody sent would leave the document locked against signer
            // changes. Cancelling it is best-effort: the request may never have reached
            // the cloud at all.
            await AbandonAsync(session, request);
            // Rethrown after the cleanup, so the caller sees the original refusal rather than a
            // success with nothing sent.
            throw;
        }

        request.Status = SignatureRequestStatus.Sent;
        // The cloud's send time is preferred. When it gives none, the time the local row was
        // created is used.
        request.SentAt = sent.SentAt ?? now;
        request.LastSyncedAt = clock.GetUtcNow();
        request.Snapshot = Strip(sent);
        db.Audit(user.Name, "signing.sent", projectId,
            project.Name + ": to " + string.Join(", ", used.Select(s => s.Name + " <" + s.Email + ">")),
            request.SentAt.Value);
        await db.SaveChangesAsync(ct);

        // The service may already report the request as finished; adopt that right away.
        if (sent.Status is "completed" or "voided")
            await AdoptAsync(request, sent, ct);

        return await ViewAsync(projectId, ct);
    }

    /// <summary>
    /// The PDF and the field placements for the current state of the <paramref name="open"/> version.
    /// </summary>
    /// <remarks>
    /// Every placement found is resolved against the page it was found on — a field
    /// with no page in the PDF is refused.
    /// </remarks>
    private static (byte[] Pdf, List<CloudFieldInput> Fields) Render(
        ReportVersion open, List<DocumentSigner> signers)
    {
        using var doc = WordDocuments.ToWord(open.Sfdt);
        var markers = SignatureFields.In(doc);
        if (markers.Count == 0)
            throw new SigningRefusal(400, "Add a signature field first (Jural › Signature Field)");
        if (markers.Count > MaxFields)
            throw new SigningRefusal(400, $"A document can have at most {MaxFields} signature fields.");
        // Counts the signers the fields refer to, not every signer on the list. Signers without
        // fields aren't sent and don't count.
        if (markers.Select(f => f.SignerId).Distinct().Count() > MaxSigners)
            throw new SigningRefusal(400, $"At most {MaxSigners} people can sign one document.");

        // A field's id is the only thing tying its signature back to it once the document
        // has been signed. Two fields sharing one can't be told apart after signing.
        if (markers.GroupBy(f => f.FieldId).Any(g => g.Count() > 1))
            throw new SigningRefusal(400,
                "Two signature fields are copies of each other. Delete the copy, and place a new field with Jural › Signature Field.");

        // A field whose signer has gone would be signed by nobody.
        if (markers.FirstOrDefault(f => signers.All(s => s.Id != f.SignerId)) is not null)
            throw new SigningRefusal(400, "A signature field is for someone who is no longer a signer. Delete that field, or place it again for a signer.");

        RenderedPdf rendered;
        try
        {
            rendered = SignaturePdf.Render(doc);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new SigningRefusal(500,
                "The document couldn't be turned into a PDF for signing (" + ex.Message + ").");
        }

        // One placement per field name. If the PDF names a field more than once, the first
        // placement is used.
        var placed = rendered.Fields.GroupBy(f => f.Name)
            .ToDictionary(g => g.Key, g => g.First());
        var fields = new List<CloudFieldInput>();
        foreach (var field in markers)
        {
            // A negative page means the renderer found the marker but couldn't place it on a page.
            // This happens, for example, in a text box, header or footer, which the message points
            // the user away from.
            if (!placed.TryGetValue(field.Name, out var placement) || placement.Page < 0)
                throw new SigningRefusal(400,
                    "A signature field couldn't be found in the PDF. Place it in the document's text (not in a text box, header or footer), then send again.");
            fields.Add(new CloudFieldInput(
                field.FieldId, field.SignerId, placement.Page, placement.X, placement.Y, placement.Width, placement.Height));
        }
        return (rendered.Bytes, fields);
    }

    /// <summary>Cancel a request that never got sent, and drop its row.</summary>
    /// <remarks>
    /// Best-effort: the request may never have reached the cloud at all, in which case
    /// there is nothing to cancel.
    /// </remarks>
    private async Task AbandonAsync(string session, SignatureRequest request)
    {
        try
        {
            if (request.RemoteId is { } remote)
                await cloud.VoidAsync(session, remote, CancellationToken.None);
        }
        catch (Exception ex)
        {
            log.LogInformation(ex, "Couldn't cancel the unfinished signing request {Remote}; it was never sent", request.RemoteId);
        }

        // The local row goes either way: leaving it would keep the document locked.
        db.SignatureRequests.Remove(request);
        // CancellationToken.None, because this often runs after the caller's token has already
        // fired. A cancelled cleanup would leave the draft row behind.
        await db.SaveChangesAsync(CancellationToken.None);
    }

    // ---- cancelling -----------------------------------------------------------------------------

    public async Task<SigningView> VoidAsync(Guid projectId, CancellationToken ct)
    {
        using var _ = await locks.HoldAsync(projectId, ct);
        var project = await ProjectAsync(projectId, ct);
        var request = await Active(db, projectId).FirstOrDefaultAsync(ct)
            ?? throw new SigningRefusal(409, "This document isn't out for signature.");

        // Once everyone has signed, a missing sign-in doesn't stop the lock from being
        // dropped.
        var session = request.Status == SignatureRequestStatus.Completed
            ? SigningSession.Current(key, config)
            : Session();

        CloudRequestView? voided = null;
        try
        {
            if (session is not null)
                voided = await cloud.VoidAsync(session, request.RemoteId!, ct);
        }
        catch (SigningCloudException) when (request.Status == SignatureRequestStatus.Completed)
        {
            // Everyone has signed: cancelling drops the lock, not the signed document.
        }
        catch (SigningCloudException ex) when (ex.Failure == CloudFailure.NotFound)
        {
            // Already gone at the cloud - which is exactly what is being asked for.
        }
        catch (SigningCloudException ex) when (ex.Failure == CloudFailure.Conflict)
        {
            // The request changed at the cloud since the last look: adopt what it says,
            // and say the outcome out loud rather than implying nothing happened.
            var seen = await Cloud(() => cloud.GetAsync(session!, request.RemoteId!, ct));
            await AdoptAsync(request, seen, ct);
            // AdoptAsync only moves a Sent request to Voided. A completed one stays completed and
            // gets the refusal below, so the user has to cancel a second time to unlock it.
            if (request.Status == SignatureRequestStatus.Voided)
                return await ViewAsync(projectId, ct);
            throw new SigningRefusal(409,
                request.Status == SignatureRequestStatus.Completed
                    ? "Everyone has signed already, so the request can't be cancelled. Cancel again to unlock the signed document."
                    : ex.Message);
        }
        catch (SigningCloudException ex)
        {
            throw Refusal(ex);
        }

        var now = clock.GetUtcNow();
        request.Status = SignatureRequestStatus.Voided;
        // Without a cloud answer, for example when it was not found or there was no session, the
        // local time is used. The stored snapshot is kept as it was.
        request.VoidedAt = voided?.VoidedAt ?? now;
        request.LastError = null;
        if (voided is not null)
        {
            request.LastSyncedAt = now;
            request.Snapshot = Strip(voided);
        }
        db.Audit(user.Name, "signing.voided", projectId, project.Name, now);
        await db.SaveChangesAsync(ct);
        return await ViewAsync(projectId, ct);
    }

    // ---- syncing --------------------------------------------------------------------------------

    public async Task<SigningView> RefreshAsync(Guid projectId, CancellationToken ct)
    {
        using var _ = await locks.HoldAsync(projectId, ct);
        await ProjectAsync(projectId, ct);
        var request = await Active(db, projectId).FirstOrDefaultAsync(ct);
        if (request is null) return await ViewAsync(projectId, ct);

        var session = Session();
        try
        {
            var view = await cloud.GetAsync(session, request.RemoteId!, ct);
            await AdoptAsync(request, view, ct);
        }
        catch (SigningCloudException ex)
        {
            // The error is saved before the refusal is thrown, so the panel shows why the last
            // refresh failed.
            request.LastError = ex.Message;
            await db.SaveChangesAsync(ct);
            throw Refusal(ex);
        }
        return await ViewAsync(projectId, ct);
    }

    /// <summary>
    /// One pass of the background sync: each sent request, each completed one whose signatures
    /// aren't in the document yet, and each draft left unsent past <see cref="DraftsKeptFor"/>
    /// is brought in line with the cloud, one project at a time under the same lock as the routes.
    /// Answers how many were brought up to date; without a sign-in there is no one to ask as.
    /// </summary>
    public async Task<int> SyncAllAsync(CancellationToken ct)
    {
        if (SigningSession.Current(key, config) is not { } session) return 0;
        var draftsBefore = clock.GetUtcNow() - DraftsKeptFor;
        var due = await db.SignatureRequests.AsNoTracking()
            .Where(r => r.Status == SignatureRequestStatus.Sent
                || (r.Status == SignatureRequestStatus.Completed && r.AppliedAt == null)
                || (r.Status == SignatureRequestStatus.Draft && r.CreatedAt < draftsBefore))
            .Select(r => new { r.Id, r.ProjectId })
            .ToListAsync(ct);

        var synced = 0;
        foreach (var item in due)
        {
            using var _ = await locks.HoldAsync(item.ProjectId, ct);
            // Read again under the lock: a send, refresh or cancel may have moved it meanwhile.
            var request = await db.SignatureRequests.FirstOrDefaultAsync(r => r.Id == item.Id, ct);
            if (request is null || request.Status is SignatureRequestStatus.Voided
                || request.Status == SignatureRequestStatus.Completed && request.AppliedAt is not null)
                continue;
            try
            {
                if (request.Status != SignatureRequestStatus.Draft)
                    await AdoptAsync(request, await cloud.GetAsync(session, request.RemoteId!, ct), ct);
                else if (request.RemoteId is null)
                {
                    // Never reached the cloud, so there is nothing there to settle.
                    db.SignatureRequests.Remove(request);
                    await db.SaveChangesAsync(ct);
                }
                else
                    await SettleDraftAsync(session, request, await cloud.GetAsync(session, request.RemoteId, ct), ct);
                synced++;
            }
            catch (SigningCloudException ex)
            {
                request.LastError = Cut(ex.Message);
                await db.SaveChangesAsync(ct);
            }
        }
        return synced;
    }

    /// <summary>
    /// Finish a request that was created at the cloud but never got to be sent.
    /// </summary>
    /// <remarks>
    /// A request the cloud already shows as sent or signed is adopted, unless another
    /// request already holds the document; anything else is taken back.
    /// </remarks>
    private async Task SettleDraftAsync(
        string session, SignatureRequest request, CloudRequestView view, CancellationToken ct)
    {
        // Status strings here are the cloud's lower-case names, matching StatusName's lower-casing
        // of the local enum.
        if (view.Status is "sent" or "completed")
        {
            // Another request already holds the document, so this one is taken back.
            if (await IsLockedAsync(db, request.ProjectId, ct))
            {
                await AbandonAsync(session, request);
                return;
            }
            request.Status = SignatureRequestStatus.Sent;
            // If the cloud gives no send time, the draft's creation time is the closest known
            // moment.
            request.SentAt = view.SentAt ?? request.CreatedAt;
            await AdoptAsync(request, view, ct);
            return;
        }

        await AbandonAsync(session, request);
    }

    /// <summary>
    /// Record what the cloud says, and move the document when there is something to move
    /// it towards.
    /// </summary>
    /// <remarks>
    /// Idempotent: the request row is rewritten, but the document is only changed until
    /// <see cref="SignatureRequest.AppliedAt"/> is set, and applying writes each signature
    /// under a name derived from its id — so calling this any number of times ends the same.
    /// </remarks>
    private async Task AdoptAsync(SignatureRequest request, CloudRequestView view, CancellationToken ct)
    {
        var now = clock.GetUtcNow();
        request.LastSyncedAt = now;
        request.LastError = null;
        request.Snapshot = Strip(view);

        switch (view.Status)
        {
            case "completed":
                // The audit entry is written only on the transition, so repeated refreshes of a
                // completed request don't add entries.
                if (request.Status != SignatureRequestStatus.Completed)
                {
                    request.Status = SignatureRequestStatus.Completed;
                    request.CompletedAt = view.CompletedAt ?? now;
                    db.Audit("Jural signing", "signing.completed", request.ProjectId, request.Title, request.CompletedAt.Value);
                }
                // AppliedAt is set even when some signatures couldn't be read. This means a later
                // refresh never writes the readable ones a second time; the unreadable count stays
                // in LastError instead.
                if (request.AppliedAt is null)
                {
                    // Tracked, so only the changed columns are written back.
                    var tracked = await db.Projects.IgnoreQueryFilters().FirstAsync(p => p.Id == request.ProjectId, ct);
                    // The signatures are written before AppliedAt is set, and both are saved in
                    // the single SaveChangesAsync at the end. If that save fails, neither sticks,
                    // and the next sync tries again.
                    var problem = await ApplyAsync(tracked, request, view, ct);
                    request.AppliedAt = now;
                    request.LastError = problem;
                }
                break;
            case "voided":
                // Only a Sent request moves to Voided here. A Completed one is never downgraded by
                // a later "voided" answer.
                if (request.Status == SignatureRequestStatus.Sent)
                {
                    request.Status = SignatureRequestStatus.Voided;
                    request.VoidedAt = view.VoidedAt ?? now;
                    db.Audit("Jural signing", "signing.voided", request.ProjectId, request.Title + " (cancelled on Jural)", request.VoidedAt.Value);
                }
                break;
            default:
                // Anything else leaves the document untouched — there is nothing signed
                // to put in it.
                break;
        }
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Put the agreed signatures into the document.</summary>
    /// <returns>Anything that couldn't be done for a particular signature, for the panel to report.</returns>
    private async Task<string?> ApplyAsync(Project project, SignatureRequest request, CloudRequestView view, CancellationToken ct)
    {
        var signers = (await SignersAsync(project.Id, ct)).ToDictionary(s => s.Id, s => s.Name);
        // The cloud's names win over the local ones. The names are the ones the signers signed
        // under, even if a local signer was renamed or removed afterwards.
        foreach (var s in view.Signers) signers[s.Id] = s.Name;
        // Keyed by signer id. This throws if the cloud lists the same signer twice.
        var signed = view.Signers.ToDictionary(s => s.Id, s => s.SignedAt);

        var images = new List<AppliedSignature>();
        int unreadable = 0;
        foreach (var signature in view.Signatures)
        {
            var png = SignatureFields.FromDataUrl(signature.Image);
            if (png is null || png.Length == 0)
            {
                unreadable++;
                continue;
            }
            // The time the cloud recorded, falling back to when the signer signed, then to
            // when the request completed, then to now - so a date is always there to be shown.
            var when = signature.SignedAt
                ?? signed.GetValueOrDefault(signature.SignerId)
                ?? view.CompletedAt ?? request.CompletedAt ?? clock.GetUtcNow();
            images.Add(new AppliedSignature(
                SignatureFields.Name(signature.SignerId, signature.FieldId), png,
                signers.GetValueOrDefault(signature.SignerId) ?? signature.SignerId, when));
        }

        var open = await OpenAsync(project, ct);
        using (WordDocument doc = WordDocuments.ToWord(open.Sfdt))
        {
            // Returns how many fields actually received a signature. Fields already replaced on an
            // earlier run match no name and count zero, so a repeated apply leaves the document
            // and UpdatedAt untouched.
            int applied = SignatureFields.Apply(doc, images, TimeZoneInfo.Local);
            if (applied > 0)
            {
                // The revision moves, so a tab still holding the unsigned document gets a conflict
                // instead of saving over the signatures.
                open.Sfdt = WordDocuments.ToSfdt(doc);
                open.Revision++;
                project.SearchText = DocumentSearchText.Cut(doc.GetText());
                project.UpdatedAt = clock.GetUtcNow();
                db.Audit("Jural signing", "signing.applied", project.Id,
                    $"{project.Name}: {applied} signature{(applied == 1 ? "" : "s")} put in the document", project.UpdatedAt);
            }
            // Unreadable images are reported rather than thrown. Their fields keep their markers,
            // and the readable signatures are still applied.
            return unreadable > 0
                ? $"{unreadable} signature{(unreadable == 1 ? "" : "s")} couldn't be read, so {(unreadable == 1 ? "its field stays" : "their fields stay")} in the document."
                : null;
        }
    }

    /// <summary>A link to the signed document, once everyone has signed.</summary>
    public async Task<SignedPdfLink> SignedPdfAsync(Guid projectId, CancellationToken ct)
    {
        await ProjectAsync(projectId, ct);
        var request = await db.SignatureRequests
            .AsNoTracking()
            .Where(r => r.ProjectId == projectId && r.Status == SignatureRequestStatus.Completed)
            .OrderByDescending(r => r.CreatedAt)
            .FirstOrDefaultAsync(ct)
            ?? throw new SigningRefusal(409, "The signed document is ready once everyone has signed.");
        var session = Session();
        var url = await Cloud(() => cloud.SignedPdfUrlAsync(session, request.RemoteId!, ct));
        return new SignedPdfLink(url);
    }

    /// <summary>Keep the cloud's answer, but not its images.</summary>
    private static string Strip(CloudRequestView view) => JsonSerializer.Serialize(
        view with { Signatures = view.Signatures.Select(s => s with { Image = null }).ToList() },
        SnapshotJson);

    /// <summary>The text, cut to at most 1000 characters.</summary>
    private static string Cut(string text) => text.Length <= 1000 ? text : text[..1000];

    private static async Task<T> Cloud<T>(Func<Task<T>> call)
    {
        try { return await call(); }
        catch (SigningCloudException ex) { throw Refusal(ex); }
    }

    private static async Task Cloud(Func<Task> call)
    {
        try { await call(); }
        catch (SigningCloudException ex) { throw Refusal(ex); }
    }

    /// <summary>
    /// Maps cloud failures to HTTP-style statuses for the app. Kinds that aren't listed become 502,
    /// with the cloud's own message.
    /// </summary>
    private static SigningRefusal Refusal(SigningCloudException ex) => ex.Failure switch
    {
        CloudFailure.SignedOut => new SigningRefusal(401, SigningMessages.SignIn),
        CloudFailure.Unreachable => new SigningRefusal(503, "Couldn't reach Jural's signing service. Check the internet connection."),
        CloudFailure.Conflict => new SigningRefusal(409, ex.Message),
        _ => new SigningRefusal(502, ex.Message),
    };
}
