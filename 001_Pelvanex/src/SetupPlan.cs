namespace Pelvanex;

/// <summary>Decides what Pelvanex.exe does when it starts.</summary>
public static class SetupPlan
{
	public enum Step { Run, Install, Upgrade, Open }

	/// <summary>The name the shortcuts and the uninstall entry are given. One name everywhere, whatever the language.</summary>
	public const string DisplayName = "Pelvanex";

	/// <summary>Every name a shortcut was ever given. Older copies are removed whatever they were called.</summary>
	public static readonly string[] ShortcutNames = ["Pelvanex"];

	/// <param name="dev">A build made on this computer always runs where it is.</param>
	/// <param name="running">The copy running now.</param>
	/// <param name="installed">Where the installer put Pelvanex on this copy of Windows. Null when Pelvanex has never been installed here.</param>
	/// <param name="installedVersion">The version installed there. Null if the installed copy will not say.</param>
	/// <param name="version">The version running now.</param>
	public static Step Decide(bool dev, string running, string? installed, string? installedVersion, string version)
	{
		if (dev) return Step.Run;
		// Running from the installed folder itself always runs, whatever the versions say.
		if (Same(running, installed)) return Step.Run;
		// An installed folder that reports no version is treated as not installed and gets a fresh
		// install.
		if (installedVersion is null) return Step.Install;
		// An installed copy at the same or a newer version is opened instead of being replaced by
		// this one.
		return UpdateChecker.IsNewer(version, installedVersion) ? Step.Upgrade : Step.Open;
	}

	public static bool Same(string a, string? b)
	{
		try
		{
			// Trailing separators are trimmed and case ignored, so "C:\App\" and "c:\app" match.
			return string.Equals(
				System.IO.Path.GetFullPath(a).TrimEnd('\\', '/'),
				System.IO.Path.GetFullPath(b!).TrimEnd('\\', '/'),
				StringComparison.OrdinalIgnoreCase);
		}
		catch { return false; }
	}

	public static string ShortcutName(string language) => DisplayName;
}
