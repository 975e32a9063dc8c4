/*
 * Returns print settings as a string and prints from a request DTO with a bool result.
 */
using EvtaRo.Models.RequestDtos;

namespace EvtaRo.Services;

public interface IPrintService
{
    string GetPrintSettings();
    bool Print(PrintRequestDto data);
}
