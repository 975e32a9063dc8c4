using EvtaRo.Helpers;
using EvtaRo.Models;
using Microsoft.Extensions.Options;

namespace EvtaRo.Services;

/// <summary>
/// Keeps the ID and refresh tokens in the user's environment, under the names JwtService reads.
/// </summary>
public class SessionService(
    IEnvironmentHelper environmentHelper,
    IOptions<AppSettings> appSettings) : ISessionService
{
    public Task<bool> SetIdToken(string idToken, string refreshToken)
    {
        if (string.IsNullOrEmpty(idToken))
            throw new InvalidOperationException("IdToken parameter is missing");

        var tokenKey = appSettings.Value.HasMfa ? "FennotraIdToken" : "FennotraBrowserIdToken";
        environmentHelper.SetUserEnvironmentVariable(tokenKey, idToken);
        environmentHelper.SetUserEnvironmentVariable("FennotraRefreshToken", refreshToken);
        return Task.FromResult(true);
    }
}
