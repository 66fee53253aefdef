/*
 * Plays short sound files from the app package, keeping each file's bytes in memory after its
 * first load. Play returns at once and hands off to PlayAsync, which loads the bytes, then
 * creates, tracks and starts a player on the main thread. Each player removes itself from Playing
 * and is disposed when playback ends. Volume and Muted are read from preferences on every use.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using Plugin.Maui.Audio;

namespace Tempo.Services;

public static class SoundService
{
    private static readonly Dictionary<string, byte[]> Cache = new();
    /// <summary>
    /// Keeps a reference to each active player until its PlaybackEnded runs.
    /// </summary>
    private static readonly HashSet<IAudioPlayer> Playing = new();
    private static readonly object Gate = new();

    public static double Volume
    {
        get => Preferences.Default.Get("sound_volume", 0.8);
        set => Preferences.Default.Set("sound_volume", Math.Clamp(value, 0.0, 1.0));
    }

    public static bool Muted
    {
        get => Preferences.Default.Get("sound_muted", false);
        set => Preferences.Default.Set("sound_muted", value);
    }

    public static async Task PreloadAsync(IEnumerable<string> files)
    {
        foreach (var f in files)
        {
            await LoadAsync(f);
        }
    }

    /// <summary>
    /// A missing or unreadable file returns null and is not cached, so later calls try it again.
    /// Two concurrent first loads of one file may both read it, and the second write replaces the
    /// first.
    /// </summary>
    private static async Task<byte[]?> LoadAsync(string file)
    {
        lock (Gate)
        {
            if (Cache.TryGetValue(file, out var cached)) return cached;
        }
        try
        {
            await using var s = await FileSystem.OpenAppPackageFileAsync(file);
            using var ms = new MemoryStream();
            await s.CopyToAsync(ms);
            var bytes = ms.ToArray();
            lock (Gate)
            {
                Cache[file] = bytes;
            }
            return bytes;
        }
        catch
        {
            return null;
        }
    }

    public static void Play(string file, bool force = false)
    {
        if (Muted && !force) return;
        _ = PlayAsync(file);
    }

    private static async Task PlayAsync(string file)
    {
        var bytes = await LoadAsync(file);
        if (bytes == null) return;

        try
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // Each player gets its own MemoryStream over the cached array, so overlapping
                // plays of one sound do not share a stream position.
                var player = AudioManager.Current.CreatePlayer(new MemoryStream(bytes));
                player.Volume = Volume;
                lock (Gate)
                {
                    Playing.Add(player);
                }
                player.PlaybackEnded += (_, _) =>
                {
                    lock (Gate)
                    {
                        Playing.Remove(player);
                    }
                    try { player.Dispose(); } catch { }
                };
                player.Play();
            });
        }
        catch { }
    }
}
