/*
 * Resolves the user's downloads location through the Windows known-folder call wrapped by
 * IWinHelper, falling back to a "Downloads" folder under the user profile. It then makes sure a
 * "Fennotra Browser" subfolder exists and returns that subfolder's path.
 */
using EvtaRo.Helpers;

namespace EvtaRo.Services;

public sealed class DownloadFolderService(IEnvironmentHelper environmentHelper, IWinHelper winHelper) : IDownloadFolderService
{
    private static readonly Guid DownloadsFolderId = new("374DE290-123F-4565-9164-39C4925E467B");
    private const uint KfFlagDontVerify = 0x00004000;

    public string GetDownloadFolder()
    {
        var folderPath = IntPtr.Zero;
        try
        {
            // A negative result or a zero pointer counts as failure and yields an empty string,
            // which the blank check below turns into the profile-based fallback.
            var folder = winHelper.ShGetKnownFolderPath(
                DownloadsFolderId,
                KfFlagDontVerify,
                IntPtr.Zero,
                out folderPath) >= 0 && folderPath != IntPtr.Zero
                ? winHelper.MarshalPtrToStringUni(folderPath) ?? string.Empty
                : string.Empty;

            if (string.IsNullOrWhiteSpace(folder))
            {
                folder = System.IO.Path.Combine(environmentHelper.GetUserProfileFolder(), "Downloads");
            }

            var destination = System.IO.Path.Combine(folder, "Fennotra Browser");
            System.IO.Directory.CreateDirectory(destination);
            return destination;
        }
        finally
        {
            // Frees the buffer that the known-folder call allocated; this runs even when directory
            // creation throws.
            if (folderPath != IntPtr.Zero)
            {
                winHelper.MarshalFreeCoTaskMem(folderPath);
            }
        }
    }
}
