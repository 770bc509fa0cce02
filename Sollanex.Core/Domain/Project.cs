namespace Sollanex.Core.Domain;

/// <summary>
/// A project: one translated file and its study.
/// </summary>
public sealed class Project
{
    /// <summary>
    /// Also the key in project_search, where it is stored as text.
    /// </summary>
    public Guid Id { get; init; } = Guid.CreateVersion7();
    public required string Name { get; set; }
    /// <summary>
    /// Client is required here, but the index still treats a null as an empty string.
    /// </summary>
    public required string Client { get; set; }

    /// <summary>The template the document was started from, so a save reaches the same
    /// place. Null on documents made before this was recorded.</summary>
    public string? TemplateId { get; set; }

    /// <summary>The folder it is sorted under, or none. Null when the folder is
    /// deleted — the project stays, unfiled, rather than disappearing with it.</summary>
    public Guid? FolderId { get; set; }

    /// <summary>The version the document opens at; null while the project has none.</summary>
    public Guid? OpenVersionId { get; set; }

    /// <summary>The product profile the assistant keeps for this study, as JSON; null until made.</summary>
    public string? Profile { get; set; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; set; }

    /// <summary>
    /// The document, stored as SFDT JSON rather than as the app's in-memory object:
    /// echoing a string stored per project is the only exact round-trip.
    /// </summary>
    public string? Sfdt { get; set; }

    /// <summary>Text the command panel searches by: the working document's text, up to
    /// <see cref="DocumentSearchText.MaxChars" /> characters. A copy of it lives in the
    /// SQLite full-text index project_search.</summary>
    public string SearchText { get; set; } = "";

    /// <summary>When it was sent to Recently deleted — the row itself is not removed until
    /// <see cref="StudyRetention.RecentlyDeletedFor"/> later, so that restoring it is a
    /// matter of clearing these, and everything else (versions, chat, audit) still points
    /// at a project that is really there to restore.</summary>
    public DateTimeOffset? DeletedAt { get; set; }
    /// <summary>
    /// DeletedBy is cleared together with DeletedAt on restore. Both are null on a live project.
    /// </summary>
    public string? DeletedBy { get; set; }
}
