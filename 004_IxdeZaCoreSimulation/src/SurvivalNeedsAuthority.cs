/*
 * Owns per-actor survival state and consumable rules, and drives hunger, thirst and health through
 * resources held by the ability authority. AdvanceSimulation turns elapsed seconds into
 * whole-point decay, periodic starvation and dehydration damage and timed regeneration;
 * ConsumeItem debits one item from an inventory slot, grants any return item, then applies the
 * rule's restorations. Every mutating method first enters the shared mutation gate, which
 * TryReserveMutations also exposes; when entry fails, registration calls throw, AdvanceSimulation
 * does nothing, and consumption and drinking report failure. Read methods such as
 * TryGetNeedsSnapshot do not enter the gate.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Entities;

namespace IxdeZa.Core.Simulation
{
    /// <summary>
    /// Deterministic authority for survival hunger and thirst simulation.
    /// Operates on top of the AbilityAuthority's resource system.
    /// </summary>
    public sealed class SurvivalNeedsAuthority
    {
        private readonly ActiveWorldPackSet _packSet;
        private readonly AbilityAuthority _abilities;
        private readonly InventoryStore _inventories;
        /// <summary>
        /// Shared gate for every mutating method below; outside callers take a reservation on it
        /// through TryReserveMutations.
        /// </summary>
        private readonly StoreMutationReservation _mutations = new StoreMutationReservation();

        /// <summary>
        /// One state per actor; registering or restoring again replaces the state outright.
        /// </summary>
        private readonly Dictionary<EntityId, ActorSurvivalNeedsState> _actors = new Dictionary<EntityId, ActorSurvivalNeedsState>();
        /// <summary>
        /// One rule per item handle; a later RegisterConsumable for the same item replaces the
        /// earlier rule.
        /// </summary>
        private readonly Dictionary<ContentHandle, ConsumableItemRule> _consumables = new Dictionary<ContentHandle, ConsumableItemRule>();

        public SurvivalNeedsAuthority(ActiveWorldPackSet packSet, AbilityAuthority abilities, InventoryStore inventories)
        {
            _packSet = packSet ?? throw new ArgumentNullException(nameof(packSet));
            _abilities = abilities ?? throw new ArgumentNullException(nameof(abilities));
            _inventories = inventories ?? throw new ArgumentNullException(nameof(inventories));
        }

        /// <summary>
        /// Passes straight to the gate; the mutating methods check scope.IsEntered and take their
        /// reserved path when entry fails.
        /// </summary>
        public bool TryReserveMutations(out IDisposable reservation)
            => _mutations.TryReserve(out reservation);

        public bool IsActorRegistered(EntityId actor)
            => _actors.ContainsKey(actor);

        /// <summary>
        /// Registers an actor for survival needs tracking.
        /// </summary>
        public void RegisterActor(EntityId actor, SurvivalNeedsProfile profile)
        {
            // The scope is entered before the argument checks, so when entry fails the call throws
            // InvalidOperationException even for invalid arguments.
            using (var scope = _mutations.EnterMutation())
            {
                if (!scope.IsEntered)
                {
                    throw new InvalidOperationException("Survival needs mutations are reserved.");
                }

                if (!actor.IsValid) throw new ArgumentException("Actor must be valid.", nameof(actor));
                if (profile == null) throw new ArgumentNullException(nameof(profile));

                // Replaces any existing state for the actor, zeroing accumulators and timers; the
                // resource levels held by the ability authority are left as they are.
                _actors[actor] = new ActorSurvivalNeedsState(actor, profile);
            }
        }

        public bool UnregisterActor(EntityId actor)
        {
            using (var scope = _mutations.EnterMutation())
            {
                if (!scope.IsEntered)
                {
                    throw new InvalidOperationException("Survival needs mutations are reserved.");
                }

                // Returns false when the actor was not registered; its ability resources are not
                // touched.
                return _actors.Remove(actor);
            }
        }

        /// <summary>
        /// Restores an actor's survival needs state from a checkpoint snapshot.
        /// Resource levels are not touched; this method re-seeds accumulators and timers
        /// so decay and regeneration cadences resume correctly.
        /// </summary>
        public void RestoreActorNeeds(
            EntityId actor,
            SurvivalNeedsProfile profile,
            float hungerAccumulator = 0f,
            float thirstAccumulator = 0f,
            float starvationTimer = 0f,
            float dehydrationTimer = 0f,
            float healthRegenTimer = 0f)
        {
            using (var scope = _mutations.EnterMutation())
            {
                if (!scope.IsEntered)
                {
                    throw new InvalidOperationException("Survival needs mutations are reserved.");
                }

                if (!actor.IsValid)
                {
                    throw new ArgumentException("Actor must be valid.", nameof(actor));
                }

                if (profile == null)
                {
                    throw new ArgumentNullException(nameof(profile));
                }

                // A fresh state is built rather than editing the old one, so the restored profile
                // and all five values replace the previous state entirely.
                var state = new ActorSurvivalNeedsState(actor, profile)
                {
                    HungerAccumulator = hungerAccumulator,
                    ThirstAccumulator = thirstAccumulator,
                    StarvationTimer = starvationTimer,
                    DehydrationTimer = dehydrationTimer,
                    HealthRegenTimer = healthRegenTimer
                };

                _actors[actor] = state;
            }
        }

        /// <summary>
        /// Optional per-actor scale applied to hunger decay.
        /// If null, or if it yields a negative value, 1.0f (normal decay) is used.
        /// </summary>
        public Func<EntityId, float>? HungerDecayScale { get; set; }

        public bool TryGetActorState(EntityId actor, out ActorSurvivalNeedsState state)
        {
            // The returned state is the stored instance, so setting its accumulators or timers
            // affects the next AdvanceSimulation.
            return _actors.TryGetValue(actor, out state!);
        }

        /// <summary>
        /// A live view of the dictionary's keys: it follows later registrations and removals, and
        /// modifying the dictionary while enumerating it throws.
        /// </summary>
        public IReadOnlyCollection<EntityId> RegisteredActors => _actors.Keys;

        /// <summary>
        /// Registers a content-driven consumable item rule.
        /// </summary>
        public void RegisterConsumable(ConsumableItemRule rule)
        {
            using (var scope = _mutations.EnterMutation())
            {
                if (!scope.IsEntered)
                {
                    throw new InvalidOperationException("Survival needs mutations are reserved.");
                }

                if (rule == null) throw new ArgumentNullException(nameof(rule));
                _consumables[rule.Item] = rule;
            }
        }

        public bool TryGetConsumable(ContentHandle item, out ConsumableItemRule rule)
        {
            return _consumables.TryGetValue(item, out rule!);
        }

        /// <summary>
        /// Optional predicate that blocks health regeneration for a given actor.
        /// When set and returns true, regeneration is skipped. Defaults to always allow.
        /// </summary>
        public Func<EntityId, bool>? RegenerationBlocked { get; set; }

        /// <summary>
        /// Gets an immutable snapshot of an actor's survival needs.
        /// </summary>
        public bool TryGetNeedsSnapshot(EntityId actor, out SurvivalNeedsSnapshot snapshot)
        {
            if (!_actors.TryGetValue(actor, out var state))
            {
                snapshot = default;
                return false;
            }

            // A need the profile lacks reports 0 of 100; a maximum falls back to 100 when the
            // resource definition cannot be found.
            int currentHunger = 0;
            int maxHunger = 100;

            if (state.Profile.HasHunger)
            {
                _abilities.TryGetResourceValue(actor, state.Profile.HungerResource, out currentHunger);
                if (_abilities.TryGetResourceDefinition(state.Profile.HungerResource, out var hungerDef))
                {
                    maxHunger = hungerDef.Maximum;
                }
            }

            int currentThirst = 0;
            int maxThirst = 100;

            if (state.Profile.HasThirst)
            {
                _abilities.TryGetResourceValue(actor, state.Profile.ThirstResource, out currentThirst);
                if (_abilities.TryGetResourceDefinition(state.Profile.ThirstResource, out var thirstDef))
                {
                    maxThirst = thirstDef.Maximum;
                }
            }

            int currentHealth = 0;
            int maxHealth = 100;

            if (state.Profile.HasHealth)
            {
                _abilities.TryGetResourceValue(actor, state.Profile.HealthResource, out currentHealth);
                if (_abilities.TryGetResourceDefinition(state.Profile.HealthResource, out var healthDef))
                {
                    maxHealth = healthDef.Maximum;
                }
            }

            // Starving and dehydrated require the need to exist and be at zero or below, while a
            // missing need counts as satisfied for IsWellFed. Example: hunger 85 with threshold 80
            // and no thirst resource gives IsWellFed true and IsStarving false.
            bool isStarving = state.Profile.HasHunger && currentHunger <= 0;
            bool isDehydrated = state.Profile.HasThirst && currentThirst <= 0;
            bool isWellFed = (!state.Profile.HasHunger || currentHunger >= state.Profile.SatiatedThreshold) &&
                             (!state.Profile.HasThirst || currentThirst >= state.Profile.HydratedThreshold);

            snapshot = new SurvivalNeedsSnapshot(
                actor,
                currentHunger,
                maxHunger,
                currentThirst,
                maxThirst,
                currentHealth,
                maxHealth,
                isStarving,
                isDehydrated,
                isWellFed
            );
            return true;
        }

        /// <summary>
        /// Advances survival needs decay, health regeneration, and starvation/dehydration damage by the specified time delta in seconds.
        /// </summary>
        public void AdvanceSimulation(float deltaSeconds, bool isCreativeMode = false)
        {
            // When the gate cannot be entered the call returns quietly, so the elapsed time is
            // dropped rather than carried into a later call.
            using (var scope = _mutations.EnterMutation())
            {
                if (!scope.IsEntered)
                {
                    return;
                }

                // Non-positive deltas and creative mode return before any accumulator or timer
                // changes.
                if (deltaSeconds <= 0f) return;
                if (isCreativeMode) return; // Creative mode bypasses all survival needs

            foreach (var kvp in _actors)
            {
                var actor = kvp.Key;
                var state = kvp.Value;
                var profile = state.Profile;

                // 1. Advance Hunger Decay
                if (profile.HasHunger && profile.HungerDecayRatePerSecond > 0f)
                {
                    // A null hook gives a scale of 1.
                    var scale = HungerDecayScale?.Invoke(actor) ?? 1.0f;
                    // Written as !(scale >= 0f) so NaN, which fails every comparison, falls back
                    // to 1 along with negative values.
                    if (!(scale >= 0f)) scale = 1.0f;

                    // Example: rate 0.05, scale 1 and a 10 s delta add 0.5; with 0.7 already
                    // carried the total 1.2 removes one point and leaves 0.2. A long delta can
                    // remove several points in one call.
                    state.HungerAccumulator += profile.HungerDecayRatePerSecond * scale * deltaSeconds;
                    while (state.HungerAccumulator >= 1f)
                    {
                        _abilities.TryApplyResourceDelta(actor, profile.HungerResource, -1, out _, out _);
                        state.HungerAccumulator -= 1f;
                    }
                }

                // 2. Advance Thirst Decay
                if (profile.HasThirst && profile.ThirstDecayRatePerSecond > 0f)
                {
                    // Thirst has no scale hook but drains the same way. Example: the default rate
                    // 0.08 over 25 s adds 2.0 and removes two points.
                    state.ThirstAccumulator += profile.ThirstDecayRatePerSecond * deltaSeconds;
                    while (state.ThirstAccumulator >= 1f)
                    {
                        _abilities.TryApplyResourceDelta(actor, profile.ThirstResource, -1, out _, out _);
                        state.ThirstAccumulator -= 1f;
                    }
                }

                // 3. Determine hunger and thirst state
                int currentHunger = 100;
                // Levels are read after this call's decay, so the damage and regeneration steps
                // see the decayed values; a need the profile lacks stays at 100.
                if (profile.HasHunger)
                {
                    _abilities.TryGetResourceValue(actor, profile.HungerResource, out currentHunger);
                }

                int currentThirst = 100;
                if (profile.HasThirst)
                {
                    _abilities.TryGetResourceValue(actor, profile.ThirstResource, out currentThirst);
                }

                // 4. Advance Starvation Damage
                if (profile.HasHunger && profile.HasHealth && currentHunger <= 0)
                {
                    // The timer runs only while hunger is at or below zero and restarts from zero
                    // otherwise, and a hit resets it to 0 and discards any overshoot, so at most
                    // one hit lands per call. Example: default interval 4 s and damage 2; with 1 s
                    // ticks health drops 2 every fourth tick, while one 10 s call deals 2 once.
                    state.StarvationTimer += deltaSeconds;
                    if (state.StarvationTimer >= profile.StarvationDamageInterval)
                    {
                        state.StarvationTimer = 0f;
                        // A zero damage still uses up the interval and resets the timer.
                        if (profile.StarvationDamage > 0)
                        {
                            _abilities.TryApplyResourceDelta(actor, profile.HealthResource, -profile.StarvationDamage, out _, out _);
                        }
                    }
                }
                else
                {
                    state.StarvationTimer = 0f;
                }

                // 5. Advance Dehydration Damage
                if (profile.HasThirst && profile.HasHealth && currentThirst <= 0)
                {
                    // Same timing as starvation with its own timer (defaults 3 s, 3 damage); both
                    // can hit health in the same call.
                    state.DehydrationTimer += deltaSeconds;
                    if (state.DehydrationTimer >= profile.DehydrationDamageInterval)
                    {
                        state.DehydrationTimer = 0f;
                        if (profile.DehydrationDamage > 0)
                        {
                            _abilities.TryApplyResourceDelta(actor, profile.HealthResource, -profile.DehydrationDamage, out _, out _);
                        }
                    }
                }
                else
                {
                    state.DehydrationTimer = 0f;
                }

                // 6. Advance Health Regeneration
                if (profile.HasHealth && profile.HealthRegenAmount > 0)
                {
                    // Regeneration needs each need the profile has to be at or above its
                    // threshold, and the optional RegenerationBlocked hook must not return true.
                    bool isWellFed = (!profile.HasHunger || currentHunger >= profile.SatiatedThreshold) &&
                                     (!profile.HasThirst || currentThirst >= profile.HydratedThreshold);

                    bool allowRegen = isWellFed && !(RegenerationBlocked?.Invoke(actor) ?? false);

                    if (allowRegen)
                    {
                        // Maximum health falls back to 100 when the definition cannot be found.
                        int currentHealth = 0;
                        int maxHealth = 100;
                        _abilities.TryGetResourceValue(actor, profile.HealthResource, out currentHealth);
                        if (_abilities.TryGetResourceDefinition(profile.HealthResource, out var healthDef))
                        {
                            maxHealth = healthDef.Maximum;
                        }

                        if (currentHealth < maxHealth)
                        {
                            // Time accumulates only while health is below maximum and regeneration
                            // is allowed; otherwise the timer restarts, so regeneration always
                            // waits a full interval. Example: interval 5 s, amount 1, 2 s ticks
                            // give +1 on the third tick, when the timer reaches 6, then reset to
                            // 0.
                            state.HealthRegenTimer += deltaSeconds;
                            if (state.HealthRegenTimer >= profile.HealthRegenInterval)
                            {
                                state.HealthRegenTimer = 0f;
                                _abilities.TryApplyResourceDelta(actor, profile.HealthResource, profile.HealthRegenAmount, out _, out _);
                            }
                        }
                        else
                        {
                            state.HealthRegenTimer = 0f;
                        }
                    }
                    else
                    {
                        state.HealthRegenTimer = 0f;
                    }
                }
            }
            }
        }

        /// <summary>
        /// Consumes an item from a specific inventory slot, restoring the appropriate survival needs.
        /// </summary>
        public SurvivalConsumptionResult ConsumeItem(
            EntityId actor,
            uint expectedInventoryRevision,
            int slot,
            ContentHandle expectedItem,
            bool allowWhenFull = true)
        {
            // Checks run in order (gate, actor, inventory, slot, item, rule, fullness) and each
            // early rejection leaves inventory and resources unchanged.
            using (var scope = _mutations.EnterMutation())
            {
                if (!scope.IsEntered)
                {
                    return SurvivalConsumptionResult.Reject(SurvivalConsumptionStatus.StoreReserved, "Survival needs mutations are reserved.", actor, expectedItem);
                }

                if (!_actors.TryGetValue(actor, out var state))
                    return SurvivalConsumptionResult.Reject(SurvivalConsumptionStatus.ActorNotFound, "Actor is not registered for survival needs.", actor, expectedItem);

                if (!_inventories.TryGetSnapshot(actor, out var invSnapshot))
                    return SurvivalConsumptionResult.Reject(SurvivalConsumptionStatus.ActorNotFound, "Inventory for actor was not found.", actor, expectedItem);

                if (slot < 0 || slot >= invSnapshot.Slots.Count)
                    return SurvivalConsumptionResult.Reject(SurvivalConsumptionStatus.InvalidSlot, "Invalid inventory slot.", actor, expectedItem);

                var stack = invSnapshot.Slots[slot];
                // The slot is compared against the snapshot just read; expectedInventoryRevision
                // is only passed to the removal below.
                if (stack.IsEmpty || stack.Item != expectedItem || stack.Quantity < 1)
                    return SurvivalConsumptionResult.Reject(SurvivalConsumptionStatus.ItemMismatch, "Slot does not contain the expected consumable item.", actor, expectedItem);

                if (!_consumables.TryGetValue(expectedItem, out var rule))
                    return SurvivalConsumptionResult.Reject(SurvivalConsumptionStatus.NotConsumable, "Item is not configured as consumable.", actor, expectedItem);

                // With allowWhenFull false, a need counts as full when the profile lacks it or its
                // level or definition cannot be read, so an actor with neither hunger nor thirst
                // is refused unless the item restores health. Example: hunger 100 of 100 and
                // thirst 40 of 100 leaves thirst not full, so consumption goes ahead.
                if (!allowWhenFull)
                {
                    bool isHungerFull = true;
                    if (state.Profile.HasHunger && _abilities.TryGetResourceValue(actor, state.Profile.HungerResource, out int currentHunger) &&
                        _abilities.TryGetResourceDefinition(state.Profile.HungerResource, out var hungerDef))
                    {
                        isHungerFull = currentHunger >= hungerDef.Maximum;
                    }

                    bool isThirstFull = true;
                    if (state.Profile.HasThirst && _abilities.TryGetResourceValue(actor, state.Profile.ThirstResource, out int currentThirst) &&
                        _abilities.TryGetResourceDefinition(state.Profile.ThirstResource, out var thirstDef))
                    {
                        isThirstFull = currentThirst >= thirstDef.Maximum;
                    }

                    if (isHungerFull && isThirstFull && rule.HealthRestored <= 0)
                    {
                        return SurvivalConsumptionResult.Reject(SurvivalConsumptionStatus.NeedsAlreadyFull, "Hunger and thirst are already full.", actor, expectedItem);
                    }
                }

                // The item is debited before any resource changes; on success invTx holds the
                // post-removal inventory, whose revision is used for the grant.
                if (!_inventories.TryRemoveFromSlot(actor, expectedInventoryRevision, slot, expectedItem, 1, out var invTx, out var invErr))
                {
                    return SurvivalConsumptionResult.Reject(SurvivalConsumptionStatus.Rejected, $"Failed to debit item: {invErr}", actor, expectedItem);
                }

                // Invariant: a successful debit must be accompanied by a fully validated grant of
                // the return item (e.g. an empty water bottle). A failed grant must not leave the
                // item deleted, and must not silently claim success.
                if (rule.ReturnItem.IsValid && rule.ReturnItemQuantity > 0)
                {
                    // If the grant fails, the consumed item is added back as compensation and the
                    // call reports Rejected without restoring any need; the message also records a
                    // failed compensation.
                    if (!_inventories.TryAdd(actor, invTx.Revision, new ItemStack(rule.ReturnItem, rule.ReturnItemQuantity), rule.MaxStack, out invTx, out var grantError))
                    {
                        var compensationError = InventoryMutationError.None;
                        string message = $"Item consumed but return item grant failed: {grantError}";
                        if (!_inventories.TryAdd(actor, invTx.Revision, new ItemStack(expectedItem, 1), rule.MaxStack, out _, out compensationError))
                        {
                            message += $". Item compensation also failed: {compensationError}";
                        }

                        return SurvivalConsumptionResult.Reject(SurvivalConsumptionStatus.Rejected, message, actor, expectedItem);
                    }
                }

                // Apply survival needs
                int actualHungerDelta = 0;
                int actualThirstDelta = 0;
                int actualHealthDelta = 0;
                AbilityActorRuntimeSnapshot? actorSnapshot = null;

                // Each restoration applies only when nonzero and the profile has that resource;
                // actorSnapshot is overwritten by each call, so the last applied resource's
                // snapshot is the one returned.
                if (rule.HungerRestored != 0 && state.Profile.HasHunger)
                {
                    _abilities.TryApplyResourceDelta(actor, state.Profile.HungerResource, rule.HungerRestored, out actorSnapshot, out actualHungerDelta);
                }

                if (rule.ThirstRestored != 0 && state.Profile.HasThirst)
                {
                    _abilities.TryApplyResourceDelta(actor, state.Profile.ThirstResource, rule.ThirstRestored, out actorSnapshot, out actualThirstDelta);
                }

                if (rule.HealthRestored != 0 && state.Profile.HasHealth)
                {
                    _abilities.TryApplyResourceDelta(actor, state.Profile.HealthResource, rule.HealthRestored, out actorSnapshot, out actualHealthDelta);
                }

                // When no restoration ran, the actor's current snapshot is fetched instead.
                if (actorSnapshot == null)
                {
                    _abilities.TryGetActor(actor, out actorSnapshot);
                }

                return SurvivalConsumptionResult.Accept(actor, expectedItem, actualHungerDelta, actualThirstDelta, actualHealthDelta, invTx, actorSnapshot!);
            }
        }

        /// <summary>
        /// Restores thirst to an actor from a generic water source.
        /// </summary>
        public bool DrinkFromWaterSource(EntityId actor, int thirstRestored, out int actualRestored)
        {
            using (var scope = _mutations.EnterMutation())
            {
                if (!scope.IsEntered)
                {
                    actualRestored = 0;
                    return false;
                }

                // Fails when the actor is not registered or has no thirst resource; otherwise the
                // outcome and realized amount come from the ability authority, and the thirst
                // accumulator is not touched.
                if (!_actors.TryGetValue(actor, out var state) || !state.Profile.HasThirst)
                {
                    actualRestored = 0;
                    return false;
                }

                return _abilities.TryApplyResourceDelta(actor, state.Profile.ThirstResource, thirstRestored, out _, out actualRestored);
            }
        }

        public bool DrinkFromWaterSource(EntityId actor, out int actualRestored)
        {
            // Restores 25 thirst points.
            return DrinkFromWaterSource(actor, 25, out actualRestored);
        }
    }
}
