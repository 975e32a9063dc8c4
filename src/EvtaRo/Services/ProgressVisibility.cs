namespace EvtaRo.Services;

/// <summary>
/// LaunchOverlay hides the page until the first navigation completes; the progress card shows
/// while anything is in progress.
/// </summary>
public readonly record struct ProgressVisibility(bool LaunchOverlay, bool IsVisible)
{
    public bool ProgressCard => IsVisible;
}
