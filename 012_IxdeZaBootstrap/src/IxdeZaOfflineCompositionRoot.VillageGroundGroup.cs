using System.Collections.Generic;
using UnityEngine;
using IxdeZa.Core.Content;
using IxdeZa.Core.World;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot
    {
        /// <summary>
        /// The village ground work of one chunk column in one stretch (VillageGroundGroupFor): the
        /// road cells to pave, the earthworks runs to cut and fill and the columns to clear, worked
        /// together once their chunks are loaded.
        /// </summary>
        sealed class VillageGroundGroup
        {
            public int ChunkX;
            public int ChunkZ;
            /// <summary>The saved record's key; a group whose ground may not be worked starts done.</summary>
            public ContentKey Key;
            public bool Done;
            /// <summary>True while the last attempt's writes were refused.</summary>
            public bool Refused;
            /// <summary>Frames waited for the group's chunks to load.</summary>
            public int WaitFrames;
            public readonly List<VillageRoadCell> Road = new List<VillageRoadCell>();
            public readonly List<EarthworksRun> Earthworks = new List<EarthworksRun>();
            public readonly List<Vector2Int> Clear = new List<Vector2Int>();
        }
    }
}
