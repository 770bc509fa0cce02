namespace Sollanex.Core.Domain;

/// <summary>
/// One saved version of a project's report. The current version is the highest
/// number (<see cref="VersionNumber"/> — <c>v1.0</c>, <c>v2.0</c>, …);
/// its body plus any unsaved draft make up the project's report at this moment.
///
/// Saving writes the next number as a new row. A saved body holds only the
/// report content; the in-progress edit is a separate draft on this same version.
/// </summary>
public sealed class ReportVersion
{
    public Guid Id { get; init; } = Guid.CreateVersion7();
    public Guid ProjectId { get; init; }
    /// <summary>The version number's major part (<c>v<b>N</b>.0</c>).</summary>
    public int Major { get; init; }
    /// <summary>The version number's minor part (<c>v1.<b>N</b></c>).</summary>
    public int Minor { get; init; }
    public required string Name { get; set; }
    public string? Notes { get; set; }
    /// <summary>The saved body. <c>null</c> when nothing has been saved.</summary>
    public string? Sfdt { get; set; }
    /// <summary>The latest unsaved working copy. <c>null</c> means none.</summary>
    public string? DraftSfdt { get; set; }
    /// <summary>When the draft was last replaced; <c>null</c> when no draft.</summary>
    public DateTimeOffset? DraftUpdatedAt { get; set; }
    /// <summary>Who last replaced the draft; <c>null</c> when no draft.</summary>
    public string? DraftUpdatedBy { get; set; }
    /// <summary>A counter bumped on every draft save, so a change signal can tell
    /// when the draft has moved.</summary>
    public int Revision { get; set; }
    /// <summary>The version this save was taken from. <c>null</c> when there was
    /// no earlier version to base it on.</summary>
    public Guid? BasedOnId { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public required string CreatedBy { get; init; }
    public DateTimeOffset SavedAt { get; set; }
    public required string SavedBy { get; set; }

    /// <summary>The number as text — computed, never stored: <c>Major.Minor</c>.</summary>
    public string Number => $"{Major}.{Minor}";

    /// <summary><c>true</c> when an unsaved draft exists.</summary>
    public bool HasDraft => DraftSfdt != null;
}
