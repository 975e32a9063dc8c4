/*
 * Bound from the section named by ConfigName; missing strings stay null and a missing HasMfa stays
 * false.
 */
namespace EvtaRo.Models
{
    /// <summary>
    /// The "AppSettings" section of appsettings.json.
    /// </summary>
    public class AppSettings
    {
        public const string ConfigName = "AppSettings";

        public string? HostApiBaseUri { get; set; }
        public string? HostApiAccessToken { get; set; }
        public string? IdentityProviderBaseUri { get; set; }
        public bool HasMfa { get; set; }
    }
}
