namespace Sollanex.Api.Modules.Projects;

/// <summary>A study that has been deleted but not yet purged - still restorable.</summary>
public sealed record DeletedStudy(
    Guid Id,
    string Name,
    string? Client,
    string CurrentVersion,
    DateTimeOffset DeletedAt,
    string DeletedBy,
    DateTimeOffset PurgeAt);
