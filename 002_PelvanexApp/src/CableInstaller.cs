using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Windows;

namespace Pelvanex.App;

/// Installs the free VB-CABLE driver that carries the translated voice into meetings, and puts the
/// speaker back when Windows makes the cable the default.
static class CableInstaller
{
    public enum Result { Installed, DownloadFailed, BadPackage, Declined, Failed }

    const int Cancelled = 1223;   // ERROR_CANCELLED: the user said no to the elevation prompt

    /// Downloads the package, checks it against the hash Pelvanex knows, and runs its setup program
    /// elevated; each stage is reported through <paramref name="progress" />. The driver's install makes
    /// the cable the default device, so the defaults from before are handed back afterwards.
    public static async Task<Result> Install(Action<string> progress)
    {
        progress(Strings.L("正在下载…"));
        byte[] package;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            package = await http.GetByteArrayAsync(VirtualCable.PackageUrl);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            Log.Debug("cable: download failed " + e.GetType().Name);
            return Result.DownloadFailed;
        }
        if (!VirtualCable.Verify(package))
        {
            Log.Debug($"cable: package refused, {package.Length} bytes do not match");
            return Result.BadPackage;
        }

        var folder = Path.Combine(Path.GetTempPath(), "PelvanexCable-" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            progress(Strings.L("正在安装…"));
            using (var zip = new ZipArchive(new MemoryStream(package))) zip.ExtractToDirectory(folder);
            var setup = Path.Combine(folder, Environment.Is64BitOperatingSystem ? "VBCABLE_Setup_x64.exe" : "VBCABLE_Setup.exe");
            var defaults = Endpoints.Defaults();
            try
            {
                using var process = Process.Start(new ProcessStartInfo(setup) { UseShellExecute = true, Verb = "runas", WorkingDirectory = folder });
                if (process is null) return Result.Failed;
                await process.WaitForExitAsync();
                Log.Debug("cable: setup exited " + process.ExitCode);
            }
            catch (Win32Exception e) when (e.NativeErrorCode == Cancelled)
            {
                Log.Debug("cable: elevation declined");
                return Result.Declined;
            }
            progress(Strings.L("正在恢复扬声器…"));
            // The new endpoints take a moment to appear.
            for (var i = 0; i < 10 && Endpoints.Cable() is null; i++) await Task.Delay(500);
            GiveBackDefaults(defaults);
            return Endpoints.Cable() is null ? Result.Failed : Result.Installed;
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException or Win32Exception)
        {
            Log.Debug("cable: install failed " + e.GetType().Name);
            return Result.Failed;
        }
        finally
        {
            try { Directory.Delete(folder, true); } catch (Exception) { }
        }
    }

    /// Sets each role's default device back to what Endpoints.Defaults gave.
    public static void GiveBackDefaults(Dictionary<(Endpoints.Flow Flow, int Role), string> defaults)
    {
        foreach (var ((_, role), id) in defaults) Endpoints.SetDefault(id, role);
        Log.Debug($"cable: {defaults.Count} defaults handed back");
    }

    /// Shown while Windows plays the computer's sound into the cable: says so, and puts the real speaker back.
    public static FrameworkElement SpeakerStrip(Window owner, Action rerender) =>
        Ui.InfoBar(Ui.Severity.Warning, Strings.L("听不到电脑声音了？"), Strings.L("Windows 把输出改成了 CABLE Input"),
            Ui.Button(Strings.L("恢复扬声器"), () =>
            {
                if (Endpoints.RestoreSpeaker()) rerender();
                else Dialogs.Tell(owner, Strings.L("自动恢复失败"), Strings.L("请去 Windows 声音设置，把输出设备改回你的耳机或扬声器"));
            }, Ui.Kind.Standard));
}

/// When to tell that Windows made the cable the speaker.
static class CableDefaults
{
    /// Once per change to "the speaker is the cable": when it is, and that was not told yet.
    public static bool ShouldNotify(bool isCable, bool alreadyNotified) => isCable && !alreadyNotified;
}
