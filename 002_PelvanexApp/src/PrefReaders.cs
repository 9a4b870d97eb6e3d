using Microsoft.Win32;

namespace Pelvanex.App;

// Start with Windows, through the per-user Run key.
static class AutoStart
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    static string Name => Paths.Dev ? "Pelvanex Dev" : "Pelvanex";

    static string Command(string exe) => "\"" + exe + "\" --background" + (Paths.Dev ? " --dev" : "");

    // Only touches an entry that already points at this executable, and only
    // when its arguments are out of date.
    public static void Refresh()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(RunKey, true);
            var exe = Environment.ProcessPath ?? "";
            var cur = k?.GetValue(Name) as string;
            // The quoted prefix check keeps an entry left by another copy of Pelvanex untouched. The
            // inequality avoids rewriting a value that is already current.
            if (cur != null && cur.StartsWith("\"" + exe + "\"", StringComparison.OrdinalIgnoreCase) && cur != Command(exe))
            {
                // k cannot be null here, because cur came from it.
                k!.SetValue(Name, Command(exe));
                Log.Debug("autostart: command updated");
            }
        }
        catch (Exception e) { Log.Debug("autostart: refresh failed " + e.GetType().Name); }
    }

    public static bool Enabled
    {
        get
        {
            try
            {
                using var k = Registry.CurrentUser.OpenSubKey(RunKey);
                // Any string value counts as enabled, even one pointing at another executable.
                return k?.GetValue(Name) is string;
            }
            catch { return false; }
        }
        set => Set(Environment.ProcessPath ?? "", value);
    }

    public static void Set(string exe, bool on)
    {
        try
        {
            // CreateSubKey opens the key for writing, creating it if absent, so turning this on
            // works on a profile with no Run key yet.
            using var k = Registry.CurrentUser.CreateSubKey(RunKey);
            if (on)
                k.SetValue(Name, Command(exe));
            else
                k.DeleteValue(Name, false);
            Log.Debug("autostart: " + (on ? "on" : "off"));
        }
        catch (Exception e) { Log.Debug("autostart: failed " + e.GetType().Name); }
    }
}

// Which apps have been using the microphone, from Windows' own consent store.
static class MicReaders
{
    const string Root = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";

    public static Dictionary<string, string> Calls()
    {
        var entries = new List<(string, long)>();

        void Read(RegistryKey parent)
        {
            foreach (var name in parent.GetSubKeyNames())
            {
                // NonPackaged is a container for desktop apps, not an app, so it is read
                // separately below.
                if (name == "NonPackaged")
                    continue;
                using var sub = parent.OpenSubKey(name);
                // An app only counts once a stop time is recorded; MicUse.Used decides with the
                // start time, which may be missing.
                if (sub?.GetValue("LastUsedTimeStop") is long stop
                    && MicUse.Used(sub.GetValue("LastUsedTimeStart") as long?, stop))
                    entries.Add((name, stop));
            }
        }

        try
        {
            using var root = Registry.CurrentUser.OpenSubKey(Root);
            if (root == null)
                return new Dictionary<string, string>();
            // Packaged apps are read first, then desktop apps, into the same list.
            Read(root);
            using var unpackaged = root.OpenSubKey("NonPackaged");
            if (unpackaged != null)
                Read(unpackaged);
        }
        catch (Exception e) { Log.Debug("mic users: unreadable (" + e.GetType().Name + ")"); }
        // An unreadable registry still yields MicUse.Calls over whatever was gathered before the
        // failure, possibly nothing.
        return MicUse.Calls(entries);
    }
}
