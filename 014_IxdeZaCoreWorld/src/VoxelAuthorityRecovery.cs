/*
 * Holds the value types and guards around voxel authority recovery and placement. A recovery state
 * fingerprints one actor's inventory revision, inventory hash and template hash, and a witness
 * pairs a before and an after state under one owner epoch. A durable recovery resolution stores
 * verified evidence and outcome against a held recovery source. Its reads work only on the
 * creating thread while that source is held, and Invalidate wipes it. Alongside are a catalog that
 * turns placed content into one of four facing contents, a placement gesture with range-checked
 * fields, a shape placement definition checked against its variant family, and a drop entry.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.World;

/// <summary>
/// A default value skips the constructor, so IsValid repeats the constructor's checks rather than
/// trusting that every instance was built through it.
/// </summary>
public readonly struct VoxelAuthorityRecoveryState : IEquatable<VoxelAuthorityRecoveryState>
{
    public VoxelAuthorityRecoveryState(
        EntityId actor, uint inventoryRevision, Hash256 inventoryHash, Hash256 templateHash)
    {
        if (!actor.IsValid || inventoryHash.IsZero || templateHash.IsZero)
            throw new ArgumentException("Complete authority fingerprints are required.");
        Actor = actor;
        InventoryRevision = inventoryRevision;
        InventoryHash = inventoryHash;
        TemplateHash = templateHash;
    }

    public EntityId Actor { get; }
    public uint InventoryRevision { get; }
    public Hash256 InventoryHash { get; }
    public Hash256 TemplateHash { get; }

    public bool IsValid => Actor.IsValid && !InventoryHash.IsZero && !TemplateHash.IsZero;

    public bool Equals(VoxelAuthorityRecoveryState other) =>
        Actor == other.Actor && InventoryRevision == other.InventoryRevision &&
        InventoryHash == other.InventoryHash && TemplateHash == other.TemplateHash;
    public override bool Equals(object? obj) => obj is VoxelAuthorityRecoveryState other && Equals(other);
    /// <summary>
    /// Mixes the same four fields that Equals compares, so equal states always hash equally.
    /// </summary>
    public override int GetHashCode() =>
        Actor.GetHashCode() ^ InventoryRevision.GetHashCode() ^ InventoryHash.GetHashCode() ^ TemplateHash.GetHashCode();
}

/// <summary>
/// Requires a non-empty epoch, two valid states for the same actor, and a revision that does not go
/// backwards. Equal revisions pass, so before 7 and after 7 is accepted, but before 8 and after 7
/// throws.
/// </summary>
public readonly struct VoxelAuthorityRecoveryWitness : IEquatable<VoxelAuthorityRecoveryWitness>
{
    public VoxelAuthorityRecoveryWitness(
        Guid ownerEpoch, VoxelAuthorityRecoveryState before, VoxelAuthorityRecoveryState after)
    {
        if (ownerEpoch == Guid.Empty || !before.IsValid || !after.IsValid || before.Actor != after.Actor ||
            before.InventoryRevision > after.InventoryRevision)
            throw new ArgumentException("A complete owning before/after authority witness is required.");
        // A default witness keeps FormatVersion 0, which makes IsValid false even though no
        // constructor ran.
        FormatVersion = 1;
        OwnerEpoch = ownerEpoch;
        Before = before;
        After = after;
    }

    public Guid OwnerEpoch { get; }
    public int FormatVersion { get; }
    public VoxelAuthorityRecoveryState Before { get; }
    public VoxelAuthorityRecoveryState After { get; }
    public bool IsValid => FormatVersion == 1 && OwnerEpoch != Guid.Empty && Before.IsValid && After.IsValid &&
                           Before.Actor == After.Actor;

    public bool Equals(VoxelAuthorityRecoveryWitness other) =>
        FormatVersion == other.FormatVersion && OwnerEpoch == other.OwnerEpoch &&
        Before.Equals(other.Before) && After.Equals(other.After);
    public override bool Equals(object? obj) => obj is VoxelAuthorityRecoveryWitness other && Equals(other);
    public override int GetHashCode() =>
        FormatVersion ^ OwnerEpoch.GetHashCode() ^ Before.GetHashCode() ^ After.GetHashCode();
}

/// <summary>A verified durable recovery outcome bound to the recovery source it was read under. It can be
/// inspected only on its creating thread while that source is held, until it is invalidated.</summary>
public sealed class VoxelDurableRecoveryResolution
{
    /// <summary>
    /// Becomes null once Invalidate runs. IsInspectionHeld reads it through Volatile, so any thread
    /// can see that the resolution is no longer held.
    /// </summary>
    private IVoxelRecoverySourceLifetime? _source;
    private VoxelMutationRecoveryEvidence _evidence;
    private VoxelDurablePublicationOutcome _outcome;
    /// <summary>
    /// Captured when the object is built. RequireHeld and Invalidate compare the current thread
    /// against it.
    /// </summary>
    private readonly int _thread = Environment.CurrentManagedThreadId;

    internal VoxelDurableRecoveryResolution(
        IVoxelRecoverySourceLifetime source, VoxelMutationRecoveryEvidence evidence,
        VoxelDurablePublicationOutcome outcome)
    {
        // Accepts only a held source, a valid candidate and witness, and a non-default evidence
        // outcome. The verified outcome must be PreviousCommitted or SubmittedCommitted. When the
        // evidence observed a fence, its outcome must equal the verified one; without a fence the
        // two may differ.
        if (source is not { IsHeld: true } || !evidence.Candidate.IsValid ||
            !evidence.AuthorityWitness.IsValid ||
            evidence.Outcome == default ||
            outcome is not (VoxelDurablePublicationOutcome.PreviousCommitted
                or VoxelDurablePublicationOutcome.SubmittedCommitted) ||
            (evidence.HasObservedFence && evidence.Outcome != outcome))
            throw new InvalidOperationException("Recovery requires exact attempted evidence and a consistent verified durable outcome.");
        _source = source;
        _evidence = evidence;
        _outcome = outcome;
    }

    /// <summary>
    /// Each read goes through RequireHeld, so stale evidence is never handed out after invalidation
    /// or after the source stops reporting itself held.
    /// </summary>
    public VoxelMutationRecoveryEvidence SourceEvidence
    {
        get { RequireHeld(); return _evidence; }
    }
    /// <summary>True until this result is invalidated.</summary>
    public bool IsInspectionHeld => Volatile.Read(ref _source) is not null;
    public VoxelDurablePublicationOutcome Outcome
    {
        get { RequireHeld(); return _outcome; }
    }

    public bool IsBoundTo(IVoxelRecoverySourceLifetime source)
    {
        RequireHeld();
        // Compares by reference, so an equal but distinct source object does not count as bound.
        return ReferenceEquals(_source, source);
    }

    private void RequireHeld()
    {
        // The thread check comes first, so a foreign thread gets InvalidOperationException even
        // after invalidation, never ObjectDisposedException.
        if (Environment.CurrentManagedThreadId != _thread)
            throw new InvalidOperationException("Durable recovery belongs to its original root thread.");
        if (_source is not { IsHeld: true })
            throw new ObjectDisposedException(nameof(VoxelDurableRecoveryResolution));
    }

    internal void Invalidate()
    {
        // Has no held check, so calling it again on the creating thread simply repeats the wipe.
        if (Environment.CurrentManagedThreadId != _thread)
            throw new InvalidOperationException("Durable recovery disposal belongs to its original root thread.");
        // Clears the source first, so inspection stops before the evidence is reset to default and
        // the outcome to NotAttempted.
        Volatile.Write(ref _source, null);
        _evidence = default;
        _outcome = VoxelDurablePublicationOutcome.NotAttempted;
    }
}

/// <summary>Placed voxel content resolved to one of four facing contents by yaw quarter turns.</summary>
public sealed class FrozenVoxelFacingPlacementCatalog
{
    public const int FacingCount = 4;
    /// <summary>
    /// Maps each placed content to four facing contents, indexed by yaw quarter turn.
    /// </summary>
    private readonly Dictionary<ContentHandle, ContentHandle[]> _facings = new();

    public FrozenVoxelFacingPlacementCatalog(
        FrozenContentRegistry content,
        IEnumerable<KeyValuePair<ContentHandle, IReadOnlyList<ContentHandle>>> facings)
    {
        if (content is null) throw new ArgumentNullException(nameof(content));
        if (facings is null) throw new ArgumentNullException(nameof(facings));
        // Each entry must list exactly four contents, and the key and all four must be valid voxel
        // content. Content is checked before duplicates, so a repeated key that names bad content
        // fails on the content check.
        foreach (var entry in facings)
        {
            if (entry.Value is null || entry.Value.Count != FacingCount)
                throw new ArgumentException("A facing placement names exactly four contents.", nameof(facings));
            RequireVoxel(content, entry.Key);
            // Copies into a fresh array, so later edits to the caller's list do not change the
            // catalog.
            var turns = new ContentHandle[FacingCount];
            for (int turn = 0; turn < FacingCount; turn++)
            {
                RequireVoxel(content, entry.Value[turn]);
                turns[turn] = entry.Value[turn];
            }
            if (_facings.ContainsKey(entry.Key))
                throw new ArgumentException("Placement content is declared more than once.", nameof(facings));
            _facings.Add(entry.Key, turns);
        }
    }

    public int Count => _facings.Count;

    public bool TryResolve(ContentHandle placed, int yawQuarterTurns, out ContentHandle facing)
    {
        facing = default;
        // The range check runs before the lookup, so a bad yaw throws even for unknown content.
        // Unknown content returns false with a default facing. For facings [A, B, C, D], a yaw of
        // 2 resolves to C.
        if (yawQuarterTurns is < 0 or >= FacingCount) throw new ArgumentOutOfRangeException(nameof(yawQuarterTurns));
        if (!_facings.TryGetValue(placed, out var turns)) return false;
        facing = turns[yawQuarterTurns];
        return true;
    }

    private static void RequireVoxel(FrozenContentRegistry content, ContentHandle handle)
    {
        // An invalid handle fails before the registry is consulted.
        if (!handle.IsValid || content.GetDeclaration(handle).Kind != ContentKind.Voxel)
            throw new ArgumentException("A facing placement names voxel content only.");
    }
}

/// <summary>Public build placement gesture: the hit face, the sixteenth-slab local height (0 to 15) and the yaw as
/// zero, one, two, or three quarter turns.</summary>
public readonly struct VoxelPlacementGesture : IEquatable<VoxelPlacementGesture>
{
    public VoxelPlacementGesture(VoxelHitFace hitFace, int quantizedLocalHeight, int yawQuarterTurns)
    {
        // Any face whose value is above PositiveZ, the last face, is rejected.
        if ((byte)hitFace > (byte)VoxelHitFace.PositiveZ) throw new ArgumentOutOfRangeException(nameof(hitFace));
        // Height 0 to 15 and yaw 0 to 3 both fit in a byte, which is how they are stored below.
        if (quantizedLocalHeight is < 0 or > 15) throw new ArgumentOutOfRangeException(nameof(quantizedLocalHeight));
        if (yawQuarterTurns is < 0 or > 3) throw new ArgumentOutOfRangeException(nameof(yawQuarterTurns));
        HitFace = hitFace;
        QuantizedLocalHeight = (byte)quantizedLocalHeight;
        YawQuarterTurns = (byte)yawQuarterTurns;
    }
    public VoxelHitFace HitFace { get; }
    public byte QuantizedLocalHeight { get; }
    public byte YawQuarterTurns { get; }
    /// <summary>
    /// An upward face at height 0 with no turn.
    /// </summary>
    public static readonly VoxelPlacementGesture Default = new(VoxelHitFace.PositiveY, 0, 0);
    public bool Equals(VoxelPlacementGesture other) =>
        HitFace == other.HitFace && QuantizedLocalHeight == other.QuantizedLocalHeight &&
        YawQuarterTurns == other.YawQuarterTurns;
    public override bool Equals(object? obj) => obj is VoxelPlacementGesture other && Equals(other);
    /// <summary>
    /// Height shifted by four leaves the low four bits clear for the yaw. For height 15 and yaw 3,
    /// that gives 240 ^ 3 = 243 before the face term is mixed in.
    /// </summary>
    public override int GetHashCode() => ((int)HitFace * 397) ^ (QuantizedLocalHeight << 4) ^ YawQuarterTurns;
    public static bool operator ==(VoxelPlacementGesture left, VoxelPlacementGesture right) => left.Equals(right);
    public static bool operator !=(VoxelPlacementGesture left, VoxelPlacementGesture right) => !left.Equals(right);
}

/// <summary>Immutable resolved-content placement identity. The placed visual content already names every cell-locked
/// fact; only base-slab merge carries the resulting lower-slab content so commit never re-derives content from live
/// state (spec15.08.009, spec15.12.003).</summary>
public sealed class VoxelShapePlacementDefinition
{
    public VoxelShapePlacementDefinition(
        ContentHandle placementContent,
        VoxelShapePlacementKind kind,
        VoxelShapeVariantFamily family,
        ContentHandle mergedSlab = default)
    {
        if (!placementContent.IsValid) throw new ArgumentException("Placement content must be valid.", nameof(placementContent));
        PlacementContent = placementContent;
        Kind = kind;
        // Family is null-checked here, before the switch reads its slab, stair, fence and wall
        // contents.
        Family = family ?? throw new ArgumentNullException(nameof(family));
        MergedSlab = mergedSlab;
        // Each kind must place its family's default content. Only Slab needs a valid merged slab,
        // and every other kind rejects one. Any kind outside these four throws.
        switch (kind)
        {
            case VoxelShapePlacementKind.Slab:
                if (placementContent != family.LowerSlab)
                    throw new ArgumentException("Slab placement content must be the family lower slab.", nameof(placementContent));
                if (!mergedSlab.IsValid)
                    throw new ArgumentException("Slab placement requires a merged slab content handle.", nameof(mergedSlab));
                break;
            case VoxelShapePlacementKind.Stair:
                if (placementContent != family.Stairs[0])
                    throw new ArgumentException("Stair placement content must be the family default stair.", nameof(placementContent));
                if (mergedSlab.IsValid)
                    throw new ArgumentException("Only slab placement can declare merged slab content.", nameof(mergedSlab));
                break;
            case VoxelShapePlacementKind.Fence:
                if (placementContent != family.Fences[0])
                    throw new ArgumentException("Fence placement content must be the family zero-mask fence.", nameof(placementContent));
                if (mergedSlab.IsValid)
                    throw new ArgumentException("Only slab placement can declare merged slab content.", nameof(mergedSlab));
                break;
            case VoxelShapePlacementKind.Wall:
                // HasWalls is tested first, so Walls[0] is never read for a family without walls.
                if (!family.HasWalls || placementContent != family.Walls[0])
                    throw new ArgumentException("Wall placement content must be the family zero-mask wall.", nameof(placementContent));
                if (mergedSlab.IsValid)
                    throw new ArgumentException("Only slab placement can declare merged slab content.", nameof(mergedSlab));
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(kind));
        }
    }

    public ContentHandle PlacementContent { get; }
    public VoxelShapePlacementKind Kind { get; }
    public VoxelShapeVariantFamily Family { get; }
    public ContentHandle MergedSlab { get; }
}

/// <summary>One drop entry: the voxel content, the item it drops and a nonzero quantity.</summary>
public readonly struct VoxelShapeDropDefinition
{
    /// <summary>
    /// Both handles must be valid, and the quantity ranges from 1 to 65535.
    /// </summary>
    public VoxelShapeDropDefinition(ContentHandle voxel, ContentHandle item, ushort quantity)
    {
        if (!voxel.IsValid) throw new ArgumentException("Drop voxel must be valid.", nameof(voxel));
        if (!item.IsValid) throw new ArgumentException("Drop item must be valid.", nameof(item));
        if (quantity == 0) throw new ArgumentOutOfRangeException(nameof(quantity));
        Voxel = voxel;
        Item = item;
        Quantity = quantity;
    }
    public ContentHandle Voxel { get; }
    public ContentHandle Item { get; }
    public ushort Quantity { get; }
}
