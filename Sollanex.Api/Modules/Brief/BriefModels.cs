/*
 * Records carrying a brief's entries, answers and attachments out to the client, plus the
 * exception brief operations raise, which can flag a failed lookup.
 */
namespace Sollanex.Api.Modules.Brief;

// Brief endpoint types.

// The brief as the client sees it.
public sealed record BriefEntryView(Guid Id, string SectionId, string Name, IReadOnlyList<BriefAnswerView> Answers);

public sealed record BriefAnswerView(string QuestionId, string? Text, IReadOnlyList<string> Cities, IReadOnlyList<BriefAttachmentView> Attachments);

public sealed record BriefAttachmentView(Guid Id, string Name, string ContentType, long Size, DateTimeOffset AddedAt);

public sealed class BriefException(string message, bool missing = false) : Exception(message)
{
    public bool Missing { get; } = missing;
    /// <summary>
    /// Only this factory sets Missing to true; NotFound("Section") yields "Section isn't in this
    /// document's brief."
    /// </summary>
    public static BriefException NotFound(string what) => new(what + " isn't in this document's brief.", missing: true);
}
