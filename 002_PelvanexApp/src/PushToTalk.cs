using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Pelvanex.App;

/// Watches the keyboard, wherever the focus is, through a low-level hook: the talk key held down
/// while push-to-talk is armed, and the next key pressed when one is being chosen.
sealed class PushToTalk
{
    const int WhKeyboardLl = 13;
    const int WmKeyDown = 0x0100, WmKeyUp = 0x0101, WmSysKeyDown = 0x0104, WmSysKeyUp = 0x0105;

    delegate nint HookProc(int code, nint wParam, nint lParam);

    [DllImport("user32.dll", SetLastError = true)]
    static extern nint SetWindowsHookEx(int idHook, HookProc proc, nint module, uint threadId);

    [DllImport("user32.dll")]
    static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern nint GetModuleHandle(string? name);

    /// The key that talks, for every instance.
    public static TalkKey.Key Current { get; set; } = TalkKey.Named(TalkKey.Default);

    /// The talk key's name on screen.
    public static string Label => Current.Label;

    readonly Func<bool> armed;
    readonly HookProc proc;   // kept alive as long as the hook is
    readonly nint hook;
    bool down, talking;

    public event Action? Pressed;
    public event Action? Released;
    /// Another key came while the talk key was held: a shortcut, not talking.
    public event Action? Interrupted;

    /// Given the next key's virtual-key code instead of anything else; cleared once it has one.
    public Action<int>? Capture { get; set; }

    public PushToTalk(Func<bool> armed)
    {
        this.armed = armed;
        proc = Hook;
        using var self = Process.GetCurrentProcess();
        hook = SetWindowsHookEx(WhKeyboardLl, proc, GetModuleHandle(self.MainModule?.ModuleName), 0);
        if (hook == 0) Log.Debug("talk: keyboard hook refused " + Marshal.GetLastWin32Error());
    }

    nint Hook(int code, nint wParam, nint lParam)
    {
        if (code >= 0)
        {
            // KBDLLHOOKSTRUCT starts with the virtual-key code.
            var vk = Marshal.ReadInt32(lParam);
            var message = (int)wParam;
            if (message is WmKeyDown or WmSysKeyDown)
            {
                if (Capture is { } capture)
                {
                    Capture = null;
                    capture(vk);
                    return 1;   // the key chosen does nothing else
                }
                if (vk == Current.Vk)
                {
                    // Held keys repeat; only the first press counts.
                    if (!down && armed()) { talking = true; Pressed?.Invoke(); }
                    down = true;
                }
                else if (talking)
                {
                    talking = false;
                    Interrupted?.Invoke();
                }
            }
            else if (message is WmKeyUp or WmSysKeyUp && vk == Current.Vk)
            {
                down = false;
                if (talking) { talking = false; Released?.Invoke(); }
            }
        }
        return CallNextHookEx(hook, code, wParam, lParam);
    }
}
