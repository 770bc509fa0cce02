using System.Globalization;
using System.Text;

namespace Sollanex.Core.Search;

/// <summary>Cuts a display window out of a project body around the first query match.
/// Inputs are normalized the way the body is indexed, so a match found in normal form
/// can be located in the original text — most visibly with Arabic alef forms, which
/// fold to a single character before being indexed.</summary>
public static class Snippets
{
    private const int WordsBefore = 8;
    private const int MaxWords = 22;

    public static string? Around(string text, IReadOnlyList<string> queryWords)
    {
        if (string.IsNullOrEmpty(text) || queryWords.Count == 0) return null;

        var tokens = Tokenize(text);
        // Each token is matched as a prefix, the same way the FTS query uses "word"*, so the
        // highlight agrees with what the index found.
        var hits = tokens.Select(w => queryWords.Any(q => w.Normalized.StartsWith(q, StringComparison.Ordinal))).ToList();
        var first = hits.IndexOf(true);
        if (first < 0) return null;

        // With WordsBefore 8 and MaxWords 22, a first hit at token 20 gives a window of tokens 12
        // to 33. A hit at token 3 starts the window at 0.
        var start = Math.Max(0, first - WordsBefore);
        var end = Math.Min(tokens.Count, start + MaxWords);

        var sb = new StringBuilder();
        for (var i = start; i < end; i++)
        {
            if (i > start) sb.Append(' ');
            // The text is sliced by position from the original, so the window shows the original
            // forms, not the folded ones.
            var raw = text[tokens[i].Start..(tokens[i].Start + tokens[i].Length)];
            // The STX and ETX control characters wrap each hit so that a later display step can
            // mark it.
            if (hits[i]) sb.Append(ProjectSearch.HighlightStart).Append(raw).Append(ProjectSearch.HighlightEnd);
            else sb.Append(raw);
        }
        // The ellipses are added after the loop, so they are never wrapped as hits.
        if (start > 0) sb.Insert(0, "… ");
        if (end < tokens.Count) sb.Append(" …");
        return sb.ToString();
    }

    private sealed record Word(int Start, int Length, string Normalized);

    private static List<Word> Tokenize(string text)
    {
        var words = new List<Word>();
        var i = 0;
        while (i < text.Length)
        {
            while (i < text.Length && !IsWordChar(text[i])) i++;
            var start = i;
            while (i < text.Length && IsWordChar(text[i])) i++;
            if (i > start)
                words.Add(new Word(start, i - start,
                    SearchText.Normalize(text[start..i])));
        }
        return words;
    }

    private static bool IsWordChar(char c) =>
        char.IsLetterOrDigit(c)
        || char.GetUnicodeCategory(c) is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark
        || c == 'ـ';
}
