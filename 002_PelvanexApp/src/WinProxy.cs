using Microsoft.Win32;

namespace Pelvanex.App;

// Does this PC tunnel internet through something else? Detection only reads
// the settings; it never rewrites anyone's network.
static class WinProxy
{
    const string Key = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

    // Manual proxy is enabled, or an auto-config script (PAC/WPAD) is
    // configured. Both mean "internet goes through something else" for our
    // purposes.
    public static bool SystemOn()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(Key);
            // ProxyEnable is a DWORD, so it reads back as int; any other type or value counts as
            // off.
            if (k?.GetValue("ProxyEnable") is int e && e == 1) return true;
            if (k?.GetValue("AutoConfigURL") is string u && u.Length > 0) return true;
            // Null k falls through both checks, so a missing key means no proxy.
            return false;
        }
        catch (Exception e) { Log.Debug("proxy: unreadable (" + e.GetType().Name + ")"); return false; }
    }

    // ProxyOverride included: editing it while enabled is a config change too.
    public static string Snapshot()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(Key);
            // Null values render as empty text, so "|||" stands for nothing set; comparing two
            // snapshots detects any change in the four fields.
            return $"{k?.GetValue("ProxyEnable")}|{k?.GetValue("ProxyServer")}|" +
                   $"{k?.GetValue("AutoConfigURL")}|{k?.GetValue("ProxyOverride")}";
        }
        catch { return ""; }
    }
}
