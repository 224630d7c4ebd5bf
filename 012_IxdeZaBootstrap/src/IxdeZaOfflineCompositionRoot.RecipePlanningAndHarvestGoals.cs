using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Managing;
using GameKit.Dependencies.Utilities;
using UnityEngine;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.FishNet;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.Isekai;
using IxdeZa.UI;
using IxdeZa.Vfx;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        public sealed partial class OfflineAgentSession : IDisposable
        {
            private sealed partial class RecipeGoal : BehaviorNode
            {
                protected override BehaviorStatus Execute(double seconds)
                {
                    _elapsed += seconds;
                    InventorySnapshot inventory;
                    // The 600-second limit covers all children and crafts of this goal together,
                    // because _elapsed is cleared only by Reset.
                    if (_elapsed > 600d || !_session.TryGetOrigin(out _) || !_session.TryGetInventory(out inventory)) return _session.FailAction("Recipe goal unavailable or timed out.");
                    // Inventory is checked before any child or crafting step. A goal already
                    // satisfied succeeds immediately and drops any running child.
                    if (ItemQuantity(inventory, _recipe.ResultItem) >= _requiredQuantity) { Cancel(); return BehaviorStatus.Success; }
                    if (_child != null)
                    {
                        BehaviorStatus childStatus = _child.Tick(seconds); if (childStatus == BehaviorStatus.Running) return childStatus;
                        if (childStatus == BehaviorStatus.Failure) { Cancel(); return childStatus; }
                        // A child's success is trusted only if the ingredient count rose above the
                        // count taken when the child started. Returning Running makes the next
                        // tick re-scan all ingredients from current inventory.
                        Cancel(); if (!_session.TryGetInventory(out inventory) || ItemQuantity(inventory, _ingredient) <= _before) return _session.FailAction("Recipe acquisition made no ingredient progress.");
                        if (_harvesting) _session.RecipeHarvestCompletions++;
                        Debug.Log("NATIVE_AGENT_RECIPE acquired=" + _ingredient + " actor=" + _session.Actor); return BehaviorStatus.Running;
                    }
                    foreach (KeyValuePair<ContentHandle, long> pair in GroupIngredients(_recipe))
                    {
                        if (ItemQuantity(inventory, pair.Key) >= pair.Value) continue;
                        _ingredient = pair.Key; _before = ItemQuantity(inventory, pair.Key); var producers = CollectOrderedProducers(pair.Key); ResolvedCraftingRecipeDefinition feasibleProducer = null;
                        // Sub-recipes are tried only below depth 16 and only when the ingredient
                        // is not already an ancestor goal. Otherwise the ingredient falls through
                        // to natural harvesting.
                        if (_ancestors.Length < 16 && !ContainsHandle(_ancestors, pair.Key))
                        {
                            ContentHandle[] nested = null;
                            for (int p = 0; p < producers.Count; p++)
                            {
                                var candidate = producers[p]; int budget = 256;
                                long candidateBatches = (1 + (pair.Value - _before - 1) / candidate.ResultQuantity);
                                if (nested == null) nested = AppendHandle(_ancestors, pair.Key);
                                if (CanAcquireCandidateIngredients(candidate, candidateBatches, inventory, nested, ref budget)) { feasibleProducer = candidate; break; }
                            }
                        }
                        // Harvesting is the fallback even when no natural source is declared.
                        // NaturalHarvest then fails at its source lookup.
                        _harvesting = feasibleProducer == null;
                        _child = _harvesting ? (BehaviorNode)new NaturalHarvest(_session, _motor, pair.Key) : new RecipeGoal(_session, _motor, feasibleProducer,
                            _session._root._content.GetDeclaration(feasibleProducer.Recipe).Key, pair.Value, _ancestors); return BehaviorStatus.Running;
                    }
                    // One craft is attempted per tick. A craft counts only when it is accepted and
                    // the result count actually grows.
                    long resultBefore = ItemQuantity(inventory, _recipe.ResultItem); var crafted = _session.TryCraft(_key);
                    if (!crafted.IsAccepted || !_session.TryGetInventory(out inventory) || ItemQuantity(inventory, _recipe.ResultItem) <= resultBefore) return _session.FailAction("Recipe crafting rejected: " + crafted.Status + " " + crafted.Message);
                    _session.RecipeCraftCompletions++; Debug.Log("NATIVE_AGENT_RECIPE crafted=" + _key + " actor=" + _session.Actor);
                    // Running means more batches or ingredients are still needed, and the next
                    // tick starts again from the ingredient scan.
                    return ItemQuantity(inventory, _recipe.ResultItem) >= _requiredQuantity ? BehaviorStatus.Success : BehaviorStatus.Running;
                }

                private bool CanAcquireCandidateIngredients(ResolvedCraftingRecipeDefinition candidate, long batches, InventorySnapshot inventory, ContentHandle[] path, ref int budget)
                {
                    var requirements = GroupIngredients(candidate);
                    if (requirements.Count == 0) return true;
                    var recipes = BuildOrderedRecipes();
                    var resources = BuildNaturalDropSet();
                    foreach (var requirement in requirements)
                    {
                        // A product that would pass long.MaxValue counts as infeasible instead of
                        // wrapping to a negative quantity, which CanPlanIngredient would also
                        // reject.
                        if (requirement.Value > long.MaxValue / batches || !CanPlanIngredient(
                                requirement.Key, requirement.Value * batches, path, recipes, resources, inventory, ref budget)) return false;
                    }
                    return true;
                }
                private List<ResolvedCraftingRecipeDefinition> CollectOrderedProducers(ContentHandle resultItem)
                {
                    var ordered = new List<ResolvedCraftingRecipeDefinition>();
                    foreach (var candidate in _session._root._activePack.CraftingRecipes)
                        if (candidate.ResultItem == resultItem && !candidate.RequiredTool.IsValid && !candidate.RequiredStation.IsValid && !candidate.RequiredKnowledge.IsValid) ordered.Add(candidate);
                    // Ordinal sorting by declaration key makes the first feasible producer the
                    // same regardless of pack enumeration order.
                    ordered.Sort(CompareRecipeKeysOrdinal); return ordered;
                }
                private List<ResolvedCraftingRecipeDefinition> BuildOrderedRecipes()
                {
                    var ordered = new List<ResolvedCraftingRecipeDefinition>();
                    foreach (var candidate in _session._root._activePack.CraftingRecipes) ordered.Add(candidate);
                    ordered.Sort(CompareRecipeKeysOrdinal); return ordered;
                }
                private int CompareRecipeKeysOrdinal(ResolvedCraftingRecipeDefinition left, ResolvedCraftingRecipeDefinition right)
                {
                    string leftKey = _session._root._content.GetDeclaration(left.Recipe).Key.ToString();
                    string rightKey = _session._root._content.GetDeclaration(right.Recipe).Key.ToString();
                    return StringComparer.Ordinal.Compare(leftKey, rightKey);
                }
                private HashSet<ContentHandle> BuildNaturalDropSet()
                {
                    var drops = new HashSet<ContentHandle>();
                    NaturalVoxelDropDefinition drop = default;
                    foreach (var binding in _session._root._packBindings.VoxelBindings)
                        if (_session._root._packBindings.NaturalDrops.TryGet(binding.Content, out drop) && drop.Item.IsValid) drops.Add(drop.Item);
                    return drops;
                }
                private static Dictionary<ContentHandle, long> GroupIngredients(ResolvedCraftingRecipeDefinition recipe)
                {
                    var grouped = new Dictionary<ContentHandle, long>();
                    // Repeated entries for the same item are summed into one requirement.
                    foreach (var ingredient in recipe.Ingredients) { grouped.TryGetValue(ingredient.Item, out long existing); grouped[ingredient.Item] = existing + ingredient.Quantity; }
                    return grouped;
                }
                private static ContentHandle[] AppendHandle(ContentHandle[] source, ContentHandle item)
                {
                    // A new array is returned so sibling branches never share or alter one
                    // another's path.
                    var result = new ContentHandle[source.Length + 1]; Array.Copy(source, result, source.Length); result[source.Length] = item; return result;
                }
                private static bool ContainsHandle(ContentHandle[] source, ContentHandle item)
                {
                    for (int index = 0; index < source.Length; index++) if (source[index] == item) return true;
                    return false;
                }
                private static bool CanPlanIngredient(ContentHandle item, long quantity, ContentHandle[] path,
                    List<ResolvedCraftingRecipeDefinition> recipes, HashSet<ContentHandle> natural, InventorySnapshot inventory, ref int budget)
                {
                    if (--budget < 0 || path.Length > 16 || quantity <= 0) return false;
                    long available = Math.Max(0L, ItemQuantity(inventory, item));
                    // Any item listed as a natural drop counts as obtainable without checking the
                    // world. That check comes before the cycle check, so a natural item on the
                    // path is still accepted.
                    if (available >= quantity || natural.Contains(item)) return true;
                    // An item already on the current path would need itself to be produced, so
                    // that branch is cut here.
                    if (ContainsHandle(path, item)) return false;
                    for (int index = 0; index < recipes.Count; index++)
                    {
                        var candidate = recipes[index]; if (candidate.ResultItem != item || candidate.RequiredTool.IsValid || candidate.RequiredStation.IsValid || candidate.RequiredKnowledge.IsValid) continue;
                        bool feasible = true; var childPath = AppendHandle(path, item);
                        // This uses the same ceiling division as the top-level goal. Inventory
                        // already held only reduces this item's shortfall, and the child
                        // quantities are planned against the same snapshot.
                        long batches = 1 + (quantity - available - 1) / candidate.ResultQuantity;
                        foreach (var child in GroupIngredients(candidate))
                        {
                            if (child.Value > long.MaxValue / batches || !CanPlanIngredient(child.Key, child.Value * batches, childPath, recipes, natural, inventory, ref budget)) { feasible = false; break; }
                        }
                        if (feasible) return true;
                    }
                    return false;
                }
                private void Cancel() { _child?.Reset(); _child = null; }
                public override void Reset() { Cancel(); _elapsed = 0; base.Reset(); }
            }
            private sealed class NaturalHarvest : BehaviorNode
            {
                private readonly OfflineAgentSession _session;
                private readonly VoxelPlay4AgentMotor _motor;
                private readonly ContentHandle _item;
                private VoxelPlay4ResourceSearch _search;
                private VoxelPlay4ResourceCandidate[] _candidates;
                private int _candidate;
                private BehaviorNode _harvest;
                private double _elapsed;

                public NaturalHarvest(OfflineAgentSession session, VoxelPlay4AgentMotor motor, ContentHandle item)
                { _session = session; _motor = motor; _item = item; }

                protected override BehaviorStatus Execute(double seconds)
                {
                    _elapsed += seconds; if (_elapsed > 240d) return _session.FailAction("Natural resource search/harvest timed out.");
                    if (_harvest != null)
                    {
                        var status = _harvest.Tick(seconds);
                        if (status == BehaviorStatus.Running) return status;
                        // A failed harvest moves on to the next candidate source instead of
                        // failing the whole node. Only the 240-second limit or running out of
                        // candidates ends it.
                        if (status == BehaviorStatus.Failure) { Debug.Log("NATIVE_AGENT_HARVEST_FAIL candidate=" + _candidate + " msg=" + _session.LastActionMessage); _harvest.Reset(); _harvest = null; _candidate++; return BehaviorStatus.Running; }
                        return BehaviorStatus.Success;
                    }
                    if (_search == null)
                    {
                        var sources = new List<ContentHandle>();
                        NaturalVoxelDropDefinition drop = default;
                        foreach (var binding in _session._root._packBindings.VoxelBindings)
                            if (_session._root._packBindings.NaturalDrops.TryGet(binding.Content, out drop) && drop.Item == _item) sources.Add(binding.Content);
                        if (sources.Count == 0) return _session.FailAction("No declared native drop source for recipe ingredient.");
                        // The search for declared source voxels is centred on the agent's feet
                        // with a radius of 160.
                        _search = new VoxelPlay4ResourceSearch(_session._root.environment, _session._root._backend, _motor.FootPosition, sources.ToArray(), 160d);
                    }
                    // The search advances one step per tick, spreading the scan over frames.
                    if (!_search.IsComplete) { _search.Step(StructureTidyLargestFloatingGroup); return BehaviorStatus.Running; }
                    // Candidates are captured once when the search completes. Later harvests index
                    // into that fixed list.
                    _candidates ??= _search.Candidates; if (_candidate >= _candidates.Length) return _session.FailAction("No reachable loaded recipe ingredient source.");
                    var selected = _candidates[_candidate]; Debug.Log("NATIVE_AGENT_RECIPE source=" + selected.Address + " item=" + _item + " examined=" + _search.CellsExamined);
                    _harvest = _session.ComposeHarvest(_motor, selected.Address, selected.Voxel, _item); return BehaviorStatus.Running;
                }
                public override void Reset()
                { _harvest?.Reset(); _harvest = null; _search = null; _candidates = null; _candidate = 0; _elapsed = 0; base.Reset(); }
            }

            internal BehaviorNode ComposeHarvest(VoxelPlay4AgentMotor motor, VoxelAddress address, ContentHandle expectedVoxel, ContentHandle expectedItem)
            {
                AbilityVector targetCenter = default;
                EntityId drop = default;
                double elapsed = 0;
                double nextHit = 0;
                string lastMiningResult = "none";
                bool preferPickupStand = true;
                VoxelPlay4ApproachBehavior approach = null;
                double pickupElapsed = 0;
                VoxelPlay4ApproachBehavior pickupApproach = null;

                bool TargetStillExpected() =>
                    _root.VoxelCallers.TryRead(address, out VoxelValue current) && !current.IsEmpty && current.Content == expectedVoxel;

                VoxelPlay4ApproachBehavior CreateApproach(bool nearDrop) =>
                    new VoxelPlay4ApproachBehavior(_root.environment, motor, targetCenter, 3, avoidTargetColumn: true,
                        candidate => { if (!nearDrop) return true; if (!TryGetOrigin(out AbilityVector origin)) return false; double dX = origin.X - candidate.X, dY = origin.Y - candidate.Y, dZ = origin.Z - candidate.Z;
                            return (dX * dX + dY * dY + dZ * dZ) <= 25d; }, 120);

                return new CallbackAction(seconds =>
                {
                    if (!TryGetOrigin(out _) || !TargetStillExpected() ||
                        !_query.TryGetCenter(address, out targetCenter)) return FailAction("Harvest target or synchronized pose unavailable.");
                    preferPickupStand = true;
                    approach = CreateApproach(true);
                    return BehaviorStatus.Success;
                }, () => { })
                .Then(new CallbackAction(seconds =>
                {
                    BehaviorStatus status = approach.Tick(seconds);
                    // The restricted approach is tried first. On its failure, one retry is made
                    // without the distance filter before the harvest fails.
                    if (status == BehaviorStatus.Failure && preferPickupStand)
                    {
                        approach.Reset();
                        preferPickupStand = false;
                        approach = CreateApproach(false);
                        return BehaviorStatus.Running;
                    }
                    return status == BehaviorStatus.Failure ? FailAction(approach.FailureReason) : status;
                }, () => approach?.Reset()))
                .Then(new CallbackAction(seconds =>
                {
                    elapsed += seconds;
                    if (elapsed > HoldingBatchMaxSeconds || !TargetStillExpected())
                        return FailAction("Harvest target changed or mining timed out. " + lastMiningResult);
                    if (elapsed < nextHit) return BehaviorStatus.Running;
                    var result = TryBreak(address);
                    // Hits are spaced 0.45 seconds apart in this step's own elapsed time.
                    nextHit = elapsed + 0.45;
                    lastMiningResult = result.Status + " " + result.Message;
                    // A missing tool tier or a pending network result keeps retrying until the
                    // mining time limit runs out or the target voxel changes.
                    if (result.Status == InventoryTransactionStatus.ToolInsufficient || result.Status == InventoryTransactionStatus.NetworkPending) return BehaviorStatus.Running;
                    // Success needs an accepted break that spawned a tracked drop holding the
                    // expected item. Any other drop fails the harvest.
                    if (!result.IsAccepted || !result.DropEntity.IsValid || !_root._drops.TryGet(result.DropEntity, out var dropped) || dropped.Stack.Item != expectedItem)
                        return FailAction("Harvest mining/drop rejected: " + result.Status + " " + result.Message);
                    drop = result.DropEntity;
                    return BehaviorStatus.Success;
                }, () => { })).Then(new CallbackAction(seconds =>
                {
                    pickupElapsed += seconds;
                    if (pickupElapsed > 120) return FailAction("Harvest pickup timed out.");
                    // The drop is re-validated every tick, because it can be picked up or replaced
                    // while the agent walks.
                    if (!_root._drops.TryGet(drop, out var dropped) || dropped.Stack.Item != expectedItem)
                        return FailAction("Harvest accepted drop disappeared or changed.");
                    // The agent waits until a view exists for the drop, since its position comes
                    // from the view transform.
                    if (!_root._dropViews.TryGetValue(drop, out var view) || view.View == null || !TryGetOrigin(out var origin)) return BehaviorStatus.Running;
                    var position = view.View.transform.position;
                    double dx = origin.X - position.x, dy = origin.Y - position.y, dz = origin.Z - position.z;
                    const double pickupRange = 1.5;
                    if (dx * dx + dy * dy + dz * dz <= pickupRange * pickupRange)
                    {
                        pickupApproach?.Reset(); pickupApproach = null;
                        var result = TryPickup(drop);
                        if (result.Status == InventoryTransactionStatus.NetworkPending) return BehaviorStatus.Running;
                        return result.IsAccepted ? BehaviorStatus.Success : FailAction("Harvest pickup rejected: " + result.Status + " " + result.Message);
                    }
                    // No path is planned to a drop that is still falling, and any path in progress
                    // is dropped because its target moved.
                    if (!view.IsGrounded) { pickupApproach?.Reset(); pickupApproach = null; return BehaviorStatus.Running; }
                    if (pickupApproach != null)
                    {
                        var status = pickupApproach.Tick(seconds);
                        if (status == BehaviorStatus.Failure) return FailAction(pickupApproach.FailureReason);
                        if (status == BehaviorStatus.Running) return status;
                        // After the path finishes, the distance is measured again on the next
                        // tick. If the agent is still out of range, a fresh path is planned.
                        pickupApproach.Reset(); pickupApproach = null;
                    }
                    if (dx * dx + dy * dy + dz * dz > pickupRange * pickupRange)
                    {
                        // The stand must lie within 1.15 of the drop, which is tighter than the
                        // 1.5 pickup range, so arriving leaves the agent in range. The time limit
                        // is whatever remains of the 120 seconds, floored at 0.01.
                        double range = 1.15;
                        pickupApproach = new VoxelPlay4ApproachBehavior(_root.environment, motor,
                            new AbilityVector(position.x, position.y, position.z), pickupRange, avoidTargetColumn: false,
                            candidate => { double cX = candidate.X - position.x, cY = candidate.Y - position.y, cZ = candidate.Z - position.z;
                                return cX * cX + cY * cY + cZ * cZ <= range * range; }, Math.Max(0.01, 120 - pickupElapsed));
                        Debug.Log("NATIVE_AGENT_HARVEST_PICKUP_PATH actor=" + Actor + " drop=" + drop);
                        return BehaviorStatus.Running;
                    }
                    return BehaviorStatus.Running;
                }, () => pickupApproach?.Reset()));
            }
        }
        public sealed partial class IsekaiAgentActions
        {
            private readonly IxdeZaOfflineCompositionRoot _root;
            private readonly OfflineAgentSession _session;
            private readonly IsekaiGuildGameplayRuntime _guild;
            private readonly IsekaiGuildQuestHandoff _handoff;
            private readonly ProgressionStore _progressions;
            private readonly CreatureInteractionAuthority _creatures;
            private readonly IsekaiAbilityRuntime _abilities;

            public IsekaiCommissionAgentBehavior ComposeNativeCommissionBehavior(
                VoxelPlay4AgentMotor motor, ContentHandle miningTool, Action<IsekaiCommissionAgentStage> observeStage = null)
            {
                // The motor must belong to this session and the mining tool must be declared.
                // Otherwise the call throws instead of building a behavior.
                if (motor == null || !_session.OwnsMotor(motor) || !miningTool.IsValid) throw new ArgumentException("Own native motor and declared mining tool are required.");
#if IXDEZA_LANDMARK_PUBLICATION
                // The landmark publication (beacon, visible core, publication source, ward capture
                // files, eastern-ruin stage) is declared by no part of this build; see README.
                // SingleOrDefault throws if more than one landmark generator is registered.
                var landmark = _root.environment.world.detailGenerators.OfType<IsekaiLandmarkGenerator>().SingleOrDefault();
                if (landmark == null) throw new InvalidOperationException("No Isekai landmark publication source.");
                return ComposeCommissionBehavior(stage =>
                {
                    var harvest = _session.ComposeHarvest(motor, landmark.BeaconAddress, landmark.VoxelValue, landmark.DropItem);
                    IsekaiLandmarkCaptureRequirement requirement = default;
                    // Without an active ward, or when the lookup fails, the requirement stays
                    // default.
                    if (_guild.ActiveWardId.IsValid) _root._guildDefinitions.TryGetLandmarkCapture(_guild.ActiveWardId, out requirement);
                    // Only the eastern ruin stage follows the harvest with the publication
                    // interaction. Every other stage only harvests the beacon.
                    return stage == IsekaiCommissionAgentStage.BreachEasternRuin
                        ? new FallibleActionSequence(harvest.Then(
                            _session.ComposeInteract(motor, landmark.VisibleCoreAddress, landmark.DropEntity, InteractionIntent.ApplyLandmarkPublication,
                                new ResourceOperation(QuestOperationKinds.PublishLandmark, landmark.PublicationSource, requirement.File)), observeStage))
                        : harvest;
                });
#else
                throw new InvalidOperationException("No Isekai landmark publication source.");
#endif
            }

            private static long Quantity(InventorySnapshot inventory, ContentHandle item)
            {
                long total = 0;
                // Quantities are summed across all slots holding the item.
                foreach (var stack in inventory.Slots) if (stack.Item == item) total += stack.Quantity;
                return total;
            }
            internal IsekaiAgentActions(IxdeZaOfflineCompositionRoot root, OfflineAgentSession session)
            {
                _root = root; _session = session; _guild = root._guildGameplay; _handoff = root._guildQuestHandoff;
                _progressions = root._progressions; _creatures = root._creatureAuthority; _abilities = root._isekaiAbilities;
            }
            private bool TryOrigin(out AbilityVector origin)
            {
                origin = default;
                // Origin lookups fail once the root has swapped any guild, progression, creature
                // or ability service after these actions were built.
                return _guild == _root._guildGameplay && _handoff == _root._guildQuestHandoff &&
                    _progressions == _root._progressions && _creatures == _root._creatureAuthority && _abilities == _root._isekaiAbilities &&
                    _session.TryGetOrigin(out origin);
            }
            public bool TryGetProgression(out ProgressionSnapshot snapshot) => _progressions.TryGetSnapshot(_session.Actor, out snapshot);
            public IsekaiCommissionAgentBehavior ComposeCommissionBehavior(
                Func<IsekaiCommissionAgentStage, BehaviorNode> compose) =>
                new IsekaiCommissionAgentBehavior(_session.Actor, _root._content, _guild.GetWardIngredients(), () =>
                    TryOrigin(out _) && _session.TryGetInventory(out var inventory) && TryGetProgression(out var progression) ?
                    (inventory, progression) : (null, null), compose);
        }
    }
}
