using System;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaAuthoredDesignRestartProbe
    {
        /// <summary>The environment's scheduling settings as seen when settlement was observed. The receipt only carries it; nothing reads its members.</summary>
        [Serializable]
        private sealed class SchedulingEnvironmentObservation
        {
        }
    }
}
