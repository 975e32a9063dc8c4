/*
 * Defines a validity, SSO and message result, and a request carrying an account code and token,
 * both as mutable classes.
 */
namespace EvtaRo.Models
{
    public class WebServerInfo
    {
        public bool IsValid { get; set; }
        public bool Sso { get; set; }
        public string? Message { get; set; }
    }

    public class WebServerUriRequest
    {
        public string? AccountCode { get; set; }
        public string? Token { get; set; }
    }
}
