/*
 * Has the same two signatures as ILaunchContextBuilder: an asynchronous port-based launch context
 * and synchronous window geometry.
 */
using EvtaRo.Models;

namespace EvtaRo.Services;

public interface IStartBrowserService
{
    Task<BrowserLaunchContext> StartBrowser(int port);
    BrowserWindowGeometry ResolveWindowGeometry();
}
