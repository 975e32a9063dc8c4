/*
 * Calls the identity provider over HTTP to check whether an account uses MFA, to exchange an ID
 * token, and to refresh tokens. Each method takes the base URI from settings, falling back to a
 * built-in default when that is blank, and creates a new client from the factory per call.
 * Non-success responses make the first two return false or null, but make the refresh throw.
 */
using EvtaRo.Models;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace EvtaRo.Services;

public class IdentityProviderService(
    IHttpClientFactory httpClientFactory,
    IOptions<AppSettings> appSettings) : IIdentityProviderService
{
    private const string DEFAULT_IDENTITY_PROVIDER_BASE_URI = "https://identity-provider.example";

    public async Task<bool> GetMfaFlag(string accountCode)
    {
        var baseUri = appSettings.Value.IdentityProviderBaseUri;

        if (string.IsNullOrWhiteSpace(baseUri))
        {
            baseUri = DEFAULT_IDENTITY_PROVIDER_BASE_URI;
        }

        // The account code is inserted into the path as given.
        var uri = $"{baseUri}/client-setup/{accountCode}/has-mfa";

        using var httpClient = httpClientFactory.CreateClient();

        var response = await httpClient.GetAsync(uri);
        if (!response.IsSuccessStatusCode)
        {
            // Any non-success status is read as "no MFA".
            return false;
        }

        var json = await response.Content.ReadAsStringAsync();

        // Expects the body to be a bare JSON boolean.
        return JsonConvert.DeserializeObject<bool>(json);
    }

    public async Task<TokenExchangeResponse?> ExchangeIdToken(string accountCode, string idToken)
    {
        var baseUri = appSettings.Value.IdentityProviderBaseUri;

        if (string.IsNullOrWhiteSpace(baseUri))
        {
            baseUri = DEFAULT_IDENTITY_PROVIDER_BASE_URI;
        }

        // Both values are interpolated into the query string without escaping.
        var uri = $"{baseUri}/accesstoken?clientId={accountCode}&idToken={idToken}";

        using var httpClient = httpClientFactory.CreateClient();

        var response = await httpClient.GetAsync(uri);
        if (!response.IsSuccessStatusCode)
        {
            // Failure returns null, so callers treat it as no tokens.
            return null;
        }

        var json = await response.Content.ReadAsStringAsync();

        return JsonConvert.DeserializeObject<TokenExchangeResponse>(json);
    }

    public async Task<TokenRefreshResponse?> RefreshTokens(string accountCode, string refreshToken)
    {
        var baseUri = appSettings.Value.IdentityProviderBaseUri;

        if (string.IsNullOrWhiteSpace(baseUri))
        {
            baseUri = DEFAULT_IDENTITY_PROVIDER_BASE_URI;
        }

        var request = new HttpRequestMessage(HttpMethod.Post, baseUri + "/token");
        // A standard OAuth 2.0 refresh-token grant sent as form fields, with the account code used
        // as client_id.
        var parameters = new List<KeyValuePair<string, string>> {
                        new KeyValuePair<string, string>("grant_type", "refresh_token"),
                        new KeyValuePair<string, string>("refresh_token", refreshToken),
                        new KeyValuePair<string, string>("client_id", accountCode)
                    };

        var httpContent = new FormUrlEncodedContent(parameters);

        using var httpClient = httpClientFactory.CreateClient();

        request.Content = httpContent;
        request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        var response = await httpClient.SendAsync(request);

        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync();
            // The error body becomes the exception message; JwtService catches it and treats the
            // refresh as failed.
            throw new Exception(err);
        }

        var json = await response.Content.ReadAsStringAsync();

        return JsonConvert.DeserializeObject<TokenRefreshResponse>(json);
    }
}
