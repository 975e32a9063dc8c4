/*
 * Flag bits for SetWindowPos, combined with '|'; ResizeWindow passes NOMOVE and NOZORDER so that
 * only the size changes.
 */
namespace EvtaRo.Helpers
{
    /// <summary>
    /// SetWindowPos flag values.
    /// </summary>
    public static class SWP
    {
        public const int SWP_NOSIZE = 0x0001;
        public const int SWP_NOMOVE = 0x0002;
        public const int SWP_NOZORDER = 0x0004;
        public const int SWP_SHOWWINDOW = 0x0040;
    }
}
