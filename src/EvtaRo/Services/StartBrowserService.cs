/*
 * A thin facade over ILaunchContextBuilder: both members forward to it unchanged, so the launch
 * rules live in the builder.
 */
using EvtaRo.Models;

namespace EvtaRo.Services;

public sealed class StartBrowserService(ILaunchContextBuilder launchContextBuilder) : IStartBrowserService
{
    public Task<BrowserLaunchContext> StartBrowser(int port) => launchContextBuilder.BuildAsync(port);

    public BrowserWindowGeometry ResolveWindowGeometry() => launchContextBuilder.ResolveWindowGeometry();
}
