using System.Text.Json.Serialization;
using Sollanex.Api.Utilities;

namespace Sollanex.Api.Modules.Signing;

/// <summary>What we got back after handing a PDF + signer list to the provider.</summary>
public sealed record CreatedCloudRequest(
    string? Id,
    /// <summary>Present when the provider returns the upload target with the order (InfoTrack does; Docusign handoff will).</summary>
    CloudUpload? Upload);

/// <summary>One person to sign, and where in the PDF their mark goes.</summary>
/// <param name="Id">Who the signer maps to (a mortgagor's party id, or the LIXI signer element id for a reused order).</param>
/// <param name="Link">Where they land when they tap the signing email — the provider's own page, never ours.</param>
public sealed record CloudSigner(
    string? Id,
    string? Name,
    string? Email,
    string? Link,
    string? Status,
    [property: JsonConverter(typeof(LenientTimeConverter))] DateTimeOffset? ViewedAt,
    [property: JsonConverter(typeof(LenientTimeConverter))] DateTimeOffset? SignedAt);

/// <summary>A named signature box on a page of the PDF.</summary>
/// <param name="Image">The drawn signature itself — our backup copy, beyond the provider's own PDF.</param>
public sealed record CloudSignature(
    string? FieldId,
    string? SignerId,
    string? Image,
    [property: JsonConverter(typeof(LenientTimeConverter))] DateTimeOffset? SignedAt);

/// <summary>Requests we've sent, flattened to what the console renders.</summary>
public sealed record CloudRequestView
{
    /// <summary>Our own signing id — never the provider's.</summary>
    public required string Id { get; init; }

    public string? Title { get; init; }

    /// <summary>
    /// Required, unlike Title, so every view carries a status even when it has no title or
    /// timestamps.
    /// </summary>
    public required string Status { get; init; }

    /// <summary>
    /// Goes through LenientTimeConverter like the signer and signature times, so every timestamp in
    /// a view is read the same way.
    /// </summary>
    [JsonConverter(typeof(LenientTimeConverter))]
    public DateTimeOffset? CreatedAt { get; init; }

    [JsonConverter(typeof(LenientTimeConverter))]
    public DateTimeOffset? SentAt { get; init; }

    [JsonConverter(typeof(LenientTimeConverter))]
    public DateTimeOffset? CompletedAt { get; init; }

    /// <summary>
    /// Each lifecycle time stays null until that stage is recorded for the request.
    /// </summary>
    [JsonConverter(typeof(LenientTimeConverter))]
    public DateTimeOffset? VoidedAt { get; init; }

    /// <summary>
    /// Defaults to an empty list, so the console gets no null here unless an initializer sets one
    /// explicitly.
    /// </summary>
    public IReadOnlyList<CloudSigner> Signers { get; init; } = Array.Empty<CloudSigner>();

    /// <summary>
    /// Also starts empty rather than null when not set, matching Signers.
    /// </summary>
    public IReadOnlyList<CloudSignature> Signatures { get; init; } = Array.Empty<CloudSignature>();
}
