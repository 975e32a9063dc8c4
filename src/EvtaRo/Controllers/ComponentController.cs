/*
 * Exposes window and component actions to the page as routes of the form api/Component/{method
 * name}; each action passes its body to IComponentService and returns the service's result
 * unchanged. CloseMe takes the same request type as FindMe.
 */
using EvtaRo.Models.RequestDtos;
using EvtaRo.Services;
using Microsoft.AspNetCore.Mvc;

namespace EvtaRo.Controllers;

[ApiController]
[Route("api/[controller]/[action]")]
public class ComponentController(IComponentService componentService) : ControllerBase
{
    [HttpPost]
    public void CloseMe([FromBody] FindMeRequestDto data) => componentService.CloseMe(data);

    [HttpPost]
    public bool SetNoneUrl([FromBody] SetNoneUrlRequestDto data) => componentService.SetNoneUrl(data);

    [HttpPost]
    public bool SetWndSize([FromBody] SetWindowSizeRequestDto data) => componentService.SetWndSize(data);

    [HttpPost]
    public bool FindMe([FromBody] FindMeRequestDto data) => componentService.FindMe(data);

    [HttpGet]
    public void ShowDownloads() => componentService.ActionShowDownloads();

    [HttpGet]
    public void ShowPdfCreator() => componentService.ShowFennotraPdfCreator();
}
