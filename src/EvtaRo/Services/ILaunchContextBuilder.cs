/*
 * Builds a launch context for a port asynchronously, while window geometry is resolved
 * synchronously.
 */
using EvtaRo.Models;

namespace EvtaRo.Services;

public interface ILaunchContextBuilder
{
    Task<BrowserLaunchContext> BuildAsync(int port);
    BrowserWindowGeometry ResolveWindowGeometry();
}
