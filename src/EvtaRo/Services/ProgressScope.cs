/*
 * Three progress categories passed with an active flag to IManagedBrowserWindow.UpdateProgress.
 */
namespace EvtaRo.Services;

public enum ProgressScope
{
    Launch,
    Navigation,
    Operation
}
