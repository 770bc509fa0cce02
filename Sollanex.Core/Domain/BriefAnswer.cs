namespace Sollanex.Core.Domain;

/// <summary>
/// One answer a giver gave to one question, kept as its own row —
/// not as an element of an entry's list. An answer names its question
/// rather than the heading it was asked on.
/// </summary>
public sealed class BriefAnswer
{
    /// <summary>
    /// A version 7 id, so answers created one after another take ids in creation order.
    /// </summary>
    public Guid Id { get; init; } = Guid.CreateVersion7();
    public Guid EntryId { get; init; }
    public required string QuestionId { get; init; }
    /// <summary>The answer text, stored verbatim.</summary>
    public string Text { get; set; } = "";
    /// <summary>
    /// The dialog's picked cities — a city question's whole value, kept as its
    /// own list rather than joined into <c>Text</c>. Empty on every
    /// non-city question.
    /// </summary>
    public List<string> Cities { get; set; } = new();
    /// <summary>When this answer was last written.</summary>
    public DateTimeOffset UpdatedAt { get; set; }
    /// <summary>Who last wrote this answer (display label).</summary>
    public required string UpdatedBy { get; set; }
}
