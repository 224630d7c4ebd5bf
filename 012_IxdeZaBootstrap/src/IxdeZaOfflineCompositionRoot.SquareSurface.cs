using System.Collections.Generic;
using UnityEngine;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot
    {
        /// <summary>The surface cells of a square's columns, memoized; columns, ground and indexOf stay parallel (CatalogColumnIndex).</summary>
        private struct SquareSurface
        {
            public Dictionary<Vector2Int, int> indexOf;
            public List<Vector2Int> columns;
            public List<int> ground;
        }
    }
}
