namespace Sollanex.Api.Modules.Assistant;

/// <summary>
/// The current draft rendered as Syncfusion's native document format.
/// </summary>
/// <param name="Sfdt">SFDT document string.</param>
public sealed record DraftContent(string Sfdt);
