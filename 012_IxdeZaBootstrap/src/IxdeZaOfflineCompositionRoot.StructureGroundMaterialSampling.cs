/*
 * Fills a structure's ground material grid in time-limited slices. Each call samples the surface
 * biome at one point per grid cell and records that biome's top and dirt voxels as turf and soil.
 * The caller keeps the cursor between calls and calls again until true comes back.
 */
using System.Diagnostics;
using System.Linq;
using FishNet.Transporting;
using VoxelPlay;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Core.Generation;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai.Runtime;
using IxdeZa.UI;
using IxdeZa.Vfx;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot
    {
        /// <summary>
        /// Returns false when the millisecond budget runs out with cells left. Returns true when
        /// every cell is done, or when there is no turf grid or environment. The budget is checked
        /// before each sample, so a budget of 0 or less makes no progress.
        /// </summary>
        private bool StepGroundMaterials(
            StructureGroundMaterials ground,
            ref int cursor,
            long budgetMs)
        {
            if (ground.Turf == null || environment == null) return true;
            int step = 8;
            int cells = ground.CountX * ground.CountZ;
            Stopwatch watch = Stopwatch.StartNew();
            while (cursor < cells)
            {
                if (watch.ElapsedMilliseconds >= budgetMs) return false;
                // Cells are 8 world units apart. Example: CountX 4 and cursor 6 give ix 2 and iz
                // 1, so the sample is taken at MinX+16.5, MinZ+8.5, and target comes out as 6
                // again.
                int gx = ground.MinX + (cursor % ground.CountX) * step;
                int gz = ground.MinZ + (cursor / ground.CountX) * step;
                int ix = cursor % ground.CountX;
                int iz = cursor / ground.CountX;
                cursor++;
                long started = Stopwatch.GetTimestamp();
                BiomeDefinition biome = SurfaceBiomeForGround(gx + 0.5d, gz + 0.5d);
                // The time for each sample is added to SampleMs, and the slowest one is kept in
                // LongestMs.
                double spent = StructureElapsedMs(started);
                ground.SampleMs += spent;
                if (spent > ground.LongestMs) ground.LongestMs = spent;
                // A cell with no biome keeps whatever turf and soil it already held.
                if (biome == null) continue;
                ground.Names.Add(biome.name);
                int target = iz * ground.CountX + ix;
                if (TryBiomeGroundValue(biome.voxelTop, out VoxelValue turf))
                {
                    ground.Turf[target] = turf;
                }
                if (TryBiomeGroundValue(biome.voxelDirt, out VoxelValue soil))
                {
                    ground.Soil[target] = soil;
                }
            }
            // The biome summary is built only after every cell has been sampled.
            ground.Biomes = string.Join("+", ground.Names);
            return true;
        }
    }
}
