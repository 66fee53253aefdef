/*
 * Connects the MAUI window to its WinUI window so the app can switch presenters, receive key
 * presses and save text files. Attach hooks the window now and again whenever its handler changes;
 * Hook keeps the native window and its AppWindow, which the other methods use. A presenter change
 * raises ModeChanged. Recognized key presses are turned into names and raised as Hotkey, and the
 * listener's Handled value is copied back to the key event.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.Windows.Storage.Pickers;
using Tempo.Services;
using Windows.System;
using Windows.UI.Core;

namespace Tempo.WinUI;

/// <summary>
/// The Windows side of the app: full screen and mini through the AppWindow's presenters, keys
/// pressed in the window, and the system save dialog.
/// </summary>
public sealed class WindowsPlatformBridge : IPlatformBridge
{
    Microsoft.UI.Xaml.Window? _native;
    AppWindow? _appWindow;

    public bool SupportsWindowModes => true;
    /// <summary>
    /// With no AppWindow hooked yet, both IsFullScreen and IsMini read false.
    /// </summary>
    public bool IsFullScreen => _appWindow?.Presenter.Kind == AppWindowPresenterKind.FullScreen;
    public bool IsMini => _appWindow?.Presenter.Kind == AppWindowPresenterKind.CompactOverlay;

    public event EventHandler<HotkeyEventArgs>? Hotkey;
    public event Action? ModeChanged;

    public void Attach(Microsoft.Maui.Controls.Window window)
    {
        // The native window exists only once the handler does, which can be after Attach.
        window.HandlerChanged += (_, _) => Hook(window);
        Hook(window);
    }

    void Hook(Microsoft.Maui.Controls.Window window)
    {
        // Skipping a native window that is already hooked keeps the Changed and KeyDown handlers
        // from being added twice when HandlerChanged fires again.
        if (window.Handler?.PlatformView is not Microsoft.UI.Xaml.Window native || ReferenceEquals(native, _native)) return;
        _native = native;
        _appWindow = native.AppWindow;
        // Also raised when the system changes the presenter, e.g. from the title bar.
        _appWindow.Changed += (_, e) => { if (e.DidPresenterChange) ModeChanged?.Invoke(); };
        if (native.Content is { } content) content.KeyDown += OnKeyDown;
    }

    void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Letter keys have the same values as the uppercase ASCII letters, so VirtualKey.A (65)
        // casts to "A".
        var key = e.Key switch
        {
            VirtualKey.Space => "Space",
            VirtualKey.Left => "Left",
            VirtualKey.Right => "Right",
            VirtualKey.Up => "Up",
            VirtualKey.Down => "Down",
            VirtualKey.Escape => "Escape",
            VirtualKey.F11 => "F11",
            >= VirtualKey.A and <= VirtualKey.Z => ((char)e.Key).ToString(),
            _ => null,
        };
        if (key is null) return;
        // The flags report whether the key came from a TextBox and whether it is an auto-repeat,
        // because WasKeyDown means the key was already held.
        var args = new HotkeyEventArgs(key, IsDown(VirtualKey.Control), IsDown(VirtualKey.Shift), IsDown(VirtualKey.Menu),
            e.OriginalSource is TextBox, e.KeyStatus.WasKeyDown);
        Hotkey?.Invoke(this, args);
        e.Handled = args.Handled;
    }

    static bool IsDown(VirtualKey key)
        => InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(CoreVirtualKeyStates.Down);

    /// <summary>
    /// Turning full screen off goes back to the Default presenter, which also ends mini mode.
    /// </summary>
    public void SetFullScreen(bool on)
        => _appWindow?.SetPresenter(on ? AppWindowPresenterKind.FullScreen : AppWindowPresenterKind.Default);

    public void SetMini(bool on)
    {
        if (_appWindow is null) return;
        _appWindow.SetPresenter(on ? AppWindowPresenterKind.CompactOverlay : AppWindowPresenterKind.Default);
        // The small size MainPage allows in mini mode.
        if (on) _appWindow.Resize(new Windows.Graphics.SizeInt32(360, 260));
    }

    public void BringToFront()
    {
    }

    public void SetBadge(int? value)
    {
    }

    public async Task<bool> SaveTextFileAsync(string suggestedName, string extension, string typeLabel, string content)
    {
        if (_appWindow is null) return false;
        var picker = new FileSavePicker(_appWindow.Id) { SuggestedFileName = suggestedName };
        picker.FileTypeChoices.Add(typeLabel, new List<string> { extension });
        var result = await picker.PickSaveFileAsync();
        // No result: the dialog was cancelled.
        if (result is null) return false;
        // The chosen path is written whole, replacing any file already there.
        await File.WriteAllTextAsync(result.Path, content);
        return true;
    }
}
