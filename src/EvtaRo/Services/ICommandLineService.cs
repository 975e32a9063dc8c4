/*
 * Returns each launch setting as a raw string, including the width, height and wait values.
 */
namespace EvtaRo.Services;

public interface ICommandLineService
{
    string GetAppHeight();
    string GetAppName();
    string GetAppToClose();
    string GetAppUrl();
    string GetAppWait();
    string GetAppWidth();
}
