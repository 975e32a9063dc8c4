/*
 * Routes for opening an address and fetching remote files, under api/RemoteResources/{action},
 * each forwarding to IRemoteResourcesService. DownloadFiles returns the service's list of local
 * paths and DownloadFolder its current download folder.
 */
using EvtaRo.Models.RequestDtos;
using EvtaRo.Services;
using Microsoft.AspNetCore.Mvc;

namespace EvtaRo.Controllers;

[ApiController]
[Route("api/[controller]/[action]")]
public class RemoteResourcesController(IRemoteResourcesService remoteResourcesService) : ControllerBase
{
    [HttpPost]
    public bool OpenUrl([FromBody] OpenUrlRequestDto data) => remoteResourcesService.OpenUrl(data);

    [HttpPost]
    public bool DownloadFile([FromBody] DownloadFileRequestDto data) => remoteResourcesService.DownloadFile(data);

    [HttpPost]
    public List<string> DownloadFiles([FromBody] DownloadMultipleFilesRequestDto data) =>
        remoteResourcesService.DownloadFiles(data);

    [HttpGet]
    public string DownloadFolder() => remoteResourcesService.GetDownloadFolder();
}
