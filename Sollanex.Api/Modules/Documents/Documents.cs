using System.ComponentModel.DataAnnotations;

namespace Sollanex.Api.Modules.Documents;

/// <summary>
/// A document's name and client, its editor content as SFDT, when it was last
/// updated, and its signing state when it has one.
/// </summary>
public sealed record DocumentContent(
    string Name, string Client, string Sfdt, DateTimeOffset UpdatedAt,
    DocumentSigning? Signing = null);

/// <summary>
/// Locked comes with the signing status; the record itself places no limit on editing.
/// </summary>
public sealed record DocumentSigning(string Status, bool Locked);

public sealed record SaveDocumentRequest(
    [property: Required, MinLength(2)] string Sfdt,
    [property: Required(AllowEmptyStrings = true)] string Text);

public sealed record DocumentSaved(DateTimeOffset UpdatedAt);
