namespace EvtaRo.Models
{
    /// <summary>
    /// Command-line options; each is given as --name (lower case, '-' for '_').
    /// </summary>
    public enum StartArgs
    {
        URL,
        PATH,
        APP,
        WIDTH,
        HEIGHT,
        COLD_START,
        CLOSE,
        WAIT
    }
}
