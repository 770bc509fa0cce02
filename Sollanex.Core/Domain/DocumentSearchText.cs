namespace Sollanex.Core.Domain;

/// <summary>
/// The text a project is searched by: its name, its client and the working document.
/// </summary>
public static class DocumentSearchText
{
    /// <summary>
    /// The working document's size cap, in characters — 200,000.
    /// </summary>
    public const int MaxChars = 200_000;

    /// <summary>Returns the text as-is when it fits, and cuts it to the cap when it does
    /// not. Ordinal-sliced.</summary>
    public static string Cut(string text) =>
        text.Length <= MaxChars ? text : text[..MaxChars];
}
