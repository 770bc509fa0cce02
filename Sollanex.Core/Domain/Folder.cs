namespace Sollanex.Core.Domain;

/// <summary>A folder in the study list.</summary>
/// <remarks>
/// Kept beside the projects rather than inside each one, deliberately: moving a
/// fifty-document study between folders should be one row, not fifty, and more
/// importantly should touch nothing else — versions, users, the index.
///
/// A flat list, no nesting. Nesting turns one table into a tree with its own move,
/// rename and delete-non-empty rules, for no gain at this size.
/// </remarks>
public sealed class Folder
{
    /// <summary>
    /// A deleted folder does not take its projects with it: each project's FolderId goes back to
    /// null.
    /// </summary>
    public Guid Id { get; init; } = Guid.CreateVersion7();
    /// <summary>
    /// Name is the only editable field; renaming touches one row and leaves every project pointing
    /// at the same Id.
    /// </summary>
    public required string Name { get; set; }
    public string CreatedBy { get; init; } = "";
    public DateTimeOffset CreatedAt { get; init; }
}
