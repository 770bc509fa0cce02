namespace Sollanex.Core.Domain;

/// <summary>
/// One record collected on a briefing section. It holds the giver's answers to that
/// section's questions and the files attached to them.
/// </summary>
public sealed class BriefEntry
{
    /// <summary>
    /// Guid.CreateVersion7 puts a timestamp in the leading bits, so ids made later sort after
    /// earlier ones; an init-only default lets the code that loads rows supply the stored id.
    /// </summary>
    public Guid Id { get; init; } = Guid.CreateVersion7();
    public Guid ProjectId { get; init; }
    public required string SectionId { get; init; }
    public string Name { get; set; } = "";
    /// <summary>
    /// The dialog's free-text answers to this section — one per question
    /// actually answered. Each answer is its own row (<see cref="BriefAnswer"/>),
    /// keyed by <c>QuestionId</c>.
    /// </summary>
    public List<BriefAnswer> Answers { get; } = new();
    /// <summary>
    /// The dialogs' file fields, as attachments.
    /// </summary>
    public List<BriefAttachment> Attachments { get; } = new();
    /// <summary>
    /// Init-only, so the creation time is set once when the entry is built and is never moved
    /// afterwards.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; }
}
