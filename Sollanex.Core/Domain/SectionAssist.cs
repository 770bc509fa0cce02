namespace Sollanex.Core.Domain;

/// <summary>
/// Where one section's assist request is on its way, by the names the API shows.
/// <see cref="Planning"/>/<see cref="Answering"/> are the exchange in the
/// assist panel, <see cref="Thinking"/> is the research step, and
/// <see cref="Writing"/>/<see cref="Drafted"/>/<see cref="Written"/> is the
/// creation line. <see cref="Failed"/> is terminal for any of them.
/// </summary>
public enum AssistStatus
{
    Planning,
    Answering,
    Thinking,
    Writing,
    Drafted,
    Written,
    /// <summary>
    /// Editing sits after Written but belongs to none of the three groups in the summary; the
    /// enum's numeric order should not be read as the order of the steps.
    /// </summary>
    Editing,
    /// <summary>
    /// Failed is terminal for every stage; Error carries the reason when the status is Failed.
    /// </summary>
    Failed,
}

/// <summary>
/// The section-assist conversation record — one per heading. It holds the
/// drafted text, whether the answer <see cref="Whole"/> covers the whole section
/// or only a named <see cref="Part"/>, the model's plan (<see cref="Rounds"/>) and
/// its rendered work trail (<see cref="Research"/>), plus the section text and
/// the accumulated edits.
/// </summary>
public sealed class SectionAssist
{
    public Guid Id { get; init; } = Guid.CreateVersion7();
    public Guid ProjectId { get; init; }
    public required string HeadingId { get; init; }
    public AssistStatus Status { get; set; }
    /// <summary>True: the answer replaces the whole section. False: only <see cref="Part"/>.</summary>
    public bool Whole { get; init; }
    /// <summary>The named part — free text from a range selected in the document, or a
    /// short heading title (null when whole).</summary>
    public string? Part { get; set; }
    /// <summary>The model's plan as a JSON array of rounds
    /// ([{"tool","inputs"}]).</summary>
    public string? Rounds { get; set; }
    /// <summary>The lookup trail as rendered text.</summary>
    public string? Research { get; set; }
    /// <summary>Lookup round outcomes as a JSON array of [{"tool","inputs","status","subtree":[{"title","status","reason"}]}].
    /// Parallels <see cref="Research"/>.</summary>
    public string? StepResults { get; set; }
    /// <summary>The section rendered as text.</summary>
    public string? SectionText { get; set; }
    /// <summary>The section as a JSON array of blocks ([{"kind":"p"|"tr"|"heading",
    /// "text","intensity"?,"role"?}]). Null on rows without it, and then
    /// <see cref="SectionText"/> is used instead.</summary>
    public string? SectionBlocks { get; set; }
    /// <summary>The confirmed reading of the request; null until then. Kept separate
    /// from <see cref="Draft"/>.</summary>
    public string? Scope { get; set; }
    /// <summary>The model's replacement text.</summary>
    public string? Draft { get; set; }
    /// <summary>The accumulated edits.</summary>
    public string? Edits { get; set; }
    /// <summary>What the pass is doing now, shown while it runs (<see cref="AssistStatus.Planning"/>,
    /// <see cref="AssistStatus.Thinking"/>, <see cref="AssistStatus.Writing"/> or
    /// <see cref="AssistStatus.Editing"/>); null when it is not running.</summary>
    public string? Working { get; set; }
    /// <summary>The failure reason, display text — status is <see cref="AssistStatus.Failed"/> when present.</summary>
    public string? Error { get; set; }
    /// <summary>The exchange's user-visible events.</summary>
    public List<string> Activity { get; set; } = new();
    /// <summary>Every saved part, in save order.</summary>
    public List<AssistVersion> Versions { get; set; } = new();
    /// <summary>The conversation: the user's messages and the model's replies, in time order.</summary>
    public List<AssistMessage> Messages { get; set; } = new();
    public DateTimeOffset StartedAt { get; init; }
    /// <summary>Who started this record.</summary>
    public required string StartedBy { get; init; }
    /// <summary>When this row was last written.</summary>
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>One message of an assist conversation.</summary>
public sealed class AssistMessage
{
    public Guid Id { get; init; } = Guid.CreateVersion7();
    public Guid AssistId { get; init; }
    public AssistRole Role { get; init; }
    public required string Text { get; init; }
    /// <summary>
    /// Nullable: null means no highlight count was recorded for the message, which is different
    /// from zero.
    /// </summary>
    public int? Highlights { get; init; }
    public required string Author { get; init; }
    public DateTimeOffset At { get; init; }
}

/// <summary>Which side of the conversation a message belongs to.</summary>
public enum AssistRole { User, Assistant }

/// <summary>
/// One saved part of a request's text, snapshotted at save time:
/// <see cref="Blocks"/> is the selection as blocks and <see cref="Note"/> is
/// the user's comment on it. <see cref="SectionAssist.Versions"/> reads
/// in save order.
/// </summary>
public sealed class AssistVersion
{
    public Guid Id { get; init; } = Guid.CreateVersion7();
    public Guid AssistId { get; init; }
    /// <summary>The save's position in save order — the authoritative order rather than
    /// the clock's, since two saves can share a timestamp.</summary>
    public int Number { get; init; }
    public required string Blocks { get; init; }
    public required string Note { get; init; }
    /// <summary>Who saved this part (display name).</summary>
    public required string By { get; init; }
    public DateTimeOffset At { get; init; }
}
