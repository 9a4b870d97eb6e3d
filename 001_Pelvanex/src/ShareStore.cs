/*
 * Keeps one share record per session id as a JSON file in the shares folder. Save writes through a
 * temporary file whose access is restricted before any content goes in, and then moves it over the
 * target. Read and Remove swallow file errors, and Read returns null for a missing or unreadable
 * file.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using System.Net.Http;
using System.Text.Json.Serialization;

namespace Pelvanex;

/// Where the shares live, one small file per session in `<Data>/Shares/`.
public static class ShareStore
{
    /// Give the shares a folder of their own instead of the one under Paths.Root.
    public static string? FolderOverride { get; set; }
    public static string Folder => FolderOverride ?? Path.Combine(Paths.Root, "Shares");
    private static string FileOf(string sessionId) => Path.Combine(Folder, sessionId + ".json");

    public static ShareRecord? Read(string sessionId) {
        // Missing, unreadable or malformed files all read as null.
        try { return File.Exists(FileOf(sessionId)) ? Json.Read<ShareRecord>(File.ReadAllText(FileOf(sessionId))) : null; }
        catch (Exception e) when (e is IOException or System.Text.Json.JsonException or UnauthorizedAccessException) { return null; }
    }

    public static void Save(ShareRecord r, string sessionId) {
        var file = FileOf(sessionId);
        try {
            Directory.CreateDirectory(Folder);
            // On non-Windows systems the folder is limited to its owner.
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(Folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var tmp = file + ".tmp";
            // The empty file is restricted before the record is written, so its content never sits
            // in a file with default access.
            File.Create(tmp).Dispose();
            AuthStore.Restrict(tmp);
            File.WriteAllText(tmp, Json.Write(r), new UTF8Encoding(false));
            // The overwriting move replaces any earlier record for the session.
            File.Move(tmp, file, true);
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
            Log.Debug($"share: could not write {Path.GetFileName(file)} ({e.GetType().Name})");
        }
    }

    /// <summary>
    /// Errors are ignored, and a file that is already gone is not an error for File.Delete.
    /// </summary>
    public static void Remove(string sessionId) { try { File.Delete(FileOf(sessionId)); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } }
}
