namespace Sollanex.Api.Modules.Signing;

/// <summary>
/// Raised when a cloud-signing provider call fails or can't be parsed.
/// </summary>
public sealed class SigningCloudException : Exception
{
    public SigningCloudException(CloudFailure failure, string message, int? status = null)
        : base(message)
    {
        Failure = failure;
        Status = status;
    }

    /// <summary>
    /// The failure kind is kept apart from the message so callers can branch on it.
    /// </summary>
    public CloudFailure Failure { get; }

    /// <summary>
    /// Optional and stays null unless the caller passes one.
    /// </summary>
    public int? Status { get; }
}
