/*
 * Serves /api/connectors: it lists every known connector service with its stored connection, and
 * connects, switches on or off, or disconnects one by id. The catalogue of services comes from
 * ConnectorAccounts, while Connection rows in SollanexDbContext hold this install's state per
 * provider. Connect verifies the access token against the resolved host before saving anything,
 * then stores the tokens encrypted through ConnectorSecrets. Each change adds an audit entry that
 * is saved in the same SaveChangesAsync call as the change.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Sollanex.Api.Infrastructure;
using Sollanex.Core.Data;
using Sollanex.Core.Domain;

namespace Sollanex.Api.Modules.Connectors;

/// <summary>What a connector is, whether this install has one connected, and the sign-in for
/// the one that is.
///
/// <see cref="ConnectorAccounts"/> says what each is and how to reach it; this file says what
/// the app does with that.</summary>
public static class ConnectorEndpoints
{
    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web);

    public static IEndpointRouteBuilder MapConnectorEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/connectors").WithTags("Connectors");

        group.MapGet("/", List);
        group.MapPost("/{id}", Connect);
        group.MapPatch("/{id}", Toggle);
        group.MapDelete("/{id}", Disconnect);

        return app;
    }

    private static async Task<Ok<List<ConnectorSummary>>> List(
        SollanexDbContext db, CancellationToken ct)
    {
        // Keyed by provider id, so one row per provider is expected; ToDictionaryAsync throws on a
        // duplicate key. Rows for providers outside Services are never shown, because the list is
        // built from Services.
        var connections = await db.Connections.AsNoTracking().ToDictionaryAsync(c => c.Provider, ct);

        return TypedResults.Ok(ConnectorAccounts.Services
            .Select(s => Summary(s, connections.GetValueOrDefault(s.Id)))
            .ToList());
    }

    /// <summary>
    /// Connected means a row exists, and Enabled is false when there is none. An empty stored host
    /// is reported as null.
    /// </summary>
    private static ConnectorSummary Summary(ConnectorService service, Connection? c) =>
        new(service.Id, service.Name, service.Reads, c is not null, c?.Enabled == true, c?.Account,
            c is null || c.Host.Length == 0 ? null : c.Host,
            c?.ConnectedAt, service.DefaultHost);

    /// <summary>Checks the sign-in before it keeps it — and keeps the host it was checked
    /// against, which is not always the host the reader typed.</summary>
    private static async Task<Results<Ok<ConnectorSummary>, NotFound, ValidationProblem>> Connect(
        string id, ConnectRequest request,
        SollanexDbContext db, ConnectorAccounts accounts, ConnectorSecrets secrets, IUserContext user,
        TimeProvider clock, CancellationToken ct)
    {
        var service = ConnectorAccounts.Find(id);
        if (service is null) return TypedResults.NotFound();

        // A null host means the typed host isn't accepted for this service, so the refusal is
        // filed under the host field.
        var host = ConnectorAccounts.HostFor(service, request.Host);
        if (host is null)
            return Refused("host", service.Name + " isn’t at " + request.Host + ".");

        string account;
        // Nothing is written until WhoAsync returns, so a rejected token leaves any existing
        // connection as it was.
        try { account = await accounts.WhoAsync(service, host, request.AccessToken, ct); }
        catch (ConnectorException e) { return Refused("accessToken", e.Message); }

        var now = clock.GetUtcNow();
        var access = new ConnectorAccess(
            request.AccessToken, request.RefreshToken,
            request.ExpiresIn > 0 ? now.AddSeconds(request.ExpiresIn.Value) : null);

        var connection = await db.Connections.FirstOrDefaultAsync(c => c.Provider == id, ct);
        if (connection is null)
        {
            // The empty Secret and untrimmed Account are placeholders that the lines below
            // overwrite before saving.
            connection = new Connection { Provider = id, Account = account, Secret = "", ConnectedAt = now };
            db.Connections.Add(connection);
        }

        // Caps the account at 300 characters; the audit text uses this capped value.
        connection.Account = account.Length > 300 ? account[..300] : account;
        connection.Host = host;
        connection.Secret = secrets.Protect(JsonSerializer.Serialize(access, Json));
        connection.Enabled = true;
        // Connecting again is the reconnect a lapsed sign-in asks for.
        connection.NeedsReconnect = false;
        // ConnectedAt is reset on every connect, so it records the latest sign-in, not the first.
        connection.ConnectedAt = now;
        connection.UpdatedAt = now;

        db.Audit(user.Name, "connector.connected", null, service.Name + ": " + connection.Account, now);
        await db.SaveChangesAsync(ct);

        return TypedResults.Ok(Summary(service, connection));
    }

    private static async Task<Results<Ok<ConnectorSummary>, NotFound>> Toggle(
        string id, ConnectorToggle request,
        SollanexDbContext db, IUserContext user, TimeProvider clock, CancellationToken ct)
    {
        var service = ConnectorAccounts.Find(id);
        if (service is null) return TypedResults.NotFound();

        var connection = await db.Connections.FirstOrDefaultAsync(c => c.Provider == id, ct);
        if (connection is null) return TypedResults.NotFound();

        var now = clock.GetUtcNow();
        // Only the Enabled flag changes; the stored tokens and host stay as they are.
        connection.Enabled = request.Enabled;
        connection.UpdatedAt = now;
        db.Audit(user.Name, request.Enabled ? "connector.on" : "connector.off", null, service.Name, now);
        await db.SaveChangesAsync(ct);

        return TypedResults.Ok(Summary(service, connection));
    }

    /// <summary>Forgetting the account also forgets the sign-in; leaving it on file would let
    /// the reader look disconnected while the app can still act in her name.</summary>
    private static async Task<Results<NoContent, NotFound>> Disconnect(
        string id, SollanexDbContext db, IUserContext user, TimeProvider clock, CancellationToken ct)
    {
        var service = ConnectorAccounts.Find(id);
        if (service is null) return TypedResults.NotFound();

        var connection = await db.Connections.FirstOrDefaultAsync(c => c.Provider == id, ct);
        // Disconnecting something never connected still answers 204, and only an actual removal is
        // audited and saved.
        if (connection is not null)
        {
            db.Connections.Remove(connection);
            db.Audit(user.Name, "connector.disconnected", null, service.Name, clock.GetUtcNow());
            await db.SaveChangesAsync(ct);
        }

        return TypedResults.NoContent();
    }

    /// <summary>
    /// Builds a validation problem with one message under the named field.
    /// </summary>
    private static ValidationProblem Refused(string field, string message) => TypedResults.ValidationProblem(
        new Dictionary<string, string[]> { [field] = [message] });
}
