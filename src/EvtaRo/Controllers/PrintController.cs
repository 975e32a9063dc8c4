/*
 * GET api/Print/PrintSettings returns the service's settings string, and POST api/Print/Print
 * starts a print; both only forward to IPrintService.
 */
using EvtaRo.Models.RequestDtos;
using EvtaRo.Services;
using Microsoft.AspNetCore.Mvc;

namespace EvtaRo.Controllers;

[ApiController]
[Route("api/[controller]/[action]")]
public class PrintController(IPrintService printService) : ControllerBase
{
    [HttpGet]
    public string PrintSettings() => printService.GetPrintSettings();

    [HttpPost]
    public bool Print([FromBody] PrintRequestDto data) => printService.Print(data);
}
