/*
 * Covers two separate pieces: the sky island policy and the native worker job's checks. For
 * islands, an island column is found from the seed, a chunk at its top is painted, and a second
 * world with the same seed must paint identical voxels, while an already generated chunk is left
 * alone. For the worker job, the deadline and cancellation checks come first, then the refusal to
 * launch off Windows.
 */
using System;
using System.Linq;
using System.Threading;
using IxdeZa.Core.Content;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Tests.VoxelPlayDemos;
using UnityEngine;
using VoxelPlay;
using Xunit;

namespace IxdeZa.Tests.IntegrationsVoxelPlay4
{
    [Collection("UnityEngine")]
    public class TerrainAndWorkerTests
    {
        public TerrainAndWorkerTests() => EngineLoop.Reset();

        /// <summary>
        /// A fresh policy is made per world so that it uses that world's stone and grass
        /// definitions.
        /// </summary>
        static VoxelPlay4SkyIslandPolicy Islands(DemoWorld demo) =>
            new VoxelPlay4SkyIslandPolicy(
                new VoxelPlay4SkyIslandProfile(ContentKey.BuiltIn("voxel/stone"), ContentKey.BuiltIn("voxel/grass"), 100, 400),
                demo.Stone, demo.Grass);

        static (int x, int z, int bottom, int top) FindColumn(VoxelPlay4SkyIslandPolicy islands, int seed)
        {
            // The search probes the centres of an 8 by 8 grid of 384-wide cells; cell 9 gives x =
            // 1 * 384 + 192 = 576 and z = 576. The first column TryGetColumn accepts is returned,
            // and the search throws if none of the 64 does.
            for (int cell = 0; cell < 64; cell++)
            {
                int x = (cell % 8) * 384 + 192, z = (cell / 8) * 384 + 192;
                if (islands.TryGetColumn(seed, x, z, out int bottom, out int top)) return (x, z, bottom, top);
            }
            throw new InvalidOperationException("no island in 64 cells");
        }

        static Voxel[] PaintChunkAt(DemoWorld demo, VoxelPlay4SkyIslandPolicy islands, int x, int y, int z, out bool painted)
        {
            // GetChunkUnpopulated gives a chunk that Paint then fills. Its voxels are cloned
            // before the array is returned.
            VoxelChunk chunk = demo.Env.GetChunkUnpopulated(new Vector3d(x + 0.5, y + 0.5, z + 0.5));
            painted = islands.Paint(demo.Env, chunk);
            return (Voxel[])chunk.voxels.Clone();
        }

        [Fact]
        public void Sky_islands_paint_rock_under_a_surface_top_and_the_same_seed_gives_the_same_chunk()
        {
            DemoWorld demo = DemoWorld.Create(DemoWorld.Flat(10.5f));
            VoxelPlay4SkyIslandPolicy islands = Islands(demo);
            var (x, z, bottom, top) = FindColumn(islands, demo.World.seed);
            Assert.InRange(bottom, 100, top);
            Assert.InRange(top, bottom, 391);

            Voxel[] first = PaintChunkAt(demo, islands, x, top, z, out bool painted);
            Assert.True(painted);
            // Local coordinates are the low four bits, and the voxel index is y * 256 + z * 16 +
            // x, so a top of 200 gives ly = 8.
            int lx = x & 15, lz = z & 15, ly = top & 15;
            Assert.Equal(demo.Grass.index, first[ly * 256 + lz * 16 + lx].typeIndex);
            // The cell below the top is expected to be stone only when it lies in the same chunk
            // (ly > 0) and is still at or above the island bottom.
            if (ly > 0 && top - 1 >= bottom) Assert.Equal(demo.Stone.index, first[(ly - 1) * 256 + lz * 16 + lx].typeIndex);

            // A second world with the same seed paints the same chunk voxel for voxel.
            EngineLoop.Reset();
            DemoWorld again = DemoWorld.Create(DemoWorld.Flat(10.5f));
            Voxel[] second = PaintChunkAt(again, Islands(again), x, top, z, out _);
            Assert.Equal(first.Select(v => v.typeIndex), second.Select(v => v.typeIndex));

            // A chunk already generated is left alone.
            VoxelChunk generated = again.Env.GetChunk(new Vector3d(x + 0.5, top + 0.5, z + 0.5), true);
            // Paint returns false for a chunk that GetChunk has already generated.
            Assert.False(Islands(again).Paint(again.Env, generated));
        }

        [Fact]
        public void The_native_worker_refuses_to_launch_off_windows_and_deadlines_are_enforced()
        {
            // A five-second deadline passes CheckActive. A zero deadline has already expired and
            // throws TimeoutException.
            var deadline = new NativeDeadline(TimeSpan.FromSeconds(5));
            WindowsNativeWorkerJob.CheckActive(deadline);
            Assert.Throws<TimeoutException>(() => WindowsNativeWorkerJob.CheckActive(new NativeDeadline(TimeSpan.Zero)));
            using (var cancelled = new CancellationTokenSource())
            {
                cancelled.Cancel();
                // A cancelled token throws OperationCanceledException even though the deadline is
                // still open.
                Assert.Throws<OperationCanceledException>(() => WindowsNativeWorkerJob.CheckActive(deadline, cancelled.Token));
            }
            // The launch refusal is checked only off Windows; on Windows the test ends here.
            if (OperatingSystem.IsWindows()) return;
            WindowsNativeWorkerJob launched = null;
            Assert.Throws<PlatformNotSupportedException>(() =>
                WindowsNativeWorkerJob.LaunchOwned("worker.exe", "-batchmode", deadline, CancellationToken.None, job => launched = job));
            // The callback must not have run, so no job is handed out when the launch is refused.
            Assert.Null(launched);
        }
    }
}
