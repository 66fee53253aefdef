using Microsoft.Maui.Dispatching;
using Tempo.Engine;
using Tempo.Models;

namespace Tempo.Services;

/// <summary>
/// The current workout and the one ticking timer of the app. The user picks a plan: the freeform
/// <see cref="QuickKey"/> timer (editable values) or any saved workout (built-in, Pro or the user's
/// own); changes trigger a recalculation (expanding sets, cooldown and the last-round rule).
/// Owns the timer, history recording and completion reaction - the engine only keeps the time.
/// </summary>
public static class Session
{
    public const string QuickKey = "quick";

    public static TimerEngine Engine { get; } = new();
    public static Workout Workout { get; private set; } = new();
    public static string Key { get; private set; } = "";

    public static bool IsQuick => Key == QuickKey;
    public static bool IsTemplate => Templates.IsKey(Key);
    /// <summary>
    /// An empty key means neither quick, template nor own, e.g. after the running workout was
    /// deleted.
    /// </summary>
    public static bool IsOwn => Key.Length > 0 && !IsQuick && !IsTemplate;
    public static bool IsSimpleTemplate => IsTemplate && Workout.Kind == WorkoutKind.Simple;

    // Editable values block: always on the quick timer, and on a simple (Tabata-style) built-in
    // template until the workout actually begins.
    public static bool QuickSetupVisible => !Engine.HasStarted && (IsQuick || IsSimpleTemplate);

    public static bool InProgress => Engine.HasStarted && !Engine.IsFinished;

    public static event Action? Changed;
    public static event Action? WorkoutLoaded;
    public static event Action<HistoryEntry, bool>? Completed;          // entry, whether it repeated automatically
    public static event Action<HistoryEntry>? StoppedEarly;             // a workout stopped before it finished

    private static IDispatcherTimer? _ticker;
    private static bool _init;

    public static void Init()
    {
        if (_init) return;
        _init = true;

        Engine.StepStarted += s => Cues.StepStarted(s, Engine.NextStep);
        Engine.Countdown += Cues.Countdown;
        Engine.Halfway += Cues.Halfway;
        Engine.EndWarning += Cues.EndWarning;
        Engine.Finished += OnFinished;
        Engine.Changed += OnEngineChanged;

        LoadLast();
    }

    private static void LoadLast()
    {
        var key = AppSettings.LastWorkout;
        if (key == QuickKey)
        {
            Load(BuildQuick(), QuickKey, remember: false);
        }
        else if (Templates.IsKey(key))
        {
            Load(Templates.Get(key), key, remember: false);
        }
        else if (WorkoutLibrary.Find(key) is { } own)
        {
            Load(own.Clone(), own.Id, remember: false);
        }
        else
        {
            Load(Templates.Get("tabata"), "tabata", remember: false);
        }
    }

    // One place that rebuilds the quick timer, so starting it and First Aid agree on the values.
    public static Workout BuildQuick() => new()
    {
        Id = QuickKey,
        Name = L.T("QUICK_TIMER"),
        Kind = WorkoutKind.Simple,
        Prepare = Math.Clamp(AppSettings.QPrepare, 0, 600),
        Work = Math.Clamp(AppSettings.QWork, 1, 5999),
        Rest = Math.Clamp(AppSettings.QRest, 0, 5999),
        Rounds = Math.Clamp(AppSettings.QRounds, 1, 99),
        Sets = Math.Clamp(AppSettings.QSets, 1, 20),
        SetRest = Math.Clamp(AppSettings.QSetRest, 0, 3600),
        Cooldown = Math.Clamp(AppSettings.QCool, 0, 3600),
    };

    /// <summary>
    /// Any stopped run is recorded before the workout changes, since the entry reads the old
    /// Workout and engine.
    /// </summary>
    public static void Load(Workout w, string key, bool remember = true, bool start = false)
    {
        CancelRepeat();
        RecordStopIfNeeded();
        Workout = w;
        Key = key ?? "";
        // Rebuilding here clears a pending rebuild, because the plan is already fresh.
        Engine.Load(Planner.Expand(w, AppSettings.SkipLastRest));
        _rebuildPending = false;
        if (remember && Key.Length > 0)
        {
            AppSettings.LastWorkout = Key;
            if (IsOwn) WorkoutLibrary.MarkUsed(Key);
        }
        WorkoutLoaded?.Invoke();
        Changed?.Invoke();
        if (start) Toggle();
    }

    public static void LoadTemplate(string key, bool start = false) => Load(Templates.Get(key), key, start: start);
    public static void LoadQuick() => Load(BuildQuick(), QuickKey);
    public static void LoadOwn(Workout own, bool start = false) => Load(own.Clone(), own.Id, start: start);

    // Re-expands the current plan from its source (settings / deletion); while a workout runs,
    // this waits for the next reset.
    public static void Rebuild()
    {
        if (InProgress) { _rebuildPending = true; return; }
        _rebuildPending = false;
        // A deleted own workout matches no branch and keeps the current plan.
        if (IsQuick) Workout = BuildQuick();
        else if (IsTemplate) Workout = Templates.Get(Key);
        else if (IsOwn && WorkoutLibrary.Find(Key) is { } own) Workout = own.Clone();
        var wasFinished = Engine.IsFinished;
        Engine.Load(Planner.Expand(Workout, AppSettings.SkipLastRest));
        // A finished workout re-expanded must not be restarted by a scheduled auto-repeat.
        if (wasFinished) CancelRepeat();
        WorkoutLoaded?.Invoke();
        Changed?.Invoke();
    }

    public static void UpdateQuick(Action apply)
    {
        if (InProgress) return;
        if (!IsQuick && IsSimpleTemplate)
        {
            // First edit of a Tabata-style template: move its plan onto the quick timer, so the
            // user keeps what was already set instead of jumping back to default values.
            AppSettings.QPrepare = Workout.Prepare;
            AppSettings.QWork = Workout.Work;
            AppSettings.QRest = Workout.Rest;
            AppSettings.QRounds = Workout.Rounds;
            AppSettings.QSets = Workout.Sets;
            AppSettings.QSetRest = Workout.SetRest;
            AppSettings.QCool = Workout.Cooldown;
        }
        apply();
        CancelRepeat();
        Workout = BuildQuick();
        Key = QuickKey;
        AppSettings.LastWorkout = QuickKey;
        Engine.Load(Planner.Expand(Workout, AppSettings.SkipLastRest));
        WorkoutLoaded?.Invoke();
        Changed?.Invoke();
    }

    public static void OnOwnDeleted(string id)
    {
        if (Key != id) return;
        // Deleted while running: the run goes on but the key is cleared, so it is no longer
        // treated as an own workout.
        if (InProgress) { Key = ""; return; }
        LoadQuick();
    }

    public static void Toggle()
    {
        CancelRepeat();
        // The rebuild pending during the run is applied here too, via ResetEngine.
        if (Engine.IsFinished) ResetEngine(); // starting a finished workout: back to the top
        // The start time is set only for a fresh start, so resuming after a pause keeps it.
        if (!Engine.HasStarted) _startedAt = DateTime.Now;
        Engine.Toggle();
    }

    public static void Reset()
    {
        CancelRepeat();
        RecordStopIfNeeded();
        ResetEngine();
    }

    public static void Again()
    {
        CancelRepeat();
        ResetEngine();
        _startedAt = DateTime.Now;
        Engine.Start();
    }

    public static void Next()
    {
        // Before the start, skipping needs a next step to go to.
        if (Engine.IsFinished || !Engine.HasStarted && Engine.NextStep is null) return;
        CancelRepeat();
        Engine.Next();
    }

    public static void Previous()
    {
        if (Engine.IsFinished) return;
        CancelRepeat();
        Engine.Previous();
    }

    public static void AddSeconds(int s) => Engine.AddSeconds(s);

    private static void ResetEngine()
    {
        Engine.Reset();
        if (_rebuildPending) Rebuild();
    }

    // App closing: pauses the ticking timer, waits for the queued writes and records a stopped
    // workout right away.
    public static void OnAppClosing()
    {
        try
        {
            if (Engine.IsRunning) Engine.Pause();
            // Flushed before recording the stop, which writes at once rather than through the
            // queue.
            SaveQueue.Flush(); // the writes go via the queue; durable before the app turns off
            RecordStopIfNeeded(true);
            SetAwake(false);
        }
        catch { }
    }

    // After returning, the buttons decide again (settings or a mode may have changed it).
    public static void ApplyKeepAwake() => SetAwake(Engine.IsRunning && AppSettings.KeepAwake);

    // ---- completion / history ----

    private static bool _recorded;
    private static bool _rebuildPending;

    private static void OnFinished()
    {
        TrackWork();
        // Finished without ever starting: the plan has no time at all.
        if (!Engine.HasStarted)
        {
            // Everything was zero: there is nothing to record or celebrate.
            Engine.Reset();
            return;
        }
        if (!_recorded)
        {
            _recorded = true;
            Cues.Finished();
            var entry = MakeEntry(completed: true);
            HistoryStore.Add(entry);
            // Example: 8 × 20 s of planned work is 160 s, so at least 80 s of work done triggers
            // the Pro check.
            if (Engine.WorkDone >= 0.5 * Planner.WorkSeconds(Engine.Steps)) ProManager.OnHappyMoment();
            var repeat = AppSettings.AutoRepeat;
            Completed?.Invoke(entry, repeat);
            if (repeat)
            {
                // Any user action in the next 4 s bumps the token and so cancels the auto-repeat.
                var token = ++_repeatToken;
                Microsoft.Maui.Controls.Application.Current?.Dispatcher.DispatchDelayed(
                    TimeSpan.FromSeconds(4), () =>
                    {
                        if (token == _repeatToken && Engine.IsFinished) Again();
                    });
            }
        }
    }

    private static int _repeatToken;
    private static void CancelRepeat() => _repeatToken++;

    // Work intervals that actually produced something: work of at least half its planned length.
    // The current, unfinished interval only counts once the workout has completed.
    private static int WorkIntervalsDone(bool completed)
    {
        var steps = Engine.Steps;
        int n = 0;
        foreach (var (i, done) in _stepWork)
        {
            if (i >= steps.Count) continue;
            if (!completed && i >= Engine.Index) continue;
            // The 1e-6 margin lets exactly half count despite floating-point sums: 10 s of a 20 s
            // interval counts.
            if (done >= steps[i].Seconds * 0.5 - 1e-6) n++;
        }
        return n;
    }

    private static HistoryEntry MakeEntry(bool completed) => new()
    {
        Start = _startedAt,
        Name = string.IsNullOrWhiteSpace(Workout.Name) ? L.T("DEFAULT_WORKOUT_NAME") : Workout.Name,
        TotalSeconds = (int)Math.Round(Engine.TotalDone),
        WorkSeconds = (int)Math.Round(Engine.WorkDone),
        Rounds = WorkIntervalsDone(completed),
        Completed = completed,
        Percent = completed ? 100 : Math.Clamp((int)Math.Round(Engine.TotalProgress * 100), 0, 99),
    };

    // A stopped workout with at least a minute of work gets a partial entry;
    // writeNow=true forces the disk write.
    private static void RecordStopIfNeeded(bool writeNow = false)
    {
        TrackWork();
        // Under 60 s of work, or already recorded in this run, nothing is written.
        if (_recorded || !InProgress || Engine.WorkDone < 60) return;
        _recorded = true;
        var entry = MakeEntry(completed: false);
        HistoryStore.Add(entry, writeNow);
        StoppedEarly?.Invoke(entry);
    }

    // How many seconds each work interval actually ran, for "rounds completed".
    private static readonly Dictionary<int, double> _stepWork = new();
    private static double _lastWorkDone;

    // Called from the tick (and before anything that changes the step/time): counts the work
    // seconds of the current step. A reset clears the table.
    private static void TrackWork()
    {
        // Not started means reset: the per-interval table and the recorded flag start over for the
        // next run.
        if (!Engine.HasStarted) { _stepWork.Clear(); _lastWorkDone = 0; _recorded = false; return; }
        var now = Engine.WorkDone;
        var delta = now - _lastWorkDone;
        _lastWorkDone = now;
        // Only growth in work time is counted; a reset-to-lower or unchanged value adds nothing.
        if (delta <= 0) return;
        var steps = Engine.Steps;
        var i = Math.Min(Engine.Index, steps.Count - 1);
        while (i >= 0 && steps[i].Kind != StepKind.Work) i--;
        if (i >= 0) _stepWork[i] = _stepWork.GetValueOrDefault(i) + delta;
    }

    // Keeps awake exactly while the timer runs and keeping awake is wanted (setting and mode).
    private static void OnEngineChanged()
    {
        TrackWork();
        if (Engine.IsRunning) StartTicker();
        else StopTicker();
        SetAwake(Engine.IsRunning && AppSettings.KeepAwake);
        Changed?.Invoke();
    }

    private static void StartTicker()
    {
        // A single timer is created lazily and reused; without a dispatcher no ticking starts.
        if (_ticker is null)
        {
            var d = Microsoft.Maui.Controls.Application.Current?.Dispatcher;
            if (d is null) return;
            _ticker = d.CreateTimer();
            _ticker.Interval = TimeSpan.FromMilliseconds(100);
            _ticker.IsRepeating = true;
            _ticker.Tick += (_, _) =>
            {
                // An exception in one tick is swallowed so the timer keeps going.
                try { Engine.Tick(); }
                catch { }
            };
        }
        if (!_ticker.IsRunning) _ticker.Start();
    }

    private static void StopTicker()
    {
        if (_ticker?.IsRunning == true) _ticker.Stop();
    }

    private static void SetAwake(bool on)
    {
        // Only a real change touches the display setting.
        if (_awake == on) return;
        _awake = on;
        try { Microsoft.Maui.Devices.DeviceDisplay.Current.KeepScreenOn = on; }
        catch { }
    }

    private static bool _awake;
    private static DateTime _startedAt = DateTime.Now;
}
