/*
 * Carries out window requests received as DTOs: closing the primary window, signalling that the
 * web app is ready, resizing a window by handle, polling for a registered window, opening the
 * download folder, and launching or raising a locally installed PDF creator. Some native work is
 * handed to the background runner, and the rest runs inline on the calling thread with sleeps
 * between checks. Missing required DTO values are reported as InvalidOperationException. Every
 * ShowProgress(true) is paired with ShowProgress(false) in a finally block, so progress is cleared
 * even when a step throws.
 */
using EvtaRo.Helpers;
using EvtaRo.Models.RequestDtos;
using Microsoft.Extensions.Logging;

namespace EvtaRo.Services
{
    public class ComponentService : IComponentService
    {
        /// <summary>
        /// FindMe makes at most 32 checks with 32 ms between them: 31 sleeps, about 1 s in all,
        /// before returning false.
        /// </summary>
        private const int FindWindowRetryCount = 32;
        private const int FindWindowRetryDelayMilliseconds = 32;

        private readonly IFormManagerService _formManagerService;
        private readonly IWinHelper _winHelper;
        private readonly IFileSystemHelper _fileSystemHelper;
        private readonly IEnvironmentHelper _environmentHelper;
        private readonly IDownloadFolderService _downloadFolderService;
        private readonly IBackgroundTaskRunner _backgroundTaskRunner;
        private readonly ILogger<ComponentService> _logger;

        public ComponentService(IFormManagerService formManagerService, IWinHelper winHelper,
                                IFileSystemHelper fileSystemHelper, IEnvironmentHelper environmentHelper,
                                IDownloadFolderService downloadFolderService,
                                IBackgroundTaskRunner backgroundTaskRunner, ILogger<ComponentService> logger)
        {
            _formManagerService = formManagerService;
            _winHelper = winHelper;
            _fileSystemHelper = fileSystemHelper;
            _environmentHelper = environmentHelper;
            _downloadFolderService = downloadFolderService;
            _backgroundTaskRunner = backgroundTaskRunner;
            _logger = logger;
        }

        /// <summary>
        /// The DTO is not read; the primary window is closed regardless of its content.
        /// </summary>
        public void CloseMe(FindMeRequestDto data)
        {
            _formManagerService.ClosePrimary();
        }

        /// <summary>
        /// Only checks that App_name is present; its value is not otherwise used.
        /// </summary>
        public bool SetNoneUrl(SetNoneUrlRequestDto data)
        {
            string name = data.App_name;
            if (string.IsNullOrEmpty(name))
                throw new InvalidOperationException();
            _formManagerService.NotifyWebAppReady();
            return true;
        }

        public bool SetWndSize(SetWindowSizeRequestDto data)
        {
            // Hwnd is checked first, then Width, then Height; the resize is queued and true is
            // returned without waiting for its outcome.
            var hWnd = (IntPtr)(data.Hwnd ?? throw new InvalidOperationException("Hwnd parameter is missing"));
            int width = data.Width ?? throw new InvalidOperationException("Width parameter is missing");
            int height = data.Height ?? throw new InvalidOperationException("Height parameter is missing");
            _backgroundTaskRunner.Run(() => _winHelper.ResizeWindow(hWnd, width, height));
            return true;
        }

        public bool FindMe(FindMeRequestDto data)
        {
            if (string.IsNullOrEmpty(data.Title) || string.IsNullOrEmpty(data.Jb_app))
                throw new InvalidOperationException();

            for (int i = 0; i < FindWindowRetryCount; i++)
            {
                if (_formManagerService.ContainsWindow(data.Jb_app, data.Title))
                    return true;

                // No sleep follows the last check, so a miss returns straight away.
                if (i < FindWindowRetryCount - 1)
                    _environmentHelper.ThreadSleep(FindWindowRetryDelayMilliseconds);
            }

            return false;
        }

        public void ActionShowDownloads()
        {
            // The folder value is passed to the background task as is, even when null.
            string? downloadFolder = _downloadFolderService.GetDownloadFolder();
            // Progress spans only reading the foreground window and queuing the work; it is
            // cleared before the background task opens the folder.
            _formManagerService.ShowProgress(true);
            try
            {
                // Captured on the calling thread before queuing, so the background task uses the
                // window that was in front when the request arrived.
                IntPtr hForegroundWnd = _winHelper.GetForegroundWindow();
                _backgroundTaskRunner.Run(() =>
                {
                    _winHelper.WaitForStopMouseActivity();
                    _winHelper.ShellExecute(hForegroundWnd, downloadFolder);
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
                throw;
            }
            finally
            {
                _formManagerService.ShowProgress(false);
            }
        }

        public void ShowFennotraPdfCreator()
        {
            string editorPathAndExe = FindFennotraPdfEditor();
            // When no executable is found, nothing happens and no error is raised.
            if (_fileSystemHelper.FileExists(editorPathAndExe))
            {
                _formManagerService.ShowProgress(true);
                try
                {
                    IntPtr hForegroundWnd = _winHelper.GetForegroundWindow();
                    // These flags keep the caller's window in place and size; SetWindowPos then
                    // only puts it directly behind the PDF creator window in Z-order.
                    int uFlags = SWP.SWP_NOSIZE | SWP.SWP_NOMOVE | SWP.SWP_SHOWWINDOW;
                    // The window is found by this exact title, leading spaces included, and the
                    // title contains the current user name, so another user's instance does not
                    // match.
                    string title = "    Fennotra PDF Creator - " + _environmentHelper.GetUsername();
                    IntPtr hPdfCreatorWnd = _winHelper.FindWindow(null, title);

                    // The program is launched only when no window with the title exists; an
                    // instance already running is just brought forward.
                    if (hPdfCreatorWnd == IntPtr.Zero)
                    {
                        _winHelper.WaitForStopMouseActivity();
                        _winHelper.ShellExecute(hForegroundWnd, editorPathAndExe);
                    }

                    // Up to 64 checks 64 ms apart, about 4.1 s in all; on a hit it waits another
                    // 128 ms before showing and focusing the window. If the window never appears,
                    // the method returns without error.
                    for (int i = 0; i < 64; i++)
                    {
                        _environmentHelper.ThreadSleep(64);
                        hPdfCreatorWnd = _winHelper.FindWindow(null, title);
                        if (hPdfCreatorWnd != IntPtr.Zero)
                        {
                            _environmentHelper.ThreadSleep(128);
                            _winHelper.ShowWindow(hPdfCreatorWnd, WinHelper.SW_SHOWNORMAL);
                            _winHelper.SetForegroundWindow(hPdfCreatorWnd);
                            _winHelper.SetWindowPos(hForegroundWnd, hPdfCreatorWnd, 0, 0, 0, 0, uFlags);
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex.Message);
                    throw;
                }
                finally
                {
                    _formManagerService.ShowProgress(false);
                }
            }
        }

        /// <summary>
        /// Tries two fixed locations under the local folder, then searches every subfolder; if all
        /// of these fail it returns the last fixed candidate, which the caller's FileExists check
        /// then rejects.
        /// </summary>
        private string FindFennotraPdfEditor()
        {
            string localFolder = _fileSystemHelper.GetLocalFolder();
            string pdfCreatorPath = _fileSystemHelper.PathCombine(localFolder, "FennotraPdfCreator", "FennotraPdfCreator.exe");
            if (!_fileSystemHelper.FileExists(pdfCreatorPath))
            {
                pdfCreatorPath = _fileSystemHelper.PathCombine(localFolder, "scanner", "FennotraPdfCreator", "FennotraPdfCreator.exe");
            }

            if (!_fileSystemHelper.FileExists(pdfCreatorPath))
            {
                string[] allFiles = _fileSystemHelper.GetDirectoryFiles(localFolder, "FennotraPdfCreator.exe", SearchOption.AllDirectories);
                if (allFiles.Any())
                {
                    // Takes the first match in whatever order the helper returns the files.
                    pdfCreatorPath = allFiles[0];
                }
            }

            return pdfCreatorPath;
        }
    }
}
