using System.Text.RegularExpressions;

namespace Pelvanex;

/// <summary>
/// Filters out short vocalisations and filler words that aren't actually speech worth sending to the
/// translation engine. A chunk is noise if it's empty, a label prefix, a non-speech marker, only
/// hesitation/filler sounds, a bare time stamp, or a recognition loop — in any of CJK, English,
/// Japanese or Korean.
///
/// Checks, in order:
///   1. Empty/whitespace, or a short label prefix like `Speaker:`.
///   2. After lower-casing and blanking bracketed annotations and `♪`: a non-speech marker alone —
///      `no speech`, `nobody is speaking` (en); `无语音`, `没有说话` (zh-CN); `音声がありません` (ja);
///      `음성이 없습니다` (ko).
///   3. Short time-stamp strings — `12:34`.
///   4. No word-like content, or only filler/stray words — `um`, `uh`, `嗯`, `啊`, `ええ`, `음`.
///   5. A short pattern repeated over and over.
/// </summary>
public static class HeardNoise
{
    /// <summary>
    /// An opening bracket of one style may close with another, and brackets do not nest: "(a (b)
    /// c)" leaves " c)".
    /// </summary>
    static readonly Regex Annotation = new(@"[(（\[【][^)）\]】]*[)）\]】]|♪");
    /// <summary>
    /// One or two colon groups and an optional full stop only, so "12:34" and "1:02:03。" match but
    /// "12:3" does not.
    /// </summary>
    static readonly Regex Clock = new(@"^\d{1,2}(:\d{2}){1,2}[.。]?$");
    /// <summary>What is not a letter or digit, so a marker is compared with the words alone.</summary>
    static readonly Regex NonWord = new(@"[^\p{L}\p{N}]+");
    static readonly string[] NoSpeech =
    {
        "没有说话", "无语音", "没有语音", "没有人声", "无人声", "没有人说话", "无人说话",
        "no speech", "no spoken", "no one is speaking", "nobody is speaking",
        "no audible speech", "no dialogue",
        "音声がありません", "発話がありません", "話し声はありません",
        "음성이 없습니다", "말소리가 없습니다",
    };
    static readonly string[] Fillers =
    {
        "嗯", "啊", "呃", "额", "哦", "噢", "喔", "唔", "哈", "诶", "欸", "哎", "喂", "嘿", "哼",
        "uh", "uhm", "um", "umm", "hmm", "hm", "mm", "mhm", "ah", "oh", "eh", "er", "erm", "huh",
        "え", "えー", "あ", "あー", "う", "うー", "うん", "うーん", "ん", "えっと", "ええと", "あの",
        "음", "어", "아", "응", "흠", "으",
    };
    static readonly HashSet<string> Stray = new() { "so", "just", "you", "the", "and", "but", "click" };

    public static bool Is(string text)
    {
        var t = text.Trim();
        if (t.Length == 0) return true;                          // empty or whitespace only
        if (t.Length <= 12 && (t.EndsWith(':') || t.EndsWith('：'))) return true; // a label: "Speaker12:"
        // Bracketed spans become a space rather than nothing, so words on either side stay
        // separate; lower-casing first lets the English markers and fillers match.
        var u = Annotation.Replace(t.ToLowerInvariant(), " ");
        // A marker counts only as the whole text, so a sentence that has its words in it is kept.
        if (NoSpeech.Contains(NonWord.Replace(u, " ").Trim()) || Clock.IsMatch(u.Trim())) return true;

        var ws = new List<string>();
        var cur = new System.Text.StringBuilder();
        foreach (var ch in u)
        {
            // Punctuation, spaces and symbols all end a word, and a CJK run stays one word until
            // units are split below.
            if (char.IsLetterOrDigit(ch)) cur.Append(ch);
            else if (cur.Length > 0) { ws.Add(cur.ToString()); cur.Clear(); }
        }
        if (cur.Length > 0) ws.Add(cur.ToString());
        if (ws.Count == 0) return true;                          // nothing word-like; not speech
        if (ws.All(w => IsFiller(w) || Stray.Contains(w))) return true;

        // loop detection: the ASR keeps replaying the same fixed point in the audio, so the text
        // turns into one short pattern over and over. CJK words are split into single characters,
        // other words stay whole; the text counts as a loop when every unit equals the one p units
        // before it, for a period p of up to four units and at least six full laps.
        List<string> units = ws.SelectMany(w => w.Any(Cjk) ? w.Select(c => c.ToString()) : [w]).ToList();
        int n = units.Count;
        for (int p = 1; p <= 4; p++)
            if (n >= 6 * p && Enumerable.Range(p, n - p).All(i => units[i] == units[i - p])) return true;
        return false;
    }

    /// Allows per-character repeats up to two in a row — ASR stutter, as in 哼哼哼 — then
    /// asks whether what is left spells out from the dictionary alone.
    static bool IsFiller(string raw)
    {
        var s = new System.Text.StringBuilder();
        foreach (var ch in raw)
            if (s.Length < 2 || s[^1] != ch || s[^2] != ch) s.Append(ch);
        var t = s.ToString();
        var ok = new bool[t.Length + 1];
        ok[0] = true;
        for (int i = 1; i <= t.Length; i++)
            ok[i] = Fillers.Any(f => f.Length <= i && ok[i - f.Length]
                                  && string.CompareOrdinal(t, i - f.Length, f, 0, f.Length) == 0);
        return ok[t.Length];
    }

    /// <summary>
    /// Covers the CJK ideograph blocks, hiragana, katakana and Hangul syllables, so Korean words
    /// also split into syllables.
    /// </summary>
    static bool Cjk(char c) => c is >= '\u4e00' and <= '\u9fff' or >= '\u3400' and <= '\u4dbf'
        or >= '\uf900' and <= '\ufaff' or >= '\u3040' and <= '\u309f' or >= '\u30a0' and <= '\u30ff'
        or >= '\uac00' and <= '\ud7af';
}
