namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Outcome of projecting one write. The tree projection names the same outcomes Declined (skip
    /// this bit) and UnsupportedRetire (the tree cannot be projected).
    /// </summary>
    internal enum NativeReadyWriteDecision
    {
        NoChange,
        Projected,
        Unsupported,
        Declined = NoChange,
        UnsupportedRetire = Unsupported
    }
}
