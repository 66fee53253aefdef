/*
 * Sets up the app at startup: the constructor applies screenshot-mode cultures, loads XAML and
 * initialises L. CreateWindow then wraps AppShell in a window sized and centred from the main
 * display, and passes it to PlatformBridge before returning it.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using Tempo.Services;

namespace Tempo;

public partial class App : Application
{
    public const string ProductName = "Tempo: Interval Timer";

    public App()
    {
        // This must run before L.Init, because in screenshot mode L gets an empty override and
        // resolves the language from CurrentUICulture, which this call has just set.
        ShotModeCulture();
        InitializeComponent();
        L.Init(ShotMode.Active ? "" : Preferences.Default.Get("ui_language", ""));
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        var window = new Window(new AppShell())
        {
            Title = WindowTitle(),
            MinimumWidth = 360,
            MinimumHeight = 260,
        };
        // If display info can't be read, the window keeps its default size and position.
        try
        {
            var display = DeviceDisplay.Current.MainDisplayInfo;
            // Display sizes are in pixels; dividing by density gives device-independent units, and
            // a zero density counts as 1.
            var scale = display.Density > 0 ? display.Density : 1;
            var sw = display.Width / scale;
            var sh = display.Height / scale;
            if (sw > 0 && sh > 0)
            {
                // For example, 1920×1080 at density 1.5 gives 1280×720, so the window becomes
                // 1100.8×590.4, which lies within the 640–1180 by 480–800 clamp.
                window.Width = Math.Min(1180d, Math.Max(640d, sw * 0.86d));
                window.Height = Math.Min(800d, Math.Max(480d, sh * 0.82d));
                // Spare height is divided by 2.4 rather than 2, placing the window slightly above
                // centre: X 89.6 and Y 54 in that example.
                window.X = Math.Max(0, (sw - window.Width) / 2d);
                window.Y = Math.Max(0, (sh - window.Height) / 2.4d);
            }
        }
        catch
        {}
        PlatformBridge.Current.Attach(window);
        return window;
    }

    /// <summary>
    /// Installed app name, unless it is empty or the screenshot name; otherwise the product name.
    /// </summary>
    static string WindowTitle()
    {
        try
        {
            var name = AppInfo.Current.Name;
            if (!string.IsNullOrWhiteSpace(name) && !name.Contains("FocusFlow", StringComparison.OrdinalIgnoreCase))
                return name;
        }
        catch {}
        return ProductName;
    }

    /// <summary>
    /// Screenshot mode only: pins the process cultures to the selected language so built-in
    /// date and number formatting follows it. An invalid culture name is ignored.
    /// </summary>
    static void ShotModeCulture()
    {
        try
        {
            if (!ShotMode.Active) return;
            var ci = new System.Globalization.CultureInfo(ShotMode.Lang);
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = ci;
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = ci;
            System.Globalization.CultureInfo.CurrentCulture = ci;
            System.Globalization.CultureInfo.CurrentUICulture = ci;
        }
        catch {}
    }
}
