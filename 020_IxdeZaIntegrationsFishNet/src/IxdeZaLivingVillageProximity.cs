/*
 * Filters gathering node states down to wire records near an observer, for area-of-interest
 * snapshots. Each non-null state is converted to its wire form, placed in the world by the codec,
 * and kept if it lies within the radius.
 */
namespace IxdeZa.Integrations.FishNet
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    using IxdeZa.Core.Simulation;

    /// <summary>AOI proximity filter for shared gathering node snapshots.</summary>
    public static class IxdeZaLivingVillageProximity
    {
        public static bool IsWithinProximity(Vector3 posA, Vector3 posB, float radius)
        {
            // A radius of zero or less turns filtering off, so every node passes.
            if (radius <= 0.0f) return true;
            var dx = posA.x - posB.x;
            var dy = posA.y - posB.y;
            var dz = posA.z - posB.z;
            // Squared distance is compared with the squared radius, which avoids a square root;
            // nodes exactly on the boundary are included.
            return (dx * dx + dy * dy + dz * dz) <= radius * radius;
        }

        public static IxdeZaGatheringNodeWire[] FilterNodesByProximity(IEnumerable<GatheringNodeState> states, Vector3 observerPosition, float radius)
        {
            if (states == null) return Array.Empty<IxdeZaGatheringNodeWire>();
            var list = new List<IxdeZaGatheringNodeWire>();
            foreach (var s in states)
            {
                if (s == null) continue;
                var wire = IxdeZaLivingVillageWireCodec.ToWire(s);
                var nodePos = IxdeZaLivingVillageWireCodec.NodeToWorldPosition(wire);
                if (IsWithinProximity(observerPosition, nodePos, radius))
                {
                    list.Add(wire);
                }
            }
            return list.ToArray();
        }
    }
}
