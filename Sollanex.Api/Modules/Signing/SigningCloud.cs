using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;

namespace Sollanex.Api.Modules.Signing;

/// <summary>
/// The app's half of the cloud request service — the Ixlevio API's `sign` module. It reaches
/// the network only from here.
///
/// It rides the assistant's account sign-in: the same base URL and the same
/// `Authorization: Bearer jrs_…` session.
/// </summary>
public interface ISigningCloud
{
    /// <summary>Ask the service for a new request and an upload target for its document.</summary>
    Task<CreatedCloudRequest> CreateAsync(
        string session, NewCloudRequest request, CancellationToken ct
    );

    /// <summary>
    /// PUT the document where the service pointed. The upload target comes with its own
    /// headers, which are copied onto the request exactly.
    /// </summary>
    Task UploadAsync(CloudUpload upload, byte[] pdf, CancellationToken ct);

    /// <summary>Start the asking.</summary>
    Task<CloudRequestView> SendAsync(string session, string id, CancellationToken ct);

    /// <summary>Read the request back as the service sees it now.</summary>
    Task<CloudRequestView> GetAsync(string session, string id, CancellationToken ct);

    /// <summary>Call it off.</summary>
    Task<CloudRequestView> VoidAsync(string session, string id, CancellationToken ct);

    /// <summary>A fresh link to the signed PDF.</summary>
    Task<string> SignedPdfUrlAsync(string session, string id, CancellationToken ct);
}

/// <inheritdoc cref="ISigningCloud" />
public sealed class SigningCloud(HttpClient http, IConfiguration config) : ISigningCloud
{
    /// <summary>Where the signing service lives by default. The `sign` module sits behind the same sign-in as the assistant.</summary>
    public const string DefaultBaseUrl = "https://api.assistant.example/v1";

    /// <summary>
    /// The JSON for the service's own vocabulary, in both directions, independent of the
    /// host's JSON policy.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never,
    };

    /// <summary>
    /// Configuration wins over built-in defaults, so the developer points signing at a
    /// deployment of the service without an app build: `Signing:BaseUrl`, falling back to the
    /// assistant's `OpenAI:BaseUrl`, falling back to <see cref="DefaultBaseUrl"/>.
    /// </summary>
    private string BaseUrl =>
        (config["Signing:BaseUrl"] is { Length: > 0 } signing
            ? signing
            : config["OpenAI:BaseUrl"] is { Length: > 0 } shared
                ? shared
                : DefaultBaseUrl).TrimEnd('/');

    /// <inheritdoc />
    public async Task<CreatedCloudRequest> CreateAsync(
        string session, NewCloudRequest request, CancellationToken ct
    )
    {
        // CallAsync has already turned any non-success status or unreadable body into a
        // SigningCloudException; only a well-formed but incomplete answer reaches the check below.
        var created = await CallAsync<CreatedCloudRequest>(
            session, HttpMethod.Post, "sign/requests", request, ct
        );

        // An id and an upload target are the whole point. An answer without them is the
        // other side drifting, not a round in flight.
        if (string.IsNullOrEmpty(created.Id) || string.IsNullOrEmpty(created.Upload?.Url))
        {
            throw new SigningCloudException(
                CloudFailure.Refused,
                "Ixlevio's signing service sent an answer the app doesn't understand. Update Ixlevio, then try again."
            );
        }

        return created;
    }

    /// <inheritdoc />
    public async Task UploadAsync(CloudUpload upload, byte[] pdf, CancellationToken ct)
    {
        // The method defaults to PUT when the target names none; otherwise whatever verb it names
        // is used as given.
        using var request = new HttpRequestMessage(
            new HttpMethod(string.IsNullOrEmpty(upload.Method) ? "PUT" : upload.Method), upload.Url
        )
        {
            Content = new ByteArrayContent(pdf),
        };

        // A null header map is treated as empty, so an upload target with no headers still PUTs
        // the bare bytes.
        foreach (var (name, value) in upload.Headers ?? new Dictionary<string, string>())
        {
            // Content-Length is the content's own to write, and Host the one that was used to
            // reach it. Everything else goes on exactly as signed.
            if (name.Equals("content-length", StringComparison.OrdinalIgnoreCase)
                || name.Equals("host", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Content-Type and similar headers are refused by the request's own collection, so
            // they fall through to the content headers; one refused by both is dropped without
            // error.
            if (!request.Headers.TryAddWithoutValidation(name, value))
            {
                request.Content.Headers.TryAddWithoutValidation(name, value);
            }
        }

        // This goes through the private overload, so a dropped connection becomes Unreachable
        // rather than an HttpRequestException.
        using var response = await SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            throw new SigningCloudException(
                CloudFailure.Refused,
                $"Uploading the document to Ixlevio's signing service failed ({(int)response.StatusCode}). Try again.",
                (int)response.StatusCode
            );
        }
    }

    /// <inheritdoc />
    public Task<CloudRequestView> SendAsync(string session, string id, CancellationToken ct) =>
        CallAsync<CloudRequestView>(session, HttpMethod.Post, $"sign/requests/{Escape(id)}/send", null, ct);

    /// <inheritdoc />
    public Task<CloudRequestView> GetAsync(string session, string id, CancellationToken ct) =>
        CallAsync<CloudRequestView>(session, HttpMethod.Get, $"sign/requests/{Escape(id)}", null, ct);

    /// <inheritdoc />
    public Task<CloudRequestView> VoidAsync(string session, string id, CancellationToken ct) =>
        CallAsync<CloudRequestView>(session, HttpMethod.Post, $"sign/requests/{Escape(id)}/void", null, ct);

    /// <inheritdoc />
    public async Task<string> SignedPdfUrlAsync(string session, string id, CancellationToken ct)
    {
        var result = await CallAsync<JsonObject>(
            session, HttpMethod.Get, $"sign/requests/{Escape(id)}/signed", null, ct
        );
        // GetValue throws if "url" is present but not a string; only a missing or null "url"
        // reaches the empty check.
        var url = result["url"]?.GetValue<string>();
        if (string.IsNullOrEmpty(url))
        {
            throw new SigningCloudException(
                CloudFailure.Refused,
                "Ixlevio's signing service didn't give a link to the signed document. Try again."
            );
        }

        return url;
    }

    /// <summary>One authenticated JSON call, and the service's reasons for refusing it in plain words.</summary>
    private async Task<T> CallAsync<T>(
        string session, HttpMethod method, string path, object? body, CancellationToken ct
    )
    {
        // Serialized up front, because the bytes are hashed for the content hash header.
        var bytes = body is null
            ? []
            : JsonSerializer.SerializeToUtf8Bytes(body, body.GetType(), Json);

        using var request = new HttpRequestMessage(method, $"{BaseUrl}/{path}");
        if (body is not null)
        {
            request.Content = new ByteArrayContent(bytes)
            {
                Headers = { ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" } },
            };
        }

        // The session goes out unchanged; callers pass only a jrs_ value, as
        // SigningSession.Current returns.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // With no body the hash covers zero bytes, so GET and bodiless POST calls all carry the
        // SHA-256 of the empty input.
        request.Headers.Add(
            "x-amz-content-sha256", Convert.ToHexStringLower(SHA256.HashData(bytes))
        );

        // The deployment's own edge may ask for more in front of the origin than a normal
        // client would already be sending.
        foreach (var header in config.GetSection("OpenAI:Headers").GetChildren())
        {
            if (!string.IsNullOrEmpty(header.Value))
            {
                // TryAddWithoutValidation ignores a header it cannot add, so a configured name
                // that clashes with a content header is dropped rather than throwing.
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
        }

        using var response = await SendAsync(request, ct);
        var text = await ReadAsync(response, ct);
        if (!response.IsSuccessStatusCode)
        {
            // The body is read before the status check so Failed can lift the service's own
            // message out of it.
            throw Failed(response.StatusCode, text);
        }

        try
        {
            // A literal JSON null deserializes to null; it is turned into a JsonException so it
            // ends up with the same "doesn't understand" wording as malformed JSON.
            return JsonSerializer.Deserialize<T>(text, Json)
                ?? throw new JsonException("empty");
        }
        catch (JsonException)
        {
            throw new SigningCloudException(
                CloudFailure.Refused,
                "Ixlevio's signing service sent an answer the app doesn't understand. Update Ixlevio, then try again."
            );
        }
    }

    /// <summary>The service could not be reached at all — as its own kind of failure, so the host can tell "no network" from "the service refused".</summary>
    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        try
        {
            // ResponseContentRead buffers the whole body here, so the later read works from memory
            // and a mid-body drop usually surfaces in this call.
            return await http.SendAsync(
                request, HttpCompletionOption.ResponseContentRead, ct
            );
        }
        catch (Exception e) when (
            e is HttpRequestException or IOException
            // A timeout on the service is no different from no signal: the round is not
            // necessarily over, but it is not answering either.
            || e is TaskCanceledException && !ct.IsCancellationRequested
        )
        {
            // Cancellation by the caller's own token is not caught and still propagates as
            // cancellation.
            throw new SigningCloudException(
                CloudFailure.Unreachable,
                SigningMessages.Unreachable
            );
        }
    }

    /// <summary>Reads the response body; a connection lost while reading counts as unreachable.</summary>
    private static async Task<string> ReadAsync(
        HttpResponseMessage response, CancellationToken ct
    )
    {
        try
        {
            return await response.Content.ReadAsStringAsync(ct);
        }
        catch (Exception e) when (e is HttpRequestException or IOException)
        {
            throw new SigningCloudException(
                CloudFailure.Unreachable,
                SigningMessages.Unreachable
            );
        }
    }

    /// <summary>Isolated so the mapping from the HTTP status to the reason is readable.</summary>
    private static SigningCloudException Failed(
        System.Net.HttpStatusCode status, string text
    )
    {
        // Any message parsed here replaces the fixed wording for every status except 401.
        string? message = null;
        try
        {
            var root = JsonNode.Parse(text) as JsonObject;
            var error = root?["error"] as JsonObject;
            // Handles both {"error":{"message":…}} and a flat {"error":"…"} or {"message":"…"}; a
            // non-string value leaves message null.
            var said = error is null ? root?["error"] ?? root?["message"] : error["message"];
            message = said is JsonValue value
                && value.TryGetValue<string>(out var words)
                    ? words
                    : null;
        }
        catch (JsonException)
        {
            // Not the service's shape, so the fixed wording below is what the app shows.
        }

        // Example: a 503 with body {"error":"down"} becomes Refused with message "down" and code
        // 503.
        int code = (int)status;
        return status switch
        {
            // Signing needs an account sign-in — a question for the surface running this,
            // not a failure to be "recovered" from.
            System.Net.HttpStatusCode.Unauthorized => new SigningCloudException(
                CloudFailure.SignedOut, SigningMessages.SignIn, code
            ),
            System.Net.HttpStatusCode.NotFound => new SigningCloudException(
                CloudFailure.NotFound, message ?? "Ixlevio's signing service doesn't have this request.", code
            ),
            System.Net.HttpStatusCode.Conflict => new SigningCloudException(
                CloudFailure.Conflict, message ?? "Ixlevio's signing service can't do that with this request now.", code
            ),
            // A deployment problem on the other side — worth saying so, because "try again"
            // is the honest advice and "refused" is not the whole truth of it.
            _ when code >= 500 => new SigningCloudException(
                CloudFailure.Refused,
                message ?? $"Ixlevio's signing service had a problem ({code}). Try again in a minute.",
                code
            ),
            _ => new SigningCloudException(
                CloudFailure.Refused, message ?? $"Ixlevio's signing service refused the request ({code}).", code
            ),
        };
    }

    /// <summary>A request id goes into a path; escaping keeps a strange one from becoming two segments.</summary>
    private static string Escape(string id) => Uri.EscapeDataString(id);
}
