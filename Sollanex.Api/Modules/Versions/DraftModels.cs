using System.ComponentModel.DataAnnotations;

namespace Sollanex.Api.Modules.Versions;

public sealed record DraftResponse(int Revision, DateTimeOffset DraftUpdatedAt);

/// <summary>The working copy to keep as the draft, with the revision it was read at.</summary>
public sealed record DraftRequest(
    [property: Required][property: MinLength(2)] string Sfdt,
    [property: Range(0, int.MaxValue)] int Revision);

/// <summary>
/// Sfdt must be at least two characters, so an empty string is rejected; Revision must be zero or
/// more.
/// </summary>
public sealed record SaveRequest(
    [property: Required][property: MinLength(2)] string Sfdt,
    [property: Required] string Text,
    [property: Range(0, int.MaxValue)] int Revision);
