/*
 * Returns a current ID token for the user, read from a user environment variable. When that token
 * has expired, it uses the stored refresh token and account code to get new tokens from the
 * identity provider. It saves those through the session service and returns the new ID token. Any
 * missing value or failed refresh yields null.
 */
using EvtaRo.Helpers;
using EvtaRo.Models;
using Microsoft.Extensions.Options;
using System.IdentityModel.Tokens.Jwt;

namespace EvtaRo.Services;

public class JwtService(
    IEnvironmentHelper environmentHelper,
    IIdentityProviderService identityProviderService,
    ISessionService sessionService,
    IOptions<AppSettings> appSettings,
    ILogger<JwtService> logger) : IJwtService
{
    private const string RefreshTokenKey = "FennotraRefreshToken";

    public async Task<string?> ReadIdToken()
    {
        // MFA accounts and other accounts keep their ID token under different variable names.
        var tokenKey = appSettings.Value.HasMfa ? "FennotraIdToken" : "FennotraBrowserIdToken";

        var idToken = environmentHelper.GetUserEnvironmentVariable(tokenKey);

        return await ValidateToken(idToken);
    }

    private async Task<string?> ValidateToken(string? idToken)
    {
        if (string.IsNullOrEmpty(idToken))
        {
            return null;
        }

        var tokenHandler = new JwtSecurityTokenHandler();

        // Only parses the token to read its expiry; a malformed string throws here.
        var token = tokenHandler.ReadJwtToken(idToken);

        if (token == null || token.ValidTo < DateTime.UtcNow)
        {
            var refreshToken = environmentHelper.GetUserEnvironmentVariable(RefreshTokenKey);

            if (string.IsNullOrEmpty(refreshToken))
            {
                logger.LogWarning("token refresh failed, no refresh token");
                return null;
            }

            var accountCode = environmentHelper.GetAccountCodeFromEnvironmentVariable();

            if (string.IsNullOrEmpty(accountCode))
            {
                logger.LogWarning("token refresh failed, no account code set");
                return null;
            }

            TokenRefreshResponse? refreshResult = await RefreshToken(accountCode, refreshToken);

            if (refreshResult == null)
            {
                logger.LogWarning("Refresh token failed, falling back to ID token");
                return null;
            }

            // The new tokens are saved before returning, so later reads pick them up.
            await sessionService.SetIdToken(refreshResult.IdToken, refreshResult.RefreshToken);

            return refreshResult?.IdToken;
        }

        return idToken;
    }

    private async Task<TokenRefreshResponse?> RefreshToken(string accountCode, string refreshToken)
    {
        try
        {
            // Exceptions, including the one thrown on a non-success refresh response, are logged
            // and turned into null.
            return await identityProviderService.RefreshTokens(accountCode, refreshToken);
        }
        catch (Exception ex)
        {
            logger.LogError("Error refreshing token " + ex.Message);
            return null;
        }
    }
}
