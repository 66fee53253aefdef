/*
 * Builds a modal workout editor that sits over the page. Open takes a workout, makes a sanitized
 * working copy and flattens its blocks into one editable interval list. BuildForType then lays out
 * either the simple steppers or the custom steppers plus one row per interval. Steppers and row
 * handlers write edits straight into the working copy and the list, and every change recomputes
 * the footer total through Collect. Interval rows stay parallel to the list by index, so
 * reordering, duplicating and deleting change the list and rebind rows rather than rebuilding
 * them. Save collects, validates, stores through WorkoutLibrary and returns control to the host,
 * optionally starting the workout in the session.
 */
using System.Globalization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Tempo.Engine;
using Tempo.Services;

namespace Tempo.Pages;

/// <summary>
/// Workout editor as an overlay panel on top of the current page; intervals as editable rows.
/// </summary>
public sealed class EditorView : ContentView
{
    /// <summary>
    /// Host that owns the overlay; closing, toasts, the upgrade prompt and navigation all go
    /// through it.
    /// </summary>
    private readonly IHost _host;
    private readonly Border _card;
    private readonly Label _title;
    private readonly Label _error;
    private readonly Label _total;
    private readonly Label _limitInfo;
    private readonly Entry _name;
    private readonly Button _typeSimple;
    private readonly Button _typeCustom;
    private readonly FlexLayout _settings;
    private readonly VerticalStackLayout _items;
    private readonly VerticalStackLayout _itemsSection;
    private readonly ScrollView _scroll;
    private readonly Button _addWork, _save;
    /// <summary>
    /// Row controls kept parallel to _list: row k always shows _list[k], and its handlers were
    /// created with k fixed. Rows are therefore only appended or removed at the end and rebound
    /// after any list change.
    /// </summary>
    private readonly List<ItemRow> _rows = new();

    /// <summary>
    /// Working copy being edited; Open replaces it, steppers write into it directly, and Collect
    /// clones it so the copy itself is never handed out.
    /// </summary>
    private Workout _w = new();
    private bool _isNew;
    /// <summary>
    /// Flat interval list edited by the custom rows; Collect wraps clones of it into a single
    /// block.
    /// </summary>
    private List<IntervalItem> _list = new();
    /// <summary>
    /// Set while Bind pushes values into a row, so the row's own change handlers don't write those
    /// values back into _list.
    /// </summary>
    private bool _binding;
    /// <summary>
    /// Set by Open so that the next FocusDefault call targets the name field once; later calls go
    /// to Save.
    /// </summary>
    private bool _focusName;

    /// <summary>Whether the panel is open.</summary>
    public bool IsOpen => IsVisible;

    /// <summary>
    /// The panel starts hidden and is shown by Open; everything except the per-kind steppers and
    /// the interval rows is built once here.
    /// </summary>
    public EditorView(IHost host)
    {
        _host = host;
        IsVisible = false;
        BackgroundColor = Theme.Scrim;

        // Header: title
        _title = Ui.Text("", 22, Theme.Text, FontAttributes.Bold);
        _title.AutomationId = "Ed_Title";

        _name = new Entry
        {
            AutomationId = "Ed_Name",
            FontSize = 17,
            TextColor = Theme.Text,
            PlaceholderColor = Theme.TextFaint,
            BackgroundColor = Theme.Surface2,
            MaxLength = 60,
            Placeholder = L.T("DEFAULT_WORKOUT_NAME"),
            HeightRequest = 44,
        };
        SemanticProperties.SetDescription(_name, L.T("WORKOUT_NAME"));
        // Any typing in the name clears a shown validation error.
        _name.TextChanged += (_, _) => { if (_error.IsVisible) _error.IsVisible = false; };

        _typeSimple = Ui.Chip("Ed_TypeSimple", L.T("TYPE_SIMPLE"), true, 34);
        _typeCustom = Ui.Chip("Ed_TypeCustom", L.T("TYPE_CUSTOM"), false, 34);
        _typeSimple.Clicked += (_, _) => SwitchType(WorkoutKind.Simple);
        _typeCustom.Clicked += (_, _) => SwitchType(WorkoutKind.Custom);
        var typeRow = new HorizontalStackLayout { Spacing = 8 };
        typeRow.Add(_typeSimple);
        typeRow.Add(_typeCustom);

        // time/number steppers next to each other whenever they fit
        _settings = new FlexLayout { Wrap = FlexWrap.Wrap, Direction = FlexDirection.Row, AlignItems = FlexAlignItems.End, AlignContent = FlexAlignContent.End };
        // Stepper widths depend on this layout's own width, so they are recomputed whenever it
        // resizes.
        _settings.SizeChanged += (_, _) => SizeSteppers();

        _items = new VerticalStackLayout { Spacing = 8 };

        _addWork = Ui.Secondary("Ed_AddWork", L.T("ADD_EXERCISE"), Glyphs.Add, 40);
        _addWork.Clicked += (_, _) => AddItem(Tempo.Engine.StepKind.Work);
        var addRest = Ui.Secondary("Ed_AddRest", L.T("ADD_REST"), Glyphs.Add, 40);
        addRest.Clicked += (_, _) => AddItem(Tempo.Engine.StepKind.Rest);
        var addRow = new FlexLayout { Wrap = FlexWrap.Wrap };
        _addWork.Margin = new Thickness(0, 0, 10, 8);
        addRest.Margin = new Thickness(0, 0, 10, 8);
        addRow.Add(_addWork);
        addRow.Add(addRest);

        _itemsSection = new VerticalStackLayout { Spacing = 10 };
        _itemsSection.Add(Ui.SectionTitle(L.T("INTERVALS")));
        _itemsSection.Add(Ui.Caption(L.T("INTERVALS_HINT")));
        _itemsSection.Add(_items);
        _itemsSection.Add(addRow);

        // Shown by Open only when creating a new workout while the library reports it can't add
        // more.
        _limitInfo = Ui.Caption(L.T("EDITOR_LIMIT_INFO"));
        _limitInfo.AutomationId = "Ed_LimitInfo";

        var content = new VerticalStackLayout { Spacing = 18, Padding = new Thickness(24, 4, 24, 20) };
        content.Add(Field(L.T("WORKOUT_NAME"), _name));
        content.Add(Field(L.T("WORKOUT_TYPE"), typeRow));
        content.Add(_settings);
        content.Add(_itemsSection);
        content.Add(_limitInfo);

        _scroll = new ScrollView { Content = content };

        // Footer: total + buttons
        _error = Ui.Text("", 14, Theme.Danger);
        _error.AutomationId = "Ed_Error";
        _error.IsVisible = false;
        _total = Ui.Text("", 18, Theme.Text, FontAttributes.Bold);
        _total.AutomationId = "Ed_Total";
        _total.VerticalOptions = LayoutOptions.Center;

        var cancel = Ui.Subtle("Ed_Cancel", L.T("CANCEL"), null, 40);
        cancel.Clicked += (_, _) => Close();
        _save = Ui.Secondary("Ed_Save", L.T("SAVE"), Glyphs.Save, 40);
        _save.Clicked += (_, _) => Save(false);
        var start = Ui.Primary("Ed_Start", L.T("SAVE_AND_START"), Glyphs.Play, 40);
        start.Clicked += (_, _) => Save(true);

        var actions = new FlexLayout { Wrap = FlexWrap.Wrap, JustifyContent = FlexJustify.SpaceBetween, AlignItems = FlexAlignItems.Start };
        foreach (var b in new[] { cancel, _save, start })
        {
            b.Margin = new Thickness(8, 4, 0, 4);
            actions.Add(b);
        }

        var footer = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
            },
            ColumnSpacing = 12,
        };
        footer.Add(_total, 0, 0);
        footer.Add(actions, 1, 0);

        var footerBox = new VerticalStackLayout { Spacing = 6, Padding = new Thickness(24, 12, 24, 18) };
        footerBox.Add(_error);
        footerBox.Add(footer);

        var head = new Grid
        {
            Padding = new Thickness(24, 20, 24, 8),
        };
        head.Add(_title);

        var panel = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto),
            },
        };
        panel.Add(head, 0, 0);
        panel.Add(_scroll, 0, 1);
        // The separator shares row 2 with the footer and sits at its top edge because of
        // VerticalOptions Start.
        panel.Add(new BoxView { HeightRequest = 1, Color = Theme.Stroke, VerticalOptions = LayoutOptions.Start }, 0, 2);
        panel.Add(footerBox, 0, 2);

        _card = new Border
        {
            Content = panel,
            BackgroundColor = Theme.Surface,
            Stroke = new SolidColorBrush(Theme.Stroke),
            StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 20 },
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
        };

        var overlay = new Grid();
        overlay.Children.Add(_card);
        Content = overlay;

        // The card size tracks the overlay size.
        SizeChanged += (_, _) => SizeCard();
    }

    /// <summary>
    /// Stacks a caption label above the given control.
    /// </summary>
    private static View Field(string caption, View control)
    {
        var col = new VerticalStackLayout { Spacing = 6 };
        col.Add(Ui.Caption(caption));
        col.Add(control);
        return col;
    }

    /// <summary>
    /// Fits the card into the available area minus a margin. With a width of 500 the margin is 8,
    /// so the card width is max(300, min(860, 484)) = 484; with 1200 the margin is 24 and the width
    /// is min(860, 1152) = 860. Before this view is measured it falls back to the parent's size,
    /// and it does nothing while no size is known.
    /// </summary>
    private void SizeCard()
    {
        var w = Width > 0 ? Width : (Parent as VisualElement)?.Width ?? 0;
        var h = Height > 0 ? Height : (Parent as VisualElement)?.Height ?? 0;
        if (w <= 0 || h <= 0) return;
        var margin = w < 600 ? 8 : 24;
        _card.WidthRequest = Math.Max(300, Math.Min(860, w - margin * 2));
        _card.HeightRequest = Math.Max(240, Math.Min(940, h - margin * 2));
    }

    public void Open(Workout w, bool isNew)
    {
        // The editor always works on a sanitized clone that keeps the id it was given, so saving
        // an edited workout replaces it; the id the save carries comes from this copy.
        _w = WorkoutLibrary.Sanitize(w.Clone(newId: false));
        // A new workout based on a built-in one gets a fresh id instead.
        if (isNew && w.IsBuiltIn) _w = WorkoutLibrary.Sanitize(w.Clone(newId: true));
        _isNew = isNew;

        // Guarantees one block for Repeats to read, taking its count from Rounds and never going
        // below 1.
        if (_w.Blocks.Count == 0) _w.Blocks.Add(new Block { Repeats = Math.Max(1, _w.Rounds) });

        // With one block the list is clones of its items, and the block keeps its Repeats, which
        // then drives the repeat-list stepper.
        _list = _w.Blocks.SelectMany(b => b.Items).Select(i => i.Clone()).ToList();
        // several blocks: expand their repeats into a single block
        if (_w.Blocks.Count > 1)
        {
            // Example: blocks [A, B]×2 and [C]×1 become A, B, A, B, C in one block repeated once;
            // a repeat count below 1 still contributes one pass.
            _list = _w.Blocks.SelectMany(b =>
                Enumerable.Range(0, Math.Max(1, b.Repeats)).SelectMany(_ => b.Items.Select(i => i.Clone()))).ToList();
            _w.Blocks = new() { new Block { Repeats = 1, Items = _list } };
        }

        _title.Text = L.T(isNew ? "NEW_WORKOUT" : "EDIT_WORKOUT");
        _name.Text = string.IsNullOrWhiteSpace(_w.Name) ? L.T("DEFAULT_WORKOUT_NAME") : _w.Name;

        _error.IsVisible = false;
        _limitInfo.IsVisible = isNew && !WorkoutLibrary.CanAdd;

        BuildForType();
        SizeCard();
        _focusName = true;
        Ui.ShowAnimated(this, _card);
        // The view is reused between openings, so the scroll goes back to the top.
        _scroll.ScrollToAsync(0, 0, false);
    }

    /// <summary>
    /// Hides the panel and lets the host react; unsaved edits remain only in the working copy until
    /// the next Open replaces it.
    /// </summary>
    public void Close()
    {
        IsVisible = false;
        _host.CloseEditor();
    }

    /// <summary>
    /// Right after Open, focuses the name and selects all its text so typing replaces it; otherwise
    /// focuses Save.
    /// </summary>
    public void FocusDefault()
    {
        if (_focusName)
        {
            _focusName = false;
            _name.Focus();
            _name.CursorPosition = 0;
            _name.SelectionLength = _name.Text?.Length ?? 0;
            return;
        }

        _save.Focus();
    }

    private void SwitchType(WorkoutKind kind)
    {
        if (_w.Kind == kind) return;
        if (kind == WorkoutKind.Custom)
        {
            if (!_list.Any(i => i.Kind == StepKind.Work))
            {
                // With no work interval, the list is seeded from the simple values: one unnamed
                // work step of Work seconds, plus a rest step when Rest is positive.
                _list = new() { new IntervalItem { Name = "", Kind = StepKind.Work, Seconds = _w.Work } };
                if (_w.Rest > 0) _list.Add(new IntervalItem { Name = L.T("NAME_REST"), Kind = StepKind.Rest, Seconds = _w.Rest });
            }
            // Rounds carries over as the repeat count, clamped to 1..99 by the setter.
            Repeats = _w.Rounds;
        }
        else
        {
            // Example: list [Work 40, Rest 20, Work 30] with repeats 3 gives Work 40, Rest 20,
            // Rounds 3. The list itself is kept, so switching back restores it. Work stays
            // unchanged when the list has no work step, while Rest falls to 0 when there is no
            // other step.
            var work = _list.FirstOrDefault(i => i.Kind == StepKind.Work);
            var rest = _list.FirstOrDefault(i => i.Kind != StepKind.Work);
            if (work != null) _w.Work = work.Seconds;
            _w.Rest = rest?.Seconds ?? 0;
            _w.Rounds = Repeats;
        }
        _w.Kind = kind;
        BuildForType();
    }

    /// <summary>
    /// Repeat count of the first block: it reads as at least 1, and writes are clamped to 1..99,
    /// creating the block if none exists.
    /// </summary>
    private int Repeats
    {
        get => _w.Blocks.Count > 0 ? Math.Max(1, _w.Blocks[0].Repeats) : 1;
        set
        {
            if (_w.Blocks.Count == 0) _w.Blocks.Add(new Block());
            _w.Blocks[0].Repeats = Math.Clamp(value, 1, 99);
        }
    }

    /// <summary>
    /// Rebuilds the settings steppers for the current kind and shows the interval section only for
    /// custom workouts, then resizes the steppers and updates the total.
    /// </summary>
    private void BuildForType()
    {
        var custom = _w.Kind == WorkoutKind.Custom;
        Ui.SetChip(_typeSimple, !custom);
        Ui.SetChip(_typeCustom, custom);

        _settings.Clear();
        // Each stepper writes through its apply callback into the working copy and refreshes the
        // total on every change.
        ValueStepper Stepper(string id, string labelKey, ValueStepper.Kind k, int min, int max, int value, bool off, Action<int> apply)
        {
            var s = new ValueStepper(id, L.T(labelKey), k, min, max, value, off, true, true);
            s.ValueChanged += v => { apply(v); UpdateTotal(); };
            _settings.Add(s);
            return s;
        }

        Stepper("Ed_Prepare", "LBL_PREPARE", ValueStepper.Kind.Time, 0, 600, _w.Prepare, true, v => _w.Prepare = v);
        if (!custom)
        {
            Stepper("Ed_Work", "LBL_WORK", ValueStepper.Kind.Time, 1, 5999, _w.Work, false, v => _w.Work = v);
            Stepper("Ed_Rest", "LBL_REST", ValueStepper.Kind.Time, 0, 5999, _w.Rest, true, v => _w.Rest = v);
            Stepper("Ed_Rounds", "LBL_ROUNDS", ValueStepper.Kind.Count, 1, 99, _w.Rounds, false, v => _w.Rounds = v);
        }
        else
        {
            // Custom workouts reuse the Ed_Rounds id for the repeat-list count, which is stored on
            // the block rather than in Rounds.
            Stepper("Ed_Rounds", "LBL_REPEAT_LIST", ValueStepper.Kind.Count, 1, 99, Repeats, false, v => Repeats = v);
        }
        Stepper("Ed_Sets", "LBL_SETS", ValueStepper.Kind.Count, 1, 20, _w.Sets, false, v => _w.Sets = v);
        Stepper("Ed_SetRest", "LBL_SETREST", ValueStepper.Kind.Time, 0, 3600, _w.SetRest, true, v => _w.SetRest = v);
        Stepper("Ed_Cool", "LBL_COOLDOWN", ValueStepper.Kind.Time, 0, 3600, _w.Cooldown, true, v => _w.Cooldown = v);

        _itemsSection.IsVisible = custom;
        if (custom) BuildItems();
        SizeSteppers();
        UpdateTotal();
    }

    // Steppers fill the row: the column count is whatever fits, evenly split — never a leftover strip
    private void SizeSteppers()
    {
        // Example: a width of 560 gives floor(560/178) = 3 columns and cells of floor(186.7 − 10)
        // = 176, leaving room for the 5-unit right margins; below 178 a single column is used. A
        // width is only reassigned when it moves by more than half a unit, so repeated size events
        // with the same result change nothing.
        var w = _settings.Width;
        if (w <= 0) return;
        var cols = Math.Max(1, (int)Math.Floor(w / 178));
        var cell = Math.Floor(w / cols - 10);
        foreach (var v in _settings.Children.OfType<View>())
        {
            if (Math.Abs(v.WidthRequest - cell) > 0.5) v.WidthRequest = cell;
            v.Margin = new Thickness(0, 0, 5, 5);
        }
    }

    // ---------- interval rows ----------
    private void BuildItems()
    {
        // Drops every row and recreates one per interval.
        _items.Clear();
        _rows.Clear();
        SyncRows();
    }

    /// <summary>
    /// Adds or removes rows at the end until the count matches _list, then rebinds from index from
    /// onward. Callers pass the first index whose content or neighbours changed, and a negative
    /// value is treated as 0.
    /// </summary>
    private void SyncRows(int from = 0)
    {
        while (_rows.Count < _list.Count)
        {
            var row = NewRow(_rows.Count);
            _rows.Add(row);
            _items.Add(row.View);
        }
        while (_rows.Count > _list.Count)
        {
            var r = _rows[^1];
            _rows.RemoveAt(_rows.Count - 1);
            _items.Remove(r.View);
        }
        for (var i = Math.Max(0, from); i < _rows.Count; i++) Bind(i);
    }

    /// <summary>
    /// Copies interval i into row i: kind chip text and phase colour, name, duration, and whether
    /// the move buttons are usable (Up off on the first row, Down off on the last).
    /// </summary>
    private void Bind(int i)
    {
        var r = _rows[i];
        var it = _list[i];
        var isWork = it.Kind == StepKind.Work;
        var col = Theme.PhaseColor(isWork ? StepKind.Work : StepKind.Rest);

        r.Kind.Text = L.T(isWork ? "KIND_WORK" : "KIND_REST");
        r.Kind.BackgroundColor = col.WithAlpha(0.20f);
        r.Kind.TextColor = col;

        _binding = true;
        try
        {
            // The trimmed comparison leaves a user's untrimmed text alone, since the name handler
            // stores it trimmed.
            if ((r.Name.Text ?? "").Trim() != it.Name) r.Name.Text = it.Name;
            r.Name.Placeholder = L.T(isWork ? "EXERCISE_PLACEHOLDER" : "NAME_REST");
            if (r.Dur.Value != it.Seconds) r.Dur.SetValue(it.Seconds);
        }
        finally { _binding = false; }

        r.Up.IsEnabled = i > 0;
        r.Down.IsEnabled = i < _list.Count - 1;
    }

    /// <summary>
    /// Builds the controls for slot i; every handler captures i and ignores events once the list
    /// has shrunk below it.
    /// </summary>
    private ItemRow NewRow(int i)
    {
        var kind = new Button
        {
            AutomationId = $"Ed_Item{i}_Kind",
            FontSize = 13,
            FontAttributes = FontAttributes.Bold,
            HeightRequest = 36,
            WidthRequest = 86,
            CornerRadius = 18,
            Padding = new Thickness(8, 0),
            BorderWidth = 0,
        };
        ToolTipProperties.SetText(kind, L.T("TOGGLE_KIND"));
        kind.Clicked += (_, _) =>
        {
            if (i >= _list.Count) return;
            // Flips between work and rest, then rebinds to update the chip colour, label and name
            // placeholder.
            _list[i].Kind = _list[i].Kind == StepKind.Work ? StepKind.Rest : StepKind.Work;
            Bind(i);
            UpdateTotal();
        };

        var name = new Entry
        {
            AutomationId = $"Ed_Item{i}_Name",
            FontSize = 15,
            TextColor = Theme.Text,
            PlaceholderColor = Theme.TextFaint,
            BackgroundColor = Theme.Surface,
            MaxLength = 40,
            MinimumWidthRequest = 150,
            HeightRequest = 40,
            VerticalOptions = LayoutOptions.Center,
        };
        SemanticProperties.SetDescription(name, L.F("INTERVAL_NAME_FMT", i + 1));
        name.TextChanged += (_, e) =>
        {
            if (_binding || i >= _list.Count) return;
            _list[i].Name = (e.NewTextValue ?? "").Trim();
        };

        // 30 seconds is only the starting value for a slot past the end of the list; Bind sets the
        // real value.
        var dur = new ValueStepper($"Ed_Item{i}_Dur", L.F("INTERVAL_DURATION_FMT", i + 1),
            ValueStepper.Kind.Time, 1, 5999, i < _list.Count ? _list[i].Seconds : 30, false, false, false)
        { WidthRequest = 176, VerticalOptions = LayoutOptions.Center };
        dur.ValueChanged += v =>
        {
            if (_binding || i >= _list.Count) return;
            _list[i].Seconds = v;
            UpdateTotal();
        };

        var up = Ui.Icon($"Ed_Item{i}_Up", Glyphs.Up, L.T("MOVE_UP"), 34, 12);
        up.Clicked += (_, _) => Move(i, -1);
        var down = Ui.Icon($"Ed_Item{i}_Down", Glyphs.Down, L.T("MOVE_DOWN"), 34, 12);
        down.Clicked += (_, _) => Move(i, 1);
        var dup = Ui.Icon($"Ed_Item{i}_Dup", Glyphs.Copy, L.T("DUPLICATE"), 34, 12);
        dup.Clicked += (_, _) => Duplicate(i);
        var del = Ui.Icon($"Ed_Item{i}_Del", Glyphs.Delete, L.T("DELETE"), 34, 12);
        del.Clicked += (_, _) => DeleteItem(i);

        var row = new FlexLayout { Wrap = FlexWrap.Wrap, Direction = FlexDirection.Row, AlignItems = FlexAlignItems.Start };
        // The number depends only on the slot, so the label isn't kept in ItemRow and is never
        // rebound.
        var num = new Label
        {
            Text = (i + 1).ToString(CultureInfo.InvariantCulture),
            FontFamily = Ui.NumberFont,
            FontSize = 14,
            TextColor = Theme.TextFaint,
            WidthRequest = 26,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center,
        };
        foreach (var v in new View[] { num, kind, name, dur, up, down, dup, del })
        {
            v.Margin = new Thickness(0, 3, 8, 3);
            row.Add(v);
        }
        // The name entry takes up spare width, starting from a basis of 170 units.
        FlexLayout.SetGrow(name, 1);
        FlexLayout.SetBasis(name, new FlexBasis(170, isRelative: false));

        var box = new Border
        {
            Content = row,
            BackgroundColor = Theme.Surface2,
            StrokeThickness = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 14 },
            Padding = new Thickness(10, 6),
        };
        return new ItemRow(box, kind, name, dur, up, down, del);
    }

    /// <summary>
    /// Swaps interval i with its neighbour in direction dir (−1 up, +1 down), ignoring moves off
    /// either end, then rebinds both rows.
    /// </summary>
    private void Move(int i, int dir)
    {
        var j = i + dir;
        if (i >= _list.Count || j < 0 || j >= _list.Count) return;
        (_list[i], _list[j]) = (_list[j], _list[i]);
        Bind(i);
        Bind(j);
        UpdateTotal();
        // focus follows the moved row, here or at the neighbouring slot
        var r = _rows[j];
        var target = dir < 0 ? r.Up : r.Down;
        var other = dir < 0 ? r.Down : r.Up;
        var focus = target.IsEnabled ? target : other;
        Dispatcher.Dispatch(() => focus.Focus());
    }

    /// <summary>
    /// Inserts a clone right after i unless the list already holds WorkoutLibrary.MaxIntervals
    /// items. Rebinding from i covers the shifted rows and the new last row that SyncRows appends.
    /// </summary>
    private void Duplicate(int i)
    {
        if (i >= _list.Count) return;
        if (_list.Count >= WorkoutLibrary.MaxIntervals)
        {
            _host.Toast(L.T("MAX_INTERVALS"));
            return;
        }
        _list.Insert(i + 1, _list[i].Clone());
        SyncRows(i);
        UpdateTotal();
    }

    private void DeleteItem(int i)
    {
        if (i >= _list.Count) return;
        _list.RemoveAt(i);
        // Rebinding starts one row before i, so the previous row's Down button is refreshed when
        // that row has become the last.
        SyncRows(Math.Max(0, i - 1));
        UpdateTotal();
        // focus follows the delete to the spot it now sits at
        var target = i < _rows.Count ? _rows[i].Del : _rows.Count > 0 ? _rows[^1].Del : _addWork;
        Dispatcher.Dispatch(() => target.Focus());
    }

    /// <summary>
    /// Appends a default interval, either unnamed 40-second work or named 20-second rest, under the
    /// same limit as Duplicate.
    /// </summary>
    private void AddItem(StepKind kind)
    {
        if (_list.Count >= WorkoutLibrary.MaxIntervals)
        {
            _host.Toast(L.T("MAX_INTERVALS"));
            return;
        }
        _list.Add(kind == StepKind.Work
            ? new IntervalItem { Name = "", Kind = StepKind.Work, Seconds = 40 }
            : new IntervalItem { Name = L.T("NAME_REST"), Kind = StepKind.Rest, Seconds = 20 });
        // Starting at the previous last row re-enables its Down button; when the list was empty,
        // the index −1 is raised to 0.
        SyncRows(_list.Count - 2);
        UpdateTotal();
        // The scroll to the end of the rows waits 60 ms, so it runs after the new row has been
        // added.
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(60), () =>
            _scroll.ScrollToAsync(_items, ScrollToPosition.End, true));
    }

    /// <summary>
    /// Builds the workout that would be saved without changing the working copy. The name is
    /// trimmed. A custom workout gets a single block of cloned intervals, with Rounds mirroring the
    /// repeat count, while a simple workout gets no blocks.
    /// </summary>
    private Workout Collect()
    {
        var w = _w.Clone(newId: false);
        w.Name = (_name.Text ?? "").Trim();
        if (w.Kind == WorkoutKind.Custom)
        {
            w.Blocks = new() { new Block { Repeats = Repeats, Items = _list.Select(i => i.Clone()).ToList() } };
            w.Rounds = Repeats;
        }
        else
        {
            w.Blocks = new List<Block>();
        }
        return w;
    }

    private void UpdateTotal()
    {
        var w = Collect();
        // A custom workout without any work interval shows a total of zero seconds.
        var totalSec = w.Kind != WorkoutKind.Custom || _list.Any(i => i.Kind == StepKind.Work)
            ? WorkoutText.TotalSeconds(w) : 0;
        _total.Text = L.F("TOTAL_FMT", Fmt.Clock(totalSec));
    }

    /// <summary>
    /// Checks the name first, then that a custom workout has at least one work interval. The first
    /// error found is shown in the footer, and the result is true only when there is none; focus
    /// moves to the name only for the name error.
    /// </summary>
    private bool Validate(Workout w)
    {
        string? err = null;
        if (string.IsNullOrWhiteSpace(w.Name)) err = L.T("ERR_NAME");
        else if (w.Kind == WorkoutKind.Custom && !_list.Any(i => i.Kind == StepKind.Work)) err = L.T("ERR_NO_WORK");

        _error.Text = err ?? "";
        _error.IsVisible = err != null;
        if (err != null && string.IsNullOrWhiteSpace(w.Name)) _name.Focus();
        return err == null;
    }

    private void Save(bool start)
    {
        var w = Collect();
        if (!Validate(w)) return;
        // Sanitized before storing, as Open does for the working copy.
        WorkoutLibrary.Sanitize(w);

        var result = WorkoutLibrary.Save(w);
        // When the library is full nothing is stored, and the upgrade prompt gets a callback that
        // can still run the unsaved workout.
        if (result == SaveResult.Limit)
        {
            _host.ShowPro(new ProRequest("REASON_LIMIT")
            {
                StartUnsaved = () =>
                {
                    Close();
                    Session.Load(w, "", start: true);
                    _host.Navigate(Section.Timer);
                },
            });
            return;
        }

        Close();
        if (start)
        {
            // The saved workout is loaded into the session before the timer page is shown.
            Session.LoadOwn(w, true);
            _host.Navigate(Section.Timer);
        }
        else
        {
            // only a change to the current plan means replaying it from the start
            if (Session.Key == w.Id) Session.Rebuild();
            _host.Toast(L.T(result == SaveResult.Added ? "WORKOUT_SAVED" : "WORKOUT_UPDATED"));
        }
    }

    /// <summary>
    /// Holds the controls of one interval row that Bind and the focus handling update.
    /// </summary>
    private sealed class ItemRow(Border view, Button kind, Entry name, ValueStepper dur, Button up, Button down, Button del)
    {
        public Border View { get; } = view;
        public Button Kind { get; } = kind;
        public Entry Name { get; } = name;
        public ValueStepper Dur { get; } = dur;
        public Button Up { get; } = up;
        public Button Down { get; } = down;
        public Button Del { get; } = del;
    }
}
