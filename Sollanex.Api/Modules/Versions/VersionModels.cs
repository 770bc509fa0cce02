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

/// <summary>A version as the list shows it, without its document.</summary>
public sealed record VersionSummary(
    Guid Id,
    string Name,
    string? Notes,
    string Number,
    DateTimeOffset SavedAt,
    string SavedBy,
    bool HasDraft,
    DateTimeOffset? DraftUpdatedAt);

/// <summary>A version with its document: the draft when there is one, else the saved body.</summary>
public sealed record VersionDetail(
    Guid Id,
    string Name,
    string? Notes,
    string Number,
    int Major,
    int Minor,
    string? Sfdt,
    bool HasDraft,
    int Revision,
    DateTimeOffset SavedAt,
    string SavedBy,
    DateTimeOffset? DraftUpdatedAt);

/// <summary>
/// CurrentRevision is the newer revision that SavedBy saved at SavedAt.
/// </summary>
public sealed record VersionConflict(
    string Message,
    int CurrentRevision,
    DateTimeOffset SavedAt,
    string SavedBy);
