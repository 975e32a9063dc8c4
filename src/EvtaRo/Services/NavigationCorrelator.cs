namespace EvtaRo.Services;

/// <summary>
/// Remembers the newest navigation, so an older navigation that completes late does not end the
/// navigation progress.
/// </summary>
public sealed class NavigationCorrelator
{
    private long _latestNavigationId;

    public void BeginNavigation(ulong navigationId) =>
        Interlocked.Exchange(ref _latestNavigationId, (long)navigationId);

    public bool ShouldCompleteNavigation(ulong navigationId) =>
        (ulong)Interlocked.Read(ref _latestNavigationId) == navigationId;
}
