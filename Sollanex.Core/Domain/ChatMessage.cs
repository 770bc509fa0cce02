namespace Sollanex.Core.Domain;

public sealed class ChatMessage
{
    /// <summary>
    /// A version 7 Guid, so ordering by Id follows the order in which messages were created.
    /// </summary>
    public Guid Id { get; init; } = Guid.CreateVersion7();
    public Guid ProjectId { get; init; }

    /// <summary>Who wrote it — a user id, or "ai" for the assistant's replies.</summary>
    public required string Author { get; init; }
    /// <summary>
    /// Role is the enum a sender is classified by; Author is the free-text name shown.
    /// </summary>
    public ChatRole Role { get; init; }
    public string Text { get; set; } = "";

    /// <summary>The assistant's writing, kept apart from Text so it can be compared to the
    /// document before it is applied. Empty on chat answers and on questions, which change
    /// nothing.</summary>
    public string? Draft { get; set; }

    /// <summary>What was chosen in the document when this was asked, as JSON. Stored per
    /// message, so a later selection does not change what this one is shown with. Null when
    /// nothing was chosen.</summary>
    public string? Selection { get; init; }

    public string? Heading { get; init; }

    /// <summary>
    /// Defaults to Done, so a human message needs no status set. Only an assistant reply in
    /// progress is saved with a different status.
    /// </summary>
    public ChatStatus Status { get; set; } = ChatStatus.Done;

    /// <summary>What the assistant was doing when this was last saved. Saved, not polled,
    /// so a page opened mid-reply reads it back. Null on human messages.</summary>
    public string? Working { get; set; }

    /// <summary>The sources the assistant's reply draws on. Saved, not polled, so a page
    /// opened mid-reply reads them back unchanged.</summary>
    public string? Sources { get; set; }

    /// <summary>The reason an assistant reply failed.
    /// Null while the reply is still coming and on replies that succeeded.</summary>
    public string? Error { get; set; }

    /// <summary>
    /// Never set by default; a message left without it carries the DateTimeOffset default value.
    /// </summary>
    public DateTimeOffset At { get; init; }
}
