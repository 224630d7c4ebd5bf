/*
 * Declares private nested enums and value structs of the composition root. None of them has
 * behaviour: each enum only names integer states, and each struct only groups the public fields of
 * one cell record.
 */
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot
    {
        private enum PaddyJobKind
        {
            Harvest = 0,
            Sow = 1,
            Tend = 2,
        }

        private struct RaisedStoneCell
        {
            public VoxelAddress Address;
            public int Layer;
            public VoxelValue Value;
        }

        private enum SourceReadinessStage
        {
            None = 0,
            AwaitingGenerationAdmission = 1,
            RebindingExistingSources = 2,
            ResumedExistingSources = 3,
            /// <summary>
            /// NotYetGenerated aliases None, so both are the value 0 and compare equal. A switch
            /// cannot give them separate cases.
            /// </summary>
            NotYetGenerated = None,
        }

        private enum StoneColumn
        {
            Ready = 0,
            NoGround = 1,
            Blocked = 2,
            Plant = 3,
        }

        private enum TravelVeilPhase
        {
            Arrival = 0,
            Structures = 1,
            Roads = 2,
            View = 3,
        }

        private struct VillageRoadCell
        {
            public int X;
            public int Y;
            public int Z;
            public bool Trail;
            public bool Path;
            public bool CutOnly;
            public int Headroom;
            public bool Lamp;
        }
    }
}
