using Sollanex.Api.Modules.Templates;

namespace Sollanex.Api.Modules.Brief;

/// <summary>
/// GET .../brief returns one request's worth of everything filled in against the template:
/// the template's sections, the answer entries and the information.
/// </summary>
public sealed record StudyBrief(
    IReadOnlyList<BriefSection> Sections,
    IReadOnlyList<BriefEntryView> Entries,
    IReadOnlyList<InformationView> Information);
