/*
 * Installs or upgrades the running executable into a fixed per-user folder and hooks it into
 * Windows: a Start menu shortcut, autostart, a URL protocol, an entry under the current user's
 * Uninstall registry key, and a takeover of 1.x shortcuts. It also uninstalls, puts back a lost
 * Start menu entry and launches the installed copy. Run and Uninstall both first make any running
 * copy quit, by asking it over DebugServer and then waiting on the named mutex it holds. The
 * Uninstall key is shared state: Register and Run write it, InstalledVersion and Heal read it, and
 * Uninstall deletes it.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Pelvanex.App;

// 安装和卸载：把自己放到固定位置，留下开始菜单里的快捷方式、开机自启和卸载记录。
internal static partial class Install
{
	/// <summary>
	/// Relative to HKEY_CURRENT_USER, so the entry belongs to this user only; Uninstall deletes the
	/// whole tree, including the StartMenu flag that Heal reads.
	/// </summary>
	const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Pelvanex";
	/// <summary>
	/// Name of the mutex a running copy holds; Running probes it with a zero wait and QuitRunning
	/// waits up to 30 s for it.
	/// </summary>
	public const string Mutex = "app.pelvanex.desktop";

	/// 装在本用户的 LocalAppData\Programs 下。
	public static string Folder => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Pelvanex Desktop");

	/// 1.x 装的位置，不带 Desktop。
	public static string LegacyFolder => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Pelvanex");
	public static string Exe => Path.Combine(Folder, "Pelvanex.exe");

	/// 装好的版本。没装是 null，读不到卸载记录就是 "0"。
	public static string? InstalledVersion()
	{
		// Whether the app counts as installed depends only on the exe existing, so an exe with no
		// registry key or no DisplayVersion gives "0", not null.
		if (!File.Exists(Exe)) return null;
		// A missing key, a missing value or a non-string value all fall through to "0".
		try { using var key = Registry.CurrentUser.OpenSubKey(UninstallKey); return key?.GetValue("DisplayVersion") as string ?? "0"; }
		catch { return "0"; }
	}

	/// 在跑的那份是不是正在听。问不到（没在跑、装的是旧版）就为 null。
	public static bool? Listening()
	{
		var line = DebugServer.Send("setup status");
		// Only the literal text "listening":true counts; any other answer gives false, and no
		// answer gives null.
		return line is null ? null : line.Contains("\"listening\":true");
	}

	/// 让在跑的那份退出 —— 它没退，exe 就覆盖不掉。
	static void QuitRunning()
	{
		// 先请它自己退出；问不到、也没在跑，就不用等。否则等它放开互斥量。
		if (DebugServer.Send("setup quit") is null && !Running()) return;
		// Opening with initialOwner false takes nothing; WaitOne then blocks until the other
		// process lets go or 30 s pass, and the IOException aborts Run or Uninstall before
		// anything is changed.
		using var handle = new System.Threading.Mutex(false, Mutex);
		try { if (!handle.WaitOne(TimeSpan.FromSeconds(30))) throw new IOException("Pelvanex didn't quit"); }
		catch (AbandonedMutexException) { }
		// An abandoned mutex still hands ownership to this thread, so both paths end here and
		// release it at once, leaving it free for the copy launched afterwards.
		handle.ReleaseMutex();
		Log.Debug("setup: the running copy quit");
	}

	/// 另一份在跑（互斥量被占着）。
	static bool Running()
	{
		using var handle = new System.Threading.Mutex(false, Mutex);
		// WaitOne(0) failing means someone else owns it; succeeding means this process now owns it
		// and must release it on the next line.
		try { if (!handle.WaitOne(0)) return true; }
		catch (AbandonedMutexException) { }
		handle.ReleaseMutex();
		return false;
	}

	/// 装或升级。choices 是 null 就沿用装好的那份（升级不问）。
	public static void Run((bool Shortcut, bool AutoStart)? choices, Action<int> step)
	{
		// Up to 21 attempts: tries 0–19 sleep 250 ms after an IO or access error, and the failure
		// at tries = 20 propagates, about 5 s of waiting in all; any other exception propagates at
		// once.
		static void Retry(Action work)
		{
			for (var tries = 0; ; tries++)
			{
				try { work(); return; }
				catch (IOException) when (tries < 20) { Thread.Sleep(250); }
				catch (UnauthorizedAccessException) when (tries < 20) { Thread.Sleep(250); }
			}
		}
		var exe = Environment.ProcessPath ?? throw new IOException("no exe path");
		Directory.CreateDirectory(Folder);
		var temp = Exe + ".new";
		// The copy goes to a sibling ".new" file because Exe itself may still be held by the
		// running copy; only the final move needs it free, and overwrite replaces a ".new" left by
		// an aborted run.
		File.Copy(exe, temp, overwrite: true);
		QuitRunning();

		// 旧 exe 可能还被刚退出的那份占着：隔 250 毫秒再试，最多 20 次。
		Retry(() => File.Move(temp, Exe, overwrite: true));
		// Progress goes 1, 2, 3: binary in place, shortcuts done, registration done.
		step(1);

		// On an upgrade (choices null) the shortcut is kept only if one of the Start menu names
		// already exists.
		var shortcut = choices?.Shortcut ?? Shortcuts().Any(File.Exists);
		if (shortcut) Shortcut(); else foreach (var f in Shortcuts()) File.Delete(f);
		step(2);

		// With no choices the current autostart state is written back, pointed at Exe.
		AutoStart.Set(Exe, choices?.AutoStart ?? AutoStart.Enabled);
		Register();
		// 记下「开始」里有没有这条，Heal 据此把缺了的放回去。
		using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
			key.SetValue("StartMenu", Shortcuts().Any(File.Exists) ? 1 : 0, RegistryValueKind.DWord);
		// Runs after Register, once Exe is in its final place, since both record that path.
		Protocol.Register(Exe);
		// Last, because rewritten 1.x links point at Exe, which must already exist.
		TakeOver1x();
		step(3);
		Log.Debug("setup: installed " + Controller.Version);
	}

	/// 1.x 留下的快捷方式：只接管还指着 1.x 的 exe 的那些，改成指向这里。
	static void TakeOver1x()
	{
		var old = Legacy1x();
		Log.Debug("setup: 1.x " + (old is null ? "not installed" : old.Version + " found, shortcuts taken over"));
		if (old is null) return;
		foreach (var link in LegacyShortcuts())
		{
			if (!File.Exists(link)) continue;
			// Links the user pointed elsewhere are left alone; only those whose target PointsAt1x
			// places in the 1.x install are rewritten.
			if (!LegacyUpgrade.PointsAt1x(Target(link), LegacyFolder)) continue;
			WriteShortcut(link, Exe);
		}
	}

	/// 1.x 装没装、装的哪一版 —— 从 Uninstall 项里看。
	public static LegacyUpgrade.Entry? Legacy1x()
	{
		var entries = new List<LegacyUpgrade.Entry>();
		try
		{
			using var uninstall = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall");
			// Each subkey of the user's Uninstall key becomes an entry, with absent values as
			// null; if reading fails midway, Find1x still gets the entries collected so far.
			foreach (var name in uninstall?.GetSubKeyNames() ?? [])
			{
				using var key = uninstall!.OpenSubKey(name);
				entries.Add(new(name, key?.GetValue("DisplayName") as string, key?.GetValue("DisplayVersion") as string, key?.GetValue("InstallLocation") as string));
			}
		}
		catch (Exception e) { Log.Debug("setup: apps list unreadable " + e.GetType().Name); }
		return LegacyUpgrade.Find1x(entries);
	}

	static IEnumerable<string> LegacyShortcuts() =>
	[
		Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Pelvanex.lnk"),
		Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Pelvanex.lnk"),
	];

	/// 跑着的是装好的那份、记着「开始」里该有那条却没了 —— 放回去。
	public static void Heal()
	{
		// Heal acts only when the running process is the installed exe; an unknown process path
		// compares as "".
		if (!SetupPlan.Same(Environment.ProcessPath ?? "", Exe)) return;
		try
		{
			using var key = Registry.CurrentUser.OpenSubKey(UninstallKey);
			// Only a stored int equal to 1 counts; a missing value, 0 or a non-int value leaves
			// things alone.
			if (key?.GetValue("StartMenu") is not int start || start != 1) return;
			if (!Shortcuts().Any(File.Exists))
			{
				Shortcut();
				Log.Debug("setup: Start menu entry put back");
			}
		}
		catch (Exception e) { Log.Debug("setup: heal failed " + e.GetType().Name); }
	}

	public static void Launch(string flag)
	{
		// The flag is passed as the whole argument string; a failed start is only logged.
		try { Process.Start(new ProcessStartInfo(Exe, flag) { UseShellExecute = false, WorkingDirectory = Folder }); }
		catch (Exception e) { Log.Debug("setup: launch failed " + e.GetType().Name); }
	}

	/// 卸载：指着装好的 exe 的快捷方式，1.x 还在就指回 1.x，不在就删。keepRecords=false 时记录也删。
	public static void Uninstall(bool keepRecords)
	{
		// If the running copy won't quit, the IOException stops the uninstall before anything is
		// touched.
		QuitRunning();
		AutoStart.Set(Exe, false);
		var legacy = Path.Combine(LegacyFolder, "Pelvanex.exe");
		// Distinct keeps a path that appears in both lists from being handled twice.
		foreach (var f in Shortcuts().Concat(LegacyShortcuts()).Distinct())
		{
			try
			{
				// Unreadable links give "" and are skipped, as are links pointing anywhere but the
				// installed exe.
				if (!File.Exists(f) || !SetupPlan.Same(Target(f) ?? "", Exe)) continue;
				// Errors are swallowed per link, so one bad shortcut does not stop the rest.
				if (File.Exists(legacy)) WriteShortcut(f, legacy); else File.Delete(f);
			}
			catch { }
		}
		try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false); } catch { }
		if (!keepRecords)
		{ try { Directory.Delete(Paths.Root, recursive: true); } catch (Exception e) { Log.Debug("setup: records not removed " + e.GetType().Name); } }
		Log.Debug("setup: uninstalled, records " + (keepRecords ? "kept" : "removed"));
	}

	/// 自己（还在跑）占着文件夹删不了自己。约两秒以后由一个分离的 cmd 删。
	public static void RemoveFolderLater()
	{
		if (!Directory.Exists(Folder)) return;
		// Three pings to localhost take about two seconds, giving this process time to exit before
		// the quiet recursive rmdir runs.
		var command = $"ping -n 3 127.0.0.1 >nul & rmdir /s /q \"{Folder}\"";
		try
		{
			// /d skips cmd AutoRun commands, and the temp working directory keeps cmd itself from
			// holding Folder open.
			Process.Start(new ProcessStartInfo("cmd.exe", "/d /c \"" + command + "\"") { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetTempPath() });
		}
		catch (Exception e) { Log.Debug("setup: folder removal failed " + e.GetType().Name); }
	}

	/// 「开始」菜单里这份可能用的各个名字（见 SetupPlan）。
	static IEnumerable<string> Shortcuts()
	{
		var menu = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
		// One candidate path per name in SetupPlan.ShortcutNames, all in the user's Start menu
		// Programs folder.
		return SetupPlan.ShortcutNames.Select(n => Path.Combine(menu, n + ".lnk"));
	}

	static void Shortcut()
	{
		// 「开始」里只留一份：当前界面语言的那个名字（见 SetupPlan）。
		foreach (var f in Shortcuts()) File.Delete(f);
		// The name is chosen from the current UI language, so switching languages and reinstalling
		// replaces the old-name link rather than adding a second one.
		WriteShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), SetupPlan.ShortcutName(Strings.Language) + ".lnk"), Exe);
	}

	/// 写一个指着 exe 的快捷方式（IShellLinkW）。
	static void WriteShortcut(string path, string exe)
	{
		var link = new ShellLink() as IShellLinkW;
		try
		{
			link.SetPath(exe);
			link.SetArguments("");
			// GetDirectoryName returns null only for a root path; Folder is the fallback then.
			link.SetWorkingDirectory(Path.GetDirectoryName(exe) ?? Folder);
			link.SetIconLocation(exe, 0);
			link.SetDescription("Pelvanex");
			((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(path, true);
		}
		finally { Marshal.FinalReleaseComObject(link); }
	}

	/// 指向哪儿（全路径）。读不了就是 null —— 那样的快捷方式不归我们动。
	static string? Target(string path)
	{
		var link = new ShellLink() as IShellLinkW;
		try
		{
			((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Load(path, 0);
			// Holds up to 1024 UTF-16 characters; GetPath fills it with flags 0.
			var buffer = new System.Text.StringBuilder(1024);
			link.GetPath(buffer, buffer.Capacity, 0, 0);
			// An empty path counts as unreadable, as does any COM failure in the catch.
			return buffer.Length > 0 ? buffer.ToString() : null;
		}
		catch { return null; }
		finally { Marshal.FinalReleaseComObject(link); }
	}

	/// 设置 → 已安装的应用 里让人删它。
	static void Register()
	{
		using var key = Registry.CurrentUser.CreateSubKey(UninstallKey);
		key.SetValue("DisplayName", "Pelvanex");
		key.SetValue("DisplayVersion", Controller.Version);
		key.SetValue("Publisher", "Pelvanex");
		key.SetValue("DisplayIcon", Exe + ",0");
		key.SetValue("InstallLocation", Folder);
		key.SetValue("UninstallString", "\"" + Exe + "\" --uninstall");
		key.SetValue("QuietUninstallString", "\"" + Exe + "\" --uninstall");
		key.SetValue("URLInfoAbout", "https://pelvanex.example");
		// Local date as eight digits, year first.
		key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
		// Size in KiB, e.g. a 52,428,800-byte exe gives 51,200.
		key.SetValue("EstimatedSize", (int)(new FileInfo(Exe).Length / 1024), RegistryValueKind.DWord);
		// NoModify and NoRepair set to 1 leave only the uninstall action in the Settings entry.
		key.SetValue("NoModify", 1, RegistryValueKind.DWord);
		key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
	}

	/// The shell's link object (CLSID_ShellLink); it is used through IShellLinkW.
	[ComImport, Guid("00021401-0000-0000-C000-000000000046")]
	class ShellLink { }

	/// <summary>
	/// With an IUnknown-based ComImport, calls go by vtable slot in declaration order, so the
	/// methods must stay in this exact order and count even though most are never called.
	/// </summary>
	[ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	interface IShellLinkW
	{
		void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder file, int size, nint data, int flags);
		void GetIDList(out nint list);
		void SetIDList(nint list);
		void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder name, int size);
		void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
		void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder dir, int size);
		void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
		void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder args, int size);
		void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
		void GetHotkey(out short key);
		void SetHotkey(short key);
		void GetShowCmd(out int cmd);
		void SetShowCmd(int cmd);
		void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder path, int size, out int index);
		void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
		void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, int reserved);
		void Resolve(nint hwnd, int flags);
		void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
	}
}
