/*
 * Checks a dungeon layout in stages: the node list must be present; the entrance, boss arena and
 * extraction indices must be in range; a capability-gated route must run from entrance to boss and
 * from boss to extraction; and every node must be reachable from the entrance. The first stage
 * that fails returns a result with a message and any route lengths already found. Route lengths
 * count edges found by breadth-first search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxdeZa.Core.Generation;

namespace IxdeZa.Core.Generation
{
	public sealed class DungeonRouteValidator
	{
		public DungeonRouteValidationResult Validate(
			DungeonLayout layout,
			int actorCapability = 0)
		{
			if (layout == null) throw new ArgumentNullException(nameof(layout));

			if (layout.Nodes == null || layout.Nodes.Count == 0)
			{
				return new DungeonRouteValidationResult(false, 0, 0, Array.Empty<int>(), "Layout contains no nodes.");
			}

			if (layout.EntranceNodeIndex < 0 || layout.EntranceNodeIndex >= layout.Nodes.Count)
			{
				return new DungeonRouteValidationResult(false, 0, 0, Array.Empty<int>(), "Invalid entrance node index.");
			}

			if (layout.BossArenaNodeIndex < 0 || layout.BossArenaNodeIndex >= layout.Nodes.Count)
			{
				return new DungeonRouteValidationResult(false, 0, 0, Array.Empty<int>(), "Invalid boss arena node index.");
			}

			if (layout.ExtractionNodeIndex < 0 || layout.ExtractionNodeIndex >= layout.Nodes.Count)
			{
				return new DungeonRouteValidationResult(false, 0, 0, Array.Empty<int>(), "Invalid extraction node index.");
			}

			// Keys each node by its NodeIndex, not its list position. Dictionary.Add throws if two
			// nodes share a NodeIndex.
			var nodeMap = new Dictionary<int, DungeonLayoutNode>(layout.Nodes.Count);
			for (int i = 0; i < layout.Nodes.Count; i++)
			{
				var node = layout.Nodes[i];
				nodeMap.Add(node.NodeIndex, node);
			}

			// A length of 2 means two hops, for example entrance 0 to node 1 to boss 2.
			int entranceToBossPath = FindShortestPath(
				layout.EntranceNodeIndex,
				layout.BossArenaNodeIndex,
				nodeMap,
				actorCapability);

			if (entranceToBossPath < 0)
			{
				return new DungeonRouteValidationResult(
					false,
					0,
					0,
					Array.Empty<int>(),
					$"No traversable route from Entrance ({layout.EntranceNodeIndex}) to Boss Arena ({layout.BossArenaNodeIndex}) with capability {actorCapability}.");
			}

			int bossToExtractionPath = FindShortestPath(
				layout.BossArenaNodeIndex,
				layout.ExtractionNodeIndex,
				nodeMap,
				actorCapability);

			if (bossToExtractionPath < 0)
			{
				return new DungeonRouteValidationResult(
					false,
					entranceToBossPath,
					0,
					Array.Empty<int>(),
					$"No traversable route from Boss Arena ({layout.BossArenaNodeIndex}) to Extraction Point ({layout.ExtractionNodeIndex}) with capability {actorCapability}.");
			}

			// This connectivity pass ignores RequiredTraversalCapability, so a node blocked only
			// by capability still counts as reachable. Neighbor IDs that are not in the layout are
			// marked visited but not expanded.
			var visistedGlobal = new HashSet<int>();
			var globalQueue = new Queue<int>();

			globalQueue.Enqueue(layout.EntranceNodeIndex);
			visistedGlobal.Add(layout.EntranceNodeIndex);

			while (globalQueue.Count > 0)
			{
				int nodeIndex = globalQueue.Dequeue();

				if (nodeMap.TryGetValue(nodeIndex, out var node))
				{
					foreach (int neighbor in node.ConnectedNodeIndices)
					{
						if (visistedGlobal.Add(neighbor))
						{
							globalQueue.Enqueue(neighbor);
						}
					}
				}
			}

			var unreachableNodes = new List<int>();
			for (int i = 0; i < layout.Nodes.Count; i++)
			{
				int nodeIndex = layout.Nodes[i].NodeIndex;
				if (!visistedGlobal.Contains(nodeIndex))
				{
					unreachableNodes.Add(nodeIndex);
				}
			}

			if (unreachableNodes.Count > 0)
			{
				return new DungeonRouteValidationResult(
					false,
					entranceToBossPath,
					bossToExtractionPath,
					unreachableNodes,
					$"Layout contains {unreachableNodes.Count} disconnected/unreachable nodes: {string.Join(", ", unreachableNodes)}.");
			}

			return new DungeonRouteValidationResult(
				true,
				entranceToBossPath,
				bossToExtractionPath,
				Array.Empty<int>());
		}

		/// <summary>
		/// Breadth-first search that returns the hop count when the target is first dequeued, or -1
		/// if it is never reached. Only neighbors are gated by capability; the start node's own
		/// requirement is not checked, and neighbors missing from nodeMap are skipped. Marking
		/// nodes when they are enqueued keeps each one in the queue at most once.
		/// </summary>
		private static int FindShortestPath(
			int startIndex,
			int targetIndex,
			Dictionary<int, DungeonLayoutNode> nodeMap,
			int actorCapability)
		{
			if (startIndex == targetIndex) return 0;

			var visited = new HashSet<int> { startIndex };
			var queue = new Queue<(int NodeIndex, int Depth)>();

			queue.Enqueue((startIndex, 0));

			while (queue.Count > 0)
			{
				var (nodeIndex, depth) = queue.Dequeue();

				if (nodeIndex == targetIndex)
				{
					return depth;
				}

				if (nodeMap.TryGetValue(nodeIndex, out var node))
				{
					foreach (int neighbor in node.ConnectedNodeIndices)
					{
						if (nodeMap.TryGetValue(neighbor, out var neighborNode))
						{
							if (actorCapability >= neighborNode.RequiredTraversalCapability)
							{
								if (visited.Add(neighbor))
								{
									queue.Enqueue((neighbor, depth + 1));
								}
							}
						}
					}
				}
			}

			return -1;
		}
	}
}
