using System;
using System.Collections.Generic;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public sealed partial class VoxelPlay4ApproachBehavior
    {
        /// <summary>
        /// Feet positions (cell centres on top of a supporting voxel) within range of the target
        /// horizontally and two cells up or down, where the agent's body fits. The target's own
        /// column is left out when asked, and the caller's filter applies. Nearest to the agent
        /// come first, then nearest to the target.
        /// </summary>
        private AbilityVector[] StandCells()
        {
            var cells = new List<AbilityVector>();
            int reach = (int)Math.Ceiling(_range);
            int tx = (int)Math.Floor(_target.X), ty = (int)Math.Floor(_target.Y), tz = (int)Math.Floor(_target.Z);
            int height = Math.Max(1, _motor.agentHeight);
            for (int dy = -2; dy <= 2; dy++)
                for (int dz = -reach; dz <= reach; dz++)
                    for (int dx = -reach; dx <= reach; dx++)
                    {
                        if (_avoidTargetColumn && dx == 0 && dz == 0) continue;
                        double x = tx + dx + 0.5, y = ty + dy, z = tz + dz + 0.5;
                        double ex = x - _target.X, ez = z - _target.Z;
                        if (ex * ex + ez * ez > _range * _range) continue;
                        if (!IsSupportSolid(x, y - 0.5, z)) continue;
                        bool blocked = false;
                        for (int h = 0; h < height && !blocked; h++) blocked = IsBodyBlocked(x, y + h + 0.5, z);
                        if (blocked) continue;
                        var cell = new AbilityVector(x, y, z);
                        if (_eligible != null && !_eligible(cell)) continue;
                        cells.Add(cell);
                    }
            AbilityVector feet = _motor.FootPosition;
            if (feet.IsFinite)
                cells.Sort((a, b) =>
                {
                    int byAgent = DistanceSquared(a, feet).CompareTo(DistanceSquared(b, feet));
                    return byAgent != 0 ? byAgent : DistanceSquared(a, _target).CompareTo(DistanceSquared(b, _target));
                });
            return cells.ToArray();
        }
    }
}
