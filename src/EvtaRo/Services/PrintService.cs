using System.Drawing.Printing;
using EvtaRo.Helpers;
using EvtaRo.Models.RequestDtos;
using Newtonsoft.Json;

namespace EvtaRo.Services;

public class PrintService(IWinHelper winHelper) : IPrintService
{
    /// <summary>
    /// The default printer and the installed printers, as JSON.
    /// </summary>
    public string GetPrintSettings()
    {
        var settings = new PrinterSettings();
        return JsonConvert.SerializeObject(new
        {
            settings.PrinterName,
            settings.Copies,
            Printers = PrinterSettings.InstalledPrinters.Cast<string>()
        });
    }

    /// <summary>
    /// Hands the file to the shell's print verb, with the settings as its parameters.
    /// </summary>
    public bool Print(PrintRequestDto data)
    {
        var file = data.File ?? throw new InvalidOperationException("File parameter is missing");
        return winHelper.ShellExecute(IntPtr.Zero, file, "print", data.Settings) > 32;
    }
}
