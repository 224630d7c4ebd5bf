/*
 * Holds one scheduled collapse event: its content definition, the tick its warning starts, the
 * tick it hits, and two settable flags that record whether each stage has already fired.
 */
using IxdeZa.Core.Content;

namespace IxdeZa.Core.Simulation
{
    public sealed class ActiveCollapseEvent
    {
        public ActiveCollapseEvent(CollapseEventDefinition definition, uint warningStartTick, uint impactTick)
        {
            Definition = definition;
            WarningStartTick = warningStartTick;
            ImpactTick = impactTick;
        }

        public CollapseEventDefinition Definition { get; }
        public uint WarningStartTick { get; }
        public uint ImpactTick { get; }
        public bool WarningTriggered { get; set; }
        public bool ImpactTriggered { get; set; }
    }
}
