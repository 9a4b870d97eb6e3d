namespace Pelvanex;

/// <summary>The app's own log: one timestamped line per call, names and counts only.</summary>
public static class Log
{
    private static readonly object gate = new();

    /// <summary>Appends a line to <see cref="Paths.Log" />; a log that cannot be written is skipped.</summary>
    public static void Debug(string message)
    {
        try
        {
            lock (gate)
            {
                Directory.CreateDirectory(Paths.Root);
                File.AppendAllText(Paths.Log, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
        }
        catch (Exception)
        {
            // Logging never fails the caller.
        }
    }
}
