using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace Sollanex.Api.Modules.Connectors;

/// <summary>A read the lawyer asked for: one GET with a bearer token. Read only, per the product's
///          rule: nothing is written, changed or sent.</summary>
public sealed record ConnectorGet(
    string Url,
    string AccessToken,
    IReadOnlyDictionary<string, string>? Headers = null,
    long MaxBytes = ConnectorGet.DefaultMaxBytes)
{
    /// <summary>The largest answer read by default. Reading stops when this is reached, so a huge
    ///          answer can't fill the server's memory while the model only reads its start.</summary>
    public const long DefaultMaxBytes = 4L * 1024 * 1024;
}

/// <summary>What a service answered: the status, the body, and whether the body was cut where the
///          size limit was reached.</summary>
public sealed record ConnectorReply(int Status, byte[] Body, string? ContentType = null, bool Truncated = false)
{
    /// <summary>An answer as JSON, as these services give them: the body and its kind are this
    ///          service's own.</summary>
    public static ConnectorReply Json(int status, string json) =>
        new(status, Encoding.UTF8.GetBytes(json), "application/json", Truncated: false);
}

/// <summary>Reads over HTTP: one outbound read per call, with the lawyer's token and never another
///          party's.</summary>
public sealed class ConnectorApi(HttpClient http) : IConnectorApi
{
    /// <summary>One read. The read is cut where the size limit is reached rather than rejected:
    ///          memory stays bounded whatever the service answers.</summary>
    public async Task<ConnectorReply> GetAsync(ConnectorGet get, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, get.Url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", get.AccessToken);
        foreach (var (key, value) in get.Headers ?? new Dictionary<string, string>())
            request.Headers.TryAddWithoutValidation(key, value);
        // JSON is only the default; a caller's own Accept, such as the document download's, is
        // kept.
        if (!request.Headers.Contains("Accept"))
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        // Only the headers are awaited, so the body is streamed and the cap below limits memory
        // instead of buffering the whole answer.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var body = new MemoryStream();
        var buffer = new byte[81920];
        var truncated = false;
        while (true)
        {
            var read = await stream.ReadAsync(buffer, ct);
            if (read <= 0) break;
            // When a read would go past the limit, only the bytes up to it are kept: with MaxBytes
            // 100 and 90 held, 10 of the next chunk are written.
            if (body.Length + read > get.MaxBytes)
            {
                body.Write(buffer, 0, (int)(get.MaxBytes - body.Length));
                truncated = true;
                break;
            }
            body.Write(buffer, 0, read);
        }
        // The status is returned whatever it is; judging it is left to the caller.
        return new ConnectorReply((int)response.StatusCode, body.ToArray(),
            response.Content.Headers.ContentType?.MediaType, truncated);
    }
}
