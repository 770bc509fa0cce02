namespace Sollanex.Core.Domain;

/// <summary>
/// A template of the server's own, beside the templates held by a storage provider.
/// </summary>
public sealed class OwnTemplate
{
    /// <summary>
    /// The ordinal prefix check in IdOf relies on this exact lowercase spelling. Changing it would
    /// orphan every stored reference.
    /// </summary>
    public const string Prefix = "own-";

    public Guid Id { get; init; } = Guid.CreateVersion7();

    /// <summary>"own-" followed by the Id. References to templates are stored as strings,
    /// so the prefix tells a template of the server's own from a provider's.</summary>
    public string TemplateId => Prefix + Id.ToString("N");

    /// <summary>
    /// Null when the reference names no template of the server's own.
    /// IdOf accepts only the 32-digit "N" form that TemplateId writes. "own-" followed by a
    /// hyphenated Guid gives null.
    /// </summary>
    public static Guid? IdOf(string? templateId) =>
        templateId is not null && templateId.StartsWith(Prefix, StringComparison.Ordinal)
        && Guid.TryParseExact(templateId[Prefix.Length..], "N", out var id) ? id : null;
    public required string Name { get; set; }
    public string Description { get; set; } = "";

    /// <summary>A whole SFDT document — the same document format a <see cref="Project" />
    /// stores.</summary>
    public required string Sfdt { get; set; }

    /// <summary>The document as the processing steps see it. An outline can only ever
    /// match the document it came from.</summary>
    public required string? Outline { get; set; }

    /// <summary>Where it came from — the document it was made from and who made it.</summary>
    public string Source { get; set; } = "";
    /// <summary>
    /// CreatedBy and CreatedAt are init-only, so copying or editing a template never changes who
    /// made it.
    /// </summary>
    public string CreatedBy { get; init; } = "";
    public DateTimeOffset CreatedAt { get; init; }
}
