namespace Sollanex.Core.Domain;

/// <summary>
/// One person a project's documents are sent to for signature. Per project, because the
/// same company is a different set of people for a medical report and for a legal one.
/// </summary>
public sealed class DocumentSigner
{
    /// <summary>
    /// Signers belong to one project, so the same email under two projects is two separate rows.
    /// </summary>
    public Guid ProjectId { get; init; }

    /// <summary>Assigned when the list is saved, never changed after — it is what a
    /// signature request's snapshot cites, so renaming a signer here reaches no request
    /// already sent. Generated rather than taken from the UI: the signing link carries
    /// it, and the signer's email is not a token worth trusting in a URL.</summary>
    public required string Id { get; init; }

    public required string Name { get; set; }
    public required string Email { get; set; }

    /// <summary>Where the box sits on the signed document, from left to right.</summary>
    public int Position { get; set; }
    /// <summary>
    /// Position orders the boxes. Equal positions leave their order undefined.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; }
}
