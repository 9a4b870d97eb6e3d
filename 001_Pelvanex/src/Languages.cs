namespace Pelvanex;

/// <summary>The language table as the screens and the notes ask for it; the languages are <see cref="PelvanexLanguages" />.</summary>
public static class Languages
{
    /// <summary>The languages text can be translated into.</summary>
    public static IReadOnlyList<PelvanexLanguage> Targets => PelvanexLanguages.All;

    /// <summary>The languages speech can be heard in.</summary>
    public static IReadOnlyList<PelvanexLanguage> Sources => PelvanexLanguages.All;

    /// <summary>The target language for a Windows culture name; English when it maps to none.</summary>
    public static string FromSystem(string cultureName) => PelvanexLanguages.Mine([cultureName]);

    /// <summary>A time in seconds as <c>mm:ss</c>, or <c>h:mm:ss</c> once it reaches an hour.</summary>
    public static string Clock(double seconds)
    {
        var s = (long)Math.Max(0, seconds);
        return s >= 3600 ? $"{s / 3600}:{s / 60 % 60:00}:{s % 60:00}" : $"{s / 60:00}:{s % 60:00}";
    }

    private enum Script { Latin, Han, Kana, Hangul, Cyrillic, Greek, Arabic, Hebrew, Devanagari, Bengali, Gurmukhi,
        Gujarati, Tamil, Telugu, Kannada, Malayalam, Sinhala, Thai, Lao, Myanmar, Georgian, Armenian, Ethiopic, Khmer, Other }

    /// <summary>Unicode blocks of the scripts the listed languages are written in.</summary>
    private static readonly (int From, int To, Script Script)[] Blocks =
    [
        (0x0041, 0x024F, Script.Latin), (0x1E00, 0x1EFF, Script.Latin), (0x0370, 0x03FF, Script.Greek),
        (0x1F00, 0x1FFF, Script.Greek), (0x0400, 0x052F, Script.Cyrillic), (0x0530, 0x058F, Script.Armenian),
        (0x0590, 0x05FF, Script.Hebrew), (0x0600, 0x06FF, Script.Arabic), (0x0750, 0x077F, Script.Arabic),
        (0xFB50, 0xFDFF, Script.Arabic), (0xFE70, 0xFEFF, Script.Arabic), (0x0900, 0x097F, Script.Devanagari),
        (0x0980, 0x09FF, Script.Bengali), (0x0A00, 0x0A7F, Script.Gurmukhi), (0x0A80, 0x0AFF, Script.Gujarati),
        (0x0B80, 0x0BFF, Script.Tamil), (0x0C00, 0x0C7F, Script.Telugu), (0x0C80, 0x0CFF, Script.Kannada),
        (0x0D00, 0x0D7F, Script.Malayalam), (0x0D80, 0x0DFF, Script.Sinhala), (0x0E00, 0x0E7F, Script.Thai),
        (0x0E80, 0x0EFF, Script.Lao), (0x1000, 0x109F, Script.Myanmar), (0x10A0, 0x10FF, Script.Georgian),
        (0x1100, 0x11FF, Script.Hangul), (0x1200, 0x137F, Script.Ethiopic), (0x1780, 0x17FF, Script.Khmer),
        (0x2E80, 0x2FDF, Script.Han), (0x3040, 0x30FF, Script.Kana), (0x3130, 0x318F, Script.Hangul),
        (0x3400, 0x4DBF, Script.Han), (0x4E00, 0x9FFF, Script.Han), (0xAC00, 0xD7AF, Script.Hangul),
        (0xF900, 0xFAFF, Script.Han), (0xFF66, 0xFF9F, Script.Kana),
    ];

    /// <summary>Words in a language's English name that say which scripts it is written in; the rest are Latin.</summary>
    private static readonly (string Word, Script[] Scripts)[] Written =
    [
        ("Chinese", [Script.Han]), ("Cantonese", [Script.Han]), ("Japanese", [Script.Han, Script.Kana]),
        ("Korean", [Script.Hangul, Script.Han]), ("Russian", [Script.Cyrillic]), ("Ukrainian", [Script.Cyrillic]),
        ("Belarusian", [Script.Cyrillic]), ("Bulgarian", [Script.Cyrillic]), ("Serbian", [Script.Cyrillic, Script.Latin]),
        ("Macedonian", [Script.Cyrillic]), ("Kazakh", [Script.Cyrillic]), ("Mongolian", [Script.Cyrillic]),
        ("Greek", [Script.Greek]), ("Arabic", [Script.Arabic]), ("Persian", [Script.Arabic]), ("Urdu", [Script.Arabic]),
        ("Sindhi", [Script.Arabic]), ("Hebrew", [Script.Hebrew]), ("Hindi", [Script.Devanagari]),
        ("Marathi", [Script.Devanagari]), ("Nepali", [Script.Devanagari]), ("Bangla", [Script.Bengali]),
        ("Bengali", [Script.Bengali]), ("Punjabi", [Script.Gurmukhi]), ("Gujarati", [Script.Gujarati]),
        ("Tamil", [Script.Tamil]), ("Telugu", [Script.Telugu]), ("Kannada", [Script.Kannada]),
        ("Malayalam", [Script.Malayalam]), ("Sinhala", [Script.Sinhala]), ("Thai", [Script.Thai]), ("Lao", [Script.Lao]),
        ("Burmese", [Script.Myanmar]), ("Georgian", [Script.Georgian]), ("Armenian", [Script.Armenian]),
        ("Amharic", [Script.Ethiopic]), ("Khmer", [Script.Khmer]),
    ];

    /// <summary>Whether most of the text's letters are in the script of the language with that English name
    /// (as <c>NotesEngine.Language</c> gives it, e.g. "Simplified Chinese"). A text with no letters passes.
    /// For a language not written in Latin, a run of Latin letters (a name or term left in English) counts once.</summary>
    public static bool WrittenIn(string text, string language)
    {
        var scripts = Written.FirstOrDefault(w => language.Contains(w.Word, StringComparison.OrdinalIgnoreCase)).Scripts
                      ?? [Script.Latin];
        var latinWordsOnce = !scripts.Contains(Script.Latin);
        int letters = 0, matching = 0;
        Script? previous = null;
        foreach (var c in text)
        {
            Script? script = char.IsLetter(c) ? ScriptOf(c) : null;
            var sameWord = latinWordsOnce && script == Script.Latin && previous == Script.Latin;
            previous = script;
            if (script is null || sameWord) continue;
            letters++;
            if (scripts.Contains(script.Value)) matching++;
        }
        return letters == 0 || matching * 2 > letters;
    }

    private static Script ScriptOf(char c)
    {
        foreach (var (from, to, script) in Blocks)
            if (c >= from && c <= to) return script;
        return Script.Other;
    }
}
