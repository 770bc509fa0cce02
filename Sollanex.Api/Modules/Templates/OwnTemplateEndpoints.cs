using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Syncfusion.DocIO.DLS;
using Sollanex.Api.Infrastructure;
using Sollanex.Api.Modules.Documents;
using Sollanex.Core.Data;
using Sollanex.Core.Domain;

namespace Sollanex.Api.Modules.Templates;

/// <summary>
/// Templates the studio's own people make: an uploaded document, or a document they shaped
/// in the editor. They sit beside the app's built-in templates, under their own endpoints,
/// and use a name (<c>own-&lt;guid&gt;</c>) those templates can't claim.
/// </summary>
public static partial class OwnTemplateEndpoints
{
    /// <summary>Where a template the user made sits next to the built-in ones.</summary>
    public const string Group = "My Templates";

    /// <summary>A document's bytes can't outgrow this, however it's sent.</summary>
    private const long MaxUploadBytes = 50L * 1024 * 1024;
    /// <summary>
    /// Documents from the editor may be twice the size of an upload; 100 MiB is 104,857,600 bytes.
    /// </summary>
    private const long MaxDocumentBytes = 100L * 1024 * 1024;

    /// <summary>The stored rendering: web defaults, case-insensitive.</summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static IEndpointRouteBuilder MapOwnTemplateEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/templates/own").WithTags("Templates");
        group.MapPost("/upload", Upload).WithMetadata(new RequestSizeLimitAttribute(MaxUploadBytes));
        group.MapPost("/from-document", FromDocument).WithMetadata(new RequestSizeLimitAttribute(MaxDocumentBytes));
        return app;
    }

    /// <summary>Every template the user has made, sorted by name.</summary>
    public static async Task<List<TemplateSummary>> SummariesAsync(SollanexDbContext db, CancellationToken ct)
    {
        var templates = await db.OwnTemplates.AsNoTracking()
            .Select(t => new { t.Id, t.Name, t.Description, t.Outline })
            .ToListAsync(ct);
        // Sorting happens in memory after loading, so the culture-aware, case-insensitive order
        // doesn't depend on the database's collation.
        return templates.OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(t => new TemplateSummary(
                "own-" + t.Id.ToString("N"), t.Name, null, Group, t.Description,
                OwnTemplateDocuments.Count(Outline(t.Outline)), true))
            .ToList();
    }

    /// <summary>One made template, in the app's template shape.</summary>
    public static OwnTemplateDetail Detail(OwnTemplate t)
    {
        var outline = Outline(t.Outline);
        return new OwnTemplateDetail(
            t.TemplateId, t.Name, null, Group, t.Description,
            OwnTemplateDocuments.Count(outline), [], null, outline, null, true, t.Source, t.CreatedAt);
    }

    /// <summary>The template a <c>own-&lt;guid&gt;</c> names, or <c>null</c>.</summary>
    public static Task<OwnTemplate?> FindAsync(SollanexDbContext db, string templateId, CancellationToken ct)
    {
        var id = OwnTemplate.IdOf(templateId);
        // A string that isn't an own-template id never reaches the database.
        return id is null
            ? Task.FromResult<OwnTemplate?>(null)
            : db.OwnTemplates.FirstOrDefaultAsync(t => t.Id == id, ct);
    }

    /// <summary>
    /// Stored outline JSON of "null" reads as an empty outline.
    /// </summary>
    private static List<OwnHeading> Outline(string json) =>
        JsonSerializer.Deserialize<List<OwnHeading>>(json, Json) ?? [];

    // -- POST /api/templates/own/upload ------------------------------------------------------

    /// <summary>
    /// Makes a template from an uploaded Word document. A PDF, or a file of any other kind,
    /// is refused. Only the body text goes when <c>keepText</c> is off.
    /// </summary>
    private static async Task<Results<Created<OwnTemplateDetail>, ValidationProblem>> Upload(
        [FromQuery] string name, [FromQuery] string? title, [FromQuery] string? description,
        [FromQuery] bool? keepText, HttpRequest request, SollanexDbContext db, IUserContext user,
        TimeProvider clock, CancellationToken ct)
    {
        // Only the last path segment is kept, so a name with folders in it can't carry a path into
        // the stored source or the default template name.
        var fileName = Path.GetFileName(name ?? "");
        var extension = Path.GetExtension(fileName).ToLowerInvariant();
        // A PDF gets its own refusal before the general extension check, so it is told why it
        // can't work rather than just that it's the wrong kind.
        if (extension == ".pdf")
        {
            return Refused("file", "A PDF can't become a template: it keeps no styles or headings. Upload the Word document it was made from.");
        }
        if (!OwnTemplateDocuments.Extensions.Contains(extension))
        {
            return Refused("file", "Upload a Word document (.docx, .doc, .rtf or .odt).");
        }

        // With no title, the file's name without its extension names the template: "Report.docx"
        // gives "Report".
        var templateName = string.IsNullOrWhiteSpace(title) ? Path.GetFileNameWithoutExtension(fileName) : title.Trim();
        var problems = Problems(templateName);
        // An empty dictionary means no problems, so only a non-empty one stops the upload.
        if (problems is { Count: > 0 })
        {
            return TypedResults.ValidationProblem(problems);
        }

        using var file = new MemoryStream();
        // The body is buffered whole so it can be read from the start and its size checked; the
        // route's request limit caps what can arrive.
        await request.Body.CopyToAsync(file, ct);
        if (file.Length == 0)
        {
            return Refused("file", "The file is empty.");
        }

        // Copying left the position at the end; the reader must start from byte zero.
        file.Position = 0;
        using var word = OwnTemplateDocuments.Read(file);
        if (word is null)
        {
            return Refused("file", "This file couldn't be read as a Word document. Open it in Word, save it as .docx, and try again.");
        }
        // When keepText isn't sent, the text is kept.
        var (sfdt, outline) = OwnTemplateDocuments.Make(word, keepText ?? true);

        var saved = await SaveAsync(db, user, clock, templateName, description,
            sfdt, outline, "Uploaded from " + fileName, ct);
        return TypedResults.Created("/api/templates", saved);
    }

    // -- POST /api/templates/own/from-document -----------------------------------------------

    /// <summary>
    /// Makes a template from a document the editor has open, as the editor sends it.
    /// A document that can't be read comes back as a refusal.
    /// </summary>
    private static async Task<Results<Created<OwnTemplateDetail>, ValidationProblem>> FromDocument(
        TemplateFromDocumentRequest request, SollanexDbContext db, IUserContext user,
        TimeProvider clock, CancellationToken ct)
    {
        var problems = Problems(request.Name);
        if (problems is { Count: > 0 })
        {
            return TypedResults.ValidationProblem(problems);
        }

        WordDocument word;
        try
        {
            // Any failure to read the editor's document, whatever its kind, becomes a refusal on
            // the sfdt field rather than a server error.
            word = WordDocuments.ToWord(request.Sfdt);
        }
        catch (Exception)
        {
            return Refused("sfdt", "The document couldn't be read. Save it, then try again.");
        }

        // The Word document is disposed only after it has been made into a template, on every path
        // out of this block.
        using (word)
        {
            var (sfdt, outline) = OwnTemplateDocuments.Make(word, request.KeepText);
            var source = string.IsNullOrWhiteSpace(request.DocumentName)
                ? "Made from a document"
                : "Made from " + request.DocumentName.Trim();
            var saved = await SaveAsync(db, user, clock, request.Name, request.Description,
                sfdt, outline, source, ct);
            return TypedResults.Created("/api/templates", saved);
        }
    }

    private static async Task<OwnTemplateDetail> SaveAsync(SollanexDbContext db, IUserContext user, TimeProvider clock,
        string name, string? description, string sfdt, List<OwnHeading> outline, string source, CancellationToken ct)
    {
        // One timestamp serves both the template's creation time and its audit entry, so the two
        // always agree.
        var at = clock.GetUtcNow();
        var template = new OwnTemplate
        {
            Name = name.Trim(),
            Description = description?.Trim() ?? "",
            Sfdt = sfdt,
            Outline = JsonSerializer.Serialize(outline, Json),
            Source = source,
            CreatedAt = at,
            CreatedBy = user.Name,
        };
        db.OwnTemplates.Add(template);
        // The audit entry is added before saving, so it is written in the same SaveChanges as the
        // template.
        db.Audit(user.Name, "template.created", null, template.Name, at);
        await db.SaveChangesAsync(ct);
        return Detail(template);
    }

    private static Dictionary<string, string[]>? Problems(string name)
    {
        var problems = new Dictionary<string, string[]>();
        if (string.IsNullOrWhiteSpace(name))
        {
            problems["name"] = ["Give the template a name."];
        }
        else if (name.Trim().Length > 200)
        {
            problems["name"] = ["Keep the name to 200 characters."];
        }
        return problems;
    }

    private static ValidationProblem Refused(string field, string message) =>
        TypedResults.ValidationProblem(new Dictionary<string, string[]> { { field, [message] } });
}
