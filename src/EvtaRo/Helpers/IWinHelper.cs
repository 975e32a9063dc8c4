namespace EvtaRo.Helpers
{
    /// <summary>
    /// The Win32 window and shell calls of the services, behind an interface.
    /// </summary>
    public interface IWinHelper
    {
        IntPtr GetForegroundWindow();
        IntPtr FindWindow(string? className, string windowName);
        bool ShowWindow(IntPtr hWnd, int nCmdShow);
        bool SetForegroundWindow(IntPtr hWnd);
        bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, int uFlags);
        bool ResizeWindow(IntPtr hWnd, int width, int height);
        void WaitForStopMouseActivity();
        /// <summary>
        /// Returns the shell's code: above 32 on success.
        /// </summary>
        int ShellExecute(string file);
        int ShellExecute(IntPtr hWnd, string file, string verb = "open", string? parameters = null);
        int ShGetKnownFolderPath(Guid folderId, uint flags, IntPtr token, out IntPtr path);
        string? MarshalPtrToStringUni(IntPtr pointer);
        void MarshalFreeCoTaskMem(IntPtr pointer);
    }
}
