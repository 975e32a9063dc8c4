/*
 * Tracks three sources of loading activity (a launch phase, the current navigation, and a count of
 * running operations) and folds them into one ProgressVisibility pair of opaque and visible,
 * raised through VisibilityChanged. Each mutator changes fields under _sync, recomputes the pair
 * through TryCapture, and takes a new version only when the pair changed. Publish then raises the
 * event outside _sync and drops any version no newer than the last one raised. A launch ends
 * through ReleaseLaunch, through the ceiling timer started by BeginLaunch, or once its first
 * navigation settles and the minimum duration has passed, with a generation number making
 * callbacks from earlier launches inert.
 */
using System.Diagnostics;

namespace EvtaRo.Services;

/// <summary>
/// Owns the shared browser loading/progress policy.
/// </summary>
public sealed class BrowserProgressCoordinator : IDisposable
{
    /// <summary>
    /// Default floor for how long launch progress stays up, counted from BeginLaunch, when the
    /// first navigation succeeds early.
    /// </summary>
    public static readonly TimeSpan DefaultMinimumLaunchDuration = TimeSpan.FromMilliseconds(4096);
    /// <summary>
    /// Default ceiling: the launch is released this long after BeginLaunch even if no navigation
    /// ever completes.
    /// </summary>
    public static readonly TimeSpan DefaultMaximumLaunchDuration = TimeSpan.FromMilliseconds(60000);

    private readonly IProgressScheduler _scheduler;
    private readonly Func<TimeSpan> _clock;
    private readonly TimeSpan _minimumLaunchDuration;
    private readonly TimeSpan _maximumLaunchDuration;
    /// <summary>
    /// Guards every state field below; _publishSync only orders event raising, so the event is
    /// never raised while _sync is held.
    /// </summary>
    private readonly object _sync = new();
    private readonly object _publishSync = new();

    /// <summary>
    /// Timer handles for the current launch; they are disposed and nulled together whenever the
    /// launch ends or the coordinator is disposed.
    /// </summary>
    private IDisposable _minimumLaunchTimer;
    private IDisposable _maximumLaunchTimer;
    private ProgressVisibility _visibility;
    /// <summary>
    /// Clock reading at BeginLaunch, used by CompleteNavigation to work out how much of the minimum
    /// duration is left.
    /// </summary>
    private TimeSpan _launchStartedAt;
    /// <summary>
    /// Incremented for each launch; timer callbacks capture it and do nothing once a newer launch
    /// has started.
    /// </summary>
    private long _launchGeneration;
    private bool _launchActive;
    /// <summary>
    /// Becomes true when the launch's first navigation completes or fails, or when the launch is
    /// released; after that, navigations no longer affect launch timing.
    /// </summary>
    private bool _launchNavigationSettled;
    private bool _initialNavigationCompleted;
    private bool _navigationActive;
    private bool _disposed;
    /// <summary>
    /// Never goes below zero, because EndOperation ignores calls made when it is already zero.
    /// </summary>
    private int _operationCount;
    /// <summary>
    /// _version counts state changes under _sync, while _publishedVersion is the highest version
    /// actually raised, under _publishSync.
    /// </summary>
    private long _version;
    private long _publishedVersion;

    public BrowserProgressCoordinator()
        : this(new TimerProgressScheduler(), CreateMonotonicClock(),
               DefaultMinimumLaunchDuration, DefaultMaximumLaunchDuration)
    {
    }

    /// <summary>
    /// Durations are not checked; with a zero or negative minimum, remaining in CompleteNavigation
    /// is always &lt;= 0, so the launch is released as soon as a navigation succeeds.
    /// </summary>
    public BrowserProgressCoordinator(IProgressScheduler scheduler,
                                      Func<TimeSpan> clock,
                                      TimeSpan minimumLaunchDuration,
                                      TimeSpan maximumLaunchDuration)
    {
        ArgumentNullException.ThrowIfNull(scheduler);
        ArgumentNullException.ThrowIfNull(clock);
        _scheduler = scheduler;
        _clock = clock;
        _minimumLaunchDuration = minimumLaunchDuration;
        _maximumLaunchDuration = maximumLaunchDuration;
    }

    /// <summary>
    /// Raised on whichever thread caused the change, including the thread the scheduler runs
    /// callbacks on; versions arrive in increasing order, though a superseded state may be skipped.
    /// </summary>
    public event Action<ProgressVisibility> VisibilityChanged;

    /// <summary>
    /// The last computed state, which may be ahead of what VisibilityChanged has raised so far.
    /// </summary>
    public ProgressVisibility Visibility
    {
        get
        {
            lock (_sync)
            {
                return _visibility;
            }
        }
    }

    public bool IsLaunchActive
    {
        get
        {
            lock (_sync)
            {
                return _launchActive;
            }
        }
    }

    public bool IsNavigationActive
    {
        get
        {
            lock (_sync)
            {
                return _navigationActive;
            }
        }
    }

    public int OperationCount
    {
        get
        {
            lock (_sync)
            {
                return _operationCount;
            }
        }
    }

    /// <summary>
    /// Visible while any activity is live; opaque only during a launch whose navigation has not yet
    /// succeeded. Example: launch active with navigation done gives (opaque false, visible true);
    /// no launch but 2 operations gives (false, true); nothing active gives (false, false).
    /// </summary>
    public static ProgressVisibility Compute(bool launchActive,
                                             bool initialNavigationCompleted,
                                             bool navigationActive,
                                             int operationCount)
    {
        bool visible = launchActive || navigationActive || operationCount > 0;
        bool opaque = launchActive && !initialNavigationCompleted;
        return new ProgressVisibility(opaque, visible);
    }

    /// <summary>
    /// The end of a Navigation scope is always treated as a successful completion.
    /// </summary>
    public void Update(ProgressScope scope, bool active)
    {
        switch (scope)
        {
            case ProgressScope.Launch:
                if (active)
                    BeginLaunch();
                else
                    ReleaseLaunch();
                break;
            case ProgressScope.Navigation:
                if (active)
                    SetNavigationActive(true);
                else
                    CompleteNavigation(true);
                break;
            case ProgressScope.Operation:
                if (active)
                    BeginOperation();
                else
                    EndOperation();
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(scope), scope, "Unknown progress scope.");
        }
    }

    /// <summary>
    /// A second call during an active launch is ignored, so the first launch keeps its start time
    /// and ceiling timer; the flags are reset so the new launch starts out opaque.
    /// </summary>
    public void BeginLaunch()
    {
        long generation;
        ProgressVisibility state;
        long version;
        lock (_sync)
        {
            if (_disposed || _launchActive)
                return;
            _launchActive = true;
            _launchNavigationSettled = false;
            _initialNavigationCompleted = false;
            _launchStartedAt = _clock();
            // The lambda captures this launch's generation, which a later launch will make stale.
            generation = ++_launchGeneration;
            _maximumLaunchTimer = _scheduler.Schedule(
                _maximumLaunchDuration,
                () => OnLaunchCeilingElapsed(generation));
            // When the recomputed pair equals the current one, nothing is published.
            if (!TryCapture(out state, out version))
                return;
        }
        Publish(state, version);
    }

    /// <summary>
    /// Ends the launch at once and skips any remaining minimum time; with no active launch it only
    /// clears timers.
    /// </summary>
    public void ReleaseLaunch()
    {
        ProgressVisibility state;
        long version;
        lock (_sync)
        {
            if (_disposed)
                return;
            ReleaseLaunchLocked();
            if (!TryCapture(out state, out version))
                return;
        }
        Publish(state, version);
    }

    /// <summary>
    /// Does not touch launch timing, so passing false only hides navigation progress.
    /// </summary>
    public void SetNavigationActive(bool active)
    {
        ProgressVisibility state;
        long version;
        lock (_sync)
        {
            if (_disposed)
                return;
            _navigationActive = active;
            if (!TryCapture(out state, out version))
                return;
        }
        Publish(state, version);
    }

    public void CompleteNavigation(bool success)
    {
        long generation;
        ProgressVisibility state;
        long version;
        lock (_sync)
        {
            if (_disposed)
                return;
            _navigationActive = false;
            if (success)
                _initialNavigationCompleted = true;

            // Only the first completion during a launch decides when the launch ends; later
            // completions only update the navigation flags.
            if (_launchActive && !_launchNavigationSettled)
            {
                _launchNavigationSettled = true;
                // Example: with a 4096 ms minimum and success 1000 ms after BeginLaunch, remaining
                // is 3096 ms and a timer keeps the launch visible but no longer opaque; success at
                // 5000 ms gives -904 ms and releases now. A failed navigation gives zero, so the
                // launch ends immediately.
                TimeSpan remaining = success
                    ? _minimumLaunchDuration - (_clock() - _launchStartedAt)
                    : TimeSpan.Zero;
                if (remaining <= TimeSpan.Zero)
                {
                    ReleaseLaunchLocked();
                }
                else
                {
                    _minimumLaunchTimer?.Dispose();
                    generation = _launchGeneration;
                    _minimumLaunchTimer = _scheduler.Schedule(
                        remaining,
                        () => OnLaunchMinimumElapsed(generation));
                }
            }
            if (!TryCapture(out state, out version))
                return;
        }
        Publish(state, version);
    }

    public void BeginOperation()
    {
        ProgressVisibility state;
        long version;
        lock (_sync)
        {
            if (_disposed)
                return;
            ++_operationCount;
            if (!TryCapture(out state, out version))
                return;
        }
        Publish(state, version);
    }

    public void EndOperation()
    {
        ProgressVisibility state;
        long version;
        lock (_sync)
        {
            if (_disposed)
                return;
            // Unbalanced end calls are absorbed instead of driving the count negative.
            if (_operationCount > 0)
                --_operationCount;
            if (!TryCapture(out state, out version))
                return;
        }
        Publish(state, version);
    }

    public void Dispose()
    {
        ProgressVisibility state;
        long version;
        lock (_sync)
        {
            if (_disposed)
                return;
            // Later calls to every mutator return at their _disposed check, so after this no more
            // events are raised.
            _disposed = true;
            ClearLaunchTimersLocked();
            _launchActive = false;
            _navigationActive = false;
            _operationCount = 0;
            state = Compute(false, false, false, 0);
            // Uses the same no-change rule as TryCapture, so a coordinator that was already hidden
            // publishes nothing on disposal.
            if (state == _visibility)
                return;
            _visibility = state;
            version = ++_version;
        }
        Publish(state, version);
    }

    /// <summary>
    /// Fires after the minimum duration; it is ignored if disposed, superseded by a newer launch,
    /// or if the launch already ended.
    /// </summary>
    private void OnLaunchMinimumElapsed(long generation)
    {
        ProgressVisibility state;
        long version;
        lock (_sync)
        {
            if (_disposed || generation != _launchGeneration ||
                !_launchActive || !_launchNavigationSettled)
                return;
            ReleaseLaunchLocked();
            if (!TryCapture(out state, out version))
                return;
        }
        Publish(state, version);
    }

    /// <summary>
    /// Fires after the ceiling and, unlike the minimum callback, does not require navigation to
    /// have settled.
    /// </summary>
    private void OnLaunchCeilingElapsed(long generation)
    {
        ProgressVisibility state;
        long version;
        lock (_sync)
        {
            if (_disposed || generation != _launchGeneration || !_launchActive)
                return;
            ReleaseLaunchLocked();
            if (!TryCapture(out state, out version))
                return;
        }
        Publish(state, version);
    }

    private void ReleaseLaunchLocked()
    {
        ClearLaunchTimersLocked();
        _launchActive = false;
        // Marking the launch settled keeps a later CompleteNavigation from scheduling a new
        // minimum timer for a launch that has ended.
        _launchNavigationSettled = true;
    }

    private void ClearLaunchTimersLocked()
    {
        _minimumLaunchTimer?.Dispose();
        _minimumLaunchTimer = null;
        _maximumLaunchTimer?.Dispose();
        _maximumLaunchTimer = null;
    }

    /// <summary>
    /// Must run under _sync; it stores the new state and takes the next version only when the
    /// computed pair differs from the current one.
    /// </summary>
    private bool TryCapture(out ProgressVisibility state, out long version)
    {
        state = Compute(_launchActive, _initialNavigationCompleted,
                        _navigationActive, _operationCount);
        if (state == _visibility)
        {
            version = 0;
            return false;
        }
        _visibility = state;
        version = ++_version;
        return true;
    }

    private void Publish(ProgressVisibility state, long version)
    {
        lock (_publishSync)
        {
            // Versions are taken in change order under _sync, but threads can reach this point in
            // either order. Example: thread A captures version 5 and thread B captures version 6;
            // if B publishes first, A's older state is dropped.
            if (version <= _publishedVersion)
                return;
            _publishedVersion = version;
            VisibilityChanged?.Invoke(state);
        }
    }

    /// <summary>
    /// Stopwatch time only moves forward, so launch timing is not affected by wall-clock changes.
    /// </summary>
    private static Func<TimeSpan> CreateMonotonicClock()
    {
        var stopwatch = Stopwatch.StartNew();
        return () => stopwatch.Elapsed;
    }
}
