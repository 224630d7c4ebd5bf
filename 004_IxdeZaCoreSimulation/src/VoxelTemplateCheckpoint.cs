/*
 * Holds a thread-bound recovery lease over a template authority and its inventory and metadata
 * handles, and defines immutable placement receipts and a checkpoint that validates and orders
 * them. The lease answers queries only while held on the thread that created it, and allows one
 * restore plan at a time. It re-checks that plan after each adoption validation. The checkpoint
 * constructor checks receipts against a per-actor latest-sequence map. ValidatePolicy later checks
 * the same receipts against a frozen catalog and grid layout, including the cost ledger each
 * non-creative receipt must carry.
 */
using System;
using System.Threading;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Simulation;
public sealed class VoxelAuthorityRecoveryLease : IDisposable, IVoxelRecoverySourceLifetime
{
    /// <summary>
    /// Captured at construction; RequireThread compares every later call against it, so the lease
    /// cannot be used or disposed from another thread.
    /// </summary>
    private readonly int _thread = Environment.CurrentManagedThreadId;
    private VoxelTemplateAuthority? _owner;
    private VoxelAuthorityRecoveryState _state;
    private IDisposable? _authority, _inventory, _metadata;
    private IVoxelAuthorityProofBudget? _budget;
    /// <summary>
    /// Set while Dispose runs so RequireHeld rejects use during teardown; RequireRestorePlan with
    /// abort true still accepts the active plan in that window.
    /// </summary>
    private bool _disposing;
    /// <summary>
    /// At most one active restore plan; set by PrepareRestore and cleared only through EndRestore
    /// with the same reference.
    /// </summary>
    private VoxelTemplateAuthority.RecoveryRestore? _restore;
    internal VoxelAuthorityRecoveryLease(VoxelTemplateAuthority owner, VoxelAuthorityRecoveryState state, IDisposable authority, IDisposable inventory, IDisposable metadata, IVoxelAuthorityProofBudget budget)
    {
        _owner = owner; _state = state; _authority = authority; _inventory = inventory; _metadata = metadata; _budget = budget;
    }
    public VoxelAuthorityRecoveryState State { get { RequireHeld(); return _state; } }
    public bool IsHeld { get { RequireThread(); return _owner is not null && !_disposing; } }
    public bool UsesProofBudget(IVoxelAuthorityProofBudget budget) { RequireHeld(); return ReferenceEquals(_budget, budget); }
    public VoxelMutationRecoveryEvidence RetainedEvidence { get { RequireHeld(); return _owner!.RetainedEvidence(_state.Actor); } }
    public VoxelAuthorityRecoveryState CaptureRetainedState(bool proposed) { RequireHeld(); return _owner!.CaptureRetainedState(_state.Actor, proposed, _budget!); }
    public VoxelAuthorityRecoveryState CaptureResolvedState(VoxelDurableRecoveryResolution resolution)
    {
        RequireHeld();
        // The resolution must be bound to this lease and carry the same evidence the owner
        // currently retains for this actor, so a resolution from another source or from older
        // evidence cannot select state.
        if (resolution is null || !resolution.IsBoundTo(this) || !resolution.SourceEvidence.Equals(RetainedEvidence)) throw new InvalidOperationException("Core recovery selection requires this exact held source and durable evidence.");
        VoxelAuthorityRecoveryWitness witness = RetainedEvidence.AuthorityWitness;
        // Current state must equal one side of the retained witness; the outcome then picks which
        // side is captured, the proposed side only for PublishedProposedRevision.
        if (!_state.Equals(witness.Before) && !_state.Equals(witness.After)) throw new InvalidOperationException("Current Core state matches neither retained side; automatic selection must fail closed.");
        return CaptureRetainedState(resolution.Outcome == VoxelDurablePublicationOutcome.PublishedProposedRevision);
    }
    public bool IsFor(VoxelTemplateAuthority authority, EntityId actor) { RequireHeld(); return ReferenceEquals(_owner, authority) && _state.Actor == actor; }
    private void RequireThread() { if (Environment.CurrentManagedThreadId != _thread) throw new InvalidOperationException("Authority recovery lease belongs to its original thread."); }
    private void RequireHeld() { RequireThread(); if (_owner is null || _disposing) throw new ObjectDisposedException(nameof(VoxelAuthorityRecoveryLease)); }
    public void Dispose()
    {
        // A second Dispose returns early because _owner is already null.
        RequireThread(); if (_owner is null) return; _disposing = true;
        try { AbortRestore(); }
        catch { _disposing = false; throw; }
        _owner = null; _state = default; _budget = null;
        // Handles are released in the order inventory, authority, metadata; the nested finally
        // blocks make each later release run even if an earlier one throws, and
        // Interlocked.Exchange nulls each field before its Dispose.
        try { Interlocked.Exchange(ref _inventory, null)?.Dispose(); } finally
        {
            try { Interlocked.Exchange(ref _authority, null)?.Dispose(); } finally { Interlocked.Exchange(ref _metadata, null)?.Dispose(); }
        }
    }
    public VoxelTemplateAuthority.RecoveryRestore PrepareRestore(VoxelDurableRecoveryResolution resolution)
    {
        RequireHeld();
        // PrepareRestore must not be called again until the current plan has ended through
        // EndRestore.
        if (_restore is not null) throw new InvalidOperationException("A Core restore plan is already active.");
        _restore = _owner!.PrepareRecoveryRestore(this, _authority!, _inventory!, resolution, _budget!, _state);
        return _restore;
    }
    public VoxelAuthorityRecoveryState ValidateResolvedRestoreAdoption(VoxelDurableRecoveryResolution resolution, VoxelTemplateAuthority.RecoveryRestore restore, VoxelTemplateAuthority.RecoveryRestore.BackendAdoption adoption, IVoxelTemplateTransactionalBackend backend, IVoxelTemplateReadView view)
    {
        // Checks held state, the active plan and the resolution both before and after validating
        // adoption, so a change during that call, such as the lease being disposed or the plan
        // replaced, makes it throw instead of returning a stale state.
        RequireHeld(); if (restore is null || resolution is null) throw new ArgumentNullException(); RequireRestorePlan(restore, false); restore.RequireAdoptionResolution(resolution); VoxelAuthorityRecoveryState state = ValidateRestoreAdoption(restore, adoption, backend, view); RequireHeld(); RequireRestorePlan(restore, false); restore.RequireAdoptionResolution(resolution); return state;
    }
    public VoxelAuthorityRecoveryState ValidateRestoreAdoption(VoxelTemplateAuthority.RecoveryRestore restore, VoxelTemplateAuthority.RecoveryRestore.BackendAdoption adoption, IVoxelTemplateTransactionalBackend backend, IVoxelTemplateReadView view)
    {
        RequireHeld();
        if (restore is null) throw new ArgumentNullException(nameof(restore));
        RequireRestorePlan(restore, false);
        VoxelAuthorityRecoveryState state = restore.ValidateAdoption(adoption, backend, view);
        RequireHeld(); RequireRestorePlan(restore, false);
        return state;
    }
    /// <summary>
    /// The abort flag skips the _disposing check so a plan can still be verified while Dispose is
    /// aborting it; any plan other than the active one fails.
    /// </summary>
    internal void RequireRestorePlan(VoxelTemplateAuthority.RecoveryRestore restore, bool abort) { RequireThread(); if (_owner is null || (!abort && _disposing) || !ReferenceEquals(_restore, restore)) throw new ObjectDisposedException("Core restore source"); }
    internal void SetRestoredState(VoxelAuthorityRecoveryState state) { _state = state; }
    internal bool RestoreStateEquals(VoxelAuthorityRecoveryState state) { return _state.Equals(state); }
    internal void EndRestore(VoxelTemplateAuthority.RecoveryRestore restore) { if (ReferenceEquals(_restore, restore)) _restore = null; }
    /// <summary>
    /// Does not clear _restore itself; the field is emptied only when EndRestore is called with the
    /// matching plan.
    /// </summary>
    public void AbortRestore() { RequireThread(); _restore?.Dispose(); }
}
public sealed class TemplatePlacementReceipt
{
    public TemplatePlacementReceipt(EntityId id, EntityId actor, ulong sequence, Content.ContentKey profile, Content.ContentKey item, VoxelAddress anchor, int turns, bool creative, System.Collections.Generic.IReadOnlyDictionary<Content.ContentKey, int> costs)
    {
        // The uint cast makes negative turns fail as well, so QuarterTurns is 0 to 3; the receipt
        // id must also differ from the actor id.
        if (!id.IsValid || !actor.IsValid || id == actor || sequence == 0 || !profile.IsValid || !item.IsValid || (uint)turns > 3 || anchor.LocalIndex < 0) throw new ArgumentException("Invalid template receipt identity/placement.");
        if (costs is null) throw new ArgumentNullException(nameof(costs));
        long total = 0; foreach (var pair in costs) { if (!pair.Key.IsValid || pair.Value <= 0) throw new ArgumentException("Invalid template cost."); total += pair.Value; }
        // Costs are summed as long so the cap of 65537 is checked without overflow; creative
        // receipts must carry an empty ledger.
        if (total > 65537 || (creative && costs.Count != 0)) throw new ArgumentException("Invalid template cost ledger.");
        Id = id; Actor = actor; Sequence = sequence; Profile = profile; Item = item; Anchor = anchor; QuarterTurns = turns; Creative = creative;
        // The ledger is copied into a new dictionary, so later edits to the caller's map do not
        // change the receipt.
        Costs = new System.Collections.ObjectModel.ReadOnlyDictionary<Content.ContentKey, int>(new System.Collections.Generic.Dictionary<Content.ContentKey,int>(costs));
    }
    public EntityId Id { get; } public EntityId Actor { get; } public ulong Sequence { get; }
    public Content.ContentKey Profile { get; } public Content.ContentKey Item { get; }
    public VoxelAddress Anchor { get; } public int QuarterTurns { get; } public bool Creative { get; }
    public System.Collections.Generic.IReadOnlyDictionary<Content.ContentKey, int> Costs { get; }
}
public sealed class VoxelTemplateCheckpoint
{
    /// <summary>
    /// Caps both the sequence map and the receipt list; the count check runs before each add, so
    /// the 4097th entry throws.
    /// </summary>
    public const int MaximumEntries = 4096;
    public VoxelTemplateCheckpoint(Hash256 configurationHash, int chunkEdge, System.Collections.Generic.IEnumerable<TemplatePlacementReceipt> receipts, System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<EntityId, ulong>> sequences)
    {
        if (configurationHash.IsZero) throw new ArgumentException("Missing template configuration hash.");
        var layout = new VoxelGridLayout(chunkEdge);
        var latest = new System.Collections.Generic.Dictionary<EntityId, ulong>();
        foreach (var pair in sequences ?? throw new ArgumentNullException(nameof(sequences)))
        {
            // Duplicate actor keys are rejected by Dictionary.Add, which throws ArgumentException.
            if (latest.Count == MaximumEntries || !pair.Key.IsValid || pair.Value == 0) throw new ArgumentException("Invalid template sequence set.");
            latest.Add(pair.Key, pair.Value);
        }
        var values = new System.Collections.Generic.List<TemplatePlacementReceipt>();
        var ids = new System.Collections.Generic.HashSet<EntityId>(); var owned = new System.Collections.Generic.HashSet<(EntityId, ulong)>();
        foreach (var receipt in receipts ?? throw new ArgumentNullException(nameof(receipts)))
        {
            // Each receipt needs a unique id that is not also an actor key, an anchor inside the
            // grid, an actor present in the map, a sequence no higher than that actor's latest,
            // and a distinct actor and sequence pair.
            if (values.Count == MaximumEntries || receipt is null || !ids.Add(receipt.Id) || latest.ContainsKey(receipt.Id) || !layout.Contains(receipt.Anchor) || !latest.TryGetValue(receipt.Actor, out ulong max) || receipt.Sequence > max || !owned.Add((receipt.Actor, receipt.Sequence))) throw new ArgumentException("Invalid template receipts/owner sequence.");
            values.Add(receipt);
        }
        // Every actor's latest sequence must be backed by a receipt; with sequences {A: 3},
        // receipts at A/1 and A/3 pass, A/1 and A/2 fail here, and A/4 fails the earlier sequence
        // check.
        foreach (var pair in latest) if (!owned.Contains((pair.Key, pair.Value))) throw new ArgumentException("Missing latest template receipt.");
        ConfigurationHash = configurationHash; ChunkEdge = chunkEdge;
        // Sorting by Id gives a canonical order independent of input order.
        if (values.Count > 1) values.Sort((a, b) => a.Id.CompareTo(b.Id));
        Receipts = Array.AsReadOnly(values.ToArray());
        Sequences = new System.Collections.ObjectModel.ReadOnlyDictionary<EntityId, ulong>(latest);
    }
    public Hash256 ConfigurationHash { get; }
    public int ChunkEdge { get; }
    public System.Collections.Generic.IReadOnlyList<TemplatePlacementReceipt> Receipts { get; }
    public System.Collections.Generic.IReadOnlyDictionary<EntityId, ulong> Sequences { get; }
    public void ValidatePolicy(FrozenVoxelTemplateUseCatalog catalog, VoxelGridLayout layout)
    {
        if (catalog is null || layout is null) throw new ArgumentNullException("Template policy and grid are required.");
        // A checkpoint is accepted only against the catalog hash and chunk edge it was built with.
        if (ConfigurationHash != catalog.ConfigurationHash() || ChunkEdge != layout.ChunkEdge) throw new ArgumentException("Template content/policy/grid changed.");
        VoxelTemplateUseDefinition definition = default;
        foreach (TemplatePlacementReceipt receipt in Receipts)
        {
            // Each receipt's item must still exist with the same profile, and its footprint,
            // rotated by QuarterTurns at the anchor, must map to valid addresses.
            if (!catalog.TryGet(receipt.Item, out definition) || definition.Profile != receipt.Profile || !VoxelTemplatePlacement.HasValidExplicitAddresses(layout, definition.Footprint, receipt.Anchor, receipt.QuarterTurns)) throw new ArgumentException("Invalid template receipt content or footprint address.");
            ValidateReceiptCosts(receipt, definition, catalog);
        }
    }
    private static void ValidateReceiptCosts(TemplatePlacementReceipt receipt, VoxelTemplateUseDefinition definition, FrozenVoxelTemplateUseCatalog catalog)
    {
        // Creative placements skip the ledger check; the receipt constructor already forces their
        // cost map to be empty.
        if (receipt.Creative) return;
        // required counts one unit per non-empty cell; maximum also adds the footprint's
        // foundation depth for cells that extend the foundation.
        System.Collections.Generic.Dictionary<Content.ContentKey, int> required = new(), maximum = new();
        foreach (VoxelTemplateCell cell in definition.Footprint.Cells)
        {
            if (cell.State.Value.IsEmpty) continue;
            Content.ContentKey material = catalog.Content.GetDeclaration(cell.Material).Key;
            required[material] = required.TryGetValue(material, out int amount) ? amount + 1 : 1;
            // For example, two stone cells, one extending the foundation with depth 3, give a
            // required count of 2 and a maximum of 1 + (1 + 3) = 5.
            int planned = 1 + (cell.ExtendFoundation ? definition.Footprint.MaxFoundationDepth : 0);
            // Overflow of the maximum throws OverflowException rather than wrapping.
            maximum[material] = maximum.TryGetValue(material, out int already) ? checked(already + planned) : planned;
        }
        // A consumed blueprint costs exactly one of the template's own item.
        if (definition.ConsumeBlueprint)
        {
            Content.ContentKey item = definition.Item;
            required[item] = required.TryGetValue(item, out int amount) ? amount + 1 : 1;
            maximum[item] = maximum.TryGetValue(item, out int already) ? already + 1 : 1;
        }
        int total = 0; foreach (var value in receipt.Costs.Values) total += value;
        // Equal key counts plus the per-key lookup below mean the ledger has exactly the required
        // keys; the total is also capped by the footprint's planned cells plus the blueprint.
        if (receipt.Costs.Count != required.Count || total > definition.Footprint.MaxPlannedCells + (definition.ConsumeBlueprint ? 1 : 0)) throw new ArgumentException("Template receipt has an invalid material ledger.");
        // Each amount must lie between the required count and the maximum; in the example above, a
        // stone cost from 2 to 5 passes this range check.
        foreach (var pair in required)
            if (!receipt.Costs.TryGetValue(pair.Key, out int amount) || amount < pair.Value || amount > maximum[pair.Key]) throw new ArgumentException("Template receipt material amount violates frozen policy.");
    }
}
