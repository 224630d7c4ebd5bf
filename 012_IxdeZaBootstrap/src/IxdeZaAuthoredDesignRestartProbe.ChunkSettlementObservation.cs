using System;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaAuthoredDesignRestartProbe
    {
        /// <summary>One chunk's settlement as observed before the edit. The receipt only carries it; nothing reads its members.</summary>
        [Serializable]
        private sealed class ChunkSettlementObservation
        {
        }
    }
}
