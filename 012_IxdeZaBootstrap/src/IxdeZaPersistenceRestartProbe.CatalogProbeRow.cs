using System;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaPersistenceRestartProbe
    {
        /// <summary>One item of the creative catalog as the catalog panel showed it.</summary>
        [Serializable]
        private sealed class CatalogProbeRow
        {
            public string key;
            public string name;
            public int maximumStack;
            public bool placeable;
            public bool iconPresent;
        }
    }
}
