namespace Sollanex.Api.Modules.Templates;

using System.ComponentModel.DataAnnotations;

/// <param name="Sfdt">المستند محوَّلاً إلى SFDT — يُحوَّل في المتصفح حيث المحرر، فيحفظ الشكل كما هو دون تعديل.</param>
/// <param name="KeepText">إبقاء المتن كما كان — وإلا قُصَّ المستند إلى عناوينه وحدها.</param>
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
