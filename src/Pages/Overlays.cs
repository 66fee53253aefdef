/*
 * Builds the app's overlay views: a compact timer view that mirrors the shared Session engine, a
 * centered modal card base, and the Pro offer sheet built on that base. MiniView reads
 * Session.Engine each time Update is called and rewrites text only when it changed, while its
 * buttons send Toggle and Next straight back to Session. OverlayBase starts hidden, sizes its card
 * from its own bounds or its parent's, and appears through Ui.ShowAnimated. ProSheet must be given
 * a ProRequest through Open before it shows; Refresh then derives every label and visibility from
 * ProManager.IsPro and that request, and the purchase, restore and key paths call Refresh again
 * after Pro status may have changed.
 */
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Media;
using Tempo.Engine;
using Tempo.Services;

namespace Tempo.Pages;

/// <summary>Why we are asking to start Pro.</summary>
public sealed class ProRequest
{
    /// <summary>
    /// An empty ReasonKey hides the reason line in ProSheet.Refresh.
    /// </summary>
    public ProRequest(string reasonKey) { ReasonKey = reasonKey; }
    public string ReasonKey { get; }
    /// <summary>When set, show "Start this workout ... anyway".</summary>
    public Action? StartUnsaved { get; init; }
}

/// <summary>Minimal floating timer window.</summary>
public sealed class MiniView : ContentView
{
    private readonly Label _phase, _time, _round;
    private readonly Button _startPause;
    private readonly ProgressBar _progress;
    private readonly Grid _root;
    private Color? _fg;           // nil = use Theme.Text / Theme.TextDim / Accent
    private bool _fgApplied;      // so the first frame sets them even when _fg == null

    /// <summary>
    /// The exit callback is only invoked by the exit button; the view never hides or removes
    /// itself.
    /// </summary>
    public MiniView(Action exit)
    {
        _phase = new Label { AutomationId = "Mini_Phase", FontSize = 15, FontAttributes = FontAttributes.Bold, TextColor = Theme.Text, LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 1, CharacterSpacing = 1.0, VerticalTextAlignment = TextAlignment.Center };
        _round = new Label { AutomationId = "Mini_Round", FontSize = 12.5, TextColor = Theme.TextDim, LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 1, VerticalTextAlignment = TextAlignment.Center };
        _time = new Label
        {
            AutomationId = "Mini_Time", FontFamily = Ui.NumberFont, FontSize = 64, TextColor = Theme.Text,
            HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center,
            FlowDirection = FlowDirection.LeftToRight, LineBreakMode = LineBreakMode.NoWrap,
        };
        _progress = new ProgressBar { HeightRequest = 4 };
        // Bound as a dynamic resource so accent changes follow; Update swaps this for a fixed
        // color while a readable foreground is needed, and re-binds it afterwards.
        _progress.SetDynamicResource(ProgressBar.ProgressColorProperty, "AccentColor");

        _startPause = new Button
        {
            AutomationId = "Mini_StartPause",
            HeightRequest = 40, CornerRadius = 20, FontSize = 15, FontAttributes = FontAttributes.Bold,
            TextColor = Theme.OnAccent, Padding = new Thickness(18, 0), BorderWidth = 0, HorizontalOptions = LayoutOptions.Fill,
            ContentLayout = new Button.ButtonContentLayout(Button.ButtonContentLayout.ImagePosition.Left, 8),
        };
        _startPause.SetDynamicResource(Button.BackgroundColorProperty, "AccentColor");
        // The handlers only act on Session; the labels and button text change on the next Update
        // call, not here.
        _startPause.Clicked += (_, _) => Session.Toggle();
        var nextMini = Ui.Icon("Mini_Next", Glyphs.Next, L.T("NEXT_INTERVAL"), 40, 15, filled: false);
        nextMini.Clicked += (_, _) => Session.Next();
        var exitButton = Ui.Icon("Mini_Exit", Glyphs.BackToWindow, L.T("MINI_EXIT"), 40, 15, filled: false);
        exitButton.Clicked += (_, _) => exit();

        // The star column lets a long phase title tail-truncate while the round text keeps its
        // natural width.
        var header = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 8 };
        header.Add(_phase, 0); header.Add(_round, 1);
        // Fixed left-to-right so the button order stays the same in right-to-left layouts.
        var buttons = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 8,
            FlowDirection = FlowDirection.LeftToRight,
        };
        buttons.Add(_startPause, 0); buttons.Add(nextMini, 1); buttons.Add(exitButton, 2);

        // Row 1 is the only star row, so the time label takes all leftover height.
        _root = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
            RowSpacing = 6,
            Padding = new Thickness(14, 10, 14, 12),
        };
        _root.Add(header, 0, 0);
        _root.Add(_time, 0, 1);
        _root.Add(_progress, 0, 2);
        _root.Add(buttons, 0, 3);
        Content = _root;

        SizeChanged += (_, _) =>
        {
            // Example: Height 300 gives (300 - 120) * 0.9 = 162, clamped down to 140; Height 150
            // gives 27, raised to 34. Zero or negative heights leave the font unchanged.
            if (Height > 0) _time.FontSize = Math.Clamp((Height - 120) * 0.9, 34, 140);
        };

        // Fills the view once so it is not blank before the first external Update.
        Update();
    }

    /// <summary>
    /// Last applied button state; the empty start value matches none of "pause", "resume" or
    /// "start", so the first Update always sets text and icon.
    /// </summary>
    private string _state = "";

    public void FocusDefault() => _startPause.Focus();

    public void Update()
    {
        var engine = Session.Engine;
        var cur = engine.Current;
        // Finished wins over everything; before a current interval exists the accent is used.
        var phaseColor = engine.IsFinished ? Theme.Success
                            : cur != null ? Theme.PhaseColor(cur.Kind)
                            : Theme.Accent;

        // The window is too small to carry a full timer, so it earns the color:
        // in Color mode it takes the current phase's tint.
        var running = engine.HasStarted && cur != null && !engine.IsFinished;
        // The tinted background is only used while an interval is actually running;
        // paused-before-start, idle and finished all use Theme.Bg.
        var windowBackground = running ? Theme.RunningBackground(cur!.Kind, AppSettings.ColorBackground) : Theme.Bg;
        // Null means the theme's own text colors; a readable color is picked only when the
        // background is the phase tint.
        Color? fgColor = running && AppSettings.ColorBackground ? Theme.ReadableOn(windowBackground) : null;

        var phaseText = engine.IsFinished ? L.T("PHASE_DONE") : cur != null ? WorkoutText.PhaseTitle(cur) : "";
        if (_phase.Text != phaseText) _phase.Text = phaseText;
        _phase.TextColor = fgColor ?? phaseColor;
        // A finished workout shows zero rather than whatever RemainingShown holds.
        var timeText = engine.IsFinished ? Fmt.Clock(0) : Fmt.Clock(engine.RemainingShown);
        if (_time.Text != timeText) _time.Text = timeText;
        var roundText = cur != null ? WorkoutText.RoundText(cur, Session.Workout) : "";
        if (_round.Text != roundText) _round.Text = roundText;
        _progress.Progress = engine.TotalProgress;
        BackgroundColor = windowBackground;
        // Foreground colors are reapplied only when they change; _fgApplied forces the first pass
        // even when both colors are null.
        if (!_fgApplied || !Equals(fgColor, _fg))
        {
            _fgApplied = true;
            _fg = fgColor;
            _time.TextColor = fgColor ?? Theme.Text;
            _round.TextColor = fgColor ?? Theme.TextDim;
            // Setting ProgressColor directly replaces the dynamic binding, so the null branch must
            // re-bind it to get accent tracking back.
            if (fgColor != null) _progress.ProgressColor = fgColor;
            else _progress.SetDynamicResource(ProgressBar.ProgressColorProperty, "AccentColor");
        }

        // Running gives "pause"; started, unfinished and not running gives "resume"; everything
        // else, including a finished workout, gives "start".
        var state = engine.IsRunning ? "pause" : engine.HasStarted && !engine.IsFinished ? "resume" : "start";
        // Everything above runs on every call, but the button text and icon change only on a state
        // transition.
        if (state == _state) return;
        _state = state;
        _startPause.Text = L.T(state == "pause" ? "PAUSE" : state == "resume" ? "RESUME" : "START");
        _startPause.ImageSource = Ui.Image(state == "pause" ? Glyphs.Pause : Glyphs.Play, Theme.OnAccent, 15);
    }
}

/// <summary>Centered card used by confirmations and Pro.</summary>
public abstract class OverlayBase : ContentView
{
    /// <summary>
    /// Exposed to subclasses; SizeCard writes its width and maximum height.
    /// </summary>
    protected readonly Border Card;
    private readonly double _maxWidth;
    protected OverlayBase(View content, double maxWidth)
    {
        _maxWidth = maxWidth;
        // Stays hidden until a subclass calls Show.
        IsVisible = false;
        BackgroundColor = Theme.Scrim;
        Card = new Border
        {
            Content = new ScrollView { Content = content },
            BackgroundColor = Theme.Surface,
            Stroke = new SolidColorBrush(Theme.Stroke),
            StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 20 },
            HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center,
        };
        var layer = new Grid();
        layer.Children.Add(Card);
        Content = layer;
        SizeChanged += (_, _) => SizeCard();
    }

    private void SizeCard()
    {
        // Size from our own bounds, falling back to the parent's until we are laid out.
        var availableWidth = Width > 0 ? Width : (Parent as VisualElement)?.Width ?? 0;
        var availableHeight = Height > 0 ? Height : (Parent as VisualElement)?.Height ?? 0;
        // Nothing to size against yet; the next SizeChanged or Show call retries.
        if (availableWidth <= 0 || availableHeight <= 0)
        {
            return;
        }

        // Example: width 400 gives margin 8 and card width max(260, min(560, 384)) = 384; width
        // 1000 gives margin 24 and min(560, 952) = 560. Width 250 yields 234, raised to 260, so
        // the card can exceed the space.
        var margin = availableWidth < 520 ? 8 : 24;
        Card.WidthRequest = Math.Max(260, Math.Min(_maxWidth, availableWidth - margin * 2));
        Card.MaximumHeightRequest = Math.Max(200, availableHeight - margin * 2);
    }

    /// <summary>
    /// Sizing first makes the card appear at its final size instead of resizing mid-animation.
    /// </summary>
    protected void Show() { SizeCard(); Ui.ShowAnimated(this, Card); }
    /// <summary>
    /// Only hides the overlay; fields and the last request stay as they were.
    /// </summary>
    public virtual void Close() => IsVisible = false;
    public abstract void FocusDefault();
}

/// <summary>Pro offer: explains what it adds, offers the purchase and a license key,
/// and, when given one, lets you start the workout you came for.</summary>
public sealed class ProSheet : OverlayBase
{
    private readonly Label _title, _reason, _price, _status, _intro;
    private readonly Button _subscribe, _restore, _startUnsaved, _close;
    private readonly Entry _keyEntry;
    private readonly Button _activate;
    private readonly Label _keyLabel;
    private bool _busy;

    /// <summary>
    /// The public constructor creates the stack so the private one can hand the same stack to the
    /// base card and then fill it.
    /// </summary>
    public ProSheet() : this(new VerticalStackLayout()) { }

    /// <summary>
    /// Placeholder until Open; its empty key keeps the reason line hidden.
    /// </summary>
    private ProRequest _req = new("");

    private ProSheet(VerticalStackLayout s) : base(s, 560)
    {
        s.Spacing = 14; s.Padding = new Thickness(28, 26, 28, 24);

        var emblem = new Border
        {
            WidthRequest = 52, HeightRequest = 52, StrokeThickness = 0, StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 26 },
            HorizontalOptions = LayoutOptions.Start,
            Content = Ui.Glyph(Glyphs.StarFill, 22, Theme.OnAccent),
        };
        emblem.SetDynamicResource(BackgroundColorProperty, "AccentColor");

        _title = Ui.Text("", 24, Theme.Text, FontAttributes.Bold);
        _title.AutomationId = "Pro_Title";
        _reason = Ui.Text("", 15, Theme.Text);
        _reason.AutomationId = "Pro_Reason";
        _reason.SetDynamicResource(Label.TextColorProperty, "AccentColor");
        _intro = Ui.Caption(L.T("PRO_INTRO"));

        // What you get, one line each - an offer should be specific, not just "Pro".
        var features = new VerticalStackLayout { Spacing = 10, Margin = new Thickness(0, 4) };
        // Each key becomes one row with an accent check mark and its text.
        string[] feats = ["PRO_F1", "PRO_F2", "PRO_F3", "PRO_F4", "PRO_F5", "PRO_F6"];
        foreach (var key in feats)
        {
            var row = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 12 };
            var mark = Ui.Glyph(Glyphs.Check, 14);
            mark.SetDynamicResource(Label.TextColorProperty, "AccentColor");
            mark.VerticalOptions = LayoutOptions.Start; mark.Margin = new Thickness(0, 2, 0, 0);
            row.Add(mark, 0);
            row.Add(Ui.Text(L.T(key), 15, Theme.Text), 1);
            features.Add(row);
        }

        _price = Ui.Text("", 14, Theme.TextDim);
        _price.AutomationId = "Pro_Price";
        _status = Ui.Text("", 14, Theme.Text);
        _status.AutomationId = "Pro_Status";
        _status.IsVisible = false;

        _subscribe = Ui.Primary("Pro_Subscribe", L.T("SUBSCRIBE"), Glyphs.Star, 46);
        _subscribe.HorizontalOptions = LayoutOptions.Fill;
        _subscribe.Clicked += async (_, _) => await SubscribeAsync();
        _restore = Ui.Secondary("Pro_Restore", L.T("RESTORE_PURCHASE"), Glyphs.Refresh, 40);
        _restore.Clicked += async (_, _) => await RestoreAsync();
        _startUnsaved = Ui.Secondary("Pro_StartUnsaved", L.T("START_WITHOUT_SAVING"), Glyphs.Play, 40);
        // The callback is read before Close and run after it, so the sheet is already hidden when
        // the workout starts.
        _startUnsaved.Clicked += (_, _) => { var act = _req.StartUnsaved; Close(); act?.Invoke(); };
        _close = Ui.Subtle("Pro_Close", L.T("CLOSE"), null, 40);
        _close.Clicked += (_, _) => Close();

        // The subscribe button is relabeled for the web purchase, and the restore button starts
        // hidden; Refresh never changes its visibility.
        _subscribe.Text = L.T("PRO_BUY_WEB");
        _restore.IsVisible = false;

        // License-key fallback.
        _keyLabel = Ui.Caption(L.T("PRO_KEY_TITLE"));
        _keyEntry = new Entry
        {
            AutomationId = "Pro_Key", FontSize = 14, TextColor = Theme.Text, PlaceholderColor = Theme.TextFaint,
            BackgroundColor = Theme.Surface2, Placeholder = "BPL1-…", HeightRequest = 40,
            IsSpellCheckEnabled = false, IsTextPredictionEnabled = false,
        };
        _activate = Ui.Secondary("Pro_Activate", L.T("PRO_KEY_ACTIVATE"), Glyphs.Check, 40);
        _activate.HorizontalOptions = LayoutOptions.Fill;
        _activate.Clicked += (_, _) =>
        {
            // On success Refresh hides the key controls and the sheet closes after 1.2 seconds so
            // the thanks message can be read; on failure the sheet stays open with the error.
            var good = ProManager.ActivateKey(_keyEntry.Text);
            ShowStatus(L.T(good ? "PRO_THANKS" : "PRO_KEY_BAD"));
            if (good)
            {
                Refresh();
                Dispatcher.DispatchDelayed(TimeSpan.FromSeconds(1.2), Close);
            }
        };

        // Close stays at the bottom so the offer can be declined.
        var deal = new FlexLayout { Wrap = FlexWrap.Wrap, AlignItems = FlexAlignItems.Center };
        foreach (var b in new[] { _restore, _startUnsaved, _close })
        {
            b.Margin = new Thickness(0, 0, 10, 8);
            deal.Add(b);
        }

        s.Add(emblem);
        s.Add(_title);
        s.Add(_reason);
        s.Add(_intro);
        s.Add(features);
        s.Add(_price);
        s.Add(_status);
        s.Add(_subscribe);
        s.Add(_keyLabel);
        s.Add(_keyEntry);
        s.Add(_activate);
        s.Add(deal);
    }

    /// <summary>
    /// Order matters: the request must be stored before Refresh reads it, and the old status is
    /// cleared so a previous message does not carry over.
    /// </summary>
    public void Open(ProRequest req)
    {
        _req = req;
        _status.IsVisible = false;
        Refresh();
        Show();
    }

    /// <summary>
    /// Close gets focus so the default action declines the offer.
    /// </summary>
    public override void FocusDefault() => _close.Focus();

    public void Refresh()
    {
        var pro = ProManager.IsPro;
        _title.Text = L.T(pro ? "PRO_ACTIVE_TITLE" : "PRO_TITLE");
        _reason.Text = _req.ReasonKey.Length > 0 ? L.T(_req.ReasonKey) : "";
        _reason.IsVisible = !pro && _req.ReasonKey.Length > 0;
        _intro.Text = L.T(pro ? "PRO_ACTIVE_INTRO" : "PRO_INTRO");
        _price.Text = L.F("PRO_WEB_PRICE_FMT", WebLicense.Price);
        // Key entry controls are shown only while Pro is not active.
        _keyLabel.IsVisible = _keyEntry.IsVisible = _activate.IsVisible = !pro;
        _price.IsVisible = !pro;
        _subscribe.IsVisible = !pro;
        // The start-anyway button needs both a non-Pro user and a callback in the request.
        _startUnsaved.IsVisible = !pro && _req.StartUnsaved != null;
    }

    /// <summary>
    /// _busy is shared with RestoreAsync, so only one store call runs at a time, though only the
    /// pressed button is disabled.
    /// </summary>
    private async Task SubscribeAsync()
    {
        if (_busy) return;
        _busy = true;
        _subscribe.IsEnabled = false;
        // The finally block re-enables the button and clears _busy even if the purchase call
        // throws.
        try
        {
            var (ok, error) = await ProManager.PurchaseAsync();
            // Pro becoming active counts as success even when the purchase reports failure;
            // otherwise the returned error text is shown as is.
            ShowStatus(ok || ProManager.IsPro ? L.T("PRO_THANKS") : error);
            Refresh();
        }
        finally { _busy = false; _subscribe.IsEnabled = true; }
    }

    private async Task RestoreAsync()
    {
        if (_busy) return;
        _busy = true;
        _restore.IsEnabled = false;
        try
        {
            // The result only chooses the message; Refresh reads the actual Pro state.
            var ok = await ProManager.RestoreAsync();
            ShowStatus(L.T(ok ? "RESTORE_OK" : "RESTORE_NONE"));
            Refresh();
        }
        finally { _busy = false; _restore.IsEnabled = true; }
    }

    /// <summary>
    /// The status stays visible until the next Open hides it.
    /// </summary>
    private void ShowStatus(string text)
    {
        _status.Text = text;
        _status.IsVisible = true;
    }
}
