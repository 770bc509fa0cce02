/*
 * Record types describing connectors: a status summary, a connect request checked through data
 * annotations, an on/off toggle, and a set of access credentials.
 */
using System.ComponentModel.DataAnnotations;

namespace Sollanex.Api.Modules.Connectors;

public sealed record ConnectorSummary(
    string Id,
    string Name,
    string Reads,
    bool Connected,
    bool Enabled,
    string? Account,
    string? Host,
    DateTimeOffset? ConnectedAt,
    string DefaultHost);

/// <summary>
/// AccessToken is required and Host may be at most 200 characters; RefreshToken, ExpiresIn and Host
/// may be left null.
/// </summary>
public sealed record ConnectRequest(
    [property: Required] string AccessToken,
    string? RefreshToken,
    int? ExpiresIn,
    [property: StringLength(200)] string? Host);

public sealed record ConnectorToggle(bool Enabled);

public sealed record ConnectorAccess(
    string AccessToken,
    string? RefreshToken,
    DateTimeOffset? ExpiresAt);
