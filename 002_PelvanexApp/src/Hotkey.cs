using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace Pelvanex.App;

// The global hotkey, Ctrl+Alt+L. Registered on a zero-size message-only
// window, so there's nothing to draw and nothing to focus.
sealed class Hotkey : IDisposable
{
    public const string Label = "Ctrl+Alt+L";

    const int Id = 0xC1CA;
    const int WmHotkey = 0x0312;

    // MOD_NOREPEAT keeps a held key from firing it dozens of times.
    const uint ModAlt = 0x0001, ModControl = 0x0002, ModNoRepeat = 0x4000;
    const uint VkL = 0x4C;

    [DllImport("user32.dll")]
    static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint vk);

    [DllImport("user32.dll")]
    static extern bool UnregisterHotKey(nint hwnd, int id);

    readonly HwndSource source;
    readonly Action pressed;

    public bool Registered { get; }

    public Hotkey(Action pressed)
    {
        this.pressed = pressed;

        source = new HwndSource(new HwndSourceParameters("PelvanexHotkey")
        {
            ParentWindow = new nint(-3), // HWND_MESSAGE: just a message target
            Width = 0,
            Height = 0
        });
        source.AddHook(Hook);

        // If another app already holds the combo, Registered stays false.
        Registered = RegisterHotKey(source.Handle, Id, ModControl | ModAlt | ModNoRepeat, VkL);

        Log.Debug(Registered ? "hotkey: registered Ctrl+Alt+L" : "hotkey: taken Ctrl+Alt+L");
    }

    nint Hook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // WM_HOTKEY carries the registration id in wParam; matching it ignores any other hotkey
        // that might reach this window.
        if (msg == WmHotkey && wParam.ToInt32() == Id)
        {
            handled = true;
            pressed();
        }
        // Zero is the normal reply for a handled WM_HOTKEY; unrelated messages pass through
        // untouched because handled stays false.
        return nint.Zero;
    }

    public void Dispose()
    {
        // Unregistering a combo this window never got could release nothing useful, so it is
        // skipped when registration failed.
        if (Registered)
            UnregisterHotKey(source.Handle, Id);
        // The window goes last, since UnregisterHotKey needs its handle to still be valid.
        source.Dispose();
    }
}
