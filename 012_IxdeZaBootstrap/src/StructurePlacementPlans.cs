using IxdeZa.Core.Content;
using IxdeZa.Packs.Isekai.Runtime;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Which columns of a structure site its earthworks seat and fill. Columns are local to the
    /// site's origin.
    /// </summary>
    internal static class StructurePlacementPlans
    {
        /// <summary>
        /// A column the structure stands on: the blueprint builds in it, or it is a hollow the
        /// building closes in (built columns on both sides along X or along Z). A column inside the
        /// host's box is the host's to seat, not the guest's.
        /// </summary>
        internal static bool HollowInfluenced(IsekaiStructureSite site, IsekaiStructureSite host, int localX, int localZ)
        {
            if (host != null && IsekaiCitadelBlueprints.IsInsideBox(host, site.OriginX + localX, host.OriginY, site.OriginZ + localZ))
                return false;
            if (Builds(site, localX, localZ)) return true;
            return Reaches(site, localX, localZ, -1, 0) && Reaches(site, localX, localZ, 1, 0)
                || Reaches(site, localX, localZ, 0, -1) && Reaches(site, localX, localZ, 0, 1);
        }

        /// <summary>True when the blueprint holds any voxel in the column.</summary>
        internal static bool Builds(IsekaiStructureSite site, int localX, int localZ)
        {
            var blueprint = site.Blueprint;
            if (localX < 0 || localZ < 0 || localX >= blueprint.SizeX || localZ >= blueprint.SizeZ) return false;
            for (int y = 0; y < blueprint.SizeY; y++)
            {
                if (blueprint.TryGetVoxel(localX, y, localZ, out ContentKey _)) return true;
            }
            return false;
        }

        private static bool Reaches(IsekaiStructureSite site, int localX, int localZ, int stepX, int stepZ)
        {
            for (int x = localX + stepX, z = localZ + stepZ;
                 x >= 0 && z >= 0 && x < site.Blueprint.SizeX && z < site.Blueprint.SizeZ;
                 x += stepX, z += stepZ)
            {
                if (Builds(site, x, z)) return true;
            }
            return false;
        }
    }
}
