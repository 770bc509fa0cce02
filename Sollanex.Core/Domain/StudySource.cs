namespace Sollanex.Core.Domain;

/// <summary>
/// A source behind a fact, within this project. The same source can serve many
/// facts. A source is 'published' (a web page) or 'client' (a document the
/// client gave us).
/// </summary>
public sealed class StudySource
{
    /// <summary>The <see cref="Kind"/> vocabulary: a public web page, or a document
    /// the client gave us.</summary>
    public const string Published = "published";
    /// <summary>
    /// Kind must hold one of these two exact lowercase strings; comparisons against them are
    /// ordinal.
    /// </summary>
    public const string Client = "client";

    public Guid Id { get; init; } = Guid.CreateVersion7();
    public Guid ProjectId { get; init; }
    /// <summary>
    /// Key is fixed after creation, so facts and callers can find the source by Key even after its
    /// name or link is edited.
    /// </summary>
    public required string Key { get; init; }
    public required string Name { get; set; }
    public string? Link { get; set; }
    public required string Kind { get; set; }
    /// <summary>The heading this source was recorded under.</summary>
    public required string HeadingId { get; init; }
    public DateTimeOffset At { get; init; }
}
