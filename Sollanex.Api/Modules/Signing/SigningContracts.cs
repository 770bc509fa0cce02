/*
 * Immutable records that nest into one signing snapshot: SigningView pairs a signer list and a
 * lock flag with an optional request, which in turn carries its own per-signer rows with view and
 * sign timestamps.
 */
namespace Sollanex.Api.Modules.Signing;

public sealed record RequestSignerView(
    string Id,
    string Name,
    string Email,
    string Link,
    string Status,
    DateTimeOffset? ViewedAt,
    DateTimeOffset? SignedAt);

public sealed record SignatureRequestView(
    Guid Id,
    string Status,
    string Title,
    DateTimeOffset? SentAt,
    DateTimeOffset? CompletedAt,
    DateTimeOffset? VoidedAt,
    DateTimeOffset? LastSyncedAt,
    string? Error,
    IReadOnlyList<RequestSignerView> Signers);

public sealed record SigningView(
    IReadOnlyList<SignerView> Signers,
    SignatureRequestView? Request,
    bool Locked);
