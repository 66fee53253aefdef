/*
 * Builds the end-of-workout overlay: a circular success badge, a title, the workout name, three
 * equal-width stat tiles for total time, work time and rounds, an auto-repeat note, and Close and
 * Again buttons. Open copies a HistoryEntry's figures into the tiles through Fmt, shows or hides
 * the note, then shows the overlay. Both buttons close the overlay first. Close then calls
 * Session.Reset and Again calls Session.Again.
 */
using Tempo.Models;
using Tempo.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Tempo.Pages;

// Workout-complete overlay with the session stats, a note when auto-repeat
// is on, and Close / Again.
public sealed class DoneView : OverlayBase
{
    private readonly Label _name;
    private readonly Label _total;
    private readonly Label _work;
    private readonly Label _rounds;
    private readonly Label _note;
    private readonly Button _again;

    public DoneView() : this(new VerticalStackLayout())
    {
    }

    private DoneView(VerticalStackLayout s) : base(s, 520)
    {
        s.Spacing = 16;
        s.Padding = new Microsoft.Maui.Thickness(26, 24, 26, 22);

        // A 56-unit square with corner radius 28, half its side, is drawn as a circle.
        var check = new Border
        {
            WidthRequest = 56,
            HeightRequest = 56,
            StrokeThickness = 0,
            BackgroundColor = Theme.Success,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 28 },
            HorizontalOptions = LayoutOptions.Center,
            Content = Ui.Glyph(Glyphs.Check, 24, Theme.OnAccent),
        };

        var title = Ui.Text(L.T("WORKOUT_COMPLETE"), 26, Theme.Text, FontAttributes.Bold);
        title.AutomationId = "Tm_Done";
        title.HorizontalTextAlignment = TextAlignment.Center;

        _name = Ui.Text("", 15, Theme.TextDim);
        _name.HorizontalTextAlignment = TextAlignment.Center;

        // Each stat label gets its own AutomationId, so every value can be found on its own.
        _total = Value("Tm_DoneTotal");
        _work = Value("Tm_DoneWork");
        _rounds = Value("Tm_DoneRounds");

        // Three star columns split the width equally, with one tile per column in row 0.
        var tiles = new Grid { ColumnSpacing = 10 };
        tiles.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        tiles.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        tiles.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        tiles.Add(Tile(_total, L.T("DONE_TOTAL")), 0, 0);
        tiles.Add(Tile(_work, L.T("DONE_WORK")), 1, 0);
        tiles.Add(Tile(_rounds, L.T("DONE_ROUNDS")), 2, 0);

        // The note starts hidden, and Open sets its visibility from autoRepeat on every call, so
        // it never carries over from an earlier showing.
        _note = Ui.Caption(L.T("AUTO_REPEAT_NOTE"));
        _note.HorizontalTextAlignment = TextAlignment.Center;
        _note.IsVisible = false;

        _again = Ui.Primary("Tm_DoneAgain", L.T("AGAIN"), Glyphs.Refresh, 44);
        _again.Clicked += (_, _) =>
        {
            // The overlay is closed before the session call in both handlers, so the session acts
            // with the overlay already dismissed.
            Close();
            Session.Again();
        };
        var close = Ui.Secondary("Tm_DoneClose", L.T("CLOSE"), null, 44);
        close.Clicked += (_, _) =>
        {
            Close();
            Session.Reset();
        };

        var buttons = new HorizontalStackLayout { Spacing = 10, HorizontalOptions = LayoutOptions.Center };
        buttons.Add(close);
        buttons.Add(_again);

        s.Add(check);
        s.Add(title);
        s.Add(_name);
        s.Add(tiles);
        s.Add(_note);
        s.Add(buttons);
    }

    /// <summary>
    /// Stat values use the number font and a fixed left-to-right flow, so clock text keeps its
    /// digit order inside a right-to-left layout.
    /// </summary>
    private static Label Value(string id) => new()
    {
        AutomationId = id,
        FontFamily = Ui.NumberFont,
        FontSize = 26,
        TextColor = Theme.Text,
        HorizontalTextAlignment = TextAlignment.Center,
        FlowDirection = FlowDirection.LeftToRight,
    };

    /// <summary>
    /// Stacks a value label above its centred caption inside a rounded, borderless Surface2 card.
    /// </summary>
    private static Border Tile(Label value, string caption)
    {
        var stack = new VerticalStackLayout { Spacing = 2 };
        stack.Add(value);
        var c = Ui.Caption(caption);
        c.HorizontalTextAlignment = TextAlignment.Center;
        stack.Add(c);
        return new Border
        {
            Content = stack,
            Padding = new Microsoft.Maui.Thickness(8, 12),
            BackgroundColor = Theme.Surface2,
            StrokeThickness = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 14 },
        };
    }

    /// <summary>
    /// Every label is overwritten on each call, so the same overlay can be reopened for a new entry
    /// without leftover values.
    /// </summary>
    public void Open(HistoryEntry e, bool autoRepeat)
    {
        _name.Text = e.Name;
        _total.Text = Fmt.Clock(e.TotalSeconds);
        _work.Text = Fmt.Clock(e.WorkSeconds);
        _rounds.Text = Fmt.Num(e.Rounds);
        _note.IsVisible = autoRepeat;
        Show();
    }

    // Again, not Close, takes the default focus.
    public override void FocusDefault() => _again.Focus();
}
