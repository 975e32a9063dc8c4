/*
 * Runs the browser's web API in process and checks each controller over HTTP. WebHostFixture
 * builds the host with Program.CreateHostBuilder but with TestStartup, which calls the real
 * Startup and then registers the test's environment and a logger that keeps every message. Because
 * the host, not the test, constructs TestStartup, Start hands it the environment through a static
 * field set before Build. xUnit makes one fixture per test class, so these tests share one host,
 * client and environment.
 */
using System;
using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using EvtaRo;
using EvtaRo.Helpers;
using EvtaRo.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Fennotra.Tests
{
    /// <summary>
    /// The browser's web host as Program.CreateHostBuilder builds it, with user variables of the
    /// test's own.
    /// </summary>
    public sealed class WebHostFixture : IDisposable
    {
        /// <summary>
        /// The fixture's own environment; the Session test reads the refresh token stored in it.
        /// </summary>
        internal static readonly TestEnvironment Environment = new();

        /// <summary>
        /// Read by TestStartup.ConfigureServices during Build, so Start must set it first.
        /// </summary>
        private static TestEnvironment _startupEnvironment;

        /// <summary>
        /// Every message the hosts log, so a test can tell what the program tried.
        /// </summary>
        internal static readonly ConcurrentQueue<string> Logged = new();

        /// <summary>
        /// One object serves as provider and logger for every category, accepts every level and
        /// queues each formatted message; BeginScope returns null.
        /// </summary>
        private sealed class RecordingLogger : ILoggerProvider, ILogger
        {
            public ILogger CreateLogger(string categoryName) => this;
            public IDisposable BeginScope<TState>(TState state) => null;
            public bool IsEnabled(LogLevel logLevel) => true;
            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) =>
                Logged.Enqueue(formatter(state, exception));
            public void Dispose() { }
        }

        private sealed class TestStartup(IConfiguration configuration)
        {
            private readonly Startup _startup = new(configuration);

            public void ConfigureServices(IServiceCollection services)
            {
                _startup.ConfigureServices(services);
                // Registered after the real services, so this registration wins when
                // IEnvironmentHelper is resolved.
                services.AddSingleton<IEnvironmentHelper>(_startupEnvironment);
                // The logging factory uses every registered ILoggerProvider, so this adds
                // recording alongside any other providers.
                services.AddSingleton<ILoggerProvider, RecordingLogger>();
            }

            public void Configure(IApplicationBuilder app, IHostingEnvironment env) => _startup.Configure(app, env);
        }

        /// <summary>
        /// Builds and starts the host with the given environment; answers the API's base address.
        /// </summary>
        internal static IWebHost Start(TestEnvironment environment, out Uri apiAddress)
        {
            _startupEnvironment = environment;
            // UseStartup would make the test assembly the application; resetting the application
            // key to the program's assembly afterwards lets the host find the program's
            // controllers.
            var host = Program.CreateHostBuilder()
                .UseStartup<TestStartup>()
                .UseSetting(WebHostDefaults.ApplicationKey, typeof(Program).Assembly.GetName().Name)
                .Build();
            host.Start();
            var address = host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            apiAddress = new Uri(address.Replace("localhost", "127.0.0.1") + "/api/");
            return host;
        }

        /// <summary>
        /// xUnit calls this once per test class through IClassFixture.
        /// </summary>
        public WebHostFixture()
        {
            Host = Start(Environment, out var apiAddress);
            Client = new HttpClient { BaseAddress = apiAddress };
        }

        public IWebHost Host { get; }
        public HttpClient Client { get; }

        public void Dispose()
        {
            Client.Dispose();
            Host.Dispose();
        }
    }

    public class WebApiTests(WebHostFixture fixture) : IClassFixture<WebHostFixture>
    {
        /// <summary>
        /// Blocks on each call. Without JSON it sends a GET; with JSON it sends a POST with a UTF-8
        /// body. It answers the status and the body text.
        /// </summary>
        private (HttpStatusCode Status, string Body) Send(string path, string json = null)
        {
            using var response = json == null
                ? fixture.Client.GetAsync(path).Result
                : fixture.Client.PostAsync(path, new StringContent(json, Encoding.UTF8, "application/json")).Result;
            return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Sends a CORS preflight for a GET from the given origin and answers the
        /// Access-Control-Allow-Origin value, or null when the server grants none.
        /// </summary>
        private string AllowedOrigin(string path, string origin)
        {
            using var request = new HttpRequestMessage(HttpMethod.Options, path);
            request.Headers.Add("Origin", origin);
            request.Headers.Add("Access-Control-Request-Method", "GET");
            using var response = fixture.Client.SendAsync(request).Result;
            return response.Headers.TryGetValues("Access-Control-Allow-Origin", out var values) ? values.Single() : null;
        }

        /// <summary>
        /// Produces a quoted JSON string literal with escapes, so Windows paths with backslashes
        /// embed correctly.
        /// </summary>
        private static string Json(string text) => Newtonsoft.Json.JsonConvert.ToString(text);

        /// <summary>
        /// A missing parameter must give 400, with a body holding the message and
        /// InvalidOperationException as its type.
        /// </summary>
        private void AssertMissing(string path, string json, string message) =>
            Assert.Equal((HttpStatusCode.BadRequest, $"{{\"message\":\"{message}\",\"type\":\"System.InvalidOperationException\"}}"), Send(path, json));

        [Fact]
        public void Component()
        {
            var forms = fixture.Host.Services.GetRequiredService<IFormManagerService>();
            var primary = new BrowserRulesTests.FakeWindow("Sales", "Home", true);
            // The form manager is shared by every test of the fixture, so the window is
            // unregistered in finally.
            forms.Register(primary);
            try
            {
                // Title matching accepts home for the window titled Home.
                Assert.Equal((HttpStatusCode.OK, "true"), Send("component/findme", "{\"title\":\"home\",\"jb_app\":\"Sales\"}"));
                Assert.Equal((HttpStatusCode.OK, "true"), Send("component/setnoneurl", "{\"app_name\":\"Sales\"}"));
                Assert.Equal((HttpStatusCode.OK, "true"), Send("component/setwndsize", "{\"hwnd\":1,\"width\":800,\"height\":600}"));
                Assert.Equal(HttpStatusCode.OK, Send("component/closeme", "{}").Status);
                // Across these calls the window records launch progress turned off exactly once,
                // and closeme closes it.
                Assert.Equal([(ProgressScope.Launch, false)], primary.Progress);
                Assert.True(primary.IsClosed);
                AssertMissing("component/setwndsize", "{\"hwnd\":1}", "Width parameter is missing");
            }
            finally
            {
                forms.Unregister(primary);
            }
        }

        [Fact]
        public void Files()
        {
            var folder = InstallerTests.NewFolder();
            var source = Path.Combine(folder, "a.txt");
            File.WriteAllText(source, "hello");
            var copy = Path.Combine(folder, "sub", "b.txt");

            // The destination's sub folder does not exist beforehand, so copying must create it.
            Assert.Equal((HttpStatusCode.OK, "true"), Send("files/copyfile", $"{{\"src\":{Json(source)},\"dest\":{Json(copy)}}}"));
            // Only the file directly in the folder is listed, not the copy inside sub.
            Assert.Equal((HttpStatusCode.OK, $"[{Json(source)}]"), Send("files/readfolder", $"{{\"folder\":{Json(folder)}}}"));
            // The copy's content comes back Base64-encoded.
            Assert.Equal((HttpStatusCode.OK, "aGVsbG8="), Send("files/readfile64", $"{{\"file\":{Json(copy)}}}"));
            AssertMissing("files/copyfile", $"{{\"src\":{Json(source)}}}", "Destination parameter is missing");
            var (status, body) = Send("files/readfolder", $"{{\"folder\":{Json(Path.Combine(folder, "missing"))}}}");
            // A missing folder gives 500, with the exception type named in the body.
            Assert.Equal(HttpStatusCode.InternalServerError, status);
            Assert.Contains("System.IO.DirectoryNotFoundException", body);
        }

        [Fact]
        public void RemoteResources()
        {
            var file = Path.Combine(InstallerTests.NewFolder(), "folder.txt");
            // The download source is the host's own downloadfolder endpoint, so no outside server
            // is involved.
            var url = new Uri(fixture.Client.BaseAddress, "remoteresources/downloadfolder").AbsoluteUri;

            Assert.Equal((HttpStatusCode.OK, "true"), Send("remoteresources/downloadfile", $"{{\"url\":{Json(url)},\"file\":{Json(file)}}}"));
            // The saved file must match what a direct GET of that endpoint returns.
            Assert.Equal(Send("remoteresources/downloadfolder").Body, File.ReadAllText(file));
            AssertMissing("remoteresources/downloadfile", "{\"file\":\"x.txt\"}", "Url parameter is missing");
        }

        [Fact]
        public void Print()
        {
            var file = Path.Combine(InstallerTests.NewFolder(), "a.txt");
            File.WriteAllText(file, "x");

            // The print settings must include a printer list.
            Assert.Contains("\"Printers\":[", Send("print/printsettings").Body);
            Assert.Equal((HttpStatusCode.OK, "true"), Send("print/print", $"{{\"file\":{Json(file)},\"settings\":\"copies=2\"}}"));
            AssertMissing("print/print", "{}", "File parameter is missing");
        }

        [Fact]
        public void Mail()
        {
            // The to field is required; a subject alone is refused.
            Assert.Equal((HttpStatusCode.OK, "true"), Send("mail/sendmail", "{\"to\":\"a@example.com\",\"subject\":\"Hi\"}"));
            AssertMissing("mail/sendmail", "{\"subject\":\"Hi\"}", "To parameter is missing");
        }

        [Fact]
        public void Session()
        {
            // A token valid for an hour, so the idtoken endpoint returns it just as stored.
            var token = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken("stand-in", "FENNOTRA-DEMO", expires: DateTime.UtcNow.AddHours(1)));

            Assert.Equal((HttpStatusCode.OK, "true"), Send("session/setidtoken", $"{{\"idToken\":\"{token}\",\"refreshToken\":\"r\"}}"));
            // The refresh token lands in the fixture environment's variables.
            Assert.Equal("r", WebHostFixture.Environment.Variables["FennotraRefreshToken"]);
            Assert.Equal((HttpStatusCode.OK, token), Send("session/idtoken"));
            // The CORS policy echoes this origin and gives no allow header for another.
            Assert.Equal("https://www.app-home.example", AllowedOrigin("session/idtoken", "https://www.app-home.example"));
            Assert.Null(AllowedOrigin("session/idtoken", "https://other.example"));
            AssertMissing("session/setidtoken", "{\"refreshToken\":\"r\"}", "IdToken parameter is missing");
        }
    }
}
