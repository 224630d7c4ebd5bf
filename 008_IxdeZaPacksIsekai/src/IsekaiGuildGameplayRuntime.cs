/*
 * Runs the guild gameplay actions (crafting a ward, turning in the first commission, forming a
 * forest-sprite bond and meditating) against the shared inventory, progression, quest and creature
 * stores. Content handles are resolved once when the runtime is built, and each action checks the
 * caller's expected revision before it changes anything, so actions built on stale data are
 * rejected. Where an action touches two stores, the earlier change is undone if the later one
 * throws or is refused: the inventory is restored from a snapshot or mana is written back. Each
 * action returns a status together with fresh inventory and progression snapshots for the caller
 * to display.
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
    /// Outcome of one guild action; ResourceResult is left at its default unless an actor action
    /// such as a mana spend was run.
    /// </summary>
    public readonly struct IsekaiGuildActionResult
    {
        public IsekaiGuildActionResult(
            IsekaiGuildActionStatus status,
            InventorySnapshot inventory,
            ProgressionSnapshot progression,
            WorldActionExecutionResult resourceResult)
        {
            Status = status;
            Inventory = inventory;
            Progression = progression;
            ResourceResult = resourceResult;
        }

        public IsekaiGuildActionStatus Status { get; }
        public InventorySnapshot Inventory { get; }
        public ProgressionSnapshot Progression { get; }
        public WorldActionExecutionResult ResourceResult { get; }
    }

    public sealed class IsekaiGuildGameplayRuntime
    {
        /// <summary>
        /// Stack cap passed to the inventory exchange when a crafted ward is added.
        /// </summary>
        public const ushort GuildWardMaximumStack = 16;
        /// <summary>
        /// Affinity a new forest-sprite bond starts with.
        /// </summary>
        public const int ForestSpriteBondAffinity = 25;

        private readonly ActiveWorldPackSet _packSet;
        private readonly InventoryStore _inventories;
        private readonly ProgressionStore _progressions;
        private readonly QuestProgressionRuntime _quests;
        private readonly CreatureInteractionAuthority _creatures;
        private readonly ContentHandle _bambooPlank;
        private readonly ContentHandle _paperWall;
        private readonly ContentHandle _spiritStone;
        private readonly ContentHandle _guildWard;
        private readonly ContentHandle _quest;
        private readonly ContentHandle _technique;

        public IsekaiGuildGameplayRuntime(
            ActiveWorldPackSet packSet,
            InventoryStore inventories,
            ProgressionStore progressions,
            QuestProgressionRuntime quests,
            CreatureInteractionAuthority creatures)
        {
            _packSet = packSet ?? throw new ArgumentNullException(nameof(packSet));
            _inventories = inventories ?? throw new ArgumentNullException(nameof(inventories));
            _progressions = progressions ?? throw new ArgumentNullException(nameof(progressions));
            _quests = quests ?? throw new ArgumentNullException(nameof(quests));
            _creatures = creatures ?? throw new ArgumentNullException(nameof(creatures));
            // The handles are resolved here once, so a pack without any of these keys fails at
            // construction and not midway through an action.
            var content = packSet.Content;
            _bambooPlank = content.Resolve(BuiltInWorldPackIds.BambooPlankItem);
            _paperWall = content.Resolve(BuiltInWorldPackIds.PaperWallItem);
            _spiritStone = content.Resolve(BuiltInWorldPackIds.SpiritStoneItem);
            _guildWard = content.Resolve(BuiltInWorldPackIds.GuildWardItem);
            _quest = content.Resolve(BuiltInWorldPackIds.GuildFirstCommissionQuest);
            _technique = content.Resolve(BuiltInWorldPackIds.ArcaneWardTechnique);
        }

        /// <summary>
        /// Crafting is one inventory exchange: one plank, one paper wall and one spirit stone are
        /// removed and one ward is added, all gated on expectedInventoryRevision. The progression
        /// snapshot is returned only for display; crafting does not change it.
        /// </summary>
        public IsekaiGuildActionResult CraftGuildWard(EntityId owner, uint expectedInventoryRevision)
        {
            var costs = GetWardIngredients();
            if (!_inventories.TryExchange(
                owner, expectedInventoryRevision, costs,
                new ItemStack(_guildWard, 1), GuildWardMaximumStack,
                out var inventory, out var error))
            {
                // The inventory returned on failure is whatever TryExchange reported through its
                // out parameter.
                return Result(Map(error), inventory, CurrentProgression(owner));
            }
            return Result(IsekaiGuildActionStatus.Accepted, inventory, CurrentProgression(owner));
        }

        /// <summary>
        /// A new array is built on every call, so callers may change the result without affecting
        /// later crafts.
        /// </summary>
        public ItemStack[] GetWardIngredients() => new[]
        {
            new ItemStack(_bambooPlank, 1), new ItemStack(_paperWall, 1), new ItemStack(_spiritStone, 1)
        };

        public IsekaiGuildActionResult TurnInGuildCommission(
            EntityId owner, uint expectedInventoryRevision, uint expectedProgressionRevision)
        {
            // Progression is checked first, and its revision too, so a stale or missing
            // progression is rejected before any item is consumed.
            if (!_progressions.TryGetSnapshot(owner, out var progression))
            {
                return Result(IsekaiGuildActionStatus.OwnerNotFound, CurrentInventory(owner), null);
            }
            if (progression.Revision != expectedProgressionRevision)
            {
                return Result(IsekaiGuildActionStatus.RevisionMismatch, CurrentInventory(owner), progression);
            }

            // The commission can be turned in only once the quest entry has reached
            // ReadyToComplete; the first matching entry is used.
            QuestProgressEntry? entry = null;
            for (int i = 0; i < progression.Quests.Count; i++)
            {
                var candidate = progression.Quests[i];
                if (candidate.Quest != _quest || candidate.Status != QuestProgressStatus.ReadyToComplete) { continue; }
                entry = candidate;
                break;
            }
            if (entry == null)
            {
                return Result(IsekaiGuildActionStatus.QuestNotReady, CurrentInventory(owner), progression);
            }

            // This snapshot is taken before the ward is consumed, because it is the state
            // RestoreExact rolls back to if quest resolution fails.
            if (!_inventories.TryGetSnapshot(owner, out var previousInventory))
            {
                return Result(IsekaiGuildActionStatus.OwnerNotFound, null, progression);
            }

            // One ward is consumed and nothing is produced, which is why the output is the empty
            // stack with a zero stack cap. This step is committed first; the quest step below is
            // then compensated rather than made part of it.
            if (!_inventories.TryExchange(
                owner, expectedInventoryRevision,
                new[] { new ItemStack(_guildWard, 1) }, ItemStack.Empty, 0,
                out var inventory, out var inventoryError))
            {
                return Result(Map(inventoryError), inventory, progression);
            }

            // The outcome key comes from the outcome already staged on the quest entry, so the
            // turn-in resolves the quest by whichever route (pacify or defeat) was recorded.
            ContentKey outcomeKey = _packSet.Content.GetDeclaration(entry.Value.Outcome).Key;
            QuestProgressionResult result;
            try
            {
                result = _quests.Resolve(owner, expectedProgressionRevision, BuiltInWorldPackIds.GuildFirstCommissionQuest, outcomeKey);
            }
            catch
            {
                _inventories.RestoreExact(previousInventory);
                throw;
            }

            if (result.Status != QuestProgressionStatus.Accepted)
            {
                _inventories.RestoreExact(previousInventory);
                // On refusal the caller gets the pre-exchange inventory, which now matches the
                // restored store, and the quest's snapshot when one was returned.
                return Result(Map(result.Status), previousInventory, result.Snapshot ?? progression);
            }
            return Result(IsekaiGuildActionStatus.Accepted, inventory, result.Snapshot);
        }

        public IsekaiGuildActionResult FormForestSpriteBond(
            EntityId owner, uint expectedProgressionRevision, EntityId targetId)
        {
            // Owner, revision and technique unlock are checked before the target is looked at.
            if (!TryValidateTechnique(owner, expectedProgressionRevision, out var progression, out var validationStatus))
            {
                return Result(validationStatus, CurrentInventory(owner), progression);
            }
            if (!_creatures.TryGetSnapshot(targetId, out var creature))
            {
                return Result(IsekaiGuildActionStatus.MonsterNotFound, CurrentInventory(owner), progression);
            }
            // Only a forest sprite that has been pacified and is flagged bond-eligible can be
            // bonded.
            if (creature.CreatureKey != BuiltInWorldPackIds.ForestSpriteCreature ||
                creature.Resolution != CreatureInteractionResolution.Pacified ||
                !creature.BondEligible)
            {
                return Result(IsekaiGuildActionStatus.InvalidBondTarget, CurrentInventory(owner), progression);
            }
            // Existing bonds are stored by content handle, so the creature key is resolved to
            // compare against them; one bond per creature type is allowed.
            ContentHandle creatureHandle = _packSet.Content.Resolve(creature.CreatureKey);
            for (int i = 0; i < progression.Bonds.Count; i++)
            {
                if (progression.Bonds[i].Creature == creatureHandle)
                {
                    return Result(IsekaiGuildActionStatus.BondAlreadyFormed, CurrentInventory(owner), progression);
                }
            }
            int previousMana;
            // Mana is read before the action spends it so it can be written back; a missing actor
            // stat is reported as an unknown owner.
            try { previousMana = _creatures.GetActorStat(owner, BuiltInWorldPackIds.Mana); }
            catch (KeyNotFoundException) { return Result(IsekaiGuildActionStatus.OwnerNotFound, CurrentInventory(owner), progression); }

            // The resource cost is paid before the bond is recorded; a refusal for lack of
            // resources becomes InsufficientMana and any other refusal becomes Rejected.
            var resource = _creatures.ExecuteActorAction(owner, BuiltInWorldPackIds.FormForestSpriteBond);
            if (resource.Status != WorldActionExecutionStatus.Accepted)
            {
                return Result(
                    resource.Status == WorldActionExecutionStatus.InsufficientResources
                        ? IsekaiGuildActionStatus.InsufficientMana
                        : IsekaiGuildActionStatus.Rejected,
                    CurrentInventory(owner), progression, resource);
            }

            bool accepted;
            ProgressionSnapshot? updated = null;
            ProgressionMutationError error = default;
            try
            {
                // expectedProgressionRevision is the value TryValidateTechnique already matched,
                // so a progression change made since then makes the bond fail with a revision
                // mismatch.
                accepted = _progressions.TryFormBond(
                    owner, expectedProgressionRevision, creatureHandle, ForestSpriteBondAffinity,
                    out updated, out error);
            }
            catch
            {
                // Mana is restored by writing back the captured value, not by refunding a computed
                // cost, whether TryFormBond throws or refuses.
                _creatures.SetActorStat(owner, BuiltInWorldPackIds.Mana, previousMana);
                throw;
            }

            if (!accepted)
            {
                _creatures.SetActorStat(owner, BuiltInWorldPackIds.Mana, previousMana);
                return Result(Map(error), CurrentInventory(owner), updated ?? progression);
            }
            // On success the result carries the spend result as well, so the caller can show the
            // mana change.
            return Result(IsekaiGuildActionStatus.Accepted, CurrentInventory(owner), updated, resource);
        }

        /// <summary>
        /// Needs the same technique unlock as bonding; the world action's Invalid status is read as
        /// mana already being full.
        /// </summary>
        public IsekaiGuildActionResult Meditate(EntityId owner, uint expectedProgressionRevision)
        {
            if (!TryValidateTechnique(owner, expectedProgressionRevision, out var progression, out var status))
            {
                return Result(status, CurrentInventory(owner), progression);
            }
            var resource = _creatures.ExecuteActorAction(owner, BuiltInWorldPackIds.Meditate);
            switch (resource.Status)
            {
                case WorldActionExecutionStatus.Accepted:
                    return Result(IsekaiGuildActionStatus.Accepted, CurrentInventory(owner), progression, resource);
                case WorldActionExecutionStatus.Invalid:
                    return Result(IsekaiGuildActionStatus.ManaAlreadyFull, CurrentInventory(owner), progression, resource);
                default:
                    return Result(IsekaiGuildActionStatus.Rejected, CurrentInventory(owner), progression, resource);
            }
        }

        /// <summary>
        /// Checks run in a fixed order (owner, revision, technique) and the first failure sets the
        /// status; progression is still returned through the out parameter for the caller's result.
        /// </summary>
        private bool TryValidateTechnique(
            EntityId owner, uint expectedProgressionRevision,
            out ProgressionSnapshot progression, out IsekaiGuildActionStatus status)
        {
            if (!_progressions.TryGetSnapshot(owner, out progression))
            {
                status = IsekaiGuildActionStatus.OwnerNotFound; return false;
            }
            if (progression.Revision != expectedProgressionRevision)
            {
                status = IsekaiGuildActionStatus.RevisionMismatch; return false;
            }
            if (!ContainsHandle(progression.Techniques, _technique))
            {
                status = IsekaiGuildActionStatus.TechniqueLocked; return false;
            }
            status = IsekaiGuildActionStatus.Accepted; return true;
        }

        private static bool ContainsHandle(IReadOnlyList<ContentHandle> handles, ContentHandle target)
        {
            for (int i = 0; i < handles.Count; i++) { if (handles[i] == target) { return true; } }
            return false;
        }

        /// <summary>
        /// The found flag is ignored, so for an unknown owner this returns whatever TryGetSnapshot
        /// left in its out parameter.
        /// </summary>
        private InventorySnapshot CurrentInventory(EntityId owner)
        {
            _inventories.TryGetSnapshot(owner, out var inventory); return inventory;
        }

        private ProgressionSnapshot CurrentProgression(EntityId owner)
        {
            _progressions.TryGetSnapshot(owner, out var progression); return progression;
        }

        /// <summary>
        /// The resource result defaults to the struct's default value, marking that no world action
        /// was run.
        /// </summary>
        private static IsekaiGuildActionResult Result(
            IsekaiGuildActionStatus status, InventorySnapshot inventory,
            ProgressionSnapshot progression, WorldActionExecutionResult resourceResult = default) =>
            new IsekaiGuildActionResult(status, inventory, progression, resourceResult);

        /// <summary>
        /// Each Map helper translates store errors into guild statuses; any error without a match
        /// becomes Rejected.
        /// </summary>
        private static IsekaiGuildActionStatus Map(InventoryMutationError error) => error switch
        {
            InventoryMutationError.OwnerNotFound => IsekaiGuildActionStatus.OwnerNotFound,
            InventoryMutationError.RevisionMismatch => IsekaiGuildActionStatus.RevisionMismatch,
            InventoryMutationError.InsufficientItems => IsekaiGuildActionStatus.InsufficientItems,
            InventoryMutationError.InventoryFull => IsekaiGuildActionStatus.InventoryFull,
            _ => IsekaiGuildActionStatus.Rejected
        };

        private static IsekaiGuildActionStatus Map(ProgressionMutationError error) => error switch
        {
            ProgressionMutationError.OwnerNotFound => IsekaiGuildActionStatus.OwnerNotFound,
            ProgressionMutationError.RevisionMismatch => IsekaiGuildActionStatus.RevisionMismatch,
            ProgressionMutationError.BondAlreadyFormed => IsekaiGuildActionStatus.BondAlreadyFormed,
            ProgressionMutationError.QuestNotReady => IsekaiGuildActionStatus.QuestNotReady,
            _ => IsekaiGuildActionStatus.Rejected
        };

        private static IsekaiGuildActionStatus Map(QuestProgressionStatus status) => status switch
        {
            QuestProgressionStatus.OwnerNotFound => IsekaiGuildActionStatus.OwnerNotFound,
            QuestProgressionStatus.RevisionMismatch => IsekaiGuildActionStatus.RevisionMismatch,
            QuestProgressionStatus.QuestNotReady => IsekaiGuildActionStatus.QuestNotReady,
            _ => IsekaiGuildActionStatus.Rejected
        };
    }
}
