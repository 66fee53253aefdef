/*
 * Builds a scrollable settings page out of cards for sound, voice, display, timer, language, Pro
 * and about. Each control writes straight to AppSettings, SoundService or another service. Build
 * clears the stack and both chip registries, then rebuilds every card, which also reassigns the
 * _volumeValue, _price and _mute references. It runs from the constructor and is public so it can
 * run again, for example after an upgrade. Changes other views must react to are reported through
 * the three constructor callbacks, and Pro-only choices open the host's Pro prompt instead of
 * being applied.
 */
using Tempo.Services;

namespace Tempo.Pages;

public sealed class SettingsView : ContentView
{
    /// <summary>
    /// Store review URI opened by the rate button in the about card.
    /// </summary>
    private const string ReviewUri = "ms-windows-store://review/?ProductId=YOUR_PRODUCT_ID";
    /// <summary>
    /// Receives Pro prompts, toasts and the totals-changed notice.
    /// </summary>
    private readonly IHost _host;
    private readonly Action _accentChanged;
    private readonly Action _displayChanged;
    private readonly Action<string> _languageChanged;
    private readonly VerticalStackLayout _stack;
    /// <summary>
    /// Maps each pack name to its chip so PickPack can set the selection on every chip at once.
    /// </summary>
    private readonly Dictionary<string, Button> _packChips = new();
    /// <summary>
    /// Swatches in accent index order; cleared and refilled on each Build.
    /// </summary>
    private readonly List<Button> _accentChips = new();
    /// <summary>
    /// These are assigned while the cards are built, and Build runs in the constructor before any
    /// handler can fire.
    /// </summary>
    private Label _volumeValue = null!;
    private Label _price = null!;
    private Switch _mute = null!;

    public SettingsView(IHost host, Action accentChanged, Action<string> languageChanged, Action displayChanged)
    {
        _host = host;
        _accentChanged = accentChanged;
        _languageChanged = languageChanged;
        _displayChanged = displayChanged;

        // This padding is the wide layout; OnSizeChanged swaps in smaller values when the view
        // narrows.
        _stack = new VerticalStackLayout { Spacing = 18, Padding = new Thickness(28, 22, 28, 40), MaximumWidthRequest = 900 };
        Content = new ScrollView { Content = _stack };

        SizeChanged += OnSizeChanged;
        Build();
    }

    /// <summary>Αναδομούμενο στο μπάνερ/αναβάθμιση, ώστε να φαίνεται ή να εξαφανιστεί το PRO.</summary>
    public void Build()
    {
        // Without these clears, _accentChips would keep the previous build's swatches alongside
        // the new ones.
        _stack.Clear();
        _packChips.Clear();
        _accentChips.Clear();

        _stack.Add(Ui.PageTitle(L.T("NAV_SETTINGS")));
        _stack.Add(SoundCard());
        _stack.Add(VoiceCard());
        _stack.Add(DisplayCard());
        _stack.Add(TimerCard());
        _stack.Add(LanguageCard());
        _stack.Add(ProCard());
        _stack.Add(AboutCard());
    }

    // -------- Κάρτα με τίτλο --------
    private static View Section(string glyph, string title, params View[] children)
    {
        var body = new VerticalStackLayout { Spacing = 14 };
        var head = new HorizontalStackLayout { Spacing = 10 };
        var icon = Ui.Glyph(glyph, 16);
        // A dynamic resource lets the icon follow an accent change without a rebuild.
        icon.SetDynamicResource(Label.TextColorProperty, "AccentColor");
        head.Add(icon);
        head.Add(Ui.SectionTitle(title));
        body.Add(head);
        foreach (var child in children) body.Add(child);
        return Ui.Card(body, 22);
    }

    /// <summary>Σειρά από chips: περιτυλίγονται οριζόντια, ώστε να φαίνονται και όταν στενέψει το παράθυρο.</summary>
    private static FlexLayout Wrap() => new() { Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap, AlignItems = Microsoft.Maui.Layouts.FlexAlignItems.Start };

    // -------- Ήχος --------
    private View SoundCard()
    {
        // Pro status is read once per build; locked chips stay clickable because PickPack checks
        // Pro status again on click.
        var pro = ProManager.IsPro;
        var packs = Wrap();
        foreach (var pack in Cues.Packs)
        {
            var locked = Cues.IsProPack(pack) && !pro;
            // Only the chip for Cues.ActivePack starts selected.
            var chip = Ui.Chip("St_Pack_" + pack, L.T(Cues.PackNameKey(pack)), Cues.ActivePack == pack);
            chip.Clicked += (_, _) => PickPack(pack);
            _packChips[pack] = chip;
            var host = Ui.WithPro(chip, locked);
            host.Margin = new Thickness(0, 6, 10, 6);
            packs.Add(host);
        }
        var preview = Ui.Subtle("St_Preview", L.T("PREVIEW"), Glyphs.Play, 36);
        preview.Margin = new Thickness(0, 6, 10, 6);
        // Plays whatever pack is active at click time, not the pack active when the card was
        // built.
        preview.Clicked += (_, _) => Cues.Preview(Cues.ActivePack);
        packs.Add(preview);

        var slider = new Slider
        {
            AutomationId = "St_Volume",
            Minimum = 0,
            Maximum = 100,
            Value = Math.Round(SoundService.Volume * 100),
            VerticalOptions = LayoutOptions.Center,
            MinimumTrackColor = Theme.Accent,
            MaximumTrackColor = Theme.Surface3,
            ThumbColor = Theme.Text,
        };
        SemanticProperties.SetDescription(slider, L.T("VOLUME"));
        _volumeValue = new Label { Text = Fmt.Num((long)slider.Value), FontFamily = Ui.NumberFont, FontSize = 15, TextColor = Theme.TextDim, WidthRequest = 40, HorizontalTextAlignment = TextAlignment.End, VerticalTextAlignment = TextAlignment.Center };
        slider.ValueChanged += (_, e) =>
        {
            // Dragging to 42.6 stores 0.43 and the label shows 43, so the stored value and the
            // label agree.
            SoundService.Volume = Math.Round(e.NewValue) / 100.0;
            if (_volumeValue is not null)
                _volumeValue.Text = Fmt.Num((long)Math.Round(e.NewValue));
        };
        slider.DragCompleted += (_, _) => Cues.Preview(Cues.ActivePack); // άκου ένα δείγμα στο νέο επίπεδο

        // The label and value columns size to content, and the slider takes the rest of the width.
        var volRow = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 14 };
        volRow.Add(Ui.Text(L.T("VOLUME"), 15), 0, 0);
        volRow.Add(slider, 1, 0);
        volRow.Add(_volumeValue, 2, 0);

        var (muteRow, mute) = Ui.SwitchRow("St_Mute", L.T("MUTE_ALL"), L.T("MUTE_ALL_HINT"), SoundService.Muted);
        _mute = mute;
        // Sync sets IsToggled from SoundService.Muted, so when the values already match, the early
        // return skips the side effects below.
        mute.Toggled += (_, e) =>
        {
            if (SoundService.Muted == e.Value) return; // δική μας ενημέρωση (από το πάνελ)
            SoundService.Muted = e.Value;
            // Muting also cuts off speech in progress, and _displayChanged lets the owner refresh
            // anything that shows the mute state.
            if (e.Value) SpeechService.Stop();
            _displayChanged();
        };
        var (beepsRow, beeps) = Ui.SwitchRow("St_Beeps", L.T("BEEPS"), L.T("BEEPS_HINT"), AppSettings.BeepsOn);
        beeps.Toggled += (_, e) => AppSettings.BeepsOn = e.Value;
        var (halfwayRow, halfway) = Ui.SwitchRow("St_Halfway", L.T("HALFWAY"), L.T("HALFWAY_HINT"), AppSettings.HalfwayOn);
        halfway.Toggled += (_, e) => AppSettings.HalfwayOn = e.Value;
        var (endRow, end) = Ui.SwitchRow("St_EndWarn", L.T("ENDWARN"), L.T("ENDWARN_HINT"), AppSettings.EndWarnOn);
        end.Toggled += (_, e) => AppSettings.EndWarnOn = e.Value;

        return Section(Glyphs.Volume, L.T("SOUND"), Ui.Caption(L.T("SOUND_PACK")), packs, volRow, Ui.Divider(), muteRow, beepsRow, halfwayRow, endRow);
    }

    private void PickPack(string pack)
    {
        // This reads live Pro status, so a pack locked when the card was built works once Pro is
        // active.
        if (Cues.IsProPack(pack) && !ProManager.IsPro)
        {
            _host.ShowPro(new ProRequest("REASON_SOUNDS"));
            return;
        }
        AppSettings.SoundPack = pack;
        // Every registered chip is updated, leaving only the picked pack highlighted.
        foreach (var (key, chip) in _packChips) Ui.SetChip(chip, key == pack);
        Cues.Preload();
        Cues.Preview(pack);
    }

    // -------- Φωνή --------
    private View VoiceCard()
    {
        var (voiceRow, voice) = Ui.SwitchRow("St_Voice", L.T("VOICE_COACH"), L.T("VOICE_COACH_HINT"), AppSettings.VoiceOn);
        voice.Toggled += (_, e) => AppSettings.VoiceOn = e.Value;
        var test = Ui.Secondary("St_VoiceTest", L.T("TEST_VOICE"), Glyphs.Play, 40);
        test.HorizontalOptions = LayoutOptions.Start;
        // The awaited task runs inside an async event handler, so the click returns before the
        // voice test finishes.
        test.Clicked += async (_, _) => await TestVoiceAsync();
        return Section(Glyphs.Microphone, L.T("VOICE"), voiceRow, test, Ui.Caption(L.T("VOICE_INFO")));
    }

    /// <summary>
    /// The mute check runs first so a muted user gets a toast instead of silence. HasAnyVoice is
    /// read only after PrepareAsync completes.
    /// </summary>
    private async Task TestVoiceAsync()
    {
        if (SoundService.Muted) { _host.Toast(L.T("SOUND_IS_MUTED")); return; }
        await SpeechService.PrepareAsync();
        if (!SpeechService.HasAnyVoice) { _host.Toast(L.T("NO_VOICE")); return; }
        Cues.Say("VOICE_TEST");
    }

    // -------- Εμφάνιση --------
    private View DisplayCard()
    {
        var pro = ProManager.IsPro;
        var (tintRow, tint) = Ui.SwitchRow("St_ColorBg", L.T("COLOR_BG"), L.T("COLOR_BG_HINT"), AppSettings.ColorBackground);
        // The background tint needs the owner to redraw, so _displayChanged runs after the setting
        // is saved.
        tint.Toggled += (_, e) => { AppSettings.ColorBackground = e.Value; _displayChanged(); };
        var (wakeRow, wake) = Ui.SwitchRow("St_KeepAwake", L.T("KEEP_AWAKE"), L.T("KEEP_AWAKE_HINT"), AppSettings.KeepAwake);
        // Session applies the keep-awake setting right away instead of waiting for the next
        // session.
        wake.Toggled += (_, e) => { AppSettings.KeepAwake = e.Value; Session.ApplyKeepAwake(); };

        var swatches = Wrap();
        for (var i = 0; i < Theme.Accents.Length; i++)
        {
            // Each handler captures this copy. Capturing the for-loop variable i would give every
            // handler its final value, Theme.Accents.Length.
            var n = i;
            // The selected swatch gets a 3-unit border and a check glyph; the others show neither.
            var selected = Theme.AccentIndex == i;
            var sw = new Button
            {
                AutomationId = $"St_Accent_{i}", WidthRequest = 40, HeightRequest = 40, MinimumWidthRequest = 40,
                CornerRadius = 20, Padding = 0,
                BackgroundColor = Theme.Accents[i].Work,
                BorderColor = selected ? Theme.Text : Colors.Transparent,
                BorderWidth = selected ? 3 : 0,
                Text = selected ? Glyphs.Check : "",
                FontFamily = Ui.IconFont, FontSize = 14,
                TextColor = Theme.OnAccent,
            };
            Ui.Describe(sw, L.T(Theme.AccentNameKeys[i]));
            sw.Clicked += (_, _) => PickAccent(n);
            _accentChips.Add(sw);
            // Index 0 is the one accent never locked; every other swatch is locked when Pro is not
            // active.
            var host = Ui.WithPro(sw, i > 0 && !pro);
            host.Margin = new Thickness(0, 6, 14, 6);
            swatches.Add(host);
        }

        return Section(Glyphs.Palette, L.T("DISPLAY"), tintRow, wakeRow, Ui.Divider(), Ui.Caption(L.T("ACCENT_COLOR")), swatches);
    }

    private void PickAccent(int n)
    {
        // The setting is saved before Theme.Apply runs, and _accentChanged runs last so the owner
        // sees the applied theme.
        if (n > 0 && !ProManager.IsPro) { _host.ShowPro(new ProRequest("REASON_ACCENTS")); return; }
        AppSettings.Accent = n;
        Theme.Apply();
        _accentChanged();
    }

    // -------- Χρονόμετρο --------
    private View TimerCard()
    {
        var (skipRow, skipSwitch) = Ui.SwitchRow("St_SkipLastRest", L.T("SKIP_LAST_REST"), L.T("SKIP_LAST_REST_HINT"), AppSettings.SkipLastRest);
        // The session is rebuilt before TotalsChanged runs, so totals are computed with the new
        // last-rest rule.
        skipSwitch.Toggled += (_, e) => { AppSettings.SkipLastRest = e.Value; Session.Rebuild(); _host.TotalsChanged(); };
        var (repRow, rep) = Ui.SwitchRow("St_AutoRepeat", L.T("AUTO_REPEAT"), L.T("AUTO_REPEAT_HINT"), AppSettings.AutoRepeat);
        rep.Toggled += (_, e) => AppSettings.AutoRepeat = e.Value;
        return Section(Glyphs.Stopwatch, L.T("TIMER"), skipRow, repRow);
    }

    // -------- Γλώσσα --------
    private View LanguageCard()
    {
        // Entry 0 is the system default, so picker index i maps to L.Languages[i - 1].
        var names = new List<string> { L.T("SYSTEM_DEFAULT") };
        names.AddRange(L.Languages.Select(L.NativeName));
        var picker = new Picker
        {
            AutomationId = "St_Language",
            ItemsSource = names,
            TextColor = Theme.Text,
            BackgroundColor = Theme.Surface2,
            HorizontalOptions = LayoutOptions.Start,
            MinimumWidthRequest = 260,
        };
        SemanticProperties.SetDescription(picker, L.T("LANGUAGE"));
        var saved = AppSettings.UiLanguage;
        // A saved code of L.Languages[2] gives index 3. An unknown code gives IndexOf -1, so the
        // index is 0 and the picker shows the system default.
        var index = string.IsNullOrEmpty(saved) ? 0 : Array.IndexOf(L.Languages, saved) + 1;
        picker.SelectedIndex = Math.Max(0, index);
        picker.SelectedIndexChanged += (_, _) =>
        {
            var i = picker.SelectedIndex;
            // SelectedIndex is -1 when nothing is selected.
            if (i < 0) return;
            // An empty code stands for the system default, matching how an empty UiLanguage is
            // read above.
            var code = i == 0 ? "" : L.Languages[i - 1];
            // Re-picking the current language does not raise _languageChanged.
            if (code == AppSettings.UiLanguage) return;
            _languageChanged(code);
        };
        return Section(Glyphs.Globe, L.T("LANGUAGE"), picker, Ui.Caption(L.T("LANGUAGE_HINT")));
    }

    // -------- Αναβάθμιση --------
    private View ProCard()
    {
        var pro = ProManager.IsPro;
        var title = Ui.Text(L.T(pro ? "PRO_STATUS_ACTIVE" : "PRO_STATUS_FREE"), 16, Theme.Text, FontAttributes.Bold);
        title.AutomationId = "St_ProStatus"; // γνωστή ετικέτα για αυτοματισμό
        var body = Ui.Caption(L.T(pro ? "PRO_ACTIVE_INTRO" : "PRO_INTRO"));
        var row = Wrap();
        if (!pro)
        {
            var buy = Ui.Primary("St_Subscribe", L.T("PRO_BUY_WEB"), Glyphs.Star, 40);
            buy.Margin = new Thickness(0, 4, 10, 4);
            // Both buttons open the Pro prompt with an empty reason key, unlike the locked chips,
            // which pass a specific reason.
            buy.Clicked += (_, _) => _host.ShowPro(new ProRequest(""));
            row.Add(buy);
            var view = Ui.Subtle("St_ProDetails", L.T("WHATS_IN_PRO"), Glyphs.Info, 36);
            view.Margin = new Thickness(0, 4, 10, 4);
            view.Clicked += (_, _) => _host.ShowPro(new ProRequest(""));
            row.Add(view);
        }
        // The price line is hidden for Pro users but is still filled, so UpdatePrice can rewrite
        // it later.
        _price = Ui.Caption("");
        _price.AutomationId = "St_Price";
        _price.IsVisible = !pro;
        UpdatePrice();

        return Section(Glyphs.StarFill, L.T("PRO_SECTION"), title, body, _price, row);
    }

    /// <summary>
    /// Pushes the outside mute state into the switch, writing only when the two differ.
    /// </summary>
    public void Sync()
    {
        if (_mute is not null && _mute.IsToggled != SoundService.Muted)
            _mute.IsToggled = SoundService.Muted;
    }

    public void UpdatePrice()
    {
        // Returns without doing anything if _price has not been assigned.
        if (_price is null) return;
        _price.Text = L.F("PRO_WEB_PRICE_FMT", WebLicense.Price);
    }

    // -------- Σχετικά --------
    private View AboutCard()
    {
        string version;
        // If the version lookup throws, VERSION_FMT is formatted with an empty string.
        try { version = AppInfo.Current.VersionString; }
        catch { version = ""; }
        var info = Ui.Text(L.F("VERSION_FMT", version), 15);
        info.AutomationId = "St_Version";
        var rate = Ui.Secondary("St_Rate", L.T("RATE_APP"), Glyphs.Star, 40);
        rate.HorizontalOptions = LayoutOptions.Start;
        rate.IsVisible = false;
        // Any exception from opening the review URI is caught and ignored.
        rate.Clicked += async (_, _) => { try { await Launcher.Default.OpenAsync(new Uri(ReviewUri)); } catch { } };
        var privacy = Ui.Caption(L.T("PRIVACY_LINE"));

        // Συντομεύσεις πληκτρολογίου: πώς να ελέγχεται το ρολόι.
        var keys = new VerticalStackLayout { Spacing = 8 };
        keys.Add(Ui.Text(L.T("SHORTCUTS"), 15, Theme.Text, FontAttributes.Bold));
        // Each pair is a key caption and its description. Space and Esc captions are localized,
        // while the other captions are literal.
        foreach (var (cap, desc) in new (string Cap, string Desc)[]
        {
            (L.T("KEYCAP_SPACE"), L.T("KEY_SPACE_DESC")), ("R", L.T("KEY_R_DESC")), ("→  ←", L.T("KEY_ARROWS_LR_DESC")),
            ("↑  ↓", L.T("KEY_ARROWS_UD_DESC")), ("F11", L.T("KEY_F11_DESC")), (L.T("KEYCAP_ESC"), L.T("KEY_ESC_DESC")), ("M", L.T("KEY_M_DESC")), ("N", L.T("KEY_N_DESC")),
        })
        {
            var capBox = new Border
            {
                Padding = new Thickness(8, 3), BackgroundColor = Theme.Surface2,
                Stroke = new SolidColorBrush(Theme.Stroke), StrokeThickness = 1,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 }, HorizontalOptions = LayoutOptions.Start,
                Content = new Label { Text = cap, FontSize = 13, FontAttributes = FontAttributes.Bold, TextColor = Theme.Text, FlowDirection = FlowDirection.LeftToRight },
            };
            // The fixed 96-unit column lines up every description regardless of caption width.
            var line = new Grid { ColumnDefinitions = { new ColumnDefinition(new GridLength(96)), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 12 };
            line.Add(capBox, 0, 0);
            line.Add(new Label { Text = desc, FontSize = 14, TextColor = Theme.TextDim, VerticalTextAlignment = TextAlignment.Center }, 1, 0);
            keys.Add(line);
        }

        return Section(Glyphs.Info, L.T("ABOUT"), info, rate, privacy, Ui.Divider(), keys);
    }

    /// <summary>
    /// A width of 500 gives 16-unit side padding, and 800 restores the 28-unit padding set in the
    /// constructor.
    /// </summary>
    private void OnSizeChanged(object? sender, EventArgs e)
    {
        _stack.Padding = Width < 600 ? new Thickness(16, 16, 16, 32) : new Thickness(28, 22, 28, 40);
    }
}
