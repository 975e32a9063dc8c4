/*
 * Builds a child browser window for an owner: it resolves a new MainForm from the container,
 * configures and registers it, initializes its browser with the given environment, and shows it
 * owned by the owner. A failure at any step disposes the child before rethrowing, so the caller
 * receives either a shown, initialized window or an exception.
 */
using EvtaRo.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;

namespace EvtaRo.Services;

public sealed class BrowserWindowFactory : IBrowserWindowFactory
{
    private readonly IServiceProvider _serviceProvider;
    private readonly IFormManagerService _formManagerService;

    public BrowserWindowFactory(IServiceProvider serviceProvider,
                                IFormManagerService formManagerService)
    {
        _serviceProvider = serviceProvider;
        _formManagerService = formManagerService;
    }

    public async Task<MainForm> CreateChildAsync(MainForm owner,
                                                 CoreWebView2Environment environment,
                                                 BrowserLaunchContext launchContext,
                                                 BrowserPopupFeatures popupFeatures)
    {
        MainForm child = _serviceProvider.GetRequiredService<MainForm>();
        try
        {
            // The owner is checked before and after each await, and again after Show, because
            // either window can close while initialization is in progress.
            if (owner.IsDisposed || owner.Disposing)
                throw new ObjectDisposedException(nameof(owner));

            child.ConfigureChild(owner, launchContext, popupFeatures);
            _formManagerService.Register(child);
            await child.InitializeBrowserAsync(environment, null);

            if (owner.IsDisposed || owner.Disposing)
                throw new ObjectDisposedException(nameof(owner));
            // A null BrowserCore after initialization means the browser did not come up, which is
            // reported as a failure.
            if (child.IsDisposed || child.Disposing || child.BrowserCore is null)
                throw new InvalidOperationException("The child WebView2 control did not initialize.");

            // Show can run handlers that close either window, hence the final check before
            // returning.
            child.Show(owner);
            if (owner.IsDisposed || owner.Disposing ||
                child.IsDisposed || child.Disposing || child.BrowserCore is null)
            {
                throw new ObjectDisposedException(nameof(MainForm), "The child window closed during initialization.");
            }
            return child;
        }
        catch
        {
            // The child is disposed on every failure path, including after it was registered,
            // before the exception propagates.
            child.Dispose();
            throw;
        }
    }
}
