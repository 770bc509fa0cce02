namespace Sollanex.Api.Modules.Assistant;

/// <summary>
/// The user's message, with the section as text and the active section's blocks in <c>Blocks</c>;
/// <c>Sections</c> is the optional full map of every section's blocks, read when the message is
/// about a group heading. <c>Scope</c> is the optional id of the sub-heading block the user
/// selected: the reply's edits stay under it.
/// </summary>
public sealed record MessageRequest(
    string Text,
    string? Section,
    IReadOnlyList<DocumentBlock> Blocks,
    IReadOnlyList<DocumentSection>? Sections = null,
    string? Scope = null);

/// <summary>
/// HeadingId may be null, so a section can hold blocks with no heading; each entry here is one part
/// of the optional full map in MessageRequest.Sections.
/// </summary>
public sealed record DocumentSection(string? HeadingId, IReadOnlyList<DocumentBlock> Blocks);
