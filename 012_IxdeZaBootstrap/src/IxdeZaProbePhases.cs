namespace IxdeZa.Bootstrap
{
    /// <summary>The phase names a probe report gives the stage it reached.</summary>
    internal static class IxdeZaProbePhases
    {
        /// <summary>The prepare run finished and left its fixture for the next cold restart.</summary>
        internal const string Prepared = "prepared";
    }
}
