using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using Tempo.Engine;
using Tempo.Services;

namespace Tempo.Pages;

/// <summary>
/// The workout list: saved workouts, the template gallery, import/export, and the bridge
/// into the editor.
/// </summary>
public sealed class WorkoutsView : ContentView
{
    private const double Gap = 14;
    /// <summary>The preferred card width — wide enough for the row of buttons and the hero time.</summary>
    private const double MinCard = 290;

    private readonly IHost _host;
    private readonly CardFlow _mine;
    private readonly CardFlow _templates;
    private readonly Label _count;
    private readonly VerticalStackLayout _mineSection;
    private readonly ContentView _importSlot = new(), _limitNote = new();

    public WorkoutsView(IHost host)
    {
        _host = host;

        var title = Ui.PageTitle(L.T("NAV_WORKOUTS"));
        title.VerticalOptions = LayoutOptions.Center;
        var newBtn = Ui.Primary("Wk_New", L.T("NEW_WORKOUT"), Glyphs.Add);
        newBtn.Clicked += (_, _) => NewWorkout();
        var actions = new HorizontalStackLayout { Spacing = 10, VerticalOptions = LayoutOptions.Center };
        actions.Add(_importSlot);
        actions.Add(newBtn);
        var top = new FlexLayout { Wrap = FlexWrap.Wrap, JustifyContent = FlexJustify.SpaceBetween, AlignItems = FlexAlignItems.Center };
        title.Margin = new Thickness(0, 0, 16, 8);
        actions.Margin = new Thickness(0, 0, 0, 8);
        top.Add(title);
        top.Add(actions);

        _count = Ui.Caption("");
        _count.AutomationId = "Wk_Count";
        _count.VerticalOptions = LayoutOptions.Center;
        var myHead = new HorizontalStackLayout { Spacing = 12 };
        myHead.Add(Ui.SectionTitle(L.T("MY_WORKOUTS")));
        myHead.Add(_count);
        _mine = new CardFlow();
        _templates = new CardFlow();

        _mineSection = new VerticalStackLayout { Spacing = 12 };
        _mineSection.Add(myHead);
        _mineSection.Add(_mine);
        _mineSection.Add(_limitNote);

        var tpl = new VerticalStackLayout { Spacing = 12 };
        tpl.Add(Ui.SectionTitle(L.T("TEMPLATES")));
        tpl.Add(Ui.Caption(L.T("TEMPLATES_HINT")));
        tpl.Add(_templates);

        var stack = new VerticalStackLayout { Spacing = 26, Padding = new Thickness(28, 22, 28, 32) };
        stack.Add(top);
        stack.Add(_mineSection);
        stack.Add(tpl);
        Content = new ScrollView { Content = stack };

        // Below the phone width where two columns no longer fit, trim the page padding to the
        // gutter a phone expects; the cards reflow by themselves.
        SizeChanged += (_, _) => stack.Padding = Width < 600
            ? new Thickness(16, 16, 16, 28) : new Thickness(28, 22, 28, 32);
        Refresh();
    }

    public void Refresh()
    {
        var pro = ProManager.IsPro;
        var import = Ui.Secondary("Wk_Import", L.T("IMPORT"), Glyphs.Download);
        import.Clicked += async (_, _) => await ImportAsync();
        _importSlot.Content = Ui.WithPro(import, !pro);

        var list = WorkoutLibrary.Displayed();
        _count.Text = pro
            ? L.P("N_WORKOUTS", list.Count)
            : L.F("COUNT_OF_FMT", Fmt.Num(list.Count), Fmt.Num(WorkoutLibrary.FreeLimit));

        // The lists are rebuilt from scratch on every call, so the cards always match the library,
        // the Pro state and the language.
        _mine.Clear();
        if (list.Count == 0)
        {
            // First run: a friendly nudge instead of an empty panel where the list should be.
            var empty = new VerticalStackLayout { Spacing = 6 };
            var line = Ui.Text(L.T("MY_WORKOUTS_EMPTY"), 15, Theme.TextDim);
            line.AutomationId = "Wk_Empty";
            empty.Add(line);
            empty.Add(Ui.Caption(L.T("MY_WORKOUTS_EMPTY_HINT")));
            _mine.Add(Ui.Card(empty, radius: 20, background: Theme.Surface, padding: 16));
        }
        else
        {
            // The index goes into each button's automation id, so the ids follow display order and
            // not the workout.
            for (var i = 0; i < list.Count; i++)
                _mine.Add(OwnCard(list[i], i, pro));
        }

        // Over the free limit, saving or importing another is a quiet hint, not a wall.
        _limitNote.Content = null;
        // On Free the note appears once the library reaches the limit, whether it got there by
        // saving or importing.
        if (!pro && list.Count >= WorkoutLibrary.FreeLimit)
        {
            var unlock = Ui.Subtle("Wk_Unlock", L.T("UNLIMITED_WITH_PRO"), Glyphs.Star);
            unlock.HorizontalOptions = LayoutOptions.Start;
            unlock.Clicked += (_, _) => _host.ShowPro(new ProRequest("REASON_LIMIT"));
            _limitNote.Content = unlock;
        }

        _templates.Clear();
        foreach (var key in Templates.Keys)
            _templates.Add(TemplateCard(key));
    }

    /// <summary>
    /// A card's body with its buttons kept on the card's floor. Every card in a row has
    /// the same height (the flow stretches them), and this footer takes whatever the text
    /// above it does not use.
    /// </summary>
    private static View CardBody(View top, View footer)
        => new PinnedFooter { Children = { top, footer } };

    private View OwnCard(Workout w, int i, bool pro)
    {
        var top = new VerticalStackLayout { Spacing = 6 };
        var stats = new VerticalStackLayout { Spacing = 6 };

        // The name gets the row to itself, with only the pin star beside it.
        var head = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 8,
        };
        head.Add(new Label
        {
            Text = w.Name, FontSize = 17, FontAttributes = FontAttributes.Bold,
            TextColor = Theme.Text, LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 1,
        }, 0, 0);
        // The star shows only on Pro, so pins made earlier are not shown on Free.
        if (pro && w.Favorite)
        {
            var star = Ui.Glyph(Glyphs.StarFill, 14);
            star.SetDynamicResource(Label.TextColorProperty, "AccentColor");
            head.Add(star, 1, 0);
        }
        top.Add(head);
        top.Add(new Label { Text = WorkoutText.Summary(w), FontSize = 13, TextColor = Theme.TextDim,
            LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 2 });

        // The total time, where the hero clock is: the one number that decides whether a
        // workout fits your lunch break, so it should not hide in the meta line.
        stats.Add(new Label { Text = Fmt.Clock(WorkoutText.TotalSeconds(w)), FontFamily = Ui.NumberFont,
            FontSize = 24, TextColor = Theme.Text, Margin = new Thickness(0, 4, 0, 6),
            // Total time is not a date: in an RTL layout a bare "1:32:20" reorders, so keep the
            // reading direction of the clock itself at any app language.
            FlowDirection = FlowDirection.LeftToRight, HorizontalOptions = LayoutOptions.Start });

        // Action buttons fit their text instead of being stretched over the card width. The
        // whole group flows to a second row on a narrow window.
        var start = Ui.Primary($"Wk_Start_{i}", L.T("START"), Glyphs.Play);
        SemanticProperties.SetDescription(start, L.F("START_FMT", w.Name));
        start.Clicked += (_, _) => { Session.LoadOwn(w, start: true); _host.Navigate(Section.Timer); };
        var edit = Ui.Icon($"Wk_Edit_{i}", Glyphs.Edit, L.F("EDIT_FMT", w.Name));
        // The editor gets a copy with the same id, so the list's own object is not changed while
        // editing and saving replaces it.
        edit.Clicked += (_, _) => _host.OpenEditor(w.Clone(newId: false), false);
        // Pinning is PRO: the pin shows but is locked on Free, with the usual dim treatment.
        var fav = Ui.Icon($"Wk_Fav_{i}", pro && w.Favorite ? Glyphs.StarFill : Glyphs.Star,
            L.T(pro && w.Favorite ? "UNPIN_FAVORITE" : "PIN_FAVORITE"));
        SemanticProperties.SetDescription(fav,
            L.F(pro && w.Favorite ? "UNPIN_FAVORITE_FMT" : "PIN_FAVORITE_FMT", w.Name));
        fav.Clicked += (_, _) =>
        {
            // Pro is checked again at click time, because the card was built under the Pro state
            // of the last Refresh.
            if (!ProManager.IsPro) { _host.ShowPro(new ProRequest("REASON_FAVORITES")); return; }
            WorkoutLibrary.ToggleFavorite(w.Id);
        };
        var export = Ui.Icon($"Wk_Export_{i}", Glyphs.Upload,
            L.F("EXPORT_FMT", w.Name));
        export.Clicked += async (_, _) =>
        {
            if (!ProManager.IsPro) { _host.ShowPro(new ProRequest("REASON_EXPORT")); return; }
            await ExportAsync(w);
        };
        var delete = Ui.Icon($"Wk_Delete_{i}", Glyphs.Delete, L.F("DELETE_FMT", w.Name));
        delete.Clicked += (_, _) => _host.Confirm(L.F("CONFIRM_DELETE_WORKOUT_FMT", w.Name), L.T("DELETE"), () =>
        {
            WorkoutLibrary.Delete(w.Id);
            // The session is told after the library has deleted the workout, so it can let go of
            // the workout if it is the one loaded.
            Session.OnOwnDeleted(w.Id);
            _host.Toast(L.T("WORKOUT_DELETED"));
        });

        var actions = new FlexLayout { Wrap = FlexWrap.Wrap, AlignItems = FlexAlignItems.Center };
        // Locked buttons are wrapped for Pro here, after their handlers are attached, so each
        // click still runs the check inside the handler.
        foreach (var b in new View[] { start, edit, Ui.WithPro(fav, !pro), Ui.WithPro(export, !pro), delete })
        {
            // Margins only on the right and top, so the buttons wrapped onto a second row line up
            // with the left edge.
            b.Margin = new Thickness(0, 8, 8, 0);
            actions.Add(b);
        }

        stats.Add(actions);
        return Ui.Card(CardBody(top, stats), radius: 18, padding: 16);
    }

    private View TemplateCard(string key)
    {
        var w = Templates.Get(key);
        var stats = new VerticalStackLayout { Spacing = 6 };

        var head = new HorizontalStackLayout { Spacing = 10 };
        var dot = new BoxView { WidthRequest = 10, HeightRequest = 10, CornerRadius = 5, VerticalOptions = LayoutOptions.Center };
        dot.SetDynamicResource(BoxView.ColorProperty, "AccentColor");
        head.Add(dot);
        head.Add(new Label { Text = w.Name, FontSize = 17, FontAttributes = FontAttributes.Bold,
            TextColor = Theme.Text, LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 1 });

        stats.Add(head);
        stats.Add(new Label { Text = L.T(Templates.DescriptionKey(key)), FontSize = 13, TextColor = Theme.TextDim,
            LineBreakMode = LineBreakMode.WordWrap, MaxLines = 2 });

        var foot = new VerticalStackLayout { Spacing = 6 };

        // Summary and time share one line.
        var meta = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            Margin = new Thickness(0, 4, 0, 6),
        };
        meta.Add(new Label { Text = WorkoutText.Summary(w), FontSize = 13, TextColor = Theme.TextFaint,
            VerticalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 1 }, 0, 0);
        // The length: the one number that decides whether a workout fits your lunch break.
        meta.Add(new Label { Text = Fmt.Clock(WorkoutText.TotalSeconds(w)), FontFamily = Ui.NumberFont,
            FontSize = 20, TextColor = Theme.Text, FlowDirection = FlowDirection.LeftToRight }, 1, 0);
        foot.Add(meta);

        var start = Ui.Primary("Tpl_Start_" + key, L.T("START"), Glyphs.Play);
        SemanticProperties.SetDescription(start, L.F("START_FMT", w.Name));
        start.Clicked += (_, _) => { Session.LoadTemplate(key, start: true); _host.Navigate(Section.Timer); };
        var custom = Ui.Secondary("Tpl_Custom_" + key, L.T("CUSTOMIZE"), Glyphs.Edit);
        SemanticProperties.SetDescription(custom, L.F("CUSTOMIZE_FMT", w.Name));
        custom.Clicked += (_, _) =>
        {
            // A fresh copy is taken from Templates at click time, so edits never reach the shared
            // template; here the id is kept.
            var copy = Templates.Get(key).Clone(newId: false);
            _host.OpenEditor(copy, true);
        };
        var actions = new HorizontalStackLayout { Spacing = 8, Padding = new Thickness(0, 8, 0, 0) };
        actions.Add(start);
        actions.Add(custom);
        foot.Add(actions);
        return Ui.Card(CardBody(stats, foot), radius: 18, padding: 16);
    }

    /// <summary>Starts an empty workout and opens it in the editor.</summary>
    private void NewWorkout()
    {
        var w = new Workout
        {
            Name = L.T("DEFAULT_WORKOUT_NAME"),
            Kind = WorkoutKind.Custom,
            Prepare = 10, Rounds = 3, Sets = 1, SetRest = 60,
            // Seed one work step and the matching rest, with the rounds around them.
            Blocks =
            [
                new Block
                {
                    // Repeats matches Rounds above.
                    Repeats = 3,
                    Items =
                    [
                        new IntervalItem { Name = "", Kind = StepKind.Work, Seconds = 40 },
                        new IntervalItem { Name = L.T("NAME_REST"), Kind = StepKind.Rest, Seconds = 20 },
                    ],
                },
            ],
        };
        _host.OpenEditor(w, true);
    }

    private async Task ImportAsync()
    {
        // This check also covers calls made before a Refresh, when the button may not be locked
        // yet.
        if (!ProManager.IsPro) { _host.ShowPro(new ProRequest("REASON_IMPORT")); return; }
        try
        {
            var types = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
            {
                { DevicePlatform.WinUI, [ WorkoutFiles.Extension ] },
                { DevicePlatform.Android, [ "application/json", "text/plain" ] },
                { DevicePlatform.iOS, [ "public.json" ] },
                { DevicePlatform.MacCatalyst, [ "public.json" ] },
            });
            var picked = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = L.T("IMPORT_TITLE"), FileTypes = types,
            });
            // A null result means the picker was cancelled, which is quiet, not an error.
            if (picked is null) return;
            string json;
            using (var stream = await picked.OpenReadAsync())
            {
                // Files over 4,000,000 bytes are rejected before they are read, with the same
                // message as an import that finds nothing; streams that cannot seek skip this
                // check.
                if (stream.CanSeek && stream.Length > 4_000_000) { _host.Toast(L.T("IMPORT_NONE")); return; }
                using var reader = new StreamReader(stream);
                json = await reader.ReadToEndAsync();
            }
            var parsed = WorkoutFiles.Parse(json);
            // An empty parse result skips the library call and counts as zero added.
            var added = parsed.Count == 0 ? 0 : WorkoutLibrary.Import(parsed);
            _host.Toast(added == 0 ? L.T("IMPORT_NONE") : L.P("IMPORTED_N", added));
        }
        catch
        {
            _host.Toast(L.T("IMPORT_FAILED"));
        }
    }

    private async Task ExportAsync(Workout w)
    {
        try
        {
            var json = WorkoutFiles.Serialize([ w ]);
            var fileName = WorkoutFiles.SafeName(w.Name) + WorkoutFiles.Suffix;
            var bridge = PlatformBridge.Current;
            // Cancelling the save dialog returns false and shows no toast.
            if (bridge.SupportsWindowModes)
            {
                // Desktop platforms offer a save dialog.
                if (await bridge.SaveTextFileAsync(fileName, WorkoutFiles.Extension, L.T("FILE_TYPE_WORKOUT"), json))
                    _host.Toast(L.T("EXPORTED"));
            }
            else
            {
                // No save dialog here: drop it beside the other app files and say which
                // folder that is.
                var dest = JsonStore.WriteExport(fileName + WorkoutFiles.Extension, json);
                _host.Toast(L.F("EXPORTED_TO_FMT", dest));
            }
        }
        catch
        {
            _host.Toast(L.T("EXPORT_FAILED"));
        }
    }

    /// <summary>
    /// A wrapping flow of cards where every card in a row gets that row's height. Nothing
    /// in the stock controls both wraps and keeps its cards one height, so the arrangement
    /// is done here. An unbounded width (as a ScrollView measures with) counts as one
    /// card's width.
    /// </summary>
    private sealed class CardFlow : Layout
    {
        protected override ILayoutManager CreateLayoutManager() => new Manager(this);

        private sealed class Manager(CardFlow flow) : LayoutManager(flow)
        {
            private double _measuredWidth = -1;

            private static (int Cols, double CardWidth) Columns(double width)
            {
                // Columns fit as many MinCard-wide cards as the width allows, counting one Gap
                // between each pair, never fewer than one. Example: a width of 900 gives floor(914
                // / 304) = 3 columns, and each card is floor((900 - 28) / 3) = 290 wide.
                var cols = Math.Max(1, (int)Math.Floor((width + Gap) / (MinCard + Gap)));
                // Card widths are floored so the cards and gaps never add up to more than the
                // width; below one MinCard the single card shrinks with the width, and it never
                // goes negative.
                var cw = Math.Max(0, Math.Floor((width - Gap * (cols - 1)) / cols));
                return (cols, cw);
            }

            /// <summary>
            /// Collapsed cards take no slot, so the cards after them move up and fill the gap.
            /// </summary>
            private List<IView> Cards() => [.. flow.Where(v => v.Visibility != Visibility.Collapsed)];

            private static List<double> Rows(List<IView> cards, int cols, double cw, bool measure)
            {
                var rows = new List<double>();
                for (var i = 0; i < cards.Count; i += cols)
                {
                    double h = 0;
                    for (var c = i; c < Math.Min(cards.Count, i + cols); c++)
                        h = Math.Max(h, Math.Ceiling((measure ? cards[c].Measure(cw, double.PositiveInfinity) : cards[c].DesiredSize).Height));
                    rows.Add(h);
                }
                return rows;
            }

            public override Size Measure(double widthConstraint, double heightConstraint)
            {
                // Inside a ScrollView the width can be unbounded; taking one card's width then
                // yields a single column, not an infinite one.
                double w = double.IsInfinity(widthConstraint) ? MinCard : widthConstraint;
                // Stored so ArrangeChildren lays out with the same column count and card width
                // that the measure pass used.
                _measuredWidth = w;
                var (cols, cw) = Columns(w);
                var rows = Rows(Cards(), cols, cw, measure: true);
                // Row heights plus one Gap between rows; with no visible cards this is 0.
                double h = rows.Sum() + Gap * Math.Max(0, rows.Count - 1);
                IView view = flow;
                return new Size(ResolveConstraints(widthConstraint, view.Width, w,
                    view.MinimumWidth, view.MaximumWidth),
                    ResolveConstraints(heightConstraint, view.Height, h,
                        view.MinimumHeight, view.MaximumHeight));
            }

            public override Size ArrangeChildren(Rect bounds)
            {
                // Arrange uses the width Measure saw, not the arrange rect — the widths can
                // differ by a pixel, and a card 1px wider than its column wraps its text
                // onto an extra line.
                var (cols, cw) = Columns(_measuredWidth < 0 ? bounds.Width : _measuredWidth);
                var cards = Cards();
                var rows = Rows(cards, cols, cw, measure: false);

                double y = bounds.Y;
                for (var r = 0; r < rows.Count; r++)
                {
                    // The cards of row r occupy indices r * cols up to (r + 1) * cols; the last
                    // row can be partly filled, and its cards stay at the left.
                    for (var c = r * cols; c < Math.Min(cards.Count, (r + 1) * cols); c++)
                        cards[c].Arrange(new Rect(bounds.X + (c - r * cols) * (cw + Gap), y, cw, rows[r]));
                    y += rows[r] + Gap;
                }
                return bounds.Size;
            }
        }
    }

    /// <summary>
    /// The card body: text at the top, buttons at the bottom, and whitespace in between.
    /// Exactly two children.
    /// </summary>
    private sealed class PinnedFooter : Layout
    {
        private const double Gap = 6;

        protected override ILayoutManager CreateLayoutManager() => new Manager(this);

        private sealed class Manager(PinnedFooter layout) : LayoutManager(layout)
        {
            public override Size Measure(double widthConstraint, double heightConstraint)
            {
                // Both children are measured with unbounded height, so the body's natural height
                // is the text, then the gap, then the footer.
                var top = layout[0].Measure(widthConstraint, double.PositiveInfinity);
                var foot = layout[1].Measure(widthConstraint, double.PositiveInfinity);
                // Indexing the first two children assumes exactly two; with fewer, this throws.
                return new Size(Math.Max(top.Width, foot.Width), top.Height + Gap + foot.Height);
            }

            public override Size ArrangeChildren(Rect bounds)
            {
                var top = layout[0];
                var foot = layout[1];
                // The top keeps its own height; any extra height the flow gives the card is left
                // between the text and the footer.
                top.Arrange(new Rect(bounds.X, bounds.Y, bounds.Width, top.DesiredSize.Height));
                var h = foot.DesiredSize.Height;
                // The footer sits on the bottom edge, but never above the top of the bounds when
                // it is given less height than it needs.
                foot.Arrange(new Rect(bounds.X, Math.Max(bounds.Y, bounds.Bottom - h), bounds.Width, h));
                return bounds.Size;
            }
        }
    }
}
