using System.Text.RegularExpressions;

namespace Sollanex.Api.Modules.Documents;

/// <summary>
/// Text-shaped placeholders — [بيانات توضيحية] and its kind waiting for text
/// nobody has written. Every such value is wrapped in square brackets, so
/// the marker is self-identifying and one definition serves every caller.
///
/// Bracketed runs longer than a line are prose that happens to contain
/// brackets, not placeholders — hence the 120-character bound.
/// </summary>
public static partial class Placeholders
{
    /// <summary>
    /// One to 120 characters with no nested brackets and no line break; "[]" is never a match, and
    /// "[a[b]" matches only "[b]".
    /// </summary>
    [GeneratedRegex(@"\[[^\[\]\r\n]{1,120}\]")]
    private static partial Regex Pattern();

    /// <summary>How many placeholder markers a fragment carries.</summary>
    public static int Count(string? text) =>
        string.IsNullOrEmpty(text) ? 0 : Pattern().Count(text);

    /// <summary>
    /// Alternating plain and placeholder runs, in reading order — what a
    /// renderer needs to draw the same fragment visibly incomplete.
    /// </summary>
    public static IEnumerable<(string Text, bool IsPlaceholder)> Runs(string text)
    {
        var last = 0;
        // Matches come back in ascending order without overlap, so the slices between them cover
        // the text exactly once.
        foreach (Match match in Pattern().Matches(text))
        {
            if (match.Index > last)
                yield return (text[last..match.Index], false);
            yield return (match.Value, true);
            last = match.Index + match.Length;
        }
        // Trailing text after the last marker, or the whole text when none match; empty text
        // yields no runs.
        if (last < text.Length)
            yield return (text[last..], false);
    }
}
