namespace Sollanex.Core.Domain;

/// <summary>
/// Members take implicit values from zero in declared order, so reordering changes stored numbers.
/// </summary>
public enum ChatStatus
{
    Pending,
    Done,
    Failed,
    Stopped
}

/// <summary>Who wrote a chat message; stored as text.</summary>
public enum ChatRole
{
    User,
    Assistant
}

public static class SigningTags
{
    /// <summary>
    /// Text tag marking a document as waiting for signature.
    /// </summary>
    public const string Awaiting = "awaiting";
    public const string Signed = "signed";
}

public enum SignatureRequestStatus
{
    Draft,
    Sent,
    Completed,
    Voided
}
