// Stand-in for Voxel Play's VoxelPlayEnvironment (path finding): A* over the voxel grid. A cell
// is walkable when the agent's footprint stands on solid voxels and its body fits in non-solid
// cells above; steps go to the eight neighbours, up to maxStepHeight and down to maxDropHeight. Each step costs
// its length times the pathfindCost of the voxel stepped on. Lava is never entered; water only
// when the agent's fluid traversal allows it.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VoxelPlay {

    public partial class VoxelPlayEnvironment {

        static readonly int[] PATH_DX = { 1, -1, 0, 0, 1, 1, -1, -1 };
        static readonly int[] PATH_DZ = { 0, 0, 1, -1, 1, -1, 1, -1 };

        /// <summary>
        /// Searches a path between two feet positions; the search runs at once and the callback
        /// is called with the finished request.
        /// </summary>
        public VoxelPathRequest FindPath(Vector3d start, Vector3d end, VoxelPathOptions options, Action<VoxelPathRequest> callback = null) {
            VoxelPathRequest request = new VoxelPathRequest { start = start, end = end, options = options };
            SearchPath(request);
            if (callback != null) callback(request);
            return request;
        }

        /// <summary>Drops a request; the stand-in keeps nothing for it.</summary>
        public void ReleasePathRequest(VoxelPathRequest request) {
            if (request != null) request.Cancel();
        }

        struct PathNode {
            public Vector3Int parent;
            public float cost;
        }

        void SearchPath(VoxelPathRequest request) {
            VoxelPathOptions o = request.options;
            int height = o.agentHeight > 0 ? o.agentHeight : 2;
            int width = o.agentWidth > 0 ? o.agentWidth : 1;
            int step = o.maxStepHeight > 0 ? o.maxStepHeight : 1;
            int drop = o.maxDropHeight > 0 ? o.maxDropHeight : step;
            int maxNodes = o.maxSearchNodes > 0 ? o.maxSearchNodes : 20000;
            Vector3Int from = FeetCell(request.start);
            Vector3Int to = FeetCell(request.end);
            if (!IsWalkable(from, width, height, o.fluidTraversal, out _)) {
                // The agent may stand a little above the ground: look one cell down.
                Vector3Int below = new Vector3Int(from.x, from.y - 1, from.z);
                if (!IsWalkable(below, width, height, o.fluidTraversal, out _)) {
                    request.status = VoxelPathStatus.Failed;
                    return;
                }
                from = below;
            }
            Dictionary<Vector3Int, PathNode> nodes = new Dictionary<Vector3Int, PathNode>();
            PriorityQueue<Vector3Int, float> open = new PriorityQueue<Vector3Int, float>();
            HashSet<Vector3Int> closed = new HashSet<Vector3Int>();
            nodes[from] = new PathNode { parent = from, cost = 0 };
            open.Enqueue(from, Heuristic(from, to));
            Vector3Int best = from;
            float bestDistance = Heuristic(from, to);
            bool reached = false;
            while (open.Count > 0 && closed.Count < maxNodes) {
                Vector3Int current = open.Dequeue();
                if (!closed.Add(current)) continue;
                float h = Heuristic(current, to);
                if (h < bestDistance) { bestDistance = h; best = current; }
                if (current.x == to.x && current.z == to.z && Math.Abs(current.y - to.y) <= step) {
                    best = current;
                    reached = true;
                    break;
                }
                float currentCost = nodes[current].cost;
                for (int d = 0; d < 8; d++) {
                    for (int dy = step; dy >= -drop; dy--) {
                        Vector3Int next = new Vector3Int(current.x + PATH_DX[d], current.y + dy, current.z + PATH_DZ[d]);
                        if (closed.Contains(next)) continue;
                        if (!IsWalkable(next, width, height, o.fluidTraversal, out float walkCost)) continue;
                        // Climbing needs headroom over the current cell; diagonals need both sides open.
                        if (dy > 0 && !IsClear(current.x, current.y + height, current.z, width, dy)) continue;
                        if (d >= 4 && (!IsWalkable(new Vector3Int(current.x + PATH_DX[d], next.y, current.z), width, height, o.fluidTraversal, out _) || !IsWalkable(new Vector3Int(current.x, next.y, current.z + PATH_DZ[d]), width, height, o.fluidTraversal, out _))) continue;
                        float cost = currentCost + (d >= 4 ? 1.4142f : 1f) * walkCost + Math.Abs(dy) * 0.5f;
                        if (nodes.TryGetValue(next, out PathNode known) && known.cost <= cost) break;
                        nodes[next] = new PathNode { parent = current, cost = cost };
                        open.Enqueue(next, cost + Heuristic(next, to));
                        break;
                    }
                }
            }
            if (!reached && o.noPartialPaths) {
                request.status = VoxelPathStatus.Failed;
                return;
            }
            List<Vector3> cells = new List<Vector3>();
            for (Vector3Int c = best; c != from; c = nodes[c].parent) {
                cells.Add(new Vector3(c.x + width * 0.5f, c.y, c.z + width * 0.5f));
            }
            cells.Reverse();
            request.path.AddRange(cells);
            request.status = reached ? VoxelPathStatus.CompleteFull : VoxelPathStatus.CompletePartial;
        }

        static Vector3Int FeetCell(Vector3d feet) {
            return new Vector3Int(FastMath.FloorToInt(feet.x), FastMath.FloorToInt(feet.y + 0.01), FastMath.FloorToInt(feet.z));
        }

        static float Heuristic(Vector3Int a, Vector3Int b) {
            float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        Voxel PathVoxel(int x, int y, int z) {
            return GetVoxel(new Vector3d(x + 0.5, y + 0.5, z + 0.5), false, false);
        }

        /// <summary>True when the cells of a width x width column, count cells high from y, hold nothing solid.</summary>
        bool IsClear(int x, int y, int z, int width, int count) {
            for (int ox = 0; ox < width; ox++) {
                for (int oz = 0; oz < width; oz++) {
                    for (int oy = 0; oy < count; oy++) {
                        if (PathVoxel(x + ox, y + oy, z + oz).isSolid) return false;
                    }
                }
            }
            return true;
        }

        /// <summary>Whether an agent's feet can stand in a cell, and the walk cost there.</summary>
        bool IsWalkable(Vector3Int cell, int width, int height, FluidTraversal fluids, out float walkCost) {
            walkCost = 1f;
            bool supported = false;
            for (int ox = 0; ox < width; ox++) {
                for (int oz = 0; oz < width; oz++) {
                    for (int oy = 0; oy < height; oy++) {
                        Voxel body = PathVoxel(cell.x + ox, cell.y + oy, cell.z + oz);
                        if (body.isSolid) return false;
                        VoxelDefinition fluid = body.type;
                        if (fluid == null) continue;
                        if (fluid.renderType == RenderType.Lava) return false;
                        if (fluid.renderType == RenderType.Water && fluids == FluidTraversal.Forbidden) return false;
                    }
                    Voxel ground = PathVoxel(cell.x + ox, cell.y - 1, cell.z + oz);
                    VoxelDefinition groundType = ground.type;
                    if (groundType == null) continue;
                    if (groundType.renderType == RenderType.Lava) return false;
                    if (groundType.renderType == RenderType.Water) {
                        if (fluids == FluidTraversal.Forbidden) return false;
                        supported = true;
                        continue;
                    }
                    if (!groundType.isSolid) continue;
                    supported = true;
                    walkCost = Mathf.Max(walkCost, groundType.pathfindCost);
                }
            }
            return supported;
        }
    }
}
