/*
 * Maps the project-scoped signing routes onto SigningService and wraps every handler in Run. A
 * SigningRefusal becomes a JSON SigningProblem carrying the refusal's own status, and a
 * SigningValidation becomes a validation problem. Any other exception passes through unchanged.
 * Every route takes the project id from the group prefix.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Http.Metadata;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;

namespace Sollanex.Api.Modules.Signing;

/// <summary>
/// Send-for-signature, over HTTP: every route calls straight into
/// <see cref="SigningService"/>, so the request bodies, the answers and the validation are
/// the same as everywhere else.
/// </summary>
public static class SigningEndpoints
{
    public static IEndpointRouteBuilder MapSigningEndpoints(this IEndpointRouteBuilder app)
    {
        // The guid constraint means a project id that is not a GUID never matches these routes, so
        // the request fails in routing and never reaches Run.
        var group = app.MapGroup("/api/projects/{projectId:guid}/signing")
            .WithTags("Signing");

        group.MapGet("/", async (
            Guid projectId, SigningService signing, CancellationToken ct
        ) => await Run(async () => TypedResults.Ok(
            await signing.ViewAsync(projectId, ct)
        )));

        group.MapPost("/signers", async (
            Guid projectId, SignerRequest request, SigningService signing,
            CancellationToken ct
        ) => await Run(async () =>
        {
            var view = await signing.AddSignerAsync(projectId, request, ct);
            // The Location header is built from the id the service returned rather than anything
            // in the request, giving for example
            // /api/projects/{projectId}/signing/signers/{view.Id}.
            return TypedResults.Created($"/api/projects/{projectId}/signing/signers/{view.Id}", view);
        }));

        group.MapPatch("/signers/{signerId}", async (
            Guid projectId, string signerId, SignerRequest request,
            SigningService signing, CancellationToken ct
        ) => await Run(async () => TypedResults.Ok(
            await signing.UpdateSignerAsync(projectId, signerId, request, ct)
        )));

        group.MapDelete("/signers/{signerId}", async (
            Guid projectId, string signerId, SigningService signing,
            CancellationToken ct
        ) => await Run(async () =>
        {
            await signing.RemoveSignerAsync(projectId, signerId, ct);
            // A removal answers 204 with no body, so a caller gets no view of the remaining
            // signers here.
            return TypedResults.NoContent();
        }));

        group.MapPost("/send", async (
            Guid projectId, SigningService signing, CancellationToken ct
        ) => await Run(async () => TypedResults.Ok(
            await signing.SendAsync(projectId, ct)
        )));

        group.MapPost("/void", async (
            Guid projectId, SigningService signing, CancellationToken ct
        ) => await Run(async () => TypedResults.Ok(
            await signing.VoidAsync(projectId, ct)
        )));

        group.MapPost("/refresh", async (
            Guid projectId, SigningService signing, CancellationToken ct
        ) => await Run(async () => TypedResults.Ok(
            await signing.RefreshAsync(projectId, ct)
        )));

        group.MapGet("/signed-pdf", async (
            Guid projectId, SigningService signing, CancellationToken ct
        ) => await Run(async () => TypedResults.Ok(
            await signing.SignedPdfAsync(projectId, ct)
        )));

        return app;
    }

    /// <summary>
    /// The one place a declined operation becomes an answer, with the refusal's own status.
    /// </summary>
    private static async Task<IResult> Run(Func<Task<IResult>> step)
    {
        try
        {
            // Awaiting inside the try is what lets exceptions from the asynchronous service call
            // land in the catches below; returning the task unawaited would let them escape.
            return await step();
        }
        catch (SigningRefusal declined)
        {
            return Refused(declined.Status, declined.Message);
        }
        catch (SigningValidation failed)
        {
            // This answers 400 with the validation errors keyed as the SigningValidation supplied
            // them.
            return TypedResults.ValidationProblem(failed.Errors);
        }
    }

    /// <summary>
    /// The message is wrapped in a SigningProblem and written as JSON with the given status, so a
    /// status of 409 yields a 409 response whose body carries only that message.
    /// </summary>
    public static JsonHttpResult<SigningProblem> Refused(
        int status, string message
    ) => TypedResults.Json(new SigningProblem(message), statusCode: status);
}

/// <summary>
/// The body of a refused signing call.
/// </summary>
public sealed record SigningProblem(string Message);
