/*
 * Single-method contract that returns a download folder path as a string.
 */
namespace EvtaRo.Services;

public interface IDownloadFolderService
{
    string GetDownloadFolder();
}
