/*
 * Sends mail described by a request DTO and reports the outcome as a bool.
 */
using EvtaRo.Models.RequestDtos;

namespace EvtaRo.Services;

public interface IMailService
{
    bool SendMail(SendMailRequestDto data);
}
