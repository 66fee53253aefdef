// Stand-in for the Windows head that hosts the app: it starts the app as the head does, lays out
// its page at the window's size, and hands it clicks, typing and keys given as text commands.
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Animations;
using Microsoft.Maui.Handlers;
using Microsoft.UI.Xaml.Input;
using Microsoft.Windows.Storage.Pickers;
using Tempo.Stubs;
using Windows.System;

namespace Tempo.Host;

public sealed class AppHost
{
    readonly UiThread _ui;
    IMauiContext _context = null!;
    Window _window = null!;
    readonly Microsoft.UI.Xaml.Window _native = new();
    Page? _page;

    public AppHost(string dataDir)
    {
        _ui = Essentials.Install(dataDir);
        FileSavePicker.Folder = Path.Combine(Path.GetFullPath(dataDir), "saved");
        _ui.Invoke(Start);
    }

    void Start()
    {
        var app = MauiProgram.CreateMauiApp();
        _context = new MauiContext(new HostServices(app.Services, _ui));
        var application = app.Services.GetRequiredService<IApplication>();
        Attach((Element)application, application);
        _window = (Window)application.CreateWindow(null);
        Attach(_window, _native);
        _window.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Window.Page)) ShowPage(); };
        ShowPage();
        ((IWindow)_window).Created();
        ((IWindow)_window).Activated();
    }

    void Attach(Element element, object platformView)
    {
        var handler = new HostHandler(platformView);
        handler.SetMauiContext(_context);
        element.Handler = handler;
    }

    // The Shell's current page is created and laid out, as the head does when it shows the Shell.
    void ShowPage()
    {
        // Only the current content of a Shell is shown. A window whose page is a plain page gets
        // nothing laid out, unlike the Windows head, which shows any page set on the window.
        if (_window.Page is not Shell shell || shell.CurrentItem?.CurrentItem?.CurrentItem is not IShellContentController content) return;
        _page = content.GetOrCreateContent();
        Layout();
    }

    void Layout()
    {
        if (_page is null) return;
        IView view = _page;
        view.Measure(_window.Width, _window.Height);
        view.Arrange(new Rect(0, 0, _window.Width, _window.Height));
    }

    /// <summary>Runs one command line on the UI thread and returns what it prints.</summary>
    public string Run(string line)
    {
        var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "";
        if (parts[0] == "wait")
        {
            if (parts.Length < 2 || !double.TryParse(parts[1], System.Globalization.CultureInfo.InvariantCulture, out var seconds) || seconds < 0)
                return "wait needs a number of seconds";
            Thread.Sleep(TimeSpan.FromSeconds(seconds));
            return "";
        }
        var output = "";
        _ui.Invoke(() => output = Execute(parts));
        // Lets what the command dispatched run before the next one, then lays the page out again.
        _ui.Invoke(Layout);
        return output;
    }

    string Execute(string[] p)
    {
        switch (p[0])
        {
            case "show": return Show();
            case "key": return Key(p.Length > 1 ? p[1] : "");
            case "quit": ((IWindow)_window).Destroying(); return "";
        }
        if (p.Length < 2) return $"unknown command: {string.Join(' ', p)}";
        var element = Find(p[1]);
        if (element is null) return $"no visible element with id {p[1]}";
        if (!element.IsEnabled) return $"{p[1]} is disabled";
        switch (p[0], element)
        {
            case ("click", Button b):
                b.SendPressed();
                b.SendReleased();
                b.SendClicked();
                return "";
            case ("type", Entry e):
                e.Text = p.Length > 2 ? p[2] : "";
                e.SendCompleted();
                return "";
            case ("toggle", Switch s):
                s.IsToggled = !s.IsToggled;
                return "";
            case ("pick", Picker picker) when p.Length > 2 && int.TryParse(p[2], out var index):
                picker.SelectedIndex = index;
                return "";
            case ("slide", Slider slider) when p.Length > 2 && double.TryParse(p[2], System.Globalization.CultureInfo.InvariantCulture, out var value):
                slider.Value = value;
                ((ISlider)slider).DragCompleted();
                return "";
        }
        return $"can't {p[0]} {p[1]}";
    }

    string Key(string name)
    {
        VirtualKey? key = name switch
        {
            "Space" => VirtualKey.Space, "Left" => VirtualKey.Left, "Right" => VirtualKey.Right,
            "Up" => VirtualKey.Up, "Down" => VirtualKey.Down, "Escape" => VirtualKey.Escape, "F11" => VirtualKey.F11,
            { Length: 1 } c when char.IsAsciiLetter(c[0]) => (VirtualKey)char.ToUpperInvariant(c[0]),
            _ => null,
        };
        if (key is null) return $"unknown key: {name}";
        // Only a key-down is sent. A real key press also raises a key-up, so KeyUp handlers never
        // run here.
        _native.Content?.RaiseKeyDown(new KeyRoutedEventArgs(key.Value, _native.Content));
        return "";
    }

    IEnumerable<VisualElement> Visible(Element root)
    {
        if (root is VisualElement { IsVisible: false }) yield break;
        if (root is VisualElement v) yield return v;
        foreach (var child in ((IVisualTreeElement)root).GetVisualChildren().OfType<Element>())
            foreach (var e in Visible(child)) yield return e;
    }

    VisualElement? Find(string id) => _page is null ? null : Visible(_page).FirstOrDefault(e => e.AutomationId == id);

    string Show()
    {
        var sb = new StringBuilder();
        foreach (var e in _page is null ? [] : Visible(_page))
        {
            var (kind, text) = Describe(e);
            if (kind is null || (string.IsNullOrEmpty(e.AutomationId) && string.IsNullOrWhiteSpace(text))) continue;
            sb.Append(string.IsNullOrEmpty(e.AutomationId) ? "-" : e.AutomationId).Append(" [").Append(kind).Append("] ")
              .AppendLine(text?.ReplaceLineEndings(" "));
        }
        return sb.ToString();
    }

    static (string? Kind, string? Text) Describe(VisualElement e) => e switch
    {
        // Glyph-only buttons and icons read out their description, as a screen reader would.
        Button b when b.FontFamily == Pages.Ui.IconFont || string.IsNullOrEmpty(b.Text)
            => ("button", SemanticProperties.GetDescription(b) ?? ToolTipProperties.GetText(b)?.ToString()),
        Button b => ("button", b.Text),
        Label l when l.FontFamily == Pages.Ui.IconFont => (null, null),
        Label l => ("label", l.FormattedText is { } f ? string.Concat(f.Spans.Select(s => s.Text)) : l.Text),
        Entry en => ("entry", en.Text),
        Switch s => ("switch", s.IsToggled ? "on" : "off"),
        Picker p => ("picker", p.SelectedItem?.ToString()),
        Slider s => ("slider", s.Value.ToString("0", System.Globalization.CultureInfo.InvariantCulture)),
        ProgressBar pb => ("progress", pb.Progress.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)),
        _ => string.IsNullOrEmpty(e.AutomationId) ? (null, null) : (e.GetType().Name.ToLowerInvariant(), ""),
    };

    /// <summary>A handler that only holds the platform view and the MAUI context.</summary>
    sealed class HostHandler(object platformView) : ElementHandler<IElement, object>(new PropertyMapper<IElement, HostHandler>())
    {
        /// <summary>
        /// No properties are mapped and no native control is created, unlike MAUI's real handlers.
        /// Element changes live only in the MAUI tree and its layout and are drawn nowhere.
        /// </summary>
        protected override object CreatePlatformElement() => platformView;
    }

    /// <summary>The app's services, with the animation ticker on the UI thread as on Windows.</summary>
    sealed class HostServices(IServiceProvider inner, UiThread ui) : IServiceProvider
    {
        IAnimationManager? _animations;

        public object? GetService(Type type) => type == typeof(IAnimationManager)
            ? _animations ??= new AnimationManager(new UiThread.Ticker(ui))
            : inner.GetService(type);
    }
}
