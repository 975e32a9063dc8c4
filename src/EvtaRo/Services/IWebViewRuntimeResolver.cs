/*
 * Maps a packaged runtime folder path to a browser executable folder path.
 */
namespace EvtaRo.Services;

public interface IWebViewRuntimeResolver
{
    string ResolveBrowserExecutableFolder(string packagedRuntimeFolder);
}
