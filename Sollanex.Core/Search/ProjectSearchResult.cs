namespace Sollanex.Core.Search;

/// <summary>
/// Rank is nullable. Signing defaults to null, so callers may omit it.
/// </summary>
public sealed record ProjectSearchHit(Guid Id, string Name, string Client, string TemplateId, Guid? FolderId,
    DateTimeOffset UpdatedAt, string Snippet, double? Rank, string? Signing = null);

public sealed record ProjectSearchResult(IReadOnlyList<ProjectSearchHit> Items, int Total);
