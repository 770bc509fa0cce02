/*
 * Renews an expired connector access by posting the service id, host and refresh token as JSON to
 * the AI server's /oauth/refresh endpoint, signed with a bearer key drawn from the assistant key
 * or configuration. A reply carrying an access token becomes a RenewedAccess, and any other
 * outcome becomes a ConnectorRenewalException whose Reconnect flag tells the caller whether to
 * write the connection off or try again later.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Sollanex.Api.Modules.Assistant;

namespace Sollanex.Api.Modules.Connectors;

/// <summary>The access that came back from a renewal.</summary>
public sealed record RenewedAccess(string AccessToken, string? RefreshToken, int? ExpiresIn);

/// <summary>
/// Why a services connection could not be renewed. When <see cref="Reconnect"/> is true the lawyer
/// has to ask again, because the association itself is gone; otherwise the same connection works
/// again when the service does.
/// </summary>
public sealed class ConnectorRenewalException(string message, bool reconnect) : Exception(message)
{
    /// <summary>
    /// True only for the error codes service_refused, invalid_request and invalid_host; every other
    /// failure leaves it false.
    /// </summary>
    public bool Reconnect { get; } = reconnect;
}

/// <summary>
/// Renews a services connector's access by asking the Jural AI server.
///
/// A copy of Jural that isn't set up to reach the AI server can't renew.
/// </summary>
public sealed class ConnectorRenewal(HttpClient http, IConfiguration config, AssistantKey key) : IConnectorRenewal
{
    private string BaseUrl
    {
        get
        {
            // Tried in turn: Connectors:BaseUrl, then Signing:BaseUrl, then OpenAI:BaseUrl, and an
            // OpenAI base on api.openai.com is replaced by the built-in default.
            var url = config["Connectors:BaseUrl"];
            if (string.IsNullOrEmpty(url)) url = config["Signing:BaseUrl"];
            if (string.IsNullOrEmpty(url))
            {
                url = config["OpenAI:BaseUrl"];
                if (string.IsNullOrEmpty(url) || url.Contains("api.openai.com", StringComparison.OrdinalIgnoreCase))
                    url = "https://ai.assistant-server.example/v1";
            }
            return url.TrimEnd('/');
        }
    }

    private string? JuralKey
    {
        get
        {
            var apiKey = key.Value;
            if (string.IsNullOrEmpty(apiKey)) apiKey = config["OpenAI:ApiKey"];
            // Only a key starting "jrs_" or parsing as a GUID is accepted; anything else gives
            // null, and RenewAsync then fails before sending.
            return !string.IsNullOrEmpty(apiKey) && (apiKey.StartsWith("jrs_", StringComparison.Ordinal) || Guid.TryParse(apiKey, out _))
                ? apiKey : null;
        }
    }

    public async Task<RenewedAccess> RenewAsync(ConnectorService service, string host, string refreshToken, CancellationToken ct)
    {
        var juralKey = JuralKey;
        // Reconnect is false here, because the connection itself has not been refused.
        if (juralKey is null) throw new ConnectorRenewalException(service.Name + "’s access has expired, and this copy of Jural can’t renew it (it isn’t set up to reach the Jural AI server).", false);

        var body = new JsonObject
        {
            ["provider"] = service.Id,
            ["host"] = host.Length > 0 ? host : null,
            ["refreshToken"] = refreshToken,
        }.ToJsonString();
        // Encoded once, so the sent content and its hash header describe the same bytes.
        var bytes = Encoding.UTF8.GetBytes(body);

        using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/oauth/refresh")
        {
            Content = new ByteArrayContent(bytes) { Headers = { ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" } } },
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", juralKey);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // Lowercase hex SHA-256 of the exact body bytes.
        request.Headers.Add("x-amz-content-sha256", Convert.ToHexStringLower(SHA256.HashData(bytes)));

        // Extra headers from OpenAI:Headers are added unvalidated; entries with empty values are
        // skipped.
        foreach (var header in config.GetSection("OpenAI:Headers").GetChildren())
        {
            var value = header.Value;
            if (!string.IsNullOrEmpty(value)) request.Headers.TryAddWithoutValidation(header.Key, value);
        }

        HttpResponseMessage response;
        string raw;
        try
        {
            response = await http.SendAsync(request, ct);
            raw = await response.Content.ReadAsStringAsync(ct);
        }
        catch (Exception e) when (e is HttpRequestException or IOException || (e is TaskCanceledException && !ct.IsCancellationRequested))
        {
            // A cancellation requested through ct is not caught and propagates; a
            // TaskCanceledException without it counts as the server being unreachable.
            throw new ConnectorRenewalException(service.Name + "’s access has expired, and the Jural AI server couldn’t be reached to renew it. Check the internet connection, then try again.", false);
        }

        using (response)
        {
            JsonNode? root = null;
            // A body that is not JSON leaves root null, so the reply falls through to the status
            // checks.
            try { root = JsonNode.Parse(raw); } catch (JsonException) { }

            // Success needs both a 2xx status and a non-empty string accessToken.
            if (response.IsSuccessStatusCode && root?["accessToken"] is JsonValue access && access.TryGetValue<string>(out var token) && token.Length > 0)
            {
                // A missing or empty refresh token gives null, and ConnectorSession then keeps the
                // one it already had.
                var refresh = root["refreshToken"] is JsonValue r && r.TryGetValue<string>(out var value) && value.Length > 0 ? value : null;
                // Read as a double and truncated, so 3599.9 becomes 3599; zero, negative or
                // missing gives null, which ConnectorSession stores as no expiry.
                var expires = root["expiresIn"] is JsonValue e && e.TryGetValue<double>(out var seconds) && seconds > 0 ? (int?)seconds : null;
                return new RenewedAccess(token, refresh, expires);
            }

            var code = root?["error"]?["code"] is JsonValue c && c.TryGetValue<string>(out var text) ? text : null;

            // Only these codes mean the service has let the connection go, so only they ask for a
            // reconnect.
            if (code is "service_refused" or "invalid_request" or "invalid_host")
                throw new ConnectorRenewalException(service.Name + " no longer accepts Jural’s access.", true);
            if (code == "not_configured")
                throw new ConnectorRenewalException(service.Name + "’s access has expired, and " + service.Name + " isn’t set up on the Jural AI server just now, so it can’t be renewed.", false);
            // Checked after the error codes, so a recognised code decides the message even when
            // the status is 401.
            if ((int)response.StatusCode == 401)
                throw new ConnectorRenewalException(service.Name + "’s access has expired, and the Jural AI server didn’t accept this copy of Jural to renew it. Sign in to Jural again from Account, then try again.", false);

            // Any other failure is treated as passing, so the same connection can be renewed
            // again.
            throw new ConnectorRenewalException($"{service.Name}’s access has expired, and renewing it failed (the Jural AI server answered {(int)response.StatusCode}). Try again in a minute.", false);
        }
    }
}
