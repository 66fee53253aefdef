/*
 * Builds and drives the running-timer screen: a header with the workout title and tool buttons, a
 * ring with phase, remaining time and round, a progress line, transport controls, and a side card
 * that either edits the quick setup or summarises the loaded workout. The constructor assembles
 * the whole tree once and ends with Refresh, which rebuilds the mini button, updates the header
 * icons and calls OnWorkoutLoaded. From then on, UpdateLive reads Session.Engine and only rewrites
 * values that changed. The side card is rebuilt only when its kind or key changes. Relayout reacts
 * to size changes and picks a wide two-column layout or a stacked one, sizing the ring and moving
 * the start/pause button between rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Tempo.Engine;
using Tempo.Services;

namespace Tempo.Pages;

/// <summary>
/// Der Timer als Ansicht: Ring mit Phase, Restzeit, Runden-Info, Fortschritt und
/// Steuerung. Daneben oder darunter die Karte zur Schnelleinstellung bzw. zum
/// geladenen Workout.
/// </summary>
public sealed class TimerView : ContentView
{
    /// <summary>
    /// Supplies navigation, full-screen, mini-window and editor actions. The view never reaches
    /// those screens any other way.
    /// </summary>
    private readonly IHost _host;

    // Oberfläche, deren Schrift- und Symbolfarbe ApplyForeground bei farbigem
    // Hintergrund umstellt.
    private readonly GraphicsView _ringView;
    /// <summary>
    /// Square grid that overlays the ring drawing and the centred text stack in one cell; ApplyRing
    /// sets its width and height together.
    /// </summary>
    private readonly Grid _ringBox;
    private readonly Label _phase, _time, _round, _next, _total;
    private readonly ProgressBar _progress;
    private readonly Button _workout, _mute, _full, _startPause, _nextButton;
    private readonly VerticalStackLayout _controls, _timerCol;
    private readonly Grid _body;

    // Schrittregler der Schnelleinstellung mit Untertitel und Gesamtdauer-Zeile (Q_Total).
    // Nur belegt, solange die Karte der Schnelleinstellung gebaut ist.
    private ValueStepper[]? _steppers;
    /// <summary>
    /// Filled by BuildQuickCard and reset to null by UpdateSide before any rebuild, so SyncQuick
    /// never writes to a discarded card.
    /// </summary>
    private Label? _qTotal, _qSub;

    // Zustände, von denen der Bau der Karte abhängt: leer, freies Timer-Setup
    // (quick) oder geladenes Template (loaded). Nur bei Übergang oder Namenswechsel wird sie neu gebaut — jede Sekunde
    // nur ihre Texte.
    private readonly RingDrawable _ring = new();
    /// <summary>
    /// _miniSlot holds whatever BuildMiniButton last produced; _side holds the current side card or
    /// nothing.
    /// </summary>
    private readonly ContentView _miniSlot = new(), _side = new();
    /// <summary>
    /// _sideKind is "", "quick" or "loaded"; _sideFor is the matching key from UpdateSide. Clearing
    /// _sideFor forces the next UpdateSide to rebuild.
    /// </summary>
    private string _sideKind = "", _sideFor = "";
    /// <summary>
    /// Last wide/side/width combination passed to ApplyColumns, so columns are only rebuilt when
    /// one of them changes.
    /// </summary>
    private string _layoutKey = "";
    /// <summary>
    /// Starts at -1 so the first computed ring size always differs by more than 1 and gets applied.
    /// </summary>
    private double _ringSize = -1;
    private int _timeChars = 4; // mm:ss; aus den längsten Phasen gesetzt, wächst bei sehr langen Einheiten
    /// <summary>
    /// False matches the constructor, which places start/pause inside the small-control row.
    /// </summary>
    private bool _stackedControls;
    private Color? _fg;
    /// <summary>
    /// Needed because _fg starts as null: without this flag, a first call with null would look
    /// unchanged and the default colours would never be set.
    /// </summary>
    private bool _fgApplied;
    /// <summary>
    /// Empty so the first UpdateLive always writes the start/pause text and icon.
    /// </summary>
    private string _buttonState = "";

    public TimerView(IHost host)
    {
        _host = host;

        _workout = new Button
        {
            AutomationId = "Tm_Workout",
            BackgroundColor = Colors.Transparent, TextColor = Theme.Text,
            FontSize = 18, FontAttributes = FontAttributes.Bold,
            HeightRequest = 44, Padding = new Thickness(10, 0),
            BorderWidth = 0, CornerRadius = 12, HorizontalOptions = LayoutOptions.Start,
            ImageSource = Ui.Image(Glyphs.Library, Theme.TextDim, 16),
            ContentLayout = new Button.ButtonContentLayout(Button.ButtonContentLayout.ImagePosition.Left, 10),
            LineBreakMode = LineBreakMode.TailTruncation
        };
        // Der Titel ist Zurück: er nennt beim Hovern, wohin er führt.
        ToolTipProperties.SetText(_workout, L.T("CHOOSE_WORKOUT"));
        _workout.Clicked += (_, _) => _host.Navigate(Section.Workouts);

        _mute = Ui.Icon("Tm_Mute", Glyphs.Volume, L.T("MUTE"), 40);
        _full = Ui.Icon("Tm_Full", Glyphs.FullScreen, L.T("FULL_SCREEN"), 40);
        _mute.Clicked += (_, _) => ToggleMute();
        _full.Clicked += (_, _) => _host.ToggleFullScreen();

        _headerTools = new HorizontalStackLayout { Spacing = 8, VerticalOptions = LayoutOptions.Center };
        _headerTools.Add(_mute);
        _headerTools.Add(_full);
        _headerTools.Add(_miniSlot);
        // _miniSlot is already in the header, so BuildMiniButton only has to swap its content.
        BuildMiniButton();

        var header = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 12, Padding = new Thickness(20, 14, 20, 6) };
        header.Add(_workout, 0, 0);
        header.Add(_headerTools, 1, 0);

        // Input-transparent so taps reach the controls behind the ring instead of being absorbed
        // by the drawing.
        _ringView = new GraphicsView { Drawable = _ring, InputTransparent = true, BackgroundColor = Colors.Transparent };
        _phase = new Label
        {
            AutomationId = "Tm_Phase", FontAttributes = FontAttributes.Bold,
            TextColor = Theme.Text, HorizontalTextAlignment = TextAlignment.Center,
            HorizontalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.WordWrap, MaxLines = 2,
            CharacterSpacing = 1.2
        };
        _time = new Label
        {
            AutomationId = "Tm_Time",
            FontFamily = Ui.NumberFont, TextColor = Theme.Text,
            HorizontalTextAlignment = TextAlignment.Center, HorizontalOptions = LayoutOptions.Center,
            FlowDirection = FlowDirection.LeftToRight, // Mm:Ss nie mit gespiegelten Ziffern in RTL-Sprachen
            LineBreakMode = LineBreakMode.NoWrap
        };
        _round = new Label
        {
            AutomationId = "Tm_Round",
            TextColor = Theme.TextDim, HorizontalTextAlignment = TextAlignment.Center,
            HorizontalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 1
        };
        var ringText = new VerticalStackLayout
        {
            Spacing = 0, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Center,
            InputTransparent = true
        };
        ringText.Add(_phase);
        ringText.Add(_time);
        ringText.Add(_round);

        _ringBox = new Grid { HorizontalOptions = LayoutOptions.Center };
        _ringBox.Add(_ringView);
        _ringBox.Add(ringText);

        _next = new Label
        {
            AutomationId = "Tm_NextInfo",
            FontSize = 16, TextColor = Theme.TextDim,
            HorizontalTextAlignment = TextAlignment.Center, LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 1
        };
        _total = new Label
        {
            AutomationId = "Tm_Total",
            FontSize = 13.5, TextColor = Theme.TextFaint,
            HorizontalTextAlignment = TextAlignment.Center, MaxLines = 1
        };
        _progress = new ProgressBar
        {
            AutomationId = "Tm_Progress",
            HeightRequest = 6, HorizontalOptions = LayoutOptions.Center
        };
        // A dynamic resource keeps the bar on the current accent. ApplyForeground replaces it with
        // an explicit colour on coloured backgrounds and reattaches it afterwards.
        _progress.SetDynamicResource(ProgressBar.ProgressColorProperty, "AccentColor");
        SemanticProperties.SetDescription(_progress, L.T("WORKOUT_PROGRESS"));

        // Steuerung: runde Knöpfe, Start/Pause dazwischen groß und im Akzent —
        // immer von links nach rechts, auch in RTL-Sprachen.
        var prev = Ui.Icon("Tm_Prev", Glyphs.Previous, L.T("PREVIOUS_INTERVAL"), 48, 17);
        var minus = TextControl("Tm_Minus10", L.T("MINUS10"), L.T("MINUS10_DESC"));
        // Text and icon are left empty here; UpdateLive fills them according to the engine state.
        _startPause = new Button
        {
            AutomationId = "Tm_StartPause", HeightRequest = 60, MinimumWidthRequest = 150, CornerRadius = 30,
            FontSize = 18, FontAttributes = FontAttributes.Bold, TextColor = Theme.OnAccent,
            Padding = new Thickness(28, 0), BorderWidth = 0,
            ContentLayout = new Button.ButtonContentLayout(Button.ButtonContentLayout.ImagePosition.Left, 10)
        };
        _startPause.SetDynamicResource(VisualElement.BackgroundColorProperty, "AccentColor");
        ToolTipProperties.SetText(_startPause, L.T("SHORTCUT_SPACE_HINT"));
        _startPause.Clicked += (_, _) => Session.Toggle();
        var plus = TextControl("Tm_Plus10", L.T("PLUS10"), L.T("PLUS10_DESC"));
        _nextButton = Ui.Icon("Tm_Next", Glyphs.Next, L.T("NEXT_INTERVAL"), 48, 17);
        var reset = Ui.Icon("Tm_Reset", Glyphs.Refresh, L.T("RESET"), 48, 17);

        prev.Clicked += (_, _) => Session.Previous();
        minus.Clicked += (_, _) => Session.AddSeconds(-10);
        plus.Clicked += (_, _) => Session.AddSeconds(10);
        _nextButton.Clicked += (_, _) => Session.Next();
        reset.Clicked += (_, _) => Session.Reset();

        // Order matters: start/pause sits at index 2, between minus and plus, and ApplyControls
        // reinserts it at that index.
        _smallControls = new HorizontalStackLayout { Spacing = 10, HorizontalOptions = LayoutOptions.Center };
        foreach (View c in new View[] { prev, minus, _startPause, plus, _nextButton, reset })
            _smallControls.Add(c);

        // Forced left-to-right so previous/next keep their sides in right-to-left languages.
        _controls = new VerticalStackLayout { Spacing = 12, HorizontalOptions = LayoutOptions.Center, FlowDirection = FlowDirection.LeftToRight };
        _controls.Add(_smallControls);

        _timerCol = new VerticalStackLayout
        {
            Spacing = 10, HorizontalOptions = LayoutOptions.Fill
        };
        _timerCol.Add(_ringBox);
        _timerCol.Add(_next);
        _timerCol.Add(_total);
        _timerCol.Add(_progress);
        _timerCol.Add(new BoxView { HeightRequest = 4, Color = Colors.Transparent });
        _timerCol.Add(_controls);

        // No rows or columns yet; ApplyColumns defines them and places _timerCol and _side on the
        // first Relayout.
        _body = new Grid { Padding = new Thickness(24, 8, 24, 24), ColumnSpacing = 28, RowSpacing = 24 };
        _body.Add(_timerCol);
        _body.Add(_side);

        _scroll = new ScrollView { Content = _body, Orientation = ScrollOrientation.Vertical };

        var root = new Grid { RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) } };
        root.Add(header, 0, 0);
        root.Add(_scroll, 0, 1);
        Content = root;
        // Unforced, so resizing only redoes the parts whose inputs changed.
        SizeChanged += (_, _) => Relayout();
        // Runs last because it reads nearly every field. Its Relayout returns at once while the
        // view has no size yet; the later SizeChanged does the real layout.
        Refresh();
    }

    /// <summary>
    /// Assigned in the constructor, which is allowed for readonly fields whatever their position in
    /// the class.
    /// </summary>
    private readonly HorizontalStackLayout _headerTools, _smallControls;
    private readonly ScrollView _scroll;

    /// <summary>
    /// Text-labelled round button used for the ±10 s controls. It has a minimum width but no fixed
    /// width, so ApplyControls changes only its height.
    /// </summary>
    private static Button TextControl(string id, string text, string description)
    {
        var b = new Button
        {
            AutomationId = id,
            Text = text, FontSize = 14, FontAttributes = FontAttributes.Bold,
            FontFamily = Ui.NumberFont, HeightRequest = 48, MinimumWidthRequest = 56,
            CornerRadius = 24, Padding = new Thickness(12, 0), BorderWidth = 0,
            BackgroundColor = Theme.Surface3, TextColor = Theme.Text
        };
        Ui.Describe(b, description);
        return b;
    }

    // Der Mini-Knopf trägt die Pro-Markierung, solange Pro nicht freigeschaltet ist;
    // Refresh baut ihn jedes Mal neu.
    private void BuildMiniButton()
    {
        // A fresh button each call, so handlers never pile up on one instance; the Pro marker is
        // passed as the inverse of ProManager.IsPro.
        var mini = Ui.Icon("Tm_Mini", Glyphs.Pin, L.T("MINI_TIMER"), 40);
        mini.Clicked += (_, _) => _host.ToggleMini();
        _miniSlot.Content = Ui.WithPro(mini, !ProManager.IsPro);
    }

    private void ToggleMute()
    {
        // Muting also stops speech already in progress. Unmuting does not resume it.
        SoundService.Muted = !SoundService.Muted;
        if (SoundService.Muted) SpeechService.Stop();
        UpdateHeaderTools();
    }

    /// <summary>
    /// OnWorkoutLoaded comes last because it ends with a forced Relayout that needs the header
    /// tools already set.
    /// </summary>
    public void Refresh() { BuildMiniButton(); UpdateHeaderTools(); OnWorkoutLoaded(); }

    public void RefreshAll()
    {
        _sideFor = ""; // erzwingt den Neubau der Karte
        Refresh();
    }

    public void UpdateHeaderTools()
    {
        // Each icon and its accessible description switch together, so screen readers always
        // announce the action the button will perform.
        bool m = SoundService.Muted;
        _mute.Text = m ? Glyphs.Mute : Glyphs.Volume;
        Ui.Describe(_mute, L.T(m ? "UNMUTE" : "MUTE"));
        bool full = _host.IsFullScreen;
        _full.Text = full ? Glyphs.BackToWindow : Glyphs.FullScreen;
        Ui.Describe(_full, L.T(full ? "EXIT_FULL_SCREEN" : "FULL_SCREEN"));
    }

    public void FocusDefault() => _startPause.Focus();

    // ----- Aufbau bei einem geladenen Template -----
    public void OnWorkoutLoaded()
    {
        // Picks the clock width from the longest step. For example, longest 754 s gives 5 because
        // 754 ≥ 600, longest 3600 s gives 7, and no steps gives longest 0 and thus 4. ApplyRing
        // shrinks the time font for wider values.
        var steps = Session.Engine.Steps;
        int longest = steps.Count == 0 ? 0 : steps.Max(s => s.Seconds);
        _timeChars = longest >= 3600 ? 7 : longest >= 600 ? 5 : 4;

        // Die Karte beschriftet zu jedem Zeitpunkt den gerade sichtbaren Stand: ein zuvor
        // abgeschlossenes Menü endet nicht auf dem Namen der gerade geladenen Einheit.
        if (_sideKind != "quick") _sideFor = "";

        // UpdateSide must run before Relayout, which reads _side.IsVisible and _side.Content to
        // choose the layout.
        UpdateSide();
        UpdateLive();
        Relayout(true);
    }

    private void UpdateSide()
    {
        // Once the engine has started, there is no card. Before that, the card is "quick" when the
        // session shows quick setup and "loaded" otherwise.
        string kind = Session.Engine.HasStarted ? "" : Session.QuickSetupVisible ? "quick" : "loaded";
        // A loaded card's key combines session key and workout name, so renaming or swapping the
        // workout rebuilds it. Example: "loaded|k1|Legs" becomes "loaded|k1|Legs 2" after a
        // rename.
        string key = kind == "quick" ? kind : kind + "|" + Session.Key + "|" + Session.Workout.Name;
        // Same kind and key: for a quick card, only the stepper values and texts are refreshed,
        // which keeps the steppers under the user's finger intact.
        if (kind == _sideKind && key == _sideFor)
        {
            if (kind == "quick") SyncQuick();
            return;
        }

        _sideKind = kind;
        _sideFor = key;
        _steppers = null;
        _qTotal = null;
        _qSub = null;
        _side.Content = kind switch
        {
            "quick" => BuildQuickCard(),
            "loaded" => BuildLoadedCard(),
            _ => null
        };
        _side.IsVisible = kind.Length > 0;
        if (kind == "quick") SyncQuick();
    }

    private Border BuildQuickCard()
    {
        // Each change is written to its AppSettings field through the delegate, inside
        // Session.UpdateQuick.
        ValueStepper Stepper(string id, string labelKey, ValueStepper.Kind stepKind, int min, int max, int value, bool off, Action<int> apply)
        {
            var stepper = new ValueStepper(id, L.T(labelKey), stepKind, min, max, value, off, true, true);
            stepper.ValueChanged += v => Session.UpdateQuick(() => apply(v));
            return stepper;
        }

        var w = Session.Workout;
        var stack = new VerticalStackLayout { Spacing = 14 };
        stack.Add(Ui.SectionTitle(L.T("QUICK_SETUP")));
        _qSub = Ui.Caption("");
        stack.Add(_qSub);

        // The order must match the values array in SyncQuick, which pairs steppers with workout
        // fields by index. The min/max arguments bound each field, for example Work 1–5999 and
        // Sets 1–20.
        _steppers = new[]
        {
            Stepper("Q_Prepare", "LBL_PREPARE", ValueStepper.Kind.Time, 0, 600, w.Prepare, true, v => AppSettings.QPrepare = v),
            Stepper("Q_Work", "LBL_WORK", ValueStepper.Kind.Time, 1, 5999, w.Work, false, v => AppSettings.QWork = v),
            Stepper("Q_Rest", "LBL_REST", ValueStepper.Kind.Time, 0, 5999, w.Rest, true, v => AppSettings.QRest = v),
            Stepper("Q_Rounds", "LBL_ROUNDS", ValueStepper.Kind.Count, 1, 99, w.Rounds, false, v => AppSettings.QRounds = v),
            Stepper("Q_Sets", "LBL_SETS", ValueStepper.Kind.Count, 1, 20, w.Sets, false, v => AppSettings.QSets = v),
            Stepper("Q_SetRest", "LBL_SETREST", ValueStepper.Kind.Time, 0, 3600, w.SetRest, true, v => AppSettings.QSetRest = v),
            Stepper("Q_Cool", "LBL_COOLDOWN", ValueStepper.Kind.Time, 0, 3600, w.Cooldown, true, v => AppSettings.QCool = v)
        };

        var flex = new FlexLayout
        {
            Wrap = FlexWrap.Wrap, Direction = FlexDirection.Row,
            AlignItems = FlexAlignItems.End, AlignContent = FlexAlignContent.End
        };
        foreach (var stepper in _steppers)
            flex.Add(stepper);
        stack.Add(flex);

        _qTotal = new Label
        {
            AutomationId = "Q_Total",
            FontSize = 17, FontAttributes = FontAttributes.Bold,
            TextColor = Theme.Text, VerticalTextAlignment = TextAlignment.Center
        };
        var save = Ui.Secondary("Q_Save", L.T("SAVE_AS_WORKOUT"), Glyphs.Save, 40);
        save.Clicked += (_, _) => SaveQuickAsWorkout();

        var footer = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 12 };
        footer.Add(_qTotal, 0, 0);
        footer.Add(save, 1, 0);
        stack.Add(footer);

        var card = Ui.Card(stack, 20, null, 16);
        // Re-flows the steppers whenever the card resizes, using the card width minus 42.
        card.SizeChanged += (_, _) => LayoutSteppers(flex, card.Width - 42);
        return card;
    }

    /// <summary>
    /// Fits as many columns of at least 178 as the width allows, at least one. Example: inner 560
    /// gives floor(560/178) = 3 columns and width floor(560/3 − 10) = 176. Inner 150 gives 1 column
    /// of width 140.
    /// </summary>
    private static void LayoutSteppers(FlexLayout flex, double inner)
    {
        if (inner <= 0) return;
        int columns = Math.Max(1, (int)Math.Floor(inner / 178));
        double width = Math.Floor(inner / columns - 10);
        foreach (var view in flex.Children.OfType<View>())
        {
            // The 0.5 tolerance keeps tiny rounding differences from re-setting WidthRequest and
            // triggering another layout pass.
            if (Math.Abs(view.WidthRequest - width) > 0.5) view.WidthRequest = width;
            view.Margin = new Thickness(0, 0, 5, 5);
        }
    }

    private void SyncQuick()
    {
        // Null whenever the side card is not the quick card, so this is the guard for every other
        // state.
        if (_steppers == null) return;
        var w = Session.Workout;
        int[] values = { w.Prepare, w.Work, w.Rest, w.Rounds, w.Sets, w.SetRest, w.Cooldown };
        for (int i = 0; i < _steppers.Length; i++)
        {
            // Only differing values are pushed, so steppers that already match are left alone.
            if (_steppers[i].Value != values[i]) _steppers[i].SetValue(values[i]);
        }
        if (_qTotal != null)
            _qTotal.Text = L.F("TOTAL_FMT", Fmt.Clock((int)Math.Round(Session.Engine.TotalLength)));
        if (_qSub != null)
            _qSub.Text = Session.IsQuick ? L.T("QUICK_SETUP_HINT") : L.F("QUICK_FROM_TEMPLATE_FMT", w.Name);
    }

    private void SaveQuickAsWorkout()
    {
        // Copies the workout, turns it into a simple one with no blocks, and opens the editor with
        // the second argument true. A pure quick session also gets the default name.
        var w = Session.Workout.Clone(true);
        w.Kind = WorkoutKind.Simple;
        w.Blocks = new List<Block>();
        if (Session.IsQuick) w.Name = L.T("DEFAULT_WORKOUT_NAME");
        _host.OpenEditor(w, true);
    }

    private Border BuildLoadedCard()
    {
        var w = Session.Workout;
        var stack = new VerticalStackLayout { Spacing = 10 };
        // The caption checks template first, then own, and falls back to the unsaved label.
        stack.Add(Ui.Caption(Session.IsTemplate ? L.T("LOADED_TEMPLATE") : Session.IsOwn ? L.T("LOADED_OWN") : L.T("LOADED_UNSAVED")));
        stack.Add(Ui.Text(w.Name, 20, Theme.Text, FontAttributes.Bold));
        stack.Add(Ui.Caption(WorkoutText.Summary(w)));
        stack.Add(Ui.Text(L.F("TOTAL_FMT", Fmt.Clock(WorkoutText.TotalSeconds(w))), 15, Theme.TextDim, FontAttributes.None));

        if (w.Kind == WorkoutKind.Custom)
        {
            var list = new VerticalStackLayout { Spacing = 4, Margin = new Thickness(0, 6, 0, 0) };
            // Custom workouts list items flattened across all blocks. Only the first 8 get a row;
            // with 11 items, 8 rows appear plus a caption for the remaining 3.
            var items = w.Blocks.SelectMany(b => b.Items).ToList();
            foreach (var item in items.Take(8))
            {
                var row = new Grid
                {
                    ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                    ColumnSpacing = 10
                };
                // Work items get the work colour; every other kind is shown with the rest colour.
                row.Add(new BoxView
                {
                    WidthRequest = 8, HeightRequest = 8, CornerRadius = 4,
                    VerticalOptions = LayoutOptions.Center,
                    Color = Theme.PhaseColor(item.Kind == StepKind.Work ? StepKind.Work : StepKind.Rest)
                }, 0, 0);
                // Blank or whitespace names fall back to the generic work or rest label, chosen
                // with the same work/other split as the dot.
                row.Add(Ui.Text(string.IsNullOrWhiteSpace(item.Name) ? L.T(item.Kind == StepKind.Work ? "NAME_WORK" : "NAME_REST") : item.Name, 14, Theme.Text, FontAttributes.None), 1, 0);
                row.Add(new Label { Text = Fmt.Clock(item.Seconds), FontFamily = Ui.NumberFont, FontSize = 14, TextColor = Theme.TextDim }, 2, 0);
                list.Add(row);
            }
            if (items.Count > 8)
                list.Add(Ui.Caption(L.P("N_MORE_INTERVALS", items.Count - 8)));
            stack.Add(list);
        }

        var actions = new FlexLayout { Wrap = FlexWrap.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        var edit = Ui.Secondary("Tm_EditLoaded", L.T(Session.IsOwn ? "EDIT_WORKOUT" : "CUSTOMIZE"), Glyphs.Edit, 40);
        edit.Margin = new Thickness(0, 0, 10, 10);
        edit.Clicked += (_, _) => EditLoaded();
        var useQuick = Ui.Subtle("Tm_UseQuick", L.T("USE_QUICK_TIMER"), Glyphs.Stopwatch, 40);
        useQuick.Margin = new Thickness(0, 0, 10, 10);
        useQuick.Clicked += (_, _) => Session.LoadQuick();
        actions.Add(edit);
        actions.Add(useQuick);
        stack.Add(actions);

        return Ui.Card(stack, 20, null, 16);
    }

    private void EditLoaded()
    {
        // An own workout that still exists in the library is edited through a Clone(false) copy of
        // the library entry, with false passed to the editor. If it is not found, or the session
        // is not own, the session workout is copied with Clone(true) and opened with true.
        if (Session.IsOwn)
        {
            var own = WorkoutLibrary.Find(Session.Key);
            if (own != null)
            {
                _host.OpenEditor(own.Clone(false), false);
                return;
            }
        }
        _host.OpenEditor(Session.Workout.Clone(true), true);
    }

    /// <summary>
    /// Called on every tick and state change. Each assignment either goes through Set or checks for
    /// a change first, so unchanged values are not rewritten.
    /// </summary>
    public void UpdateLive()
    {
        var engine = Session.Engine;
        var step = engine.Current;
        // Colour choice: success once finished, the current step's phase colour while a step
        // exists, otherwise the general accent.
        Color accent = engine.IsFinished ? Theme.Success : step != null ? Theme.PhaseColor(step.Kind) : Theme.Accent;

        Set(_workout, L.F("WORKOUT_HEADER_FMT", Session.Workout.Name, Fmt.Clock((int)Math.Round(engine.TotalLength))));
        Set(_phase, engine.IsFinished ? L.T("PHASE_DONE") : step != null ? WorkoutText.PhaseTitle(step) : "");
        Set(_time, engine.IsFinished ? Fmt.Clock(0) : Fmt.Clock(engine.RemainingShown));
        Set(_round, step != null ? WorkoutText.RoundText(step, Session.Workout) : "");

        var nextStep = engine.NextStep;
        string nextText = engine.IsFinished
            ? L.T("WORKOUT_COMPLETE")
            : nextStep != null
                ? L.F("NEXT_FMT", WorkoutText.PhaseName(nextStep), Fmt.Clock(nextStep.Seconds))
                : L.T("LAST_INTERVAL");
        // The next-interval button's accessible description is kept identical to this line, so it
        // is updated in the same step.
        if (_next.Text != nextText)
        {
            _next.Text = nextText;
            SemanticProperties.SetDescription(_nextButton, nextText);
        }

        Set(_total, L.F("ELAPSED_LEFT_FMT", Fmt.ClockFloor(engine.TotalDone), Fmt.ClockCeil(engine.TotalRemaining)));
        double progress = engine.TotalProgress;
        // Progress is only written after a change above 0.0005, which skips near-identical updates
        // between ticks.
        if (Math.Abs(_progress.Progress - progress) > 0.0005) _progress.Progress = progress;

        // A readable foreground is only computed with coloured backgrounds enabled and an
        // unfinished run on a current step. In every other case it is null and the theme colours
        // apply.
        Color? fg = AppSettings.ColorBackground && engine.HasStarted && !engine.IsFinished && step != null
            ? Theme.ReadableOn(Theme.RunningBackground(step.Kind, true))
            : null;
        ApplyForeground(fg);
        // Before the start, the phase label uses plain text colour; once started or finished, it
        // uses the accent.
        _phase.TextColor = fg ?? (engine.HasStarted || engine.IsFinished ? accent : Theme.Text);

        _ring.Accent = fg ?? accent;
        _ring.Track = fg?.WithAlpha(0.2f) ?? Color.FromArgb("#1FFFFFFF");
        // Fraction of the ring still to run: 0 when finished, full before any step, else 1 −
        // StepProgress. For example, 0.25 done leaves 0.75.
        _ring.Remaining = engine.IsFinished ? 0 : step == null ? 1 : 1 - engine.StepProgress;
        _ring.TotalProgress = progress;
        _ring.ShowHead = engine.HasStarted && !engine.IsFinished;
        _ringView.Invalidate();

        // "pause" while running, "resume" when started but halted and unfinished, and "start"
        // before the start or after finishing.
        string state = engine.IsRunning ? "pause" : engine.HasStarted && !engine.IsFinished ? "resume" : "start";
        if (state != _buttonState)
        {
            _buttonState = state;
            _startPause.Text = L.T(state == "pause" ? "PAUSE" : state == "resume" ? "RESUME" : "START");
            _startPause.ImageSource = Ui.Image(state == "pause" ? Glyphs.Pause : Glyphs.Play, Theme.OnAccent, 18);
        }

        // The side card should exist exactly while the engine has not started. A mismatch, such as
        // just pressing start while the quick card is shown, rebuilds or removes the card and
        // forces a relayout.
        if (!engine.HasStarted != (_sideKind.Length > 0))
        {
            UpdateSide();
            Relayout(true);
        }
    }

    private void ApplyForeground(Color? fg)
    {
        // Skips when the colour is unchanged after the first call. This avoids regenerating the
        // workout icon image on every tick.
        if (_fgApplied && Equals(fg, _fg)) return;
        _fgApplied = true;
        _fg = fg;
        _time.TextColor = fg ?? Theme.Text;
        _round.TextColor = fg ?? Theme.TextDim;
        _next.TextColor = fg ?? Theme.TextDim;
        _total.TextColor = fg ?? Theme.TextFaint;
        _workout.TextColor = fg ?? Theme.Text;
        _workout.ImageSource = Ui.Image(Glyphs.Library, fg ?? Theme.TextDim, 16);
        if (fg != null)
        {
            _progress.ProgressColor = fg;
            return;
        }
        // The explicit colour set in the branch above replaces the resource link, so it has to be
        // reattached when returning to theme colours.
        _progress.SetDynamicResource(ProgressBar.ProgressColorProperty, "AccentColor");
    }

    /// <summary>
    /// Assigns only on change so per-tick calls do not trigger needless text updates.
    /// </summary>
    private static void Set(Label l, string text)
    {
        if (l.Text != text) l.Text = text;
    }

    private static void Set(Button b, string text)
    {
        if (b.Text != text) b.Text = text;
    }

    /// <summary>
    /// Example: a 1200×800 view with a side card is wide, pad 24, sideW = clamp(456, 398, 440) =
    /// 440, colW = 1200 − 440 − 48 − 28 = 684, not stacked, reserved 158 + 60 + 36 = 254, ring =
    /// min(676, 546) = 546. A 500×900 view without a card has colW 472, which is stacked, so
    /// reserved is 310 and the ring is 464.
    /// </summary>
    private void Relayout(bool force = false)
    {
        double w = Width;
        double h = Height;
        if (w <= 0 || h <= 0) return;

        bool hasSide = _side.IsVisible && _side.Content != null;
        bool wide = hasSide && w >= 940;
        double pad = w < 600 ? 14 : 24;
        _body.Padding = new Thickness(pad, 6, pad, 24);

        double sideW = wide ? Math.Clamp(w * 0.38, 398, 440) : 0;
        double colW = wide ? w - sideW - pad * 2 - 28 : w - pad * 2;
        bool stacked = colW < 520;
        double controlsH = stacked ? 116 : 60;
        double reserved = 158 + controlsH + 36;
        double ringSize = Math.Min(colW - 8, h - reserved);
        ringSize = Math.Clamp(ringSize, 140, 1400);

        // The integer width is part of the key because the narrow branch sizes _side from Width,
        // so any width change must re-run ApplyColumns.
        string key = wide + "|" + hasSide + "|" + (int)w;
        if (force || key != _layoutKey)
        {
            _layoutKey = key;
            ApplyColumns(wide, sideW);
        }
        if (force || Math.Abs(ringSize - _ringSize) > 1)
            ApplyRing(ringSize, colW);
        // Always called; ApplyControls itself returns when the stacked state has not changed.
        ApplyControls(stacked);
    }

    private void ApplyColumns(bool wide, double sideW)
    {
        _body.ColumnDefinitions.Clear();
        _body.RowDefinitions.Clear();
        if (wide)
        {
            _body.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            _body.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(sideW)));
            Grid.SetColumn(_timerCol, 0);
            Grid.SetRow(_timerCol, 0);
            Grid.SetColumn(_side, 1);
            Grid.SetRow(_side, 0);
            _side.VerticalOptions = LayoutOptions.Start;
            // Undoes the narrow branch's width cap and fixed width; -1 restores automatic sizing.
            _side.MaximumWidthRequest = double.PositiveInfinity;
            _side.WidthRequest = -1;
            _side.HorizontalOptions = LayoutOptions.Fill;
        }
        else
        {
            _body.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            _body.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            _body.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Grid.SetColumn(_timerCol, 0);
            Grid.SetRow(_timerCol, 0);
            Grid.SetColumn(_side, 0);
            Grid.SetRow(_side, 1);
            _side.MaximumWidthRequest = 760;
            _side.HorizontalOptions = LayoutOptions.Center;
            // Width minus body padding, capped at 760 and never negative.
            _side.WidthRequest = Math.Max(0, Math.Min(760, Width - _body.Padding.HorizontalThickness));
        }
    }

    private void ApplyRing(double size, double colW)
    {
        _ringSize = size;
        _ringBox.WidthRequest = size;
        _ringBox.HeightRequest = size;
        // Longer clocks get a smaller factor. A 400 ring gives a time font of 102 for 4 characters
        // and 66 for 7, never below 30.
        double timeFactor = _timeChars >= 7 ? 0.165 : _timeChars >= 5 ? 0.215 : 0.255;
        _time.FontSize = Math.Max(30, size * timeFactor);
        _phase.FontSize = Math.Clamp(size * 0.066, 13, 46);
        _phase.MaximumWidthRequest = size * 0.72;
        _round.FontSize = Math.Clamp(size * 0.044, 11, 26);
        _round.MaximumWidthRequest = size * 0.74;
        // The bar is as wide as the ring but at least 220, and never wider than the column.
        _progress.WidthRequest = Math.Min(Math.Max(size, 220), colW);
    }

    private void ApplyControls(bool stacked)
    {
        if (stacked == _stackedControls) return;
        _stackedControls = stacked;

        // A view can only have one parent, so start/pause is detached from whichever row holds it
        // before being moved.
        if (_startPause.Parent is Layout parent)
            parent.Remove(_startPause);

        // Start/pause is already detached here, so only the side buttons are resized. Corner
        // radius is half the height: 22 for 44 and 24 for 48.
        double size = stacked ? 44 : 48;
        foreach (var b in _smallControls.Children.OfType<Button>())
        {
            b.HeightRequest = size;
            b.CornerRadius = (int)(size / 2);
            // Only buttons with a positive WidthRequest are kept square; the ±10 s text buttons
            // keep their own width.
            if (b.WidthRequest > 0) b.WidthRequest = size;
        }
        _smallControls.Spacing = stacked ? 8 : 10;

        if (stacked)
        {
            // Stacked: start/pause goes above the small row as a line of its own.
            _controls.Insert(0, _startPause);
            return;
        }
        // Index 2 puts it back between the minus and plus buttons, restoring the constructor's
        // order.
        _smallControls.Insert(2, _startPause);
    }
}
