/*
 * Checks that a world's commit fence store accepts only the next generation, published against the
 * latest fence. It also checks that the fence is kept across reopening and that loading under
 * another lineage value is refused.
 */
using System;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Persistence;
using Xunit;

namespace IxdeZa.Tests.Persistence;

public class CommitFenceTests
{
    static readonly WorldId World = new(Guid.Parse("0b7e5d8e-91a4-4f62-8d6c-5a9e3f1c2b44"));

    /// <summary>
    /// Builds an encoded manifest whose bundle hash and byte argument follow the generation; the
    /// default lineage matches the 42 the store is opened with.
    /// </summary>
    static byte[] Manifest(ulong generation, ulong lineage = 42UL)
    {
        var owner = new ActorReservationReference(World, new PlayerId(Guid.Parse("2d1f9a34-6b7c-4e58-9f10-3a2b4c5d6e7f")),
            new EntityId(1), new ReservationId(Guid.Parse("9c8b7a65-4321-4fed-8cba-0987654321ab")), 1UL);
        var bundle = new IdentityAwareBundleDescriptor(10, Hash256.Compute(new byte[] { (byte)generation }));
        return IdentityAwareGenerationCodec.Encode(new IdentityAwareGenerationManifest(
            IdentityAwareGenerationManifest.CurrentSchemaVersion, World, WorldGameplayMode.SharedPersistent, generation, (byte)(generation % 2),
            owner, lineage, bundle, bundle, bundle, bundle, bundle, bundle));
    }

    [Fact]
    public void TheFenceAdvancesOneGenerationAtATimeAndSurvivesReopening()
    {
        using var folder = new PersistenceTestFolder();
        string path = folder.File("world.wnfence");
        WorldCommitFence second;
        using (var store = LeasedWorldCommitFenceStore.Open(path, World, 42UL))
        {
            WorldCommitFence first = store.InitializeNew(Manifest(1));
            Assert.Equal(1UL, first.CommittedGeneration);
            second = store.Publish(first, Manifest(2));
            // Publishing again from the stale first fence fails even with a valid next generation,
            // and going from 2 to 4 skips 3 and fails as InvalidPublication.
            Assert.Equal(CommitFenceError.StaleExpectedSnapshot,
                Assert.Throws<CommitFenceException>(() => store.Publish(first, Manifest(2))).Error);
            Assert.Equal(CommitFenceError.InvalidPublication,
                Assert.Throws<CommitFenceException>(() => store.Publish(second, Manifest(4))).Error);
        }
        // Reopening with lineage 42 loads the second fence, while lineage 43 makes Load throw.
        using (var store = LeasedWorldCommitFenceStore.Open(path, World, 42UL))
            Assert.Equal(second, store.Load());
        using (var store = LeasedWorldCommitFenceStore.Open(path, World, 43UL))
            Assert.Throws<CommitFenceException>(() => store.Load());
    }
}
