namespace EvtaRo.Services;

/// <summary>
/// Uses the runtime packaged with the browser; only a Debug build may fall back to the installed
/// runtime (a null folder) when the packaged one is absent.
/// </summary>
public sealed class WebViewRuntimeResolver(bool allowInstalledRuntime) : IWebViewRuntimeResolver
{
    public static WebViewRuntimeResolver ForCurrentBuild() =>
#if DEBUG
        new(allowInstalledRuntime: true);
#else
        new(allowInstalledRuntime: false);
#endif

    public string ResolveBrowserExecutableFolder(string packagedRuntimeFolder) =>
        Directory.Exists(packagedRuntimeFolder) || !allowInstalledRuntime ? packagedRuntimeFolder : null;
}
