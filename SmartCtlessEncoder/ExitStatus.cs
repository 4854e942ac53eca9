namespace SmartCtlessEncoder
{
    /// <summary>
    /// Exit codes returned by Program.Main.
    /// </summary>
    public enum ExitStatus
    {
        SUCCESS = 0,
        READERNOTPRESENT,
        EXCEPTION
    };
}
