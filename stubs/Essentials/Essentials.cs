// Stand-in for the Windows platform's side of the MAUI Essentials the app calls. On plain net10.0
// they throw NotImplementedInReferenceAssemblyException, and the Windows head that would supply
// them can't run here. Install puts one plain working stand-in in place of each, through MAUI's
// own setters, for a given data folder.
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;

namespace Tempo.Stubs;

public static class Essentials
{
    public static UiThread? Ui { get; private set; }

    /// <summary>Installs every stand-in; the data folder holds settings and the app's files.</summary>
    public static UiThread Install(string dataDir)
    {
        dataDir = Path.GetFullPath(dataDir);
        Directory.CreateDirectory(dataDir);
        var ui = Ui ??= new UiThread();
        DispatcherProvider.SetCurrent(ui);
        SetInternal(typeof(MainThread), "SetCustomImplementation",
            new Func<bool>(() => !ui.IsDispatchRequired), new Action<Action>(a => ui.Dispatch(a)));
        SetInternal(typeof(Preferences), "SetDefault", new JsonPreferences(Path.Combine(dataDir, "preferences.json")));
        SetInternal(typeof(FileSystem), "SetCurrent", new DataFileSystem(dataDir));
        SetInternal(typeof(DeviceInfo), "SetCurrent", new WindowsDevice());
        SetInternal(typeof(DeviceDisplay), "SetCurrent", new Display());
        SetInternal(typeof(AppInfo), "SetCurrent", new App());
        SetInternal(typeof(Launcher), "SetDefault", new Browser());
        SetInternal(typeof(TextToSpeech), "SetDefault", new Voice());
        return ui;
    }

    static void SetInternal(Type type, string method, params object[] args)
        => type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, args);

    /// <summary>Typed values in one JSON file, written on every change.</summary>
    sealed class JsonPreferences : IPreferences
    {
        readonly string _file;
        readonly object _gate = new();
        readonly Dictionary<string, object?> _values = new();

        public JsonPreferences(string file)
        {
            _file = file;
            if (!File.Exists(file)) return;
            foreach (var (key, v) in JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(file)) ?? new())
                _values[key] = Read(v[0], v[1]);
        }

        static object? Read(string type, string text) => type switch
        {
            "String" => text,
            "Boolean" => bool.Parse(text),
            "Int32" => int.Parse(text, CultureInfo.InvariantCulture),
            "Int64" => long.Parse(text, CultureInfo.InvariantCulture),
            "Double" => double.Parse(text, CultureInfo.InvariantCulture),
            "Single" => float.Parse(text, CultureInfo.InvariantCulture),
            "DateTime" => DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            _ => null,
        };

        public bool ContainsKey(string key, string? sharedName = null) { lock (_gate) return _values.ContainsKey(key); }

        public void Remove(string key, string? sharedName = null) { lock (_gate) { _values.Remove(key); Save(); } }

        public void Clear(string? sharedName = null) { lock (_gate) { _values.Clear(); Save(); } }

        /// <summary>
        /// The sharedName argument is ignored here, so every shared name reads and writes this one
        /// file. MAUI's Preferences keeps a separate store for each shared name.
        /// </summary>
        public void Set<T>(string key, T value, string? sharedName = null)
        {
            lock (_gate)
            {
                if (value is null) _values.Remove(key); else _values[key] = value;
                Save();
            }
        }

        // A value stored as another type fails the cast, as on Windows.
        public T Get<T>(string key, T defaultValue, string? sharedName = null)
        {
            lock (_gate) return _values.TryGetValue(key, out var v) ? (T)v! : defaultValue;
        }

        void Save() => File.WriteAllText(_file, JsonSerializer.Serialize(_values.ToDictionary(p => p.Key,
            p => new[] { p.Value!.GetType().Name, Convert.ToString(p.Value is DateTime d ? d.ToString("O") : p.Value, CultureInfo.InvariantCulture) })));
    }

    /// <summary>App data lives in the data folder; package files open from the build output.</summary>
    sealed class DataFileSystem(string dataDir) : IFileSystem
    {
        public string AppDataDirectory => dataDir;
        public string CacheDirectory => Path.Combine(dataDir, "cache");
        public Task<Stream> OpenAppPackageFileAsync(string filename)
            => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
        public Task<bool> AppPackageFileExistsAsync(string filename)
            => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
    }

    /// <summary>
    /// The model, manufacturer and OS version are fixed values here, where MAUI reads them from the
    /// machine.
    /// </summary>
    sealed class WindowsDevice : IDeviceInfo
    {
        public string Model => "PC";
        public string Manufacturer => "";
        public string Name => Environment.MachineName;
        public string VersionString => "10.0.22631";
        public Version Version => new(10, 0, 22631);
        public DevicePlatform Platform => DevicePlatform.WinUI;
        public DeviceIdiom Idiom => DeviceIdiom.Desktop;
        public DeviceType DeviceType => DeviceType.Physical;
    }

    /// <summary>One 1920×1080 display at density 1.</summary>
    sealed class Display : IDeviceDisplay
    {
        bool _keepOn;

        /// <summary>
        /// This only prints the change. Unlike MAUI, nothing keeps the display awake.
        /// </summary>
        public bool KeepScreenOn
        {
            get => _keepOn;
            set
            {
                if (_keepOn == value) return;
                _keepOn = value;
                Console.WriteLine("[display] keep screen on: " + (value ? "on" : "off"));
            }
        }

        /// <summary>
        /// The display is fixed, and the change event never fires because add and remove do
        /// nothing. MAUI reports the real display and its changes.
        /// </summary>
        public DisplayInfo MainDisplayInfo => new(1920, 1080, 1, DisplayOrientation.Landscape, DisplayRotation.Rotation0);
        public event EventHandler<DisplayInfoChangedEventArgs>? MainDisplayInfoChanged { add { } remove { } }
    }

    sealed class App : IAppInfo
    {
        // The app's own assembly, as the Windows head's executable would be.
        static AssemblyName Assembly => (Microsoft.Maui.Controls.Application.Current?.GetType().Assembly ?? typeof(App).Assembly).GetName();

        public string PackageName => Assembly.Name ?? "";
        public string Name => "Tempo: Interval Timer";
        public string VersionString => Version.ToString(3);
        public Version Version => Assembly.Version ?? new Version(1, 0, 0);
        public string BuildString => Version.Revision.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// Opening the settings does nothing and the theme is always dark here. MAUI opens the
        /// app's settings and follows the system theme.
        /// </summary>
        public void ShowSettingsUI() { }
        public AppTheme RequestedTheme => AppTheme.Dark;
        public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    }

    /// <summary>Stands in for the browser: prints the address it was asked to open.</summary>
    sealed class Browser : ILauncher
    {
        /// <summary>
        /// Every address counts as openable, and opening one only prints it instead of starting a
        /// browser.
        /// </summary>
        public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
        public Task<bool> OpenAsync(Uri uri)
        {
            Console.WriteLine("[browser] " + uri);
            return Task.FromResult(true);
        }
        public Task<bool> OpenAsync(OpenFileRequest request) => OpenAsync(new Uri(request.File!.FullPath));
        public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
    }

    /// <summary>Stands in for the voice: prints each phrase with its locale.</summary>
    sealed class Voice : ITextToSpeech
    {
        static readonly ConstructorInfo NewLocale = typeof(Locale).GetConstructors(BindingFlags.Instance | BindingFlags.NonPublic)[0];

        static readonly Locale[] Locales = new[] { "en-US", "de-DE", "fr-FR", "es-ES" }
            .Select(c => (Locale)NewLocale.Invoke(new object[] { c, c[3..], new CultureInfo(c).EnglishName, c })).ToArray();

        /// <summary>
        /// Four fixed locales stand in for the installed voices. Speaking prints the text and
        /// completes at once, ignoring the cancellation token.
        /// </summary>
        public Task<IEnumerable<Locale>> GetLocalesAsync() => Task.FromResult<IEnumerable<Locale>>(Locales);

        public Task SpeakAsync(string text, SpeechOptions? options = null, CancellationToken cancelToken = default)
        {
            Console.WriteLine($"[voice {options?.Locale?.Language ?? "en-US"}] {text}");
            return Task.CompletedTask;
        }
    }
}
