/*
 * Exercises the account-code dialog, stored user variables and the token calls against a local
 * HTTP server. The constructor starts that server on a free port, reading clients from the
 * clients.json beside the test assembly. The host API and identity provider settings both point at
 * that one address, and Dispose stops the server. Dialog tests run the modal dialog on the shared
 * UI thread, where a WinForms timer plays the user.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using EvtaRo;
using EvtaRo.Helpers;
using EvtaRo.Models;
using EvtaRo.Services;
using HostApiStandIn;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace Fennotra.Tests
{
    /// <summary>
    /// The Client ID check and the token calls against the host API and identity provider stand-in.
    /// </summary>
    public sealed class HostApiTests : IDisposable
    {
        private readonly StandInServer _server;
        private readonly IOptions<AppSettings> _settings;
        /// <summary>
        /// One factory built from a bare service collection serves every HttpClient that the
        /// services under test create.
        /// </summary>
        private readonly IHttpClientFactory _httpClientFactory =
            new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();

        public HostApiTests()
        {
            var port = Program.FreeTcpPort();
            _server = new StandInServer(port, Path.Combine(AppContext.BaseDirectory, "clients.json"));
            _server.Start();
            // Options.Create wraps this single AppSettings object, so a test that changes its
            // Value changes what the services read; xUnit's new instance per test keeps such a
            // change to one test.
            _settings = Options.Create(new AppSettings
            {
                HostApiBaseUri = $"http://127.0.0.1:{port}",
                HostApiAccessToken = "local-stand-in-access-token",
                IdentityProviderBaseUri = $"http://127.0.0.1:{port}"
            });
        }

        public void Dispose() => _server.Dispose();

        /// <summary>
        /// Shows the dialog, types the code and presses OK; an error label that shows is answered
        /// with Cancel.
        /// </summary>
        private static (DialogResult Result, string ClientId, bool ErrorShown) RunDialog(IHostApiService hostApi, string typed) =>
            UiThread.Run(() => ShowDialog(hostApi, typed));

        /// <summary>
        /// The timer ticks on this thread while ShowDialog runs its modal loop. The first tick
        /// types the code and clicks OK. Later ticks click Cancel once the error label is visible,
        /// or after 200 ticks, about ten seconds at 50 ms. An accepted code closes the dialog, so
        /// ShowDialog returns and no later tick matters.
        /// </summary>
        private static (DialogResult Result, string ClientId, bool ErrorShown) ShowDialog(IHostApiService hostApi, string typed)
        {
            using var dialog = new AccountCodeDialog(hostApi, NullLogger<MainForm>.Instance);
            var errorShown = false;
            var ticks = 0;
            using var timer = new Timer { Interval = 50 };
            timer.Tick += (_, _) =>
            {
                // Before the dialog is shown there is no open form, and the tick does nothing.
                var form = Application.OpenForms.Cast<Form>().LastOrDefault();
                if (form == null) return;
                var controls = All(form).ToList();
                var button = (string text) => controls.OfType<Button>().Single(b => b.Text == text);
                if (ticks++ == 0)
                {
                    controls.OfType<TextBox>().Single().Text = typed;
                    button("OK").PerformClick();
                }
                else if (controls.OfType<Label>().Single(l => l.Text == "Client ID is not valid").Visible || ticks > 200)
                {
                    // True only when the visible label, not the tick limit, caused Cancel.
                    errorShown = ticks <= 200;
                    button("Cancel").PerformClick();
                }
            };
            timer.Start();
            var result = dialog.ShowDialog();
            return (result, dialog.ClientID, errorShown);
        }

        /// <summary>
        /// Walks the tree depth first, each control followed by all of its descendants, so controls
        /// nested in panels are found too.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Control> All(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));

        [Fact]
        public void ClientIdDialogChecksTheCodeWithTheHostApi()
        {
            var hostApi = new HostApiService(_httpClientFactory, new EnvironmentHelper(), _settings);

            // The typed code comes back upper-cased whether or not the server accepts it; an
            // unknown code shows the error and ends in Cancel.
            Assert.Equal((DialogResult.OK, "FENNOTRA-DEMO", false), RunDialog(hostApi, "fennotra-demo"));
            Assert.Equal((DialogResult.Cancel, "WRONG", true), RunDialog(hostApi, "wrong"));

            // With the server stopped, even a known code fails the check and the dialog shows the
            // same error.
            _server.Dispose();
            Assert.Equal((DialogResult.Cancel, "FENNOTRA-DEMO", true), RunDialog(hostApi, "FENNOTRA-DEMO"));
        }

        [Fact]
        public void StoredClientIdIsReadByTheNextStartAndNullDeletesIt()
        {
            const string key = "FennotraAccountCode";
            // This test uses the real user environment, so the previous value is saved and put
            // back in finally, even when it was null.
            var stored = new EnvironmentHelper().GetUserEnvironmentVariable(key);
            try
            {
                new EnvironmentHelper().SetAccountCodeToUserEnvironmentVariable("FENNOTRA-DEMO");
                Assert.Equal("FENNOTRA-DEMO", new EnvironmentHelper().GetAccountCodeFromEnvironmentVariable());

                // Setting the variable to null removes it, after which reading the account code
                // yields null.
                new EnvironmentHelper().SetUserEnvironmentVariable(key, null);
                Assert.Null(new EnvironmentHelper().GetAccountCodeFromEnvironmentVariable());
            }
            finally
            {
                new EnvironmentHelper().SetUserEnvironmentVariable(key, stored);
            }
        }

        [Fact]
        public async Task HostApiRefusesAWrongAccessToken()
        {
            // A refused access token makes GetWebserverInfo return null instead of throwing.
            _settings.Value.HostApiAccessToken = "wrong";
            Assert.Null(await new HostApiService(_httpClientFactory, new EnvironmentHelper(), _settings).GetWebserverInfo("FENNOTRA-DEMO"));
        }

        [Fact]
        public async Task IdentityProviderMfaFlagAndTokenExchange()
        {
            var identity = new IdentityProviderService(_httpClientFactory, _settings);

            Assert.True(await identity.GetMfaFlag("FENNOTRA-MFA"));
            Assert.False(await identity.GetMfaFlag("FENNOTRA-DEMO"));
            // An unknown account code gives false rather than an error.
            Assert.False(await identity.GetMfaFlag("UNKNOWN"));

            var tokens = await identity.RefreshTokens("FENNOTRA-DEMO", "demo-refresh-token");
            // The refreshed ID token exchanges for an access token, while text that is not a token
            // exchanges to null.
            Assert.NotEmpty((await identity.ExchangeIdToken("FENNOTRA-DEMO", tokens.IdToken)).AccessToken);
            Assert.Null(await identity.ExchangeIdToken("FENNOTRA-DEMO", "not-a-token"));
            // The refresh token used above is refused the second time, and RefreshTokens reports
            // that as a plain Exception; ThrowsAsync requires that exact type.
            await Assert.ThrowsAsync<Exception>(() => identity.RefreshTokens("FENNOTRA-DEMO", "demo-refresh-token"));
        }

        [Fact]
        public async Task ExpiredIdTokenIsRefreshedAndStored()
        {
            var environment = new TestEnvironment();
            environment.SetAccountCodeToUserEnvironmentVariable("FENNOTRA-DEMO");
            // A token whose audience is the account code and which expired an hour ago.
            var expired = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(
                "stand-in", "FENNOTRA-DEMO", notBefore: DateTime.UtcNow.AddHours(-2), expires: DateTime.UtcNow.AddHours(-1)));
            var session = new SessionService(environment, _settings);
            // Stores the expired token and the refresh token in the test environment's variables,
            // where ReadIdToken finds them.
            await session.SetIdToken(expired, "demo-refresh-token");
            var jwt = new JwtService(environment, new IdentityProviderService(_httpClientFactory, _settings), session,
                _settings, NullLogger<JwtService>.Instance);

            // ReadIdToken sees the expiry, refreshes through the identity provider, and stores
            // both the new ID token and a new refresh token.
            var fresh = await jwt.ReadIdToken();

            Assert.NotEqual(expired, fresh);
            Assert.True(new JwtSecurityTokenHandler().ReadJwtToken(fresh).ValidTo > DateTime.UtcNow);
            Assert.Equal(fresh, environment.Variables["FennotraBrowserIdToken"]);
            Assert.NotEqual("demo-refresh-token", environment.Variables["FennotraRefreshToken"]);
            // A second read returns the stored token unchanged, since it has not expired.
            Assert.Equal(fresh, await jwt.ReadIdToken());

            environment.Variables["FennotraBrowserIdToken"] = expired;
            environment.Variables["FennotraRefreshToken"] = "unknown";
            // With an expired token and a refused refresh token, ReadIdToken returns null rather
            // than throwing.
            Assert.Null(await jwt.ReadIdToken());
        }
    }
}
