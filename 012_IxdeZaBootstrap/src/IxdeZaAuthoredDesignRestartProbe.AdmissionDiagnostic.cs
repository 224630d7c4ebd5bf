using System;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaAuthoredDesignRestartProbe
    {
        /// <summary>The publication admission diagnostic taken with the pre-edit snapshot. The receipt only carries it; nothing reads its members.</summary>
        [Serializable]
        private sealed class AdmissionDiagnostic
        {
        }
    }
}
