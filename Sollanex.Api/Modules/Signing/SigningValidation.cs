namespace Sollanex.Api.Modules.Signing;

/// <summary>
/// Raised when a signer's details don't pass validation, carrying the problems by field.
/// </summary>
public sealed class SigningValidation(Dictionary<string, string[]> errors)
    : Exception("The signer's details aren't right.")
{
    /// <summary>
    /// Each key is a field name and its array holds every problem found for that field, so one
    /// field can report several at once.
    /// </summary>
    public Dictionary<string, string[]> Errors { get; } = errors;
}
