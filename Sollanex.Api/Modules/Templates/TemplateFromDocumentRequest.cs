namespace Sollanex.Api.Modules.Templates;

using System.ComponentModel.DataAnnotations;

/// <param name="Sfdt">The document converted to SFDT, in the browser where the editor is, so its look is kept unchanged.</param>
/// <param name="KeepText">Keep the text as it was; otherwise the document is cut to its headings alone.</param>
public sealed record TemplateFromDocumentRequest(
    [property: Required, StringLength(200, MinimumLength = 1)]
    string Name,
    [property: StringLength(1000)]
    string? Description,
    [property: Required]
    string Sfdt,
    bool KeepText = true,
    [property: StringLength(200)]
    string? DocumentName = null);
