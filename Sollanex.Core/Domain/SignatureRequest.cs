namespace Sollanex.Core.Domain;

/// <summary>
/// One document sent to an e-signature provider for its people to sign.
///
/// Cryptographic verification belongs to the provider, which is why this is kept
/// apart from the document's own versions — the thing that came back signed is a new
/// document, not a version of the working file.
///
/// One row per request rather than per signer, because a request is sent, sits, comes
/// back partially signed and is withdrawn as a unit.
/// </summary>
public sealed class SignatureRequest
{
    /// <summary>
    /// A request points at its project but carries its own copy of the signers in Snapshot.
    /// </summary>
    public Guid ProjectId { get; init; }

    /// <summary>The row's own id, chosen here: it is the reference sent to the provider
    /// and carried back on its webhooks, which is what correlates them.</summary>
    public Guid Id { get; init; } = Guid.CreateVersion7();

    /// <summary>The provider's id for the document.</summary>
    public string? RemoteId { get; set; }
    /// <summary>
    /// Status is what the provider last reported, as seen at LastSyncedAt.
    /// </summary>
    public SignatureRequestStatus Status { get; set; }

    public required string Title { get; set; }
    public required string SentBy { get; init; }

    /// <summary>The signers as of the request, as JSON, in the order handed to the
    /// provider. Copied rather than referenced: the people against a project change, and a
    /// request from last month has to keep showing who it went to.</summary>
    public string? Snapshot { get; set; }
    /// <summary>
    /// SentAt stays null until the provider accepts the request; RemoteId is set at that point too.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? SentAt { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
    /// <summary>
    /// CompletedAt and VoidedAt mark how the request ended.
    /// </summary>
    public DateTimeOffset? VoidedAt { get; set; }
    public DateTimeOffset? LastSyncedAt { get; set; }
    /// <summary>
    /// Holds the last error from the provider, not the history of errors.
    /// </summary>
    public string? LastError { get; set; }

    /// <summary>When the signed result was applied — once.</summary>
    public DateTimeOffset? AppliedAt { get; set; }
}
