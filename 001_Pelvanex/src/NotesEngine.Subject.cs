namespace Pelvanex;

public sealed partial class NotesEngine
{
    /// <summary>a topic title's own subject: the part that names the same thing every time it recurs, ignoring the
    /// detail and dates some passes append ("Tech M&A / tech borrowing (details varying by day)",
    /// "Tech M&A (December 4, 5 closes)") - two titles naming one subject are one train of thought</summary>
    public static string Subject(string title)
    {
        var t = title.Trim();
        // Only a title ending in a closing bracket, full-width or ASCII, is cut. An opening
        // bracket at index 0 leaves the title whole.
        if (t.Length == 0 || !"）)".Contains(t[^1])) return t;
        var open = t.LastIndexOfAny(new[] { '（', '(' });
        return open <= 0 ? t : t[..open].Trim();
    }
}
