// Part of the stand-in for the MAUI platform (see MauiHost.cs): the one main loop that the
// platform's UI thread would be, with the dispatcher, timers and SynchronizationContext on it.
using Microsoft.Maui.Dispatching;

namespace MauiHost;

/// <summary>
/// Work posted from any thread and timers that fall due run here, on the thread that made the
/// loop, and only while that thread runs it.
/// </summary>
public sealed class MainLoop : IDispatcher, IDispatcherProvider
{
    private readonly Queue<Action> _posted = new();
    private readonly List<LoopTimer> _timers = new();
    private readonly int _threadId = Environment.CurrentManagedThreadId;
    private readonly LoopSynchronizationContext _context;

    public MainLoop() => _context = new LoopSynchronizationContext(this);

    public bool IsDispatchRequired => Environment.CurrentManagedThreadId != _threadId;

    public IDispatcher? GetForCurrentThread() => IsDispatchRequired ? null : this;

    public bool Dispatch(Action action)
    {
        lock (_posted)
            _posted.Enqueue(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        var timer = new LoopTimer(this) { Interval = delay, IsRepeating = false };
        timer.Tick += (_, _) => action();
        timer.Start();
        return true;
    }

    public IDispatcherTimer CreateTimer() => new LoopTimer(this);

    /// <summary>Runs posted work until none is left, without waiting for timers.</summary>
    public void RunPending() => Run(() => RunPosted());

    /// <summary>Runs posted work and due timers for this long of real time.</summary>
    public void RunFor(TimeSpan span)
    {
        var end = DateTime.UtcNow + span;
        Run(() =>
        {
            while (true)
            {
                RunPosted();
                var now = DateTime.UtcNow;
                if (now >= end)
                    return;
                foreach (var timer in _timers.Where(t => t.Due <= now).ToList())
                    timer.Fire(now);
                RunPosted();
                // Sleeps to the next timer or the end, but wakes often enough for posted work.
                var next = _timers.Select(t => t.Due).DefaultIfEmpty(end).Min();
                var sleep = (next < end ? next : end) - DateTime.UtcNow;
                if (sleep > TimeSpan.Zero)
                    Thread.Sleep(sleep < TimeSpan.FromMilliseconds(5) ? sleep : TimeSpan.FromMilliseconds(5));
            }
        });
    }

    private void Run(Action body)
    {
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(_context);
        try
        {
            body();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    private void RunPosted()
    {
        while (true)
        {
            Action action;
            lock (_posted)
            {
                if (_posted.Count == 0)
                    return;
                action = _posted.Dequeue();
            }
            action();
        }
    }

    private sealed class LoopSynchronizationContext(MainLoop loop) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => loop.Dispatch(() => d(state));
    }

    private sealed class LoopTimer(MainLoop loop) : IDispatcherTimer
    {
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning { get; private set; }
        public DateTime Due { get; private set; }

        public event EventHandler? Tick;

        public void Start()
        {
            Due = DateTime.UtcNow + Interval;
            if (!IsRunning)
                loop._timers.Add(this);
            IsRunning = true;
        }

        public void Stop()
        {
            IsRunning = false;
            loop._timers.Remove(this);
        }

        public void Fire(DateTime now)
        {
            if (!IsRunning)
                return;
            if (IsRepeating)
                Due = now + Interval;
            else
                Stop();
            Tick?.Invoke(this, EventArgs.Empty);
        }
    }
}
