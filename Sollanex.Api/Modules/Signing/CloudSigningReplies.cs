using System.Text.Json.Serialization;
using Sollanex.Api.Utilities;

namespace Sollanex.Api.Modules.Signing;

/// <summary>The service's answer to a new request: its id and where to upload the PDF.</summary>
/// <param name="Upload">Where to upload the document; CreateAsync refuses an answer without it.</param>
public sealed record CreatedCloudRequest(
    string? Id,
    CloudUpload? Upload);

/// <summary>One person to sign, and where in the PDF their mark goes.</summary>
/// <param name="Id">The app's signer id, as sent in CloudSignerInput.Id.</param>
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
/// <param name="Image">The drawn signature as a data URL; it is written into the document and left out of the stored snapshot.</param>
public sealed record CloudSignature(
    string? FieldId,
    string? SignerId,
    string? Image,
    [property: JsonConverter(typeof(LenientTimeConverter))] DateTimeOffset? SignedAt);

/// <summary>One request as the signing service reports it; stored as the snapshot the signing panel shows.</summary>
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
