/*
 * Builds the authorities that govern breaking voxels with tools, mining them and breaking them
 * without drops, all from a frozen content registry. Create collects one tool definition per
 * harvest-capable built-in item that is active in the registry. ResolveDefinition either falls
 * back to the item's own range and cooldown or checks the active tool-use catalog against the
 * built-in declaration before resolving its voxel targets. CreateMining builds a durability table
 * for each voxel handle and a set of bonus voxels for each tool. Reach is measured from the actor
 * to the nearest point of a voxel's unit cell.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Combat is not entitled to harvest the world. Tool reach, cooldowns, and break
    /// thresholds come from active authored data rather than hardcoded authority rules.
    /// </summary>
    internal static class IxdeZaVoxelToolUse
    {
        /// <summary>
        /// Handed unchanged to DroplessBreakPolicy as its scale.
        /// </summary>
        public const int DroplessDurabilityScale = 3;
        /// <summary>
        /// Keys that do not resolve in the active content are skipped by CreateDroplessBreak, so a
        /// world without one of these voxels still builds.
        /// </summary>
        internal static readonly ContentKey[] NeverBreakingVoxels =
        {
            ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/other/bedrock/voxelbedrock"),
            ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/voxels/other/bedrock/hq_voxelbedrock"),
        };

        public static VoxelToolUseAuthority Create(
            FrozenContentRegistry content, FrozenItemBlockCatalog blocks,
            VoxelPlay.VoxelPlayEnvironment environment, Func<EntityId, Vector3?> actorPosition)
        {
            List<VoxelToolUseDefinition> definitions = new List<VoxelToolUseDefinition>();
            ContentHandle item;
            foreach (var source in BuiltInNativeItemDefinitions.SourceItems)
            {
                // Items that cannot harvest, or are not active in this registry, get no
                // definition, so every definition's item handle resolves.
                if (!source.CanHarvestVoxel || !content.TryResolve(source.Key, out item)) continue;
                definitions.Add(ResolveDefinition(content, source));
            }
            // Reach and time are passed as delegates; reach is null whenever the actor has no
            // position or the target chunk is not loaded.
            return new VoxelToolUseAuthority(blocks, definitions,
                (actor, address) => DistanceSquared(environment, actorPosition(actor), address),
                () => UnityEngine.Time.realtimeSinceStartupAsDouble);
        }

        internal static VoxelToolUseDefinition ResolveDefinition(
            FrozenContentRegistry content, BuiltInNativeItemDefinitions.SourceItem tool)
        {
            if (content == null) throw new ArgumentNullException(nameof(content));
            if (tool == null || !tool.CanHarvestVoxel) throw new ArgumentException("Expected a harvest tool.", nameof(tool));
            // Resolve rather than TryResolve, so a tool absent from the content throws here;
            // Create only calls in after TryResolve has succeeded.
            ContentHandle itemHandle = content.Resolve(tool.Key);
            if (content.GetDeclaration(itemHandle).Kind != ContentKind.Item)
                throw new InvalidOperationException("Tool kind mismatch.");

            ContentHandle dataHandle;
            // Without a catalog, the item's own range and cooldown are used, but only when the
            // Basic world generation pack is inactive; with Basic active, the missing policy is an
            // error.
            if (!content.TryResolve(BuiltInToolUseCatalog.Key, out dataHandle))
            {
                ContentHandle basicHandle;
                if (content.TryResolve(BuiltInWorldPackIds.BasicWorldGeneration, out basicHandle))
                    throw new InvalidOperationException("Active Basic content is missing its tool policy.");
                return new VoxelToolUseDefinition(itemHandle, tool.UseRange, tool.UseCooldownSeconds);
            }

            ContentDeclaration actual = content.GetDeclaration(dataHandle);
            ContentDeclaration expected = BuiltInToolUseCatalog.CreateDeclaration();
            // Kind, schema version, source hash and references must all match the built-in
            // declaration, so active data that diverges fails loudly instead of being paired with
            // the built-in rows.
            if (actual.Kind != expected.Kind || actual.SchemaVersion != expected.SchemaVersion ||
                actual.SourceHash != expected.SourceHash ||
                !SequenceEquals(actual.References, expected.References))
                throw new InvalidOperationException("Active tool policy does not match authored data.");
            // Exactly one catalog row per tool key is required; none or several throws.
            var authored = FindSingleToolRow(tool.Key);
            List<KeyValuePair<ContentHandle, double>> targets = new List<KeyValuePair<ContentHandle, double>>();
            foreach (KeyValuePair<ContentKey, double> authoredTarget in authored.ExpandedVoxels())
            {
                ContentHandle target = content.Resolve(authoredTarget.Key);
                // Each expanded target must resolve and be a voxel, or the whole definition fails.
                if (content.GetDeclaration(target).Kind != ContentKind.Voxel)
                    throw new InvalidOperationException("Tool target kind mismatch.");
                targets.Add(new KeyValuePair<ContentHandle, double>(target, authoredTarget.Value));
            }
            return new VoxelToolUseDefinition(
                itemHandle, authored.Range, authored.DefaultCooldownSeconds, targets);
        }

        public static VoxelMiningAuthority CreateMining(FrozenContentRegistry content)
        {
            var durability = new Dictionary<ContentHandle, int>();
            // Handles are numbered 1 to Count here, so every declaration is visited once and only
            // voxels enter the table.
            for (uint raw = 1; raw <= content.Count; raw++)
            {
                var handle = new ContentHandle(raw);
                var key = content.GetDeclaration(handle);
                if (key.Kind != ContentKind.Voxel) continue;
                durability.Add(handle, BuiltInMiningProfile.Durability(key.Key));
            }
            var bonuses = new Dictionary<ContentHandle, HashSet<ContentHandle>>();
            ContentHandle item;
            foreach (var tool in BuiltInToolUseCatalog.Rows)
            {
                if (!content.TryResolve(tool.ItemKey, out item)) continue;
                var affected = new HashSet<ContentHandle>();
                foreach (var raw in tool.ExpandedVoxels())
                {
                    ContentHandle voxel;
                    // A voxel is a bonus target only when its value is below the tool's default
                    // cooldown: with a default of 0.5, a voxel at 0.25 counts and one at 0.5 does
                    // not.
                    if (raw.Value < tool.DefaultCooldownSeconds && content.TryResolve(raw.Key, out voxel)) affected.Add(voxel);
                }
                // Dictionary.Add throws if two active rows share an item handle.
                bonuses.Add(item, affected);
            }
            // Voxels missing from the table get durability 4; the multiplier is 4 for a tool's
            // bonus voxel and 1 otherwise, including for tools with no row.
            return new VoxelMiningAuthority(
                voxel => durability.TryGetValue(voxel, out int owned) ? owned : 4,
                (tool, voxel) => bonuses.TryGetValue(tool, out var affected) && affected.Contains(voxel) ? 4 : 1,
                () => UnityEngine.Time.realtimeSinceStartupAsDouble);
        }

        public static DroplessBreakPolicy CreateDroplessBreak(FrozenContentRegistry content)
        {
            HashSet<ContentHandle> exempt = new HashSet<ContentHandle>();
            ContentHandle handle;
            // A null registry yields an empty exempt set.
            if (content != null) foreach (var key in NeverBreakingVoxels) if (content.TryResolve(key, out handle)) exempt.Add(handle);
            return new DroplessBreakPolicy(DroplessDurabilityScale, exempt.Contains);
        }

        /// <summary>
        /// Keeps the matching rules and messages of LINQ Single.
        /// </summary>
        private static BuiltInToolUseRow FindSingleToolRow(ContentKey itemKey)
        {
            IReadOnlyList<BuiltInToolUseRow> rows = BuiltInToolUseCatalog.Rows;
            BuiltInToolUseRow value = null;
            for (int i = 0; i < rows.Count; i++)
            {
                if (rows[i].ItemKey != itemKey) continue;
                if (value != null) throw new InvalidOperationException("Sequence contains more than one matching element");
                value = rows[i];
            }
            if (value == null) throw new InvalidOperationException("Sequence contains no matching element");
            return value;
        }

        private static bool SequenceEquals<T>(IEnumerable<T> left, IEnumerable<T> right)
        {
            // Lists are compared by count and then index by index; other sequences are walked in
            // step, and a right side with elements left over returns false.
            if (ReferenceEquals(left, right)) return true;
            if (left == null || right == null) return false;
            if (left is IReadOnlyList<T> leftList && right is IReadOnlyList<T> rightList)
            {
                if (leftList.Count != rightList.Count) return false;
                EqualityComparer<T> comparer = EqualityComparer<T>.Default;
                for (int i = 0; i < leftList.Count; i++)
                    if (!comparer.Equals(leftList[i], rightList[i])) return false;
                return true;
            }
            EqualityComparer<T> elementComparer = EqualityComparer<T>.Default;
            using (IEnumerator<T> leftCursor = left.GetEnumerator())
            using (IEnumerator<T> rightCursor = right.GetEnumerator())
            {
                while (leftCursor.MoveNext())
                    if (!rightCursor.MoveNext() || !elementComparer.Equals(leftCursor.Current, rightCursor.Current)) return false;
                return !rightCursor.MoveNext();
            }
        }

        internal static double? DistanceSquared(VoxelPlay.VoxelPlayEnvironment environment, Vector3? actor, VoxelAddress address)
        {
            if (environment == null || actor == null) return null;
            // The chunk origin is its coordinates times 16: chunk (2, -1, 0) is looked up at (32,
            // -16, 0).
            var chunk = environment.GetChunk(new VoxelPlay.Vector3d(
                address.Chunk.X * 16d, address.Chunk.Y * 16d, address.Chunk.Z * 16d), false);
            // An unloaded or unpopulated chunk, or an index outside its voxel array, gives null
            // instead of a distance.
            if (chunk == null || !chunk.isPopulated || chunk.voxels == null ||
                address.LocalIndex < 0 || address.LocalIndex >= chunk.voxels.Length) return null;
            Vector3 cell = (Vector3)environment.GetVoxelPosition(chunk, address.LocalIndex);
            Vector3 player = actor.Value;
            // Each axis measures the gap to a unit box centred on the cell, clamped at 0: player x
            // 3.2 against cell x 1.0 gives 2.2 - 0.5 = 1.7, and a player inside the box gives 0.
            double dx = Math.Max(0.0,
                Math.Abs((double)player.x - cell.x) - 0.5);
            double dy = Math.Max(0.0,
                Math.Abs((double)player.y - cell.y) - 0.5);
            double dz = Math.Max(0.0,
                Math.Abs((double)player.z - cell.z) - 0.5);
            // Returned squared, with no square root taken.
            return dx * dx + dy * dy + dz * dz;
        }
    }
}
