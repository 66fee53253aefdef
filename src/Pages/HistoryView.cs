/*
 * Builds the workout history screen as one scrollable stack. Refresh clears the stack and rebuilds
 * it from HistoryStore, reading the Pro state once so every section shows the same tier. The
 * sections come in a fixed order: a header with the CSV export button, four KPI tiles and the
 * current-week bar chart. Then come either the Pro charts and records or a locked preview, and
 * last the paged workout list. Bars draws every chart, and SizeChanged handlers resize children to
 * the available width. The paging count _shown survives rebuilds, while Pro prompts,
 * confirmations, toasts and export go through IHost and PlatformBridge.
 */
using Microsoft.Maui.Layouts;
using Tempo.Models;
using Tempo.Services;

namespace Tempo.Pages;

/// <summary>
/// Workout log. The Free promise is one week (this week·7); Pro opens the whole archive with insights.
/// </summary>
public sealed class HistoryView : ContentView
{
    /// <summary>
    /// Number of list rows added by each "show more" step, and the starting value of _shown.
    /// </summary>
    private const int Page = 50;
    private readonly IHost _host;
    private readonly VerticalStackLayout _stack;
    /// <summary>
    /// How many list rows are rendered. It is not reset by Refresh, so the list keeps its expanded
    /// length across rebuilds.
    /// </summary>
    private int _shown = Page;

    public HistoryView(IHost host)
    {
        _host = host;
        _stack = new VerticalStackLayout { Spacing = 22, Padding = new(28, 22, 28, 32) };
        Content = new ScrollView { Content = _stack };
        // Below 600 units of width the page switches to tighter padding, and it switches back when
        // the view widens again.
        SizeChanged += (_, _) => _stack.Padding = Width < 600 ? new(16, 16, 16, 28) : new(28, 22, 28, 32);
        Refresh();
    }

    /// <summary>
    /// Rebuilds the whole page from scratch. It is called once from the constructor and again
    /// whenever "show more" is pressed.
    /// </summary>
    public void Refresh()
    {
        // Read once, so the tiles, caption keys, Pro cards and list filter all use the same tier
        // even if the state changes mid-build.
        var pro = ProManager.IsPro;
        _stack.Clear();

        var title = Ui.PageTitle(L.T("NAV_HISTORY"));
        title.VerticalOptions = LayoutOptions.Center;
        var export = Ui.Secondary("Hi_Export", L.T("EXPORT_CSV"), Glyphs.Upload, 40);
        export.Clicked += async (_, _) => await ExportAsync();
        // A wrapping FlexLayout lets the export button drop below the title on narrow widths
        // instead of squeezing it.
        var head = new FlexLayout { Wrap = FlexWrap.Wrap, JustifyContent = FlexJustify.SpaceAround, AlignItems = FlexAlignItems.Center };
        title.Margin = new(0, 0, 16, 8);
        // The button stays clickable for free users; ExportAsync checks Pro again at click time
        // and shows the Pro prompt instead.
        var exportView = Ui.WithPro(export, !pro);
        exportView.Margin = new(0, 0, 0, 8);
        head.Add(title);
        head.Add(exportView);
        _stack.Add(head);

        // Free promise: 7 days. No Pro ⇒ days=7. Pro ⇒ whole archive.
        var (week, weekCount) = HistoryStore.ThisWeek();
        // A null day count means no limit, so the total tile sums the whole archive for Pro users
        // and only the free window otherwise.
        int? days = pro ? null : HistoryStore.FreeDays;
        var total = HistoryStore.TotalSeconds(days);

        // ---- KPI tiles -------------------------------------------------------
        var tiles = new FlexLayout { Wrap = FlexWrap.Wrap, AlignItems = FlexAlignItems.Stretch };
        tiles.Add(Tile("Hi_WeekMinutes", Fmt.Num(Fmt.Minutes(week)), L.T("TILE_WEEK_MINUTES"), Glyphs.Stopwatch));
        tiles.Add(Tile("Hi_WeekCount", Fmt.Num(weekCount), L.T("TILE_WEEK_COUNT"), Glyphs.Calendar));
        tiles.Add(Tile("Hi_Streak", Fmt.Num(HistoryStore.CurrentStreak()), L.T("TILE_STREAK"), Glyphs.StarFill));
        tiles.Add(Tile("Hi_Total", Fmt.Duration(total), L.T(pro ? "TILE_TOTAL_ALL" : "TILE_TOTAL_7"), Glyphs.History));
        // Tiles get their widths only after the layout has a real width, so sizing is deferred to
        // SizeChanged.
        tiles.SizeChanged += (_, _) => SizeTiles(tiles);
        _stack.Add(tiles);

        // ---- This-week bar chart --------------------------------------------
        var secs = HistoryStore.ThisWeekSecondsByDay();
        // The seven bars are taken as days ws, ws+1 … ws+6, matching secs[0..6] by position.
        var ws = HistoryStore.WeekStart(DateTime.Now);
        var names = L.Culture.DateTimeFormat.AbbreviatedDayNames;
        var bars = new List<(string, double, bool)>();
        for (int i = 0; i < 7; i++)
        {
            var day = ws.AddDays(i);
            // AbbreviatedDayNames is indexed by DayOfWeek with Sunday at 0, so each name matches
            // its date whatever weekday the week starts on. Today's bar is flagged as current.
            bars.Add((names[(int)day.DayOfWeek], Fmt.Minutes(secs[i]), day.Date == DateTime.Now.Date));
        }
        var weekSection = new VerticalStackLayout { Spacing = 14 };
        var weekTitle = Ui.SectionTitle(L.T("THIS_WEEK"));
        weekTitle.AutomationId = "Hi_WeekChart";
        weekSection.Add(weekTitle);
        weekSection.Add(Bars(bars, 140, v => Fmt.Num((long)v)));
        weekSection.Add(Ui.Caption(L.T("CHART_MINUTES_PER_DAY")));
        _stack.Add(Ui.Card(weekSection));

        if (pro) AddProCards(); else AddLockedPreview();

        AddList(pro);
    }

    // ------------------------------------------------------------- KPI tiles
    private static void SizeTiles(FlexLayout f)
    {
        // Before the first layout the width is zero or negative, and dividing it would give
        // useless widths.
        if (f.Width <= 0) return;
        // 4 cards in a row on desktop-ish widths, 2 on phone, 1 when squeezed.
        int cols = f.Width >= 760 ? 4 : f.Width >= 380 ? 2 : 1;
        // Example: a width of 800 gives 4 columns of floor(200 − 12) = 188. A width of 500 gives 2
        // columns of 238, and 300 gives 1 column of 288.
        var w = Math.Floor(f.Width / cols - 12);
        foreach (var c in f.Children.OfType<View>())
        {
            // Only a change of more than half a unit is written, so repeated SizeChanged events
            // with the same width do not start another measure pass.
            if (Math.Abs(c.WidthRequest - w) > .5) c.WidthRequest = w;
            c.Margin = new(0, 0, 6, 12);
        }
    }

    private static View Tile(string id, string value, string caption, string glyph)
    {
        // One line with tail truncation keeps a large number from making one tile taller than the
        // others.
        var v = new Label { AutomationId = id, Text = value, FontFamily = Ui.NumberFont, FontSize = 30, TextColor = Theme.Text, LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 1 };
        var g = Ui.Glyph(glyph, 14, null);
        g.SetDynamicResource(Label.TextColorProperty, "AccentColor");
        g.HorizontalOptions = LayoutOptions.Start;
        var stack = new VerticalStackLayout { Spacing = 4 };
        stack.Add(g);
        stack.Add(v);
        stack.Add(Ui.Caption(caption));
        return Ui.Card(stack, 18);
    }

    // ----------------------------------------------------------- BarChart
    /// <summary>
    /// Vertical bar chart. Bars share a baseline; heights are scaled to the max so the chart always fills its row.
    ///  With labelEvery &gt; 1 one label spans each full group of labelEvery bars.
    /// </summary>
    private static View Bars(IList<(string Label, double Value, bool Current)> data, double height, Func<double, string> fmt, bool dim = false, int labelEvery = 1)
    {
        // Charts with more than eight bars, such as the twelve-week one, get narrower gaps so the
        // bars keep some width.
        var grid = new Grid { ColumnSpacing = data.Count > 8 ? 4 : 10, RowSpacing = 6 };
        grid.RowDefinitions.Add(new(GridLength.Auto));
        grid.RowDefinitions.Add(new(new(height)));
        grid.RowDefinitions.Add(new(GridLength.Auto));
        // The max is at least 1, so an empty list or all-zero data does not divide by zero. When
        // every value is below 1, heights are scaled against 1.
        var max = Math.Max(1, data.Count == 0 ? 1 : data.Max(d => d.Value));
        for (int i = 0; i < data.Count; i++)
        {
            grid.ColumnDefinitions.Add(new(GridLength.Star));
            var (lbl, v, current) = data[i];
            // Example with height 140 and max 60: a value of 30 gives 70 and 60 gives 140. A value
            // of 1 would give about 2.3 and is raised to 6 so it stays visible, while zero draws a
            // flat 4-unit stub.
            var bar = new BoxView { CornerRadius = 6, HeightRequest = v > 0 ? Math.Max(6, v / max * height) : 4, VerticalOptions = LayoutOptions.End, HorizontalOptions = LayoutOptions.Fill, MaximumWidthRequest = 46 };
            // Dimmed charts ignore the current and value states entirely. Otherwise today or this
            // week gets the accent colour, other non-zero bars the mid accent, and empty ones the
            // surface colour.
            if (dim) bar.Color = Theme.Surface3;
            else if (current) bar.SetDynamicResource(BoxView.ColorProperty, "AccentColor");
            else if (v > 0) bar.SetDynamicResource(BoxView.ColorProperty, "AccentMidColor");
            else bar.Color = Theme.Surface3;
            // Zero bars and dimmed charts show no value text above them.
            var val = new Label { Text = v > 0 && !dim ? fmt(v) : "", FontSize = 11, TextColor = current ? Theme.Text : Theme.TextDim, HorizontalTextAlignment = TextAlignment.Center, LineBreakMode = LineBreakMode.NoWrap };
            var lab = new Label { Text = lbl, FontSize = 11, TextColor = current ? Theme.Text : Theme.TextFaint, FontAttributes = current ? FontAttributes.Bold : FontAttributes.None, HorizontalTextAlignment = TextAlignment.Center, LineBreakMode = LineBreakMode.NoWrap };
            grid.Add(val, i, 0);
            grid.Add(bar, i, 1);
            // Grouped labels use the text of each group's middle bar. For labelEvery 3 over 12
            // bars, bars 1, 4, 7 and 10 put their label in column 0, 3, 6 and 9, each spanning
            // three columns.
            if (labelEvery <= 1) grid.Add(lab, i, 2);
            else if (i % labelEvery == labelEvery / 2 && (i - labelEvery / 2) + labelEvery <= data.Count)
            {
                // The bound check above drops the label of an incomplete trailing group. With 11
                // bars, bar 10 would need columns 9 to 11 and gets no label.
                grid.Add(lab, i - labelEvery / 2, 2);
                Grid.SetColumnSpan(lab, labelEvery);
            }
        }
        return grid;
    }

    private void AddProCards()
    {
        var weeks = HistoryStore.LastWeeks(12);
        var cur = HistoryStore.WeekStart(DateTime.Now);
        // Each week is labelled by its start date, and the bar whose start equals this week's
        // start is highlighted.
        var chartData = weeks.Select(w => (Fmt.DayMonth(w.WeekStart), (double)Fmt.Minutes(w.Seconds), w.WeekStart == cur)).ToList();
        var weeksCard = new VerticalStackLayout { Spacing = 14 };
        var wTitle = Ui.SectionTitle(L.T("TWELVE_WEEKS"));
        wTitle.AutomationId = "Hi_Weeks12";
        weeksCard.Add(wTitle);
        weeksCard.Add(Bars(chartData, 120, v => Fmt.Num((long)v), labelEvery: 3));
        weeksCard.Add(Ui.Caption(L.T("CHART_MINUTES_PER_WEEK")));
        _stack.Add(Ui.Card(weeksCard));

        var flex = new FlexLayout { Wrap = FlexWrap.Wrap, AlignItems = FlexAlignItems.Stretch };
        flex.SizeChanged += (_, _) =>
        {
            if (flex.Width <= 0) return;
            // At 760 units or more the records and monthly cards sit side by side. For example,
            // 900 gives two cards of floor(450 − 14) = 436.
            int cols = flex.Width >= 760 ? 2 : 1;
            var w = Math.Floor(flex.Width / cols - 14);
            // In a single column, Start alignment stops the shorter card from stretching to its
            // row's height.
            flex.AlignItems = cols == 1 ? FlexAlignItems.Start : FlexAlignItems.Stretch;
            foreach (var c in flex.Children.OfType<View>()) { c.WidthRequest = w; c.Margin = new(0, 0, 7, cols == 1 ? 7 : 14); }
        };

        var recs = new VerticalStackLayout { Spacing = 12 };
        var rTitle = Ui.SectionTitle(L.T("RECORDS"));
        rTitle.AutomationId = "Hi_Records";
        recs.Add(rTitle);
        var longest = HistoryStore.Longest();
        // With no logged workout the value shows a dash and no subtitle; otherwise the workout's
        // name appears under the caption.
        recs.Add(RecordRow(L.T("REC_LONGEST"), longest == null ? "—" : Fmt.Clock(longest.TotalSeconds), longest?.Name));
        recs.Add(RecordRow(L.T("REC_BEST_WEEK"), Fmt.Duration(HistoryStore.BestWeekSeconds()), null));
        recs.Add(RecordRow(L.T("REC_LONGEST_STREAK"), L.P("N_DAYS", HistoryStore.LongestStreak()), null));
        recs.Add(RecordRow(L.T("REC_COMPLETED"), Fmt.Num(HistoryStore.CompletedCount()), null));
        // Passing null always reports the all-time total here, unlike the tile, which depends on
        // the tier.
        recs.Add(RecordRow(L.T("REC_ALL_TIME"), Fmt.Duration(HistoryStore.TotalSeconds(null)), null));
        flex.Add(Ui.Card(recs));

        var months = HistoryStore.Months(12);
        var mon = new VerticalStackLayout { Spacing = 10 };
        var mTitle = Ui.SectionTitle(L.T("MONTHLY_TOTALS"));
        mTitle.AutomationId = "Hi_Months";
        mon.Add(mTitle);
        if (months.Count == 0) mon.Add(Ui.Caption(L.T("NO_DATA_YET")));
        // Each month entry gives its first day, its workout count and its total seconds, shown as
        // one row per month.
        foreach (var (first, c, s) in months)
        {
            var g = new Grid();
            g.ColumnDefinitions.Add(new(GridLength.Star));
            g.ColumnDefinitions.Add(new(GridLength.Auto));
            g.ColumnSpacing = 10;
            g.Add(Ui.Text(Fmt.MonthYear(first), 14.5), 0, 0);
            g.Add(new Label { Text = L.P("N_WORKOUTS", c) + " · " + Fmt.Duration(s), FontSize = 13.5, TextColor = Theme.TextDim, VerticalTextAlignment = TextAlignment.Center }, 1, 0);
            mon.Add(g);
        }
        flex.Add(Ui.Card(mon));
        _stack.Add(flex);
    }

    private static View RecordRow(string caption, string value, string? sub)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new(GridLength.Star));
        g.ColumnDefinitions.Add(new(GridLength.Auto));
        g.ColumnSpacing = 10;
        var info = new VerticalStackLayout { Spacing = 1 };
        info.Add(Ui.Text(caption, 14.5));
        // The subtitle line is only added when there is text, so rows without one keep a
        // single-line height.
        if (!string.IsNullOrEmpty(sub)) info.Add(Ui.Caption(sub));
        g.Add(info, 0, 0);
        g.Add(new Label { Text = value, FontSize = 16, FontAttributes = FontAttributes.Bold, TextColor = Theme.Text, VerticalTextAlignment = TextAlignment.Center }, 1, 0);
        return g;
    }

    // ------------------------------------------------------------ Pro stats
    private void AddLockedPreview()
    {
        var stack = new VerticalStackLayout { Spacing = 12 };
        var lockTitle = new HorizontalStackLayout { Spacing = 10 };
        // This reuses the same automation id as the Pro records title. Only one of the two cards
        // is built per Refresh, so the id stays unique on screen.
        var title = Ui.SectionTitle(L.T("PRO_INSIGHTS")); title.AutomationId = "Hi_Records";
        lockTitle.Add(title);
        lockTitle.Add(Ui.ProChip(10));
        stack.Add(lockTitle);
        stack.Add(Ui.Caption(L.T("PRO_INSIGHTS_HINT")));
        // A small muted bar chart so the section isn't an empty box.
        var dummy = new List<(string, double, bool)>();
        // The values are fixed and rise gently, with empty labels, so the preview shows no real
        // history to free users.
        foreach (var v in new double[] { 3, 5, 4, 6, 5, 7, 6, 8, 7, 9, 8, 10 }) dummy.Add(("", v, false));
        var miniChart = new Grid();
        miniChart.Opacity = .55;
        // Dim mode draws every bar in the surface colour with no value labels, and the wrapper's
        // opacity mutes it further.
        miniChart.Children.Add(Bars(dummy, 70, _ => "", dim: true));
        stack.Add(miniChart);
        var btn = Ui.Primary("Hi_Unlock", L.T("UNLOCK_WITH_PRO"), Glyphs.Star, 40);
        btn.HorizontalOptions = LayoutOptions.Start;
        btn.Clicked += (_, _) => _host.ShowPro(new ProRequest("REASON_HISTORY"));
        stack.Add(btn);
        _stack.Add(Ui.Card(stack));
    }

    // --------------------------------------------------------------- list
    private void AddList(bool pro)
    {
        // The set of entries depends on the tier passed in, so the empty text, the paging and the
        // hidden count below all refer to this filtered list.
        var items = HistoryStore.Visible(pro);
        var card = new VerticalStackLayout { Spacing = 4 };
        card.Add(Ui.SectionTitle(L.T(pro ? "ALL_WORKOUTS" : "LAST_7_DAYS")));
        // Spacer under the section title.
        card.Add(new BoxView { HeightRequest = 6, Color = Colors.Transparent });
        if (items.Count == 0)
        {
            // Distinguish "no completed workouts at all" from "hides sessions older than 7 days because not Pro" — the user has something to look at, just not here.
            var hasArchived = !pro && HistoryStore.Count > 0;
            var empty = Ui.Text(L.T(hasArchived ? "HISTORY_EMPTY_7" : "HISTORY_EMPTY"), 15, Theme.TextDim);
            empty.AutomationId = "Hi_Empty";
            card.Add(empty);
            if (!hasArchived) card.Add(Ui.Caption(L.T("HISTORY_EMPTY_HINT")));
        }
        // Example: with 120 entries the list shows 50 rows, then 100 and then 120 as "show more"
        // is pressed, and the button disappears once everything fits.
        int n = Math.Min(_shown, items.Count);
        for (int i = 0; i < n; i++)
        {
            card.Add(Row(items[i], i));
            // Dividers go only between rows, never after the last one.
            if (i < n - 1) card.Add(Ui.Divider());
        }
        if (items.Count > n)
        {
            var more = Ui.Subtle("Hi_More", L.T("SHOW_MORE"), Glyphs.Down, 36);
            more.HorizontalOptions = LayoutOptions.Start;
            // The page is rebuilt rather than patched, so all cards above the list are rebuilt
            // too.
            more.Clicked += (_, _) => { _shown += Page; Refresh(); };
            card.Add(more);
        }
        if (!pro)
        {
            // Entries in the store but outside the free window are counted here and offered behind
            // the Pro prompt.
            var hidden = HistoryStore.Count - items.Count;
            if (hidden > 0)
            {
                var rest = Ui.Subtle("Hi_OlderLocked", L.P("OLDER_LOCKED", hidden), Glyphs.Star, 36);
                rest.HorizontalOptions = LayoutOptions.Start;
                rest.Clicked += (_, _) => _host.ShowPro(new ProRequest("REASON_HISTORY"));
                card.Add(rest);
            }
        }
        _stack.Add(Ui.Card(card));
    }

    private View Row(HistoryEntry e, int i)
    {
        // Stopped workouts show how far they got, for example a Percent of 40 fills the stopped
        // format with "40".
        var status = e.Completed ? L.T("STATUS_COMPLETED") : L.F("STATUS_STOPPED_FMT", Fmt.Num(e.Percent));
        var lbl = new Label
        {
            AutomationId = $"Hi_Row_{i}",
            FontSize = 14.5,
            TextColor = Theme.Text,
            LineBreakMode = LineBreakMode.WordWrap,
            VerticalTextAlignment = TextAlignment.Center,
            FormattedText = new()
            {
                Spans =
                {
                    new Span { Text = Fmt.When(e.Start) + " · ", TextColor = Theme.TextDim },
                    new Span { Text = e.Name, FontAttributes = FontAttributes.Bold, TextColor = Theme.Text },
                    new Span { Text = " · " + Fmt.Clock(e.TotalSeconds) + " · ", TextColor = Theme.TextDim },
                    new Span { Text = status, TextColor = e.Completed ? Theme.Success : Theme.TextDim },
                },
            },
        };
        var dot = new BoxView { WidthRequest = 8, HeightRequest = 8, CornerRadius = 4, VerticalOptions = LayoutOptions.Center, Color = e.Completed ? Theme.Success : Theme.TextFaint };
        // A11y: the default automation id is non-unique. Tests + screen readers both need per-row labels.
        var del = Ui.Icon($"Hi_Delete_{i}", Glyphs.Delete, L.T("DELETE_ENTRY"), 34, 12, false);
        SemanticProperties.SetDescription(del, L.F("DELETE_ENTRY_FMT", Fmt.When(e.Start), e.Name));
        del.TextColor = Theme.TextDim;
        // The delete runs only after the user confirms. This callback removes the entry and shows
        // a toast but does not call Refresh itself.
        del.Clicked += (_, _) => _host.Confirm(L.T("CONFIRM_DELETE_ENTRY"), L.T("DELETE"), () =>
        {
            HistoryStore.Delete(e.Id);
            _host.Toast(L.T("ENTRY_DELETED"));
        });
        var g = new Grid { ColumnSpacing = 12, MinimumHeightRequest = 40 };
        g.ColumnDefinitions.Add(new(GridLength.Auto));
        g.ColumnDefinitions.Add(new(GridLength.Star));
        g.ColumnDefinitions.Add(new(GridLength.Auto));
        g.Add(dot, 0, 0);
        g.Add(lbl, 1, 0);
        g.Add(del, 2, 0);
        return g;
    }

    private async Task ExportAsync()
    {
        // The Pro check runs at click time, so a free user who taps the export button gets the Pro
        // prompt and no file is written.
        if (!ProManager.IsPro) { _host.ShowPro(new ProRequest("REASON_CSV")); return; }
        try
        {
            var csv = HistoryStore.ToCsv();
            // The date is formatted with the invariant culture, so the file name does not change
            // with the app's language.
            var fileName = WorkoutFiles.SafeName(L.F("CSV_FILE_NAME_FMT", DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)));
            var bridge = PlatformBridge.Current;
            if (bridge.SupportsWindowModes)
            {
                // Platforms with window modes use a save dialog. The success toast only appears
                // when SaveTextFileAsync returns true, so a cancelled dialog shows nothing.
                if (await bridge.SaveTextFileAsync(fileName, ".csv", L.T("FILE_TYPE_CSV"), csv)) _host.Toast(L.T("EXPORTED"));
            }
            else
            {
                // On other platforms the file is written directly and the toast tells the user the
                // returned path.
                var path = JsonStore.WriteExport(fileName + ".csv", csv);
                _host.Toast(L.F("EXPORTED_TO_FMT", path));
            }
        }
        catch { _host.Toast(L.T("EXPORT_FAILED")); }
    }
}
