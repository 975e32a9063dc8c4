/*
 * Takes an ID token and a refresh token asynchronously and reports a bool result.
 */
namespace EvtaRo.Services;

public interface ISessionService
{
    Task<bool> SetIdToken(string idToken, string refreshToken);
}
