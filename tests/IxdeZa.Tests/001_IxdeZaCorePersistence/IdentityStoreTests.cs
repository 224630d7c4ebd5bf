/*
 * Checks the leased file store behind the durable entity-id allocator. Ids already issued stay
 * issued after the file is reopened. A stale publish, a second initialization, an identity
 * mismatch and damaged bytes each fail with their own AllocatorStoreError. Open takes a path, a
 * world id and a numeric value. Reopening with the same world and value finds the earlier state; a
 * different value is refused.
 */
using System;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Persistence;
using Xunit;

namespace IxdeZa.Tests.Persistence;

public class EntityAllocatorStoreTests
{
    /// <summary>
    /// A fixed world id, so every reopening in a test presents the same world identity.
    /// </summary>
    static readonly WorldId World = new(Guid.Parse("6a1f8f1e-3c55-4d8e-9a53-0b0c6b1d2e11"));

    [Fact]
    public void IssuedIdsAreDurableAcrossReopening()
    {
        using var folder = new PersistenceTestFolder();
        string path = folder.File("world.wnalloc");
        // Each store sits in its own using block, so it is disposed before the path is opened
        // again. The last test shows a second Open on a held path throws IOException.
        using (var store = LeasedWorldEntityAllocatorStore.Open(path, World, 42UL))
        {
            store.InitializeNew();
            var allocator = new DurableWorldEntityIdAllocator(store);
            Assert.Equal(new EntityId(1), allocator.Allocate());
            Assert.Equal(new EntityId(2), allocator.Allocate());
        }
        using (var store = LeasedWorldEntityAllocatorStore.Open(path, World, 42UL))
        {
            // Two allocations left the high-water mark at 2, so a new allocator on the reopened
            // store continues at 3 and never reissues 1 or 2.
            Assert.Equal(2UL, store.Load().HighWater);
            Assert.Equal(new EntityId(3), new DurableWorldEntityIdAllocator(store).Allocate());
        }
    }

    [Fact]
    public void StaleForeignOrDamagedStateIsRefused()
    {
        using var folder = new PersistenceTestFolder();
        string path = folder.File("world.wnalloc");
        using (var store = LeasedWorldEntityAllocatorStore.Open(path, World, 42UL))
        {
            WorldEntityAllocatorState initial = store.InitializeNew();
            // Preparing from the same initial state twice gives two competing successors.
            // Publishing the first one makes initial stale, so publishing the replay against it
            // must fail.
            Assert.True(initial.TryPrepareNext(out WorldEntityAllocatorState next, out _));
            store.Publish(initial, next);
            Assert.True(initial.TryPrepareNext(out WorldEntityAllocatorState replay, out _));
            Assert.Equal(AllocatorStoreError.StaleExpectedSnapshot,
                Assert.Throws<AllocatorStoreException>(() => store.Publish(initial, replay)).Error);
            Assert.Equal(AllocatorStoreError.AlreadyInitialized,
                Assert.Throws<AllocatorStoreException>(() => store.InitializeNew()).Error);
        }
        // The only change is the numeric value passed to Open, and Load rejects it as
        // IncompatibleIdentity.
        using (var store = LeasedWorldEntityAllocatorStore.Open(path, World, 43UL))
            Assert.Equal(AllocatorStoreError.IncompatibleIdentity,
                Assert.Throws<AllocatorStoreException>(() => store.Load()).Error);

        byte[] bytes = System.IO.File.ReadAllBytes(path);
        // Flipping one bit in the written file must make Load report InvalidData rather than
        // return changed allocator state.
        bytes[20] ^= 1;
        System.IO.File.WriteAllBytes(path, bytes);
        using (var store = LeasedWorldEntityAllocatorStore.Open(path, World, 42UL))
            Assert.Equal(AllocatorStoreError.InvalidData,
                Assert.Throws<AllocatorStoreException>(() => store.Load()).Error);
    }

    [Fact]
    public void TheAllocatorPathCanBeLeasedOnlyOnce()
    {
        using var folder = new PersistenceTestFolder();
        string path = folder.File("world.wnalloc");
        using var first = LeasedWorldEntityAllocatorStore.Open(path, World, 42UL);
        Assert.Throws<System.IO.IOException>(() => LeasedWorldEntityAllocatorStore.Open(path, World, 42UL));
    }
}
