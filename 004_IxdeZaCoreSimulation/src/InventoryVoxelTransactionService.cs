/*
 * Coordinates edits that must change voxels, actor inventories, dropped items and chunk revisions
 * together, so an accepted result reflects every part of the edit. Each public mutation enters a
 * ChunkRevisionStore mutation scope and compares the caller's expected revisions with current
 * ones. It then takes either a transactional backend path (prepare, apply, commit revisions,
 * complete, restoring revisions and inventory on exceptions) or a direct commit that writes the
 * previous voxel back if its drop cannot spawn. Stair, wall and fence planners can expand one edit
 * into writes across several chunks with revision dependencies. Creative edits run as plan,
 * optional detached proposal, prepared mutation, Apply and Complete, rechecking state at each
 * step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Simulation
{
    /// <summary>
    /// Owns atomic actor–voxel state transitions.
    ///
    /// The owner must call each method from its single synchronous authority/main thread.
    /// Backend mutation is staged and reverted when subsequent state is rejected; therefore no
    /// accepted API result can represent a partial voxel/inventory/drop commit.
    /// </summary>
    public sealed partial class InventoryVoxelTransactionService
    {

        /// <summary>
        /// The backend's extra capabilities are found by type tests: ITransactionalVoxelBackend
        /// selects the prepare/apply paths, IMicroVoxelOccupancyBackend is needed for material
        /// recovery, and IVoxelPayloadProposalBackend is needed for detached Creative proposals.
        /// </summary>
        private readonly IVoxelBackend _backend;
        /// <summary>
        /// Serves two roles: per-chunk revision counters with a dirty flag, and the mutation gate
        /// that every public mutation enters before touching state.
        /// </summary>
        private readonly ChunkRevisionStore _chunkRevisions;
        private readonly InventoryStore _inventories;
        private readonly DroppedItemStore _drops;
        /// <summary>
        /// If this is an IBufferedEntityIdAllocator that is buffering, drop allocation can fail and
        /// the break is rejected as NotReady.
        /// </summary>
        private readonly IEntityIdAllocator _entities;
        private readonly FrozenItemBlockCatalog _bindings;
        private readonly FrozenItemCatalog _items;
        private readonly FrozenVoxelShapePlacementCatalog _shapes;
        private readonly FrozenVoxelFacingPlacementCatalog _facings;
        private readonly FrozenNaturalVoxelDropCatalog _naturalDrops;
        private readonly FrozenVoxelHarvestRequirementCatalog _harvestRequirements;
        /// <summary>
        /// When set, it validates the held item against the target for breaks and records accepted
        /// use time; the constructor refuses a mining authority without it.
        /// </summary>
        private readonly VoxelToolUseAuthority _toolUseAuthority;
        private readonly VoxelMiningAuthority _miningAuthority;
        /// <summary>
        /// A null delegate rejects every Creative edit, because planning and every later recheck
        /// treat a missing delegate as no grant.
        /// </summary>
        private readonly Func<EntityId, CreativeOperation, bool> _creativeAuthorization;
        private readonly FrozenMicroVoxelMaterialRecoveryCatalog _recoveryCatalog;
        /// <summary>
        /// When null, microvoxel recovery keeps no per-actor remainder: partial units below one
        /// full block are not carried into later breaks.
        /// </summary>
        private readonly MaterialRemainderStore _materialRemainders;

        /// <summary>
        /// Placement form of the Creative prepare step; the gesture chooses slab half, stair
        /// orientation and facing. On acceptance the prepared mutation holds the mutation scope
        /// entered here.
        /// </summary>
        public InventoryTransactionResult PrepareCreativePlacement(EntityId actor, VoxelAddress address, uint expectedChunkRevision, uint expectedInventoryRevision, VoxelPlacementGesture gesture, out PreparedCreativeVoxelMutation prepared) { return PrepareCreativeEdit(actor, address, expectedChunkRevision, expectedInventoryRevision, CreativeOperation.PlaceBlock, gesture, out prepared); }
        /// <summary>
        /// Break form of the Creative prepare step; it uses the default gesture, which matters only
        /// for placement.
        /// </summary>
        public InventoryTransactionResult PrepareCreativeBreak(EntityId actor, VoxelAddress address, uint expectedChunkRevision, uint expectedInventoryRevision, out PreparedCreativeVoxelMutation prepared) { return PrepareCreativeEdit(actor, address, expectedChunkRevision, expectedInventoryRevision, CreativeOperation.BreakBlock, VoxelPlacementGesture.Default, out prepared); }

        private InventoryTransactionResult PrepareCreativeEdit(EntityId actor, VoxelAddress address, uint expectedChunkRevision, uint expectedInventoryRevision, CreativeOperation operation, VoxelPlacementGesture gesture, out PreparedCreativeVoxelMutation prepared)
        {
            prepared = null;
            // Admission is disposed in finally only when no prepared mutation was produced, so on
            // every reject or exception the scope is released here, and on acceptance ownership
            // moves into the prepared object.
            ChunkRevisionStore.MutationScope admission = _chunkRevisions.EnterMutation(); if (!admission.IsEntered) return InventoryTransactionResult.Reject(InventoryTransactionStatus.NotReady, "Chunk mutations are reserved."); try { return PrepareCreativeEditCore(actor,address,expectedChunkRevision,expectedInventoryRevision,operation,gesture,admission,out prepared); } finally { if(prepared==null) admission.Dispose(); } }

        /// <summary>
        /// Plans first and stops on any rejection, so the backend is only asked to prepare a plan
        /// that passed all checks; the null argument marks this as a prepare without a detached
        /// proposal.
        /// </summary>
        private InventoryTransactionResult PrepareCreativeEditCore(EntityId actor, VoxelAddress address, uint expectedChunkRevision, uint expectedInventoryRevision, CreativeOperation operation, VoxelPlacementGesture gesture, ChunkRevisionStore.MutationScope admission, out PreparedCreativeVoxelMutation prepared)
        { prepared=null; var planResult=PlanCreativeEdit(actor,address,expectedChunkRevision,expectedInventoryRevision,operation,gesture,out var plan); if(!planResult.IsAccepted)return planResult; return PrepareCreativePlan(plan,admission,null,out prepared); }

        /// <summary>
        /// Performs every read-only Creative check and builds the write list without mutating
        /// anything. MatchesCurrentShapePlan reruns it with the same inputs and compares the writes
        /// element by element in order, so any change to which writes are produced, or their order,
        /// changes what counts as a matching plan.
        /// </summary>
        private InventoryTransactionResult PlanCreativeEdit(EntityId actor, VoxelAddress address, uint expectedChunkRevision, uint expectedInventoryRevision, CreativeOperation operation, VoxelPlacementGesture gesture, out CreativeVoxelPlan plan)
        {
            plan = null;
            if(!actor.IsValid || _creativeAuthorization==null || !_creativeAuthorization(actor,operation)) return InventoryTransactionResult.Reject(InventoryTransactionStatus.Invalid,"Creative building requires current authority grants for the live actor.");
            // The transactional backend is required here because PrepareCreativePlan casts the
            // backend to ITransactionalVoxelBackend without a further check.
            if(!_backend.IsReady || !(_backend is ITransactionalVoxelBackend)) return InventoryTransactionResult.Reject(InventoryTransactionStatus.NotReady,"Creative building requires a ready transactional voxel backend.");
            if(!_inventories.TryGetSnapshot(actor,out var before)) return InventoryTransactionResult.Reject(InventoryTransactionStatus.NotFound,"Actor inventory is unavailable.");
            // Both revisions must match exactly; a Conflict carries the current snapshot so the
            // caller can retry with fresh revisions.
            if(before.Revision!=expectedInventoryRevision || _chunkRevisions.GetRevision(address.Chunk)!=expectedChunkRevision) return InventoryTransactionResult.Reject(InventoryTransactionStatus.Conflict,"Creative edit revision mismatch.",before);
            if(!_backend.TryRead(address,out var previous)) return InventoryTransactionResult.Reject(InventoryTransactionStatus.BackendRejected,"Voxel address is unavailable.",before);
            IReadOnlyList<VoxelWrite> writes; IReadOnlyList<VoxelChunkRevisionDependency> dependencies=null; string shapeError;
            if(operation==CreativeOperation.PlaceBlock)
            {
                // The selected item is used only to find the voxel binding; no Creative step
                // removes it from the inventory.
                var selected=before.GetSlot(before.SelectedHotbarSlot);
                if(selected.IsEmpty || !_bindings.TryGetByItem(selected.Item,out var binding)) return InventoryTransactionResult.Reject(InventoryTransactionStatus.Invalid,"Selected item has no voxel binding.",before);
                if(_shapes!=null && _shapes.TryGetPlacement(binding.Voxel,out var shape)) { var shapePlan=PlanShapePlacement(address,before,shape,gesture,previous,out writes,out dependencies); if(!shapePlan.IsAccepted) return shapePlan; }
                else
                {
                    // Without a shape placement, placement needs an empty target; a facing catalog
                    // may swap the bound voxel for a directed variant chosen by yaw quarter turns.
                    if(!previous.IsEmpty) return InventoryTransactionResult.Reject(InventoryTransactionStatus.Conflict,"Cannot place into an occupied voxel.",before);
                    var prepared = binding.Voxel;
                    if(_facings != null && _facings.TryResolve(prepared,gesture.YawQuarterTurns,out var directed)) prepared = directed;
                    writes = new[] { new VoxelWrite(address,new VoxelValue(prepared)) };
                }
            }
            else
            {
                // Break checks run in order: empty target, tool-use authority, then harvest
                // requirement, where an empty hand fails any voxel that has a requirement.
                if(previous.IsEmpty) return InventoryTransactionResult.Reject(InventoryTransactionStatus.NoChange,"Cannot break an empty voxel.",before);
                var tool=before.GetSlot(before.SelectedHotbarSlot);
                if(_toolUseAuthority!=null && !_toolUseAuthority.TryValidate(actor,tool,address,previous.Content,out _,out var toolError)) return InventoryTransactionResult.Reject(InventoryTransactionStatus.Invalid,toolError,before);
                if(_harvestRequirements!=null && _harvestRequirements.TryGet(previous.Content,out var toolRequirement) && (tool.IsEmpty || !toolRequirement.Accepts(tool.Item))) return InventoryTransactionResult.Reject(InventoryTransactionStatus.Invalid,"The selected hotbar item does not satisfy this voxel's harvest tool requirement.",before);
                writes=new[]{new VoxelWrite(address,VoxelValue.Empty)};
                // For stairs, the removal planner's writes and chunk dependencies replace the
                // single empty write.
                if(_shapes!=null && _shapes.Graph.TryGetStair(previous.Content,out _,out var previousStair,out _,out _))
                {
                    if(!VoxelStairMutationPlanner.TryPlanRemoval(_backend,_chunkRevisions,_shapes.Layout,_shapes.Graph,address,out var removal,out shapeError)) return InventoryTransactionResult.Reject(InventoryTransactionStatus.Conflict,shapeError,before);
                    writes=removal.Writes; dependencies=removal.ChunkRevisions;
                }
            }
            // With a shape catalog, both placement and break pass through fence connection
            // planning, which may add writes and dependencies to the list.
            if(_shapes!=null){if(!VoxelFenceMutationPlanner.TryPlanConnectionsForChanges(_backend,_chunkRevisions,_shapes.Layout,_shapes.Graph,writes,dependencies,out var sync,out shapeError))return InventoryTransactionResult.Reject(InventoryTransactionStatus.Conflict,shapeError,before);writes=sync.Writes;dependencies=sync.ChunkRevisions;}
            // A plan that leaves nothing to write is reported as NoChange rather than prepared.
            if(writes.Count==0) return InventoryTransactionResult.Reject(InventoryTransactionStatus.NoChange,"Creative edit has no changed voxels.",before);
            // Confirms the target chunk and every dependency still carry their planned revisions
            // and that no written chunk is at uint.MaxValue.
            if(!ValidateShapeDependencies(address.Chunk,expectedChunkRevision,writes,dependencies,out shapeError)) return InventoryTransactionResult.Reject(InventoryTransactionStatus.Conflict,shapeError,before);
            plan=new CreativeVoxelPlan(actor,operation,address,expectedChunkRevision,before,previous,gesture,writes,dependencies);
            return InventoryTransactionResult.Accept(inventory:before);
        }

        /// <summary>
        /// Asks the backend to prepare the planned writes and wraps the native mutation with the
        /// plan, the admission scope and the optional proposal. The inventory is never changed
        /// here; the accepted result carries the pre-edit snapshot.
        /// </summary>
        private InventoryTransactionResult PrepareCreativePlan(CreativeVoxelPlan plan, ChunkRevisionStore.MutationScope admission, DetachedCreativeVoxelProposal proposal, out PreparedCreativeVoxelMutation prepared)
        {
            prepared=null;
            var transaction=(ITransactionalVoxelBackend)_backend;
            var before=plan.Inventory; var writes=plan.Writes;
            var prepare=transaction.TryPrepare(writes,out var nativePrepared);
            if(!prepare.IsSuccess) return BackendRejected(prepare,before);
            if(nativePrepared==null) throw new InvalidOperationException("A successful voxel preparation returned no mutation.");
            // If building the wrapper throws, the native mutation is disposed before rethrowing,
            // so it is not left without an owner.
            try { prepared=new PreparedCreativeVoxelMutation(this,nativePrepared,plan.Actor,plan.Operation,plan.Address,plan.ExpectedChunkRevision,before,plan.PreviousValue,writes,plan.Dependencies,admission,proposal); }
            catch { nativePrepared.Dispose(); throw; }
            return InventoryTransactionResult.Accept(inventory:before);
        }

        public InventoryTransactionResult TryCaptureCreativePlacementProposal(EntityId actor, VoxelAddress address, uint expectedChunkRevision, uint expectedInventoryRevision, VoxelPlacementGesture gesture, out DetachedCreativeVoxelProposal proposal)
        { return TryCaptureCreativeProposal(actor, address, expectedChunkRevision, expectedInventoryRevision, CreativeOperation.PlaceBlock, gesture, out proposal); }

        public InventoryTransactionResult TryCaptureCreativeBreakProposal(EntityId actor, VoxelAddress address, uint expectedChunkRevision, uint expectedInventoryRevision, out DetachedCreativeVoxelProposal proposal)
        { return TryCaptureCreativeProposal(actor, address, expectedChunkRevision, expectedInventoryRevision, CreativeOperation.BreakBlock, VoxelPlacementGesture.Default, out proposal); }

        /// <summary>
        /// Plans and captures backend payloads inside a mutation scope that is released when this
        /// method returns, so the proposal holds no admission; PrepareCreativeProposal enters a
        /// fresh scope later.
        /// </summary>
        private InventoryTransactionResult TryCaptureCreativeProposal(EntityId actor, VoxelAddress address, uint expectedChunkRevision, uint expectedInventoryRevision, CreativeOperation operation, VoxelPlacementGesture gesture, out DetachedCreativeVoxelProposal proposal)
        {
            proposal=null;
            using (ChunkRevisionStore.MutationScope guard=_chunkRevisions.EnterMutation())
            {
                if(!guard.IsEntered) return InventoryTransactionResult.Reject(InventoryTransactionStatus.NotReady,"Chunk mutations are reserved.");
                if(!(_backend is IVoxelPayloadProposalBackend backend)) return InventoryTransactionResult.Reject(InventoryTransactionStatus.NotReady,"The voxel backend does not support detached proposals.");
                var planned=PlanCreativeEdit(actor,address,expectedChunkRevision,expectedInventoryRevision,operation,gesture,out var plan);
                if(!planned.IsAccepted)return planned;
                var revisions=new Dictionary<ChunkCoord,uint>();
                // Records the current revision of each distinct chunk written; these become the
                // revisions the proposal expects to still find later.
                for(int i=0;i<plan.Writes.Count;i++){var chunk=plan.Writes[i].Address.Chunk;if(!revisions.ContainsKey(chunk))revisions.Add(chunk,_chunkRevisions.GetRevision(chunk));}
                var payloadResult=backend.TryCaptureProposed(plan.Writes,out var chunks);
                if(!payloadResult.IsSuccess)return BackendRejected(payloadResult,plan.Inventory);
                // Accepts the payloads only if there is exactly one per changed chunk. Example:
                // writes in chunks A and B give revisions {A, B}; payloads [A, A] match the count
                // of two, but adding A a second time to expected fails, so the proposal is
                // rejected.
                var expected=new HashSet<ChunkCoord>();bool exact=chunks!=null&&chunks.Count==revisions.Count;
                if(exact)for(int i=0;i<chunks.Count;i++){var item=chunks[i];if(item==null||!revisions.ContainsKey(item.Chunk)||!expected.Add(item.Chunk)){exact=false;break;}}
                if(!exact)return InventoryTransactionResult.Reject(InventoryTransactionStatus.BackendRejected,"The backend proposal must cover each changed chunk exactly once.",plan.Inventory);
                // The new proposal is validated once before it is handed out; Validate takes and
                // releases the in-use flag itself.
                var detached=new DetachedCreativeVoxelProposal(this,plan,chunks,revisions);var validated=detached.Validate();if(!validated.IsAccepted)return validated;proposal=detached;return InventoryTransactionResult.Accept(inventory:plan.Inventory);
            }
        }

        /// <summary>
        /// Null throws; a proposal from another service instance is Invalid; a proposal already in
        /// use or consumed is a Conflict. The in-use flag is released in finally whatever the
        /// outcome.
        /// </summary>
        public InventoryTransactionResult PrepareCreativeProposal(DetachedCreativeVoxelProposal proposal, out PreparedCreativeVoxelMutation prepared)
        {
            prepared=null; if(proposal==null) throw new ArgumentNullException(nameof(proposal));
            if(!ReferenceEquals(proposal.Owner,this)) return InventoryTransactionResult.Reject(InventoryTransactionStatus.Invalid,"The Creative proposal belongs to another transaction authority.");
            if(!proposal.TryEnterUse())return InventoryTransactionResult.Reject(InventoryTransactionStatus.Conflict,"The Creative proposal is already in use or consumed.",proposal.Inventory);
            try { return PrepareCreativeProposalCore(proposal,out prepared); } finally { proposal.ExitUse(); }
        }

        private InventoryTransactionResult PrepareCreativeProposalCore(DetachedCreativeVoxelProposal proposal, out PreparedCreativeVoxelMutation prepared)
        {
            prepared=null; ChunkRevisionStore.MutationScope admission=_chunkRevisions.EnterMutation();
            if(!admission.IsEntered) return InventoryTransactionResult.Reject(InventoryTransactionStatus.NotReady,"Chunk mutations are reserved.");
            var consumedPrepared=false; bool committed=false;
            // consumedPrepared records whether a prepared mutation took ownership of the admission
            // scope. After preparing, the plan is rechecked because state may change during
            // backend preparation; only after that does the proposal become consumed. If anything
            // fails before committed is set, the prepared mutation is disposed and the out value
            // cleared; admission is disposed here only when no prepared mutation took it.
            try { var validated=proposal.ValidateWhileOwned();if(!validated.IsAccepted)return validated; var prepareResult=PrepareCreativePlan(proposal.Plan,admission,proposal,out prepared); consumedPrepared=prepared!=null; if(!prepareResult.IsAccepted)return prepareResult; if(!proposal.HasCurrentPlan())return InventoryTransactionResult.Reject(InventoryTransactionStatus.Conflict,"Creative state changed while preparing the proposal.",proposal.Inventory); proposal.Consume(); committed=true; return prepareResult; } finally { if(!committed&&prepared!=null){prepared.Dispose();prepared=null;} if(!consumedPrepared)admission.Dispose(); }
        }

        /// <summary>
        /// Optional dropless break policy. When null, breaks keep their normal drops.
        /// </summary>
        public DroplessBreakPolicy DroplessBreak { get; set; }

        /// <summary>
        /// True when breaking this voxel would produce any drop — a shape drop, a material
        /// recovery, a natural drop or an item binding.
        /// </summary>
        public bool HasBreakDrop(ContentHandle voxel)
        {
            // Checks the same sources, in the same order, that BreakVoxelCore uses to choose a
            // drop: shape drop, material recovery, natural drop, then item binding. An invalid
            // handle has no drop.
            if(!voxel.IsValid) return false;
            if(_shapes!=null && _shapes.TryGetDrop(voxel,out _)) return true;
            if(_recoveryCatalog!=null && _recoveryCatalog.TryGet(voxel,out _)) return true;
            if(_naturalDrops!=null && _naturalDrops.TryGet(voxel,out _)) return true;
            return _bindings.TryGetByVoxel(voxel,out _);
        }

        /// <summary>Whether a harvest requirement rejects the held item for this voxel.</summary>
        private bool HarvestToolRefuses(ContentHandle voxel, ItemStack selected)
        {
            // False when there is no requirement catalog or no requirement for this voxel; with a
            // requirement, an empty hand or an item the requirement does not accept is refused.
            return _harvestRequirements!=null&&_harvestRequirements.TryGet(voxel,out var requirement)
                &&(selected.IsEmpty||!requirement.Accepts(selected.Item));
        }

        /// <summary>Removes the voxel without producing a drop.</summary>
        private InventoryTransactionResult BreakWithoutDrop(VoxelAddress address,uint currentRevision,VoxelValue current)
        {
            // Voxels the policy marks as never breaking are refused even in dropless mode.
            if(DroplessBreak!=null&&DroplessBreak.NeverBreaks(current.Content))
                return InventoryTransactionResult.Reject(InventoryTransactionStatus.Invalid,"This voxel cannot be broken.");
            // A chunk already at uint.MaxValue is refused before any write, since committing would
            // need to advance its revision.
            if(currentRevision==uint.MaxValue)
                return InventoryTransactionResult.Reject(InventoryTransactionStatus.Invalid,"Chunk revision space is exhausted.");
            var write=new VoxelWrite(address,VoxelValue.Empty);
            if(_backend is ITransactionalVoxelBackend transaction)
            {
                var prepare=transaction.TryPrepare(new[] { write },out var prepared);
                if(!prepare.IsSuccess) return BackendRejected(prepare);
                if(prepared==null) throw new InvalidOperationException("A successful voxel preparation returned no mutation.");
                using (prepared)
                {
                    var applied=prepared.Apply();
                    if(!applied.IsSuccess) return BackendRejected(applied);
                    // The dirty flag is read before CommitAccepted so that, if building the result
                    // or Complete throws, the revision and dirty state can be put back exactly as
                    // they were.
                    var wasDirty=_chunkRevisions.IsDirty(address.Chunk); var recordedRev=false;
                    try { var r=_chunkRevisions.CommitAccepted(address.Chunk); recordedRev=true;
                           var ok=InventoryTransactionResult.Accept(new VoxelDelta(address.Chunk,currentRevision,r,new[]{write}));
                           prepared.Complete(); return ok; }
                    catch { if(recordedRev)_chunkRevisions.RestoreRevision(address.Chunk,currentRevision,wasDirty); throw; }
                }
            }
            // Without a transactional backend the write is committed directly and the revision
            // advanced only after the backend accepts it.
            var commit=_backend.Commit(address.Chunk,new[] { write });
            if(!commit.IsSuccess) return BackendRejected(commit);
            var rev=_chunkRevisions.CommitAccepted(address.Chunk);
            return InventoryTransactionResult.Accept(new VoxelDelta(address.Chunk,currentRevision,rev,new[]{write}));
        }

        /// <summary>
        /// Convenience form that derives the item catalog from the bindings and leaves every
        /// optional catalog and authority unset.
        /// </summary>
        public InventoryVoxelTransactionService(
            IVoxelBackend backend,
            ChunkRevisionStore chunkRevisions,
            InventoryStore inventories,
            DroppedItemStore drops,
            IEntityIdAllocator entities,
            FrozenItemBlockCatalog bindings) : this(
            backend,chunkRevisions,inventories,drops,entities,bindings,FrozenItemCatalog.FromValidatedBindings(bindings))
        {
        }

        /// <summary>
        /// Leaves shapes, natural drops, harvest requirements, tool use, Creative grants, mining,
        /// recovery, remainders and facings all null, so only plain binding-based placement and
        /// breaks are available.
        /// </summary>
        public InventoryVoxelTransactionService(
            IVoxelBackend backend,
            ChunkRevisionStore chunkRevisions,
            InventoryStore inventories,
            DroppedItemStore drops,
            IEntityIdAllocator entities,
            FrozenItemBlockCatalog bindings,
            FrozenItemCatalog items) : this(
            backend,chunkRevisions,inventories,drops,entities,bindings,items,null,null,null,null,null,null,null,null,null)
        {
        }

        /// <summary>
        /// Required stores and catalogs throw ArgumentNullException when null; every later
        /// parameter is optional and null disables that feature.
        /// </summary>
        public InventoryVoxelTransactionService(
            IVoxelBackend backend,
            ChunkRevisionStore chunkRevisions,
            InventoryStore inventories,
            DroppedItemStore drops,
            IEntityIdAllocator entities,
            FrozenItemBlockCatalog bindings,
            FrozenItemCatalog items,
            FrozenVoxelShapePlacementCatalog shapes,
            FrozenNaturalVoxelDropCatalog naturalDrops = null,
            FrozenVoxelHarvestRequirementCatalog harvestRequirements = null,
            VoxelToolUseAuthority toolUseAuthority = null,
            Func<EntityId,CreativeOperation,bool> creativeAuthorization = null,
            VoxelMiningAuthority miningAuthority = null,
            FrozenMicroVoxelMaterialRecoveryCatalog recoveryCatalog = null,
            MaterialRemainderStore materialRemainders = null,
            FrozenVoxelFacingPlacementCatalog facings = null)
        {
            _facings=facings;
            _backend = backend ?? throw new ArgumentNullException(nameof(backend));
            _chunkRevisions = chunkRevisions ?? throw new ArgumentNullException(nameof(chunkRevisions));
            _inventories = inventories ?? throw new ArgumentNullException(nameof(inventories));
            _drops = drops ?? throw new ArgumentNullException(nameof(drops));
            _entities = entities ?? throw new ArgumentNullException(nameof(entities));
            _bindings = bindings ?? throw new ArgumentNullException(nameof(bindings));
            _items = items ?? throw new ArgumentNullException(nameof(items));
            _shapes=shapes;
            _naturalDrops=naturalDrops;
            _harvestRequirements=harvestRequirements;
            _toolUseAuthority=toolUseAuthority;
            // BreakVoxel calls the tool authority's RecordAccepted inside the mining branch
            // without a null check, so mining without tool validation is refused here.
            _miningAuthority=miningAuthority; if(miningAuthority!=null&&toolUseAuthority==null)throw new ArgumentException("Mining requires tool validation.");
            _creativeAuthorization=creativeAuthorization;
            _recoveryCatalog=recoveryCatalog;
            _materialRemainders=materialRemainders;
            // Throws if a block-bound item is missing from the item catalog or disagrees on
            // maximum stack.
            ValidateCatalogAgreement(_bindings, _items);
        }

        /// <summary>Frozen microvoxel recovery catalog (may be null).</summary>
        public FrozenMicroVoxelMaterialRecoveryCatalog RecoveryCatalog => _recoveryCatalog;

        /// <summary>Material remainder authority (may be null).</summary>
        public MaterialRemainderStore MaterialRemainders => _materialRemainders;

        /// <summary>
        /// General actor-driven break. The transaction owns held-item binding resolution,
        /// exact durability mutation and chunk commit; presentation supplies no item bindings.
        /// </summary>
        public InventoryTransactionResult BreakVoxel(EntityId actor,VoxelAddress address,uint expectedChunkRevision,uint expectedInventoryRevision,int expectedSelectedHotbarSlot)
        {
            // Checks run in order: gate admission, actor, inventory snapshot, then the exact
            // inventory revision and selected slot. Matching the slot as well as the revision ties
            // the break to the tool the caller believed was held.
            using(ChunkRevisionStore.MutationScope gate=_chunkRevisions.EnterMutation()) { if(!gate.IsEntered) return InventoryTransactionResult.Reject(InventoryTransactionStatus.NotReady,"Chunk mutations are reserved."); if(!actor.IsValid)return InventoryTransactionResult.Reject(InventoryTransactionStatus.Invalid,"Actor is invalid.");
            if(!_inventories.TryGetSnapshot(actor,out var before))return InventoryTransactionResult.Reject(InventoryTransactionStatus.NotFound,"Actor inventory is unavailable.");
            if(before.Revision!=expectedInventoryRevision || before.SelectedHotbarSlot!=expectedSelectedHotbarSlot)return InventoryTransactionResult.Reject(InventoryTransactionStatus.Conflict,"Inventory revision or selected hotbar slot mismatch.",before);
            // Stays default (invalid) when no tool authority is set; since mining requires a tool
            // authority, the target is always read whenever mining is configured.
            ContentHandle target = default;
            if(_toolUseAuthority!=null)
            {
                if(!_backend.IsReady)return InventoryTransactionResult.Reject(InventoryTransactionStatus.NotReady,"Voxel backend is not ready.");
                // The chunk revision is only checked here when the tool authority is set;
                // otherwise BreakVoxelCore performs the same check.
                if(_chunkRevisions.GetRevision(address.Chunk)!=expectedChunkRevision)return InventoryTransactionResult.Reject(InventoryTransactionStatus.Conflict,"Voxel revision mismatch.",before);
                if(!_backend.TryRead(address,out var current))return InventoryTransactionResult.Reject(InventoryTransactionStatus.BackendRejected,"Voxel address is unavailable.",before);
                target=current.Content;
            }
            // seconds comes from validation and is recorded only on progress or a committed break.
            // Without mining, zero is passed for interval and hand range.
            double seconds=0; if(_toolUseAuthority!=null&&!_toolUseAuthority.TryValidate(actor,before.GetSlot(before.SelectedHotbarSlot),address,target,out seconds,out var toolError,_miningAuthority?.Interval??0d,_miningAuthority?.HandRange??0d))return InventoryTransactionResult.Reject(InventoryTransactionStatus.Invalid,toolError,before);
            // Mining progress is an opt-in authority: without a configured mining service the
            // break applies immediately.
            var droplessApplied=false;
            if(_miningAuthority!=null)
            {
                // An invalid handle is what the backend read gives for an empty voxel, reported as
                // NoChange rather than progress.
                if(!target.IsValid) return InventoryTransactionResult.Reject(InventoryTransactionStatus.NoChange,"Cannot mine an empty voxel.");
                if(DroplessBreak!=null && DroplessBreak.NeverBreaks(target))
                    return InventoryTransactionResult.Reject(InventoryTransactionStatus.Invalid,"This voxel cannot be broken.");
                var selectedTool=before.GetSlot(before.SelectedHotbarSlot);
                // Dropless mode is chosen either when the held item fails the harvest requirement
                // and a policy exists, or when a policy exists and the voxel has no drop source at
                // all.
                if(HarvestToolRefuses(target,selectedTool))
                {
                    // In dropless mode a refused harvest tool breaks the voxel without a drop
                    // instead of failing.
                    if(DroplessBreak==null)return InventoryTransactionResult.Reject(InventoryTransactionStatus.Invalid,"Selected item cannot harvest this voxel.");
                    droplessApplied=true;
                }
                else if(DroplessBreak!=null && !HasBreakDrop(target)) droplessApplied=true;
                // droplessApplied can only be true when DroplessBreak is non-null, so its
                // DurabilityScale is read only then; otherwise the scale is 1.
                if(!_miningAuthority.TryPreview(address,target,expectedChunkRevision,selectedTool.Item,out var accumulated,out var required,out var progressError,droplessApplied?DroplessBreak.DurabilityScale:1))return InventoryTransactionResult.Reject(InventoryTransactionStatus.Invalid,progressError);
                // Until enough progress accumulates, only the hit and tool time are recorded and
                // the voxel is untouched. Progress is accumulated*100/required computed in long,
                // floored at 1: accumulated 3 of 10 gives 30, 1 of 1000 gives 0 and reports 1.
                // Since accumulated is below required, the value stays below 100.
                if(accumulated<required) { _miningAuthority.RecordHit(address,target,expectedChunkRevision,accumulated); _toolUseAuthority.RecordAccepted(actor,seconds); return InventoryTransactionResult.Progress(Math.Max(1,checked((int)((long)accumulated*100/required)))); }
            }
            // The dropless flag decides the path BreakVoxelCore takes before any drop source is
            // consulted.
            var r=BreakVoxelCore(actor,address,expectedChunkRevision,droplessApplied);
            // Progress is removed only after the complete voxel/item/chunk transaction
            // has committed.  Failed, preview or progress-only outcomes retain it.
            if(r.IsAccepted)_miningAuthority?.Remove(address); if(r.IsAccepted)_toolUseAuthority?.RecordAccepted(actor,seconds); return r; }}

        /// <summary>Breaks without tool or mining validation.</summary>
        public InventoryTransactionResult BreakVoxel(EntityId actor,VoxelAddress address,uint expectedChunkRevision)
        { return BreakVoxelCore(actor,address,expectedChunkRevision,false); }

        /// <summary>
        /// Picks one break path in priority order: dropless, harvest check, shape drop, material
        /// recovery, natural drop, missing binding, connected binding, transactional binding, then
        /// direct commit. The first matching source decides the drop; later sources are not
        /// consulted.
        /// </summary>
        private InventoryTransactionResult BreakVoxelCore(EntityId actor,VoxelAddress address,uint expectedChunkRevision,bool withoutDrop)
        {
            using var guard=_chunkRevisions.EnterMutation(); if(!guard.IsEntered) return InventoryTransactionResult.Reject(InventoryTransactionStatus.NotReady,"Chunk mutations are reserved.");
            // Actor-less, global-position breaking is not a transaction API.
            if(!actor.IsValid) return InventoryTransactionResult.Reject(InventoryTransactionStatus.Invalid,"Actor is invalid.");
            if(!_backend.IsReady) return InventoryTransactionResult.Reject(InventoryTransactionStatus.NotReady,"Voxel backend is not ready.");
            // The rejection message reports both the expected and the current revision.
            var revision=_chunkRevisions.GetRevision(address.Chunk); if(revision!=expectedChunkRevision) return InventoryTransactionResult.Reject(InventoryTransactionStatus.Conflict,$"Expected chunk revision {expectedChunkRevision}, current revision is {revision}.");
            if(!_backend.TryRead(address,out var current)) return InventoryTransactionResult.Reject(InventoryTransactionStatus.BackendRejected,"Voxel address is unavailable.");
            if(current.IsEmpty) return InventoryTransactionResult.Reject(InventoryTransactionStatus.NoChange,"Cannot break an empty voxel.");
            // Dropless mode wins over every item path below.
            if(withoutDrop)return BreakWithoutDrop(address,revision,current);
            // A harvest requirement refuses a wrong held tool.
            if(_harvestRequirements!=null && _harvestRequirements.TryGet(current.Content,out var breakRequirement))
            { if(!_inventories.TryGetSnapshot(actor,out var probe))return InventoryTransactionResult.Reject(InventoryTransactionStatus.NotFound,"Actor inventory is unavailable.");
              var selectedTool=probe.GetSlot(probe.SelectedHotbarSlot);
              if(selectedTool.IsEmpty||!breakRequirement.Accepts(selectedTool.Item))return InventoryTransactionResult.Reject(InventoryTransactionStatus.Invalid,"The selected hotbar item does not satisfy this voxel's harvest tool requirement."); }
            // Shape breaks touch several voxels and can span chunks, so they are refused on a
            // non-transactional backend.
            if(_shapes!=null && _shapes.TryGetDrop(current.Content,out var shapeDrop)) { if(_backend is not ITransactionalVoxelBackend shapeBackend)return InventoryTransactionResult.Reject(InventoryTransactionStatus.BackendRejected,"Shape edits require a transactional voxel backend.");
                IReadOnlyList<VoxelWrite> writes=null; IReadOnlyList<VoxelChunkRevisionDependency> dependencies=null; string error;
                // Stair, wall and fence removals each come from their own planner; any other
                // shaped voxel is a single empty write, widened by a fence replacement plan if the
                // voxel affects fence connections.
                if(_shapes.Graph.TryGetStair(current.Content,out _,out _,out _,out _))
                {
                    if(!VoxelStairMutationPlanner.TryPlanRemoval(_backend,_chunkRevisions,_shapes.Layout,_shapes.Graph,address,out var removal,out error))return InventoryTransactionResult.Reject(InventoryTransactionStatus.Conflict,error);
                    writes=removal.Writes;dependencies=removal.ChunkRevisions;
                }
                else if(_shapes.Graph.TryGetWall(current.Content,out _,out _))
                {
                    if(!VoxelWallMutationPlanner.TryPlanRemoval(_backend,_chunkRevisions,_shapes.Layout,_shapes.Graph,address,out var removal,out error))return InventoryTransactionResult.Reject(InventoryTransactionStatus.Conflict,error);
                    writes=removal.Writes;dependencies=removal.ChunkRevisions;
                }
                else if(_shapes.Graph.TryGetFence(current.Content,out _,out _))
                {
                    if(!VoxelFenceMutationPlanner.TryPlanRemoval(_backend,_chunkRevisions,_shapes.Layout,_shapes.Graph,address,out var removal,out error))return InventoryTransactionResult.Reject(InventoryTransactionStatus.Conflict,error);
                    writes=removal.Writes;dependencies=removal.ChunkRevisions;
                }
                else
                {
                    writes=new[]{new VoxelWrite(address,VoxelValue.Empty)};
                    if(_shapes.Graph.AffectsFenceConnections(current.Content))
                    {
                        var replace=VoxelFenceMutationPlanner.TryPlanReplacement(_backend,_chunkRevisions,_shapes.Layout,_shapes.Graph,address,VoxelValue.Empty,out var replacement,out error);
                        if(!replace)return InventoryTransactionResult.Reject(InventoryTransactionStatus.Conflict,error);
                        writes=replacement.Writes;dependencies=replacement.ChunkRevisions;
                    }
                }
                // Fence connection planning runs on whatever write list was chosen, adding
                // neighbour updates and their dependencies.
                var fenceConnect=VoxelFenceMutationPlanner.TryPlanConnectionsForChanges(_backend,_chunkRevisions,_shapes.Layout,_shapes.Graph,writes,dependencies,out var fenceSync,out error);
                if(!fenceConnect)return InventoryTransactionResult.Reject(InventoryTransactionStatus.Conflict,error);
                writes=fenceSync.Writes;dependencies=fenceSync.ChunkRevisions;
                return BreakShapeTransactional(shapeBackend,address,revision,writes,dependencies,new ItemStack(shapeDrop.Item,shapeDrop.Quantity)); }
            // Recovery requires occupancy to be readable and between 1 and UnitsPerFullBlock
            // inclusive; zero occupancy is NoChange and a larger value is Invalid.
            if(_recoveryCatalog!=null&&_recoveryCatalog.TryGet(current.Content,out var recovery))
            {
                if(_backend is not IMicroVoxelOccupancyBackend occ)
                    return InventoryTransactionResult.Reject(InventoryTransactionStatus.BackendRejected,"Microvoxel material recovery requires an occupancy-capable backend.");
                if(!occ.TryReadOccupancy(address,out var occupied))
                    return InventoryTransactionResult.Reject(InventoryTransactionStatus.BackendRejected,"Voxel occupancy is unavailable.");
                if(occupied<=0)return InventoryTransactionResult.Reject(InventoryTransactionStatus.NoChange,"Cannot recover material from an empty voxel.");
                if(occupied>recovery.UnitsPerFullBlock)return InventoryTransactionResult.Reject(InventoryTransactionStatus.Invalid,"Voxel occupancy exceeds maximum capacity.");
                return BreakMicroVoxelMaterial(actor,address,revision,current,recovery,occupied);
            }
            // A natural-drop voxel that affects fence connections goes through the transactional
            // shape path with a fence replacement plan; otherwise it is broken by a single direct
            // commit in BreakNaturalVoxel.
            if(_naturalDrops!=null && _naturalDrops.TryGet(current.Content,out var naturalDrop)) { if(_shapes!=null && _shapes.Graph.AffectsFenceConnections(current.Content)) { if(_backend is not ITransactionalVoxelBackend naturalShapeBackend)return InventoryTransactionResult.Reject(InventoryTransactionStatus.BackendRejected,"Connected natural edits require a transactional voxel backend.");var replacement=VoxelFenceMutationPlanner.TryPlanReplacement(_backend,_chunkRevisions,_shapes.Layout,_shapes.Graph,address,VoxelValue.Empty,out var fencePlan,out var error);if(!replacement)return InventoryTransactionResult.Reject(InventoryTransactionStatus.Conflict,error);return BreakShapeTransactional(naturalShapeBackend,address,revision,fencePlan.Writes,fencePlan.ChunkRevisions,new ItemStack(naturalDrop.Item,naturalDrop.Quantity)); }return BreakNaturalVoxel(address,revision,current,naturalDrop); }
            if(!_bindings.TryGetByVoxel(current.Content,out var binding))
            {
                // Without any drop mapping, dropless mode removes the voxel with no drop.
                if(DroplessBreak!=null)return BreakWithoutDrop(address,revision,current);
                // Without a binding, natural drop or policy, the break is refused and nothing is
                // written.
                return InventoryTransactionResult.Reject(InventoryTransactionStatus.Invalid,$"Voxel handle {current.Content} has no item binding or natural drop mapping.");
            }
            // A bound voxel that affects fence connections also needs neighbour updates, so it
            // takes the transactional shape path with a drop of one bound item.
            if(_shapes!=null && _shapes.Graph.AffectsFenceConnections(current.Content)) { if(_backend is not ITransactionalVoxelBackend shapeOnlyBackend)return InventoryTransactionResult.Reject(InventoryTransactionStatus.BackendRejected,"Connected edits require a transactional voxel backend.");var replacement=VoxelFenceMutationPlanner.TryPlanReplacement(_backend,_chunkRevisions,_shapes.Layout,_shapes.Graph,address,VoxelValue.Empty,out var fencePlan,out var error);if(!replacement)return InventoryTransactionResult.Reject(InventoryTransactionStatus.Conflict,error);return BreakShapeTransactional(shapeOnlyBackend,address,revision,fencePlan.Writes,fencePlan.ChunkRevisions,new ItemStack(binding.Item,1));}
            if(_backend is ITransactionalVoxelBackend backend)return BreakVoxelTransactional(backend,address,revision,current,binding);
            // Obtain and reserve the drop entity before the first voxel mutation. Backends may
            // treat their own transactional failure as rethrown rollback-critical state; running
            // the native commit first would allow that infrastructure exception to bypass the
            // manual rollback below and leave a broken voxel without its earned item.
            if(!TryAllocateDrop(out var dropEntity))
                return InventoryTransactionResult.Reject(InventoryTransactionStatus.NotReady,"Drop creation is temporarily unavailable. Retry the interaction.");
            var write=new VoxelWrite(address,VoxelValue.Empty);
            var commitResult=_backend.Commit(address.Chunk,new[] { write });
            if(!commitResult.IsSuccess) return BackendRejected(commitResult);
            // The voxel is already committed; if spawning throws, the previous value is written
            // back and the original exception rethrown. If that restore is also rejected, an
            // InvalidOperationException is thrown instead.
            try { _drops.Spawn(dropEntity,new ItemStack(binding.Item,1),address); }
            catch { var restore=_backend.Commit(address.Chunk,new[] { new VoxelWrite(address,current) }); if(!restore.IsSuccess) throw new InvalidOperationException("Drop creation failed and voxel rollback was rejected."); throw; }
            // The chunk revision advances only after both the voxel write and the drop spawn
            // succeeded.
            var after=_chunkRevisions.CommitAccepted(address.Chunk);
            return InventoryTransactionResult.Accept(new VoxelDelta(address.Chunk,revision,after,new[]{write}),dropEntity);
        }

        /// <summary>
        /// Credits the inventory first and then removes the drop; if removal fails, the inventory
        /// is restored to the exact earlier snapshot, so a pickup never leaves both the item and
        /// the drop.
        /// </summary>
        public InventoryTransactionResult PickupDrop(EntityId actor,EntityId dropEntity,uint expectedDropRevision,uint expectedInventoryRevision)
        {
            using var guard=_chunkRevisions.EnterMutation(); if(!guard.IsEntered) return InventoryTransactionResult.Reject(InventoryTransactionStatus.NotReady,"Chunk mutations are reserved.");
            if(!actor.IsValid || !dropEntity.IsValid) return InventoryTransactionResult.Reject(InventoryTransactionStatus.Invalid,"Actor and drop entity must be valid.");
            if(!_drops.TryGet(dropEntity,out var drop)) return InventoryTransactionResult.Reject(InventoryTransactionStatus.NotFound,"Drop does not exist.");
            if(drop.Revision!=expectedDropRevision) return InventoryTransactionResult.Reject(InventoryTransactionStatus.Conflict,"Drop revision mismatch.");
            // The catalog supplies the maximum stack for adding to the inventory; a drop whose
            // item is not in the catalog cannot be picked up.
            if(!_items.TryGet(drop.Stack.Item,out var definition)) return InventoryTransactionResult.Reject(InventoryTransactionStatus.Invalid,"Dropped item is not declared in the item catalog.");
            if(!_inventories.TryGetSnapshot(actor,out var beforeInventory)) return InventoryTransactionResult.Reject(InventoryTransactionStatus.NotFound,"Actor inventory does not exist.");
            // A drop spawn prepared by another in-flight transaction blocks pickups until that
            // transaction finishes.
            if(_drops.HasPreparedSpawn) return InventoryTransactionResult.Reject(InventoryTransactionStatus.Conflict,"Drop state is participating in another prepared transaction.",beforeInventory);
            // The drop-set revision advances on removal. Check its bounded domain before the
            // inventory is credited with an item whose drop cannot then be removed.
            if(_drops.Revision==ulong.MaxValue) return InventoryTransactionResult.Reject(InventoryTransactionStatus.Invalid,"Drop-set revision space is exhausted.",beforeInventory);
            // If drop removal is rejected, restore the exact inventory snapshot.
            if(!_inventories.TryAdd(actor,expectedInventoryRevision,drop.Stack,definition.MaximumStack,out var inventory,out var inventoryError)) return InventoryRejected(inventoryError,beforeInventory);
            // A stale drop revision is a Conflict; any other removal error is reported as
            // NotFound.
            if(!_drops.TryRemove(dropEntity,expectedDropRevision,out _,out var dropError)) { _inventories.RestoreExact(beforeInventory); return InventoryTransactionResult.Reject(dropError==DroppedItemError.Stale ? InventoryTransactionStatus.Conflict : InventoryTransactionStatus.NotFound,"Drop changed before pickup committed.",beforeInventory); }
            return InventoryTransactionResult.Accept(inventory:inventory);
        }

        /// <summary>
        /// Only the inventory changes, but the mutation gate is still entered so selection cannot
        /// interleave with other gated edits.
        /// </summary>
        public InventoryTransactionResult SelectHotbar(EntityId actor,int slot,uint expectedInventoryRevision)
        {
            using var guard=_chunkRevisions.EnterMutation(); if(!guard.IsEntered) return InventoryTransactionResult.Reject(InventoryTransactionStatus.NotReady,"Chunk mutations are reserved.");
            if(!actor.IsValid) return InventoryTransactionResult.Reject(InventoryTransactionStatus.Invalid,"Actor is invalid.");
            if(!_inventories.TrySelectHotbar(actor,expectedInventoryRevision,slot,out var inventory,out var error)) return InventoryRejected(error,inventory);
            return InventoryTransactionResult.Accept(inventory:inventory);
        }

        /// <summary>Deposits an already-materialised yield, without creating a dropped entity
        /// or bypassing the inventory revision guard.</summary>
        public InventoryTransactionResult DepositYield(EntityId actor,ItemStack stack,ushort maximumStack,uint expectedInventoryRevision)
        {
            using var guard=_chunkRevisions.EnterMutation(); if(!guard.IsEntered) return InventoryTransactionResult.Reject(InventoryTransactionStatus.NotReady,"Chunk mutations are reserved.");
            if(!actor.IsValid) return InventoryTransactionResult.Reject(InventoryTransactionStatus.Invalid,"Actor is invalid.");
            if(stack.IsEmpty) return InventoryTransactionResult.Reject(InventoryTransactionStatus.Invalid,"Yield stack is empty.");
            if(!_inventories.TryGetSnapshot(actor,out var before)) return InventoryTransactionResult.Reject(InventoryTransactionStatus.NotFound,"Actor inventory does not exist.");
            if(!_inventories.TryAdd(actor,expectedInventoryRevision,stack,maximumStack,out var inventory,out var error))return InventoryRejected(error,before);
            return InventoryTransactionResult.Accept(inventory:inventory);
        }

        /// <summary>
        /// Uses the default gesture, which leaves slab half, stair orientation and facing at their
        /// defaults.
        /// </summary>
        public InventoryTransactionResult PlaceSelectedVoxel(EntityId actor,VoxelAddress address,uint expectedChunkRevision,uint expectedInventoryRevision)
        { return PlaceSelectedVoxel(actor,address,expectedChunkRevision,expectedInventoryRevision,VoxelPlacementGesture.Default); }

        /// <summary>
        /// Checks run in order: gate, actor, backend readiness, inventory revision, non-empty
        /// selection, binding, chunk revision and target read. Shape placements and connected
        /// voxels then require a transactional backend; a plain voxel uses it when present, else a
        /// direct commit.
        /// </summary>
        public InventoryTransactionResult PlaceSelectedVoxel(EntityId actor,VoxelAddress address,uint expectedChunkRevision,uint expectedInventoryRevision,VoxelPlacementGesture gesture)
        {
            using var guard=_chunkRevisions.EnterMutation(); if(!guard.IsEntered) return InventoryTransactionResult.Reject(InventoryTransactionStatus.NotReady,"Chunk mutations are reserved.");
            if(!actor.IsValid) return InventoryTransactionResult.Reject(InventoryTransactionStatus.Invalid,"Actor is invalid.");
            if(!_backend.IsReady) return InventoryTransactionResult.Reject(InventoryTransactionStatus.NotReady,"Voxel backend is not ready.");
            if(!_inventories.TryGetSnapshot(actor,out var before)) return InventoryTransactionResult.Reject(InventoryTransactionStatus.NotFound,"Actor inventory does not exist.");
            if(before.Revision!=expectedInventoryRevision) return InventoryTransactionResult.Reject(InventoryTransactionStatus.Conflict,"Inventory revision mismatch.",before);
            var selected=before.GetSlot(before.SelectedHotbarSlot);
            if(selected.IsEmpty) return InventoryTransactionResult.Reject(InventoryTransactionStatus.NoChange,"Selected hotbar slot is empty.",before);
            if(!_bindings.TryGetByItem(selected.Item,out var binding)) return InventoryTransactionResult.Reject(InventoryTransactionStatus.Invalid,"Selected item has no voxel binding.",before);
            var observedRevision=_chunkRevisions.GetRevision(address.Chunk); if(observedRevision!=expectedChunkRevision) return InventoryTransactionResult.Reject(InventoryTransactionStatus.Conflict,"Chunk revision mismatch.",before);
            if(!_backend.TryRead(address,out var current)) return InventoryTransactionResult.Reject(InventoryTransactionStatus.BackendRejected,"Voxel address is unavailable.",before);
            if(_shapes!=null && _shapes.TryGetPlacement(binding.Voxel,out var shape))
            {
                if(_backend is not ITransactionalVoxelBackend shapeBackend)return InventoryTransactionResult.Reject(InventoryTransactionStatus.BackendRejected,"Shape edits require a transactional voxel backend.",before);
                // Shape placement checks occupancy itself, because slabs may merge into an
                // occupied voxel.
                return PlaceShapeTransactional(shapeBackend,actor,address,observedRevision,expectedInventoryRevision,before,selected,shape,gesture,current);
            }
            if(!current.IsEmpty) return InventoryTransactionResult.Reject(InventoryTransactionStatus.Conflict,"Cannot place into an occupied voxel.",before);
            // The directed variant keeps the same item and maximum stack; only the placed voxel
            // changes.
            if(_facings!=null && _facings.TryResolve(binding.Voxel,gesture.YawQuarterTurns,out var directed)) binding=new ItemBlockBinding(binding.Item,directed,binding.MaximumStack);
            // The fence connection test uses the directed voxel, so a facing variant decides
            // whether neighbours must be updated.
            if(_shapes!=null && _shapes.Graph.AffectsFenceConnections(binding.Voxel))
            {
                if(_backend is not ITransactionalVoxelBackend fenceBackend)return InventoryTransactionResult.Reject(InventoryTransactionStatus.BackendRejected,"Connected edits require a transactional voxel backend.",before);
                if(!VoxelFenceMutationPlanner.TryPlanReplacement(_backend,_chunkRevisions,_shapes.Layout,_shapes.Graph,address,new VoxelValue(binding.Voxel),out var fencePlan,out var fenceError))return InventoryTransactionResult.Reject(InventoryTransactionStatus.Conflict,fenceError,before);
                return PlaceShapeWritesTransactional(fenceBackend,actor,address,observedRevision,expectedInventoryRevision,before,selected,fencePlan.Writes,fencePlan.ChunkRevisions);
            }
            if(_backend is ITransactionalVoxelBackend transaction) return PlaceSelectedVoxelTransactional(transaction,actor,address,observedRevision,expectedInventoryRevision,before,selected,binding);
            // On the direct path the item is removed before the voxel is committed, and the exact
            // snapshot is restored if the backend rejects the commit.
            if(!_inventories.TryRemoveFromSlot(actor,expectedInventoryRevision,before.SelectedHotbarSlot,selected.Item,1,out var after,out var inventoryError)) return InventoryRejected(inventoryError,before);
            var write=new VoxelWrite(address,new VoxelValue(binding.Voxel));
            var commit=_backend.Commit(address.Chunk,new[] { write });
            if(!commit.IsSuccess) { _inventories.RestoreExact(before); return BackendRejected(commit,before); }
            var revision=_chunkRevisions.CommitAccepted(address.Chunk);
            return InventoryTransactionResult.Accept(new VoxelDelta(address.Chunk,observedRevision,revision,new[]{write}),inventory:after);
        }

        private InventoryTransactionResult PlaceShapeTransactional(
            ITransactionalVoxelBackend backend,
            EntityId actor,
            VoxelAddress address,
            uint currentChunkRevision,
            uint expectedInventoryRevision,
            InventorySnapshot before,
            ItemStack selected,
            VoxelShapePlacementDefinition shape,
            VoxelPlacementGesture gesture,
            VoxelValue current)
        { var planned=PlanShapePlacement(address,before,shape,gesture,current,out var writes,out var dependencies); if(!planned.IsAccepted)return planned; return PlaceShapeWritesTransactional(backend,actor,address,currentChunkRevision,expectedInventoryRevision,before,selected,writes,dependencies); }

        /// <summary>
        /// Turns a shape placement into writes and dependencies without mutating anything. Both
        /// callers reach it only after _shapes.TryGetPlacement succeeded, so _shapes is non-null
        /// here.
        /// </summary>
        private InventoryTransactionResult PlanShapePlacement(VoxelAddress address,InventorySnapshot before,VoxelShapePlacementDefinition shape,VoxelPlacementGesture gesture,VoxelValue current,out IReadOnlyList<VoxelWrite> writes,out IReadOnlyList<VoxelChunkRevisionDependency> dependencies)
        {
            writes = null;
            dependencies = null;
            switch(shape.Kind)
            {
                case VoxelShapePlacementKind.Slab:
                    // Into an empty voxel the slab half is resolved from the hit face and the
                    // quantized local height.
                    if(current.IsEmpty)
                    {
                        var content=VoxelShapeResolver.ResolveSlab(shape.Family,gesture.HitFace,gesture.QuantizedLocalHeight);
                        writes=new[] { new VoxelWrite(address,new VoxelValue(content)) };
                    }
                    else
                    {
                        // Merging into an occupied voxel needs the same family and the opposite
                        // half: a lower slab hit on its top face, or an upper slab hit on its
                        // bottom face. Example: hitting a lower slab from the bottom is a
                        // Conflict.
                        bool compatibleLower=current.Content==shape.Family.LowerSlab&&gesture.HitFace==VoxelHitFace.Top;
                        bool compatibleUpper=current.Content==shape.Family.UpperSlab&&gesture.HitFace==VoxelHitFace.Bottom;
                        if(!compatibleLower && !compatibleUpper) return InventoryTransactionResult.Reject(InventoryTransactionStatus.Conflict,"A slab can merge only through the exposed complementary face of the same material.",before);
                        writes=new[] { new VoxelWrite(address,new VoxelValue(shape.MergedSlab)) };
                    }
                    break;
                case VoxelShapePlacementKind.Stairs:
                    if(!current.IsEmpty) return InventoryTransactionResult.Reject(InventoryTransactionStatus.Conflict,"Cannot place stairs into an occupied voxel.",before);
                    // Stairs are upside down exactly when the hit face and height select the upper
                    // half.
                    bool upsideDown=VoxelShapeResolver.SelectHalf(gesture.HitFace,gesture.QuantizedLocalHeight)==VoxelSlabHalf.Upper;
                    if(!VoxelStairMutationPlanner.TryPlanPlacement(_backend,_chunkRevisions,_shapes.Layout,_shapes.Graph,address,shape.Family.DefaultContent,gesture.YawQuarterTurns,upsideDown,out var stairPlacement,out var stairError)) return InventoryTransactionResult.Reject(InventoryTransactionStatus.Conflict,stairError,before);
                    writes=stairPlacement.Writes; dependencies=stairPlacement.ChunkRevisions;
                    break;
                case VoxelShapePlacementKind.Fence:
                    if(!current.IsEmpty)return InventoryTransactionResult.Reject(InventoryTransactionStatus.Conflict,"Cannot place a fence into an occupied voxel.",before);
                    if(!VoxelFenceMutationPlanner.TryPlanPlacement(_backend,_chunkRevisions,_shapes.Layout,_shapes.Graph,address,shape.Family.DefaultContent,out var fencePlacement,out var fencePlacementError))return InventoryTransactionResult.Reject(InventoryTransactionStatus.Conflict,fencePlacementError,before);writes=fencePlacement.Writes;dependencies=fencePlacement.ChunkRevisions;
                    break;
                case VoxelShapePlacementKind.Wall:
                    if(!current.IsEmpty) return InventoryTransactionResult.Reject(InventoryTransactionStatus.Conflict,"Cannot place a wall into an occupied voxel.",before);
                    if(!VoxelWallMutationPlanner.TryPlanPlacement(_backend,_chunkRevisions,_shapes.Layout,_shapes.Graph,address,shape.Family.DefaultContent,out var wallPlacement,out var wallPlacementError)) return InventoryTransactionResult.Reject(InventoryTransactionStatus.Conflict,wallPlacementError,before);
                    writes=wallPlacement.Writes; dependencies=wallPlacement.ChunkRevisions;
                    break;
                default:
                    return InventoryTransactionResult.Reject(InventoryTransactionStatus.Invalid,"Unknown voxel shape placement kind.",before);
            }
            // Fence and wall planners produce their own connection writes, so the generic fence
            // connection pass is applied only to slabs and stairs.
            if(shape.Kind!=VoxelShapePlacementKind.Fence&&shape.Kind!=VoxelShapePlacementKind.Wall)
            {
                if(!VoxelFenceMutationPlanner.TryPlanConnectionsForChanges(_backend,_chunkRevisions,_shapes.Layout,_shapes.Graph,writes,dependencies,out var fenceSync,out var fenceSyncError))return InventoryTransactionResult.Reject(InventoryTransactionStatus.Conflict,fenceSyncError,before);
                writes=fenceSync.Writes; dependencies=fenceSync.ChunkRevisions;
            }
            return InventoryTransactionResult.Accept(inventory:before);
        }

        /// <summary>
        /// Dependencies are checked before preparation and again after it, because the backend's
        /// preparation step is the point where other gated state could change before anything is
        /// applied.
        /// </summary>
        private InventoryTransactionResult PlaceShapeWritesTransactional(ITransactionalVoxelBackend backend,EntityId actor,VoxelAddress address,uint currentChunkRevision,uint expectedInventoryRevision,InventorySnapshot before,ItemStack selected,IReadOnlyList<VoxelWrite> writes,IReadOnlyList<VoxelChunkRevisionDependency> dependencies)
        {
            if(!ValidateShapeDependencies(address.Chunk,currentChunkRevision,writes,dependencies,out var dependencyError)) return InventoryTransactionResult.Reject(InventoryTransactionStatus.Conflict,dependencyError,before);
            // An inventory whose revision is already uint.MaxValue is refused before any backend
            // work begins.
            if(before.Revision==uint.MaxValue) return InventoryTransactionResult.Reject(InventoryTransactionStatus.Invalid,"Inventory revision space is exhausted.",before);
            var prepare=backend.TryPrepare(writes,out var prepared);
            if(!prepare.IsSuccess) return BackendRejected(prepare,before);
            if(prepared==null) throw new InvalidOperationException("A successful voxel preparation returned no mutation.");
            using(prepared)
            {
                if(!ValidateShapeDependencies(address.Chunk,currentChunkRevision,writes,dependencies,out dependencyError)) return InventoryTransactionResult.Reject(InventoryTransactionStatus.Conflict,dependencyError,before);
                var applied=prepared.Apply();
                if(!applied.IsSuccess) return BackendRejected(applied,before);
                // Revisions and dirty flags are captured before any are advanced so the catch
                // block can restore them.
                var inventoryCommitted=false; var captured=CaptureChangedChunkRevisions(writes);
                try
                {
                    // A rejected removal returns before Complete is called on the prepared
                    // mutation, and no chunk revision has been advanced yet.
                    if(!_inventories.TryRemoveFromSlot(actor,expectedInventoryRevision,before.SelectedHotbarSlot,selected.Item,1,out var after,out var error)) return InventoryRejected(error,before);
                    // Revisions are committed, the batch result is built, and only then is the
                    // native mutation completed; an exception at any of these steps restores
                    // revisions and, if removed, the inventory.
                    inventoryCommitted=true; var delta=CommitShapeRevisions(writes,captured); var result=InventoryTransactionResult.AcceptBatch(delta,inventory:after); prepared.Complete(); return result;
                }
                catch
                {
                    RestoreShapeRevisions(captured);
                    if(inventoryCommitted) _inventories.RestoreExact(before);
                    throw;
                }
            }
        }

        /// <summary>
        /// Validates dependencies and the drop against the item catalog, allocates and prepares the
        /// drop spawn, prepares and applies the voxel writes, then applies the spawn and commits
        /// revisions. The spawn is completed last, outside the try, after the native mutation is
        /// complete.
        /// </summary>
        private InventoryTransactionResult BreakShapeTransactional(ITransactionalVoxelBackend backend,VoxelAddress address,uint currentChunkRevision,IReadOnlyList<VoxelWrite> writes,IReadOnlyList<VoxelChunkRevisionDependency> dependencies,ItemStack dropStack)
        {
            if(!ValidateShapeDependencies(address.Chunk,currentChunkRevision,writes,dependencies,out var dependencyError)) return InventoryTransactionResult.Reject(InventoryTransactionStatus.Conflict,dependencyError);
            // A shape drop larger than the item's maximum stack is refused before any allocation.
            if(!_items.TryGet(dropStack.Item,out var item) || dropStack.Quantity>item.MaximumStack) return InventoryTransactionResult.Reject(InventoryTransactionStatus.Invalid,"Shape drop is not valid for the item catalog.");
            if(!TryAllocateDrop(out var dropEntity)) return InventoryTransactionResult.Reject(InventoryTransactionStatus.NotReady,"Drop creation is temporarily unavailable. Retry the interaction.");
            // The spawn can be refused either because the drop-set revision is exhausted or
            // because the entity already exists; the message distinguishes the two by checking the
            // revision.
            if(!_drops.TryPrepareSpawn(dropEntity,dropStack,address,out var spawn)) return InventoryTransactionResult.Reject(InventoryTransactionStatus.Invalid,_drops.Revision==ulong.MaxValue ? "Drop-set revision space is exhausted." : "Drop entity already exists.");
            using(spawn)
            {
                var prepare=backend.TryPrepare(writes,out var prepared);
                if(!prepare.IsSuccess) return BackendRejected(prepare);
                if(prepared==null) throw new InvalidOperationException("A successful voxel preparation returned no mutation.");
                using(prepared)
                {
                    if(!ValidateShapeDependencies(address.Chunk,currentChunkRevision,writes,dependencies,out dependencyError)) return InventoryTransactionResult.Reject(InventoryTransactionStatus.Conflict,dependencyError);
                    var applied=prepared.Apply();
                    if(!applied.IsSuccess) return BackendRejected(applied);
                    var spawnApplied=false; var captured=CaptureChangedChunkRevisions(writes);
                    InventoryTransactionResult finalResult;
                    // If anything here throws, revisions go back to their captured values and an
                    // applied spawn is rolled back before rethrowing.
                    try { spawn.Apply(); spawnApplied=true; finalResult=InventoryTransactionResult.AcceptBatch(CommitShapeRevisions(writes,captured),dropEntity); prepared.Complete(); }
                    catch { RestoreShapeRevisions(captured); if(spawnApplied) spawn.Rollback(); throw; }
                    spawn.Complete(); return finalResult;
                }
            }
        }

        /// <summary>
        /// Returns false with a message when the target chunk or any dependency chunk no longer has
        /// its planned revision, or when any written chunk sits at uint.MaxValue. Error is set to
        /// an empty string on success.
        /// </summary>
        private bool ValidateShapeDependencies(ChunkCoord targetChunk,uint targetRevision,IReadOnlyList<VoxelWrite> writes,IReadOnlyList<VoxelChunkRevisionDependency> dependencies,out string error)
        {
            if(_chunkRevisions.GetRevision(targetChunk)!=targetRevision) { error="Target chunk changed during shape planning."; return false; }
            if(dependencies!=null)
                for(int i=0;i<dependencies.Count;i++)
                {
                    var dependency=dependencies[i];
                    if(_chunkRevisions.GetRevision(dependency.Chunk)!=dependency.Revision) { error=$"Chunk {dependency.Chunk} changed during shape planning."; return false; }
                }
            // Each chunk is checked once even when several writes fall in it: writes in A, A and B
            // check A and B.
            var chunks=new HashSet<ChunkCoord>();
            for(int i=0;i<writes.Count;i++) chunks.Add(writes[i].Address.Chunk);
            foreach(var chunk in chunks)
            {
                // Preflight the exact exhausted revision before native mutation. A full
                // ChunkRevisionStore must abort through the transactional rollback path
                // rather than throw after a native Apply has already begun.
                if(_chunkRevisions.GetRevision(chunk)==uint.MaxValue) { error=$"Chunk {chunk} revision space is exhausted."; return false; }
            }
            error=string.Empty; return true;
        }

        /// <summary>
        /// Keeps the first captured revision and dirty flag for each distinct chunk written; later
        /// writes in the same chunk add nothing.
        /// </summary>
        private Dictionary<ChunkCoord,RevisionBefore> CaptureChangedChunkRevisions(IReadOnlyList<VoxelWrite> writes)
        {
            var captured=new Dictionary<ChunkCoord,RevisionBefore>();
            for(int i=0;i<writes.Count;i++)
            {
                var chunk=writes[i].Address.Chunk;
                if(!captured.ContainsKey(chunk)) captured.Add(chunk,new RevisionBefore(_chunkRevisions.GetRevision(chunk),_chunkRevisions.IsDirty(chunk)));
            }
            return captured;
        }

        /// <summary>
        /// Advances each changed chunk's revision once and builds one delta per chunk. Chunks are
        /// sorted so the batch order does not depend on dictionary order, and each delta keeps its
        /// writes in original order: writes [B1, A1, B2] give deltas A:[A1] then B:[B1, B2].
        /// </summary>
        private VoxelDeltaBatch CommitShapeRevisions(IReadOnlyList<VoxelWrite> writes,Dictionary<ChunkCoord,RevisionBefore> revisions)
        {
            var deltas=new List<VoxelDelta>(revisions.Count);
            var chunks=new ChunkCoord[revisions.Count];
            revisions.Keys.CopyTo(chunks,0);
            Array.Sort(chunks);
            for(int i=0;i<chunks.Length;i++)
            {
                var chunk=chunks[i];var before=revisions[chunk];var after=_chunkRevisions.CommitAccepted(chunk);
                var chunkWrites = new List<VoxelWrite>();
                for (int j = 0; j < writes.Count;j++)
                {
                    var write = writes[j];
                    if (write.Address.Chunk == chunk) chunkWrites.Add(write);
                }
                deltas.Add(new VoxelDelta(chunk,before.Revision,after,chunkWrites.ToArray()));
            }
            return new VoxelDeltaBatch(deltas);
        }

        /// <summary>
        /// Restores every captured chunk, including ones whose revision was never advanced, which
        /// puts back the same values they already hold.
        /// </summary>
        private void RestoreShapeRevisions(Dictionary<ChunkCoord,RevisionBefore> revisions)
        { foreach(var pair in revisions) _chunkRevisions.RestoreRevision(pair.Key,pair.Value.Revision,pair.Value.Dirty); }

        /// <summary>
        /// A buffering allocator may refuse; any other allocator is treated as always able to
        /// allocate.
        /// </summary>
        private bool TryAllocateDrop(out EntityId entity)
        {
            if(_entities is IBufferedEntityIdAllocator buffered && buffered.IsBuffering) return buffered.TryAllocateBuffered(out entity);
            entity=_entities.Allocate(); return true;
        }

        /// <summary>
        /// Same order as the direct binding break: allocate the drop, commit the empty voxel, spawn
        /// the drop, write the old value back if spawning throws, then advance the revision.
        /// </summary>
        private InventoryTransactionResult BreakNaturalVoxel(VoxelAddress address,uint currentRevision,VoxelValue current,NaturalVoxelDropDefinition naturalDrop)
        {
            if(!TryAllocateDrop(out var dropEntity))
                return InventoryTransactionResult.Reject(InventoryTransactionStatus.NotReady,"Drop creation is temporarily unavailable. Retry the interaction.");
            var write=new VoxelWrite(address,VoxelValue.Empty);
            var commit=_backend.Commit(address.Chunk,new[] { write });
            if(!commit.IsSuccess) return BackendRejected(commit);
            try { _drops.Spawn(dropEntity,new ItemStack(naturalDrop.Item,naturalDrop.Quantity),address); }
            catch { var restore=_backend.Commit(address.Chunk,new[] { new VoxelWrite(address,current) }); if(!restore.IsSuccess) throw new InvalidOperationException("Natural drop creation failed and voxel rollback was rejected."); throw; }
            var revision=_chunkRevisions.CommitAccepted(address.Chunk);
            return InventoryTransactionResult.Accept(new VoxelDelta(address.Chunk,currentRevision,revision,new[]{write}),dropEntity);
        }

        /// <summary>
        /// Converts occupied microvoxel units into whole canonical block items. The remainder store
        /// is updated before the voxel is touched, so every rejection and exception path afterwards
        /// puts the previous remainder back.
        /// </summary>
        private InventoryTransactionResult BreakMicroVoxelMaterial(
            EntityId actor,
            VoxelAddress address,
            uint currentRevision,
            VoxelValue current,
            MicroVoxelMaterialRecoveryDefinition recovery,
            int occupiedUnits)
        {
            if(currentRevision==uint.MaxValue)
                return InventoryTransactionResult.Reject(InventoryTransactionStatus.Invalid,"Chunk revision space is exhausted.");
            int previousRemainder=_materialRemainders!=null?_materialRemainders.GetRemainder(actor,recovery.MaterialKey):0;
            int dropped=0;int newRemainder=0;
            if(_materialRemainders!=null)
            {
                _materialRemainders.AddMaterialUnits(actor,recovery.MaterialKey,occupiedUnits,recovery.UnitsPerFullBlock,out dropped,out newRemainder);
            }
            else
            {
                // Without a remainder store, whole blocks come from integer division, and since
                // occupancy is at most one full block this is 0 or 1: 6 of 8 units drops nothing
                // and 8 of 8 drops one.
                dropped=occupiedUnits/recovery.UnitsPerFullBlock;
            }
            EntityId dropEntity=EntityId.Invalid;
            DroppedItemStore.PreparedDropSpawn spawn=null;
            // When no whole block is earned, no entity is allocated and the accepted result
            // carries EntityId.Invalid as its drop.
            if(dropped>0)
            {
                if(!TryAllocateDrop(out dropEntity))
                {
                    if(_materialRemainders!=null)_materialRemainders.SetRemainder(actor,recovery.MaterialKey,previousRemainder);
                    return InventoryTransactionResult.Reject(InventoryTransactionStatus.NotReady,"Drop creation is temporarily unavailable. Retry the interaction.");
                }
                // The dropped count is narrowed to ushort for the item stack.
                var dropStack=new ItemStack(recovery.CanonicalBlockItem,(ushort)dropped);
                if(!_drops.TryPrepareSpawn(dropEntity,dropStack,address,out spawn))
                {
                    if(_materialRemainders!=null)_materialRemainders.SetRemainder(actor,recovery.MaterialKey,previousRemainder);
                    return InventoryTransactionResult.Reject(InventoryTransactionStatus.Invalid,_drops.Revision==ulong.MaxValue?"Drop-set revision space is exhausted.":"Drop entity already exists.");
                }
            }
            var write=new VoxelWrite(address,VoxelValue.Empty);
            var backend=_backend as ITransactionalVoxelBackend;
            if(backend!=null)
            {
                var prepare=backend.TryPrepare(new[] { write },out var prepared);
                if(!prepare.IsSuccess){spawn?.Dispose();if(_materialRemainders!=null)_materialRemainders.SetRemainder(actor,recovery.MaterialKey,previousRemainder);return BackendRejected(prepare);}
                if(prepared==null){spawn?.Dispose();if(_materialRemainders!=null)_materialRemainders.SetRemainder(actor,recovery.MaterialKey,previousRemainder);throw new InvalidOperationException("A successful voxel preparation returned no mutation.");}
                // spawn may be null when nothing drops; a using statement over a null resource
                // performs no disposal.
                using(spawn)
                using(prepared)
                {
                    var applied=prepared.Apply();
                    if(!applied.IsSuccess){if(_materialRemainders!=null)_materialRemainders.SetRemainder(actor,recovery.MaterialKey,previousRemainder);return BackendRejected(applied);}
                    bool spawnApplied=false; bool revisionCommitted=false;
                    bool wasDirty=_chunkRevisions.IsDirty(address.Chunk);
                    try
                    {
                        // Within the try, the spawn is applied before the revision advances; the
                        // catch undoes remainder, revision and spawn in that order before
                        // rethrowing.
                        if(spawn!=null){spawn.Apply();spawnApplied=true;}
                        uint revision=_chunkRevisions.CommitAccepted(address.Chunk);
                        revisionCommitted=true;
                        var accepted=InventoryTransactionResult.Accept(new VoxelDelta(address.Chunk,currentRevision,revision,new[]{write}),dropEntity);
                        prepared.Complete();spawn?.Complete();
                        return accepted;
                    }
                    catch
                    {
                        if(_materialRemainders!=null)_materialRemainders.SetRemainder(actor,recovery.MaterialKey,previousRemainder);
                        if(revisionCommitted)_chunkRevisions.RestoreRevision(address.Chunk,currentRevision,wasDirty);
                        if(spawnApplied&&spawn!=null)spawn.Rollback();
                        throw;
                    }
                }
            }
            // Direct-commit path: the voxel is written first, and if the spawn throws, the
            // remainder and the voxel's previous value are both restored before rethrowing.
            var commit=_backend.Commit(address.Chunk,new[] { write });
            if(!commit.IsSuccess){spawn?.Dispose();if(_materialRemainders!=null)_materialRemainders.SetRemainder(actor,recovery.MaterialKey,previousRemainder);return BackendRejected(commit);}
            using(spawn)
            {
                try
                {
                    if(spawn!=null)spawn.Apply();
                }
                catch
                {
                    if(_materialRemainders!=null)_materialRemainders.SetRemainder(actor,recovery.MaterialKey,previousRemainder);
                    var restore=_backend.Commit(address.Chunk,new[] { new VoxelWrite(address,current) });
                    if(!restore.IsSuccess) throw new InvalidOperationException("Natural microvoxel drop creation failed and voxel rollback was rejected.");
                    throw;
                }
                spawn?.Complete();
                // The spawn is completed before the revision advances, so a committed revision
                // always follows a spawned drop on this path.
                uint acceptedRevision=_chunkRevisions.CommitAccepted(address.Chunk);
                return InventoryTransactionResult.Accept(new VoxelDelta(address.Chunk,currentRevision,acceptedRevision,new[]{write}),dropEntity);
            }
        }

        /// <summary>
        /// Refuses an exhausted chunk revision, allocates the drop and prepares its spawn before
        /// the backend is asked to prepare, so a drop problem rejects the break before any voxel
        /// changes.
        /// </summary>
        private InventoryTransactionResult BreakVoxelTransactional(
            ITransactionalVoxelBackend backend,
            VoxelAddress address,
            uint currentRevision,
            VoxelValue current,
            ItemBlockBinding binding)
        {
            if(currentRevision==uint.MaxValue)
                return InventoryTransactionResult.Reject(InventoryTransactionStatus.Invalid,"Chunk revision space is exhausted.");
            if(!TryAllocateDrop(out var dropEntity))
                return InventoryTransactionResult.Reject(InventoryTransactionStatus.NotReady,"Drop creation is temporarily unavailable. Retry the interaction.");
            var item=new ItemStack(binding.Item,1);
            if(!_drops.TryPrepareSpawn(dropEntity,item,address,out var spawn))
                return InventoryTransactionResult.Reject(InventoryTransactionStatus.Invalid,_drops.Revision==ulong.MaxValue ? "Drop-set revision space is exhausted." : "Drop entity already exists.");
            using(spawn)
            {
                var write=new VoxelWrite(address,VoxelValue.Empty);
                var prepare=backend.TryPrepare(new[] { write },out var prepared);
                if(!prepare.IsSuccess) return BackendRejected(prepare);
                if(prepared==null) throw new InvalidOperationException("A successful voxel preparation returned no mutation.");
                using(prepared)
                {
                    var applied=prepared.Apply();
                    if(!applied.IsSuccess) return BackendRejected(applied);
                    bool spawnApplied=false; bool revisionCommitted=false;
                    bool wasDirty=_chunkRevisions.IsDirty(address.Chunk);
                    InventoryTransactionResult accepted;
                    try
                    {
                        // Spawn, revision and result happen before Complete; the flags let the
                        // catch undo only the steps that actually ran.
                        spawn.Apply(); spawnApplied=true;
                        var revision=_chunkRevisions.CommitAccepted(address.Chunk); revisionCommitted=true;
                        accepted=InventoryTransactionResult.Accept(new VoxelDelta(address.Chunk,currentRevision,revision,new[]{write}),dropEntity);
                        prepared.Complete();
                    }
                    catch
                    {
                        if(revisionCommitted)_chunkRevisions.RestoreRevision(address.Chunk,currentRevision,wasDirty);
                        if(spawnApplied) spawn.Rollback();
                        throw;
                    }
                    // The spawn is completed only after the native mutation completed without
                    // throwing.
                    spawn.Complete(); return accepted;
                }
            }
        }

        /// <summary>
        /// Refuses exhausted chunk and inventory revisions up front, applies the single write, then
        /// removes one selected item and advances the revision. A rejected removal returns before
        /// Complete; an exception restores the revision and inventory in the catch.
        /// </summary>
        private InventoryTransactionResult PlaceSelectedVoxelTransactional(
            ITransactionalVoxelBackend backend,
            EntityId actor,
            VoxelAddress address,
            uint currentChunkRevision,
            uint expectedInventoryRevision,
            InventorySnapshot before,
            ItemStack selected,
            ItemBlockBinding binding)
        {
            if(currentChunkRevision==uint.MaxValue)
                return InventoryTransactionResult.Reject(InventoryTransactionStatus.Invalid,"Chunk revision space is exhausted.",before);
            if(before.Revision==uint.MaxValue)
                return InventoryTransactionResult.Reject(InventoryTransactionStatus.Invalid,"Inventory revision space is exhausted.",before);
            var write=new VoxelWrite(address,new VoxelValue(binding.Voxel));
            var prepare=backend.TryPrepare(new[] { write },out var prepared);
            if(!prepare.IsSuccess) return BackendRejected(prepare,before);
            if(prepared==null) throw new InvalidOperationException("A successful voxel preparation returned no mutation.");
            using(prepared)
            {
                var applied=prepared.Apply();
                if(!applied.IsSuccess) return BackendRejected(applied,before);
                bool inventoryCommitted=false; bool revisionCommitted=false;
                bool wasDirty=_chunkRevisions.IsDirty(address.Chunk);
                try
                {
                    if(!_inventories.TryRemoveFromSlot(actor,expectedInventoryRevision,before.SelectedHotbarSlot,selected.Item,1,out var after,out var error))
                        return InventoryRejected(error,before);
                    inventoryCommitted=true;
                    var revision=_chunkRevisions.CommitAccepted(address.Chunk); revisionCommitted=true;
                    var accepted=InventoryTransactionResult.Accept(new VoxelDelta(address.Chunk,currentChunkRevision,revision,new[]{write}),inventory:after);
                    prepared.Complete();
                    return accepted;
                }
                catch
                {
                    if(revisionCommitted)_chunkRevisions.RestoreRevision(address.Chunk,currentChunkRevision,wasDirty);
                    if(inventoryCommitted)_inventories.RestoreExact(before);
                    throw;
                }
            }
        }

        /// <summary>
        /// Maps inventory store errors to transaction statuses; Stale and Exhausted are both
        /// reported as Conflict, and any unlisted error becomes Invalid with its name in the
        /// message.
        /// </summary>
        private static InventoryTransactionResult InventoryRejected(InventoryMutationError error,InventorySnapshot inventory) => error switch
        {
            InventoryMutationError.InventoryFull => InventoryTransactionResult.Reject(InventoryTransactionStatus.InventoryFull,"Inventory has no capacity for the item stack.",inventory),
            InventoryMutationError.NotFound => InventoryTransactionResult.Reject(InventoryTransactionStatus.NotFound,"Inventory does not exist.",inventory),
            InventoryMutationError.Stale or InventoryMutationError.Exhausted => InventoryTransactionResult.Reject(InventoryTransactionStatus.Conflict,"Inventory state changed before the transaction committed.",inventory),
            InventoryMutationError.NoChange => InventoryTransactionResult.Reject(InventoryTransactionStatus.NoChange,"Inventory selection is unchanged.",inventory),
            _ => InventoryTransactionResult.Reject(InventoryTransactionStatus.Invalid,"Inventory mutation is invalid: " + error + ".",inventory)
        };

        /// <summary>
        /// Joins the backend's code and message into one text; the inventory snapshot is optional
        /// and omitted for breaks.
        /// </summary>
        private static InventoryTransactionResult BackendRejected(VoxelBackendResult backendResult,InventorySnapshot inventory=null) => InventoryTransactionResult.Reject(InventoryTransactionStatus.BackendRejected,backendResult.Code + ": " + backendResult.Message,inventory);

        /// <summary>
        /// Immutable Creative voxel plan. It contains no InventoryStore, ChunkRevisionStore or
        /// backend references.
        /// </summary>
        internal sealed class CreativeVoxelPlan
        {
            /// <summary>
            /// Writes and dependencies are copied into new arrays, so later changes to the caller's
            /// lists do not alter the plan; a null dependency list stays null.
            /// </summary>
            internal CreativeVoxelPlan(EntityId actor,CreativeOperation operation,VoxelAddress address,uint revision,InventorySnapshot inventory,VoxelValue previous,VoxelPlacementGesture gesture,IReadOnlyList<VoxelWrite> writes,IReadOnlyList<VoxelChunkRevisionDependency> dependencies)
            { Actor=actor;Operation=operation;Address=address;ExpectedChunkRevision=revision;Inventory=inventory;PreviousValue=previous;Gesture=gesture;Writes=Array.AsReadOnly(writes.ToArray());Dependencies=dependencies==null?null:Array.AsReadOnly(dependencies.ToArray()); }
            internal EntityId Actor { get; }
            internal CreativeOperation Operation { get; }
            internal VoxelAddress Address { get; }
            internal uint ExpectedChunkRevision { get; }
            internal InventorySnapshot Inventory { get; }
            internal VoxelValue PreviousValue { get; }
            internal VoxelPlacementGesture Gesture { get; }
            internal IReadOnlyList<VoxelWrite> Writes { get; }
            internal IReadOnlyList<VoxelChunkRevisionDependency> Dependencies { get; }
        }

        public sealed partial class PreparedCreativeVoxelMutation : IDisposable
        {
            /// <summary>
            /// Prepared Creative edit that owns a native mutation and the admission scope. Apply
            /// validates and applies it, ValidateForPublication and MatchesCapturedChunk check the
            /// applied state, and Complete finalizes it.
            /// </summary>
            private readonly InventoryVoxelTransactionService _owner;
            private readonly IPreparedVoxelMutation _native;
            private readonly ChunkRevisionStore.MutationScope _admission;
            private readonly IReadOnlyList<VoxelChunkRevisionDependency> _dependencies;
            private readonly DetachedCreativeVoxelProposal _proposal;
            /// <summary>
            /// Filled by Apply; both publication checks read it, and they refuse to run before the
            /// mutation is applied.
            /// </summary>
            private Dictionary<ChunkCoord,RevisionBefore> _beforeRevisions;
            private bool _completed;
            private bool _disposed;
            internal PreparedCreativeVoxelMutation(InventoryVoxelTransactionService owner,IPreparedVoxelMutation native,EntityId actor,CreativeOperation operation,VoxelAddress address,uint revision,InventorySnapshot inventory,VoxelValue previous,IReadOnlyList<VoxelWrite> writes,IReadOnlyList<VoxelChunkRevisionDependency> dependencies,ChunkRevisionStore.MutationScope admission,DetachedCreativeVoxelProposal proposal=null)
            { _owner=owner;_native=native;_admission=admission;Actor=actor;Operation=operation;Address=address;ExpectedChunkRevision=revision;Inventory=inventory;PreviousValue=previous;Writes=Array.AsReadOnly(writes.ToArray());_dependencies=dependencies;_proposal=proposal;ResultingValue=FindWriteValue(Writes,address); }
            /// <summary>
            /// IsApplied becomes true once Apply has produced a delta batch and stays true until
            /// disposal.
            /// </summary>
            public EntityId Actor { get; } public CreativeOperation Operation { get; } public VoxelAddress Address { get; } public uint ExpectedChunkRevision { get; } public InventorySnapshot Inventory { get; } public VoxelValue PreviousValue { get; } public VoxelValue ResultingValue { get; } public IReadOnlyList<VoxelWrite> Writes { get; } public VoxelDeltaBatch DeltaBatch { get; private set; } public bool IsApplied=>DeltaBatch!=null && !_disposed;

            /// <summary>
            /// Order matters: proposal and authority checks, dependency check, native apply, the
            /// same checks again, then payload comparison for proposals. Revisions are captured and
            /// advanced only after all of these pass, and the exception path restores them and
            /// clears the captured set.
            /// </summary>
            public InventoryTransactionResult Apply()
            {
                if(_disposed||_completed||IsApplied) throw new InvalidOperationException("Creative edit is not pending.");
                if(_proposal!=null && (!_proposal.HasCurrentPlan() || !_proposal.MatchesCurrentShapePlan())) return InventoryTransactionResult.Reject(InventoryTransactionStatus.Conflict,"The detached Creative proposal changed before apply.",Inventory);
                if(!HasCurrentAuthorityAndInventory()) return InventoryTransactionResult.Reject(InventoryTransactionStatus.Conflict,"Creative authority or inventory changed before apply.",Inventory);
                if(!_owner.ValidateShapeDependencies(Address.Chunk,ExpectedChunkRevision,Writes,_dependencies,out var error)) return InventoryTransactionResult.Reject(InventoryTransactionStatus.Conflict,error,Inventory);
                var applied=_native.Apply();
                if(!applied.IsSuccess) return InventoryVoxelTransactionService.BackendRejected(applied,Inventory);
                if(!HasCurrentAuthorityAndInventory() || !_owner.ValidateShapeDependencies(Address.Chunk,ExpectedChunkRevision,Writes,_dependencies,out error)) return InventoryTransactionResult.Reject(InventoryTransactionStatus.Conflict,"Creative edit dependencies changed during apply.",Inventory);
                // Only this rejection after native apply explicitly rolls the native mutation
                // back, because the backend's applied bytes differ from the proposal.
                if(_proposal!=null && (!_proposal.MatchesAppliedPayloads()||!_proposal.HasCurrentPlan())) { _native.Rollback(); return InventoryTransactionResult.Reject(InventoryTransactionStatus.Conflict,"Applied Creative payload differs from the detached proposal.",Inventory); }
                _beforeRevisions=_owner.CaptureChangedChunkRevisions(Writes);
                try { DeltaBatch=_owner.CommitShapeRevisions(Writes,_beforeRevisions); return InventoryTransactionResult.AcceptBatch(DeltaBatch,inventory:Inventory); }
                catch { _owner.RestoreShapeRevisions(_beforeRevisions); _beforeRevisions=null; throw; }
            }

            /// <summary>
            /// True only when applied, not completed, still authorized, and every write reads back
            /// its planned value with its chunk exactly one revision past the captured one:
            /// captured 41 requires 42. Several writes in one chunk still need only +1, since
            /// CommitShapeRevisions advances each chunk once.
            /// </summary>
            public bool ValidateForPublication()
            {
                if(!IsApplied||_completed||!HasCurrentAuthorityAndInventory()) return false;
                foreach(var write in Writes)
                {
                    if(_owner._backend.TryRead(write.Address,out var current) && current==write.Value && _owner._chunkRevisions.GetRevision(write.Address.Chunk)==_beforeRevisions[write.Address.Chunk].Revision+1u) continue;
                    return false;
                }
                return true;
            }

            public bool MatchesCapturedChunk(ChunkCoord chunk,uint revision,byte[] payload)
            {
                // The chunk must be one this edit wrote, and both the given and current revision
                // must be exactly one past the captured revision before the payload bytes are
                // compared.
                if(!IsApplied||_completed||payload==null||!_beforeRevisions.TryGetValue(chunk,out var before)||revision!=before.Revision+1u||_owner._chunkRevisions.GetRevision(chunk)!=revision) return false;
                var result=_owner._backend.CaptureChunk(chunk,out var current);
                return result.IsSuccess && InventoryVoxelTransactionService.BytesEqual(current,payload);
            }

            public void Complete()
            {
                // Complete is refused unless Apply succeeded and Complete has not yet run; the
                // native mutation is completed before the flag is set.
                if(!IsApplied||_completed) throw new InvalidOperationException("Creative edit has not been applied.");
                _native.Complete(); _completed=true;
                // Breaks record tool use only after publication, using the held item from the
                // planning snapshot and the content the voxel had before the edit.
                if(Operation==CreativeOperation.BreakBlock)
                    _owner._toolUseAuthority?.RecordAcceptedAfterPublication(Actor,Inventory.GetSlot(Inventory.SelectedHotbarSlot),PreviousValue.Content);
            }

            /// <summary>
            /// Rechecks backend readiness, the Creative grant, the inventory revision and the
            /// selected slot; for breaks with a tool authority, the current held item is
            /// revalidated against the original target content.
            /// </summary>
            private bool HasCurrentAuthorityAndInventory()
            {
                if(!_owner._backend.IsReady||_owner._creativeAuthorization==null||!_owner._creativeAuthorization(Actor,Operation)||!_owner._inventories.TryGetSnapshot(Actor,out var current)||current.Revision!=Inventory.Revision||current.SelectedHotbarSlot!=Inventory.SelectedHotbarSlot)
                    return false;
                if(Operation==CreativeOperation.BreakBlock&&_owner._toolUseAuthority!=null)
                    return _owner._toolUseAuthority.TryValidate(Actor,current.GetSlot(current.SelectedHotbarSlot),Address,PreviousValue.Content,out _,out _);
                return true;
            }
        }

        /// <summary>
        /// A Creative plan plus backend payloads captured outside any mutation scope. Its internal
        /// checks are bound to the thread that created it, and it can be used by one operation at a
        /// time and consumed once.
        /// </summary>
        public sealed class DetachedCreativeVoxelProposal
        {
            private readonly IReadOnlyList<VoxelChunkPayloadProposal> _chunks;
            private readonly Dictionary<ChunkCoord,uint> _revisions;
            private bool _consumed;
            private bool _inUse;
            private readonly int _threadId=Thread.CurrentThread.ManagedThreadId;
            /// <summary>
            /// Chunk payloads and expected revisions are copied, so later changes to the lists
            /// passed in do not affect the proposal.
            /// </summary>
            internal DetachedCreativeVoxelProposal(InventoryVoxelTransactionService owner,CreativeVoxelPlan plan,IReadOnlyList<VoxelChunkPayloadProposal> chunks,Dictionary<ChunkCoord,uint> revisions)
            { Owner=owner;Plan=plan;_chunks=Array.AsReadOnly(chunks.ToArray());_revisions=new Dictionary<ChunkCoord,uint>(revisions); }
            internal InventoryVoxelTransactionService Owner { get; }
            internal CreativeVoxelPlan Plan { get; }
            /// <summary>
            /// GetExpectedRevision uses the dictionary indexer, so asking for a chunk the edit does
            /// not write throws KeyNotFoundException.
            /// </summary>
            public EntityId Actor => Plan.Actor; public CreativeOperation Operation => Plan.Operation; public VoxelAddress Address => Plan.Address; public uint ExpectedChunkRevision => Plan.ExpectedChunkRevision; public InventorySnapshot Inventory => Plan.Inventory; public VoxelValue PreviousValue => Plan.PreviousValue; public VoxelValue ResultingValue => FindWriteValue(Plan.Writes,Address); public IReadOnlyList<VoxelWrite> Writes => Plan.Writes; public IReadOnlyList<VoxelChunkPayloadProposal> Chunks => _chunks; public uint GetExpectedRevision(ChunkCoord chunk) => _revisions[chunk];

            public InventoryTransactionResult Validate()
            {
                if(!TryEnterUse()) return InventoryTransactionResult.Reject(InventoryTransactionStatus.Conflict,"The Creative proposal is already in use or consumed.",Inventory);
                try { return ValidateWhileOwned(); }
                finally { ExitUse(); }
            }
            internal InventoryTransactionResult ValidateWhileOwned()
            {
                EnsureThread();
                // The proposal is rejected if consumed, if any plan state changed, or if
                // replanning now gives different writes.
                if(_consumed||!HasCurrentPlan()||!MatchesCurrentShapePlan()) return InventoryTransactionResult.Reject(InventoryTransactionStatus.Conflict,"Creative proposal authority, inventory or chunk dependencies changed.",Inventory);
                // The cast does not fail in practice, because proposals are only created when the
                // backend implements IVoxelPayloadProposalBackend.
                var backend=Owner._backend as IVoxelPayloadProposalBackend;
                var valid=backend.ValidateProposed(_chunks);
                if(!valid.IsSuccess) return InventoryTransactionResult.Reject(InventoryTransactionStatus.BackendRejected,valid.Code+": "+valid.Message,Inventory);
                if(!Owner._backend.TryRead(Address,out var current)||current!=PreviousValue) return InventoryTransactionResult.Reject(InventoryTransactionStatus.Conflict,"Creative proposal target changed during planning.",Inventory);
                // Plan and replanning checks are repeated because backend validation sits between
                // them and the earlier check.
                if(!HasCurrentPlan()||!MatchesCurrentShapePlan()) return InventoryTransactionResult.Reject(InventoryTransactionStatus.Conflict,"Creative proposal state changed during backend validation.",Inventory);
                return InventoryTransactionResult.Accept(inventory:Inventory);
            }

            internal bool HasCurrentPlan()
            {
                EnsureThread();
                // Stricter than the prepared mutation's check: besides revision and selected slot,
                // slot counts and every slot's contents must equal the planning snapshot.
                if(!Owner._backend.IsReady||Owner._creativeAuthorization==null||!Owner._creativeAuthorization(Actor,Operation)||!Owner._inventories.TryGetSnapshot(Actor,out var current)||current.Revision!=Inventory.Revision||current.SelectedHotbarSlot!=Inventory.SelectedHotbarSlot||current.SlotCount!=Inventory.SlotCount||current.HotbarSlotCount!=Inventory.HotbarSlotCount)
                    return false;
                for(int i=0;i<Inventory.SlotCount;i++) if(current.GetSlot(i)!=Inventory.GetSlot(i)) return false;
                if(!Owner.ValidateShapeDependencies(Address.Chunk,ExpectedChunkRevision,Writes,Plan.Dependencies,out _)) return false;
                // Every captured chunk revision must still match, covering chunks that are not
                // listed among the plan's dependencies.
                foreach(var pair in _revisions) if(Owner._chunkRevisions.GetRevision(pair.Key)!=pair.Value) return false;
                if(Operation==CreativeOperation.BreakBlock&&Owner._toolUseAuthority!=null)
                    return Owner._toolUseAuthority.TryValidate(Actor,current.GetSlot(current.SelectedHotbarSlot),Address,PreviousValue.Content,out _,out _);
                return true;
            }
            internal bool MatchesAppliedPayloads()
            {
                EnsureThread();
                // Compares the backend's current bytes for each captured chunk with a copy of its
                // proposed payload; any capture failure or difference means no match.
                foreach(var chunk in _chunks) { var result=Owner._backend.CaptureChunk(chunk.Chunk,out var current); if(!result.IsSuccess||!InventoryVoxelTransactionService.BytesEqual(current,chunk.CopyPayload())) return false; }
                return true;
            }
            internal bool MatchesCurrentShapePlan()
            {
                EnsureThread();
                // Replans using the snapshot's own revision as the expected inventory revision, so
                // any inventory revision change makes replanning fail.
                var rebuilt=Owner.PlanCreativeEdit(Actor,Address,ExpectedChunkRevision,Inventory.Revision,Operation,Plan.Gesture,out var current);
                if(!rebuilt.IsAccepted||current.PreviousValue!=PreviousValue||current.Writes.Count!=Writes.Count) return false;
                for(int i=0;i<Writes.Count;i++) if(current.Writes[i].Address!=Writes[i].Address || current.Writes[i].Value!=Writes[i].Value) return false;
                return true;
            }
            /// <summary>
            /// Returns false while another operation holds the proposal or after it was consumed;
            /// otherwise marks it as held.
            /// </summary>
            internal bool TryEnterUse(){EnsureThread();if(_inUse||_consumed)return false;_inUse=true;return true;}
            internal void ExitUse(){EnsureThread();_inUse=false;}
            /// <summary>
            /// Consumption is allowed only by the current holder and only once.
            /// </summary>
            internal void Consume(){EnsureThread();if(!_inUse||_consumed)throw new InvalidOperationException("Creative proposal consumption requires its active owner.");_consumed=true;}
            /// <summary>
            /// The owning thread is the one that constructed the proposal; any other thread gets an
            /// InvalidOperationException.
            /// </summary>
            internal void EnsureThread(){if(Thread.CurrentThread.ManagedThreadId!=_threadId)throw new InvalidOperationException("Creative proposal validation and preparation require the owning authority thread.");}
        }

        /// <summary>
        /// Pre-edit revision and dirty flag of one chunk, used to restore both exactly.
        /// </summary>
        private readonly struct RevisionBefore
        {
            public RevisionBefore(uint revision,bool dirty){Revision=revision;Dirty=dirty;}
            public uint Revision { get; }
            public bool Dirty { get; }
        }

        private static bool BytesEqual(byte[] left,byte[] right)
        {
            // The same reference, including two nulls, is equal; one null side or a length
            // difference is unequal.
            if(left==right) return true; if(left==null||right==null||left.Length!=right.Length) return false;
            for(int i=0;i<left.Length;i++) if(left[i]!=right[i]) return false;
            return true;
        }

        private static VoxelValue FindWriteValue(IReadOnlyList<VoxelWrite> writes,VoxelAddress address)
        { return writes.Single(write=>write.Address==address).Value; }

        /// <summary>
        /// Runs once at construction: every binding's item must exist in the item catalog with the
        /// same maximum stack, otherwise construction throws.
        /// </summary>
        private static void ValidateCatalogAgreement(FrozenItemBlockCatalog bindings,FrozenItemCatalog items)
        {
            for(int i=0;i<bindings.Bindings.Count;i++)
            {
                var binding=bindings.Bindings[i];
                if(!items.TryGet(binding.Item,out var entry)) throw new InvalidOperationException($"Block-bound item {binding.Item} is missing from the item catalog.");
                if(entry.MaximumStack!=binding.MaximumStack) throw new InvalidOperationException($"Item {binding.Item} has conflicting maximum stack values in the item and block catalogs.");
            }
        }
    }
}
