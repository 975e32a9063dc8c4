/*
 * Runs a callback once after a delay on a thread-pool timer; disposing the returned timer cancels
 * the callback if it has not fired yet.
 */
using Timer = System.Threading.Timer;

namespace EvtaRo.Services;

public sealed class TimerProgressScheduler : IProgressScheduler
{
    public IDisposable Schedule(TimeSpan delay, Action callback)
    {
        ArgumentNullException.ThrowIfNull(callback);
        // Created stopped and then started, so the timer exists before the callback can run.
        var timer = new Timer(_ => callback(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        timer.Change(delay, Timeout.InfiniteTimeSpan);
        return timer;
    }
}
