/*
 * Fallback IPlatformBridge that reports no window-mode support, ignores every command, never
 * raises its events and answers every file save with false.
 */
namespace Tempo.Services;

internal sealed class NullPlatformBridge : IPlatformBridge
{
    public bool SupportsWindowModes => false;
    public bool IsFullScreen => false;
    public bool IsMini => false;

    public event EventHandler<HotkeyEventArgs>? Hotkey;
    public event Action? ModeChanged;

    public void Attach(Microsoft.Maui.Controls.Window window)
    {
    }

    public void SetFullScreen(bool on)
    {
    }

    public void SetMini(bool on)
    {
    }

    public void BringToFront()
    {
    }

    public void SetBadge(int? value)
    {
    }

    /// <summary>
    /// Completes at once with false, so callers see the save as not done.
    /// </summary>
    public Task<bool> SaveTextFileAsync(string suggestedName, string extension, string typeLabel, string content)
        => Task.FromResult(false);
}
