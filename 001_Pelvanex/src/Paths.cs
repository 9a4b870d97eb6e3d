namespace Pelvanex;

/// <summary>Where Pelvanex keeps its files: one per-user data folder and what lies inside it.</summary>
public static class Paths
{
    /// <summary>A build run in place (<c>--dev</c>), not an installed one.</summary>
    public static bool Dev { get; set; }

    /// <summary>The per-user data folder: settings, sign-in, shares, sessions and the log.</summary>
    public static string Root { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pelvanex");

    /// <summary>One folder per recorded meeting: <c>session.json</c> and its recording.</summary>
    public static string Sessions => Path.Combine(Root, "Sessions");

    public static string Settings => Path.Combine(Root, "settings.json");

    public static string Log => Path.Combine(Root, "pelvanex.log");
}
