using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;

namespace Sollanex.Api.Modules.Assistant;

/// <summary>
/// An API key set while the service runs, used ahead of the configured one.
/// </summary>
public sealed class AssistantKey
{
    /// <summary>
    /// Volatile so a key set on one thread is seen by requests running on others, with no lock.
    /// </summary>
    volatile string? _value;

    public string? Value
    {
        get => _value;
        set => _value = value;
    }
}

    /// <summary>
    /// A failed request, with a message that can be shown as it is.
    /// </summary>
    public sealed class OpenAiException : Exception
    {
        public OpenAiException(string message) : base(message)
        {
        }
    }

/// <summary>
/// The OpenAI Responses API.
///
/// Every turn is streamed, and the service stores none of it (store is always
/// false), so the reasoning is asked for encrypted, to be carried into the next
/// turn. There is no SDK here: the requests and the event stream are handled
/// by hand.
/// </summary>
public sealed class OpenAiResponses
{
    readonly HttpClient _http;
    readonly IConfiguration _config;
    readonly AssistantKey? _key;

    const int Attempts = 3;

    public OpenAiResponses(HttpClient http, IConfiguration config, AssistantKey? current = null)
    {
        _http = http;
        _config = config;
        _key = current;
    }

    /// <summary>
    /// A key set at run time wins over the configured one; an empty string on either counts as
    /// absent.
    /// </summary>
    string? ApiKey => _key?.Value is { Length: > 0 } set ? set : _config["OpenAI:ApiKey"] is { Length: > 0 } configured ? configured : null;
    public string Model => _config["OpenAI:Model"] ?? "gpt-5.6-luna";
    string BaseUrl => (_config["OpenAI:BaseUrl"] ?? "https://api.openai.com/v1").TrimEnd('/');

    string Effort =>
        _config["OpenAI:ReasoningEffort"] ?? "medium";

    public bool Configured => ApiKey != null;

    /// <summary>
    /// Streams one turn, handing every event but the last to <paramref name="onEvent"/>, and
    /// answers the completed response. A connection that drops before any event
    /// arrived is tried again, up to three times in all.
    /// </summary>
    public async Task<JsonObject> StreamAsync(
        JsonObject turn,
        Func<JsonObject, Task> onEvent,
        CancellationToken ct,
        string? effort = null)
    {
        var key = ApiKey ?? throw new OpenAiException("No OpenAI API key is configured.");

        // The body is cloned so the caller's turn is left unchanged, and these fields always
        // override whatever the turn itself set.
        var body = turn.DeepClone().AsObject();
        body["model"] = Model;
        body["store"] = false;
        body["stream"] = true;
        body["include"] = new JsonArray("reasoning.encrypted_content");
        body["reasoning"] = new JsonObject { ["effort"] = effort ?? Effort };

        for (var attempt = 1; ; attempt++)
        {
            // Reset on every attempt; once an event has reached the caller, a retry would hand it
            // duplicate events, so the failure is reported instead.
            var started = false;

            try
            {
                return await SendAsync(body, key, ev =>
                {
                    started = true;
                    return onEvent(ev);
                }, ct);
            }
            catch (Exception e) when (e is HttpRequestException or IOException or Interrupted
                && !started && attempt < Attempts && !ct.IsCancellationRequested)
            {
                // The delay grows with the square of the attempt: with the default of 2 seconds,
                // that is 2 after the first try and 8 after the second.
                await Task.Delay(TimeSpan.FromSeconds(attempt * attempt * RetrySeconds), ct);
            }
            catch (Exception e) when (e is HttpRequestException or IOException or Interrupted)
            {
                throw new OpenAiException(
                    $"OpenAI couldn't be reached after {attempt} {(attempt == 1 ? "try" : "tries")}: the connection dropped ({e.Message}). Check the internet connection, then try again.");
            }
        }
    }

    double RetrySeconds => _config.GetValue("OpenAI:RetrySeconds", 2.0);

    /// <summary>
    /// The body of a failed reply, when it is a JSON object.
    /// </summary>
    static JsonObject? ReadError(string text)
    {
        try
        {
            return JsonNode.Parse(text) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    async Task<JsonObject> SendAsync(
        JsonObject body,
        string key,
        Func<JsonObject, Task> onEvent,
        CancellationToken ct)
    {
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());

        using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/responses")
        {
            Content = new ByteArrayContent(bytes)
            {
                Headers = { ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" } }
            }
        };

        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
        // The hex SHA-256 of the exact bytes sent, so the body is encoded once and those same
        // bytes are both hashed and posted.
        request.Headers.Add("x-amz-content-sha256", Convert.ToHexStringLower(SHA256.HashData(bytes)));

        foreach (var header in _config.GetSection("OpenAI:Headers").GetChildren())
        {
            // Extra headers come from configuration; empty values are skipped, and the header is
            // added unvalidated so names the client would otherwise refuse still get through.
            if (header.Value is { Length: > 0 } value)
                request.Headers.TryAddWithoutValidation(header.Key, value);
        }

        // ResponseHeadersRead lets events be read as they arrive, instead of waiting for the whole
        // stream to buffer.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);

        if (!response.IsSuccessStatusCode)
        {
            var error = ReadError(await response.Content.ReadAsStringAsync(ct));
            var message = error?["error"]?["message"]?.GetValue<string>()
                ?? $"OpenAI answered {(int)response.StatusCode}.";
            var code = error?["error"]?["code"]?.GetValue<string>();

            // Only 5xx and 429 are retried, and never when the error code is one of FinalCodes.
            var retry = ((int)response.StatusCode >= 500 || response.StatusCode == HttpStatusCode.TooManyRequests)
                && (code == null || !FinalCodes.Contains(code));

            Exception failure = retry ? new Interrupted(message) : new OpenAiException(message);
            throw failure;
        }

        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(ct));

        while (await reader.ReadLineAsync(ct) is { } line)
        {
            // Only data lines matter; event names, comments and blank separator lines are skipped.
            if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;

            var data = line[5..].Trim();
            if (data == "[DONE]") break;

            if (JsonNode.Parse(data) is not JsonObject ev) continue;

            switch (ev["type"]?.GetValue<string>())
            {
                case "response.completed":
                    return ev["response"]?.AsObject()
                        ?? throw new OpenAiException("OpenAI sent an empty answer.");
                case "response.incomplete":
                    var reason = ev["response"]?["incomplete_details"]?["reason"]?.GetValue<string>();
                    throw new OpenAiException("The model stopped before finishing (" + (reason ?? "incomplete") + ").");
                case "response.failed":
                    throw new OpenAiException(
                        ev["response"]?["error"]?["message"]?.GetValue<string>() ?? "The model failed.");
                case "error":
                    throw new OpenAiException(
                        ev["message"]?.GetValue<string>() ?? "OpenAI reported an error.");
                default:
                    // Terminal events return or throw above, so the caller gets only the
                    // intermediate ones.
                    await onEvent(ev);
                    break;
            }
        }

        // The stream closed, or sent [DONE], without response.completed; this is not an
        // Interrupted, so it is never retried.
        throw new OpenAiException("OpenAI's answer ended early.");
    }

    /// <summary>Error codes that say no more tokens will be accepted today: retrying would only convert one failure into a longer one.</summary>
    static readonly HashSet<string> FinalCodes = new()
    {
        "insufficient_quota", "daily_limit_reached", "daily_capacity_reached", "assistant_paused"
    };

    /// <summary>A failure worth another try: the service was busy or broke off.</summary>
    sealed class Interrupted : Exception
    {
        public Interrupted(string message) : base(message)
        {
        }
    }
}

public sealed record BriefFile(
    string Key,
    Guid Id,
    string Name,
    string ContentType,
    long Size,
    string Where);
