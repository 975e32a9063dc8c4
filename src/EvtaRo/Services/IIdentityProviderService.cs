/*
 * Per-account asynchronous identity calls: an MFA flag lookup, an ID token exchange and a token
 * refresh.
 */
using EvtaRo.Models;

namespace EvtaRo.Services;

public interface IIdentityProviderService
{
    Task<bool> GetMfaFlag(string accountCode);
    Task<TokenExchangeResponse> ExchangeIdToken(string accountCode, string idToken);
    Task<TokenRefreshResponse> RefreshTokens(string accountCode, string refreshToken);
}
