namespace Sollanex.Api.Modules.Templates;

/// <summary>A template the account holder owns.</summary>
/// <param name="Front">The front: cover, acknowledgements, contents and abbreviations, each a heading with unnumbered text.</param>
/// <param name="Sections">The tree of sections, each heading with its children; their numbering and names are the template owner's.</param>
/// <param name="Source">The document it was uploaded from.</param>
public sealed record OwnTemplateDetail(
    string Id,
    string Name,
    string? NameAr,
    string? Group,
    string? Description,
    int SectionCount,
    IReadOnlyList<TemplateStage> Stages,
    IReadOnlyList<OwnHeading> Front,
    IReadOnlyList<OwnHeading> Sections,
    object Brief,
    bool Own,
    string Source,
    DateTimeOffset CreatedAt);
