/*
 * Places the two networked quest creatures at fixed offsets from an anchor, snapping them to the
 * ground when a height function is given.
 */
using System;
using UnityEngine;
using IxdeZa.Core.Content;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Packs.Isekai
{
    /// <summary>
    /// Resolves placement positions for networked Isekai creatures around an anchor.
    /// </summary>
    public static class IsekaiNetworkCreatureLayout
    {
        /// <summary>
        /// Both creatures sit 3 units back along -Z, one to each side of the anchor.
        /// </summary>
        private static readonly Vector3 ForestSpriteOffset = new Vector3(-1.25f, 0f, -3f);
        private static readonly Vector3 RoadMimicOffset = new Vector3(1.25f, 0f, -3f);

        public static Vector3 Resolve(ContentKey creatureKey, Vector3 anchor, Func<Vector3, float> groundHeight)
        {
            Vector3 offset;
            if (creatureKey == BuiltInWorldPackIds.ForestSpriteCreature)
            {
                offset = ForestSpriteOffset;
            }
            else if (creatureKey == BuiltInWorldPackIds.RoadMimicCreature)
            {
                offset = RoadMimicOffset;
            }
            else
            {
                // Any creature without a layout entry is rejected rather than placed at the
                // anchor.
                throw new ArgumentOutOfRangeException(nameof(creatureKey), creatureKey.Value, "Creature has no network placement.");
            }

            // With the anchor at (10, 0, 10), a forest sprite lands at (8.75, 0, 7) before ground
            // snapping; only Y is replaced by the sampled height.
            Vector3 position = anchor + offset;
            if (groundHeight != null) { position.y = groundHeight(position); }
            return position;
        }
    }
}
