using System;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaAuthoredDesignRestartProbe
    {
        /// <summary>One verified-chunk restore step that the backend reported while the saved
        /// world loaded: the chunk coordinate and the restore stage it passed.</summary>
        [Serializable]
        private sealed class RestoreTraceObservation
        {
            public int x, y, z;
            public string stage;
        }
    }
}
