namespace MESwitchBoard
{
    /// <summary>
    /// The Exchange server the product runs on, from the configuration's modexch value.
    /// </summary>
    public enum MSExchangeInstalled
    {
        Error = -1,
        NonExchange2007 = 0,
        Exchange2007 = 1,
        Exchange2010 = 2
    }

    /// <summary>
    /// The processor architecture, which picks the x86 or x64 sink DLLs.
    /// </summary>
    public enum Platform
    {
        Unknown,
        X86,
        X64
    }
}
