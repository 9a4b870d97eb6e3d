using Microsoft.Win32;

namespace Pelvanex.App;

// pelvanex:// notifications need the URI scheme registered to this executable.
static class Protocol
{
    // Per-user, and it checks before it writes. Dev and installed would fight
    // over the one scheme, so a dev build only registers when asked to.
    public static void Register(string? target = null)
    {
        // Only the exact value "1" opts a dev build in.
        if (Paths.Dev && Environment.GetEnvironmentVariable("PELVANEX_DEV_PROTOCOL") != "1")
            return;

        try
        {
            // A caller may point it at another copy, such as the install.
            var exe = target ?? Environment.ProcessPath ?? Install.Exe;
            using var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\pelvanex");
            // An empty name writes the key's default value; that plus "URL Protocol" is what marks
            // the key as a URI scheme.
            k.SetValue("", "URL:Pelvanex");
            k.SetValue("URL Protocol", "");
            using var cmd = k.CreateSubKey(@"shell\open\command");
            // %1 is quoted so a link with spaces reaches the executable as one argument.
            var cur = "\"" + exe + "\" \"%1\"";
            // Writing only on a difference avoids needless registry writes on every start.
            if (cmd.GetValue("") as string != cur) { cmd.SetValue("", cur); Log.Debug("protocol: pelvanex:// registered"); }
        }
        catch (Exception e) { Log.Debug("protocol: not registered " + e.GetType().Name); }
    }
}
