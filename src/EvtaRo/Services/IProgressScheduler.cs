/*
 * Schedules a callback to run after a delay and returns an IDisposable handle for it.
 */
namespace EvtaRo.Services;

public interface IProgressScheduler
{
    IDisposable Schedule(TimeSpan delay, Action callback);
}
