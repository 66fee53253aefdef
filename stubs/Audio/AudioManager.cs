// Stand-in for the audio plug-in Plugin.Maui.Audio (no version of it is served here), and for the
// sound device behind it: a player prints one line with the clip's size and volume, then reports
// that playback ended.
namespace Plugin.Maui.Audio;

public interface IAudioPlayer : IDisposable
{
    double Volume { get; set; }
    event EventHandler? PlaybackEnded;
    void Play();
}

public sealed class AudioManager
{
    public static AudioManager Current { get; } = new();

    public IAudioPlayer CreatePlayer(Stream audioStream)
    {
        using var ms = new MemoryStream();
        audioStream.CopyTo(ms);
        return new ConsolePlayer(ms.Length);
    }

    sealed class ConsolePlayer(long size) : IAudioPlayer
    {
        public double Volume { get; set; } = 1;
        public event EventHandler? PlaybackEnded;

        public void Play()
        {
            Console.WriteLine($"[sound] {size} bytes at volume {Volume:0.00}");
            PlaybackEnded?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose() { }
    }
}
