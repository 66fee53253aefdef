/*
 * Builds the app's main window: a side rail of section entries beside a content grid that shows
 * one section view at a time, with overlay layers (done panel, editor, confirm dialog, Pro sheet)
 * and a toast stacked above them. Static fields keep process-wide state across page rebuilds:
 * one-time startup and hooks, the current page instance, and which section a rebuilt page should
 * open on. Each load subscribes to session, store, licence and platform events and each unload
 * unsubscribes, and only the instance held in _current may subscribe. Full-screen and mini modes
 * live in _fullUi and _miniUi, are pushed to or adopted from the platform window, and are applied
 * to the layout by ApplyModes. Keys arrive through OnHotkey and are mapped to actions according to
 * which overlay, mode and section are active.
 */
using System.Runtime.InteropServices;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;
using Tempo.Engine;
using Tempo.Models;
using Tempo.Pages;
using Tempo.Services;

namespace Tempo;

public partial class MainPage : ContentPage, IHost
{
    // ─── Static process-lifetime state (must survive page rebuilds) ──────────
    static Section _startSection = Section.Timer;
    /// <summary>
    /// Each flag guards a step meant to run once per process rather than once per page: startup,
    /// the window's Destroying hook, the promo-shot page and the launch licence refresh. Because
    /// they are static, they stay set when ChangeLanguage swaps in a new AppShell and a fresh
    /// MainPage is built.
    /// </summary>
    static bool _processStarted, _windowHooked, _shotApplied, _licenseRead;
    /// <summary>
    /// The newest constructed page. A new page unsubscribes its predecessor and takes this slot,
    /// and Subscribe and OnHotkey do nothing for any other instance.
    /// </summary>
    static MainPage? _current;

    // ─── Shell ───────────────────────────────────────────────────────────────
    readonly Grid _shell;
    readonly Border _rail;
    readonly Grid _railGrid;
    readonly Label _brandText;
    readonly FlexLayout _brand;
    readonly Border _brandIcon;
    readonly Grid _content;
    readonly TimerView _timer;
    /// <summary>
    /// These three views are built on first navigation only, so the null-conditional calls
    /// elsewhere simply skip pages that were never opened.
    /// </summary>
    WorkoutsView? _workouts;
    HistoryView? _history;
    SettingsView? _settings;
    readonly MiniView _mini;
    readonly EditorView _editor;
    readonly ProSheet _pro;
    readonly ConfirmView _confirm;
    readonly DoneView _done;
    readonly Border _toast;
    readonly Label _toastText;
    /// <summary>
    /// One rail entry per navigable section. Pro lives apart in _navPro because it opens a sheet
    /// rather than a page, and so it never takes part in selection.
    /// </summary>
    readonly Dictionary<Section, RailItem> _nav = new();
    readonly RailItem _navPro;

    Section _section = Section.Timer;
    /// <summary>
    /// Null until the first measured resize, so the first ApplyRailWidth always lays the rail out;
    /// after that it changes only when the width crosses 760.
    /// </summary>
    bool? _wideRail;
    bool _subscribed;
    /// <summary>
    /// Set when a store changes while its page is hidden; Navigate refreshes that page and clears
    /// the flag on the next visit.
    /// </summary>
    bool _historyDirty, _workoutsDirty;
    bool _miniUi, _fullUi;
    /// <summary>
    /// The overlay last handed focus, so UpdateLayers moves focus only when the topmost layer
    /// actually changes.
    /// </summary>
    View? _topLayer;
    /// <summary>
    /// The colour the content background was last told to reach, compared with each new target to
    /// skip repaints that change nothing.
    /// </summary>
    Color _bgNow = Theme.Bg;
    /// <summary>
    /// Bumped by every Toast; the delayed hide compares against it, so an older toast's timer
    /// cannot hide a newer message.
    /// </summary>
    int _toastToken;
    /// <summary>
    /// Licence state seen at the last OnProChanged, used to tell a real switch from a plain refresh
    /// notification.
    /// </summary>
    bool _lastPro = ProManager.IsPro;

    public MainPage()
    {
        InitializeComponent();
        // The previous page's handlers are detached before this one becomes current, so static
        // events never reach a discarded page.
        _current?.Unsubscribe();
        _current = this;
        if (Application.Current is not null)
            Application.Current.UserAppTheme = AppTheme.Dark;

        // Runs before any view is built, so Navigate and UpdateBackground at the end of the
        // constructor already read an initialised Session.
        StartProcessOnce();

        Theme.Apply();
        FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        Root.FlowDirection = FlowDirection;

        _brandIcon = new Border
        {
            WidthRequest = 34, HeightRequest = 34, StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 11 },
            Content = Ui.Glyph(Glyphs.Stopwatch, 16, Theme.OnAccent),
            VerticalOptions = LayoutOptions.Center,
        };
        // Bound as a dynamic resource, so changing the accent recolours the icon without
        // rebuilding the rail.
        _brandIcon.SetDynamicResource(BackgroundColorProperty, "AccentColor");
        _brandText = new Label
        {
            Text = "Tempo", FontSize = 20, FontAttributes = FontAttributes.Bold,
            TextColor = Theme.Text, VerticalTextAlignment = TextAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0),
        };
        _brand = new FlexLayout
        {
            Direction = FlexDirection.Row, AlignItems = FlexAlignItems.Center,
            Padding = new Thickness(18, 22, 12, 22),
        };
        _brand.Add(_brandIcon);
        _brand.Add(_brandText);

        var nav = new VerticalStackLayout { Spacing = 4, Padding = new Thickness(10, 0) };
        AddNav(nav, Section.Timer, "Nav_Timer", Glyphs.Stopwatch, L.T("NAV_TIMER"));
        AddNav(nav, Section.Workouts, "Nav_Workouts", Glyphs.Library, L.T("NAV_WORKOUTS"));
        AddNav(nav, Section.History, "Nav_History", Glyphs.History, L.T("NAV_HISTORY"));
        AddNav(nav, Section.Settings, "Nav_Settings", Glyphs.Settings, L.T("NAV_SETTINGS"));
        _navPro = new RailItem("Nav_Pro", Glyphs.Star, ProLabel(),
            () => ShowPro(new ProRequest("")));
        // Pro is an upsell pinned below the pages, not one of them.
        var upsell = new VerticalStackLayout
            { Padding = new Thickness(10, 0, 10, 16) };
        upsell.Add(_navPro.View);

        // Three rows: brand sized to content, the section list taking the remaining height, and
        // the Pro entry pinned at the bottom.
        _railGrid = new Grid();
        _railGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        _railGrid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        _railGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        _railGrid.Add(_brand, 0, 0);
        _railGrid.Add(nav, 0, 1);
        _railGrid.Add(upsell, 0, 2);

        // Starts at the wide width of 200; ApplyRailWidth narrows it to 72 once the page is
        // measured below 760.
        _rail = new Border
        {
            Content = _railGrid, BackgroundColor = Theme.RailBg, StrokeThickness = 0, WidthRequest = 200,
        };

        _timer = new TimerView(this);
        _content = new Grid { BackgroundColor = Theme.Bg };
        _content.Add(_timer);

        _shell = new Grid();
        _shell.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        _shell.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        _shell.Add(_rail, 0, 0);
        _shell.Add(_content, 1, 0);

        _mini = new MiniView(() => ToggleMini()) { IsVisible = false };
        _done = new DoneView();
        _editor = new EditorView(this);
        _confirm = new ConfirmView();
        _pro = new ProSheet();

        _toastText = new Label
        {
            AutomationId = "Toast", FontSize = 14, TextColor = Theme.Text,
            LineBreakMode = LineBreakMode.WordWrap, HorizontalTextAlignment = TextAlignment.Center,
        };
        _toast = new Border
        {
            Content = _toastText, Padding = new Thickness(18, 12),
            BackgroundColor = Theme.Surface3, Stroke = new SolidColorBrush(Theme.Stroke),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 14 },
            HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.End,
            Margin = new Thickness(16, 0, 16, 28), MaximumWidthRequest = 560,
            InputTransparent = true, IsVisible = false,
        };

        // Order of adding is drawing order, so the shell sits lowest and the toast, added last,
        // draws above every overlay; the toast is input-transparent and never blocks a click
        // beneath it.
        Root.Add(_shell);
        Root.Add(_mini);
        Root.Add(_done);
        Root.Add(_editor);       // above timer page, below the others
        Root.Add(_confirm);
        Root.Add(_pro);
        Root.Add(_toast);
        // Showing or hiding any overlay recomputes which layers accept input and where focus goes.
        foreach (var layer in new View[] { _done, _editor, _confirm, _pro })
            layer.PropertyChanged += (_, e) =>
                { if (e.PropertyName == nameof(IsVisible)) UpdateLayers(); };

        SizeChanged += (_, _) => ApplyRailWidth();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;

        // Opens the section a previous page asked for, such as Settings after a language change,
        // then resets the request so later builds start on the timer.
        Navigate(_startSection);
        _startSection = Section.Timer;
        UpdateBackground(false);
    }

    static void StartProcessOnce()
    {
        if (_processStarted) return;
        _processStarted = true;
        // Migration is independent of the engine — always run it.
        Migration.RunOnce();
        // A promo shot loads its sample data before the session is built, so
        // it loads the fixture rather than whatever was last run.
        if (ShotMode.Active)
            DemoData.Apply();
        // Comes after the demo data is applied, so a promo shot's session is built from the sample
        // fixture.
        Session.Init();
    }

    // ─────────── lifecycle ───────────────────────────────────────────────────
    void OnLoaded(object? s, EventArgs e)
    {
        Subscribe();
        // The static flag keeps a rebuilt page on the same window from adding a second closing
        // handler.
        if (Window is not null && !_windowHooked)
        { _windowHooked = true; Window.Destroying += (_, _) => Session.OnAppClosing(); }
        // Delayed work: the licence refresh happens once per process, while cue preloading and
        // speech preparation repeat on every load.
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(400), () =>
        {
            if (!_licenseRead)
            {
                _licenseRead = true;
                ProManager.RefreshAtLaunchAsync();
            }
            Cues.Preload();
            SpeechService.PrepareAsync();
        });
        // A promo shot may want some other page / panel / mini mode, applied
        // once the page has settled.
        if (ShotMode.Active && !_shotApplied)
        { _shotApplied = true; Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(700), ApplyShotPage); }
        // Adopts whatever mode the platform window is already in, then sets the minimum size for
        // the resulting mode.
        SyncWindowMode();
        ApplyMinimumSize(_miniUi);
    }

    void OnUnloaded(object? s, EventArgs e) => Unsubscribe();

    // Events are re-bound every OnLoaded and unhooked every OnUnloaded, so exactly
    // one live page instance subscribes in total, with no leak of dead pages.
    void Subscribe()
    {
        // The identity check keeps an older page that gets Loaded again from subscribing alongside
        // the current one.
        if (_subscribed || !ReferenceEquals(_current, this)) return;
        _subscribed = true;
        Session.Changed += OnSessionChanged;
        Session.WorkoutLoaded += OnWorkoutLoaded;
        Session.Completed += OnCompleted;
        Session.StoppedEarly += OnStoppedEarly;
        ProManager.Changed += OnProChanged;
        WorkoutLibrary.Changed += OnLibraryChanged;
        HistoryStore.Changed += OnHistoryChanged;
        PlatformBridge.Current.Hotkey += OnHotkey;
        PlatformBridge.Current.ModeChanged += OnModeChanged;
    }

    void Unsubscribe()
    {
        if (!_subscribed) return;
        _subscribed = false;
        Session.Changed -= OnSessionChanged;
        Session.WorkoutLoaded -= OnWorkoutLoaded;
        Session.Completed -= OnCompleted;
        Session.StoppedEarly -= OnStoppedEarly;
        ProManager.Changed -= OnProChanged;
        WorkoutLibrary.Changed -= OnLibraryChanged;
        HistoryStore.Changed -= OnHistoryChanged;
        PlatformBridge.Current.Hotkey -= OnHotkey;
        PlatformBridge.Current.ModeChanged -= OnModeChanged;
    }

    // ─────────── session / store events ──────────────────────────────────────
    void OnSessionChanged()
    {
        _timer.UpdateLive();
        if (_miniUi) _mini.Update();
        // Starting a new run while the done panel is open dismisses it.
        if (_done.IsVisible && Session.Engine.IsRunning) _done.Close();
        UpdateBackground(true);
    }

    void OnWorkoutLoaded() => _timer.OnWorkoutLoaded();

    void OnCompleted(HistoryEntry entry, bool autoRepeat)
    {
        // In mini mode completion is reported with a toast, and the done panel is not opened.
        if (_miniUi)
        {
            Toast(L.T("WORKOUT_COMPLETE"));
            return;
        }
        _done.Open(entry, autoRepeat);
    }

    void OnStoppedEarly(HistoryEntry entry)
        => Toast(L.F("SAVED_STOPPED_FMT", Fmt.Num(entry.Percent)));

    void OnProChanged()
    {
        var isPro = ProManager.IsPro;
        // Same licence state as before: only the Pro sheet and the Settings price are refreshed.
        if (_lastPro == isPro) { _pro.Refresh(); _settings?.UpdatePrice(); return; }
        // A real switch: theme, cues, the rail label and every page built so far are refreshed or
        // rebuilt.
        _lastPro = isPro;
        Theme.Apply();
        Cues.Preload();
        _navPro.SetText(ProLabel());
        _timer.Refresh();
        _workouts?.Refresh();
        _history?.Refresh();
        _settings?.Build();
        _pro.Refresh();
        UpdateBackground(false);
    }

    void OnLibraryChanged()
    {
        // Only the visible page refreshes at once; a hidden one is marked dirty and refreshed when
        // next shown.
        if (_section == Section.Workouts) _workouts?.Refresh();
        else _workoutsDirty = true;
    }

    void OnHistoryChanged()
    {
        if (_section == Section.History) _history?.Refresh();
        else _historyDirty = true;
    }

    // ─────────── rail ────────────────────────────────────────────────────────
    static string ProLabel() => L.T(ProManager.IsPro ? "NAV_PRO_ACTIVE" : "NAV_GET_PRO");

    void AddNav(VerticalStackLayout host, Section s, string id, string glyph, string text)
    {
        // The lambda captures this entry's section, so each button navigates to its own page.
        var item = new RailItem(id, glyph, text, () => Navigate(s));
        _nav[s] = item;
        host.Add(item.View);
    }

    // ─────────── navigation ──────────────────────────────────────────────────
    public void Navigate(Section section)
    {
        // Leaving the timer page drops full screen (the rail is hidden there).
        if (_fullUi && section != Section.Timer) ToggleFullScreen();
        _section = section;
        // Views are created once and cached; the timer view is the fallback for any other section
        // value.
        var page = section switch
        {
            Section.Workouts => (View)(_workouts ??= new WorkoutsView(this)),
            Section.History => _history ??= new HistoryView(this),
            Section.Settings => _settings ??= new SettingsView(this, OnAccentChanged, ChangeLanguage, OnDisplayChanged),
            _ => _timer,
        };
        if (section == Section.Workouts && _workoutsDirty) { _workoutsDirty = false; _workouts!.Refresh(); }
        if (section == Section.History && _historyDirty) { _historyDirty = false; _history!.Refresh(); }
        // Settings re-reads its values on every visit, not only when marked dirty.
        if (section == Section.Settings) _settings!.Sync();
        // Each page is added to the content grid once and kept there; switching pages only flips
        // visibility, so the views keep their state. Going from Workouts to History, for example,
        // hides the Workouts view without removing it.
        if (!_content.Children.Contains(page)) _content.Add(page);
        foreach (var v in _content.Children.OfType<View>()) v.IsVisible = ReferenceEquals(v, page);
        foreach (var (k, v) in _nav) v.SetSelected(k == section);
        UpdateBackground(false);
    }

    void ApplyRailWidth()
    {
        // Width is not positive before the first layout pass, so nothing is decided until the page
        // has been measured.
        if (Width <= 0) return;
        // For example, a width of 900 gives the 200-wide rail with brand icon and text side by
        // side; resizing to 700 gives a 72-wide rail with the brand stacked in a column, 12-point
        // text and glyph-only entries.
        var wide = Width >= 760;
        if (_wideRail == wide) return;
        _wideRail = wide;
        _rail.WidthRequest = wide ? 200 : 72;
        _brand.Direction = wide ? FlexDirection.Row : FlexDirection.Column;
        _brand.JustifyContent = wide ? FlexJustify.Start : FlexJustify.Center;
        _brand.Padding = wide ? new Thickness(18, 22, 12, 22) : new Thickness(4, 18, 4, 18);
        _brandText.FontSize = wide ? 20 : 12;
        _brandText.Margin = wide ? new Thickness(10, 0, 0, 0) : new Thickness(0, 6, 0, 0);
        foreach (var v in _nav.Values) v.SetWide(wide);
        _navPro.SetWide(wide);
    }

    // ─────────── background tint ─────────────────────────────────────────────
    void UpdateBackground(bool animate)
    {
        var engine = Session.Engine;
        var step = engine.Current;
        // The tint shows only while a started, unfinished run has a current step and is on screen,
        // either on the timer page or in mini mode; otherwise the plain theme background is the
        // target.
        var running = (_section == Section.Timer || _miniUi) && engine.HasStarted && !engine.IsFinished && step is not null;
        Color target = running
            ? Theme.RunningBackground(step!.Kind, AppSettings.ColorBackground) : Theme.Bg;
        // A target matching the last one is skipped, so the frequent session updates do not
        // restart the animation.
        if (ColorsClose(target, _bgNow)) return;
        var from = _bgNow;
        _bgNow = target;
        // Any tint still running is stopped, so two animations never write the background at once.
        this.AbortAnimation("bg");
        if (!animate) { _content.BackgroundColor = target; return; }
        // Blends from the previous target to the new one over 380 ms at 16 ms steps.
        new Animation(v => _content.BackgroundColor = Theme.Blend(from, target, v), 0, 1)
            .Commit(this, "bg", 16, 380, Easing.CubicInOut);
    }

    static bool ColorsClose(Color a, Color b)
        => Math.Abs(a.Red - b.Red) < 0.002 && Math.Abs(a.Green - b.Green) < 0.002 && Math.Abs(a.Blue - b.Blue) < 0.002;

    void OnDisplayChanged()
    {
        _timer.UpdateHeaderTools();
        UpdateBackground(true);
    }

    void OnAccentChanged()
    {
        _timer.RefreshAll();
        _workouts?.Refresh();
        _history?.Refresh();
        _settings?.Build();
        foreach (var (k, v) in _nav) v.SetSelected(k == _section);
        _navPro.SetSelected(false);
        // Resetting the remembered colour keeps the following UpdateBackground from skipping the
        // repaint as unchanged after the theme colours change.
        _bgNow = Colors.Transparent;
        UpdateBackground(false);
    }

    void ChangeLanguage(string code)
    {
        // The language is saved and applied, and the session rebuilt, before the page swap;
        // _startSection makes the new MainPage open on Settings.
        AppSettings.UiLanguage = code;
        L.SetLanguage(code);
        Session.Rebuild();
        _startSection = Section.Settings;
        // The new AppShell is set on a later dispatcher turn, once the settings handler that
        // called this has returned.
        Dispatcher.Dispatch(() =>
        {
            try
            {
                var w = Application.Current?.Windows.FirstOrDefault();
                if (w is not null) w.Page = new AppShell();
            }
            catch { }
        });
    }

    // ─────────── overlays ────────────────────────────────────────────────────
    public void ShowPro(ProRequest request) => _pro.Open(request);
    public void Confirm(string message, string yesText, Action onYes) => _confirm.Open(message, yesText, onYes);

    public void OpenEditor(Workout workout, bool isNew) => _editor.Open(workout, isNew);

    public void CloseEditor() { }

    public void Toast(string text)
    {
        // This toast's token; any newer toast raises _toastToken and takes over the hide.
        var token = ++_toastToken;
        _toastText.Text = text;
        // A running fade is stopped and the toast restarts from transparent, so a second message
        // replaces the first at once.
        _toast.AbortAnimation("FadeTo");
        _toast.Opacity = 0;
        _toast.IsVisible = true;
        _toast.FadeTo(1, 150);
        // After 2.8 s only the latest toast fades out, and the token is checked again after the
        // fade because a new toast may arrive during it.
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(2800), async () =>
        {
            if (token != _toastToken) return;
            await _toast.FadeTo(0, 220);
            if (token == _toastToken) _toast.IsVisible = false;
        });
    }

    /// <summary>
    /// Totals changes are only marked here; the Workouts page picks them up the next time Navigate
    /// shows it.
    /// </summary>
    public void TotalsChanged() => _workoutsDirty = true;

    // ─── Layer focus enforcement ────────────────────────────────────────────
    bool AnyOverlay => _pro.IsVisible || _confirm.IsVisible
                       || _editor.IsVisible || _done.IsVisible;
    /// <summary>
    /// Priority order is Pro sheet, confirm, editor, then done panel, matching the order they were
    /// added to Root, where the last added draws on top.
    /// </summary>
    View? TopOverlay => _pro.IsVisible ? _pro
                      : _confirm.IsVisible ? _confirm
                      : _editor.IsVisible ? _editor
                      : _done.IsVisible ? _done
                      : null;

    void UpdateLayers()
    {
        var top = TopOverlay;
        // True when no overlay is showing; the shell and the mini view accept input only then.
        var coverUp = top is null;
        if (_shell.IsEnabled != coverUp) _shell.IsEnabled = coverUp;
        if (_mini.IsEnabled != coverUp) _mini.IsEnabled = coverUp;
        foreach (var layer in new View[] { _done, _editor, _confirm, _pro })
        {
            // Each overlay stays enabled only while hidden or topmost, so just the topmost visible
            // layer takes input.
            var on = !layer.IsVisible || ReferenceEquals(layer, top);
            if (layer.IsEnabled != on) layer.IsEnabled = on;
        }
        if (ReferenceEquals(top, _topLayer)) return;
        _topLayer = top;
        // Promo shots leave focus alone.
        if (ShotMode.Active) return;
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(40), () =>
        {
            // The 40 ms delay plus this check mean that when layers change quickly, only the final
            // top layer receives focus.
            if (!ReferenceEquals(_topLayer, top)) return;
            try
            {
                if (top is OverlayBase ob) ob.FocusDefault();
                else if (top is EditorView ev) ev.FocusDefault();
                else FocusPage();
            }
            catch { }
        });
    }

    void FocusPage()
    {
        // With no overlay, focus goes to the mini view, the timer page, or the current section's
        // rail entry, in that order.
        if (_miniUi) _mini.FocusDefault();
        else if (_section == Section.Timer) _timer.FocusDefault();
        else if (_nav.TryGetValue(_section, out var r)) r.Focus();
    }

    // Escape peels one layer off.
    bool CloseTopOverlay()
    {
        if (_pro.IsVisible) { _pro.Close(); return true; }
        if (_confirm.IsVisible) { _confirm.Close(); return true; }
        if (_editor.IsVisible) { _editor.Close(); return true; }
        // Dismissing the done panel also resets the session.
        if (_done.IsVisible) { _done.Close(); Session.Reset(); return true; }
        return false;
    }

    // ─────────── mode switching ──────────────────────────────────────────────
    public bool IsFullScreen => _fullUi;
    public bool IsMini => _miniUi;

    public void ToggleFullScreen()
    {
        var full = !_fullUi;
        // Full screen and mini exclude each other, so mini is left first.
        if (full && _miniUi) SetMini(false);
        var p = PlatformBridge.Current;
        // Where the platform lacks window modes, only the flag changes and the layout still
        // follows through ApplyModes.
        if (p.SupportsWindowModes) p.SetFullScreen(full);
        _fullUi = full;
        ApplyModes();
    }

    public void ToggleMini() => SetMini(!_miniUi);

    void SetMini(bool on, bool force = false)
    {
        // Without Pro, asking for mini opens the Pro sheet with the mini reason instead; force
        // lets the promo shot bypass this.
        if (on && !ProManager.IsPro && !force)
        { ShowPro(new ProRequest("REASON_MINI")); return; }
        if (on && _fullUi)
        {
            _fullUi = false;
            if (PlatformBridge.Current.SupportsWindowModes) PlatformBridge.Current.SetFullScreen(false);
        }
        var p = PlatformBridge.Current;
        // The minimum drops to the mini floor of 360 by 260 before the platform is asked to shrink
        // the window.
        if (on) ApplyMinimumSize(true);   // the mini size passes the smaller limits
        if (p.SupportsWindowModes) p.SetMini(on);
        _miniUi = on;
        ApplyModes();
    }

    void ApplyMinimumSize(bool mini)
    {
        try
        {
            var window = Window;
            if (window is null) return;
            // Mini uses 360 by 260; the normal floor is 640 by 480, reduced on small displays.
            var width = mini ? 360d : 640d;
            var height = mini ? 260d : 480d;
            // Never locked to a window that couldn't be shrunk afterwards —
            // on a small screen the floor steps down to sizes the display can
            // actually hold.
            if (!mini)
            {
                var display = Microsoft.Maui.Devices.DeviceDisplay.Current.MainDisplayInfo;
                var density = display.Density > 0 ? display.Density : 1;
                if (display.Width > 0 && display.Height > 0)
                {
                    // Display pixels are divided by density into layout units, minus a margin. For
                    // a 1280 by 720 display at density 2 (640 by 360 units) the floor becomes
                    // max(360, min(640, 600)) = 600 wide and max(260, min(480, 280)) = 280 high.
                    width = Math.Max(360, Math.Min(width, display.Width / density - 40));
                    height = Math.Max(260, Math.Min(height, display.Height / density - 80));
                }
            }
            // Assigned only when different, so repeated calls leave the window untouched.
            if (window.MinimumWidth != width) window.MinimumWidth = width;
            if (window.MinimumHeight != height) window.MinimumHeight = height;
        }
        catch { }
    }

    /// <summary>
    /// The platform event may arrive off the UI thread, so syncing is marshalled to the main
    /// thread.
    /// </summary>
    void OnModeChanged() => MainThread.BeginInvokeOnMainThread(SyncWindowMode);

    // Only adopt what the window actually did.
    void SyncWindowMode()
    {
        var p = PlatformBridge.Current;
        if (!p.SupportsWindowModes) return;
        // Nothing happens when the platform already matches the page's flags.
        if (p.IsFullScreen == _fullUi && p.IsMini == _miniUi) return;
        _fullUi = p.IsFullScreen;
        _miniUi = p.IsMini;
        ApplyModes();
    }

    void ApplyModes()
    {
        ApplyMinimumSize(_miniUi);
        _shell.IsVisible = !_miniUi;
        _mini.IsVisible = _miniUi;
        _rail.IsVisible = !_fullUi;
        // Full screen hides the rail, so the timer is the only page left reachable.
        if (_fullUi && _section != Section.Timer) Navigate(Section.Timer);
        if (_miniUi) _mini.Update();
        _timer.UpdateHeaderTools();
        UpdateBackground(false);
    }

    // ─────────── keys ────────────────────────────────────────────────────────
    void OnHotkey(object? sender, HotkeyEventArgs e)
    {
        try
        {
            // Modifier combos, keys already handled and events reaching a page other than the
            // current one are ignored.
            if (e.Ctrl || e.Alt || e.Handled || !ReferenceEquals(_current, this)) return;
            var action = HotkeyAction(e);
            if (action is null) return;
            // Marked handled before the repeat check, so a held key that is skipped is still
            // consumed.
            e.Handled = true;
            // Auto-repeat acts only for Up and Down, so holding them keeps adding or removing 10
            // seconds; holding Space or another key fires once.
            if (e.IsRepeat && e.Key is not ("Up" or "Down")) return;
            action();
        }
        catch { }
    }

    Action? HotkeyAction(HotkeyEventArgs e)
    {
        switch (e.Key)
        {
            case "Escape":
                // Escape peels one layer per press: the top overlay first, then mini mode, then
                // full screen.
                return AnyOverlay ? () => CloseTopOverlay()
                    : _miniUi ? () => SetMini(false)
                    : _fullUi ? ToggleFullScreen
                    : null;
            case "F11":
                return AnyOverlay ? null : ToggleFullScreen;
        }
        // Letter and arrow keys are ignored while typing in a text box or while an overlay is
        // open.
        if (e.InTextBox || AnyOverlay) return null;
        switch (e.Key)
        {
            case "M": return ToggleMuteFromKey;   // works on every page and in mini mode
            case "N": return ToggleMini;
        }
        // Transport keys act only on the timer page or in mini mode; Right on the History page,
        // for example, returns null and is left unhandled.
        if (_section != Section.Timer && !_miniUi) return null;
        return e.Key switch
        {
            "Space" => () => Session.Toggle(),
            "R" => () => Session.Reset(),
            "Right" => () => Session.Next(),
            "Left" => () => Session.Previous(),
            "Up" => () => Session.AddSeconds(10),
            "Down" => () => Session.AddSeconds(-10),
            _ => null,
        };
    }

    // One key for both the main window and the mini window — M means "mute" on
    // every page. Muting also goes quiet at once: no cue or voice still finishing.
    void ToggleMuteFromKey()
    {
        SoundService.Muted = !SoundService.Muted;
        // Muting also stops speech in progress.
        if (SoundService.Muted) SpeechService.Stop();
        _timer.UpdateHeaderTools();
        // Settings re-syncs so its sound control matches the new mute state.
        _settings?.Sync();
        Toast(L.T(SoundService.Muted ? "MUTED" : "SOUND_ON"));
    }

    // ─────────── promo shots ─────────────────────────────────────────────────
    void ApplyShotPage()
    {
        try
        {
            // The requested page name is trimmed and lower-cased, and the digits 1 to 3 are
            // aliases for the three other sections.
            switch (ShotMode.Page.Trim().ToLowerInvariant())
            {
                case "workouts" or "1": Navigate(Section.Workouts); break;
                case "history" or "2": Navigate(Section.History); break;
                case "settings" or "3": Navigate(Section.Settings); break;
                case "editor":
                {
                    Navigate(Section.Workouts);
                    if (DemoData.EditorWorkout() is { } w) OpenEditor(w, false);
                } break;
                case "pro": ShowPro(new ProRequest("")); break;
                case "running": DemoData.StartRunning(); Navigate(Section.Timer); break;
                // Starts the sample run, then forces mini mode past the Pro check.
                case "mini": DemoData.StartRunning(); SetMini(true, force: true); break;
                default: Navigate(Section.Timer); break;
            }
        }
        catch { }
    }

    // ─────────── rail item ───────────────────────────────────────────────────
    sealed class RailItem
    {
        /// <summary>
        /// A 44-high cell stacking background, selection bar, the glyph-and-text row, then a
        /// transparent button on top that takes clicks and focus.
        /// </summary>
        public readonly Grid View;
        readonly Border _bg;
        readonly BoxView _bar;
        readonly Label _glyph;
        readonly Label _text;
        readonly HorizontalStackLayout _row;
        readonly Button _hit;
        bool _selected;

        public RailItem(string id, string glyph, string text, Action click)
        {
            _bg = new Border
            {
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 10 },
                BackgroundColor = Colors.Transparent,
            };
            _bar = new BoxView
            {
                WidthRequest = 3, HeightRequest = 18, CornerRadius = 2, Color = Colors.Transparent,
                HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Center,
            };
            _glyph = Ui.Glyph(glyph, 16, Theme.TextDim);
            _glyph.WidthRequest = 24;
            _text = new Label
            {
                Text = text, FontSize = 14.5, TextColor = Theme.TextDim,
                VerticalTextAlignment = TextAlignment.Center, LineBreakMode = LineBreakMode.TailTruncation,
            };
            // The row only shows; the button laid over it takes the clicks and the focus.
            _row = new HorizontalStackLayout
            {
                Spacing = 12, Padding = new Thickness(14, 0), InputTransparent = true,
                VerticalOptions = LayoutOptions.Center,
            };
            _row.Add(_glyph);
            _row.Add(_text);
            _hit = new Button
            {
                AutomationId = id, BackgroundColor = Colors.Transparent, BorderWidth = 0,
                CornerRadius = 10, Padding = 0,
            };
            Ui.Describe(_hit, text);
            // Every click goes through the action passed in, which for section entries is
            // Navigate.
            _hit.Clicked += (_, _) => click();
            View = new Grid { HeightRequest = 44 };
            View.Add(_bg);
            View.Add(_bar);
            View.Add(_row);
            View.Add(_hit);
        }

        public void SetText(string text)
        {
            _text.Text = text;
            // The accessible description is updated together with the visible label.
            Ui.Describe(_hit, text);
        }

        // The accent comes from the resources, so an accent change recolours the selected item.
        public void SetSelected(bool on)
        {
            _selected = on;
            if (on)
            {
                // Bound as dynamic resources while selected, so an accent change recolours the
                // bar, background and glyph without another call.
                _bar.SetDynamicResource(BoxView.ColorProperty, "AccentColor");
                _bg.SetDynamicResource(VisualElement.BackgroundColorProperty, "AccentSoftColor");
                _glyph.SetDynamicResource(Label.TextColorProperty, "AccentColor");
            }
            else
            {
                _bar.Color = Colors.Transparent;
                _bg.BackgroundColor = Colors.Transparent;
                _glyph.TextColor = Theme.TextDim;
            }
            _text.TextColor = on ? Theme.Text : Theme.TextDim;
            _text.FontAttributes = on ? FontAttributes.Bold : FontAttributes.None;
        }

        // Narrow: the glyph alone, centred in the slim rail.
        public void SetWide(bool wide)
        {
            _text.IsVisible = wide;
            // Narrow mode hides the text and drops the padding, leaving the centred glyph.
            _row.Padding = wide ? new Thickness(14, 0) : new Thickness(0);
            _row.HorizontalOptions = wide ? LayoutOptions.Fill : LayoutOptions.Center;
        }

        /// <summary>
        /// Focus goes to the overlaid button, the element that also receives clicks.
        /// </summary>
        public void Focus() => _hit.Focus();
    }
}
