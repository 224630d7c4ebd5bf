/*
 * Checks two detail generators: each one is built into a demo world, the environment explores
 * around a player until the generator's queue drains, and the results are then read from the
 * generator's private fields and from voxels probed at cell centres. The castle generator must
 * place exactly one ruin with walls on a high plateau, and it must turn itself off when the
 * world's terrain generator is the default one. The island connector must lay a deck across a
 * canyon cut into the plateau.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using VoxelPlay;
using Xunit;

namespace IxdeZa.Tests.VoxelPlayDemos
{
    [Collection("UnityEngine")]
    public class DetailGeneratorTests
    {
        public DetailGeneratorTests() => EngineLoop.Reset();

        /// <summary>
        /// GetField returns null for an unknown or renamed field, so a wrong name fails here with a
        /// NullReferenceException rather than a clear message.
        /// </summary>
        static T Private<T>(object owner, string field) =>
            (T)owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;

        /// <summary>The environment explores around a player at the origin and works the generator's queue frame by frame.</summary>
        static void Run(VoxelPlayDetailGenerator generator, VoxelPlayEnvironment env)
        {
            var player = new GameObject("Player");
            player.transform.position = new Vector3(0.5f, 62f, 0.5f);
            env.distanceAnchor = player.transform;
            // One frame runs before polling so the environment can queue work; polling at once
            // could find the queue still empty and pass without any generation.
            EngineLoop.RunFrame();
            // The wait is capped at 5000 frames; if the queue never empties, the test fails here
            // instead of hanging.
            Assert.True(EngineLoop.RunFramesUntil(() => generator.pendingWorkCount == 0, 5000));
        }

        [Fact]
        public void CastleRuinsGenerator_builds_a_ruin_on_a_high_summit()
        {
            var castle = ScriptableObject.CreateInstance<CastleRuinsGenerator>();
            castle.wallVoxel = DemoWorld.Voxel("CastleWall", RenderType.Opaque);
            // With maxRuins at 1, exactly one centre is expected, and the plateau at 60.5 lies
            // above the highAltitude of 50 set here.
            castle.anchorProbability = 0.2f;
            castle.maxRuins = 1;
            castle.highAltitude = 50f;
            DemoWorld demo = DemoWorld.Create(DemoWorld.Flat(60.5f), castle);

            Run(castle, demo.Env);

            List<Vector3d> centers = Private<List<Vector3d>>(castle, "placedCenters");
            Assert.Single(centers);
            Vector3d center = centers[0];
            // The slab sits on the summit's top row and the walls rise from it.
            Assert.Equal(61, center.y);
            int walls = 0;
            // The scan covers a 33×33 block of columns around the centre and rows 61 to 70; each
            // +0.5 aims at a cell centre.
            for (int x = -16; x <= 16; x++)
                for (int z = -16; z <= 16; z++)
                    for (int y = 61; y <= 70; y++)
                        if (demo.Env.GetVoxel(new Vector3d(center.x + x + 0.5, y + 0.5, center.z + z + 0.5)).type == castle.wallVoxel) walls++;
            Assert.True(walls > 50, "wall voxels: " + walls);
        }

        [Fact]
        public void CastleRuinsGenerator_disables_itself_without_a_3D_terrain()
        {
            var castle = ScriptableObject.CreateInstance<CastleRuinsGenerator>();
            castle.wallVoxel = DemoWorld.Voxel("CastleWall", RenderType.Opaque);
            DemoWorld demo = DemoWorld.Create(DemoWorld.Flat(60.5f));
            // The terrain generator is swapped before Init, so Init sees the default generator.
            demo.World.terrainGenerator = ScriptableObject.CreateInstance<TerrainDefaultGenerator>();

            castle.Init();

            Assert.False(castle.enabled);
            // Even with an unlimited time budget of long.MaxValue, exploring yields nothing once
            // the generator is disabled.
            Assert.False(castle.ExploreArea(new Vector3d(8, 8, 8), false, long.MaxValue));
            Assert.Equal(0, castle.pendingWorkCount);
        }

        [Fact]
        public void IslandConnectorGenerator_bridges_a_deep_canyon()
        {
            // A plateau at 60.5 cut every 64 voxels by a canyon 12 voxels wide and 55 deep.
            float[] heights = DemoWorld.Flat(60.5f);
            // Columns x = 20 to 31 drop to 5.5 along every row, which leaves a trench 12 wide.
            for (int z = 0; z < DemoWorld.Size; z++)
                for (int x = 20; x < 32; x++)
                    heights[z * DemoWorld.Size + x] = 5.5f;
            var connector = ScriptableObject.CreateInstance<IslandConnectorGenerator>();
            connector.bridgeDeckVoxel = DemoWorld.Voxel("BridgeDeck", RenderType.Opaque);
            connector.bridgeRailVoxel = DemoWorld.Voxel("BridgeRail", RenderType.Opaque);
            connector.branchVoxel = connector.bridgeDeckVoxel;
            connector.anchorProbability = 0.2f;
            connector.bridgePercentage = 1f;
            connector.maxConnections = 1;
            DemoWorld demo = DemoWorld.Create(heights, connector);

            Run(connector, demo.Env);

            List<Vector3d> endpoints = Private<List<Vector3d>>(connector, "endpoints");
            Assert.Equal(2, endpoints.Count);
            Vector3d start = endpoints[0], end = endpoints[1];
            Assert.Equal(61, start.y);
            // The deck spans the canyon at the endpoints' height: every cell of the line from
            // start to end that lies over the canyon holds deck.
            int len = (int)System.Math.Round(System.Math.Sqrt((end.x - start.x) * (end.x - start.x) + (end.z - start.z) * (end.z - start.z)));
            int overCanyon = 0;
            for (int i = 0; i <= len; i++)
            {
                double x = System.Math.Round(start.x + (end.x - start.x) * i / len), z = System.Math.Round(start.z + (end.z - start.z) * i / len);
                // Adding 64 before the second modulo folds negative x into 0..63; for example, x =
                // -44 gives -44 % 64 = -44, then +64 = 20, which is a canyon column.
                double column = ((x % 64) + 64) % 64;
                if (column < 20 || column >= 32) continue;
                overCanyon++;
                Assert.Equal(connector.bridgeDeckVoxel, demo.Env.GetVoxel(new Vector3d(x + 0.5, 61.5, z + 0.5)).type);
            }
            // A straight crossing of a trench 12 cells wide passes over at least 12 sampled cells,
            // and a slanted crossing passes over more.
            Assert.True(overCanyon >= 12, "cells over the canyon: " + overCanyon);
        }
    }
}
