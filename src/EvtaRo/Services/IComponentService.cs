/*
 * Window and component actions that take request DTOs, where three methods report a bool result
 * and CloseMe and the two show methods return nothing.
 */
using EvtaRo.Models.RequestDtos;

namespace EvtaRo.Services;

public interface IComponentService
{
    void CloseMe(FindMeRequestDto data);
    bool SetNoneUrl(SetNoneUrlRequestDto data);
    bool SetWndSize(SetWindowSizeRequestDto data);
    bool FindMe(FindMeRequestDto data);
    void ActionShowDownloads();
    void ShowFennotraPdfCreator();
}
