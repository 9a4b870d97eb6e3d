using System.Text.RegularExpressions;

namespace Pelvanex;

public static class HeardText
{
    // Ellipses and leftover punctuation at the start of an utterance: they read as nothing on screen, but a voice synthesizer says them.
    private static readonly char[] Lead = ['.', ',', ';', ':', '!', '?', '…', '、', '，', '。', '；', '：', '！', '？', '-', '–', '—'];

    /// <summary>Latin punctuation right after a Chinese/Japanese character becomes full-width punctuation, and the spaces after it are dropped. Called with the
    /// target language code; a no-op for every other language.</summary>
    public static string FullWidthPunctuation(string text, string lang)
    {
        // Prefix match covers regional codes such as zh-TW or ja-JP.
        if (lang.StartsWith("zh") is false && lang.StartsWith("ja") is false) return text;
        var result = new System.Text.StringBuilder();
        var drop = false;
        foreach (var c in text)
        {
            // Drops the spaces after a widened mark; any other character ends the dropping.
            if (drop && c == ' ') continue; drop = false;
            var wide = c switch { ',' => '，', '?' => '？', '!' => '！', ':' => '：', ';' => '；', _ => (char?)null };
            // Only widens when the previous output character is Han or kana, so punctuation in
            // Latin text stays as is.
            if (wide is { } w && result.Length > 0 && HanOrKana(result[result.Length - 1]))
            {
                result.Append(w);
                drop = true;
            }
            else result.Append(c);
        }
        return result.ToString();
    }

    private static bool HanOrKana(char c)
        => c is (>= '\u3400' and <= '\u9FFF') or (>= '\uF900' and <= '\uFAFF') or (>= '\u3040' and <= '\u30FF');

    public static string Clean(string text)
    {
        var cleaned = text;
        // Order matters: dot runs become ellipses before ellipsis runs and commas next to them are
        // merged.
        cleaned = Regex.Replace(cleaned, "\\s*[.。]{2,}|\\s*…+", "…");                      // runs of dots and ellipses → one ellipsis
        cleaned = Regex.Replace(cleaned, "…(?:[\\s,，]*…)+", "…");                          // runs of ellipses separated by gaps/commas → one
        cleaned = Regex.Replace(cleaned, "([,，])(?:\\s*[,，])+", "$1");                    // runs of commas → one, in place ("然，, 這" → "然，這")
        cleaned = Regex.Replace(cleaned, "[,，]\\s*…|…\\s*[,，]", "…");                     // a comma snug against an ellipsis → just the ellipsis
        // Example: "好 ，" becomes "好，".
        cleaned = Regex.Replace(cleaned, "\\s+([,，.。…?？!！;；:：])", "$1");              // no space before punctuation
        cleaned = Regex.Replace(cleaned, "\\s{2,}", " ");
        // TrimStart(Lead) stops at whitespace, so the loop below removes alternating spaces and
        // marks like ", … ,".
        cleaned = cleaned.TrimStart().TrimStart(Lead);                                      // a leftover comma/ellipsis at the start of an utterance
        while (cleaned.Length > 0 && (char.IsWhiteSpace(cleaned[0]) || Lead.Contains(cleaned[0])))
            cleaned = cleaned[1..];
        return cleaned.Trim();
    }
}
