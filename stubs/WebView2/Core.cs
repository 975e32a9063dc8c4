// Stand-in for Microsoft.Web.WebView2.Core (WebView2 needs Microsoft's Edge runtime, which Linux
// lacks): a plain browser core with the members Fennotra Browser calls. It loads pages over HTTP,
// from file: addresses and from mapped virtual hosts, reads their <title>, saves downloads and
// shows custom context menus; it has no script engine and renders no page.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }

    public enum CoreWebView2ContextMenuItemKind { Command, CheckBox, Radio, Separator, Submenu }

    public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect }

    public class CoreWebView2EnvironmentOptions
    {
    }

    public class CoreWebView2Environment
    {
        private CoreWebView2Environment()
        {
        }

        /// <summary>
        /// All three arguments are ignored in this stub, which always succeeds. WebView2 uses them
        /// to find the browser runtime and the user data folder, and fails when no runtime is
        /// found.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(
            string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2ContextMenuItem CreateContextMenuItem(string label, Stream iconStream, CoreWebView2ContextMenuItemKind kind)
        {
            return new CoreWebView2ContextMenuItem(label, iconStream, kind);
        }
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// Nothing in this stub reads this flag, so the menu is the same whether it is true or
        /// false. In WebView2, false turns off the default context menus.
        /// </summary>
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public string UserAgent { get; set; } = "Mozilla/5.0 (X11; Linux x86_64) WebView2StandIn/1.0";
    }

    public class CoreWebView2Deferral
    {
        private Action _completed;

        internal CoreWebView2Deferral(Action completed)
        {
            _completed = completed;
        }

        public void Complete()
        {
            var completed = _completed;
            _completed = null;
            completed?.Invoke();
        }
    }

    public class CoreWebView2ContextMenuItem
    {
        internal CoreWebView2ContextMenuItem(string label, Stream icon, CoreWebView2ContextMenuItemKind kind)
        {
            Label = label;
            Icon = icon;
            Kind = kind;
        }

        public string Label { get; }
        public Stream Icon { get; }
        public CoreWebView2ContextMenuItemKind Kind { get; }
        public event EventHandler<object> CustomItemSelected;

        internal void Select() => CustomItemSelected?.Invoke(this, null);
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(ulong navigationId)
        {
            NavigationId = navigationId;
        }

        public ulong NavigationId { get; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(ulong navigationId, bool isSuccess, CoreWebView2WebErrorStatus status)
        {
            NavigationId = navigationId;
            IsSuccess = isSuccess;
            WebErrorStatus = status;
        }

        public ulong NavigationId { get; }
        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2DownloadOperation
    {
        public string ResultFilePath { get; internal set; }
        public CoreWebView2DownloadState State { get; private set; }
        public event EventHandler<object> StateChanged;

        public void Cancel() => SetState(CoreWebView2DownloadState.Interrupted);

        internal void SetState(CoreWebView2DownloadState state)
        {
            if (State != CoreWebView2DownloadState.InProgress) return;
            State = state;
            StateChanged?.Invoke(this, null);
        }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        internal CoreWebView2DownloadStartingEventArgs(CoreWebView2DownloadOperation operation, string resultFilePath)
        {
            DownloadOperation = operation;
            ResultFilePath = resultFilePath;
        }

        public CoreWebView2DownloadOperation DownloadOperation { get; }
        public string ResultFilePath { get; set; }
        public bool Handled { get; set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2WindowFeatures
    {
        public bool HasSize { get; set; }
        public uint Width { get; set; }
        public uint Height { get; set; }
        public bool HasPosition { get; set; }
        public uint Left { get; set; }
        public uint Top { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        private CoreWebView2Deferral _deferral;

        internal CoreWebView2NewWindowRequestedEventArgs(string uri, CoreWebView2WindowFeatures features)
        {
            Uri = uri;
            WindowFeatures = features;
        }

        public string Uri { get; }
        public CoreWebView2WindowFeatures WindowFeatures { get; }
        public bool Handled { get; set; }
        public CoreWebView2 NewWindow { get; set; }

        /// <summary>
        /// Handled is never read in this stub: if no NewWindow is set, nothing opens. WebView2
        /// opens its own popup window for a request that is left unhandled.
        /// </summary>
        public CoreWebView2Deferral GetDeferral() => _deferral = new CoreWebView2Deferral(OpenNewWindow);

        internal void Raised()
        {
            if (_deferral == null) OpenNewWindow();
        }

        private void OpenNewWindow() => NewWindow?.Navigate(Uri);
    }

    public class CoreWebView2ContextMenuRequestedEventArgs : EventArgs
    {
        /// <summary>
        /// In this stub the list starts empty. In WebView2 it arrives filled with the default menu
        /// items for the clicked element.
        /// </summary>
        public IList<CoreWebView2ContextMenuItem> MenuItems { get; } = new List<CoreWebView2ContextMenuItem>();
        public bool Handled { get; set; }
    }

    public class CoreWebView2
    {
        private static readonly HttpClient Http = new HttpClient();
        private readonly Dictionary<string, string> _virtualHosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _documentScripts = new List<string>();
        private readonly Action _changed;
        private ulong _lastNavigationId;

        internal CoreWebView2(Action changed)
        {
            _changed = changed;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public string DocumentTitle { get; private set; } = string.Empty;

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<object> WindowCloseRequested;
        public event EventHandler<CoreWebView2ContextMenuRequestedEventArgs> ContextMenuRequested;

        /// <summary>
        /// The access kind is ignored in this stub, and any page may read the mapped folder.
        /// WebView2 uses it to allow or deny access to the mapped host from other origins.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            _virtualHosts[hostName] = folderPath;
        }

        /// <summary>
        /// The script is kept; there is no script engine to run it.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            _documentScripts.Add(javaScript);
            return Task.FromResult(_documentScripts.Count.ToString());
        }

        public async void Navigate(string uri)
        {
            var navigationId = ++_lastNavigationId;
            NavigationStarting?.Invoke(this, new CoreWebView2NavigationStartingEventArgs(navigationId));
            Source = uri;
            _changed();
            bool success;
            try
            {
                success = await LoadAsync(uri);
            }
            catch (Exception exception) when (exception is HttpRequestException || exception is IOException ||
                                              exception is UnauthorizedAccessException || exception is UriFormatException)
            {
                success = false;
            }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(
                navigationId, success, success ? CoreWebView2WebErrorStatus.Unknown : CoreWebView2WebErrorStatus.CannotConnect));
        }

        /// <summary>
        /// Plays the page's part: window.open with the given features.
        /// </summary>
        public void RequestNewWindow(string uri, CoreWebView2WindowFeatures features)
        {
            var args = new CoreWebView2NewWindowRequestedEventArgs(uri, features);
            NewWindowRequested?.Invoke(this, args);
            args.Raised();
        }

        /// <summary>
        /// Plays the page's part: window.close().
        /// </summary>
        public void RequestWindowClose() => WindowCloseRequested?.Invoke(this, null);

        /// <summary>
        /// Plays the user's part: a right click; returns the items to show.
        /// </summary>
        public IList<CoreWebView2ContextMenuItem> RequestContextMenu()
        {
            var args = new CoreWebView2ContextMenuRequestedEventArgs();
            ContextMenuRequested?.Invoke(this, args);
            return args.Handled ? new List<CoreWebView2ContextMenuItem>() : args.MenuItems;
        }

        private async Task<bool> LoadAsync(string uri)
        {
            var address = new Uri(uri);
            if (address.IsFile)
                return Show(address, File.ReadAllBytes(address.LocalPath), IsHtmlFile(address.LocalPath), null);
            if (_virtualHosts.TryGetValue(address.Host, out var folder))
            {
                var path = Path.Combine(folder, Uri.UnescapeDataString(address.AbsolutePath).TrimStart('/'));
                return Show(address, File.ReadAllBytes(path), IsHtmlFile(path), null);
            }

            using (var request = new HttpRequestMessage(HttpMethod.Get, address))
            {
                request.Headers.TryAddWithoutValidation("User-Agent", Settings.UserAgent);
                using (var response = await Http.SendAsync(request))
                {
                    var content = await response.Content.ReadAsByteArrayAsync();
                    var disposition = response.Content.Headers.ContentDisposition;
                    var isHtml = disposition?.DispositionType != "attachment" &&
                                 response.Content.Headers.ContentType?.MediaType == "text/html";
                    Show(address, content, isHtml, disposition?.FileNameStar ?? disposition?.FileName);
                    return response.IsSuccessStatusCode;
                }
            }
        }

        private static bool IsHtmlFile(string path) =>
            path.EndsWith(".html", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".htm", StringComparison.OrdinalIgnoreCase);

        private bool Show(Uri address, byte[] content, bool isHtml, string fileName)
        {
            if (!isHtml)
            {
                Download(address, content, fileName);
                return true;
            }

            var match = Regex.Match(System.Text.Encoding.UTF8.GetString(content), @"<title[^>]*>(.*?)</title>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            DocumentTitle = match.Success ? System.Net.WebUtility.HtmlDecode(match.Groups[1].Value.Trim()) : address.AbsoluteUri;
            DocumentTitleChanged?.Invoke(this, null);
            _changed();
            return true;
        }

        private void Download(Uri address, byte[] content, string fileName)
        {
            fileName = Path.GetFileName((fileName ?? Path.GetFileName(address.LocalPath)).Trim('"'));
            var downloads = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Downloads");
            var operation = new CoreWebView2DownloadOperation();
            var args = new CoreWebView2DownloadStartingEventArgs(operation, Path.Combine(downloads, fileName == string.Empty ? "download" : fileName));
            DownloadStarting?.Invoke(this, args);
            if (args.Cancel) return;
            operation.ResultFilePath = args.ResultFilePath;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(operation.ResultFilePath));
                File.WriteAllBytes(operation.ResultFilePath, content);
                operation.SetState(CoreWebView2DownloadState.Completed);
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                operation.SetState(CoreWebView2DownloadState.Interrupted);
            }
        }
    }
}
