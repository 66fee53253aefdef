using System.Text.Json;
using System.Text.Json.Serialization;

namespace Tempo.Services;

/// <summary>
/// All file access here goes through Gate, except WriteExport.
/// </summary>
public static class JsonStore
{
    // Compact output; property names match case-insensitively on read.
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true
    };

    public static string PathOf(string name)
        => Path.Combine(FileSystem.AppDataDirectory, name);

    // Single lock over all file I/O. The SaveQueue worker, UI-thread saves
    // (writeNow / exit-flush) and restore all touch the same user files; this
    // serializes them so no read/replace races a write (no torn read, no
    // clobbering of a file another thread is swapping).
    private static readonly object Gate = new();

    public static T? Load<T>(string name) where T : class
    {
        lock (Gate)
        {
            // If the primary is gone mid-crash-window or unparseable, take the
            // .bak safety copy so a power loss between Replace()'s move and
            // rename can never lose the user's data. Nothing usable -> null.
            foreach (var path in new[] { PathOf(name), PathOf(name) + ".bak" })
            {
                try
                {
                    if (!File.Exists(path)) continue;
                    var json = File.ReadAllText(path);
                    // An empty or whitespace-only file is treated like a missing one and falls
                    // through to the .bak.
                    if (string.IsNullOrWhiteSpace(json)) continue;
                    var v = JsonSerializer.Deserialize<T>(json, Options);
                    // A file holding the JSON literal null also deserializes to null and falls
                    // through to the next candidate.
                    if (v is not null) return v;
                }
                catch { /* corrupt or written midway: try next candidate */ }
            }
            return null;
        }
    }

    public static bool Save<T>(string name, T value)
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(FileSystem.AppDataDirectory);
                var target = PathOf(name);
                var tmp = target + ".tmp";
                var bak = target + ".bak";
                // The temp file is written first. If that fails, the current target stays
                // untouched and Save returns false.
                File.WriteAllText(tmp, JsonSerializer.Serialize(value, Options));
                // File.Replace is atomic and keeps one backup. On the FIRST
                // write there is no target yet (Replace would throw and the
                // catch below would report failure). Move() then. Either way a
                // half-written primary can never destroy the user's data.
                if (File.Exists(target))
                {
                    // If Replace throws, the old file is still copied to .bak before being
                    // overwritten, so a backup exists even though the swap is no longer atomic.
                    try { File.Replace(tmp, target, bak, true); }
                    catch { File.Copy(target, bak, true); File.Copy(tmp, target, true); File.Delete(tmp); }
                }
                else
                {
                    File.Move(tmp, target);
                }
                return true;
            }
            catch { return false; }
        }
    }

    /// Writes a user-receivable export file to the app's exports folder
    /// and returns the full path. An existing file with the same name
    /// is overwritten.
    public static string WriteExport(string fileName, string content)
    {
        var dir = Path.Combine(FileSystem.AppDataDirectory, "exports");
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, fileName);
        File.WriteAllText(file, content);
        return file;
    }
}
