/*
 * Keeps a thread-safe registry of browser windows and answers lookups by app name and caption,
 * both compared case-insensitively. Every query works on a copy of the list taken under the lock,
 * so calls into windows run outside the lock. The first open window marked primary receives
 * dialogs and progress updates.
 */
namespace EvtaRo.Services;

public sealed class FormManagerService : IFormManagerService
{
    private readonly object _sync = new();
    private readonly List<IManagedBrowserWindow> _windows = [];

    public void Register(IManagedBrowserWindow window)
    {
        lock (_sync)
        {
            // Registering the same window twice keeps a single entry.
            if (!_windows.Contains(window))
            {
                _windows.Add(window);
            }
        }
    }

    public void Unregister(IManagedBrowserWindow window)
    {
        lock (_sync)
        {
            _windows.Remove(window);
        }
    }

    public bool ContainsWindow(string appName, string title)
    {
        return Snapshot().Any(window =>
            !window.IsClosed
            && window.AppName.Equals(appName, StringComparison.OrdinalIgnoreCase)
            && window.Caption.Equals(title, StringComparison.OrdinalIgnoreCase));
    }

    public bool CloseWindow(string appName, string title)
    {
        // The primary window is never matched here, so it stays open; ClosePrimary is the way to
        // close it.
        var window = Snapshot().FirstOrDefault(candidate =>
            !candidate.IsPrimary
            && !candidate.IsClosed
            && candidate.AppName.Equals(appName, StringComparison.OrdinalIgnoreCase)
            && candidate.Caption.Equals(title, StringComparison.OrdinalIgnoreCase));
        if (window != null)
        {
            // Only requests closing; a true result means a matching window was found, not that it
            // has closed.
            window.RequestClose();
        }

        return window is not null;
    }

    public bool ClosePrimary()
    {
        var window = GetPrimary();
        if (window != null)
        {
            window.RequestClose();
        }

        return window is not null;
    }

    public void CloseAll()
    {
        // Closes the open secondary windows one at a time and synchronously, leaving the primary
        // open.
        var windows = Snapshot().Where(window => !window.IsClosed).ToArray();
        foreach (var window in windows.Where(window => !window.IsPrimary))
        {
            window.CloseSynchronously();
        }
    }

    public string[] SelectFilesOrFolder(string operation, string title, string? folderPath, string winFilter, int filterIndex)
    {
        var primary = GetPrimary();
        return primary?.SelectFilesOrFolder(operation, title, folderPath, winFilter, filterIndex) ?? [];
    }

    public void ShowProgress(bool show)
    {
        GetPrimary()?.UpdateProgress(ProgressScope.Operation, show);
    }

    public void NotifyWebAppReady()
    {
        // Clears the launch progress once the web app reports that it is ready.
        GetPrimary()?.UpdateProgress(ProgressScope.Launch, false);
    }

    private IManagedBrowserWindow? GetPrimary()
    {
        return Snapshot().FirstOrDefault(window => window.IsPrimary && !window.IsClosed);
    }

    private IManagedBrowserWindow[] Snapshot()
    {
        lock (_sync)
        {
            return [.. _windows];
        }
    }
}
