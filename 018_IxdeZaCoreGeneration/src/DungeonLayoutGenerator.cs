/*
 * Builds a dungeon layout as a single chain of grid nodes from a seed and a dungeon definition.
 * Generate keeps the allowed modules that appear in the available set and groups them by kind. It
 * places an entrance at the origin, a random walk of intermediate modules on the y = 0 plane, and
 * then a boss arena and an extraction point pushed along +Z past the walk's end. Each node links
 * back to the node before it. A hash of a text serialization of the seed, the dungeon and every
 * node identifies the result. All randomness comes from an internal xorshift generator, so the
 * same seed and inputs give the same layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Generation
{
    /// <summary>
    /// One placed module: its position in the layout's node list, the module chosen, its grid cell
    /// and the indices of linked nodes. The link list is mutable and is filled in by the generator
    /// after construction.
    /// </summary>
    public sealed class DungeonLayoutNode
    {
        public int NodeIndex { get; }
        public ContentHandle ModuleHandle { get; }
        public DungeonModuleKind Kind { get; }
        public int GridX { get; }
        public int GridY { get; }
        public int GridZ { get; }
        public int RequiredTraversalCapability { get; }
        public ModuleConnectorDirection Connectors { get; }
        public List<int> ConnectedNodeIndices { get; }

        public DungeonLayoutNode(
            int nodeIndex,
            ContentHandle moduleHandle,
            DungeonModuleKind kind,
            int gridX,
            int gridY,
            int gridZ,
            int requiredTraversalCapability,
            ModuleConnectorDirection connectors)
        {
            NodeIndex = nodeIndex;
            ModuleHandle = moduleHandle;
            Kind = kind;
            GridX = gridX;
            GridY = gridY;
            GridZ = gridZ;
            RequiredTraversalCapability = requiredTraversalCapability;
            Connectors = connectors;
            ConnectedNodeIndices = new List<int>();
        }
    }

    /// <summary>
    /// The finished layout; the three indices point into Nodes, and a null node list is replaced by
    /// an empty one.
    /// </summary>
    public sealed class DungeonLayout
    {
        public uint Seed { get; }
        public ContentHandle DungeonHandle { get; }
        public Hash256 LayoutHash { get; }
        public IReadOnlyList<DungeonLayoutNode> Nodes { get; }
        public int EntranceNodeIndex { get; }
        public int BossArenaNodeIndex { get; }
        public int ExtractionNodeIndex { get; }

        public DungeonLayout(
            uint seed,
            ContentHandle dungeonHandle,
            Hash256 layoutHash,
            IReadOnlyList<DungeonLayoutNode> nodes,
            int entranceNodeIndex,
            int bossArenaNodeIndex,
            int extractionNodeIndex)
        {
            Seed = seed;
            DungeonHandle = dungeonHandle;
            LayoutHash = layoutHash;
            Nodes = nodes ?? Array.Empty<DungeonLayoutNode>();
            EntranceNodeIndex = entranceNodeIndex;
            BossArenaNodeIndex = bossArenaNodeIndex;
            ExtractionNodeIndex = extractionNodeIndex;
        }
    }

    public sealed class DungeonLayoutGenerator
    {
        /// <summary>
        /// A 32-bit xorshift generator using shifts 13, 17 and 5. A zero seed is replaced by a
        /// fixed non-zero one because an all-zero state would only ever produce zero, so seed 0 and
        /// that constant give the same sequence.
        /// </summary>
        private sealed class DeterministicPrng
        {
            private uint _state;

            public DeterministicPrng(uint seed)
            {
                _state = seed != 0 ? seed : 0x12345678u;
            }

            public uint Next()
            {
                _state ^= _state << 13;
                _state ^= _state >> 17;
                _state ^= _state << 5;
                return _state;
            }

            /// <summary>
            /// Returns a value in [min, max) by modulo; for example, NextRange(2, 5) gives 2 +
            /// Next() % 3. When max is not above min, it returns min without advancing the state.
            /// </summary>
            public int NextRange(int min, int max)
            {
                if (max <= min)
                {
                    return min;
                }

                return min + (int)(Next() % (uint)(max - min));
            }
        }

        public DungeonLayout Generate(
            uint seed,
            ResolvedDungeonDefinition dungeonDef,
            IReadOnlyDictionary<ContentHandle, ResolvedDungeonModuleDefinition> availableModules)
        {
            if (dungeonDef == null)
            {
                throw new ArgumentNullException(nameof(dungeonDef));
            }

            // An empty module map is rejected here, while a missing essential kind is only found
            // after filtering below.
            if (availableModules == null || availableModules.Count == 0)
            {
                throw new ArgumentException("Available modules cannot be empty.", nameof(availableModules));
            }

            DeterministicPrng prng = new DeterministicPrng(seed);

            // Filter and group modules by functional kind
            List<ResolvedDungeonModuleDefinition> resolvedAllowed = new List<ResolvedDungeonModuleDefinition>(dungeonDef.AllowedModuleHandles.Count);
            List<ResolvedDungeonModuleDefinition> entranceModules = new List<ResolvedDungeonModuleDefinition>();
            List<ResolvedDungeonModuleDefinition> corridorModules = new List<ResolvedDungeonModuleDefinition>();
            List<ResolvedDungeonModuleDefinition> roomModules = new List<ResolvedDungeonModuleDefinition>();
            List<ResolvedDungeonModuleDefinition> junctionModules = new List<ResolvedDungeonModuleDefinition>();
            List<ResolvedDungeonModuleDefinition> bossArenaModules = new List<ResolvedDungeonModuleDefinition>();
            List<ResolvedDungeonModuleDefinition> extractionModules = new List<ResolvedDungeonModuleDefinition>();

            // Handles absent from availableModules are skipped. Modules of any kind, including
            // kinds outside the six cases, still go into resolvedAllowed, which serves as the
            // fallback pool.
            for (int i = 0; i < dungeonDef.AllowedModuleHandles.Count; i++)
            {
                if (availableModules.TryGetValue(dungeonDef.AllowedModuleHandles[i], out ResolvedDungeonModuleDefinition resolvedModule))
                {
                    resolvedAllowed.Add(resolvedModule);
                    switch (resolvedModule.Kind)
                    {
                        case DungeonModuleKind.Entrance:
                            entranceModules.Add(resolvedModule);
                            break;
                        case DungeonModuleKind.Corridor:
                            corridorModules.Add(resolvedModule);
                            break;
                        case DungeonModuleKind.Room:
                            roomModules.Add(resolvedModule);
                            break;
                        case DungeonModuleKind.Junction:
                            junctionModules.Add(resolvedModule);
                            break;
                        case DungeonModuleKind.BossArena:
                            bossArenaModules.Add(resolvedModule);
                            break;
                        case DungeonModuleKind.ExtractionPoint:
                            extractionModules.Add(resolvedModule);
                            break;
                    }
                }
            }

            if (entranceModules.Count == 0 || bossArenaModules.Count == 0 || extractionModules.Count == 0)
            {
                throw new InvalidOperationException("Dungeon missing essential module kinds (Entrance, BossArena, or ExtractionPoint).");
            }

            List<DungeonLayoutNode> nodes = new List<DungeonLayoutNode>();
            HashSet<(int X, int Y, int Z)> occupiedCoords = new HashSet<(int X, int Y, int Z)>();

            // 1. Place Entrance module at (0,0,0)
            int x = 0;
            int y = 0;
            int z = 0;
            // Every NextRange call with max above min advances the generator, even with a single
            // candidate. The order of draws here and below therefore fixes the layout for a seed,
            // and adding a draw shifts every later choice.
            ResolvedDungeonModuleDefinition entranceModule = entranceModules[prng.NextRange(0, entranceModules.Count)];
            DungeonLayoutNode entranceNode = new DungeonLayoutNode(
                0, entranceModule.Handle, entranceModule.Kind, x, y, z,
                entranceModule.RequiredTraversalCapability, entranceModule.Connectors);
            nodes.Add(entranceNode);
            occupiedCoords.Add((x, y, z));

            // 2. Place intermediate random module nodes (e.g. Rooms or Corridors)
            int totalTargetModules = Math.Max(dungeonDef.MinModules, prng.NextRange(dungeonDef.MinModules, dungeonDef.MaxModules + 1));
            int intermediateModuleCount = Math.Max(1, totalTargetModules - 3); // Minus entrance, boss, extraction

            // Corridors and rooms form the pool. Only if neither exists does it fall back to every
            // resolved module, which can include entrance, boss and extraction modules. It is not
            // empty there, because the check above guarantees resolved modules.
            List<ResolvedDungeonModuleDefinition> walkableKinds = new List<ResolvedDungeonModuleDefinition>();
            walkableKinds.AddRange(corridorModules);
            walkableKinds.AddRange(roomModules);
            if (walkableKinds.Count == 0)
            {
                walkableKinds.AddRange(resolvedAllowed);
            }

            for (int i = 0; i < intermediateModuleCount; i++)
            {
                int direction = prng.NextRange(0, 4); // 0=+Z, 1=+X, 2=-Z, 3=-X
                int newX = x;
                int newZ = z;

                switch (direction)
                {
                    case 0: newZ += 1; break;
                    case 1: newX += 1; break;
                    case 2: newZ -= 1; break;
                    case 3: newX -= 1; break;
                }

                // Collision check
                if (occupiedCoords.Contains((newX, 0, newZ)))
                {
                    newX = x;
                    newZ = z + 1;
                    while (occupiedCoords.Contains((newX, 0, newZ)))
                    {
                        newZ++;
                    }
                }

                x = newX;
                z = newZ;

                ResolvedDungeonModuleDefinition selectedKind;
                // The last intermediate node is drawn from the junction modules when any exist;
                // otherwise it comes from the walkable pool like the others.
                if (i == intermediateModuleCount - 1 && junctionModules.Count > 0)
                {
                    selectedKind = junctionModules[prng.NextRange(0, junctionModules.Count)];
                }
                else
                {
                    selectedKind = walkableKinds[prng.NextRange(0, walkableKinds.Count)];
                }

                // The node's index equals its position in nodes. It is linked both ways with the
                // node added just before it, so the nodes form one chain starting at the entrance.
                DungeonLayoutNode intermediateNode = new DungeonLayoutNode(
                    nodes.Count, selectedKind.Handle, selectedKind.Kind, x, y, z,
                    selectedKind.RequiredTraversalCapability, selectedKind.Connectors);

                nodes[nodes.Count - 1].ConnectedNodeIndices.Add(intermediateNode.NodeIndex);
                intermediateNode.ConnectedNodeIndices.Add(nodes.Count - 1);

                nodes.Add(intermediateNode);
                occupiedCoords.Add((x, y, z));
            }

            // 3. Place Boss Arena module
            z++;
            while (occupiedCoords.Contains((x, y, z)))
            {
                z++;
            }

            ResolvedDungeonModuleDefinition bossArenaModule = bossArenaModules[prng.NextRange(0, bossArenaModules.Count)];
            int bossArenaIndex = nodes.Count;
            DungeonLayoutNode bossArenaNode = new DungeonLayoutNode(
                bossArenaIndex, bossArenaModule.Handle, bossArenaModule.Kind, x, y, z,
                bossArenaModule.RequiredTraversalCapability, bossArenaModule.Connectors);

            nodes[bossArenaIndex - 1].ConnectedNodeIndices.Add(bossArenaNode.NodeIndex);
            bossArenaNode.ConnectedNodeIndices.Add(bossArenaIndex - 1);

            nodes.Add(bossArenaNode);
            occupiedCoords.Add((x, y, z));

            // 4. Place Extraction Point module
            z++;
            while (occupiedCoords.Contains((x, y, z)))
            {
                z++;
            }

            ResolvedDungeonModuleDefinition extractionModule = extractionModules[prng.NextRange(0, extractionModules.Count)];
            int extractionIndex = nodes.Count;
            DungeonLayoutNode extractionNode = new DungeonLayoutNode(
                extractionIndex, extractionModule.Handle, extractionModule.Kind, x, y, z,
                extractionModule.RequiredTraversalCapability, extractionModule.Connectors);

            // The extraction point links only to the boss arena, so the chain runs entrance,
            // intermediates, boss arena, extraction.
            bossArenaNode.ConnectedNodeIndices.Add(extractionNode.NodeIndex);
            extractionNode.ConnectedNodeIndices.Add(bossArenaNode.NodeIndex);

            nodes.Add(extractionNode);
            occupiedCoords.Add((x, y, z));

            // 5. Hash the generated dungeon layout
            System.Text.StringBuilder hashBuilder = new System.Text.StringBuilder();
            // Invariant formatting keeps numbers the same under any culture. Each node adds its
            // index, module handle value, kind as a byte, cell and comma-joined links; for
            // example, node 1 at (0,0,1) linked to 0 and 2 ends with X0Y0Z1:C0,2;.
            hashBuilder.Append(FormattableString.Invariant($"Seed:{seed};Dungeon:{dungeonDef.Handle.Value};"));
            for (int i = 0; i < nodes.Count; i++)
            {
                DungeonLayoutNode node = nodes[i];
                hashBuilder.Append(FormattableString.Invariant($"N{node.NodeIndex}:M{node.ModuleHandle.Value}:K{(byte)node.Kind}:X{node.GridX}Y{node.GridY}Z{node.GridZ}:C{string.Join(",", node.ConnectedNodeIndices)};"));
            }

            string serialized = hashBuilder.ToString();
            byte[] hashBytes = System.Text.Encoding.UTF8.GetBytes(serialized);

            Hash256 layoutHash = Hash256.Compute(hashBytes);

            // The entrance is always index 0, and the boss and extraction indices are the last two
            // nodes.
            return new DungeonLayout(
                seed,
                dungeonDef.Handle,
                layoutHash,
                nodes,
                entranceNodeIndex: 0,
                bossArenaNodeIndex: bossArenaIndex,
                extractionNodeIndex: extractionIndex
            );
        }
    }
}
