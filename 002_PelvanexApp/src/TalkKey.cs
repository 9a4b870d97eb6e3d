namespace Pelvanex.App;

/// The keys push-to-talk can use, under the names the settings keep them by.
static class TalkKey
{
    /// One key: its settings name, its virtual-key code and what it is called on screen.
    public sealed record Key(string Name, int Vk, string Label);

    public const string Default = "rcontrol";

    public static readonly IReadOnlyList<Key> All =
    [
        new("rcontrol", 0xA3, "右 Ctrl"), new("lcontrol", 0xA2, "左 Ctrl"),
        new("ralt", 0xA5, "右 Alt"), new("lalt", 0xA4, "左 Alt"),
        new("rshift", 0xA1, "右 Shift"), new("lshift", 0xA0, "左 Shift"),
        new("capslock", 0x14, "Caps Lock"),
        .. Enumerable.Range(1, 12).Select(n => new Key("f" + n, 0x6F + n, "F" + n)),
    ];

    /// The key a setting names; an unknown name is the default key.
    public static Key Named(string name) =>
        All.FirstOrDefault(k => k.Name == name) ?? All.First(k => k.Name == Default);

    /// The key for a virtual-key code pressed in the chooser, or why it cannot be one (a Strings key).
    public static (Key? Key, string? Note) Choose(int vk) =>
        All.FirstOrDefault(k => k.Vk == vk) is { } key ? (key, null) : (null, "这个键不能用来按住说话，换一个试试");

    /// What to know before talking with this key (a Strings key), or null when there is nothing.
    public static string? Note(Key key) => key.Name switch
    {
        "capslock" => "每按一次，大写锁定也会切换",
        "lalt" or "ralt" => "单按 Alt 时，有的程序会打开菜单",
        "lcontrol" or "lshift" => "和别的键一起按时，仍是快捷键",
        _ => null,
    };
}
