/*
 * Tests the world's storage layer: InMemoryVoxelBackend holding and shipping chunk cells,
 * ChunkRevisionStore counting per-chunk revisions, dirty state, reservations and recovery, the
 * VoxelDelta types, the structure registry that places blueprints, and surface attachment
 * planning. The backend and the revision store are separate objects, so a test that commits cells
 * advances the revision itself through CommitAccepted. Reservations, leases and borrowed captures
 * are disposable and exclusive. Several tests check that a held one blocks other callers and that
 * disposing it restores normal behaviour or returns the budget.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;
using Xunit;

namespace IxdeZa.Tests.World;

public class VoxelBackendTests
{
    static readonly ChunkCoord Chunk = new(1, 0, -2);
    /// <summary>
    /// Content 0 maps to VoxelValue.Empty, so Write(i, 0) clears a cell; every write targets the
    /// fixed test chunk.
    /// </summary>
    static VoxelWrite Write(int index, uint content) =>
        new(new VoxelAddress(Chunk, index), content == 0 ? VoxelValue.Empty : new VoxelValue(new ContentHandle(content)));

    [Fact]
    public void CommittedWritesReadBackAndTravelAsAChunkPayload()
    {
        var server = new InMemoryVoxelBackend();
        var revisions = new ChunkRevisionStore();
        // Three writes go in one commit, two of them to cell 5. The revision store is asked
        // separately and returns 1 for the first accepted commit.
        Assert.True(server.Commit(Chunk, new[] { Write(5, 7), Write(6, 9), Write(5, 8) }).IsSuccess);
        Assert.Equal(1U, revisions.CommitAccepted(Chunk));

        // The later write to a cell wins; untouched cells read empty.
        Assert.True(server.TryRead(new VoxelAddress(Chunk, 5), out var value));
        Assert.Equal(8U, value.Content.Value);
        Assert.True(server.TryRead(new VoxelAddress(Chunk, 7), out value));
        Assert.True(value.IsEmpty);

        // A replica takes the captured chunk and reads the same cells.
        Assert.True(server.CaptureChunk(Chunk, out var payload).IsSuccess);
        var replica = new InMemoryVoxelBackend();
        Assert.True(replica.ApplyVerifiedChunk(Chunk, payload).IsSuccess);
        // The payload is released back to the server only after the replica has applied it.
        server.ReleaseCapturedChunk(payload);
        Assert.True(replica.TryRead(new VoxelAddress(Chunk, 6), out value));
        Assert.Equal(9U, value.Content.Value);
    }

    [Fact]
    public void RefusedRequestsLeaveTheWorldAsItWas()
    {
        var backend = new InMemoryVoxelBackend();
        var foreign = new VoxelWrite(new VoxelAddress(new ChunkCoord(0, 0, 0), 1), new VoxelValue(new ContentHandle(3)));
        // One write outside the chunk refuses the whole request.
        Assert.Equal(VoxelBackendResultCode.InvalidAddress, backend.Commit(Chunk, new[] { Write(1, 3), foreign }).Code);
        // Cell indices run from 0 to 4095, so index 4096 is an invalid address.
        Assert.Equal(VoxelBackendResultCode.InvalidAddress, backend.Commit(Chunk, new[] { Write(4096, 3) }).Code);
        // Cell 1 is still empty, so the valid write inside the refused first request was not
        // applied.
        Assert.True(backend.TryRead(new VoxelAddress(Chunk, 1), out var value) && value.IsEmpty);
        // A three-byte payload is not a chunk and is refused as InvalidPayload.
        Assert.Equal(VoxelBackendResultCode.InvalidPayload, backend.ApplyVerifiedChunk(Chunk, new byte[3]).Code);

        // While a stable capture is held the world is frozen, and only one capture is lent.
        var stable = default(InMemoryVoxelBackend.StableCaptureScope);
        Assert.True(backend.TryBorrowStableCapture(ref stable).IsSuccess);
        var second = default(InMemoryVoxelBackend.StableCaptureScope);
        Assert.False(backend.TryBorrowStableCapture(ref second).IsSuccess);
        // A commit made while the capture is held is refused with NotReady.
        Assert.Equal(VoxelBackendResultCode.NotReady, backend.Commit(Chunk, new[] { Write(1, 3) }).Code);
        Assert.Equal(InMemoryVoxelBackend.PayloadBytes, stable.MeasurePayloadLength(Chunk));
        stable.Dispose();
        // Using the scope after Dispose throws, and the Dispose is what lets the next commit
        // through.
        Assert.Throws<InvalidOperationException>(() => stable.MeasurePayloadLength(Chunk));
        Assert.True(backend.Commit(Chunk, new[] { Write(1, 3) }).IsSuccess);
    }
}

public class ChunkRevisionStoreTests
{
    /// <summary>
    /// Test budget that sums reserved bytes and gives back each reservation's amount when its
    /// handle is disposed, so a balance of 0 means every reservation was released.
    /// </summary>
    sealed class Budget : IVoxelAuthorityProofBudget
    {
        public long Reserved;
        public IDisposable ReserveAuthorityProof(long modeledBytes)
        {
            Reserved += modeledBytes;
            return new Release(this, modeledBytes);
        }
        sealed class Release(Budget owner, long bytes) : IDisposable
        {
            public void Dispose() => owner.Reserved -= bytes;
        }
    }

    [Fact]
    public void RevisionsAdvanceAndOnlyTheCapturedRevisionIsSaved()
    {
        var store = new ChunkRevisionStore();
        var a = new ChunkCoord(2, 0, 0);
        var b = new ChunkCoord(-1, 5, 0);
        store.CommitAccepted(a);
        store.CommitAccepted(b);
        Assert.Equal(2U, store.CommitAccepted(a));
        // b is listed before a even though a was committed first, which matches the sorted
        // coordinate order in the funded directory test.
        Assert.Equal(new[] { b, a }, store.CaptureDirty());

        // A save of revision 1 is stale once revision 2 is accepted.
        Assert.False(store.MarkSaved(a, 1));
        Assert.True(store.MarkSaved(a, 2));
        Assert.False(store.IsDirty(a));
        Assert.Equal(2U, store.GetRevision(a));

        // With the revision at uint.MaxValue, the next accepted commit cannot advance it and
        // throws OverflowException.
        store.RestoreRevision(a, uint.MaxValue);
        Assert.Throws<OverflowException>(() => store.CommitAccepted(a));
    }

    [Fact]
    public void HeldReservationRefusesOtherMutations()
    {
        var store = new ChunkRevisionStore();
        var chunk = new ChunkCoord(0, 0, 0);
        // The template lease blocks the ordinary mutation paths until it is disposed.
        Assert.True(store.TryReserveTemplateMutation(out var lease));
        // EnterMutation still returns a scope, but IsEntered reports that it did not get in.
        using (var scope = store.EnterMutation()) Assert.False(scope.IsEntered);
        Assert.Throws<InvalidOperationException>(() => store.CommitAccepted(chunk));
        // The lease holder still writes through its own window.
        Assert.Equal(1U, store.CommitAccepted(chunk, lease!));
        lease!.Dispose();
        Assert.Equal(2U, store.CommitAccepted(chunk));
    }

    [Fact]
    public void FundedDirectoryLendsDirtyRowsInCoordinateOrder()
    {
        var budget = new Budget();
        var store = ChunkRevisionStore.ReserveDirectory(budget, 8);
        store.Initialize();
        // After ReserveDirectory and Initialize, the budget holds exactly the quoted size for 8
        // chunks.
        Assert.Equal(ChunkRevisionStore.QuoteDirectoryOwnedBytes(8), budget.Reserved);
        var chunks = new[] { new ChunkCoord(3, 0, 0), new ChunkCoord(-4, 1, 0), new ChunkCoord(0, 0, 9), new ChunkCoord(0, 0, -9), new ChunkCoord(1, -1, 1) };
        foreach (var chunk in chunks) store.CommitAccepted(chunk);
        // chunks[2] is committed twice, so it reaches revision 2 while the others stay at 1; five
        // distinct chunks fit within the capacity of 8.
        store.CommitAccepted(chunks[2]);

        using (var dirty = store.BorrowDirtyCapture())
        {
            var sorted = chunks.OrderBy(c => c).ToArray();
            Assert.Equal(sorted.Length, dirty.Count);
            for (var i = 0; i < dirty.Count; i++) Assert.Equal(sorted[i], dirty.Coordinate(i));
            Assert.Equal(2U, dirty.Revision(Array.IndexOf(sorted, chunks[2])));
            Assert.True(dirty.IsCurrent());
            // A second loan is refused while one is out; a later write makes the rows stale.
            Assert.Throws<InvalidOperationException>(() => store.BorrowDirtyCapture());
            store.CommitAccepted(chunks[0]);
            Assert.False(dirty.IsCurrent());
            // Funded rows only pair with a backend bound to the same issuer.
            dirty.RequireBackend(new InMemoryVoxelBackend(budget));
            Assert.Throws<InvalidOperationException>(() => dirty.RequireBackend(new InMemoryVoxelBackend()));
        }
        store.Dispose();
        // Disposing the store returns every reserved byte to the budget.
        Assert.Equal(0, budget.Reserved);
    }

    [Fact]
    public void RecoveryRestoreAppliesOrRollsBackWholeVectors()
    {
        var store = new ChunkRevisionStore();
        var a = new ChunkCoord(0, 0, 1);
        var b = new ChunkCoord(0, 0, 2);
        store.CommitAccepted(a);
        // Recovery restores need this mutation token, which is held across all three restores
        // below.
        Assert.True(store.TryReserveMutations(out var token));
        var budget = new Budget();

        // Coordinates must be sorted and unique; a refused vector releases what it reserved.
        Assert.Throws<ArgumentException>(() => store.PrepareRecoveryRestore(token!,
            new[] { new ChunkRevisionRecoveryValue(b, 4, false), new ChunkRevisionRecoveryValue(a, 0, false) }, budget));
        Assert.Equal(0, budget.Reserved);

        var restore = store.PrepareRecoveryRestore(token!,
            new[] { new ChunkRevisionRecoveryValue(a, 0, false), new ChunkRevisionRecoveryValue(b, 4, true) }, budget);
        restore.Apply();
        Assert.Equal(0U, store.GetRevision(a));
        Assert.Equal(4U, store.GetRevision(b));
        // Rolling back puts the entry maps back.
        restore.Dispose();
        Assert.Equal(1U, store.GetRevision(a));
        Assert.Equal(0U, store.GetRevision(b));
        Assert.Equal(0, budget.Reserved);

        restore = store.PrepareRecoveryRestore(token!, new[] { new ChunkRevisionRecoveryValue(b, 4, true) }, budget);
        restore.Apply();
        // Complete makes this restore final: b stays dirty and the store becomes fenced.
        restore.Complete();
        token!.Dispose();
        Assert.True(store.IsDirty(b));
        // Completed recovery fences the store against further native mutations.
        Assert.True(store.IsRecoveryFenced);
        Assert.Throws<InvalidOperationException>(() => store.CommitAccepted(a));
    }
}

public class VoxelDeltaTests
{
    [Fact]
    public void BatchKeepsItsDeltasInOrderAndRefusesNulls()
    {
        var chunk = new ChunkCoord(0, 1, 0);
        var writes = new List<VoxelWrite> { new(new VoxelAddress(chunk, 2), VoxelValue.Empty) };
        var delta = new VoxelDelta(chunk, 3, 4, writes);
        // Clearing the caller's list after construction leaves the delta's single write in place,
        // so the delta does not see later changes to the list.
        writes.Clear();
        Assert.Single(delta.Writes);
        var batch = new VoxelDeltaBatch(new[] { delta, new VoxelDelta(new ChunkCoord(0, 2, 0), 0, 1, Array.Empty<VoxelWrite>()) });
        Assert.Equal(2, batch.Count);
        Assert.Same(delta, batch.Deltas[0]);
        Assert.Throws<ArgumentException>(() => new VoxelDeltaBatch(new VoxelDelta[] { null! }));
    }
}

public class WorldStructureRegistryTests
{
    /// <summary>
    /// The one box fills the bottom layer from 0 to 3 on x and z, which is the full 4 by 4 base of
    /// size 4 3 4; the arrival anchor sits at 1 1 1.
    /// </summary>
    const string Hut = "WNBP1\nkey test:hut\nsize 4 3 4\npalette p test:plank\nanchor arrival 1 1 1 0\nbox p 0 0 0 3 0 3\n";
    static readonly ContentKey Overworld = ContentKey.Parse("test:overworld");

    [Fact]
    public void FixedPlacementLandsItsBlueprintByTheArrivalAnchor()
    {
        var hut = WorldStructureBlueprint.Parse(Hut);
        var placement = WorldStructurePlacement.Fixed(ContentKey.Parse("test:hut_site"), hut.Key, Overworld, 100, 40);
        var registry = new WorldStructureRegistry(new[] { hut }, new[] { placement });

        Assert.True(registry.TryGetSite(placement.Key, out var site));
        // The site origin is the placement point less the anchor's x and z of 1: 100 - 1 = 99 and
        // 40 - 1 = 39.
        Assert.Equal(99, site.OriginX);
        Assert.Equal(39, site.OriginZ);
        // A search from x 90, z 40 with range 16 reaches the placement point 10 away on x; the
        // same search in another dimension finds nothing.
        Assert.True(registry.TryFindNearest(Overworld, 1UL, hut.Key, 90, 40, 16, out var nearest));
        Assert.Equal(placement.Key, nearest.Placement.Key);
        Assert.False(registry.TryFindNearest(ContentKey.Parse("test:nether"), 1UL, hut.Key, 90, 40, 16, out _));
        // Building the registry again from the same inputs gives the same Hash.
        Assert.Equal(registry.Hash, new WorldStructureRegistry(new[] { hut }, new[] { placement }).Hash);
    }

    [Fact]
    public void RegistryRefusesBrokenDeclarations()
    {
        var hut = WorldStructureBlueprint.Parse(Hut);
        var unknown = WorldStructurePlacement.Fixed(ContentKey.Parse("test:lost"), ContentKey.Parse("test:tower"), Overworld, 0, 0);
        // A placement whose blueprint key test:tower was never declared is refused.
        Assert.Throws<ArgumentException>(() => new WorldStructureRegistry(new[] { hut }, new[] { unknown }));
        Assert.Throws<ArgumentException>(() => new WorldStructureRegistry(new[] { hut, hut }, Array.Empty<WorldStructurePlacement>()));
        var warded = WorldStructurePlacement.Fixed(ContentKey.Parse("test:warded"), hut.Key, Overworld, 0, 0, warded: true);
        // A warded fixed placement is also refused with this blueprint.
        Assert.Throws<ArgumentException>(() => new WorldStructureRegistry(new[] { hut }, new[] { warded }));
        // Widening the box to x 4 runs past a size of 4, whose last x is 3, so parsing fails.
        Assert.Throws<FormatException>(() => WorldStructureBlueprint.Parse(Hut.Replace("box p 0 0 0 3 0 3", "box p 0 0 0 4 0 3")));
    }
}

public class SurfaceAttachmentPlacementTests
{
    /// <summary>
    /// Fake read view in which a cell missing from Cells returns false and reports occupied, so
    /// unread neighbours never look free.
    /// </summary>
    sealed class View : ISurfaceAttachmentReadView
    {
        public readonly Dictionary<VoxelAddress, (AttachmentFaces Faces, bool Occupied)> Cells = new();
        public bool TryRead(VoxelAddress cell, out AttachmentFaces supportingFaces, out bool occupied)
        {
            var known = Cells.TryGetValue(cell, out var row);
            supportingFaces = row.Faces;
            occupied = !known || row.Occupied;
            return known;
        }
    }

    [Fact]
    public void PlansTheFreeCellAcrossASupportedFaceAndRefusesTheRest()
    {
        var layout = new VoxelGridLayout(16);
        var chunk = new ChunkCoord(0, 0, 0);
        // The support sits on the chunk's top layer, so the target above lies in the next chunk.
        var support = layout.FromCoordinates(chunk, 3, 15, 4);
        var above = layout.FromCoordinates(new ChunkCoord(0, 1, 0), 3, 0, 4);
        var view = new View();
        view.Cells[support] = (AttachmentFaces.PositiveY | AttachmentFaces.NegativeX, true);
        view.Cells[above] = (AttachmentFaces.None, false);

        var plan = default(SurfaceAttachmentPlan);
        // A Top hit on the support plans the cell above it and reports the face as PositiveY.
        Assert.Equal(AttachmentPlacementStatus.Ready, SurfaceAttachmentPlacement.TryPlan(view, layout, support, VoxelHitFace.Top, AttachmentFaces.Floor, ref plan));
        Assert.Equal(above, plan.Target);
        Assert.Equal(VoxelHitFace.PositiveY, plan.Face);

        // The face here is PositiveY, which Walls does not allow.
        Assert.Equal(AttachmentPlacementStatus.FaceNotAllowed, SurfaceAttachmentPlacement.TryPlan(view, layout, support, VoxelHitFace.PositiveY, AttachmentFaces.Walls, ref plan));
        // The west neighbour was never read, and the support offers no east face.
        Assert.Equal(AttachmentPlacementStatus.Unavailable, SurfaceAttachmentPlacement.TryPlan(view, layout, support, VoxelHitFace.NegativeX, AttachmentFaces.All, ref plan));
        // The east neighbour is now known and free, so the refusal that follows comes only from
        // the support having no PositiveX face.
        view.Cells[layout.FromCoordinates(chunk, 4, 15, 4)] = (AttachmentFaces.None, false);
        Assert.Equal(AttachmentPlacementStatus.UnsupportedFace, SurfaceAttachmentPlacement.TryPlan(view, layout, support, VoxelHitFace.PositiveX, AttachmentFaces.All, ref plan));
        view.Cells[above] = (AttachmentFaces.None, true);
        Assert.Equal(AttachmentPlacementStatus.Occupied, SurfaceAttachmentPlacement.TryPlan(view, layout, support, VoxelHitFace.PositiveY, AttachmentFaces.All, ref plan));
        // Index 4096 lies outside the 16 by 16 by 16 chunk, so the request itself is invalid.
        Assert.Equal(AttachmentPlacementStatus.InvalidRequest, SurfaceAttachmentPlacement.TryPlan(view, layout, new VoxelAddress(chunk, 4096), VoxelHitFace.PositiveY, AttachmentFaces.All, ref plan));
    }
}
