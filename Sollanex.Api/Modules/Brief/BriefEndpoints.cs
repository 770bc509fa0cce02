/*
 * Maps the HTTP routes for one project's brief: reading it, managing entries, answers and answer
 * attachments, and a separate set of information items with their files. Each handler passes route
 * values, JSON body records or the raw request stream directly to BriefStore or InformationStore.
 * Most changes run inside Try, which turns a BriefException into a problem response. Reads and
 * some deletes instead answer NotFound from a missing or false result. Upload handlers call
 * LiftSizeLimit before handing over the body, so the size rule applies before the store reads any
 * bytes.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Http.Features;

namespace Sollanex.Api.Modules.Brief;

public static class BriefEndpoints
{
    public static IEndpointRouteBuilder MapBriefEndpoints(this IEndpointRouteBuilder app)
    {
        // The guid constraint stops a non-GUID project id from matching any of these routes, so
        // every handler receives a parsed Guid.
        var group = app.MapGroup("/api/projects/{projectId:guid}/brief").WithTags("Project brief");

        // Returns 404 when ReadAsync yields null, otherwise the current brief.
        group.MapGet("/",
            async Task<Results<Ok<StudyBrief>, NotFound>> (Guid projectId, BriefStore brief, CancellationToken ct) =>
                await brief.ReadAsync(projectId, ct) is { } current ? TypedResults.Ok(current) : TypedResults.NotFound());

        group.MapPost("/sections/{sectionId}/entries",
            async (Guid projectId, string sectionId, BriefStore brief, CancellationToken ct) =>
                await Try(async () => TypedResults.Ok(await brief.AddEntryAsync(projectId, sectionId, ct))));

        group.MapPatch("/entries/{entryId:guid}",
            async (Guid projectId, Guid entryId, RenameEntryRequest request, BriefStore brief, CancellationToken ct) =>
                await Try(async () => TypedResults.Ok(await brief.RenameEntryAsync(projectId, entryId, request.Name, ct))));

        group.MapDelete("/entries/{entryId:guid}",
            async (Guid projectId, Guid entryId, BriefStore brief, CancellationToken ct) =>
                await Try(async () =>
                {
                    await brief.RemoveEntryAsync(projectId, entryId, ct);
                    return TypedResults.NoContent();
                }));

        group.MapPut("/entries/{entryId:guid}/answers/{questionId}",
            async (Guid projectId, Guid entryId, string questionId, AnswerRequest request, BriefStore brief, CancellationToken ct) =>
                await Try(async () =>
                    TypedResults.Ok(await brief.AnswerAsync(projectId, entryId, questionId, request.Text, request.Cities, ct))));

        // name is not in the route, so it is bound from the query string; the file's bytes are the
        // raw request body, not a form upload.
        group.MapPost("/entries/{entryId:guid}/answers/{questionId}/attachments",
            async (Guid projectId, Guid entryId, string questionId, string name, HttpRequest request, BriefStore brief, CancellationToken ct) =>
                await Try(async () =>
                {
                    // Runs before AttachAsync touches request.Body, because the body limit can
                    // only be changed while it is still writable, and an oversized declared length
                    // should fail before any reading.
                    LiftSizeLimit(request);
                    return TypedResults.Ok(await brief.AttachAsync(projectId, entryId, questionId, name, request.Body, ct));
                }));

        group.MapGet("/attachments/{attachmentId:guid}",
            async Task<Results<FileStreamHttpResult, NotFound>> (Guid projectId, Guid attachmentId, BriefStore brief, CancellationToken ct) =>
                await brief.OpenAsync(projectId, attachmentId, ct) is (var meta, var stream)
                    ? TypedResults.File(stream, meta.ContentType, meta.Name)
                    : TypedResults.NotFound());

        // No Try here: RemoveAttachmentAsync reports absence through its bool, giving 204 or 404.
        group.MapDelete("/attachments/{attachmentId:guid}",
            async Task<Results<NoContent, NotFound>> (Guid projectId, Guid attachmentId, BriefStore brief, CancellationToken ct) =>
                await brief.RemoveAttachmentAsync(projectId, attachmentId, ct) ? TypedResults.NoContent() : TypedResults.NotFound());

        group.MapPost("/information",
            async (Guid projectId, AddInformationRequest request, InformationStore information, CancellationToken ct) =>
                await Try(async () =>
                    TypedResults.Ok(await information.AddAsync(projectId, request.Kind, request.Title, request.Text, ct))));

        group.MapPatch("/information/{informationId:guid}",
            async (Guid projectId, Guid informationId, ChangeInformationRequest request, InformationStore information, CancellationToken ct) =>
                await Try(async () =>
                    TypedResults.Ok(await information.ChangeAsync(projectId, informationId, request.Title, request.Text, ct))));

        group.MapDelete("/information/{informationId:guid}",
            async (Guid projectId, Guid informationId, InformationStore information, CancellationToken ct) =>
                await Try(async () =>
                {
                    await information.RemoveAsync(projectId, informationId, ct);
                    return TypedResults.NoContent();
                }));

        group.MapPost("/information/{informationId:guid}/files",
            async (Guid projectId, Guid informationId, string name, HttpRequest request, InformationStore information, CancellationToken ct) =>
                await Try(async () =>
                {
                    LiftSizeLimit(request);
                    return TypedResults.Ok(await information.AddFileAsync(projectId, informationId, name, request.Body, ct));
                }));

        group.MapGet("/information/files/{fileId:guid}",
            async Task<Results<FileStreamHttpResult, NotFound>> (Guid projectId, Guid fileId, InformationStore information, CancellationToken ct) =>
                await information.OpenFileAsync(projectId, fileId, ct) is (var meta, var stream)
                    ? TypedResults.File(stream, meta.ContentType, meta.Name)
                    : TypedResults.NotFound());

        group.MapDelete("/information/files/{fileId:guid}",
            async (Guid projectId, Guid fileId, InformationStore information, CancellationToken ct) =>
                await Try(async () => await information.RemoveFileAsync(projectId, fileId, ct) ? (IResult) TypedResults.NoContent() : TypedResults.NotFound()));

        return app;
    }

    /// <summary>
    /// Raises the request body limit to just above the largest allowed file, and turns a declared
    /// length over that size into an error response before any of the body is read.
    /// </summary>
    static void LiftSizeLimit(HttpRequest request)
    {
        // The feature can be absent, or read-only once the body has started being read; in either
        // case the server's existing limit stays.
        if (request.HttpContext.Features.Get<IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } limit)
            limit.MaxRequestBodySize = BriefFiles.MaxFileSize + 1;

        // A declared length over the cap is refused up front, so nothing is streamed to disk;
        // chunked bodies without a length are caught while saving (BriefStore.StoreAsync).
        if (request.ContentLength is > BriefFiles.MaxFileSize)
            throw new BriefException(new FileTooLargeException(BriefFiles.MaxFileSize).Message, false);
    }

    /// <summary>
    /// Only BriefException is translated and other exceptions pass through; one with Missing true
    /// becomes a 404 problem titled with its message, otherwise a 400.
    /// </summary>
    static async Task<IResult> Try(Func<Task<IResult>> change)
    {
        try
        {
            return await change();
        }
        catch (BriefException error)
        {
            return TypedResults.Problem(title: error.Message, statusCode: error.Missing ? 404 : 400);
        }
    }
}
