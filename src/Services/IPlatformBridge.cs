using System;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;

namespace Tempo.Services;

/// <summary>
/// Whatever the app cannot do through .NET MAUI alone, per platform:
/// the global shortcut, full screen and the small always-on-top window.
/// </summary>
public interface IPlatformBridge
{
    /// <summary>
    /// Window-dependent members need Attach to have run first.
    /// </summary>
    void Attach(Window window);          // call once the window exists

    bool SupportsWindowModes { get; }    // false on phones
    bool IsFullScreen { get; }
    bool IsMini { get; }
    event EventHandler<HotkeyEventArgs> Hotkey;
    event Action ModeChanged;
    /// <summary>
    /// Useful only when SupportsWindowModes is true.
    /// </summary>
    void SetFullScreen(bool on);
    void SetMini(bool on);
    void BringToFront();
    void SetBadge(int? value);                       // null clears it

    /// <summary>
    /// Saves a text file through the platform's own save dialog, so it
    /// lands wherever the user picks instead of a path the app imposes.
    /// Returns false when the user closes the dialog without choosing.
    /// </summary>
    Task<bool> SaveTextFileAsync(string suggestedName, string extension,
                                 string typeLabel, string content);
}
