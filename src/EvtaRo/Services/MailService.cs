/*
 * Builds one mailto: string from the request and passes it to IWinHelper.ShellExecute; a shell
 * code above 32 counts as sent.
 */
using EvtaRo.Helpers;
using EvtaRo.Models.RequestDtos;

namespace EvtaRo.Services;

/// <summary>
/// Hands the mail to the user's mail program as a mailto: address.
/// </summary>
public class MailService(IWinHelper winHelper) : IMailService
{
    public bool SendMail(SendMailRequestDto data)
    {
        var to = data.To ?? throw new InvalidOperationException("To parameter is missing");
        var fields = new[] { ("cc", data.Cc), ("subject", data.Subject), ("body", data.Body) }
            .Where(field => !string.IsNullOrEmpty(field.Item2))
            .Select(field => field.Item1 + "=" + Uri.EscapeDataString(field.Item2));
        // Only To has ';' turned into ','. To "a;b" with subject "Hi" gives mailto:a,b?subject=Hi,
        // and when no field is set the trailing '?' is trimmed.
        var mailto = "mailto:" + to.Replace(';', ',') + "?" + string.Join("&", fields);
        return winHelper.ShellExecute(mailto.TrimEnd('?')) > 32;
    }
}
