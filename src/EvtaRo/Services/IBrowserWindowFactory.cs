/*
 * Contract for asynchronously creating a child MainForm from an owner form, a WebView2
 * environment, a launch context and popup features.
 */
using EvtaRo.Models;
using Microsoft.Web.WebView2.Core;

namespace EvtaRo.Services;

public interface IBrowserWindowFactory
{
    Task<MainForm> CreateChildAsync(
        MainForm owner,
        CoreWebView2Environment environment,
        BrowserLaunchContext launchContext,
        BrowserPopupFeatures popupFeatures);
}
