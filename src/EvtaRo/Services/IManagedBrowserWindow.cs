/*
 * Window contract exposing app name, caption, primary and closed state, per-scope progress
 * updates, file selection and two close methods.
 */
namespace EvtaRo.Services;

public interface IManagedBrowserWindow
{
    string AppName { get; }
    string Caption { get; }
    bool IsPrimary { get; }
    bool IsClosed { get; }
    void UpdateProgress(ProgressScope scope, bool active);
    string[] SelectFilesOrFolder(string operation, string title, string folderPath, string winFilter, int filterIndex);
    void RequestClose();
    void CloseSynchronously();
}
