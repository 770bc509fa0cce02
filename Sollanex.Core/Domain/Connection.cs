namespace Sollanex.Core.Domain;

/// <summary>One configured external service — the model provider the AI calls, or a storage
/// backup target.</summary>
public sealed class Connection
{
    /// <summary>"anthropic", "google_cloud", "smb", "nas" or "ftp".</summary>
    public required string Provider { get; init; }
    /// <summary>
    /// Enabled by default. A disabled connection keeps its details, so turning it back on needs no
    /// re-entry.
    /// </summary>
    public bool Enabled { get; set; } = true;
    /// <summary>The user shown to the service — a username for a folder or FTP backup, an
    /// account email for a provider.</summary>
    public required string Account { get; set; }
    /// <summary>The service's address — a folder the backup writes into, or a URL for a
    /// provider. Not sensitive.</summary>
    public string Host { get; set; } = "";
    /// <summary>What needs to be kept secret — a password.</summary>
    public required string Secret { get; set; }
    /// <summary>Set when the connection has to be made again before it can be used.</summary>
    public bool NeedsReconnect { get; set; }
    /// <summary>When these details last passed a test.</summary>
    public DateTimeOffset ConnectedAt { get; set; }
    /// <summary>
    /// UpdatedAt moves when the details are edited; ConnectedAt moves only when a test passes. A
    /// connection that changed after its last test therefore shows UpdatedAt later than
    /// ConnectedAt.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; set; }
}
