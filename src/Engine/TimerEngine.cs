using System.Collections.Generic;
using System.Linq;

namespace Tempo.Engine;

/// <summary>
/// The running workout. Plain logic with no UI dependencies, so it is
/// shared code and testable.
/// </summary>
public sealed class TimerEngine
{
    /// <summary>
    /// Seconds from a monotonic source; only differences between two readings are used.
    /// </summary>
    private readonly System.Func<double> _clock;
    private int _index;
    private double _elapsed;
    private double _length;
    private double _last;       // clock at the last advance
    private bool _halfDone;     // half-way
    /// <summary>
    /// Starts at -1 so the first reading always counts as a change.
    /// </summary>
    private int _lastShown = -1;     // compare "3, 2, 1"
    private bool _warnDone;     // "10 seconds left"

    /// <summary>
    /// clock returns seconds from a monotonic source; the stopwatch is
    /// the default, and the tests pass their own so they do not have
    /// to sleep for real.
    /// </summary>
    public TimerEngine(System.Func<double> clock = null)
    {
        // Stopwatch ticks divided by ticks per second give seconds as a double.
        _clock = clock ?? (() => System.Diagnostics.Stopwatch.GetTimestamp()
            / (double)System.Diagnostics.Stopwatch.Frequency);
    }

    public IReadOnlyList<Step> Steps => _steps;
    private List<Step> _steps = new List<Step>();

    public int Index => _index;
    public Step Current => _index >= 0 && _index < _steps.Count ? _steps[_index] : null;
    public Step NextStep => _index + 1 < _steps.Count ? _steps[_index + 1] : null;

    public bool IsRunning { get; private set; }
    public bool IsFinished { get; private set; }
    public bool HasStarted { get; private set; }

    public double StepLength => _length;
    public double Remaining => System.Math.Max(0, _length - _elapsed);

    /// <summary>
    /// What is shown on the clock. Rounded UP, so the display says 1 while
    /// the last second is still running and only says 0 when the step has
    /// ended. Without this Remaining reaches 0 before the final advance,
    /// skipping the countdown, the chime and the step change.
    /// </summary>
    public int RemainingShown => (int)System.Math.Ceiling(Remaining - 1e-9);
    public double StepProgress =>
        _length > 0 ? System.Math.Clamp(_elapsed / _length, 0, 1) : 1;

    /// <summary>Time the athlete actually worked: Work steps, not rests.</summary>
    public double WorkDone => _workDone;
    public double TotalDone => _totalDone;
    private double _workDone;
    private double _totalDone;

    /// <summary>Total length in seconds from the start, for the "2:15 / 10:40" line.</summary>
    public double TotalLength => _steps.Count == 0 ? 0 :
        _steps.Sum(s => (double)s.Seconds) + (_length - (Current?.Seconds ?? 0));

    /// <summary>
    /// The current step counts only what is left of it; later steps count in full.
    /// </summary>
    public double TotalRemaining =>
        IsFinished ? 0 : Remaining + _steps.Skip(_index + 1).Sum(s => (double)s.Seconds);

    public double TotalProgress
    {
        get
        {
            var total = TotalLength;
            return total > 0 ? System.Math.Clamp(1 - TotalRemaining / total, 0, 1) : 0;
        }
    }

    public event System.Action<Step> StepStarted;
    public event System.Action<int> Countdown;       // 3, 2, 1
    public event System.Action Halfway;
    public event System.Action EndWarning;           // 10 seconds left
    public event System.Action Finished;
    public event System.Action Changed;              // redraw

    public void Load(List<Step> steps)
    {
        IsRunning = false;
        IsFinished = false;
        HasStarted = false;
        _steps = steps ?? new List<Step>();
        _workDone = 0;
        _totalDone = 0;
        // With no steps the index clamps to 0, Current is null and the length is 0.
        EnterStep(0, announce: false);
        Changed?.Invoke();
    }

    private void EnterStep(int index, bool announce)
    {
        // Clamped so an empty list still leaves index 0 rather than -1.
        _index = System.Math.Clamp(index, 0, System.Math.Max(0, _steps.Count - 1));
        _elapsed = 0;
        _length = Current?.Seconds ?? 0;
        // Taken before any time passes, so the first change seen in Advance is a real one.
        _lastShown = RemainingShown;
        _halfDone = false;
        _warnDone = false;
        if (announce && Current != null)
            StepStarted?.Invoke(Current);
    }

    public void Start()
    {
        if (_steps.Count == 0) return;
        // Starting a finished timer plays it again from the first step with the totals cleared, and
        // announces that step as a first start does.
        if (IsFinished)
        {
            _workDone = 0; _totalDone = 0;
            IsFinished = false;
            HasStarted = false;
            EnterStep(0, announce: false);
        }
        if (IsRunning) return;
        IsRunning = true;
        // Rebases the clock so time spent paused is never counted.
        _last = _clock();
        if (!HasStarted)
        {
            HasStarted = true;
            if (Current != null) StepStarted?.Invoke(Current);
        }
        Changed?.Invoke();
    }

    public void Pause()
    {
        if (!IsRunning) return;
        // Takes in the time up to now before stopping, so a pause never drops the last part of a
        // second.
        Advance(_clock());
        IsRunning = false;
        Changed?.Invoke();
    }

    public void Toggle()
    {
        if (IsRunning) Pause(); else Start();
    }

    public void Reset()
    {
        IsRunning = false;
        IsFinished = false;
        HasStarted = false;
        _workDone = 0; _totalDone = 0;
        EnterStep(0, announce: false);
        Changed?.Invoke();
    }

    /// <summary>
    /// Called by the platform timer. Works from the clock rather than
    /// counting ticks, so a late or dropped tick does not lose time.
    /// </summary>
    public void Tick()
    {
        if (!IsRunning) return;
        Advance(_clock());
        Changed?.Invoke();
    }

    private void Advance(double now)
    {
        // Negative gaps are treated as zero, so a clock going backwards never rewinds the step.
        var delta = System.Math.Max(0, now - _last);
        _last = now;
        if (delta > 60) { IsRunning = false; return; }   // app frozen for a while: do not jump a whole step with no chime
        // Loops so one long gap can carry across several steps, each firing its own events in
        // order.
        while (delta > 0 && !IsFinished)
        {
            // Never moves past the end of the current step; what is left over goes to the next
            // step on the following loop.
            var toMove = System.Math.Min(delta, _length - _elapsed);
            _elapsed += toMove;
            delta -= toMove;
            _totalDone += toMove;
            if (Current?.Kind == StepKind.Work) _workDone += toMove;
            var shown = RemainingShown;
            if (shown != _lastShown)
            {
                _lastShown = shown;
                // "_length > shown" keeps a 2-second step from announcing 3 and a 1-second step
                // from announcing anything.
                if (shown >= 1 && shown <= 3 && _length > shown)
                    Countdown?.Invoke(shown);
                if (shown == 10 && !_warnDone)
                {
                    // Only on a real work step and not a short one
                    if (Current?.Kind == StepKind.Work && _length >= 20)
                    {
                        _warnDone = true;
                        EndWarning?.Invoke();
                    }
                }
            }
            // Half-way only on a work step of at least 20 s.
            if (!_halfDone && Current?.Kind == StepKind.Work && _length >= 20
                && _elapsed >= _length / 2)
            {
                _halfDone = true;
                Halfway?.Invoke();
            }
            // The small tolerance absorbs rounding so a step whose time is up never stalls.
            if (_elapsed >= _length - 1e-9)
            {
                if (_index + 1 >= _steps.Count)
                {
                    IsFinished = true;
                    IsRunning = false;
                    _elapsed = _length;
                    Finished?.Invoke();
                }
                else EnterStep(_index + 1, announce: true);
            }
        }
    }

    /// <summary>
    /// Returns true when bringing the clock up to date already ended the workout, so the caller
    /// must not act again.
    /// </summary>
    private bool AdvanceFinished()
    {
        Advance(_clock());
        if (!IsFinished) return false;
        Changed?.Invoke();       // it just ended before Next/Prev could act
        return true;
    }

    public void Next()
    {
        if (_steps.Count == 0 || IsFinished) return;
        if (IsRunning && AdvanceFinished()) return;
        if (_index + 1 >= _steps.Count)
        {
            IsFinished = true;
            IsRunning = false;
            _elapsed = _length;
            Finished?.Invoke();
        }
        else EnterStep(_index + 1, announce: HasStarted);
        // Rebases the clock so the new step starts full.
        if (IsRunning) _last = _clock();  // don't carry the skip into the new step
        Changed?.Invoke();
    }

    public void Previous()
    {
        if (_steps.Count == 0) return;
        // Bring the clock up to date first, so the step moved from is the
        // one the time has actually reached.
        if (IsRunning && AdvanceFinished()) return;
        if (IsFinished)
        {
            IsFinished = false;
            EnterStep(_steps.Count - 1, announce: false);
        }
        else if (_elapsed < 1.5 && _index > 0)
            EnterStep(_index - 1, announce: HasStarted);
        else
            EnterStep(_index, announce: false);           // start of the current one
        if (IsRunning) _last = _clock();
        Changed?.Invoke();
    }

    /// <summary>
    /// Lengthens the current step without restarting it, so the number
    /// of steps and their labels never change. No-op on a finished timer.
    /// </summary>
    public void AddSeconds(int seconds)
    {
        if (Current == null || IsFinished) return;
        if (IsRunning && AdvanceFinished()) return;
        // Never shorter than one second beyond the time already done, so a large negative value
        // leaves a second to run.
        _length = System.Math.Max(_elapsed + 1, _length + seconds);
        // Resynced so shortening past a countdown number does not fire that number at once.
        _lastShown = RemainingShown;
        // rebase the clock so the new time begins now
        if (IsRunning) _last = _clock();
        Changed?.Invoke();
    }
}
