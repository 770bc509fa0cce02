namespace Sollanex.Api.Modules.Connectors;

/// <summary>
/// Renewing a connector's access token from its refresh token.
/// </summary>
public interface IConnectorRenewal
{
    /// <summary>
    /// A fresh access token for the service, or `null` when the renewal was refused.
    /// </summary>
    Task<RenewedAccess?> RenewAsync(
        ConnectorService service, string host, string refreshToken, CancellationToken ct);
}
