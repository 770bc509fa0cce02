namespace Sollanex.Api.Modules.Signing;

/// <summary>
/// What the person is told when signing can't go ahead, written once:
/// <see cref="SignIn"/> when no one is signed in;
/// <see cref="Unreachable"/> when the signing service can't be reached;
/// <see cref="Locked"/> when a document sent for signature is to be changed.
/// </summary>
public static class SigningMessages
{
    public const string SignIn = "Sign in to send for signature";
    /// <summary>
    /// The other messages name no service, but this one names it, so it must change if the signing
    /// service changes.
    /// </summary>
    public const string Unreachable = "Couldn't reach Ixlevio's signing service. Check the internet connection.";
    /// <summary>
    /// Cancelling the request is given as the only way to be able to change the document again.
    /// </summary>
    public const string Locked = "This document was sent for signature, so it can't be changed. Cancel the request to edit it.";
}

/// <summary>Why a call to the signing cloud failed.</summary>
public enum CloudFailure
{
    /// <summary>No session; see <see cref="SigningMessages.SignIn"/>.</summary>
    SignedOut,

    /// <summary>The cloud could not be reached, or did not answer.</summary>
    Unreachable,

    /// <summary>No such request.</summary>
    NotFound,

    /// <summary>The request is not in a state that allows this.</summary>
    Conflict,

    /// <summary>The cloud refused the call.</summary>
    Refused,
}
