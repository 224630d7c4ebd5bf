using System;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaAuthoredDesignRestartProbe
    {
        /// <summary>The trace of the settlement run that led to the pre-edit snapshot. The receipt only carries it; nothing reads its members.</summary>
        [Serializable]
        private sealed class SettlementTrace
        {
        }
    }
}
