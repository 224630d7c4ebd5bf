using UnityEngine;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot
    {
        /// <summary>
        /// The shown object of one dropped item: when it appeared (pickup waits a moment after) and
        /// its fall, which IxdeZaDropVisual.UpdateDropPhysics moves on each frame.
        /// </summary>
        private sealed class DropViewState
        {
            public float BaseY;
            public float VelocityY;
            public bool IsGrounded;

            public DropViewState(GameObject view, float spawnTime)
            {
                View = view;
                SpawnTime = spawnTime;
            }

            public GameObject View { get; }
            public float SpawnTime { get; }
        }
    }
}
