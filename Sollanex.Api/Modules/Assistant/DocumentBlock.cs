/*
 * Immutable value records for one document block, with optional table columns and rows and
 * optional citations.
 */
namespace Sollanex.Api.Modules.Assistant;

public sealed record DocumentBlock(
    string Id,
    string Kind,
    string Text,
    IReadOnlyList<string>? Columns,
    IReadOnlyList<IReadOnlyList<string>>? Rows,
    IReadOnlyList<DocumentCitation>? Citations = null);

/// <summary>
/// Pairs an id with a quote, compared by value like any record.
/// </summary>
public sealed record DocumentCitation(string Id, string Quote);
