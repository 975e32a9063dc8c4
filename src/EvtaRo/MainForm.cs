/*
 * Hosts one embedded WebView2 browser window. It is either the primary window that starts the app
 * or a child window created for a page's popup request. For the primary window, OnLoad shows a
 * launch overlay through the progress coordinator, ensures an account code, gets a launch context
 * from the start service, builds a WebView2 environment and calls InitializeBrowserAsync.
 * InitializeBrowserAsync wires the navigation, title, download, context-menu, popup and close
 * events. A child window is set up with ConfigureChild and is handed to the window factory
 * together with the parent's environment. On close, the window sets its closed flag, completes
 * pending popup deferrals, cancels downloads and releases their reserved paths; closing the
 * primary window also closes every registered window and stops the host.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Resources;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using EvtaRo.Helpers;
using EvtaRo.Models;
using EvtaRo.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;
using WebView2Control = Microsoft.Web.WebView2.WinForms.WebView2;

namespace EvtaRo
{
    /// <summary>
    /// A form that owns one WebView2 control, draws the launch progress surfaces over it and
    /// answers the window-management calls of the form manager.
    /// </summary>
    public sealed class MainForm : Form, IManagedBrowserWindow
    {
        private readonly IStartBrowserService _startBrowserService;
        private readonly IBrowserWindowFactory _browserWindowFactory;
        private readonly IBrowserScriptProvider _browserScriptProvider;
        private readonly IWebViewRuntimeResolver _webViewRuntimeResolver;
        private readonly IDownloadFolderService _downloadFolderService;
        private readonly IServiceScopeFactory _serviceScopeFactory;
        private readonly IFormManagerService _formManagerService;
        private readonly IHostApiService _hostApiService;
        private readonly IEnvironmentHelper _environmentHelper;
        private readonly IHostApplicationLifetime _applicationLifetime;
        private readonly ILogger<MainForm> _logger;
        private readonly WebView2Control _webView;
        /// <summary>
        /// Decides when the launch overlay and the progress card are visible; its VisibilityChanged
        /// event drives ApplyCurrentProgress.
        /// </summary>
        private readonly BrowserProgressCoordinator _progress;
        /// <summary>
        /// Decides for each NavigationId whether a NavigationCompleted event should end navigation
        /// progress.
        /// </summary>
        private readonly NavigationCorrelator _navigationCorrelator;
        /// <summary>
        /// Opaque backdrop sized to the whole client area that hides the browser while it is shown.
        /// </summary>
        private readonly Panel _launchOverlay;
        /// <summary>
        /// Fixed 412x96 card that holds the icon, the caption and the marquee bar, and is centred
        /// in the client area.
        /// </summary>
        private readonly Panel _launchCard;
        private readonly PictureBox _launchIcon;
        private readonly ProgressBar _launchProgressBar;
        private readonly Label _launchCaption;
        /// <summary>
        /// Popup deferrals that are still pending. Removing a deferral from this set is what grants
        /// the right to complete it, so each deferral is completed only once.
        /// </summary>
        private readonly HashSet<CoreWebView2Deferral> _newWindowDeferrals;
        /// <summary>
        /// Reserves a target path for each download and releases it when the download ends or this
        /// window closes.
        /// </summary>
        private readonly DownloadPathReservation _downloadPaths;
        /// <summary>
        /// Running downloads keyed by reserved path, compared case-insensitively. It is locked
        /// because download StateChanged handlers and window teardown both remove entries.
        /// </summary>
        private readonly Dictionary<string, CoreWebView2DownloadOperation> _activeDownloads;
        private readonly List<CoreWebView2ContextMenuItem> _contextMenuItems;
        /// <summary>
        /// Keeps each custom item's selection handler so DisposeContextMenu can unsubscribe it.
        /// </summary>
        private readonly Dictionary<CoreWebView2ContextMenuItem, EventHandler<object>> _contextMenuHandlers;
        /// <summary>
        /// Icon streams passed to context-menu items; they stay open until DisposeContextMenu
        /// disposes them.
        /// </summary>
        private readonly List<Stream> _contextMenuIconStreams;
        // Downloads of these types stay unopened in the download folder: the shell would run them as code.
        private static readonly HashSet<string> ExecutableDownloadExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".exe", ".com", ".scr", ".pif", ".cpl", ".msi", ".msp", ".msc", ".bat", ".cmd", ".ps1",
            ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".hta", ".jar", ".lnk", ".reg"
        };
        /// <summary>
        /// Extracted from the executable; disposed and cleared in Dispose.
        /// </summary>
        private Icon _applicationIcon;
        private BrowserLaunchContext _launchContext;
        private CoreWebView2Environment _environment;
        /// <summary>
        /// Read and written through Volatile, because Caption may be read from a thread other than
        /// the one that writes it.
        /// </summary>
        private string _caption = "Fennotra Browser";
        /// <summary>
        /// Only set by ConfigurePrimary; passed to StartBrowser during the primary launch.
        /// </summary>
        private int _serverPort;
        /// <summary>
        /// Makes sure CloseAll and StopApplication run at most once for the primary window.
        /// </summary>
        private bool _closingPrimary;
        /// <summary>
        /// An int rather than a bool so Interlocked.Exchange can set it; 0 means open and 1 means
        /// closed.
        /// </summary>
        private int _isClosed;

        /// <summary>
        /// Creates every control in code, lays out the launch card and subscribes to progress
        /// changes. No browser starts here; that waits for OnLoad or InitializeBrowserAsync.
        /// </summary>
        public MainForm(
            IStartBrowserService startBrowserService,
            IBrowserWindowFactory browserWindowFactory,
            IBrowserScriptProvider browserScriptProvider,
            IWebViewRuntimeResolver webViewRuntimeResolver,
            IDownloadFolderService downloadFolderService,
            DownloadPathReservation downloadPaths,
            IServiceScopeFactory serviceScopeFactory,
            IFormManagerService formManagerService,
            IHostApiService hostApiService,
            IEnvironmentHelper environmentHelper,
            IHostApplicationLifetime applicationLifetime,
            ILogger<MainForm> logger)
        {
            _startBrowserService = startBrowserService;
            _browserWindowFactory = browserWindowFactory;
            _browserScriptProvider = browserScriptProvider;
            _webViewRuntimeResolver = webViewRuntimeResolver;
            _downloadFolderService = downloadFolderService;
            _downloadPaths = downloadPaths;
            _serviceScopeFactory = serviceScopeFactory;
            _formManagerService = formManagerService;
            _hostApiService = hostApiService;
            _environmentHelper = environmentHelper;
            _applicationLifetime = applicationLifetime;
            _logger = logger;
            _webView = new WebView2Control { Dock = DockStyle.Fill };
            _progress = new BrowserProgressCoordinator();
            _navigationCorrelator = new NavigationCorrelator();
            _launchOverlay = new Panel { Visible = false, BackColor = SystemColors.Window };
            _launchCard = new Panel { Visible = false, Size = new Size(412, 96) };
            _launchIcon = new PictureBox { Location = new Point(10, 34), Size = new Size(32, 32), BackgroundImageLayout = ImageLayout.Zoom };
            _launchProgressBar = new ProgressBar
            {
                Location = new Point(52, 38),
                Size = new Size(350, 24),
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 30
            };
            _launchCaption = new Label { Location = new Point(52, 14), AutoSize = true, Text = "Loading...", ForeColor = SystemColors.ControlDarkDark };
            _newWindowDeferrals = new HashSet<CoreWebView2Deferral>();
            _activeDownloads = new Dictionary<string, CoreWebView2DownloadOperation>(StringComparer.OrdinalIgnoreCase);
            _contextMenuItems = new List<CoreWebView2ContextMenuItem>();
            _contextMenuHandlers = new Dictionary<CoreWebView2ContextMenuItem, EventHandler<object>>();
            _contextMenuIconStreams = new List<Stream>();
            Text = _caption;
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(320, 240);
            ShowInTaskbar = true;
            // Kept in a field so Dispose can free the icon handle.
            _applicationIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            Icon = _applicationIcon;
            _launchCard.Controls.Add(_launchCaption);
            _launchCard.Controls.Add(_launchIcon);
            _launchCard.Controls.Add(_launchProgressBar);
            // Artwork is optional; without the resource, the card shows no image.
            TryLoadLaunchArtwork();
            Controls.Add(_webView);
            Controls.Add(_launchOverlay);
            Controls.Add(_launchCard);
            // Controls added later sit lower in the z-order, so the overlay and the card are
            // raised above the browser explicitly.
            BringProgressSurfacesToFront();
            // Every visibility change from the coordinator is reapplied to the controls on the UI
            // thread.
            _progress.VisibilityChanged += OnProgressVisibilityChanged;
        }

        /// <summary>
        /// Empty until a launch context has been assigned.
        /// </summary>
        public string AppName => _launchContext?.AppName ?? string.Empty;
        public string Caption => Volatile.Read(ref _caption);
        public bool IsClosed => Volatile.Read(ref _isClosed) != 0;
        public bool IsPrimary { get; private set; }
        /// <summary>
        /// Null while the form or the control is disposing or disposed, and also before
        /// EnsureCoreWebView2Async has finished. Callers must handle null instead of touching a
        /// torn-down core.
        /// </summary>
        internal CoreWebView2 BrowserCore => !IsDisposed && !Disposing && !_webView.IsDisposed && !_webView.Disposing
            ? _webView.CoreWebView2
            : null;
        internal BrowserLaunchContext LaunchContext => _launchContext;
        internal Control BrowserSurface => _webView;
        internal Control ProgressBackdrop => _launchOverlay;
        internal Control ProgressCard => _launchCard;
        internal IReadOnlyList<Stream> ContextMenuIconStreams => _contextMenuIconStreams;

        /// <summary>
        /// Marks this window as the primary one. It must be called before the form loads, because
        /// OnLoad returns at once for non-primary windows.
        /// </summary>
        public void ConfigurePrimary(int serverPort)
        {
            IsPrimary = true;
            _serverPort = serverPort;
        }

        /// <summary>
        /// Sizes a popup window. If the page asked for neither a size nor a position, the launch
        /// context's width, height and maximize flag apply. Otherwise the popup features resolve
        /// the bounds against the working area of the owner's screen, the DPI, the frame padding
        /// and the minimum size.
        /// </summary>
        public void ConfigureChild(MainForm owner, BrowserLaunchContext launchContext, BrowserPopupFeatures popupFeatures)
        {
            IsPrimary = false;
            _launchContext = launchContext;
            if (!popupFeatures.HasSize && !popupFeatures.HasPosition)
            {
                ApplyWindowBounds(launchContext);
                return;
            }

            var parentArea = Screen.FromControl(owner).WorkingArea;
            StartPosition = FormStartPosition.Manual;
            Bounds = popupFeatures.ResolveBounds(
                new Size(launchContext.Width, launchContext.Height),
                parentArea,
                DeviceDpi,
                NonClientPadding,
                MinimumSize);
        }

        /// <summary>
        /// async void, so every failure is caught here; an escaping exception would reach the UI
        /// thread's exception handling. Each failure that is not caused by the form being torn down
        /// shows a message and closes the window.
        /// </summary>
        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (!IsPrimary) return;
            // The launch overlay is shown before any slow step so the user sees progress during
            // the account check and the start call.
            _progress.BeginLaunch();
            _formManagerService.Register(this);
            try
            {
                // First sizes the window from the stored geometry, then resizes it once the launch
                // context arrives.
                ApplyWindowBounds(_startBrowserService.ResolveWindowGeometry());
                // Runs before StartBrowser; if no code is given, AccountCodeValidationException
                // skips the rest of the launch.
                EnsureAccountCode();
                _launchContext = await _startBrowserService.StartBrowser(_serverPort);
                // The start service may decide not to launch. The launch hold on progress is then
                // released before the window closes.
                if (!_launchContext.ShouldLaunch)
                {
                    _progress.ReleaseLaunch();
                    Close();
                    return;
                }
                ApplyWindowBounds(_launchContext);
                // The user-data folder must exist before the WebView2 environment is created on
                // it.
                Directory.CreateDirectory(_launchContext.UserDataFolder);
                var runtimeFolder = _webViewRuntimeResolver.ResolveBrowserExecutableFolder(_launchContext.RuntimeFolder);
                // A null folder makes CreateAsync fall back to the WebView2 Runtime installed on
                // the machine.
                if (runtimeFolder is null)
                {
                    _logger.LogWarning("Packaged WebView2 Runtime is absent; using the installed Evergreen Runtime for this Debug build");
                }
                var options = new CoreWebView2EnvironmentOptions();
                _environment = await CoreWebView2Environment.CreateAsync(
                    runtimeFolder,
                    _launchContext.UserDataFolder,
                    options);
                await InitializeBrowserAsync(_environment, _launchContext.Url);
            }
            catch (ObjectDisposedException) when (IsDisposed || Disposing) { }
            catch (AccountCodeValidationException exception)
            {
                if (IsDisposed || Disposing) return;
                MessageBox.Show(this, exception.Message, "Fennotra Browser", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
            catch (LaunchUrlValidationException exception)
            {
                if (IsDisposed || Disposing) return;
                MessageBox.Show(this, exception.Message, "Fennotra Browser", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
            catch (Exception exception)
            {
                // The form may already be gone when the exception arrives; showing a dialog on it
                // would then fail.
                if (IsDisposed || Disposing) return;
                _logger.LogError(exception, "Fennotra Browser could not initialize WebView2");
                MessageBox.Show(this, "Fennotra Browser could not initialize its embedded browser. Reinstall the application or contact support.", "Fennotra Browser", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        }

        /// <summary>
        /// Attaches the WebView2 control to the given environment and wires all browser events.
        /// _launchContext must already be set, by OnLoad or by ConfigureChild. Each await is
        /// followed by ThrowIfClosing because the window may close while it waits.
        /// </summary>
        public async Task InitializeBrowserAsync(CoreWebView2Environment environment, string initialUrl)
        {
            ThrowIfClosing();
            _environment = environment;
            // Forces control creation before the WebView2 control is initialized on this form.
            CreateControl();
            ThrowIfClosing();
            await _webView.EnsureCoreWebView2Async(environment);
            ThrowIfClosing();
            var core = BrowserCore
                ?? throw new InvalidOperationException("The WebView2 control did not initialize.");
            // Raised again after initialization so the overlay and the card stay above the browser
            // surface.
            RaiseProgressSurfaces();
            core.Settings.AreDefaultContextMenusEnabled = true;
            // The launch prefix goes in front of the default agent. For example, prefix "X/1" and
            // default "Mozilla/5.0 ..." give "X/1 Mozilla/5.0 ...".
            core.Settings.UserAgent = _launchContext.UserAgentPrefix + " " + core.Settings.UserAgent;
            var hostMapping = _launchContext.LocalContentMapping;
            // A host-to-folder mapping is optional; without one, no virtual host serves local
            // files.
            if (hostMapping is not null)
            {
                core.SetVirtualHostNameToFolderMapping(
                    hostMapping.HostName,
                    hostMapping.FolderPath,
                    hostMapping.AccessKind);
            }
            // Scripts are registered before the first navigation so they run in every document,
            // including the first one.
            foreach (var script in _browserScriptProvider.GetDocumentScripts())
            {
                await core.AddScriptToExecuteOnDocumentCreatedAsync(script);
                ThrowIfClosing();
            }
            core.NavigationStarting += (_, args) =>
            {
                _navigationCorrelator.BeginNavigation(args.NavigationId);
                _progress.SetNavigationActive(true);
            };
            // Only a completion the correlator accepts ends the progress display; failures are
            // logged either way.
            core.NavigationCompleted += (_, args) =>
            {
                if (_navigationCorrelator.ShouldCompleteNavigation(args.NavigationId))
                    _progress.CompleteNavigation(args.IsSuccess);
                if (!args.IsSuccess)
                {
                    _logger.LogWarning("WebView2 navigation failed with {Status}", args.WebErrorStatus);
                }
            };
            core.DocumentTitleChanged += (_, _) => SetCaption(core.DocumentTitle);
            core.DownloadStarting += CoreOnDownloadStarting;
            // Debug launches keep WebView2's default menu, which the setting above left enabled.
            if (!_launchContext.IsDebug)
                InitializeContextMenu(core, environment);
            core.NewWindowRequested += CoreOnNewWindowRequested;
            core.WindowCloseRequested += CoreOnWindowCloseRequested;
            _formManagerService.Register(this);
            // A blank URL skips the initial navigation. A popup window receives its content
            // through the NewWindow assignment in its parent.
            if (!string.IsNullOrWhiteSpace(initialUrl))
            {
                core.Navigate(initialUrl);
            }
        }

        /// <summary>
        /// Lets outside code turn one progress scope on or off; the coordinator merges the scopes
        /// into one visibility.
        /// </summary>
        public void UpdateProgress(ProgressScope scope, bool active)
        {
            _progress.Update(scope, active);
        }

        /// <summary>
        /// RunOnUiThread drops calls until a handle exists, so the current progress state is
        /// applied once the handle is created.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            ApplyCurrentProgress();
        }

        /// <summary>
        /// Keeps the visible overlay filling the client area and the visible card centred after a
        /// resize.
        /// </summary>
        protected override void OnClientSizeChanged(EventArgs e)
        {
            base.OnClientSizeChanged(e);
            if (_launchOverlay.Visible) UpdateLaunchOverlayBounds();
            if (_launchCard.Visible) CenterLaunchCard();
        }

        /// <summary>
        /// The coordinator may raise this event from any thread, so the update is marshalled.
        /// </summary>
        private void OnProgressVisibilityChanged(ProgressVisibility visibility)
        {
            RunOnUiThread(ApplyCurrentProgress);
        }

        /// <summary>
        /// Syncs both progress surfaces with the coordinator's current visibility. A hidden card
        /// also gets a marquee speed of 0, which stops the animation, and showing it again restores
        /// the speed.
        /// </summary>
        private void ApplyCurrentProgress()
        {
            var visibility = _progress.Visibility;
            if (visibility.LaunchOverlay)
            {
                UpdateLaunchOverlayBounds();
                _launchOverlay.Visible = true;
            }
            else if (_launchOverlay.Visible)
            {
                _launchOverlay.Visible = false;
            }

            if (visibility.ProgressCard)
            {
                CenterLaunchCard();
                _launchProgressBar.MarqueeAnimationSpeed = 30;
                _launchCard.Visible = true;
            }
            else if (_launchCard.Visible)
            {
                _launchProgressBar.MarqueeAnimationSpeed = 0;
                _launchCard.Visible = false;
            }

            if (visibility.IsVisible)
            {
                RaiseProgressSurfaces();
            }
        }

        private void RaiseProgressSurfaces()
        {
            RunOnUiThread(BringProgressSurfacesToFront);
        }

        private void BringProgressSurfacesToFront()
        {
            _launchOverlay.BringToFront();
            _launchCard.BringToFront();
        }

        private void UpdateLaunchOverlayBounds()
        {
            _launchOverlay.Bounds = new Rectangle(Point.Empty, ClientSize);
        }

        /// <summary>
        /// Centres the card and clamps at 0. A client area of 800x600 puts the 412x96 card at (194,
        /// 252); a client narrower than 412 puts it at x = 0.
        /// </summary>
        private void CenterLaunchCard()
        {
            _launchCard.Location = new Point(
                Math.Max(0, (ClientSize.Width - _launchCard.Width) / 2),
                Math.Max(0, (ClientSize.Height - _launchCard.Height) / 2));
        }

        private void TryLoadLaunchArtwork()
        {
            try
            {
                // Looks up an image resource stored for this form type; a missing resource set
                // throws MissingManifestResourceException, which the catch below ignores.
                var resources = new ComponentResourceManager(typeof(MainForm));
                if (resources.GetObject("pictureBox1.BackgroundImage") is Image image)
                {
                    _launchIcon.BackgroundImage = image;
                }
            }
            catch (MissingManifestResourceException)
            {
            }
        }

        /// <summary>
        /// Shows a picker and returns the chosen paths. "folder" opens a folder dialog, "files"
        /// opens a multi-select file dialog, and any other value opens a single-file dialog.
        /// Cancel, or a window that is closing or has no handle, gives an empty array.
        /// </summary>
        public string[] SelectFilesOrFolder(string operation, string title, string folderPath, string winFilter, int filterIndex)
        {
            if (IsClosed || IsDisposed || Disposing || !IsHandleCreated)
                return [];

            // Called from another thread, it re-enters itself on the UI thread through a blocking
            // Invoke and returns that result. A window torn down during the call yields an empty
            // array.
            if (InvokeRequired)
            {
                try
                {
                    return (string[])Invoke(() => SelectFilesOrFolder(operation, title, folderPath, winFilter, filterIndex));
                }
                catch (ObjectDisposedException)
                {
                    return [];
                }
                catch (InvalidOperationException) when (IsClosed || IsDisposed || Disposing || !IsHandleCreated)
                {
                    return [];
                }
            }

            // Checked again on the UI thread, because the window may have closed while the call
            // was being marshalled.
            if (IsClosed || IsDisposed || Disposing) return [];
            if (operation == "folder")
            {
                using var folderDialog = new FolderBrowserDialog
                {
                    SelectedPath = folderPath,
                    ShowNewFolderButton = true,
                    Description = title
                };
                return folderDialog.ShowDialog(this) == DialogResult.OK
                    ? [folderDialog.SelectedPath]
                    : [];
            }

            using var openFileDialog = new OpenFileDialog
            {
                InitialDirectory = folderPath,
                Title = title,
                Filter = winFilter,
                FilterIndex = filterIndex,
                RestoreDirectory = true,
                Multiselect = operation == "files"
            };
            return openFileDialog.ShowDialog(this) == DialogResult.OK
                ? openFileDialog.FileNames
                : [];
        }

        /// <summary>
        /// Closes from any thread. Off the UI thread, the close is queued with BeginInvoke, and
        /// races with a window that is already being torn down are ignored.
        /// </summary>
        public void RequestClose()
        {
            if (IsClosed || IsDisposed || Disposing) return;
            if (InvokeRequired)
            {
                try
                {
                    BeginInvoke(CloseSynchronously);
                }
                catch (ObjectDisposedException) when (IsClosed || IsDisposed || Disposing)
                {
                }
                catch (InvalidOperationException) when (IsDisposed || Disposing || !IsHandleCreated)
                {
                }
                return;
            }
            CloseSynchronously();
        }

        /// <summary>
        /// Must run on the UI thread. Dispose follows Close so the window is torn down even when
        /// Close leaves the form undisposed.
        /// </summary>
        public void CloseSynchronously()
        {
            if (IsDisposed || Disposing) return;
            if (InvokeRequired)
                throw new InvalidOperationException("Synchronous window closure must run on the UI thread.");
            Close();
            if (!IsDisposed)
                Dispose();
        }

        /// <summary>
        /// The closed flag is set first, so handlers that check IsClosed stop before the browser
        /// and its resources are released. When the primary window closes, every registered window
        /// closes and the host stops.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            Interlocked.Exchange(ref _isClosed, 1);
            _progress.Dispose();
            _formManagerService.Unregister(this);
            CompleteNewWindowDeferrals();
            ReleaseOwnedDownloadPaths();
            DisposeContextMenu();
            _webView.Dispose();
            if (IsPrimary && !_closingPrimary)
            {
                _closingPrimary = true;
                _formManagerService.CloseAll();
                _applicationLifetime.StopApplication();
            }
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Repeats the closing teardown, so a form disposed without going through OnFormClosed is
        /// still cleaned up. The teardown empties the deferral set, the download map and the
        /// context-menu lists, so a second pass finds nothing to complete, cancel or unsubscribe.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Interlocked.Exchange(ref _isClosed, 1);
                _progress.Dispose();
                _formManagerService.Unregister(this);
                CompleteNewWindowDeferrals();
                ReleaseOwnedDownloadPaths();
                DisposeContextMenu();
                _webView.Dispose();
                _applicationIcon?.Dispose();
                _applicationIcon = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// An account code already in the environment variable skips the dialog. Cancelling the
        /// dialog or giving a blank code throws, and OnLoad then reports the error and closes the
        /// window. A code that is accepted is stored in the user environment variable for later
        /// launches.
        /// </summary>
        private void EnsureAccountCode()
        {
            if (!string.IsNullOrWhiteSpace(_environmentHelper.GetAccountCodeFromEnvironmentVariable()))
                return;
            using var accountDialog = new AccountCodeDialog(_hostApiService, _logger);
            if (accountDialog.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(accountDialog.ClientID))
                throw new AccountCodeValidationException();
            _environmentHelper.SetAccountCodeToUserEnvironmentVariable(accountDialog.ClientID);
        }

        /// <summary>
        /// Creates the popup window asynchronously. Handled plus a deferral make WebView2 wait
        /// until e.NewWindow is set or the deferral is completed. Any failure leaves NewWindow
        /// unset, so no popup opens, and the half-built child is disposed.
        /// </summary>
        private async void CoreOnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            e.Handled = true;
            var deferral = e.GetDeferral();
            _newWindowDeferrals.Add(deferral);
            MainForm child = null;
            try
            {
                var features = e.WindowFeatures;
                var popupFeatures = new BrowserPopupFeatures(
                    features.HasSize,
                    features.Width,
                    features.Height,
                    features.HasPosition,
                    features.Left,
                    features.Top);
                var environment = _environment
                    ?? throw new InvalidOperationException("The parent WebView2 environment is unavailable.");
                var launchContext = _launchContext
                    ?? throw new InvalidOperationException("The parent launch context is unavailable.");
                child = await _browserWindowFactory.CreateChildAsync(
                    this,
                    environment,
                    launchContext,
                    popupFeatures);
                ThrowIfClosing();
                // Closing this window empties the deferral set; a deferral missing from the set
                // means the request was already completed and must not be answered.
                if (!_newWindowDeferrals.Contains(deferral))
                    throw new ObjectDisposedException(nameof(MainForm), "The popup request is no longer active.");
                e.NewWindow = child.BrowserCore
                    ?? throw new InvalidOperationException("The child WebView2 control is unavailable.");
            }
            catch (Exception exception)
            {
                if (child is not null && !child.IsDisposed && !child.Disposing)
                    child.Dispose();
                // An ObjectDisposedException caused by this window closing is expected and is not
                // logged.
                if (exception is not ObjectDisposedException || (!IsDisposed && !Disposing))
                    _logger.LogError(exception, "Could not create a child Fennotra Browser window");
            }
            finally
            {
                // Completes the deferral only if it is still pending, whether or not the child was
                // created.
                CompleteNewWindowDeferral(deferral);
            }
        }

        /// <summary>
        /// Redirects each download to a path reserved in the download folder and records it as
        /// active. An empty suggested name becomes "download". Handled is set so WebView2 does not
        /// show its own download UI.
        /// </summary>
        private void CoreOnDownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e)
        {
            var folder = _downloadFolderService.GetDownloadFolder();
            var suggestedName = Path.GetFileName(e.ResultFilePath);
            if (string.IsNullOrWhiteSpace(suggestedName))
                suggestedName = "download";
            var reservedPath = _downloadPaths.Reserve(folder, suggestedName);
            var operation = e.DownloadOperation;
            lock (_activeDownloads)
            {
                _activeDownloads.Add(reservedPath, operation);
            }
            e.ResultFilePath = reservedPath;
            e.Handled = true;
            // Only the terminal states Completed and Interrupted act. The reserved path is
            // released only if this handler still owns the entry, because
            // ReleaseOwnedDownloadPaths may already have removed and released it.
            operation.StateChanged += (_, _) =>
            {
                if (operation.State is not (
                    CoreWebView2DownloadState.Completed
                    or CoreWebView2DownloadState.Interrupted))
                {
                    return;
                }
                var ownsPath = false;
                lock (_activeDownloads)
                {
                    ownsPath = _activeDownloads.Remove(reservedPath);
                }
                if (ownsPath)
                    _downloadPaths.Release(reservedPath);

                // Only a completed download is opened with the shell, and only while the window is
                // open and the file's extension is not in the executable list.
                if (operation.State != CoreWebView2DownloadState.Completed)
                    return;
                if (IsClosed || ExecutableDownloadExtensions.Contains(Path.GetExtension(operation.ResultFilePath))) return;
                try
                {
                    Process.Start(new ProcessStartInfo(operation.ResultFilePath) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Could not open completed download");
                }
            };
        }

        /// <summary>
        /// Raised when the page's script asks to close its window; the close is routed through
        /// RequestClose.
        /// </summary>
        private void CoreOnWindowCloseRequested(object sender, object e)
        {
            if (!IsDisposed && !Disposing && !_webView.IsDisposed && !_webView.Disposing)
                RequestClose();
        }

        /// <summary>
        /// Builds a fixed menu: Copy, Paste, separator, Downloads, separator, Scanner. The request
        /// handler then replaces WebView2's default items with these.
        /// </summary>
        private void InitializeContextMenu(CoreWebView2 core, CoreWebView2Environment environment)
        {
            _contextMenuItems.Add(CreateContextMenuItem(
                environment,
                "Copy",
                "copy.png",
                (_, _) => SendBrowserShortcut("^c")));
            _contextMenuItems.Add(CreateContextMenuItem(
                environment,
                "Paste",
                "paste.png",
                (_, _) => SendBrowserShortcut("^v")));
            _contextMenuItems.Add(environment.CreateContextMenuItem(
                string.Empty,
                null,
                CoreWebView2ContextMenuItemKind.Separator));
            _contextMenuItems.Add(CreateContextMenuItem(
                environment,
                "Downloads",
                "downloads.png",
                (_, _) => ExecuteHostMenuAction(component => component.ActionShowDownloads())));
            _contextMenuItems.Add(environment.CreateContextMenuItem(
                string.Empty,
                null,
                CoreWebView2ContextMenuItemKind.Separator));
            _contextMenuItems.Add(CreateContextMenuItem(
                environment,
                "Scanner",
                "scanner.png",
                (_, _) => ExecuteHostMenuAction(component => component.ShowFennotraPdfCreator())));
            core.ContextMenuRequested += CoreOnContextMenuRequested;
        }

        /// <summary>
        /// Copies an icon asset into memory and disposes the asset. A missing or empty asset logs a
        /// warning and returns null, so the item is created without an icon. A stream that is
        /// returned is rewound and kept in _contextMenuIconStreams until DisposeContextMenu.
        /// </summary>
        internal Stream CreateContextMenuIcon(string iconFileName, string label)
        {
            var asset = _browserScriptProvider.OpenAsset(iconFileName);
            MemoryStream icon = null;
            if (asset is not null)
            {
                try
                {
                    icon = new MemoryStream();
                    asset.CopyTo(icon);
                }
                finally
                {
                    asset.Dispose();
                }
            }
            if (icon is null || icon.Length == 0)
            {
                icon?.Dispose();
                _logger.LogWarning(
                    "Context-menu icon asset {IconFileName} is missing or empty; creating {Label} without an icon",
                    iconFileName,
                    label);
                return null;
            }

            icon.Position = 0;
            _contextMenuIconStreams.Add(icon);
            return icon;
        }

        /// <summary>
        /// If the item cannot be created with its icon, it is created again without one. The
        /// handler is recorded so DisposeContextMenu can detach it.
        /// </summary>
        private CoreWebView2ContextMenuItem CreateContextMenuItem(
            CoreWebView2Environment environment,
            string label,
            string iconFileName,
            EventHandler<object> selected)
        {
            CoreWebView2ContextMenuItem item;
            try
            {
                item = environment.CreateContextMenuItem(
                    label,
                    CreateContextMenuIcon(iconFileName, label),
                    CoreWebView2ContextMenuItemKind.Command);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(
                    exception,
                    "Could not load context-menu icon asset {IconFileName}; creating {Label} without an icon",
                    iconFileName,
                    label);
                item = environment.CreateContextMenuItem(
                    label,
                    null,
                    CoreWebView2ContextMenuItemKind.Command);
            }
            item.CustomItemSelected += selected;
            _contextMenuHandlers[item] = selected;
            return item;
        }

        /// <summary>
        /// While the form is disposing, Handled suppresses the menu. Otherwise the default items
        /// are cleared and the custom items added in order.
        /// </summary>
        private void CoreOnContextMenuRequested(object sender, CoreWebView2ContextMenuRequestedEventArgs e)
        {
            if (IsDisposed || Disposing)
            {
                e.Handled = true;
                return;
            }

            e.MenuItems.Clear();
            foreach (var item in _contextMenuItems)
            {
                e.MenuItems.Add(item);
            }
        }

        /// <summary>
        /// Uses SendKeys notation, where "^c" means Ctrl+C. The browser is focused first so the
        /// keystroke goes to the page.
        /// </summary>
        private void SendBrowserShortcut(string shortcut)
        {
            if (IsDisposed || Disposing || _webView.IsDisposed || _webView.Disposing)
                return;

            _webView.Focus();
            SendKeys.SendWait(shortcut);
        }

        /// <summary>
        /// Runs the action on the thread pool inside a new DI scope that is disposed afterwards.
        /// The task is not awaited, so its failures are logged here rather than rethrown.
        /// </summary>
        private void ExecuteHostMenuAction(Action<IComponentService> action)
        {
            if (IsDisposed || Disposing) return;
            _ = Task.Run(() =>
            {
                try
                {
                    using var scope = _serviceScopeFactory.CreateScope();
                    var componentService = scope.ServiceProvider.GetRequiredService<IComponentService>();
                    action(componentService);
                }
                catch (Exception exception)
                {
                    _logger.LogError(exception, "A Fennotra Browser context-menu action failed");
                }
            });
        }

        /// <summary>
        /// Detaches the menu handler and item handlers, forgets the items and disposes their icon
        /// streams. The lists are emptied, so a second call does nothing.
        /// </summary>
        private void DisposeContextMenu()
        {
            var core = BrowserCore;
            if (core is not null)
            {
                core.ContextMenuRequested -= CoreOnContextMenuRequested;
            }

            foreach (var handler in _contextMenuHandlers)
            {
                handler.Key.CustomItemSelected -= handler.Value;
            }
            _contextMenuHandlers.Clear();
            _contextMenuItems.Clear();

            foreach (var stream in _contextMenuIconStreams)
            {
                stream.Dispose();
            }
            _contextMenuIconStreams.Clear();
        }

        /// <summary>
        /// Takes and clears the active downloads under the lock, then cancels each one and releases
        /// its path outside the lock. A later StateChanged handler then finds no entry and does not
        /// release the path again.
        /// </summary>
        private void ReleaseOwnedDownloadPaths()
        {
            KeyValuePair<string, CoreWebView2DownloadOperation>[] activeDownloads;
            lock (_activeDownloads)
            {
                activeDownloads = _activeDownloads.ToArray();
                _activeDownloads.Clear();
            }

            foreach (var (reservedPath, operation) in activeDownloads)
            {
                try
                {
                    operation.Cancel();
                }
                catch (COMException exception)
                {
                    // A download that can no longer be cancelled does not stop the path from being
                    // released.
                    _logger.LogDebug(
                        exception,
                        "Could not cancel a closing WebView2 download");
                }
                _downloadPaths.Release(reservedPath);
            }
        }

        /// <summary>
        /// A blank page title falls back to the default caption.
        /// </summary>
        private void SetCaption(string documentTitle)
        {
            var caption = string.IsNullOrWhiteSpace(documentTitle) ? "Fennotra Browser" : documentTitle;
            Volatile.Write(ref _caption, caption);
            RunOnUiThread(() => Text = caption);
        }

        private void ApplyWindowBounds(BrowserLaunchContext context)
        {
            ApplyWindowBounds(new BrowserWindowGeometry(context.Width, context.Height, context.Maximize));
        }

        /// <summary>
        /// Maximize ignores width and height. Otherwise the outer size is converted to bounds on
        /// the primary working area at the current DPI, with the minimum size respected.
        /// </summary>
        private void ApplyWindowBounds(BrowserWindowGeometry geometry)
        {
            if (geometry.Maximize)
            {
                WindowState = FormWindowState.Maximized;
                return;
            }

            WindowState = FormWindowState.Normal;
            StartPosition = FormStartPosition.Manual;
            Bounds = WindowGeometryCalculator.CalculateBoundsFromOuterSize(
                new Size(geometry.Width, geometry.Height),
                PrimaryWorkingArea,
                DeviceDpi,
                MinimumSize);
        }

        /// <summary>
        /// Falls back to the working area that contains the point (10, 10) when no primary screen
        /// is reported.
        /// </summary>
        private static Rectangle PrimaryWorkingArea
            => Screen.PrimaryScreen?.WorkingArea
                ?? Screen.GetWorkingArea(new Point(10, 10));

        /// <summary>
        /// Converting an empty client size gives the size of the border and title bar alone.
        /// </summary>
        private Size NonClientPadding => SizeFromClientSize(Size.Empty);

        // Mono's Windows Forms lacks Control.DeviceDpi; GDI+ gives the same system DPI.
        private new int DeviceDpi
        {
            get
            {
                using var graphics = CreateGraphics();
                return (int)graphics.DpiX;
            }
        }

        /// <summary>
        /// Runs an action on the UI thread. It is dropped if the handle is missing or the form is
        /// torn down, queued with BeginInvoke when called off-thread, and run at once on the UI
        /// thread unless the window has closed.
        /// </summary>
        private void RunOnUiThread(Action action)
        {
            if (IsDisposed || Disposing || !IsHandleCreated) return;
            if (InvokeRequired)
            {
                try
                {
                    BeginInvoke(action);
                }
                catch (ObjectDisposedException)
                {
                }
                catch (InvalidOperationException) when (IsDisposed || Disposing || !IsHandleCreated)
                {
                }
                return;
            }
            if (!IsClosed && !IsDisposed && !Disposing)
            {
                action();
            }
        }

        /// <summary>
        /// Guards every await point in initialization. The ObjectDisposedException it throws is
        /// treated as a normal closing outcome by OnLoad and by the popup handler.
        /// </summary>
        private void ThrowIfClosing()
        {
            if (IsDisposed || Disposing || _webView.IsDisposed || _webView.Disposing)
            {
                throw new ObjectDisposedException(nameof(MainForm));
            }
        }

        /// <summary>
        /// Takes a snapshot and clears the set before completing, so CompleteNewWindowDeferral in a
        /// popup handler that is still running finds nothing and cannot complete a deferral twice.
        /// </summary>
        private void CompleteNewWindowDeferrals()
        {
            var deferrals = _newWindowDeferrals.ToArray();
            _newWindowDeferrals.Clear();
            foreach (var deferral in deferrals)
            {
                CompleteDeferral(deferral);
            }
        }

        private void CompleteNewWindowDeferral(CoreWebView2Deferral deferral)
        {
            if (_newWindowDeferrals.Remove(deferral))
            {
                CompleteDeferral(deferral);
            }
        }

        /// <summary>
        /// A deferral whose request has already ended may throw a COMException; it is logged, not
        /// rethrown.
        /// </summary>
        private void CompleteDeferral(CoreWebView2Deferral deferral)
        {
            try
            {
                deferral.Complete();
            }
            catch (COMException exception)
            {
                _logger.LogWarning(
                    exception,
                    "Could not complete a WebView2 popup deferral");
            }
        }
    }
}
