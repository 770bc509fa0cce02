using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Sollanex.Core.Data;
using Sollanex.Core.Domain;

namespace Sollanex.Api.Modules.Connectors;

/// <summary>
/// Reading a case file out as the text it holds, so a lawyer can work from a brief, a draft or a
/// statement that already exists.
///
/// A Word file has to be unpacked before it can be any use, and a PDF is laid out by Syncfusion.
/// </summary>
public static class ConnectorDocuments
{
    /// <summary>Those a model can read as text once they are unpacked.</summary>
    private static readonly string[] Word = [".docx", ".doc", ".docm", ".dotx", ".rtf", ".odt"];

    /// <summary>Those that are text already.</summary>
    private static readonly string[] Plain = [".txt", ".md", ".csv", ".eml"];

    /// <summary>True when there is some fair way of reading the file out.</summary>
    public static bool CanRead(string name, string? contentType) => Kind(name, contentType) is not null;

    /// <summary>
    /// The file as text, or <c>null</c> when it is none of the kinds this reads or cannot be opened.
    /// </summary>
    public static string? Text(byte[] file, string name, string? contentType)
    {
        try
        {
            return Kind(name, contentType) switch
            {
                "word" => WordText(file),
                "pdf" => PdfText(file),
                "text" => Encoding.UTF8.GetString(file).Trim(),
                _ => null,
            };
        }
        catch (Exception e) when (e is not OutOfMemoryException) { return null; }
    }

    private static string? Kind(string name, string? contentType)
    {
        var extension = Path.GetExtension(name).ToLowerInvariant();
        var type = contentType?.ToLowerInvariant() ?? "";

        // PDF is checked first, so a file named ".pdf" is parsed as PDF whatever content type it
        // carries, and the extension or the type alone is enough.
        if (extension is ".pdf" || type == "application/pdf") return "pdf";
        if (Word.Contains(extension) || type.Contains("wordprocessingml") || type == "application/msword" || type == "application/rtf") return "word";
        // Any "text/" type counts, so a file with an unknown extension sent as "text/html" is read
        // as UTF-8 text.
        if (Plain.Contains(extension) || type.StartsWith("text/", StringComparison.Ordinal)) return "text";
        return null;
    }

    private static string WordText(byte[] file)
    {
        using var stream = new MemoryStream(file);
        using var document = new Syncfusion.DocIO.DLS.WordDocument(stream, Syncfusion.DocIO.FormatType.Automatic);
        return document.GetText().Trim();
    }

    private static string PdfText(byte[] file)
    {
        using var pdf = new Syncfusion.Pdf.Parsing.PdfLoadedDocument(file);
        var builder = new StringBuilder();
        // Pages are joined one per line, in page order.
        foreach (Syncfusion.Pdf.PdfPageBase page in pdf.Pages) builder.AppendLine(page.ExtractText(true));
        return builder.ToString().Trim();
    }
}

/// <summary>
/// A connector request could not be made, or the service would not let it happen.
/// </summary>
public sealed class ConnectorReadException(string message) : Exception(message);

/// <summary>
/// Reading from an external service on the lawyer's behalf, renewing the access when it has
/// expired and marking the connection for reconnecting when it cannot be renewed.
/// </summary>
public sealed class ConnectorSession(Connection connection, ConnectorService service, SollanexDbContext db, ConnectorSecrets secrets, IConnectorApi api, IConnectorRenewal renewal, TimeProvider clock)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Access is renewed when it has two minutes or less left, so a token expiring at 10:02 is
    /// renewed from 10:00 on.
    /// </summary>
    private static readonly TimeSpan Margin = TimeSpan.FromMinutes(2);

    /// <summary>
    /// One gate per service. Sessions talking to the same service at once must not spend each
    /// other's refresh token, because the first would win and the second would lose.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Renewing = new();

    public string Name => service.Name;
    public string Host => connection.Host;

    public string ReconnectMessage => Name + " no longer accepts Jural’s access (it expired or was withdrawn), "
        + "so it can’t be read. Ask the lawyer to reconnect " + Name + " on the Connectors screen, then ask again.";

    /// <summary>A GET against the service, renewing the access first if it is dead.</summary>
    public async Task<ConnectorReply> GetAsync(string url, string what, CancellationToken ct,
        IReadOnlyDictionary<string, string>? headers = null, long maxBytes = ConnectorGet.DefaultMaxBytes)
    {
        var access = Open() ?? throw await Lapsed();
        // Access with no refresh token is used as it stands even when near expiry; only an actual
        // 401 writes it off.
        if (Expiring(access) && access.RefreshToken is not null) access = await RenewAsync(access, ct) ?? throw await Lapsed();

        var reply = await SendAsync(new ConnectorGet(url, access.AccessToken, headers, maxBytes), ct);
        if (reply.Status == 401)
        {
            // Answered 401: the token quietly failed, so renew once and try once more.
            if (access.RefreshToken is null) throw await Lapsed();
            // Forced, so a token another session renewed meanwhile is taken even if near expiry,
            // rather than spending the refresh token once more.
            access = await RenewAsync(access, ct, force: true) ?? throw await Lapsed();
            reply = await SendAsync(new ConnectorGet(url, access.AccessToken, headers, maxBytes), ct);
            if (reply.Status == 401) throw await Lapsed();
        }

        if (reply.Status is >= 200 and < 300) return reply;
        throw new ConnectorReadException(Refusal(reply, what));
    }

    /// <summary>
    /// A GET that ought to answer with JSON. A body that does not parse is its own error rather
    /// than being thrown at the model.
    /// </summary>
    public async Task<JsonNode> GetJsonAsync(string url, string what, CancellationToken ct,
        IReadOnlyDictionary<string, string>? headers = null)
    {
        var reply = await GetAsync(url, what, ct, headers);
        // An answer that was cut short would be read as a wrong answer, so the ask is for less at a time.
        if (reply.Truncated) throw new ConnectorReadException(Name + "’s answer about " + what + " was too large to read. Ask for less at a time.");
        try { return JsonNode.Parse(reply.Body) ?? throw new JsonException("empty"); }
        catch (JsonException) { throw new ConnectorReadException(Name + " sent an answer about " + what + " that couldn’t be read."); }
    }

    /// <summary>
    /// The request. A service that could not be reached is said about in the terms the rest of
    /// this class uses, because the model is being told.
    /// </summary>
    private async Task<ConnectorReply> SendAsync(ConnectorGet get, CancellationToken ct)
    {
        try { return await api.GetAsync(get, ct); }
        catch (Exception e) when (e is HttpRequestException or IOException || (e is TaskCanceledException && !ct.IsCancellationRequested))
        { throw new ConnectorReadException(Name + " couldn’t be reached. Check the internet connection, then try again."); }
    }

    private ConnectorAccess? Open()
    {
        var json = secrets.Unprotect(connection.Secret);
        // Null when the secret cannot be unprotected, which callers treat as a lapsed connection.
        return json is null ? null : JsonSerializer.Deserialize<ConnectorAccess>(json, Json);
    }

    private bool Expiring(ConnectorAccess access) => access.ExpiresAt is { } at && at - Margin <= clock.GetUtcNow();

    /// <summary>
    /// Asks for a fresh access and keeps it. Renewals of the same service are taken one at a
    /// time: the service rotates the refresh token, so when two sessions renew at once the loser is
    /// left holding a token the first one has already spent. So the first asker renews, and one that
    /// waited while another renewed uses what it brought back rather than spending the refresh token again.
    /// <paramref name="force"/> is for an access the service refused before it was due to expire:
    /// the copy that came back with it is the one to use, however near the expiry it carries.
    /// </summary>
    private async Task<ConnectorAccess?> RenewAsync(ConnectorAccess used, CancellationToken ct, bool force = false)
    {
        var gate = Renewing.GetOrAdd(service.Id, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try
        {
            var entry = db.Entry(connection);
            // Reloaded under the gate so the check below sees a token another session saved while
            // this one waited; a row deleted meanwhile leaves the entry detached.
            if (entry.State != EntityState.Detached) await entry.ReloadAsync(ct);
            if (entry.State == EntityState.Detached)
                throw new ConnectorReadException(Name + " was disconnected on the Connectors screen, so it can’t be read.");

            var current = Open();
            if (current is null) return null;
            // A different token than the one this caller used means another session already
            // renewed it; that copy is returned instead of renewing again.
            if (current.AccessToken != used.AccessToken && (!Expiring(current) || force)) return current;

            var refreshToken = current.RefreshToken;
            if (refreshToken is null) return null;

            RenewedAccess renewed;
            try { renewed = await renewal.RenewAsync(service, connection.Host, refreshToken, ct); }
            // A service that refuses to renew is no longer a connection, so this one is written off.
            catch (ConnectorRenewalException e) when (e.Reconnect) { return null; }
            catch (ConnectorRenewalException e) { throw new ConnectorReadException(e.Message); }

            var now = clock.GetUtcNow();
            // A renewal that brings no new refresh token keeps the old one; no lifetime means no
            // expiry, so that access is never renewed early.
            var access = new ConnectorAccess(renewed.AccessToken, renewed.RefreshToken ?? refreshToken,
                renewed.ExpiresIn is > 0 ? now.AddSeconds(renewed.ExpiresIn.Value) : null);

            connection.Secret = secrets.Protect(JsonSerializer.Serialize(access, Json));
            connection.NeedsReconnect = false;
            connection.UpdatedAt = now;
            // Not cancellable, so a rotated refresh token already spent on the server is always
            // stored.
            await db.SaveChangesAsync(CancellationToken.None);
            return access;
        }
        finally { gate.Release(); }
    }

    private async Task<ConnectorReadException> Lapsed()
    {
        // Under the same lock that renews, so a renewal under way finishes before the connection
        // is marked as needing a reconnect.
        var gate = Renewing.GetOrAdd(service.Id, _ => new SemaphoreSlim(1, 1));
        // Waits without the caller's token so the mark is always written once the reason for it is
        // known.
        await gate.WaitAsync(CancellationToken.None);
        try
        {
            // Written once, and only while the connection is still tracked.
            if (!connection.NeedsReconnect && db.Entry(connection).State != EntityState.Detached)
            {
                connection.NeedsReconnect = true;
                connection.UpdatedAt = clock.GetUtcNow();
                await db.SaveChangesAsync(CancellationToken.None);
            }
        }
        finally { gate.Release(); }

        return new ConnectorReadException(ReconnectMessage);
    }

    /// <summary>What a refused request is worth telling the model.</summary>
    private string Refusal(ConnectorReply reply, string what)
    {
        // The service's own words are kept, because they are the ones that name what was denied.
        string? reason = null;
        try
        {
            var node = JsonNode.Parse(reply.Body);
            var error = node?["error"] as JsonObject;
            var message = error is null ? node?["message"] : error["message"];
            reason = message is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
        }
        catch (JsonException) { }
        // The service's reason is kept to 200 characters plus an ellipsis so a long body can't
        // flood the message.
        if (reason is not null && reason.Length > 200) reason = reason[..200] + "…";
        var because = reason is { Length: > 0 } ? " (" + reason + ")" : "";

        // 429 and 5xx leave out the service's reason and give only a retry hint.
        return reply.Status switch
        {
            403 => $"{Name} didn’t allow reading {what}: the account hasn’t given Jural permission for it{because}. The lawyer may need to reconnect {Name} on the Connectors screen, or ask their administrator.",
            404 => $"{Name} has no such {what}{because}. Check the ID, or search again.",
            429 => Name + " is limiting how often it can be asked just now. Try again in a minute.",
            >= 500 => $"{Name} had a problem answering ({reply.Status}). Try again in a minute.",
            _ => $"{Name} refused the request for {what} ({reply.Status}){because}.",
        };
    }
}
