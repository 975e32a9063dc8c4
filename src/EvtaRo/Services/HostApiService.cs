/*
 * Looks up the web server endpoint for an account by posting to the host API, and returns null
 * when no base URI is configured or the call fails.
 */
using EvtaRo.Helpers;
using EvtaRo.Models;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System.Text;

namespace EvtaRo.Services;

public class HostApiService(
    IHttpClientFactory httpClientFactory,
    IEnvironmentHelper environmentHelper,
    IOptions<AppSettings> appSettings) : IHostApiService
{
    private const string HOST_API_KEY = "HostApiBase";

    public async Task<WebServerInfo?> GetWebserverInfo(string accountCode)
    {
        // A machine-level environment variable takes precedence over the app setting.
        var baseUri = environmentHelper.GetMachineEnvironmentVariable(HOST_API_KEY);

        if (string.IsNullOrEmpty(baseUri))
        {
            baseUri = appSettings.Value.HostApiBaseUri;

            if (string.IsNullOrEmpty(baseUri))
            {
                return null;
            }
        }

        var accessToken = appSettings.Value.HostApiAccessToken ?? "<host-api-access-token>";
        var uri = baseUri + "/api/GetFennotraServerEndpoint";

        using var httpClient = httpClientFactory.CreateClient();
        // The access token is sent both in an AccessToken header and in the request body.
        httpClient.DefaultRequestHeaders.Add("AccessToken", accessToken);

        var request = new WebServerUriRequest { AccountCode = accountCode, Token = accessToken };
        var response = await httpClient.PostAsync(uri, new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json"));

        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        var responseJson = await response.Content.ReadAsStringAsync();

        // The response body is a JSON string whose content is itself JSON, so it is decoded twice.
        var webServerInfoJson = JsonConvert.DeserializeObject<string>(responseJson);

        return JsonConvert.DeserializeObject<WebServerInfo>(webServerInfoJson!);
    }

}
