using System.Globalization;
using System.Text;

namespace Pelvanex;

/// <summary>
/// The UI's text, keyed by its Simplified Chinese source. A bundle holds one table per language
/// code (source → translation); a source with no translation is shown as it is.
/// </summary>
public static class Strings
{
    /// <summary>The language the sources are written in.</summary>
    public const string SourceLanguage = "zh-Hans";

    private static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> bundle =
        new Dictionary<string, IReadOnlyDictionary<string, string>>();
    private static IReadOnlyDictionary<string, string>? table;

    /// <summary>The code of the language the UI speaks now.</summary>
    public static string Language { get; private set; } = SourceLanguage;

    /// <summary>Dates and numbers written the way <see cref="Language" /> writes them.</summary>
    public static CultureInfo Culture { get; private set; } = CultureFor(SourceLanguage);

    /// <summary>The languages the UI can speak: the source language and every one the bundle translates.</summary>
    public static IEnumerable<(string Code, string Label)> UiLanguages =>
        new[] { SourceLanguage }.Concat(bundle.Keys.Where(k => k != SourceLanguage).Order(StringComparer.Ordinal))
            .Select(code => (code, PelvanexLanguages.Named(code)?.Label ?? code));

    /// <summary>Picks the table for <paramref name="language" />; null follows the Windows UI language.</summary>
    public static void Load(IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> strings, string? language = null)
    {
        bundle = strings;
        var wanted = language ?? PelvanexLanguages.CodeForLocale(CultureInfo.CurrentUICulture.Name) ?? SourceLanguage;
        table = bundle.GetValueOrDefault(wanted);
        Language = table is null ? SourceLanguage : wanted;
        Culture = CultureFor(Language);
    }

    /// <summary>The loaded language's text for a source string, else the source itself.</summary>
    public static string L(string source) => table?.GetValueOrDefault(source) is { Length: > 0 } text ? text : source;

    /// <summary><see cref="L" />, then <c>%@</c> and <c>%lld</c> filled with the arguments in order, and <c>%%</c> as '%'.</summary>
    public static string LF(string format, params object[] args)
    {
        var text = L(format);
        var sb = new StringBuilder(text.Length + 16);
        var next = 0;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] != '%' || i + 1 == text.Length)
            {
                sb.Append(text[i]);
                continue;
            }
            if (text[i + 1] == '%') { sb.Append('%'); i++; }
            else if (text[i + 1] == '@') { sb.Append(Arg()); i++; }
            else if (string.CompareOrdinal(text, i + 1, "lld", 0, 3) == 0) { sb.Append(Arg()); i += 3; }
            else sb.Append('%');
        }
        return sb.ToString();

        string Arg() => next < args.Length ? Convert.ToString(args[next++], Culture) ?? "" : "";
    }

    private static CultureInfo CultureFor(string code)
    {
        try { return CultureInfo.GetCultureInfo(code); }
        catch (CultureNotFoundException) { return CultureInfo.InvariantCulture; }
    }
}
