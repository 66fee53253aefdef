// Stand-in for the Windows UI thread that MainThread and the MAUI dispatcher run on: one thread
// with a loop that runs dispatched and delayed actions and dispatcher timers on real time.
using System.Diagnostics;
using Microsoft.Maui.Animations;
using Microsoft.Maui.Dispatching;

namespace Tempo.Stubs;

public sealed class UiThread : IDispatcher, IDispatcherProvider
{
    readonly object _gate = new();
    readonly PriorityQueue<Action, (long Due, long Seq)> _queue = new();
    readonly Stopwatch _clock = Stopwatch.StartNew();
    readonly Thread _thread;
    long _seq;

    public UiThread()
    {
        _thread = new Thread(Run) { IsBackground = true, Name = "UI" };
        _thread.Start();
    }

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    public IDispatcher? GetForCurrentThread() => IsDispatchRequired ? null : this;

    public bool Dispatch(Action action) => DispatchDelayed(TimeSpan.Zero, action);

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        lock (_gate)
        {
            _queue.Enqueue(action, (_clock.ElapsedMilliseconds + (long)delay.TotalMilliseconds, ++_seq));
            Monitor.Pulse(_gate);
        }
        return true;
    }

    public IDispatcherTimer CreateTimer() => new Timer(this);

    /// <summary>Runs the action on the UI thread and waits for it, its errors included.</summary>
    public void Invoke(Action action)
    {
        if (!IsDispatchRequired) { action(); return; }
        var done = new TaskCompletionSource();
        Dispatch(() =>
        {
            try { action(); done.SetResult(); }
            catch (Exception e) { done.SetException(e); }
        });
        done.Task.GetAwaiter().GetResult();
    }

    void Run()
    {
        SynchronizationContext.SetSynchronizationContext(new Context(this));
        while (true)
        {
            Action next;
            lock (_gate)
            {
                while (true)
                {
                    if (!_queue.TryPeek(out _, out var at)) { Monitor.Wait(_gate); continue; }
                    var wait = at.Due - _clock.ElapsedMilliseconds;
                    if (wait <= 0) break;
                    Monitor.Wait(_gate, (int)wait);
                }
                next = _queue.Dequeue();
            }
            try { next(); }
            catch (Exception e) { Console.Error.WriteLine("[ui] " + e); }
        }
    }

    sealed class Context(UiThread ui) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => ui.Dispatch(() => d(state));
        public override void Send(SendOrPostCallback d, object? state) => ui.Invoke(() => d(state));
    }

    sealed class Timer(UiThread ui) : IDispatcherTimer
    {
        int _run;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _active;
        bool _active;
        public event EventHandler? Tick;

        public void Start()
        {
            if (_active) return;
            _active = true;
            Schedule(++_run);
        }

        public void Stop() => _active = false;

        void Schedule(int run) => ui.DispatchDelayed(Interval, () =>
        {
            // A stopped or restarted timer drops the ticks of its earlier run.
            if (!_active || run != _run) return;
            if (!IsRepeating) _active = false;
            Tick?.Invoke(this, EventArgs.Empty);
            if (_active && run == _run) Schedule(run);
        });
    }

    /// <summary>The animation ticker, firing on the UI thread as the Windows head's does.</summary>
    public sealed class Ticker : ITicker
    {
        readonly IDispatcherTimer _timer;

        public Ticker(UiThread ui)
        {
            _timer = ui.CreateTimer();
            _timer.Tick += (_, _) => Fire?.Invoke();
        }

        public bool IsRunning => _timer.IsRunning;
        public bool SystemEnabled => true;
        public int MaxFps { get; set; } = 60;
        public Action? Fire { get; set; }

        public void Start()
        {
            // This fires from a timer every 1000 / MaxFps milliseconds, which is 16 ms at 60
            // because the delay is cut to whole milliseconds. The Windows ticker fires on each
            // rendered frame instead.
            _timer.Interval = TimeSpan.FromMilliseconds(1000.0 / MaxFps);
            _timer.Start();
        }

        public void Stop() => _timer.Stop();
    }
}
