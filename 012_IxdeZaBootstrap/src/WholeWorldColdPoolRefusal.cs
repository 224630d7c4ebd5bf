namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Why a whole-world memory start ("=whole-world-64m-v1") is refused; see
    /// IxdeZaWholeWorldMemoryLaunchOptions.Classify for the order of the checks.
    /// </summary>
    internal enum WholeWorldColdPoolRefusal
    {
        NotRequested,
        UnsupportedRoute,
        TooLate,
        InvalidConfiguration,
        Unproven,
        OverCap
    }
}
