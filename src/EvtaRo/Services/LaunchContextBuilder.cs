/*
 * Turns the command-line options into one BrowserLaunchContext. ResolveAddress normalises the
 * address first, ResolveWindowGeometry picks the size, and the folders, user agent and debug flag
 * are filled in around them. The result is complete on return, so BuildAsync only wraps it in a
 * finished task. An empty or unusable address throws LaunchUrlValidationException before the other
 * options are read.
 */
using System.Diagnostics;
using EvtaRo.Helpers;
using EvtaRo.Models;

namespace EvtaRo.Services;

/// <summary>
/// Builds the launch context from the command line. Local files (--path, file addresses and full
/// paths) are served from their folder through a virtual host; the page finds the local web API's
/// port in the user agent.
/// </summary>
public sealed class LaunchContextBuilder(
    ICommandLineService commandLineService,
    IEnvironmentHelper environmentHelper) : ILaunchContextBuilder
{
    /// <summary>
    /// The same name is used in the rewritten address and in the virtual host mapping, so the two
    /// must match.
    /// </summary>
    public const string LocalHostName = "app.fennotra.local";

    public Task<BrowserLaunchContext> BuildAsync(int port)
    {
        var (url, mapping) = ResolveAddress(commandLineService.GetAppUrl());
        var geometry = ResolveWindowGeometry();
        return Task.FromResult(new BrowserLaunchContext(
            ShouldLaunch: string.IsNullOrWhiteSpace(commandLineService.GetAppToClose()),
            Url: url,
            AppName: commandLineService.GetAppName(),
            Width: geometry.Width,
            Height: geometry.Height,
            Maximize: geometry.Maximize,
            UserDataFolder: Path.Combine(environmentHelper.GetApplicationDataFolder(), "Fennotra Browser"),
            RuntimeFolder: Path.Combine(AppContext.BaseDirectory, "WebView2Runtime"),
            UserAgentPrefix: $"FennotraBrowser/{environmentHelper.GetAssemblyVersion()} FennotraPort/{port}",
            LocalContentMapping: mapping,
            IsDebug: Debugger.IsAttached));
    }

    /// <summary>
    /// The size given on the command line, or maximized when either dimension is missing.
    /// </summary>
    public BrowserWindowGeometry ResolveWindowGeometry()
    {
        // Both values must parse and be positive, or the window is maximized with zero size. For
        // example, width 1024 with height 0 maximizes.
        return int.TryParse(commandLineService.GetAppWidth(), out var width) && width > 0 &&
               int.TryParse(commandLineService.GetAppHeight(), out var height) && height > 0
            ? new BrowserWindowGeometry(width, height, false)
            : new BrowserWindowGeometry(0, 0, true);
    }

    private static (string Url, BrowserVirtualHostMapping? Mapping) ResolveAddress(string address)
    {
        if (string.IsNullOrWhiteSpace(address))
            throw new LaunchUrlValidationException();

        address = address.Trim();
        // The return value is not needed: a failed parse leaves uri null, which every check below
        // allows for.
        Uri.TryCreate(address, UriKind.Absolute, out var uri);
        var isFile = uri?.IsFile == true;
        if (isFile || IsFullPath(address))
        {
            // GetFullPath normalises "." and ".." segments, and LocalPath turns escapes such as
            // %20 in a file: address back into characters.
            var path = Path.GetFullPath(isFile ? uri.LocalPath : address);
            var mapping = new BrowserVirtualHostMapping(LocalHostName, Path.GetDirectoryName(path));
            return ($"https://{LocalHostName}/{Uri.EscapeDataString(Path.GetFileName(path))}", mapping);
        }
        // http and https addresses are used as given, in their canonical absolute form.
        if (uri is not null && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            return (uri.AbsoluteUri, null);
        if (Uri.TryCreate("https://" + address, UriKind.Absolute, out uri) && uri.HostNameType == UriHostNameType.Dns)
            return (uri.AbsoluteUri, null);

        throw new LaunchUrlValidationException();
    }

    /// <summary>
    /// Accepts rooted paths starting with /, UNC paths starting with \\, and drive paths such as
    /// C:\ or d:/; a bare "C:" or a relative path does not count.
    /// </summary>
    private static bool IsFullPath(string address) =>
        address.StartsWith("/", StringComparison.Ordinal) || address.StartsWith(@"\\", StringComparison.Ordinal) ||
        (address.Length > 2 && char.IsLetter(address[0]) && address[1] == ':' && address[2] is '/' or '\\');
}
