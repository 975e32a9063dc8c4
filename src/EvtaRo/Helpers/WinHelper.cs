/*
 * Implements IWinHelper with P/Invoke into user32 and shell32. Most public members pass straight
 * through to one native function or Marshal call. ResizeWindow is the exception that builds on
 * SetWindowPos, and WaitForStopMouseActivity polls the cursor. Native results are returned
 * unchecked, so callers test handles, bools and shell codes themselves, and no state is kept
 * between calls.
 */
using System.Runtime.InteropServices;

namespace EvtaRo.Helpers
{
    public class WinHelper : IWinHelper
    {
        /// <summary>
        /// Show command given to ShellExecute, so a started program's window opens at its normal
        /// size and position.
        /// </summary>
        public const int SW_SHOWNORMAL = 1;
        private const int MouseSampleMilliseconds = 100;

        /// <summary>
        /// Sequential layout matches the native POINT that GetCursorPos fills: two 32-bit ints, X
        /// then Y.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int X;
            public int Y;
        }

        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        private static extern IntPtr GetForegroundWindowNative();

        public IntPtr GetForegroundWindow() => GetForegroundWindowNative();

        /// <summary>
        /// With Unicode marshalling, a null class name matches windows of any class, and no match
        /// gives IntPtr.Zero.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "FindWindowW", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindowNative(string? className, string windowName);

        public IntPtr FindWindow(string? className, string windowName) => FindWindowNative(className, windowName);

        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern bool ShowWindowNative(IntPtr hWnd, int nCmdShow);

        public bool ShowWindow(IntPtr hWnd, int nCmdShow) => ShowWindowNative(hWnd, nCmdShow);

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindowNative(IntPtr hWnd);

        public bool SetForegroundWindow(IntPtr hWnd) => SetForegroundWindowNative(hWnd);

        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        private static extern bool SetWindowPosNative(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, int uFlags);

        public bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, int uFlags) =>
            SetWindowPosNative(hWnd, hWndInsertAfter, x, y, cx, cy, uFlags);

        /// <summary>
        /// SWP_NOMOVE makes x and y ignored and SWP_NOZORDER the insert-after handle. For example,
        /// ResizeWindow(h, 800, 600) keeps the window's place and stacking and sets its outer size
        /// to 800 by 600 pixels.
        /// </summary>
        public bool ResizeWindow(IntPtr hWnd, int width, int height) =>
            SetWindowPos(hWnd, IntPtr.Zero, 0, 0, width, height, SWP.SWP_NOMOVE | SWP.SWP_NOZORDER);

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT point);

        /// <summary>
        /// Samples the pointer until two readings a moment apart are the same.
        /// </summary>
        public void WaitForStopMouseActivity()
        {
            // The loop has no time limit: while the pointer keeps moving it keeps sampling every
            // 100 ms.
            GetCursorPos(out var previous);
            while (true)
            {
                Thread.Sleep(MouseSampleMilliseconds);
                GetCursorPos(out var current);
                // Compares with the last reading rather than the first, so a pointer that moves
                // and then stops returns after the next unchanged sample.
                if (current.X == previous.X && current.Y == previous.Y) return;
                previous = current;
            }
        }

        [DllImport("shell32.dll", EntryPoint = "ShellExecuteW", CharSet = CharSet.Unicode)]
        private static extern IntPtr ShellExecuteNative(IntPtr hWnd, string verb, string file, string? parameters, string? directory, int showCommand);

        public int ShellExecute(string file) => ShellExecute(IntPtr.Zero, file);

        /// <summary>
        /// ShellExecuteW returns an HINSTANCE that carries a status code. Cast to int, a value
        /// above 32 means success, which is what MailService and PrintService test.
        /// </summary>
        public int ShellExecute(IntPtr hWnd, string file, string verb = "open", string? parameters = null) =>
            (int)ShellExecuteNative(hWnd, verb, file, parameters, null, SW_SHOWNORMAL);

        [DllImport("shell32.dll", EntryPoint = "SHGetKnownFolderPath")]
        private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid folderId, uint flags, IntPtr token, out IntPtr path);

        /// <summary>
        /// The shell allocates the returned path buffer: read it with MarshalPtrToStringUni, then
        /// release it with MarshalFreeCoTaskMem.
        /// </summary>
        public int ShGetKnownFolderPath(Guid folderId, uint flags, IntPtr token, out IntPtr path) =>
            SHGetKnownFolderPath(folderId, flags, token, out path);

        public string? MarshalPtrToStringUni(IntPtr pointer) => Marshal.PtrToStringUni(pointer);

        public void MarshalFreeCoTaskMem(IntPtr pointer) => Marshal.FreeCoTaskMem(pointer);
    }
}
