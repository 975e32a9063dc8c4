/*
 * The tokens the page posts are stored through ISessionService and the ID token is read back
 * through IJwtService; both actions return their service's task without awaiting it.
 */
using EvtaRo.Models.RequestDtos;
using EvtaRo.Services;
using Microsoft.AspNetCore.Mvc;

namespace EvtaRo.Controllers;

[ApiController]
[Route("api/[controller]/[action]")]
public class SessionController(ISessionService sessionService, IJwtService jwtService) : ControllerBase
{
    [HttpPost]
    public Task<bool> SetIdToken([FromBody] SetIdTokenRequestDto data) =>
        sessionService.SetIdToken(data.IdToken, data.RefreshToken);

    [HttpGet]
    public Task<string> IdToken() => jwtService.ReadIdToken();
}
