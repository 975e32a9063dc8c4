/*
 * Opens URLs and downloads one or several files from request DTOs, and it repeats
 * IDownloadFolderService's GetDownloadFolder signature.
 */
using EvtaRo.Models.RequestDtos;

namespace EvtaRo.Services;

public interface IRemoteResourcesService
{
    bool OpenUrl(OpenUrlRequestDto data);
    bool DownloadFile(DownloadFileRequestDto data);
    List<string> DownloadFiles(DownloadMultipleFilesRequestDto data);
    string GetDownloadFolder();
}
