namespace Pelvanex;

// A language Pelvanex offers: its code, its own name, a short label
// for the tab, and a flag.
public sealed record PelvanexLanguage(string Code, string Label, string Short, string Flag)
{
    /// <summary>The name lists show: the language's own name.</summary>
    public string Name => Label;
}

public static class PelvanexLanguages
{
    /// <summary>
    /// Codes are matched exactly and ordinally by Named. Regional entries such as pt-BR must stay
    /// ahead of others of the same language, because the first one listed is the fallback for a
    /// bare language.
    /// </summary>
    public static readonly PelvanexLanguage[] All =
    [
        new("af", "Afrikaans", "AF", "🇿🇦"),
        new("ak", "Akan", "AK", "🇬🇭"),
        new("sq", "Shqip", "SQ", "🇦🇱"),
        new("am", "አማርኛ", "AM", "🇪🇹"),
        new("ar", "العربية", "AR", "🇸🇦"),
        new("hy", "Հայերեն", "HY", "🇦🇲"),
        new("az", "Azərbaycanca", "AZ", "🇦🇿"),
        new("eu", "Euskara", "EU", "🇪🇸"),
        new("be", "Беларуская", "BE", "🇧🇾"),
        new("bn", "বাংলা", "BN", "🇧🇩"),
        new("bg", "Български", "BG", "🇧🇬"),
        new("my", "မြန်မာ", "MY", "🇲🇲"),
        new("ca", "Català", "CA", "🇪🇸"),
        new("zh-Hans", "中文（简体）", "中文", "🇨🇳"),
        new("zh-Hant", "中文（繁體）", "繁中", "🇭🇰"),
        new("hr", "Hrvatski", "HR", "🇭🇷"),
        new("cs", "Čeština", "CS", "🇨🇿"),
        new("da", "Dansk", "DA", "🇩🇰"),
        new("nl", "Nederlands", "NL", "🇳🇱"),
        new("en", "English", "EN", "🇺🇸"),
        new("et", "Eesti", "ET", "🇪🇪"),
        new("fil", "Filipino", "FIL", "🇵🇭"),
        new("fi", "Suomi", "FI", "🇫🇮"),
        new("fr", "Français", "FR", "🇫🇷"),
        new("gl", "Galego", "GL", "🇪🇸"),
        new("ka", "ქართული", "KA", "🇬🇪"),
        new("de", "Deutsch", "DE", "🇩🇪"),
        new("el", "Ελληνικά", "EL", "🇬🇷"),
        new("gu", "ગુજરાતી", "GU", "🇮🇳"),
        new("ha", "Hausa", "HA", "🇳🇬"),
        new("he", "עברית", "HE", "🇮🇱"),
        new("hi", "हिन्दी", "HI", "🇮🇳"),
        new("hu", "Magyar", "HU", "🇭🇺"),
        new("is", "Íslenska", "IS", "🇮🇸"),
        new("id", "Bahasa Indonesia", "ID", "🇮🇩"),
        new("it", "Italiano", "IT", "🇮🇹"),
        new("ja", "日本語", "日本", "🇯🇵"),
        new("jv", "Basa Jawa", "JV", "🇮🇩"),
        new("kn", "ಕನ್ನಡ", "KN", "🇮🇳"),
        new("kk", "Қазақша", "KK", "🇰🇿"),
        new("km", "ភាសាខ្មែរ", "KM", "🇰🇭"),
        new("rw", "Kinyarwanda", "RW", "🇷🇼"),
        new("ko", "한국어", "한국", "🇰🇷"),
        new("lo", "ລາວ", "LO", "🇱🇦"),
        new("lv", "Latviešu", "LV", "🇱🇻"),
        new("lt", "Lietuvių", "LT", "🇱🇹"),
        new("mk", "Македонски", "MK", "🇲🇰"),
        new("ms", "Bahasa Melayu", "MS", "🇲🇾"),
        new("ml", "മലയാളം", "ML", "🇮🇳"),
        new("mr", "मराठी", "MR", "🇮🇳"),
        new("mn", "Монгол", "MN", "🇲🇳"),
        new("ne", "नेपाली", "NE", "🇳🇵"),
        new("no", "Norsk", "NO", "🇳🇴"),
        new("nb", "Norsk bokmål", "NB", "🇳🇴"),
        new("fa", "فارسی", "FA", "🇮🇷"),
        new("pl", "Polski", "PL", "🇵🇱"),
        new("pt-BR", "Português (Brasil)", "PT-BR", "🇧🇷"),
        new("pt-PT", "Português (Portugal)", "PT-PT", "🇵🇹"),
        new("pa", "ਪੰਜਾਬੀ", "PA", "🇮🇳"),
        new("ro", "Română", "RO", "🇷🇴"),
        new("ru", "Русский", "RU", "🇷🇺"),
        new("sr", "Српски", "SR", "🇷🇸"),
        new("sd", "سنڌي", "SD", "🇵🇰"),
        new("si", "සිංහල", "SI", "🇱🇰"),
        new("sk", "Slovenčina", "SK", "🇸🇰"),
        new("sl", "Slovenščina", "SL", "🇸🇮"),
        new("es", "Español", "ES", "🇪🇸"),
        new("su", "Basa Sunda", "SU", "🇮🇩"),
        new("sw", "Kiswahili", "SW", "🇰🇪"),
        new("sv", "Svenska", "SV", "🇸🇪"),
        new("ta", "தமிழ்", "TA", "🇮🇳"),
        new("te", "తెలుగు", "TE", "🇮🇳"),
        new("th", "ไทย", "TH", "🇹🇭"),
        new("tr", "Türkçe", "TR", "🇹🇷"),
        new("uk", "Українська", "UK", "🇺🇦"),
        new("ur", "اردو", "UR", "🇵🇰"),
        new("uz", "O‘zbek", "UZ", "🇺🇿"),
        new("vi", "Tiếng Việt", "VI", "🇻🇳"),
        new("zu", "isiZulu", "ZU", "🇿🇦"),
    ];

    /// <summary>
    /// The comparison is exact and case-sensitive. "EN" and "pt-br" are not found, and an unlisted
    /// code gives null.
    /// </summary>
    public static PelvanexLanguage? Named(string code) => All.FirstOrDefault(l => l.Code == code);

    /// <summary>The first of the preferred locale tags that maps to a
    /// listed language, else English.</summary>
    public static string Mine(IEnumerable<string> preferred)
    {
        // Order matters: the first tag that maps wins. An empty sequence, or one with no tag that
        // maps, gives English.
        foreach (string tag in preferred)
        {
            if (CodeForLocale(tag) is { } code)
            {
                return code;
            }
        }

        return "en";
    }

    /// <summary>
    /// The UI culture is tried before the formatting culture. An invariant culture has an empty
    /// name, which maps to nothing.
    /// </summary>
    public static string Mine() => Mine(new[]
    {
        System.Globalization.CultureInfo.CurrentUICulture.Name,
        System.Globalization.CultureInfo.CurrentCulture.Name,
    });

    /// <summary>Maps a locale tag to Pelvanex's code, or null. Chinese
    /// goes to Hant for <c>Hant</c>, <c>TW</c>, <c>HK</c> and
    /// <c>MO</c>, else to Hans. Other tags try language and region,
    /// then the bare language, then the first listed regional
    /// variant of the language.</summary>
    public static string? CodeForLocale(string tag)
    {
        // Underscores are accepted as separators, so "pt_BR" and "pt-BR" split alike. An empty or
        // all-dash tag gives no parts and maps to null.
        string[] parts = tag.Replace('_', '-').Split('-', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return null;
        }

        string lang = parts[0].ToLowerInvariant();
        if (lang == "zh")
        {
            // Subtags are compared as given, case-sensitive, against "Hant", "TW", "HK" and "MO".
            // For example, "zh-Hant-TW" and "zh-HK" give zh-Hant, while "zh-CN" and a bare "zh"
            // give zh-Hans.
            HashSet<string> subtags = parts.Skip(1).ToHashSet();
            bool traditional = subtags.Contains("Hant")
                || subtags.Contains("TW")
                || subtags.Contains("HK")
                || subtags.Contains("MO");
            return traditional ? "zh-Hant" : "zh-Hans";
        }

        // The region is upper-cased before lookup. For example, "pt-br" finds "pt-BR", and "en-US"
        // finds no "en-US" entry, so it falls back to "en".
        return
            (parts.Length > 1 ? Named($"{lang}-{parts[1].ToUpperInvariant()}") : null)?.Code
            ?? Named(lang)?.Code
            // A bare language listed only with regions, such as pt,
            // takes the first one listed.
            ?? All.FirstOrDefault(l => l.Code.StartsWith(lang + "-", StringComparison.Ordinal))?.Code;
    }

    /// <summary>English, unless the caller's own language is English;
    /// then Spanish.</summary>
    public static string DefaultTheirs(string mine) => mine == "en" ? "es" : "en";

    /// <summary>The setting if it names a listed language, else the
    /// system's language.</summary>
    public static string Resolve(string setting, Func<string>? system = null)
        => setting != "system" && Named(setting) is not null ? setting : (system ?? Mine)();

    /// <summary>
    /// An unlisted partner setting, or one equal to the user's own language, falls back to the
    /// default. This keeps the two sides different, for example "fr" with mine "fr" gives "en", and
    /// "en" with mine "en" gives "es".
    /// </summary>
    public static string ResolveTheirs(string setting, string mine)
        => Named(setting) is null || setting == mine ? DefaultTheirs(mine) : setting;

    /// <summary>
    /// These four codes are given fixed names rather than taking whatever the culture data
    /// supplies. Any other code uses the culture's English name, or the code itself when no culture
    /// is found.
    /// </summary>
    public static string EnglishName(string code)
        => code switch
        {
            "zh-Hans" => "Simplified Chinese",
            "zh-Hant" => "Traditional Chinese",
            "fil" => "Filipino",
            "nb" => "Norwegian Bokmal",
            _ => TryCulture(code)?.EnglishName ?? code,
        };

    private static System.Globalization.CultureInfo? TryCulture(string code)
    {
        // GetCultureInfo throws for names it does not recognise. Any such failure gives null, and
        // the caller then shows the raw code.
        try { return System.Globalization.CultureInfo.GetCultureInfo(code); }
        catch { return null; }
    }

    /// <summary>The current pick first, then the other recent picks,
    /// keeping only listed languages, up to <paramref name="keep"/>.
    /// </summary>
    public static List<string> Remember(IEnumerable<string> recent, string code, int keep = 4)
        => new[] { code }.Concat(recent.Where(c => c != code))
            .Where(c => Named(c) is not null)
            .Take(keep)
            .ToList();
}
