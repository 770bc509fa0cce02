namespace Sollanex.Core.Domain;

/// <summary>
/// One fact recorded for this project's report: a topic ("회사 현황"), a
/// statement, and a pointer to its source (<see cref="SourceId"/>) with the
/// evidence as it was reported.
/// </summary>
public sealed class StudyFact
{
    public Guid Id { get; init; } = Guid.CreateVersion7();
    public Guid ProjectId { get; init; }
    /// <summary>
    /// Key is init-only, so it identifies the fact within the project even after the topic or
    /// statement is edited.
    /// </summary>
    public required string Key { get; init; }
    public required string Topic { get; set; }
    public required string Statement { get; set; }
    /// <summary>
    /// The source this fact came from.
    /// </summary>
    public Guid SourceId { get; set; }
    /// <summary>The evidence behind the statement, as reported.</summary>
    public string? Evidence { get; set; }
    /// <summary>
    /// The heading this fact was recorded under.
    /// </summary>
    public required string HeadingId { get; set; }
    public DateTimeOffset At { get; set; }
}
