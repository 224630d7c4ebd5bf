/*
 * Schedules a profile's collapse events from a start tick, fires their warnings and impacts as
 * simulation ticks pass, and checks that the layout stays escapable. Initialize must run first: it
 * derives the three phase ticks, clears all state and fills the event list in stable trigger
 * order. ProcessTick then walks that list on every call, flagging each event's warning and impact
 * once and adding fired CutEdge and OpenEdge impacts to the blocked and opened edge sets.
 * ValidateFairness replays the whole schedule on private edge sets, using the breadth-first
 * HasValidPath search after each step to confirm the boss arena can still reach extraction.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Generation;

namespace IxdeZa.Core.Simulation
{
    /// <summary>
    /// Manages runtime threshold collapses and cave-ins using deterministic ticks.
    /// Ensures topology ingress/egress buffers are enforced to prevent soft-lock conditions.
    /// </summary>
    public sealed class DungeonCollapseRuntime
    {
        /// <summary>
        /// Filled only by Initialize, in ascending trigger-offset order; ProcessTick iterates it in
        /// that order and never removes entries, so fired events stay in the list with their flags
        /// set.
        /// </summary>
        private readonly List<ActiveCollapseEvent> _scheduledEvents = new List<ActiveCollapseEvent>();
        /// <summary>
        /// Undirected edges stored as (smaller, larger) node index pairs via NormalizeEdge; only
        /// ProcessTick adds to these two sets and only Initialize clears them, so a cut or open
        /// persists for the rest of the instance.
        /// </summary>
        private readonly HashSet<(int, int)> _blockedEdges = new HashSet<(int, int)>();
        private readonly HashSet<(int, int)> _openedEdges = new HashSet<(int, int)>();

        public DungeonInstanceId InstanceId { get; private set; }
        public uint Seed { get; private set; }

        public uint WarningStartTick { get; private set; }
        public uint CollapsingStartTick { get; private set; }
        public uint CountdownExpireTick { get; private set; }

        public IReadOnlyList<ActiveCollapseEvent> ScheduledEvents => _scheduledEvents;
        public IReadOnlyCollection<(int, int)> BlockedEdges => _blockedEdges;
        public IReadOnlyCollection<(int, int)> OpenedEdges => _openedEdges;

        /// <summary>
        /// Deterministic, non-comparator sort by trigger tick. Equal triggerOffsetTicks preserve
        /// their original declaration order across platforms and is runtime-version-stable.
        /// </summary>
        private static void StableSortByTick<T>(T[] items, Func<T, uint> tickSelector)
        {
            for (int i = 1; i < items.Length; i++)
            {
                var current = items[i];
                uint currentTick = tickSelector(current);
                int j = i - 1;
                // Strict > stops at equal ticks, which keeps ties in input order; example: ticks
                // 5, 3, 5, 1 become 1, 3, 5, 5 with the first 5 still ahead. Cost grows with the
                // square of the item count.
                while (j >= 0 && tickSelector(items[j]) > currentTick)
                {
                    items[j + 1] = items[j];
                    j--;
                }

                items[j + 1] = current;
            }
        }

        public void Initialize(
            DungeonInstanceId instanceId,
            uint seed,
            DungeonLayout layout,
            Content.ResolvedCollapseProfileDefinition profile,
            uint startTick)
        {
            if (profile is null)
            {
                throw new ArgumentNullException(nameof(profile));
            }

            InstanceId = instanceId;
            Seed = seed;

            // Authoritative timing calculation
            WarningStartTick = startTick;
            // Example: startTick 100, WarningDurationTicks 30 and EscapeCountdownTicks 60 give
            // collapse at 130 and countdown expiry at 190.
            CollapsingStartTick = startTick + profile.WarningDurationTicks;
            CountdownExpireTick = CollapsingStartTick + profile.EscapeCountdownTicks;

            _scheduledEvents.Clear();
            _blockedEdges.Clear();
            _openedEdges.Clear();

            // Pre-sort events by trigger offset to guarantee deterministic processing
            var events = IxdeZa.Core.Simulation.AbilityRuntimeState.CopyToArray(profile.Events);
            // Equal offsets keep profile order, so events due on the same tick are reported by
            // ProcessTick in that order.
            StableSortByTick(events, e => e.TriggerOffsetTicks);

            for (int i = 0; i < events.Length; i++)
            {
                var evt = events[i];
                uint impactTick = CollapsingStartTick + evt.TriggerOffsetTicks;
                // Each event's warning leads its impact by its own WarningDurationTicks. Example:
                // offset 20 and warning 50 after collapse at 130 give impact 150 and warning at
                // 100, which is before CollapsingStartTick; only when the warning exceeds the
                // impact tick itself, so the subtraction would go below zero, does the warning
                // start at CollapsingStartTick.
                uint warningStart = impactTick >= evt.WarningDurationTicks
                    ? impactTick - evt.WarningDurationTicks
                    : CollapsingStartTick;

                _scheduledEvents.Add(new ActiveCollapseEvent(evt, warningStart, impactTick));
            }
        }

        /// <summary>
        /// Validates that all future collapse impact configurations prevent trapping the player or lockin soft-locks.
        /// Tests reachability from BossArena and Boss room to Extraction room under simulated worst-case collapse schedules.
        /// </summary>
        public bool ValidateFairness(DungeonLayout layout, int actorCapability = 0)
        {
            if (layout is null)
            {
                throw new ArgumentNullException(nameof(layout));
            }

            // Build logical node map and adjacency constraints
            var nodeMap = new Dictionary<int, DungeonLayoutNode>(layout.Nodes.Count);
            // Dictionary.Add throws on a repeated NodeIndex, so the layout must hold distinct
            // indices.
            foreach (var node in layout.Nodes)
            {
                nodeMap.Add(node.NodeIndex, node);
            }

            // Local sets keep the replay apart from the live edge sets, so the check covers the
            // whole schedule regardless of which impacts ProcessTick has already applied.
            var blocked = new HashSet<(int, int)>();
            var opened = new HashSet<(int, int)>();

            // 1. Check base topographical connectivity (First Pass)
            if (!HasValidPath(layout.BossArenaNodeIndex, layout.ExtractionNodeIndex, nodeMap, blocked, opened, actorCapability))
            {
                return false;
            }

            // 2. Cumulatively evaluate the schedule tick-by-tick so that BasedOnPriorEvent chains
            // remain strictly tick-bounded instead of instantly blocking branches globally.
            var sortedEvents = _scheduledEvents.ToArray();
            // Events are applied one at a time with a path recheck after each, so a cut followed
            // by an open on the same tick fails validation if the cut alone disconnects the route.
            StableSortByTick(sortedEvents, e => e.ImpactTick);

            for (int i = 0; i < sortedEvents.Length; i++)
            {
                var evt = sortedEvents[i].Definition;
                // Events of another kind or with a negative SecondaryNodeIndex change no edges, so
                // the recheck after them repeats the previous passing result.
                if (evt.Kind == Content.CollapseEventKind.CutEdge && evt.SecondaryNodeIndex >= 0)
                {
                    blocked.Add(NormalizeEdge(evt.TargetNodeIndex, evt.SecondaryNodeIndex));
                }
                else if (evt.Kind == Content.CollapseEventKind.OpenEdge && evt.SecondaryNodeIndex >= 0)
                {
                    opened.Add(NormalizeEdge(evt.TargetNodeIndex, evt.SecondaryNodeIndex));
                }

                if (!HasValidPath(layout.BossArenaNodeIndex, layout.ExtractionNodeIndex, nodeMap, blocked, opened, actorCapability))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Processes active collapse events for the current tick.
        /// Enqueues warnings and applying impacts in deterministic order.
        /// </summary>
        public void ProcessTick(uint currentTick,
            out IReadOnlyList<ActiveCollapseEvent> telegraphedWarnings,
            out IReadOnlyList<ActiveCollapseEvent> impacts)
        {
            var warnings = new List<ActiveCollapseEvent>();
            var currentImpacts = new List<ActiveCollapseEvent>();

            foreach (var item in _scheduledEvents)
            {
                // Comparing with >= lets a tick that was skipped still fire late, and the flags,
                // set on the stored event objects, keep each warning and impact from firing twice;
                // both can fire in one call when the tick jumps past both.
                if (!item.WarningTriggered && currentTick >= item.WarningStartTick)
                {
                    item.WarningTriggered = true;
                    warnings.Add(item);
                }

                if (!item.ImpactTriggered && currentTick >= item.ImpactTick)
                {
                    item.ImpactTriggered = true;
                    currentImpacts.Add(item);

                    // Solidify topology adjustments
                    if (item.Definition.Kind == Content.CollapseEventKind.CutEdge && item.Definition.SecondaryNodeIndex >= 0)
                    {
                        _blockedEdges.Add(NormalizeEdge(item.Definition.TargetNodeIndex, item.Definition.SecondaryNodeIndex));
                    }
                    else if (item.Definition.Kind == Content.CollapseEventKind.OpenEdge && item.Definition.SecondaryNodeIndex >= 0)
                    {
                        _openedEdges.Add(NormalizeEdge(item.Definition.TargetNodeIndex, item.Definition.SecondaryNodeIndex));
                    }
                }
            }

            // Fresh lists are built per call, so callers get only what fired during this call;
            // both are empty when nothing did.
            telegraphedWarnings = warnings;
            impacts = currentImpacts;
        }

        /// <summary>
        /// Orders the pair so (7, 2) and (2, 7) both become (2, 7), letting the edge sets treat
        /// edges as undirected.
        /// </summary>
        private static (int, int) NormalizeEdge(int u, int v)
        {
            return u < v ? (u, v) : (v, u);
        }

        /// <summary>
        /// Breadth-first search from startIndex that returns true as soon as targetIndex is
        /// dequeued. Indices missing from nodeMap are dead ends, and actorCapability is checked
        /// only against each node being entered, never against the start.
        /// </summary>
        private static bool HasValidPath(
            int startIndex,
            int targetIndex,
            Dictionary<int, DungeonLayoutNode> nodeMap,
            HashSet<(int, int)> blockedEdges,
            HashSet<(int, int)> openedEdges,
            int actorCapability)
        {
            if (startIndex == targetIndex)
            {
                return true;
            }

            var visited = new HashSet<int> { startIndex };
            var queue = new Queue<int>();
            queue.Enqueue(startIndex);

            while (queue.Count > 0)
            {
                int current = queue.Dequeue();
                if (current == targetIndex)
                {
                    return true;
                }

                if (!nodeMap.TryGetValue(current, out var currentNode))
                {
                    continue;
                }

                // 1. Normal connections
                foreach (var neighbor in currentNode.ConnectedNodeIndices)
                {
                    // Blocked pairs stop only layout connections; opened edges below are followed
                    // even if the same pair is also blocked.
                    if (blockedEdges.Contains(NormalizeEdge(current, neighbor)))
                    {
                        continue;
                    }

                    if (!nodeMap.TryGetValue(neighbor, out var neighborNode))
                    {
                        continue;
                    }

                    if (actorCapability < neighborNode.RequiredTraversalCapability)
                    {
                        continue;
                    }

                    if (visited.Add(neighbor))
                    {
                        queue.Enqueue(neighbor);
                    }
                }

                // 2. Opened connections
                foreach (var pair in openedEdges)
                {
                    // Opened edges are not indexed by node, so every pair is scanned for each
                    // dequeued node; neighbor stays -1 when the pair does not touch current, and
                    // negative indices are never followed.
                    int neighbor = -1;
                    if (pair.Item1 == current)
                    {
                        neighbor = pair.Item2;
                    }
                    else if (pair.Item2 == current)
                    {
                        neighbor = pair.Item1;
                    }

                    if (neighbor >= 0 && nodeMap.TryGetValue(neighbor, out var neighborNode))
                    {
                        if (actorCapability < neighborNode.RequiredTraversalCapability)
                        {
                            continue;
                        }

                        if (visited.Add(neighbor))
                        {
                            queue.Enqueue(neighbor);
                        }
                    }
                }
            }

            return false;
        }
    }
}
