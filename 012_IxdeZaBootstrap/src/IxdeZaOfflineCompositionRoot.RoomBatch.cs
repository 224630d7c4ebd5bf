using System.Collections.Generic;
using UnityEngine;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot
    {
        /// <summary>The cells a room writes, keyed by world cell (PlaceStoreValue); a later value for a cell replaces the earlier one.</summary>
        private struct RoomBatch
        {
            public Dictionary<Vector3Int, VoxelValue> cells;
        }
    }
}
