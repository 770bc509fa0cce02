namespace Sollanex.Api.Modules.Connectors;

/// <summary>
/// Talking to a connector's service under the connector's own token.
/// </summary>
public interface IConnectorApi
{
    /// <summary>
    /// Sends one read request to the connector's service and gives back its reply.
    /// </summary>
    Task<ConnectorReply> GetAsync(ConnectorGet request, CancellationToken ct);
}
