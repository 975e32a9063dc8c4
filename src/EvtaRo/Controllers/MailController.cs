/*
 * The single POST route api/Mail/SendMail hands the request to IMailService and returns its
 * success flag.
 */
using EvtaRo.Models.RequestDtos;
using EvtaRo.Services;
using Microsoft.AspNetCore.Mvc;

namespace EvtaRo.Controllers;

[ApiController]
[Route("api/[controller]/[action]")]
public class MailController(IMailService mailService) : ControllerBase
{
    [HttpPost]
    public bool SendMail([FromBody] SendMailRequestDto data) => mailService.SendMail(data);
}
