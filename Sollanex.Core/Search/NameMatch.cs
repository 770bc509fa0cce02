namespace Sollanex.Core.Search;

/// <summary>Sørensen–Dice on character trigrams over the best word-window — the "find things even if the
/// user is not exactly sure" half of Search that `list`'s case-insensitive LIKE alone can't
/// give. Unlike LIKE's binary match this is a sorting signal, so the panel ranks by it.</summary>
public static class NameMatch
{
    public static double WordSimilarity(string query, string text)
    {
        var q = Trigrams(Words(query));
        if (q.Count == 0)
            return 0;
        var textWords = Words(text);
        double best = 0;
        // Windows run up to one word longer than the query and never exceed the text. A two-word
        // query over five words tries spans 1 to 3. Empty text gives zero spans and a score of 0.
        int maxSpan = Math.Min(textWords.Count, Math.Max(1, Words(query).Count) + 1);
        for (int span = 1; span <= maxSpan; span++)
            for (int start = 0; start + span <= textWords.Count; start++)
            {
                var t = Trigrams(textWords.GetRange(start, span));
                int shared = t.Count(q.Contains);
                // Shared trigrams over the union of both sets, so the score stays between 0 and 1.
                double dice = (double)shared / (q.Count + t.Count - shared);
                if (dice > best)
                    best = dice;
            }
        return best;
    }

    /// <summary>
    /// A null separator array splits on any whitespace.
    /// </summary>
    private static List<string> Words(string text) =>
        text.Split(default(char[])!, StringSplitOptions.RemoveEmptyEntries).ToList();

    private static HashSet<string> Trigrams(IEnumerable<string> words)
    {
        // Ordinal comparison, so trigrams match case-sensitively.
        var grams = new HashSet<string>(StringComparer.Ordinal);
        foreach (var word in words)
        {
            string padded = $"  {word} "; // leading/trailing space pads lengths 1-2 out so short words still trigram
            for (int i = 0; i + 3 <= padded.Length; i++)
                grams.Add(padded.Substring(i, 3));
        }
        return grams;
    }
}
