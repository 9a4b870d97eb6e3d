using System.IO;

namespace Pelvanex.App;

/// What the exe carries inside itself, since the installer copies only the exe.
static class Bundled
{
    /// The UI's translations, one table per language code, for Strings.Load. None are written yet:
    /// the UI speaks its source language.
    public static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Strings { get; } =
        new Dictionary<string, IReadOnlyDictionary<string, string>>();

    static string? sample;

    /// A 9-second English meeting (16 kHz mono WAV), written to a temporary file the first time it is
    /// asked for. Null when it cannot be written.
    public static string? Sample()
    {
        if (sample is not null && File.Exists(sample)) return sample;
        try
        {
            using var from = typeof(Bundled).Assembly.GetManifestResourceStream("Pelvanex.sample.wav");
            if (from is null) return null;
            var path = Path.Combine(Path.GetTempPath(), "pelvanex-sample.wav");
            using (var to = File.Create(path)) from.CopyTo(to);
            return sample = path;
        }
        catch (Exception e)
        {
            Log.Debug("sample: not written " + e.GetType().Name);
            return null;
        }
    }
}
