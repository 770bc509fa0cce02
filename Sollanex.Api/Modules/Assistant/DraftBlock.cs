namespace Sollanex.Api.Modules.Assistant;

/// <summary>
/// One block of a drafted document: a heading, a paragraph, a bullet or numbered list, or a table.
/// </summary>
public sealed record DraftBlock(
    string Type,
    int? Level,
    string? Text,
    IReadOnlyList<string>? Items,
    IReadOnlyList<IReadOnlyList<string>>? Rows);
