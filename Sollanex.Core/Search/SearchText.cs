using System.Globalization;
using System.Text;

namespace Sollanex.Core.Search;

/// <summary>
/// Normalization shared by the search index and the queries against it. The index is
/// built by SQLite FTS5 — see ProjectSearchIndex — because a project's document is far
/// too large to scan with LIKE on every keystroke; normalization and match-query shape are
/// this class's job.
/// </summary>
public static class SearchText
{
    public const int MaxQueryLength = 200;

    /// <summary>Normalizes at write time, so queries never carry these quirks. SQLite's own
    /// remove_diacritics does not fold alef forms or alef maqsura, so those are folded
    /// here, and tatweel and the harakat are dropped.</summary>
    public static string Normalize(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (var ch in text)
        {
            // Dropped characters are removed before folding and lowercasing, so a tatweel inside a
            // word joins its two halves, for example "كـتاب" becomes "كتاب".
            if (Array.IndexOf(Dropped, ch) >= 0) continue;
            var c = ch;
            // Only the first matching fold applies, and each target is a plain letter, so no
            // character is folded twice.
            foreach (var (from, to) in Folds) if (c == from) { c = to; break; }
            sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }

    /// <summary>
    /// The FTS5 MATCH expression for <paramref name="query"/>, or null when the query has
    /// nothing searchable in it. Every word becomes a quoted prefix term, so it takes
    /// effect while still being typed (project*) and a query can never be syntax —
    /// quoting turns punctuation such as *, NEAR and parentheses into text.
    /// </summary>
    public static string? ToMatchQuery(string query)
    {
        var words = Words(query);
        return words.Count == 0 ? null : ToMatchQuery(words);
    }

    /// <summary>
    /// A double quote inside a word would break the phrase, but Words keeps only letters, digits
    /// and marks, so none gets through.
    /// </summary>
    public static string ToMatchQuery(IReadOnlyList<string> words) =>
        string.Join(' ', words.Select(w => $"\"{w}\"*"));

    /// <summary>The query's normalized word-shaped runs, deduplicated and capped.
    /// Combining marks count as word characters.</summary>
    public static IReadOnlyList<string> Words(string query)
    {
        if (string.IsNullOrWhiteSpace(query)) return [];

        // The query is cut to 200 characters before it is normalized, so the cap counts raw
        // characters, dropped harakat included.
        var normalized = Normalize(query.Length > MaxQueryLength ? query[..MaxQueryLength] : query);
        var words = new List<string>();
        var current = new StringBuilder();

        foreach (var c in normalized)
        {
            var category = char.GetUnicodeCategory(c);
            // Punctuation, spaces and symbols end a word, so "a-b" becomes two words, "a" and "b".
            var keep = char.IsLetterOrDigit(c)
                || category is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark;
            if (keep) { current.Append(c); continue; }
            if (current.Length > 0) { words.Add(current.ToString()); current.Clear(); }
        }
        if (current.Length > 0) words.Add(current.ToString());

        // A runaway query must not fan out into hundreds of FTS prefix queries.
        return words.Distinct().Take(12).ToList();
    }

    private static readonly (char From, char To)[] Folds =
    {
        ('أ', 'ا'), ('إ', 'ا'), ('آ', 'ا'), ('ى', 'ي'), ('ة', 'ه'),
    };

    /// <summary>
    /// Tatweel, plus the eight code points U+064B to U+0652.
    /// </summary>
    private static readonly char[] Dropped =
        new List<char> { 'ـ' }.Concat(Enumerable.Range(0x064B, 8).Select(c => (char)c)).ToArray();
}
