/*
 * Drives the main window end to end. Each test writes an app folder holding an empty marker file
 * and two pages. ShowBrowser then starts the web host with a TestEnvironment whose command line
 * points at the marker, resolves MainForm from the host and runs it on the shared UI thread. Once
 * the window's title reads the home page's title, the test's steps run inside the Shown handler.
 * Any exception they throw is kept and rethrown after the message loop ends, and the steps use
 * Until to poll window state.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using EvtaRo;
using EvtaRo.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using Xunit;
using IApplicationLifetime = Microsoft.Extensions.Hosting.IApplicationLifetime;

namespace Fennotra.Tests
{
    /// <summary>
    /// The main window as Program.Main starts it, on the WebView2 stand-in, with an app folder of
    /// the test's own and the Client ID stood in for in the environment.
    /// </summary>
    public class BrowserWindowTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own temporary folder;
        /// nothing here deletes it.
        /// </summary>
        private readonly string _folder = InstallerTests.NewFolder();

        public BrowserWindowTests()
        {
            // The window is opened with --path set to this empty file, and the assertions expect
            // the app name Demo and index.html as the start page.
            File.WriteAllText(Path.Combine(_folder, "Demo.FennotraApp"), "");
            // Its title, Demo Home, is the signal ShowBrowser waits for before any test step runs.
            File.WriteAllText(Path.Combine(_folder, "index.html"), "<html><head><title>Demo Home</title></head></html>");
            File.WriteAllText(Path.Combine(_folder, "popup.html"), "<title>Popup</title>");
        }

        /// <summary>
        /// The bool that ShowBrowser returns is discarded; it exists only because UiThread.Run
        /// takes a function with a result.
        /// </summary>
        private void RunBrowser(Func<MainForm, IServiceProvider, Task> steps) => UiThread.Run(() => ShowBrowser(steps));

        private bool ShowBrowser(Func<MainForm, IServiceProvider, Task> steps)
        {
            var environment = new TestEnvironment("--path=" + Path.Combine(_folder, "Demo.FennotraApp"), "--width=800", "--height=600");
            // The account code goes into this environment's own dictionary, so the real user
            // variables are neither read nor changed.
            environment.SetAccountCodeToUserEnvironmentVariable("FENNOTRA-DEMO");
            // The host is disposed at the end of ShowBrowser, after Application.Run has returned.
            using var host = WebHostFixture.Start(environment, out var apiAddress);
            var form = host.Services.GetRequiredService<MainForm>();
            form.ConfigurePrimary(apiAddress.Port);
            ExceptionDispatchInfo failure = null;
            // The handler is async void, so an exception escaping it would not reach the test; it
            // is captured with ExceptionDispatchInfo so the rethrow after the loop keeps the
            // original stack.
            form.Shown += async (_, _) =>
            {
                try
                {
                    await Until(() => form.Text == "Demo Home");
                    await steps(form, host.Services);
                }
                catch (Exception exception)
                {
                    failure = ExceptionDispatchInfo.Capture(exception);
                }
                // Closing in every case ends Application.Run even after a failure or timeout; the
                // check is there because steps may close the window themselves, as the popup test
                // does.
                if (!form.IsDisposed) form.Close();
            };
            // Blocks this thread in the form's message loop; the awaits inside the Shown handler
            // resume on it.
            Application.Run(form);
            failure?.Throw();
            return true;
        }

        /// <summary>
        /// Checks the condition, then waits 50 ms between checks. A condition that is already true
        /// returns at once; one still false after 15 seconds throws TimeoutException, which the
        /// Shown handler catches and the test rethrows.
        /// </summary>
        private static async Task Until(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed > TimeSpan.FromSeconds(15)) throw new TimeoutException("The window never got there.");
                await Task.Delay(50);
            }
        }

        [Fact]
        public void StartShowsTheAppWithLaunchAndOperationProgress()
        {
            RunBrowser(async (form, services) =>
            {
                Assert.Equal("Demo", form.AppName);
                // The folder's index.html is expected under a virtual host URL, not a file path.
                Assert.Equal("https://app.fennotra.local/index.html", form.BrowserCore.Source);
                // At start the progress card shows without its backdrop; the wait then requires
                // the card to hide by itself.
                Assert.True(form.ProgressCard.Visible);
                Assert.False(form.ProgressBackdrop.Visible);
                await Until(() => !form.ProgressCard.Visible);

                // The same card also answers the form manager's ShowProgress, shown with true and
                // hidden with false.
                services.GetRequiredService<IFormManagerService>().ShowProgress(true);
                await Until(() => form.ProgressCard.Visible);
                services.GetRequiredService<IFormManagerService>().ShowProgress(false);
                await Until(() => !form.ProgressCard.Visible);
            });
        }

        [Fact]
        public void DownloadsLandUnderUniqueNames()
        {
            // A fresh GUID in the name keeps runs from colliding in the shared user Downloads
            // folder.
            var name = "report-" + Guid.NewGuid().ToString("N");
            File.WriteAllText(Path.Combine(_folder, name + ".pdf"), "report");
            var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "Fennotra Browser");
            // Downloading the same PDF twice must give the plain name first and then the same name
            // with -1 before the extension.
            var expected = new[] { name + ".pdf", name + "-1.pdf" }.Select(file => Path.Combine(downloads, file)).ToArray();
            File.WriteAllText(Path.Combine(_folder, name + ".cmd"), "echo");
            var script = Path.Combine(downloads, name + ".cmd");
            try
            {
                RunBrowser(async (form, _) =>
                {
                    form.BrowserCore.Navigate($"https://app.fennotra.local/{name}.cmd");
                    // This check follows Navigate with no wait, so the .cmd download must already
                    // be on disk, and the log must hold no failure to open it.
                    Assert.True(File.Exists(script));
                    Assert.DoesNotContain("Could not open completed download", WebHostFixture.Logged);
                    form.BrowserCore.Navigate($"https://app.fennotra.local/{name}.pdf");
                    form.BrowserCore.Navigate($"https://app.fennotra.local/{name}.pdf");
                    await Until(() => expected.All(file => File.Exists(file) && File.ReadAllText(file) == "report"));
                });
            }
            finally
            {
                // File.Delete does not throw for an absent file, so cleanup also works when a
                // download never arrived.
                foreach (var file in expected) File.Delete(file);
                File.Delete(script);
            }
        }

        [Fact]
        public void ContextMenuOffersCopyPasteDownloadsAndScanner()
        {
            RunBrowser((form, _) =>
            {
                var items = form.BrowserCore.RequestContextMenu();
                // Separators appear with empty labels, giving six entries, two of them separators.
                Assert.Equal(["Copy", "Paste", "", "Downloads", "", "Scanner"], items.Select(item => item.Label));
                Assert.Equal(2, items.Count(item => item.Kind == CoreWebView2ContextMenuItemKind.Separator));
                return Task.CompletedTask;
            });
        }

        [Fact]
        public void PopupsOpenAsChildWindowsAndCloseWithTheMainWindow()
        {
            RunBrowser(async (form, services) =>
            {
                // The popup is the most recently opened MainForm other than the main window, and
                // null until one opens.
                MainForm Child() => Application.OpenForms.OfType<MainForm>().LastOrDefault(child => child != form);
                var features = new CoreWebView2WindowFeatures { HasSize = true, Width = 500, Height = 400 };

                form.BrowserCore.RequestNewWindow("https://app.fennotra.local/popup.html", features);
                await Until(() => Child()?.Text == "Popup");
                var popup = Child();
                // The requested 500 by 400 feature size becomes the popup's client size, and the
                // popup carries the main window's app name.
                Assert.Equal(new Size(500, 400), popup.ClientSize);
                Assert.Equal("Demo", popup.AppName);
                popup.BrowserCore.RequestWindowClose();
                await Until(() => popup.IsClosed);

                form.BrowserCore.RequestNewWindow("https://app.fennotra.local/popup.html", features);
                await Until(() => Child()?.Text == "Popup");
                var second = Child();
                // Closing the main window must close an open popup at once, with no wait, and
                // signal the host that the application is stopping.
                form.Close();
                Assert.True(second.IsClosed);
                Assert.True(services.GetRequiredService<IApplicationLifetime>().ApplicationStopping.IsCancellationRequested);
            });
        }
    }
}
