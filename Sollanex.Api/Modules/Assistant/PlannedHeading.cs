using System.Collections.Generic;

namespace Sollanex.Api.Modules.Assistant;
/// <summary>
/// A planned heading with its title, an optional usual wording and brief, and
/// optional nested headings under it.
/// </summary>
public sealed record PlannedHeading(
    string Title,
    string? Usual,
    string? Brief,
    IReadOnlyList<PlannedHeading>? Under);
