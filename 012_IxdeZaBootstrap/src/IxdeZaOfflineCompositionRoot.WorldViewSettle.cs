using System.Collections.Generic;
using UnityEngine;
using VoxelPlay;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot
    {
        /// <summary>
        /// One wait for the world around the player to be drawn (BeginWorldViewSettle): the chunk
        /// columns to watch, when it began and gives up, and the frustum setting to put back.
        /// </summary>
        sealed class WorldViewSettle
        {
            public float Started;
            public float Deadline;
            public bool FrustumOnlyWas;
            public int CreatedAtStart;
            public bool Near;
            public readonly List<Vector2> Columns = new List<Vector2>();
            public int LastCreated = -1;
            public int QuietFrames;
            public float Coverage;
        }

        /// <summary>
        /// One frame of the wait: true once enough of the watched columns have their surface chunk
        /// drawn and chunk creation has been quiet for some frames, or when the time runs out.
        /// <paramref name="fraction"/> is the share of columns ready.
        /// </summary>
        private bool StepWorldViewSettle(WorldViewSettle settle, out float fraction)
        {
            int ready = 0;
            foreach (Vector2 column in settle.Columns)
            {
                float height = environment.GetTerrainHeight(column.x, column.y, false);
                VoxelChunk chunk = environment.GetChunk(new Vector3d(column.x, height, column.y), false);
                if (chunk != null && (chunk.isRendered || chunk.isPopulated)) ready++;
            }
            settle.Coverage = settle.Columns.Count == 0 ? 1f : ready / (float)settle.Columns.Count;
            fraction = settle.Coverage;
            int created = environment.chunksCreated;
            settle.QuietFrames = created == settle.LastCreated ? settle.QuietFrames + 1 : 0;
            settle.LastCreated = created;
            if (Time.realtimeSinceStartup >= settle.Deadline) return true;
            int quietNeeded = settle.Near ? WorldSettleNearQuietFrames : WorldSettleQuietFrames;
            return settle.Coverage >= WorldSettleCoverageNeeded && settle.QuietFrames >= quietNeeded;
        }

        /// <summary>Ends the wait: the frustum setting comes back and the outcome is logged.</summary>
        private void EndWorldViewSettle(WorldViewSettle settle, string reason)
        {
            if (settle == null) return;
            if (environment != null)
            {
                environment.onlyRenderInFrustum = settle.FrustumOnlyWas;
                Debug.Log("IXDEZA_WORLD_SETTLE " + reason +
                    " seconds=" + (Time.realtimeSinceStartup - settle.Started).ToString("F2") +
                    " coverage=" + settle.Coverage.ToString("F2") +
                    " chunks=" + (environment.chunksCreated - settle.CreatedAtStart) +
                    " ring=" + (settle.Near ? "near" : "full"));
            }
        }
    }
}
