/*
 * Registers the browser application's services with the dependency-injection container in a single
 * static call. The three helpers and MainForm are transient, most services are singletons shared
 * for the application's lifetime, and five services are scoped, resolving once per created scope.
 * Because MainForm is transient, each resolve builds a new form with its dependencies injected.
 */
using EvtaRo.Helpers;
using EvtaRo.Services;
using Microsoft.Extensions.DependencyInjection;

namespace EvtaRo;

public class FennotraBrowserDependencyRegistry
{
    public static void RegisterServices(IServiceCollection services)
    {
        services.AddTransient<IEnvironmentHelper, EnvironmentHelper>();
        services.AddTransient<IFileSystemHelper, FileSystemHelper>();
        services.AddTransient<IHashingHelper, HashingHelper>();
        services.AddSingleton<IWinHelper, WinHelper>();
        services.AddSingleton<IBackgroundTaskRunner, BackgroundTaskRunner>();
        services.AddSingleton<ICommandLineService, CommandLineService>();
        services.AddSingleton<ILaunchContextBuilder, LaunchContextBuilder>();
        services.AddSingleton<IStartBrowserService, StartBrowserService>();
        // The resolver is built by a factory method rather than by constructor injection; the
        // container calls ForCurrentBuild on first resolve and reuses that instance.
        services.AddSingleton<IWebViewRuntimeResolver>(_ => WebViewRuntimeResolver.ForCurrentBuild());
        services.AddSingleton<IHostApiService, HostApiService>();
        services.AddSingleton<IIdentityProviderService, IdentityProviderService>();
        services.AddSingleton<IFormManagerService, FormManagerService>();
        services.AddSingleton<IDownloadFolderService, DownloadFolderService>();
        services.AddSingleton<DownloadPathReservation>();
        services.AddSingleton<IBrowserScriptProvider, BrowserScriptProvider>();
        services.AddSingleton<IBrowserWindowFactory, BrowserWindowFactory>();
        services.AddTransient<MainForm>();
        services.AddScoped<IComponentService, ComponentService>();
        services.AddScoped<IPrintService, PrintService>();
        services.AddScoped<IRemoteResourcesService, RemoteResourcesService>();
        services.AddScoped<IFileSystemService, FileSystemService>();
        services.AddSingleton<ISessionService, SessionService>();
        services.AddScoped<IMailService, MailService>();
        services.AddSingleton<IJwtService, JwtService>();
        // Registers IHttpClientFactory so services can obtain HttpClient instances through the
        // container.
        services.AddHttpClient();
    }
}
