using System.ComponentModel.DataAnnotations;
using Sollanex.Core.Domain;

namespace Sollanex.Api.Modules.Versions;

/// <summary>
/// Name and Notes are length-checked only when given; Sfdt and Text carry no validation here.
/// </summary>
public sealed record CreateVersionRequest(
    Guid FromVersionId,
    VersionKind Kind,
    [property: StringLength(120)] string? Name,
    [property: StringLength(2000)] string? Notes,
    string? Sfdt,
    string? Text);

public sealed record VersionDetailsRequest(
    [property: StringLength(120)] string? Name,
    [property: StringLength(2000)] string? Notes);

/// <summary>
/// CurrentRevision is the newer revision that SavedBy saved at SavedAt.
/// </summary>
public sealed record VersionConflict(
    string Message,
    int CurrentRevision,
    DateTimeOffset SavedAt,
    string SavedBy);
