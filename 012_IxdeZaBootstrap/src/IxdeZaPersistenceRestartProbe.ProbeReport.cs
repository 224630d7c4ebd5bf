namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaPersistenceRestartProbe
    {
        private sealed partial class ProbeReport
        {
            /// <summary>The stage the natural-resource prepare reached (see IxdeZaProbePhases).</summary>
            public string Phase;
            /// <summary>What the natural-resource prepare found, as one status word chain.</summary>
            public string Status;
            /// <summary>The route the natural resource was reached by, or why none was.</summary>
            public string Route;
            /// <summary>The resource source and the material operations it feeds, one per line.</summary>
            public string Details;
        }
    }
}
