using EvtaRo.Helpers;
using EvtaRo.Models;
using EvtaRo.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Settings.Configuration;

namespace EvtaRo
{
    internal class Program
    {
        public static MainForm Form { get; private set; }

        [STAThread]
        private static void Main()
        {
            Environment.CurrentDirectory = AppContext.BaseDirectory;

            using var webHost = CreateHostBuilder()
                .UseSerilog((context, configuration) =>
                {
                    configuration.ReadFrom.Configuration(context.Configuration);
                })
                .Build();
            webHost.StartAsync().GetAwaiter().GetResult();
            try
            {
#if NETCOREAPP
                Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                var address = webHost.Services.GetService<Microsoft.AspNetCore.Hosting.Server.IServer>()?
                    .Features.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>()?
                    .Addresses.FirstOrDefault();
                if (address != null)
                {
                    int port = int.Parse(address.Split(':').Last());
                    Form = webHost.Services.GetRequiredService<MainForm>();
                    Form.ConfigurePrimary(port);
                    try
                    {
                        Application.Run(Form);
                    }
                    // Mono goes on to show the main form after its OnLoad closed it.
                    catch (ObjectDisposedException) when (Form.IsDisposed)
                    {
                    }
                }
            }
            finally
            {
                webHost.StopAsync().GetAwaiter().GetResult();
            }
        }

        internal static int FreeTcpPort()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static IWebHostBuilder CreateHostBuilder() =>
            Microsoft.AspNetCore.WebHost.CreateDefaultBuilder()
                .UseStartup<Startup>()
                .UseKestrel(options => options.ListenLocalhost(FreeTcpPort()));
    }
}
