namespace EvtaRo.Models;

/// <summary>
/// What one browser window is launched with, built from the command line. Width and Height are
/// outer DIPs; Maximize applies when no size was given.
/// </summary>
public sealed record BrowserLaunchContext(
    bool ShouldLaunch,
    string Url,
    string AppName,
    int Width,
    int Height,
    bool Maximize,
    string UserDataFolder,
    string RuntimeFolder,
    string UserAgentPrefix,
    BrowserVirtualHostMapping? LocalContentMapping,
    bool IsDebug);
