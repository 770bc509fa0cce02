namespace Sollanex.Core.Domain;

/// <summary>
/// A file attached to an answer. <c>Sha256</c> identifies its content, so many
/// attachments can point at one stored object.
/// </summary>
public sealed class BriefAttachment
{
    /// <summary>
    /// Every field here is init-only: an attachment is never edited, only added or removed.
    /// </summary>
    public Guid Id { get; init; } = Guid.CreateVersion7();
    public Guid EntryId { get; init; }
    public required string QuestionId { get; init; }
    public required string FileName { get; init; }
    public required string ContentType { get; init; }
    public long Size { get; init; }
    /// <summary>
    /// Two attachments with the same hash share content, so removing one row must not delete the
    /// stored object while another row still names it.
    /// </summary>
    public required string Sha256 { get; init; }
    public DateTimeOffset AddedAt { get; init; }
    public required string AddedBy { get; init; }
}
