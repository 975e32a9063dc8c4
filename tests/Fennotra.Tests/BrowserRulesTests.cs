/*
 * Checks the browser host's launch and window rules without a real browser or timer. Arguments
 * pass from CommandLineService through LaunchContextBuilder into StartBrowserService, which
 * returns a launch context. A hand-driven scheduler and clock drive BrowserProgressCoordinator,
 * and fake windows stand in for real ones in FormManagerService. Download-path reservation and
 * window geometry are checked against worked numbers. Each test builds its own objects, so no
 * state passes between tests.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using EvtaRo;
using EvtaRo.Models;
using EvtaRo.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Fennotra.Tests
{
    public class BrowserRulesTests
    {
        /// <summary>
        /// Builds a parser over a fake environment and a logger that discards output, so parsing
        /// can be tested on its own.
        /// </summary>
        internal static CommandLineService CommandLine(params string[] args) =>
            new(new TestEnvironment(args), NullLogger<CommandLineService>.Instance);

        /// <summary>
        /// Runs the full launch chain for port 5123. Result blocks until the launch context is
        /// ready, so the tests stay synchronous.
        /// </summary>
        private static BrowserLaunchContext Launch(params string[] args)
        {
            var environment = new TestEnvironment(args);
            var builder = new LaunchContextBuilder(new CommandLineService(environment, NullLogger<CommandLineService>.Instance), environment);
            return new StartBrowserService(builder).StartBrowser(5123).Result;
        }

        [Fact]
        public void LaunchContextFromAddressAppAndSize()
        {
            // The arguments mix the three forms the parser accepts: "--name=value", "--name value"
            // and "--name:value" (see CommandLineParsing).
            var context = Launch("--url=https://example.com/app?x=1", "--app", "Sales", "--width", "800", "--height=600");

            Assert.True(context.ShouldLaunch);
            Assert.Equal("https://example.com/app?x=1", context.Url);
            Assert.Equal("Sales", context.AppName);
            Assert.Equal((800, 600, false), (context.Width, context.Height, context.Maximize));
            Assert.Null(context.LocalContentMapping);
            // The port given to StartBrowser appears at the end of the user-agent prefix.
            Assert.EndsWith("FennotraPort/5123", context.UserAgentPrefix);
            Assert.Equal("https://www.example.com/", Launch("--url", "www.example.com").Url);
        }

        [Fact]
        public void LocalFilesAreServedThroughAVirtualHost()
        {
            var folder = InstallerTests.NewFolder();
            // A .FennotraApp path is served from its folder through a virtual host: the page is
            // index.html, the app name is the file name without extension, and the window opens
            // maximized.
            var context = Launch("--path=" + Path.Combine(folder, "Demo.FennotraApp"));

            Assert.Equal("https://app.fennotra.local/index.html", context.Url);
            Assert.Equal(new BrowserVirtualHostMapping("app.fennotra.local", folder), context.LocalContentMapping);
            Assert.Equal("Demo", context.AppName);
            Assert.True(context.Maximize);
            // A bare file name resolves against the current directory.
            var bare = Launch("--path=Demo.FennotraApp");
            Assert.Equal("https://app.fennotra.local/index.html", bare.Url);
            Assert.Equal(Environment.CurrentDirectory, bare.LocalContentMapping.FolderPath);

            // A file: address is turned into the same virtual host. The space in "my page.html"
            // stays escaped as %20, and the file's folder becomes the mapped folder.
            var file = Launch("--url=" + new Uri(Path.Combine(folder, "my page.html")).AbsoluteUri);
            Assert.Equal("https://app.fennotra.local/my%20page.html", file.Url);
            Assert.Equal(folder, file.LocalContentMapping.FolderPath);
        }

        [Theory]
        [InlineData("--url=")]
        [InlineData("--url=   ")]
        [InlineData("--url=not a url")]
        public void BlankOrUnreadableAddressIsRefused(string argument)
        {
            Assert.Throws<LaunchUrlValidationException>(() => Launch(argument));
        }

        [Fact]
        public void CommandLineParsing()
        {
            // "--height" is followed straight by another option, so it has no value and reads as
            // "0". Option names match regardless of case ("--APP"). "--cold-start=1" counts as
            // true, and the missing wait option reads as "false".
            var service = CommandLine("--url", "https://a.example/", "--APP=Sales", "--width:640", "--height", "--close", "Other", "--cold-start=1");
            Assert.Equal("https://a.example/", service.GetAppUrl());
            Assert.Equal("Sales", service.GetAppName());
            Assert.Equal("640", service.GetAppWidth());
            Assert.Equal("0", service.GetAppHeight());
            Assert.Equal("Other", service.GetAppToClose());
            Assert.True(service.IsColdStart());
            Assert.Equal("false", service.GetAppWait());

            // When --path is given, --url is ignored. Backslashes become forward slashes, and the
            // address becomes index.html in the app's folder.
            var path = CommandLine(@"--path=C:/Apps\Demo/Demo.FennotraApp", "--url=https://ignored.example/");
            Assert.Equal("C:/Apps/Demo/index.html", path.GetAppUrl());
            Assert.Equal("Demo", path.GetAppName());
        }

        /// <summary>
        /// Records each scheduled callback instead of running it. The test fires callbacks by hand
        /// and checks delays and cancellations.
        /// </summary>
        private sealed class ManualScheduler : IProgressScheduler
        {
            public List<(TimeSpan Delay, Action Callback, bool Cancelled)> Scheduled { get; } = [];

            public IDisposable Schedule(TimeSpan delay, Action callback)
            {
                var index = Scheduled.Count;
                Scheduled.Add((delay, callback, false));
                // Disposing the returned handle marks the entry at its own index as cancelled.
                // Entries stay in the list, so later indexes do not shift.
                return new Cancel(() => Scheduled[index] = (delay, callback, true));
            }

            private sealed class Cancel(Action cancel) : IDisposable
            {
                public void Dispose() => cancel();
            }
        }

        [Fact]
        public void LaunchProgressHonoursMinimumAndMaximumDurations()
        {
            var scheduler = new ManualScheduler();
            var now = TimeSpan.Zero;
            // The clock is the local now, moved by hand. The launch card must stay at least 4
            // seconds and at most 60.
            var progress = new BrowserProgressCoordinator(scheduler, () => now, TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(60));
            var published = new List<ProgressVisibility>();
            progress.VisibilityChanged += published.Add;

            progress.BeginLaunch();
            Assert.Equal(new ProgressVisibility(true, true), progress.Visibility);
            // Starting a launch schedules the 60-second maximum first.
            Assert.Equal(TimeSpan.FromSeconds(60), scheduler.Scheduled[0].Delay);

            now = TimeSpan.FromSeconds(1);
            progress.CompleteNavigation(true);
            Assert.Equal(new ProgressVisibility(false, true), progress.Visibility);
            // Navigation finished after 1 second, so 4 − 1 = 3 seconds of the minimum remain. They
            // are scheduled as a second callback.
            Assert.Equal(TimeSpan.FromSeconds(3), scheduler.Scheduled[1].Delay);

            scheduler.Scheduled[1].Callback();
            Assert.False(progress.Visibility.IsVisible);
            // When the minimum expires, the launch ends and the pending maximum timer is
            // cancelled. Three visibility changes are published: begin, navigation done, and
            // hidden.
            Assert.True(scheduler.Scheduled[0].Cancelled);
            Assert.Equal(3, published.Count);

            progress.BeginLaunch();
            // Index 2 is the maximum timer of the second launch. Firing it ends the launch even
            // though navigation never completed.
            scheduler.Scheduled[2].Callback();
            Assert.False(progress.IsLaunchActive);
        }

        [Fact]
        public void FailedNavigationEndsLaunchAndOperationsAreCounted()
        {
            var progress = new BrowserProgressCoordinator(new ManualScheduler(), () => TimeSpan.Zero, TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(60));
            progress.BeginLaunch();
            // A failed navigation hides everything at once, with no minimum delay.
            progress.CompleteNavigation(false);
            Assert.Equal(new ProgressVisibility(false, false), progress.Visibility);

            progress.Update(ProgressScope.Operation, true);
            progress.Update(ProgressScope.Operation, true);
            progress.Update(ProgressScope.Operation, false);
            Assert.True(progress.Visibility.ProgressCard);
            progress.Update(ProgressScope.Operation, false);
            // Two operations began but three ended. The count stays at 0 rather than going
            // negative, and the progress card hides.
            progress.Update(ProgressScope.Operation, false);
            Assert.Equal(0, progress.OperationCount);
            Assert.False(progress.Visibility.IsVisible);
        }

        /// <summary>
        /// Records progress calls in order, returns operation and title from the file dialog, and
        /// marks itself closed on either close method.
        /// </summary>
        internal sealed class FakeWindow(string appName, string caption, bool primary) : IManagedBrowserWindow
        {
            public string AppName { get; } = appName;
            public string Caption { get; } = caption;
            public bool IsPrimary { get; } = primary;
            public bool IsClosed { get; private set; }
            public List<(ProgressScope, bool)> Progress { get; } = [];
            public void UpdateProgress(ProgressScope scope, bool active) => Progress.Add((scope, active));
            public string[] SelectFilesOrFolder(string operation, string title, string folderPath, string winFilter, int filterIndex) => [operation, title];
            public void RequestClose() => IsClosed = true;
            public void CloseSynchronously() => IsClosed = true;
        }

        [Fact]
        public void FormManagerMatchesAndClosesWindows()
        {
            var manager = new FormManagerService();
            var primary = new FakeWindow("Sales", "Home", true);
            var child = new FakeWindow("Sales", "Report", false);
            var other = new FakeWindow("Stock", "Report", false);
            // The child is registered twice. The later close and match checks still pass with the
            // duplicate.
            foreach (var window in new[] { primary, child, other, child }) manager.Register(window);

            // App and caption match regardless of case.
            Assert.True(manager.ContainsWindow("sales", "REPORT"));
            Assert.False(manager.ContainsWindow("Stock", "Home"));
            // The primary window ("Home") is not closed by CloseWindow, even though it matches.
            Assert.False(manager.CloseWindow("Sales", "Home"));
            Assert.True(manager.CloseWindow("Sales", "Report"));
            Assert.True(child.IsClosed);

            manager.ShowProgress(true);
            manager.NotifyWebAppReady();
            // Progress requests and the ready notice both reach the primary window, in the order
            // they were made.
            Assert.Equal([(ProgressScope.Operation, true), (ProgressScope.Launch, false)], primary.Progress);
            Assert.Equal(["files", "Pick"], manager.SelectFilesOrFolder("files", "Pick", null, "", 0));

            // CloseAll leaves the primary open. ClosePrimary succeeds once and returns false after
            // that.
            manager.CloseAll();
            Assert.True(other.IsClosed);
            Assert.False(primary.IsClosed);
            Assert.True(manager.ClosePrimary());
            Assert.True(primary.IsClosed);
            Assert.False(manager.ClosePrimary());
        }

        [Fact]
        public void DownloadPathsAreUniqueUntilReleased()
        {
            var folder = InstallerTests.NewFolder();
            File.WriteAllText(Path.Combine(folder, "report.pdf"), "existing");
            var reservation = new DownloadPathReservation();

            // report.pdf already exists on disk, so numbering starts at -1. A reserved path is
            // created as a file at once.
            var first = reservation.Reserve(folder, "report.pdf");
            var second = reservation.Reserve(folder, "report.pdf");
            Assert.Equal(Path.Combine(folder, "report-1.pdf"), first);
            Assert.Equal(Path.Combine(folder, "report-2.pdf"), second);
            Assert.True(File.Exists(first));

            File.Delete(first);
            // Deleting the file does not free the name: report-1.pdf is still reserved, so the
            // next free name is report-3.pdf.
            Assert.Equal(Path.Combine(folder, "report-3.pdf"), reservation.Reserve(folder, "report.pdf"));
            // Release succeeds only once per path. After it, the freed name is handed out again.
            Assert.True(reservation.Release(first));
            Assert.False(reservation.Release(first));
            Assert.Equal(first, reservation.Reserve(folder, "report.pdf"));
        }

        [Fact]
        public void WindowGeometryScalesClampsAndCentres()
        {
            var area = new Rectangle(0, 0, 1000, 800);
            var minimum = new Size(320, 240);

            // At 144 DPI the 400×400 size scales by 1.5 to 600×600. It is centred in the 1000×800
            // area: x = (1000 − 600) / 2 = 200 and y = (800 − 600) / 2 = 100.
            Assert.Equal(new Rectangle(200, 100, 600, 600),
                WindowGeometryCalculator.CalculateBoundsFromOuterSize(new Size(400, 400), area, 144, minimum));
            // An oversized window is clamped to the work area.
            Assert.Equal(new Rectangle(0, 0, 1000, 800),
                WindowGeometryCalculator.CalculateBoundsFromOuterSize(new Size(5000, 5000), area, 96, minimum));
            // An empty size falls back to the 320×240 minimum, centred at x = (1000 − 320) / 2 =
            // 340 and y = (800 − 240) / 2 = 280.
            Assert.Equal(new Rectangle(340, 280, 320, 240),
                WindowGeometryCalculator.CalculateBoundsFromOuterSize(Size.Empty, area, 96, minimum));
            // The popup's 300×200 content plus the 16×36 frame gives 316×236. The 5000,5000
            // position is pushed back inside the area: 1000 − 316 = 684 and 800 − 236 = 564.
            Assert.Equal(new Rectangle(684, 564, 316, 236),
                new BrowserPopupFeatures(true, 300, 200, true, 5000, 5000).ResolveBounds(Size.Empty, area, 96, new Size(16, 36), Size.Empty));
            // An empty work area is refused with ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() =>
                WindowGeometryCalculator.CalculateBoundsFromOuterSize(new Size(400, 400), Rectangle.Empty, 96, minimum));
        }
    }
}
