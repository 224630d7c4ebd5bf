/*
 * Finds a spawn point for a creature on the terrain surface near a column. Prepare samples surface
 * height from the terrain generator and hands it to PrepareColumn, which requests every chunk
 * covering a 3x3 footprint from two cells below to six above. IsReady confirms all those cells
 * read from populated chunks. TryPlace, which calls IsReady itself, then scans three heights for
 * solid dry ground with clear headroom. Coordinates are limited to ±2^30 and, in finite worlds, to
 * the world bounds.
 */
using VoxelPlay;
using IxdeZa.Core.Simulation;
using UnityEngine;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public sealed class VoxelPlay4CreatureSpawnSurface
    {
        /// <summary>
        /// Values outside -2^30..2^30-1 are rejected, so the small offsets added later (up to +7)
        /// stay within int range.
        /// </summary>
        private const int CoordinateMin = -1073741824;
        private const int CoordinateMax = 1073741823;

        private readonly VoxelPlayEnvironment _environment;
        private readonly Terrain3DGenerator _terrain;

        public VoxelPlay4CreatureSpawnSurface(VoxelPlayEnvironment environment)
        {
            // Throws when the environment is null, or when its world is null or its generator is
            // not a Terrain3DGenerator.
            _environment = environment ?? throw new System.ArgumentNullException(nameof(environment));
            _terrain = environment.world != null ? environment.world.terrainGenerator as Terrain3DGenerator : null;
            if (_terrain == null) throw new System.InvalidOperationException("Creature placement requires a terrain surface sampler.");
        }

        /// <summary>
        /// The search starts at maxHeight and spans the height range plus 8 cells. On any failure
        /// nominalY stays 0 and false is returned. A surface of 12.7 gives nominalY 12.
        /// </summary>
        public bool Prepare(int x, int z, out int nominalY)
        {
            nominalY = 0;
            if (!ContainsFootprint(x, z)) return false;
            if (!_terrain.TryGetSurfaceYNear(x, _terrain.maxHeight, z,
                Mathf.CeilToInt(_terrain.maxHeight - _terrain.minHeight) + 8, out double surface)
                || double.IsNaN(surface) || double.IsInfinity(surface)
                || surface < CoordinateMin || surface > CoordinateMax)
                return false;
            nominalY = Mathf.FloorToInt((float)surface);
            return PrepareColumn(x, z, nominalY);
        }

        /// <summary>
        /// Requests 3 * 3 * 9 = 81 cells with creation on, many falling in the same chunk. It
        /// returns true once they are requested, not once they are generated.
        /// </summary>
        public bool PrepareColumn(int x, int z, int nominalY)
        {
            if (!ContainsColumn(x, z, nominalY)) return false;
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                    for (int y = nominalY - 2; y <= nominalY + 6; y++)
                        _environment.GetChunk(new Vector3d(x + dx + 0.5, y + 0.5, z + dz + 0.5), true);
            return true;
        }

        public bool IsReady(int x, int z, int nominalY)
        {
            if (!ContainsColumn(x, z, nominalY)) return false;
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                    for (int y = nominalY - 2; y <= nominalY + 6; y++)
                        if (!Read(x + dx, y, z + dz, out Voxel cell)) return false;
            return true;
        }

        /// <summary>
        /// Tries ground at nominalY + 1, then nominalY, then nominalY - 1, skipping levels at or
        /// below water. All nine columns need solid ground that is not water, foliage or cloud,
        /// with four cells above it either empty or Log. For nominalY 12, y = 13 is tried first and
        /// gives a spawn height of 14.15, which is 0.15 above the ground cell's top.
        /// </summary>
        public bool TryPlace(int x, int z, int nominalY, out AbilityVector position)
        {
            position = default;
            if (!IsReady(x, z, nominalY)) return false;
            for (int y = nominalY + 1; y >= nominalY - 1; y--)
            {
                if (y <= _environment.waterLevel) continue;
                bool safe = true;
                for (int dx = -1; dx <= 1 && safe; dx++)
                    for (int dz = -1; dz <= 1 && safe; dz++)
                    {
                        // The return value is ignored because IsReady already read every cell from
                        // nominalY - 2 to nominalY + 6, and headroom reaches at most nominalY + 5.
                        Read(x + dx, y, z + dz, out Voxel ground);
                        if (!ground.hasContent || !ground.isSolid || ground.type.renderType == RenderType.Water
                            || ground.type.renderType == RenderType.Foliage || ground.type.renderType == RenderType.Cloud)
                        {
                            safe = false;
                            break;
                        }
                        for (int headroom = 1; headroom <= 4; headroom++)
                        {
                            Read(x + dx, y + headroom, z + dz, out Voxel cell);
                            if (cell.hasContent && cell.type.renderType != RenderType.Log)
                            {
                                safe = false;
                                break;
                            }
                        }
                    }
                if (!safe) continue;
                position = new AbilityVector(x + 0.5, y + 1.15, z + 0.5);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Passes false for creation, so it never generates chunks. It fails on a missing,
        /// unpopulated or voxel-less chunk.
        /// </summary>
        private bool Read(int x, int y, int z, out Voxel voxel)
        {
            voxel = default;
            if (!_environment.GetVoxelIndex(new Vector3d(x + 0.5, y + 0.5, z + 0.5),
                out VoxelChunk chunk, out int index, false) || chunk == null || !chunk.isPopulated || chunk.voxels == null)
                return false;
            voxel = chunk.voxels[index];
            return true;
        }

        private bool ContainsFootprint(int x, int z)
        {
            if (x < CoordinateMin || x > CoordinateMax
                || z < CoordinateMin || z > CoordinateMax)
                return false;
            VoxelPlay.WorldDefinition world = _environment.world;
            // The footprint spans x - 1 to x + 2 (three cells), and the same on z; it must fit
            // inside the world extents.
            return world.infinite || (x - 1.0 >= world.center.x - world.extents.x && x + 2.0 <= world.center.x + world.extents.x
                && z - 1.0 >= world.center.z - world.extents.z && z + 2.0 <= world.center.z + world.extents.z);
        }

        private bool ContainsColumn(int x, int z, int nominalY)
        {
            if (!ContainsFootprint(x, z) || nominalY < CoordinateMin || nominalY > CoordinateMax)
                return false;
            VoxelPlay.WorldDefinition world = _environment.world;
            // nominalY - 2 to nominalY + 7 covers the bottom and top edges of every cell
            // PrepareColumn and IsReady touch.
            return world.infinite || (nominalY - 2.0 >= world.center.y - world.extents.y
                && nominalY + 7.0 <= world.center.y + world.extents.y);
        }
    }
}
