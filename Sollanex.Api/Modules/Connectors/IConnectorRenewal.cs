namespace Sollanex.Api.Modules.Connectors;

/// <summary>
/// Renewing a connector's access token from its refresh token.
/// </summary>
public interface IConnectorRenewal
{
    /// <summary>
    /// A fresh access token for the service. A refusal throws <see cref="ConnectorRenewalException"/>;
    /// its Reconnect says whether the connection itself is gone.
    /// </summary>
    Task<RenewedAccess> RenewAsync(
        ConnectorService service, string host, string refreshToken, CancellationToken ct);
}
