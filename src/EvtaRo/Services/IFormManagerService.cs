/*
 * Registry of IManagedBrowserWindow instances that registers and unregisters windows, finds or
 * closes them by app name and title, and passes on progress and file-selection requests.
 */
namespace EvtaRo.Services;

public interface IFormManagerService
{
    void Register(IManagedBrowserWindow window);
    void Unregister(IManagedBrowserWindow window);
    bool ContainsWindow(string appName, string title);
    bool CloseWindow(string appName, string title);
    bool ClosePrimary();
    void CloseAll();
    string[] SelectFilesOrFolder(string operation, string title, string folderPath, string winFilter, int filterIndex);
    void ShowProgress(bool show);
    void NotifyWebAppReady();
}
