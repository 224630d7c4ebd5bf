/*
 * Exposes one agent's gated world actions and its behavior-tree goals. The session captures the
 * root's ability, inventory, voxel-transaction, crafting and melee services when it is built, and
 * MaySimulate stays true only while the root still holds those same instances. Ticks come either
 * from the runtime scheduler through TickScheduled or from a caller through Tick, and both run
 * TickCore inside the root's template-scene mutation guard. TryBreak and TryPickup take the same
 * guard and reject while it is held elsewhere. MeleeGoal, ExcavationGoal and RecipeGoal are
 * behavior nodes that drive the motor and call these actions, and ComposeRecipe builds the top
 * RecipeGoal.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using VoxelPlay;

using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;
using AbilityAuthority = IxdeZa.Core.Simulation.AbilityAuthority;
using AbilityAuthorityDecision = IxdeZa.Core.Simulation.AbilityAuthorityDecision;
using AbilityVector = IxdeZa.Core.Simulation.AbilityVector;
using CraftingAuthority = IxdeZa.Core.Simulation.CraftingAuthority;
using CraftingTransactionResult = IxdeZa.Core.Simulation.CraftingTransactionResult;
using CraftingTransactionStatus = IxdeZa.Core.Simulation.CraftingTransactionStatus;
using InventoryStore = IxdeZa.Core.Entities.InventoryStore;
using InventoryTransactionResult = IxdeZa.Core.Simulation.InventoryTransactionResult;
using InventoryTransactionStatus = IxdeZa.Core.Simulation.InventoryTransactionStatus;
using InventoryVoxelTransactionService = IxdeZa.Core.Simulation.InventoryVoxelTransactionService;
using MeleeItemAuthority = IxdeZa.Core.Simulation.MeleeItemAuthority;
using MeleeItemDecision = IxdeZa.Core.Simulation.MeleeItemDecision;
using MeleeItemStatus = IxdeZa.Core.Simulation.MeleeItemStatus;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        /// <summary>
        /// Neutral borrowed owner for a VoxelPlay4 motor; concrete agents retain
        /// public resolution, AI, death/despawn and presentation policy.
        /// </summary>
        public sealed partial class OfflineAgentSession : IDisposable
        {
            /// <summary>
            /// A field initializer, so this holds the managed id of whichever thread constructed
            /// the session.
            /// </summary>
            private readonly int _ownerThread = System.Threading.Thread.CurrentThread.ManagedThreadId;

            /// <summary>
            /// Copies the root's five service references into fields, so MaySimulate can later
            /// detect that the root has swapped any of them. A null motor throws before the
            /// interaction query is built over the root's environment.
            /// </summary>
            internal OfflineAgentSession(IxdeZaOfflineCompositionRoot root, EntityId actor, IAgentMotor motor, AbilityVector offset)
            {
                _root = root; Actor = actor; _authority = root._abilityAuthority;
                _inventories = root._inventories; _transactions = root._agentVoxelTransactions;
                _crafting = root._craftingAuthority; _melee = root._meleeAuthority;
                _motor = motor ?? throw new ArgumentNullException(nameof(motor)); _offset = offset;
                _query = new VoxelPlay4AgentInteractionQuery(root.environment);
            }
            public EntityId Actor { get; }
            public IAgentMotor Motor { get { return _motor; } }
            public VoxelPlay4AgentMotor VoxelPlayMotor { get { return _motor as VoxelPlay4AgentMotor; } }
            /// <summary>
            /// Non-Component motors yield null. The `is null` test compares only the C# reference,
            /// not Unity's destroyed-object equality.
            /// </summary>
            public IxdeZaOfflineAgentHost Host { get { var component = _motor as Component; return component is null ? null : component.GetComponent<IxdeZaOfflineAgentHost>(); } }
            /// <summary>
            /// Membership is looked up by Actor, not by this session instance, and is false as soon
            /// as the session is disposed.
            /// </summary>
            public bool IsScheduled { get { return !_disposed && _root != null && _root._offlineAgentScheduler.Contains(Actor); } }
            public BehaviorStatus LastStatus { get; private set; }
            public Exception LastException { get; private set; }
            /// <summary>
            /// Null until a behavior has been composed; otherwise it reports whatever the behavior
            /// exposes.
            /// </summary>
            public string FailureReason { get { return _behavior == null ? null : _behavior.FailureReason; } }

            /// <summary>
            /// The runtime's entry point, which skips the IsScheduled check that makes Tick throw.
            /// </summary>
            internal BehaviorStatus TickScheduled(double seconds)
            {
                return TickCore(seconds);
            }
            /// <summary>
            /// Records the final status and exception, then disposes. An exception thrown by
            /// Dispose is kept only when there was none before, so the earlier cause is the one
            /// logged, once.
            /// </summary>
            internal void CompleteScheduled(BehaviorStatus status, Exception exception)
            {
                LastStatus = status; LastException = exception;
                try { Dispose(); }
                catch (Exception disposeException) { if (LastException == null) LastException = disposeException; }
                if (LastException != null) Debug.LogException(LastException);
            }
            /// <summary>
            /// Reference equality, so a different motor instance on the same GameObject does not
            /// match.
            /// </summary>
            internal bool OwnsMotor(IAgentMotor motor) { return _motor == motor; }
            internal Collider BodyCollider
            {
                // GetComponentInChildren also searches the motor's own GameObject, and it returns
                // the first Collider found.
                get { var component = _motor as Component; return component is null ? null : component.GetComponentInChildren<Collider>(); }
            }
            internal AbilityVector AttachmentOriginOffset { get { return _offset; } }
            public bool MaySimulate
            {
                get
                {
                    // Turns false permanently after disposal or a failed tick. It is false
                    // temporarily while the root is not ready or has a pending creative
                    // publication. It also turns false once any captured service differs by
                    // reference from the root's current one, for example after the root replaces
                    // its inventory store.
                    return !_disposed && !_failed && _root != null && _root.IsReady && !_root.HasPendingCreativePublication
                        && ReferenceEquals(_authority, _root._abilityAuthority) && ReferenceEquals(_inventories, _root._inventories)
                        && ReferenceEquals(_transactions, _root._agentVoxelTransactions)
                        && ReferenceEquals(_crafting, _root._craftingAuthority) && ReferenceEquals(_melee, _root._meleeAuthority);
                }
            }
            internal void Compose(Func<OfflineAgentSession, BehaviorNode> compose) { ComposeAgent(compose); }
            public BehaviorStatus Tick(double seconds)
            {
                // Stops a caller from ticking a session the scheduler already drives, which would
                // advance its behavior twice.
                if (IsScheduled) throw new InvalidOperationException("Scheduled sessions are ticked by the runtime.");
                return TickCore(seconds);
            }
            private BehaviorStatus TickCore(double seconds)
            {
                BeginAgentOperation();
                var root = _root; bool entered = false; Exception failure = null;
                try
                {
                    // If the guard is held elsewhere, the behavior is not advanced this call. The
                    // result is Failed only when an earlier tick already failed; otherwise it is
                    // Running, so the caller retries later.
                    entered = root.TryEnterTemplateRootSceneMutation();
                    if (!entered) return _failed ? BehaviorStatus.Failed : BehaviorStatus.Running;
                    _ticking = true;
                    // Thrown inside the try, so the catch below still marks the session failed and
                    // records the exception.
                    if (_behavior == null) throw new InvalidOperationException("Agent behavior is not composed.");
                    BehaviorStatus status = _behavior.Tick(seconds);
                    // Something during the behavior's tick may have disposed the session, and a
                    // result from a closed session is reported as Failed.
                    if (_disposed) status = BehaviorStatus.Failed;
                    // _failed is sticky: later calls that cannot enter the guard also report
                    // Failed, and MaySimulate becomes false.
                    if (status == BehaviorStatus.Failed) _failed = true;
                    LastStatus = status;
                    return status;
                }
                catch (Exception exception) { failure = exception; _failed = true; LastStatus = BehaviorStatus.Failed; LastException = exception; throw; }
                finally { _ticking = false; if (entered) root.ExitTemplateRootSceneMutation(); EndAgentOperation(failure); }
            }
            public bool TryGetInventory(out InventorySnapshot inventory)
            {
                RequireAgentOwnerThread();
                // Returns false with a null snapshot when the session is disposed or no inventory
                // store is attached.
                inventory = null; return !_disposed && _inventories != null && _inventories.TryGetSnapshot(Actor, out inventory);
            }
            public InventoryTransactionResult TryBreak(VoxelAddress address)
            {
                RequireAgentOwnerThread();
                if (_disposed || _root == null) return InventoryTransactionResult.Reject(InventoryTransactionStatus.InvalidRequest, "Agent session is closed.");
                var root = _root;
                // Rejected rather than waiting while another mutation holds the guard; the finally
                // below releases it only after the break completes.
                if (!root.TryEnterTemplateRootSceneMutation()) return InventoryTransactionResult.Reject(InventoryTransactionStatus.InvalidRequest, "Template scene projection is reserved.");
                try { return TryBreakCore(address); } finally { root.ExitTemplateRootSceneMutation(); }
            }
            private InventoryTransactionResult TryBreakCore(VoxelAddress address)
            {
                AbilityVector origin; InventorySnapshot inventory;
                // Needs the agent's current origin, line of sight from that origin to the target
                // voxel, and an inventory snapshot.
                if (!TryGetOrigin(out origin) || !_query.CanSee(origin, address) || !TryGetInventory(out inventory))
                    return InventoryTransactionResult.Reject(InventoryTransactionStatus.InvalidRequest, "Agent pose or target sight is unavailable.");
                // Submits the chunk revision read now, plus the snapshot's inventory revision and
                // selected hotbar slot, to the transaction service.
                var result = _transactions.BreakVoxel(Actor, address, _root._chunkRevisions.GetRevision(address.Chunk), inventory.Revision, inventory.SelectedHotbarSlot);
                // Drop views are resynchronised only when the break was accepted and actually
                // produced a valid drop entity.
                if (result.IsAccepted) { if (result.DropEntity.IsValid) _root.SynchronizePersistedDropViews(); }
                return result;
            }
            public InventoryTransactionResult TryPickup(EntityId drop)
            {
                RequireAgentOwnerThread();
                if (_disposed || _root == null) return InventoryTransactionResult.Reject(InventoryTransactionStatus.InvalidRequest, "Agent session is closed.");
                var root = _root;
                // Same guard pattern as TryBreak: reject if reserved, release in finally.
                if (!root.TryEnterTemplateRootSceneMutation()) return InventoryTransactionResult.Reject(InventoryTransactionStatus.InvalidRequest, "Template scene projection is reserved.");
                try { return TryPickupCore(drop); } finally { root.ExitTemplateRootSceneMutation(); }
            }
            private InventoryTransactionResult TryPickupCore(EntityId drop)
            {
                AbilityVector origin; InventorySnapshot inventory; DroppedItemSnapshot item; IxdeZaOfflineCompositionRoot.DropViewState view;
                // Needs a pose, an inventory, a stored drop, and a live drop view at least 0.35 s
                // old by Time.time. A view spawned at 10.0 s is refused at 10.2 s and becomes
                // eligible from 10.35 s.
                if (!TryGetOrigin(out origin) || !TryGetInventory(out inventory) || !_root._drops.TryGet(drop, out item) || !_root._dropViews.TryGetValue(drop, out view) || view.View == null || Time.time - view.SpawnTime < 0.35f)
                    return InventoryTransactionResult.Reject(InventoryTransactionStatus.InvalidRequest, "Agent pickup is unavailable.");
                // Compares squared distance with 2.25 to avoid a square root. A drop 1.4 units
                // away (1.96) passes; one 1.6 units away (2.56) is OutOfRange.
                if ((new Vector3((float)origin.X, (float)origin.Y, (float)origin.Z) - view.View.transform.position).sqrMagnitude > 1.5f * 1.5f)
                    return InventoryTransactionResult.Reject(InventoryTransactionStatus.OutOfRange, "Drop is out of pickup range.");
                // Passes the drop's revision and the inventory's revision as read above.
                var result = _transactions.PickupDrop(Actor, drop, item.Revision, inventory.Revision);
                // The scene view is removed only after the store accepted the pickup.
                if (result.IsAccepted) _root.RemoveDropView(drop);
                return result;
            }
            public CraftingTransactionResult TryCraft(ContentKey recipeKey)
            {
                InventorySnapshot inventory; ContentHandle recipe; ResolvedCraftingRecipeDefinition definition; ItemCatalogEntry result; AbilityVector origin;
                // Missing pose, inventory or crafting authority is reported as Stale, not
                // InvalidRequest.
                if (!TryGetOrigin(out origin) || !TryGetInventory(out inventory) || _crafting == null)
                    return CraftingTransactionResult.Reject(CraftingTransactionStatus.Stale, "Agent crafting is unavailable.");
                // The key must resolve to a handle, that handle must be a recipe in the active
                // pack, and the recipe's result item must be in the item catalog. Any miss returns
                // InvalidContent.
                if (!recipeKey.IsValid || !_root._content.TryResolve(recipeKey, out recipe) || !_root._activePack.TryGetCraftingRecipe(recipe, out definition) || !_root._itemCatalog.TryGet(definition.ResultItem, out result))
                    return CraftingTransactionResult.Reject(CraftingTransactionStatus.InvalidContent, "Recipe is not active.");
                // Only the recipe handle, inventory revision and the result item's maximum stack
                // carry data. The remaining arguments are passed as defaults and zeros.
                return _crafting.TryCraft(Actor, recipe, default(ContentHandle), 0, default(ContentHandle), 0, 0.0f, inventory.Revision, result.MaximumStack, 0, null, 0);
            }
            public InventoryTransactionResult TrySelectHotbar(int slot)
            {
                InventorySnapshot inventory; AbilityVector origin;
                // Requires a pose as well as an inventory, even though only the inventory revision
                // is sent.
                if (!TryGetOrigin(out origin) || !TryGetInventory(out inventory)) return InventoryTransactionResult.Reject(InventoryTransactionStatus.InvalidRequest, "Agent selection is unavailable.");
                return _transactions.SelectHotbar(Actor, slot, inventory.Revision);
            }
            public bool TryMelee(EntityId target, out MeleeItemDecision decision)
            {
                decision = null; InventorySnapshot inventory; AbilityActorRuntimeSnapshot targetRuntime;
                // Returns false with a null decision when any prerequisite is missing. A sequence
                // counter of zero is also refused, so every sequence handed out below is nonzero.
                if (!TryGetOrigin(out AbilityVector origin) || _melee == null || !target.IsValid || !TryGetInventory(out inventory) || !_authority.TryGetActor(target, out targetRuntime) || _root._nextMeleeSequence == 0) return false;
                var tick = _root.CurrentAbilityTick;
                // Brings the ability authority up to the current tick and presents each resulting
                // decision before the strike, so the strike is evaluated against current ability
                // state.
                foreach (var abilityDecision in _authority.AdvanceTo(tick)) _root.PresentAbilityDecision(abilityDecision);
                // Post-increment: with the counter at 5, this strike uses 5 and the next uses 6.
                var sequence = _root._nextMeleeSequence++;
                // The request carries the target's ability-state revision, the inventory revision
                // and the selected slot read above, plus this strike's sequence.
                decision = _melee.Execute(Actor, new MeleeItemRequest(target, targetRuntime.AbilityState.Revision, inventory.Revision, inventory.SelectedHotbarSlot, sequence), tick);
                // Defeat handling runs only for accepted lethal hits, using the target position
                // reported in the decision.
                if (decision.Status == MeleeItemStatus.Accepted && decision.IsLethal)
                    _root.HandleCreatureDefeated(target, Actor, decision.Target.Position);
                // The decision is still returned through the out parameter when rejected, so
                // callers can read its status.
                return decision.Status == MeleeItemStatus.Accepted;
            }
            public void Dispose()
            {
                RetireAgentBorrower();
            }
            private sealed partial class MeleeGoal : BehaviorNode
            {
                private readonly OfflineAgentSession _session; private readonly VoxelPlay4AgentMotor _motor;
                private readonly ContentKey _creatureKey; private readonly ContentHandle _weaponHandle; private readonly ContentKey _requiredWeaponKey; private readonly int _requiredStrikes; private readonly bool _once;
                private VoxelPlay4ApproachBehavior _approach; private double _elapsed; private double _nextHit; private int _strikesAtStart;
                public MeleeGoal(OfflineAgentSession session, VoxelPlay4AgentMotor motor, ContentKey creatureKey, ContentHandle weaponHandle, ContentKey requiredWeaponKey, int requiredStrikes, bool once)
                { _session = session; _motor = motor; _creatureKey = creatureKey; _weaponHandle = weaponHandle; _requiredWeaponKey = requiredWeaponKey; _requiredStrikes = requiredStrikes; _once = once; _strikesAtStart = session.MeleeStrikesAccepted; }
                /// <summary>
                /// Considers only the first hotbar slot holding the item. Returns true if that slot
                /// is already selected or selecting it is accepted, and false if no hotbar slot
                /// holds the item or the inventory is unavailable.
                /// </summary>
                private bool EnsureHotbarItem(ContentHandle item) { if (!_session.TryGetInventory(out var inventory)) return false; for (int i = 0; i < inventory.HotbarSlotCount; i++) if (inventory.GetSlot(i).Item == item) return inventory.SelectedHotbarSlot == i || _session.TrySelectHotbar(i).IsAccepted; return false; }
                /// <summary>
                /// Resets and drops the current approach behavior so a new one is built on the next
                /// attempt.
                /// </summary>
                private void Cancel() { _approach?.Reset(); _approach = null; }
                /// <summary>
                /// Re-baselines strikes from the session counter, so strikes before the reset do
                /// not count toward _requiredStrikes.
                /// </summary>
                public override void Reset() { Cancel(); _elapsed = 0; _nextHit = 0; _strikesAtStart = _session.MeleeStrikesAccepted; base.Reset(); }
            }
            private sealed partial class ExcavationGoal : BehaviorNode
            {
                private readonly OfflineAgentSession _session;
                private readonly VoxelPlay4AgentMotor _motor;
                private readonly ContentHandle _oreHandle;
                private readonly ContentKey _oreVoxelKey;
                private readonly ContentHandle _toolHandle;
                private readonly ContentKey _requiredToolKey;
                private readonly int _maxDescentSteps;
                /// <summary>
                /// Phases are declared in the order a successful run passes through them, from Init
                /// to Complete.
                /// </summary>
                private enum Phase { Init, MoveToEntrance, ClearStep, MoveStep, MineOre, PickupDrop, ReturnToSurface, Complete }
                private Phase _phase;

                /// <summary>
                /// Waypoints from the descent plan; _stepIndex indexes into it.
                /// </summary>
                private AbilityVector[] _route;
                private VoxelAddress _oreAddress;
                private Vector3 _orePosition;
                private int _stepIndex;
                private double _elapsed;
                private double _nextHit;
                private double _stepDeadline;
                private MoveToBehavior _move;
                private VoxelPlay4ExcavationQuery _query;
                /// <summary>
                /// Invalid until an ore drop is identified.
                /// </summary>
                private EntityId _oreDrop = EntityId.Invalid;

                public ExcavationGoal(OfflineAgentSession session, VoxelPlay4AgentMotor motor, ContentHandle oreHandle, ContentKey oreVoxelKey, ContentHandle toolHandle, ContentKey requiredToolKey, int maxDescentSteps)
                {
                    _session = session; _motor = motor; _oreHandle = oreHandle; _oreVoxelKey = oreVoxelKey; _toolHandle = toolHandle; _requiredToolKey = requiredToolKey; _maxDescentSteps = maxDescentSteps;
                }

                /// <summary>
                /// Collects every voxel holding the ore within a box around the agent, sorts them
                /// nearest first, and returns the first one whose own surroundings and every
                /// planned route point can be read. Returns false if none qualifies.
                /// </summary>
                private bool FindDescentRoute(out AbilityVector[] bestRoute, out VoxelAddress bestOreAddress, out Vector3 bestOrePos)
                {
                    bestRoute = null; bestOreAddress = default(VoxelAddress); bestOrePos = default(Vector3);
                    VoxelPlayEnvironment env = _session._root.environment;
                    AbilityVector origin;
                    if (env == null || !_session.TryGetOrigin(out origin)) return false;

                    List<VoxelChunk> chunks = new List<VoxelChunk>();
                    // The box is built from the agent origin and (320, 256, 320), and the Anyone
                    // filter includes chunks whatever their modified state.
                    env.GetChunks(new Boundsd(new Vector3d(origin.X, origin.Y, origin.Z), new Vector3d(320.0f, 256.0f, 320.0f)), chunks, ChunkModifiedFilter.Anyone);

                    Vector3 originPos = new Vector3((float)origin.X, (float)origin.Y, (float)origin.Z);
                    var candidates = new List<(VoxelAddress addr, Vector3 pos, float dist, int index)>();

                    foreach (var chunk in chunks)
                    {
                        // Unpopulated chunks or chunks without a voxel array are skipped instead
                        // of failing the search.
                        if (chunk == null || !chunk.isPopulated || chunk.voxels == null) continue;
                        for (int i = 0; i < chunk.voxels.Length; i++)
                        {
                            VoxelAddress addr;
                            // A voxel counts only if it has content, maps to an address, and
                            // reading that address through the root returns the ore handle.
                            if (chunk.voxels[i].hasContent && _session._root.TryGetAddress(chunk, i, out addr) && _session._root.VoxelCallers.TryRead(addr, out VoxelValue val) && val.Content == _oreHandle)
                            {
                                Vector3 pos = (Vector3)env.GetVoxelPosition(chunk, i);
                                // The running count is stored as a tiebreak index that preserves
                                // discovery order.
                                candidates.Add((addr, pos, Vector3.Distance(pos, originPos), candidates.Count));
                            }
                        }
                    }

                    // List.Sort is not stable, so equal distances fall back to the index. Two ores
                    // both 4.0 away with indices 3 and 7 always try 3 first.
                    candidates.Sort((a, b) => { int cmp = a.dist.CompareTo(b.dist); if (cmp == 0) return a.index.CompareTo(b.index); return cmp; });

                    foreach (var candidate in candidates)
                    {
                        // Skips an ore whose 5×5×5 surroundings are not fully loaded and readable.
                        if (!IsNeighborhoodReadable(env, candidate.pos)) continue;
                        AbilityVector[] candidateRoute;

                        bool hasRoute = _query.TryPlanDescent(new AbilityVector(candidate.pos.x, candidate.pos.y, candidate.pos.z), _motor.agentHeight, _maxDescentSteps, out candidateRoute);
                        // A route needs at least two points; a single-point or null route is
                        // treated as no route.
                        if (hasRoute && candidateRoute != null && candidateRoute.Length > 1)
                        {
                            bool routeReadable = true;
                            // Every waypoint must also have a readable neighbourhood; one bad
                            // waypoint rejects the whole candidate.
                            for (int i = 0; i < candidateRoute.Length; i++)
                            {
                                Vector3 stepTarget = new Vector3((float)candidateRoute[i].X, (float)candidateRoute[i].Y, (float)candidateRoute[i].Z);
                                if (!IsNeighborhoodReadable(env, stepTarget)) { routeReadable = false; break; }
                            }
                            
                            if (routeReadable)
                            {
                                bestRoute = candidateRoute;
                                bestOreAddress = candidate.addr;
                                bestOrePos = candidate.pos;
                                return true;
                            }
                        }
                    }
                    return false;
                }

                /// <summary>
                /// Checks all 125 positions at offsets −2..2 on each axis. The first position that
                /// is outside any chunk, in an unpopulated chunk, unaddressable or unreadable makes
                /// the result false.
                /// </summary>
                private bool IsNeighborhoodReadable(VoxelPlayEnvironment env, Vector3 pos)
                {
                    for (int x = -2; x <= 2; x++)
                    {
                        for (int y = -2; y <= 2; y++)
                        {
                            for (int z = -2; z <= 2; z++)
                            {
                                Vector3 p = pos + new Vector3(x, y, z);
                                VoxelChunk chunk; int idx;
                                VoxelAddress addr;
                                if (!env.GetVoxelIndex(p, out chunk, out idx, false) || chunk == null || !chunk.isPopulated || !_session._root.TryGetAddress(chunk, idx, out addr) || !_session._root.VoxelCallers.TryRead(addr, out VoxelValue val))
                                    return false;
                            }
                        }
                    }
                    return true;
                }

                private void PickupNearbyDrops(string stage)
                {
                    // Tries every drop in the store. TryPickup's 1.5-unit range and 0.35 s age
                    // checks decide which actually succeed.
                    var drops = _session._root._drops.CaptureAll();
                    foreach (var drop in drops)
                    {
                        var p = _session.TryPickup(drop.Entity);
                        if (p.IsAccepted)
                        {
                            // Counts and logs each accepted pickup with the caller's stage label.
                            _session.ExcavationDropCount++;
                            UnityEngine.Debug.Log("NATIVE_AGENT_PICKUP stage=" + stage + " drop=" + drop.Entity.ToString() + " item=" + drop.Stack.Item.ToString());
                        }
                    }
                }

                /// <summary>
                /// Same rule as MeleeGoal's: only the first hotbar slot holding the item is tried.
                /// </summary>
                private bool EnsureHotbarItem(ContentHandle item)
                {
                    if (!_session.TryGetInventory(out var inventory)) return false;
                    for (int i = 0; i < inventory.HotbarSlotCount; i++)
                        if (inventory.GetSlot(i).Item == item)
                            return inventory.SelectedHotbarSlot == i || _session.TrySelectHotbar(i).IsAccepted;
                    return false;
                }
                private void Cancel() { _move?.Reset(); _move = null; }
                /// <summary>
                /// Returns to Init and clears route, timers, step index and drop, so the next tick
                /// searches again. The ore address and position are overwritten by the next search.
                /// </summary>
                public override void Reset() { Cancel(); _phase = Phase.Init; _elapsed = 0; _nextHit = 0; _stepIndex = 0; _stepDeadline = 0; _route = null; _oreDrop = EntityId.Invalid; base.Reset(); }
            }

            private sealed partial class RecipeGoal : BehaviorNode
            {
                private readonly OfflineAgentSession _session; private readonly VoxelPlay4AgentMotor _motor; private readonly ResolvedCraftingRecipeDefinition _recipe; private readonly ContentKey _key; private readonly long _requiredQuantity; private readonly ContentHandle[] _ancestors; private BehaviorNode _child; private bool _harvesting; private ContentHandle _ingredient; private long _before; private double _elapsed;
                /// <summary>
                /// The ancestor chain is extended with this recipe's result item, so nested goals
                /// receive the chain including this one.
                /// </summary>
                public RecipeGoal(OfflineAgentSession session, VoxelPlay4AgentMotor motor, ResolvedCraftingRecipeDefinition recipe, ContentKey key, long requiredQuantity, ContentHandle[] ancestors) { _session = session; _motor = motor; _recipe = recipe; _key = key; _requiredQuantity = requiredQuantity; _ancestors = AppendHandle(ancestors, recipe.ResultItem); }
            }
            /// <summary>
            /// Throws ArgumentException unless the motor belongs to this session and the key
            /// resolves to a recipe in the active pack. The top goal asks for quantity 1 with an
            /// empty ancestor chain.
            /// </summary>
            public BehaviorNode ComposeRecipe(IxdeZa.Integrations.VoxelPlay4.VoxelPlay4AgentMotor motor, ContentKey recipeKey)
            {
                ContentHandle recipeHandle; ResolvedCraftingRecipeDefinition recipe;
                if (motor == null || !OwnsMotor(motor) || !recipeKey.IsValid || !_root._content.TryResolve(recipeKey, out recipeHandle) || !_root._activePack.TryGetCraftingRecipe(recipeHandle, out recipe)) throw new ArgumentException("Own motor and active declared recipe required.");
                return new RecipeGoal(this, motor, recipe, recipeKey, 1, Array.Empty<ContentHandle>());
            }
            /// <summary>
            /// Sums quantities over all slots holding the item into a long. Stacks of 3 and 5 give
            /// 8, and no match gives 0.
            /// </summary>
            private static long ItemQuantity(InventorySnapshot inventory, ContentHandle item)
            { long quantity = 0; IReadOnlyList<ItemStack> slots = inventory.Slots; for (int i = 0; i < slots.Count; i++) if (slots[i].Item == item) quantity += slots[i].Quantity; return quantity; }
        }
    }
}
