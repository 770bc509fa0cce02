namespace Sollanex.Core.Domain;

/// <summary>Where an information entry came from.</summary>
public enum InformationKind
{
    /// <summary>Typed in the dialog's "Additional information" box.</summary>
    Note,
    /// <summary>Collected from documents.</summary>
    Documents,
}

/// <summary>
/// One parcel of structured information about a project — a note a user typed,
/// or the documents a user supplied. Not the report; the report is assembled from this.
/// </summary>
public sealed class BriefInformation
{
    public Guid Id { get; init; } = Guid.CreateVersion7();
    public Guid ProjectId { get; init; }
    public Project Project { get; init; } = null!;
    /// <summary>
    /// Kind is init-only, so a note never becomes a documents entry or the reverse; the Text and
    /// Files rules below depend on that.
    /// </summary>
    public InformationKind Kind { get; init; }
    /// <summary>The heading this information relates to ("회사현황", "시설", "본문", …).</summary>
    public required string Title { get; set; }
    /// <summary>The words. <c>Note</c> only — a documents entry's <c>Text</c> stays empty and
    /// its content is in <c>Files</c>.</summary>
    public string Text { get; set; } = "";
    /// <summary>The files. <c>Documents</c> only.</summary>
    public List<BriefInformationFile> Files { get; } = new();
    /// <summary>
    /// CreatedAt is fixed at creation, while UpdatedAt moves on every edit, so UpdatedAt is never
    /// earlier than CreatedAt.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; }
    public required string CreatedBy { get; init; }
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>One file of an information entry. <c>Sha256</c> identifies its content;
/// this row holds the name and type shown for it.</summary>
public sealed class BriefInformationFile
{
    /// <summary>
    /// Like BriefAttachment, a file row is immutable once added; two rows may share a Sha256 and so
    /// share stored content.
    /// </summary>
    public Guid Id { get; init; } = Guid.CreateVersion7();
    public Guid InformationId { get; init; }
    public BriefInformation Information { get; init; } = null!;
    public required string FileName { get; init; }
    public required string ContentType { get; init; }
    public long Size { get; init; }
    public required string Sha256 { get; init; }
    public DateTimeOffset AddedAt { get; init; }
    public required string AddedBy { get; init; }
}
