using Microsoft.Maui.Controls.Shapes;
using Tempo.Services;

namespace Tempo.Pages;

/// <summary>Shared control builders — one place for how the app looks and responds.</summary>
public static class Ui
{
    public const string IconFont = "Segoe MDL2 Assets";

    /// On Windows the numbers use Bahnschrift, a narrow sans made for readouts;
    /// other platforms keep their default font.
    public static string? NumberFont => Microsoft.Maui.Devices.DeviceInfo.Current.Platform == Microsoft.Maui.Devices.DevicePlatform.WinUI
        ? "Bahnschrift" : null;

    public static Label Text(string text, double size = 14, Color? color = null,
                             FontAttributes attrs = FontAttributes.None) =>
        new()
        {
            Text = text,
            FontSize = size,
            TextColor = color ?? Theme.Text,
            FontAttributes = attrs,
            LineBreakMode = LineBreakMode.WordWrap
        };

    public static Label PageTitle(string text) => Text(text, 28, Theme.Text, FontAttributes.Bold);
    public static Label SectionTitle(string text) => Text(text, 17, Theme.Text, FontAttributes.Bold);
    public static Label Caption(string text) => Text(text, 13, Theme.TextDim);

    public static Label Glyph(string glyph, double size, Color? color = null) => new()
    {
        Text = glyph,
        FontFamily = IconFont,
        FontSize = size,
        TextColor = color ?? Theme.Text,
        HorizontalTextAlignment = TextAlignment.Center,
        VerticalTextAlignment = TextAlignment.Center
    };

    // ---------------------------------------------------------------- Buttons

    private static Button Base(string id, string text, double height) => new()
    {
        AutomationId = id,
        Text = text,
        FontSize = 14,
        HeightRequest = height,
        MinimumWidthRequest = height,
        CornerRadius = (int)Math.Round(height / 2.6),
        Padding = new Thickness(16, 0),
        BorderWidth = 0,
    };

    public static Button Primary(string id, string text, string? glyph = null, double height = 40)
    {
        var b = Base(id, text, height);
        // A dynamic resource lets the accent follow changes to AccentColor at run time, unlike the
        // fixed colours used elsewhere.
        b.SetDynamicResource(VisualElement.BackgroundColorProperty, "AccentColor");
        b.TextColor = Theme.OnAccent;
        b.FontAttributes = FontAttributes.Bold;
        if (glyph is not null)
        {
            b.ImageSource = Image(glyph, Theme.OnAccent);
            b.ContentLayout = new Button.ButtonContentLayout(Button.ButtonContentLayout.ImagePosition.Left, 8);
        }
        return b;
    }

    public static Button Secondary(string id, string text, string? glyph = null, double height = 40)
    {
        var b = Base(id, text, height);
        b.BackgroundColor = Theme.Surface3;
        b.TextColor = Theme.Text;
        if (glyph is not null)
        {
            b.ImageSource = Image(glyph, Theme.Text);
            b.ContentLayout = new Button.ButtonContentLayout(Button.ButtonContentLayout.ImagePosition.Left, 8);
        }
        return b;
    }

    public static Button Subtle(string id, string text, string? glyph = null, double height = 36)
    {
        var b = Base(id, text, height);
        b.BackgroundColor = Colors.Transparent;
        b.TextColor = Theme.TextDim;
        b.Padding = new Thickness(10, 0);
        if (glyph is not null)
        {
            b.ImageSource = Image(glyph, Theme.TextDim);
            b.ContentLayout = new Button.ButtonContentLayout(Button.ButtonContentLayout.ImagePosition.Left, 6);
        }
        return b;
    }

    public static Button Danger(string id, string text, double height = 40)
    {
        var b = Base(id, text, height);
        b.BackgroundColor = Theme.Danger;
        b.TextColor = Colors.White;
        b.FontAttributes = FontAttributes.Bold;
        return b;
    }

    /// Circular icon button — used for preset steppers and reset.
    public static Button Icon(string id, string glyph, string description, double size = 40, double glyphSize = 16, bool filled = true)
    {
        var b = new Button
        {
            AutomationId = id,
            Text = glyph,
            FontFamily = IconFont,
            FontSize = glyphSize,
            WidthRequest = size,
            HeightRequest = size,
            MinimumWidthRequest = size,
            MinimumHeightRequest = size,
            CornerRadius = (int)(size / 2),
            Padding = 0,
            BorderWidth = 0,
            BackgroundColor = filled ? Theme.Surface3 : Colors.Transparent,
            TextColor = Theme.Text,
        };
        Describe(b, description);
        return b;
    }

    /// Accessibility name + tooltip so every glyph-only control is screen-reader and
    /// automation-friendly.
    public static void Describe(View v, string description)
    {
        SemanticProperties.SetDescription(v, description);
        ToolTipProperties.SetText(v, description);
    }

    /// Selectable pill chip; the caller updates state via SetChip.
    public static Button Chip(string id, string text, bool selected, double height = 34)
    {
        var b = new Button
        {
            AutomationId = id,
            Text = text,
            FontSize = 13,
            HeightRequest = height,
            MinimumHeightRequest = height,
            CornerRadius = (int)(height / 2),
            Padding = new Thickness(14, 0),
            BorderWidth = 1,
        };
        SetChip(b, selected);
        return b;
    }

    public static void SetChip(Button b, bool selected)
    {
        // Every styled property is set in both branches, so calling SetChip again fully replaces
        // the previous state.
        if (selected)
        {
            b.BackgroundColor = Theme.Accent;
            b.BorderColor = Theme.Accent;
            b.TextColor = Theme.OnAccent;
            b.FontAttributes = FontAttributes.Bold;
        }
        else
        {
            b.BackgroundColor = Theme.Surface2;
            b.BorderColor = Theme.Stroke;
            b.TextColor = Theme.Text;
            b.FontAttributes = FontAttributes.None;
        }
    }

    /// Single vector source for FontImageSource-backed button icons, keeping the
    /// icon colour explicit.
    public static FontImageSource Image(string glyph, Color color, double size = 15) => new()
    {
        Glyph = glyph,
        FontFamily = IconFont,
        Color = color,
        Size = size
    };

    // ---------------------------------------------------------------- Card / divider

    /// Raised card surface with a single hairline border (no drop shadow).
    public static Border Card(View content, double padding = 20, Color? background = null, double radius = 16)
    {
        return new Border
        {
            Content = content,
            Padding = new Thickness(padding),
            BackgroundColor = background ?? Theme.Surface,
            Stroke = new SolidColorBrush(Theme.Stroke),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = radius },
        };
    }

    // ---------------------------------------------------------------- PRO marking

    /// The small "PRO" badge. Non-interactive and sized to its own text, so nothing
    /// stretches when it overlays another control.
    public static Border ProChip(double size = 10)
    {
        var chip = new Border
        {
            Padding = new Thickness(6, 1),
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            InputTransparent = true,
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Center,
            Content = new Label
            {
                Text = L.T("PRO_CHIP"),
                FontSize = size,
                FontAttributes = FontAttributes.Bold,
                TextColor = Theme.OnAccent,
                VerticalTextAlignment = TextAlignment.Center,
            },
        };
        // Set as a dynamic resource so the badge follows AccentColor changes like Primary buttons.
        chip.SetDynamicResource(VisualElement.BackgroundColorProperty, "AccentColor");
        return chip;
    }

    /// Overlay a PRO badge on a control's top-right corner. The control keeps its own
    /// layout and stays enabled (the badge does not pass touches), so locked features
    /// still look complete and simply explain themselves when tapped.
    public static View WithPro(View control, bool locked)
    {
        // Unlocked controls are returned as they are, with no wrapper Grid, so their layout is
        // unchanged.
        if (!locked) { return control; }
        var badge = ProChip(9);
        badge.HorizontalOptions = LayoutOptions.End;
        badge.VerticalOptions = LayoutOptions.Start;
        // Negative margins push the badge half outside the control's corner. The host Grid copies
        // the control's alignment options so that wrapping does not change how it sits.
        badge.Margin = new Thickness(0, -7, -7, 0);
        var host = new Grid { HorizontalOptions = control.HorizontalOptions, VerticalOptions = control.VerticalOptions };
        host.Add(control);
        host.Add(badge);
        return host;
    }

    public static BoxView Divider() => new()
    {
        HeightRequest = 1,
        Color = Theme.Stroke,
        Margin = new Thickness(0, 4),
    };

    // ---------------------------------------------------------------- Switch row

    /// On/off row with the *native* switch: it shows the right platform state on each
    /// OS and carries accessible on/off semantics and keyboard toggling.
    public static (View View, Switch Switch) SwitchRow(string id, string title, string subtitle, bool value)
    {
        var sw = new Switch { AutomationId = id, IsToggled = value, VerticalOptions = LayoutOptions.Center };
        sw.SetDynamicResource(Switch.OnColorProperty, "AccentColor");
        SemanticProperties.SetDescription(sw, title);

        var texts = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
        texts.Add(Text(title, 15));
        if (!string.IsNullOrEmpty(subtitle)) texts.Add(Caption(subtitle));

        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 16,
            MinimumHeightRequest = 44,
        };
        grid.Add(texts, 0, 0);
        grid.Add(sw, 1, 0);
        return (grid, sw);
    }

    // ---------------------------------------------------------------- Modal animation

    /// Fade the overlay in and lift its card — never a hard pop.
    public static async Task ShowAnimated(VisualElement overlay, VisualElement? card)
    {
        // Opacity is set to zero before the overlay is shown, so it never flashes at full opacity
        // for a frame.
        overlay.Opacity = 0;
        overlay.IsVisible = true;
        if (card is not null) card.TranslationY = 14;
        await Task.WhenAll(
            overlay.FadeTo(1, 140, Easing.CubicOut),
            card?.TranslateTo(0, 0, 180, Easing.CubicOut) ?? Task.FromResult(true));
    }
}

/// One readable value — a time ("—" for off) or a count — a minus button, an
/// editable value, and a plus button. The value can also be typed, and the field
/// keeps the last good value while it is empty or mid-edit so the timer never
/// stops underneath a half-finished entry. One pattern behind every duration and
/// count in the app, so each reads and behaves the same, and assistive technology
/// announces a real label plus value instead of an unlabelled numeric stepper.
public sealed class ValueStepper : ContentView
{
    public enum Kind { Time, Count }

    const string MinusGlyph = "\uE738";

    private readonly Kind _kind;
    private readonly int _min, _max;
    private readonly bool _zeroIsOff;
    private readonly Entry _entry;
    private readonly Button _minus, _plus;
    private int _value;
    private bool _settingText;        // text we wrote ourselves, not the user
    private Microsoft.Maui.Dispatching.IDispatcherTimer? _repeat;
    private int _repeatDir;
    private bool _repeated;

    public int Value => _value;
    public event Action<int>? ValueChanged;

    public ValueStepper(string prefix, string caption, Kind kind, int min, int max, int value,
                        bool zeroIsOff = false, bool showCaption = true, bool framed = true)
    {
        _kind = kind; _min = min; _max = max; _zeroIsOff = zeroIsOff;
        // The starting value is clamped so the first Format and later steps start within range.
        // This assumes min ≤ max, as Math.Clamp throws otherwise.
        _value = Math.Clamp(value, min, max);

        _minus = Ui.Icon($"{prefix}_Minus", MinusGlyph, L.F("DECREASE_FMT", caption), size: 34, glyphSize: 13);
        _plus  = Ui.Icon($"{prefix}_Plus",  Glyphs.Add, L.F("INCREASE_FMT", caption), size: 34, glyphSize: 13);
        _entry = new Entry
        {
            AutomationId = $"{prefix}_Value",
            Text = Format(_value), FontSize = 18, FontFamily = Ui.NumberFont,
            TextColor = Theme.Text, BackgroundColor = Colors.Transparent,
            HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center,
            HorizontalOptions = LayoutOptions.Fill, MinimumWidthRequest = 64,
            Keyboard = Keyboard.Numeric, MaxLength = 16,
        };
        SemanticProperties.SetDescription(_entry, caption); // reads "<caption>, <value>"

        _minus.Clicked += (_, _) => OnButton(-1);
        _plus.Clicked += (_, _) => OnButton(1);
        // Hold to repeat. A single tap fires Clicked once and never touches the
        // repeater; holding starts it, and that first Clicked is swallowed below.
        _minus.Pressed += (_, _) => BeginRepeat(-1);
        _plus.Pressed += (_, _) => BeginRepeat(1);
        _minus.Released += (_, _) => EndRepeat();
        _plus.Released += (_, _) => EndRepeat();

        _entry.TextChanged += OnTextChanged;
        _entry.Unfocused += (_, _) => Commit();
        // Commit runs before Unfocus, so the Unfocused handler commits a second time; that second
        // pass finds the same value and raises nothing.
        _entry.Completed += (_, _) => { Commit(); _entry.Unfocus(); };

        var row = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 6,
        };
        row.Add(_minus, 0, 0);
        row.Add(_entry, 1, 0);
        row.Add(_plus, 2, 0);

        View content = row;
        if (showCaption)
        {
            var stack = new VerticalStackLayout { Spacing = 6 };
            stack.Add(new Label
            {
                Text = caption, FontSize = 12.5, TextColor = Theme.TextDim,
                LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 1
            });
            stack.Add(row);
            content = stack;
        }

        // A recessed well behind the controls, so a value control that bounds its own
        // presses can be distinguished from content you select or read. Actions
        // that share the row pass framed:false to opt out.
        base.Content = framed
            ? new Border
            {
                Content = content, Padding = new Thickness(12, 10),
                BackgroundColor = Theme.Surface2, StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 14 },
            } : content;
    }

    /// Model changed from elsewhere (a route position, an undo, a clear).
    public void SetValue(int v)
    {
        // Outside values are clamped, so Value always stays within [_min, _max].
        _value = Math.Clamp(v, _min, _max);
        // SetValue never raises ValueChanged, so a model push does not echo back. The text follows
        // even while the field has focus, so the next Commit does not parse the old text back.
        SetText(Format(_value));
    }

    private string Format(int v) => _kind == Kind.Count
        ? v.ToString(System.Globalization.CultureInfo.InvariantCulture)
        : (v == 0 && _zeroIsOff ? L.T("OFF") : Fmt.Clock(v));

    private bool TryParse(string text, out int v)
    {
        v = 0;
        if (_kind == Kind.Count) return Fmt.TryParseCount(text, out v);
        var t = (text ?? "").Trim();
        // With zeroIsOff, both the localized OFF word and plain "off" mean 0, so text written by
        // Format parses back.
        if (_zeroIsOff && (string.Equals(t, L.T("OFF"), StringComparison.CurrentCultureIgnoreCase) ||
                           string.Equals(t, "off", StringComparison.OrdinalIgnoreCase)))
            return true;
        return Fmt.TryParseClock(t, out v);
    }

    private void SetText(string text)
    {
        // Skipping an identical write avoids a needless TextChanged and leaves the caret alone.
        if (_entry.Text == text) return;
        _settingText = true;
        try { _entry.Text = text; }
        finally { _settingText = false; }
    }

    private void OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        // SetText raises TextChanged too; returning here stops the program's own canonical text
        // from being parsed again and re-raising ValueChanged.
        if (_settingText) return;
        // While the user edits, only accept a fully formed value. Anything else holds
        // the last good value until it is committed on defocus.
        if (!TryParse(e.NewTextValue, out var v)) return;
        v = Math.Clamp(v, _min, _max);
        // Partial entries that parse to the current value don't raise ValueChanged, so listeners
        // hear only real changes.
        if (v == _value) return;
        _value = v;
        ValueChanged?.Invoke(_value);
        // Rewrite the field in canonical form only when it isn't being edited.
        if (!_entry.IsFocused) SetText(Format(_value));
    }

    /// Defocus / Return: parse what is there, fall back to the current value for
    /// anything unparseable, clamp, and rewrite the field in canonical form.
    private void Commit()
    {
        if (TryParse(_entry.Text, out var v))
        {
            v = Math.Clamp(v, _min, _max);
            // ValueChanged is raised only on an actual change, after clamping; e.g. typing above
            // _max commits _max.
            if (v != _value) { _value = v; ValueChanged?.Invoke(_value); }
        }
        // The field is always rewritten, even when parsing failed. Unparseable or out-of-range
        // text then reverts to the clamped current value.
        SetText(Format(_value));
    }

    private void OnButton(int dir)
    {
        // The first Clicked after a hold only stops it; without the press we step once.
        if (_repeated) { _repeated = false; return; }
        StepBy(dir);
    }

    private void StepBy(int dir)
    {
        // Time steps on a 5 → 15 → 30 → 60 s ladder: fine where a run is short,
        // quick across longer spans.
        var next = _kind == Kind.Count ? _value + dir
                 : (dir > 0 ? TimeUp(_value) : TimeDown(_value));
        next = Math.Clamp(next, _min, _max);
        // Returning at a limit leaves the text as it is and raises nothing, so holding at _min or
        // _max is silent.
        if (next == _value) return;
        _value = next;
        // The text is rewritten even while the field has focus, because a button press is a whole
        // value, not a partial edit.
        SetText(Format(_value));
        ValueChanged?.Invoke(_value);
    }

    /// One press up to the next multiple of the step: 5 s under a minute, 15 s under
    /// five minutes, 30 s under twenty minutes, then whole minutes.
    public static int TimeUp(int v)
    {
        // Thresholds use strict "<", so a value on a boundary takes the larger step: 60 → 75, 300
        // → 330, 1200 → 1260. Values off the step grid snap up to the next multiple, e.g. 7 → 10,
        // 62 → 75.
        var step = v < 60 ? 5 : v < 5 * 60 ? 15 : v < 20 * 60 ? 30 : 60;
        return (v / step + 1) * step;
    }

    /// One press down to the previous multiple of the step, symmetric with TimeUp:
    /// 9 → 5, 5 → 0.
    public static int TimeDown(int v)
    {
        // Zero and negative values stay at 0; the caller's clamp then raises this to _min if _min
        // is above zero.
        if (v <= 0) return 0;
        // Thresholds use "<=", unlike TimeUp, so a value on a boundary steps down by the smaller
        // step below it. This makes each move undo the other: 75 → 60 → 75, 330 → 300 → 330, 1260
        // → 1200 → 1260.
        var step = v <= 60 ? 5 : v <= 5 * 60 ? 15 : v <= 20 * 60 ? 30 : 60;
        // Subtracting 1 before dividing makes an exact multiple move a full step down rather than
        // stay put. For example, 60 → 55 and 62 → 60. The result is never negative for positive v.
        return (v - 1) / step * step;
    }

    /// Start hold-to-repeat: a longer first delay, then quicker steps while held.
    private void BeginRepeat(int dir)
    {
        _repeatDir = dir;
        // Clearing the flag on each press means a quick tap that ends before the first tick still
        // steps once through OnButton.
        _repeated = false;
        // The timer is created once and reused for both buttons; _repeatDir decides which way each
        // tick steps.
        _repeat ??= CreateRepeatTimer();
        // Without a dispatcher there is no repeat, but a tap still steps through Clicked.
        if (_repeat is null) return;         // no dispatcher (headless or torn-down page)
        _repeat.Interval = TimeSpan.FromMilliseconds(450);
        _repeat.Start();
    }

    private Microsoft.Maui.Dispatching.IDispatcherTimer? CreateRepeatTimer()
    {
        var timer = Dispatcher?.CreateTimer();
        // When the element has no dispatcher, the null is kept out of _repeat so the next press
        // tries again.
        if (timer is null) return null;
        timer.IsRepeating = true;
        timer.Tick += (_, _) =>
        {
            // This flag is set before stepping so that the Clicked raised on release is treated as
            // the end of the hold, not as one more step.
            _repeated = true;
            // The first tick fires after 450 ms; every later tick uses this shorter interval until
            // BeginRepeat resets it.
            timer.Interval = TimeSpan.FromMilliseconds(110); // speeds up after the first step
            StepBy(_repeatDir);
        };
        return timer;
    }

    private void EndRepeat()
    {
        _repeat?.Stop();
        // Swallow the Released/Clicked pair that follows a hold without stepping.
        if (_repeated) Dispatcher?.DispatchDelayed(
            TimeSpan.FromMilliseconds(350), () => _repeated = false);
    }
}
