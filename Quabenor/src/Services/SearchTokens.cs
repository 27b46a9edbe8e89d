namespace FusePlayer.Services;

/// <summary>Search tokens: accent-insensitive words and prefix matching.</summary>
internal static class SearchTokens
{
    /// <summary>Decompose the NFD form, drop combining marks; keep alphanumerics.</summary>
    internal static string[] From(string text)
    {
        // FormD splits "é" into "e" plus a combining mark, which is then dropped. For example,
        // "Café-Society!" gives ["cafe", "society"].
        var sb = new System.Text.StringBuilder(text.Length);
        string normalized;
        // Normalize throws on invalid text such as a lone surrogate. In that case the raw text is
        // used.
        try { normalized = text.Normalize(System.Text.NormalizationForm.FormD); }
        catch (ArgumentException) { normalized = text; }
        foreach (char c in normalized)
        {
            var cat = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c);
            if (cat is System.Globalization.UnicodeCategory.NonSpacingMark
                or System.Globalization.UnicodeCategory.SpacingCombiningMark
                or System.Globalization.UnicodeCategory.EnclosingMark) continue;
            // Every run of other characters becomes a single space, and a leading space is never
            // added.
            if (char.IsLetterOrDigit(c))
            {
                // Ligatures are expanded so that a typed "oe"/"ae" matches them.
                if (c is 'Œ' or 'œ') sb.Append("oe");
                else if (c is 'Æ' or 'æ') sb.Append("ae");
                else sb.Append(char.ToLowerInvariant(c));
            }
            else if (sb.Length > 0 && sb[^1] != ' ') sb.Append(' ');
        }
        return sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>Position of the first word from which the query words are
    /// found in order as prefixes of the following words, or -1.</summary>
    internal static int MatchStart(string[] words, string[] query)
    {
        // An empty query matches at position 0.
        if (query.Length == 0) return 0;
        for (int start = 0; start < words.Length; start++)
        {
            if (!words[start].StartsWith(query[0], StringComparison.Ordinal)) continue;
            int index = 1;
            // Unmatched words may lie between the query words. For example, ["the", "wall"]
            // matches "the great wall" at 0. Each query word takes the first word that fits.
            for (int cursor = start + 1; cursor < words.Length && index < query.Length; cursor++)
            {
                if (words[cursor].StartsWith(query[index], StringComparison.Ordinal)) index++;
            }
            if (index == query.Length) return start;
        }
        return -1;
    }
}
