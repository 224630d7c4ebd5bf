/*
 * Drives a guild commission by rereading a fresh inventory and progression snapshot every tick,
 * picking a stage from it, and running a child behavior composed for that stage. The child
 * persists across ticks only while the freshly chosen stage matches the one it was built for; a
 * stage change cancels it. When a child succeeds, the snapshots are read again to check that the
 * world actually moved on, and a success that changed nothing becomes a failure. `_active`,
 * `_stage` and `_missingIngredients` are set together when a child is composed and make up the
 * state between ticks.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Packs.Isekai
{
    /// <summary>
    /// Replans from immutable snapshots rather than retaining stale target identities or shopping lists.
    /// </summary>
    public sealed class IsekaiCommissionAgentBehavior : BehaviorNode
    {
        readonly EntityId _actor;
        readonly ContentHandle _quest;
        readonly ContentHandle _ward;
        readonly ItemStack[] _ingredients;
        readonly Func<(InventorySnapshot, ProgressionSnapshot)> _read;
        /// <summary>
        /// Maps a stage to its child; it must not return null or this node, both of which throw in
        /// `Execute`.
        /// </summary>
        readonly Func<IsekaiCommissionAgentStage, BehaviorNode> _compose;
        BehaviorNode _active;
        IsekaiCommissionAgentStage _stage;
        /// <summary>
        /// Total ingredient shortfall recorded when the current child was composed, the baseline
        /// that later progress is measured against.
        /// </summary>
        long _missingIngredients;

        public IsekaiCommissionAgentBehavior(EntityId actor, FrozenContentRegistry content, IReadOnlyList<ItemStack> ingredients,
            Func<(InventorySnapshot, ProgressionSnapshot)> read,
            Func<IsekaiCommissionAgentStage, BehaviorNode> compose)
        {
            if (!actor.IsValid) throw new ArgumentException("A stable actor is required.", nameof(actor));
            if (content == null) throw new ArgumentNullException(nameof(content));
            if (ingredients == null || ingredients.Count == 0) throw new ArgumentException("Ward costs are required.", nameof(ingredients));
            _actor = actor;
            _quest = content.Resolve(BuiltInWorldPackIds.GuildFirstCommissionQuest);
            _ward = content.Resolve(BuiltInWorldPackIds.GuildWardItem);
            // Copies the costs into a private array, so later changes to the caller's list do not
            // alter them.
            _ingredients = new ItemStack[ingredients.Count]; var set = new HashSet<ContentHandle>();
            // Empty stacks and repeated items are rejected, so each item has exactly one cost and
            // per-item quantity checks never overlap.
            for (int i = 0; i < ingredients.Count; i++) { if (ingredients[i].IsEmpty || !set.Add(ingredients[i].Item)) throw new ArgumentException("Invalid ward cost.", nameof(ingredients)); _ingredients[i] = ingredients[i]; }
            _read = read ?? throw new ArgumentNullException(nameof(read));
            _compose = compose ?? throw new ArgumentNullException(nameof(compose));
        }

        protected override BehaviorStatus Execute(double seconds)
        {
            // A null snapshot, or one owned by another actor, cancels any running child and fails
            // the tick.
            var state = _read(); if (!Valid(state)) { CancelActive(); return BehaviorStatus.Failure; }
            // Completion is checked before any child is composed, so a finished quest succeeds
            // without running anything.
            var next = Select(state.Item1, state.Item2); if (next == IsekaiCommissionAgentStage.Completed) { CancelActive(); return BehaviorStatus.Success; }
            // The world moved to a different stage, so the child built for the old one is reset
            // rather than continued.
            if (_active != null && next != _stage) CancelActive();
            if (_active == null)
            {
                // Stage and shortfall baseline are captured only at composition, not on later
                // ticks of the same child.
                _stage = next; _missingIngredients = MissingIngredients(state.Item1);
                var child = _compose(next) ?? throw new InvalidOperationException("Commission stage has no behavior.");
                if (ReferenceEquals(child, this)) throw new InvalidOperationException("Commission cannot contain itself.");
                _active = child;
            }
            // A child that finishes with any result is reset and dropped, so the next tick
            // composes a new one.
            var status = _active.Tick(seconds); if (status == BehaviorStatus.Running) return status; CancelActive();
            if (status != BehaviorStatus.Success) return BehaviorStatus.Failure;
            // Verification uses a second read, because the child's success is not trusted as proof
            // of progress.
            var verification = _read(); if (!Valid(verification)) return BehaviorStatus.Failure;
            var after = Select(verification.Item1, verification.Item2); if (after == IsekaiCommissionAgentStage.Completed) return BehaviorStatus.Success;
            // Staying on the same stage is a failure, except during ingredient gathering, where a
            // smaller shortfall counts as progress. Example: baseline 5 missing, now 3, gives
            // Running; still 5 gives Failure.
            if (after == _stage && (_stage != IsekaiCommissionAgentStage.AcquireWardIngredients || MissingIngredients(verification.Item1) >= _missingIngredients)) return BehaviorStatus.Failure;
            return BehaviorStatus.Running;
        }

        /// <summary>
        /// Both snapshots must exist and belong to this actor.
        /// </summary>
        bool Valid((InventorySnapshot, ProgressionSnapshot) state) => state.Item1 != null && state.Item2 != null && state.Item1.Owner == _actor && state.Item2.Owner == _actor;

        IsekaiCommissionAgentStage Select(InventorySnapshot inventory, ProgressionSnapshot progression)
        {
            // The first matching quest entry decides; no entry means the quest has not been taken
            // yet.
            QuestProgressStatus? status = null; foreach (var quest in progression.Quests) if (quest.Quest == _quest) { status = quest.Status; break; }
            if (status == null) return IsekaiCommissionAgentStage.Begin;
            if (status == QuestProgressStatus.Completed) return IsekaiCommissionAgentStage.Completed;
            // With no ward held, gathering or crafting comes before objectives or turn-in,
            // whatever the quest status. Any single short ingredient is enough to choose
            // gathering.
            if (Quantity(inventory, _ward) == 0) { foreach (var cost in _ingredients) if (Quantity(inventory, cost.Item) < cost.Quantity) return IsekaiCommissionAgentStage.AcquireWardIngredients; return IsekaiCommissionAgentStage.CraftWard; }
            // `Complete` means objectives are done and awaiting turn-in, while `Completed` was
            // handled above as finished.
            if (status != QuestProgressStatus.Complete) return IsekaiCommissionAgentStage.ResolveObjectives;
            return IsekaiCommissionAgentStage.TurnIn;
        }

        static long Quantity(InventorySnapshot inventory, ContentHandle item)
        {
            // Sums every slot holding the item, since one item can be split across several stacks.
            long total = 0; foreach (var stack in inventory.Slots) if (stack.Item == item) total += stack.Quantity; return total;
        }
        long MissingIngredients(InventorySnapshot inventory)
        {
            // Surplus is clamped to zero per item. Example: 3 herbs needed with 1 held gives 2,
            // and 2 ore needed with 5 held gives 0, so the total is 2.
            long missing = 0; foreach (var cost in _ingredients) missing += Math.Max(0, cost.Quantity - Quantity(inventory, cost.Item)); return missing;
        }
        /// <summary>
        /// The field is cleared before `Reset` runs, so a reset that reaches back into this node
        /// finds no child to cancel twice.
        /// </summary>
        void CancelActive() { var child = _active; _active = null; child?.Reset(); }
        public override void Reset() { CancelActive(); base.Reset(); }
    }
}
