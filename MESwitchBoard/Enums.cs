namespace MESwitchBoard
{
    /// <summary>
    /// The Exchange server the product runs on, from the configuration's modexch value. E2K3 and
    /// E2K7 are the names Operations uses for the same servers.
    /// </summary>
    public enum MSExchangeInstalled
    {
        Error = -1,
        NonExchange2007 = 0,
        E2K3 = NonExchange2007,
        Exchange2007 = 1,
        E2K7 = Exchange2007,
        Exchange2010 = 2
    }

    /// <summary>
    /// The processor architecture, which picks the x86 or x64 sink DLLs.
    /// </summary>
    public enum Platform
    {
        Unknown,
        X86,
        Platform_x86 = X86,
        X64
    }
}
