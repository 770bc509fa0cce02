namespace Sollanex.Core.Domain;

/// <summary>
/// One heading of a project's outline: its id, its parent, its place among
/// its siblings and its title, with optional notes.
/// </summary>
public sealed class StudyHeading
{
    public Guid Id { get; init; } = Guid.CreateVersion7();
    public Guid ProjectId { get; init; }
    /// <summary>The heading's own id.</summary>
    public required string HeadingId { get; init; }
    /// <summary>Its parent's id, or "" for one at the top.</summary>
    public required string ParentId { get; init; }
    /// <summary>Place among its siblings.</summary>
    public int Position { get; init; }
    /// <summary>The heading text.</summary>
    public required string Title { get; set; }
    /// <summary>The usual note for the heading.</summary>
    public string? Usual { get; init; }
    /// <summary>The brief note for the heading.</summary>
    public string? Brief { get; set; }
    /// <summary>When this row was last written.</summary>
    public DateTimeOffset At { get; init; }
}
