/*
 * Checks that committed gameplay results become mastery evidence. IsekaiMasteryEvidenceAdapter
 * turns a harvest commit or a bow-shot commit into evidence that names a mastery, and
 * MasteryAuthority awards experience for each piece of evidence only once. Harvest builds a
 * harvest commit on a fixed plot, so a test varies only the id, the commit status and the crop's
 * stage before harvest.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai.Runtime;
using Xunit;

namespace IxdeZa.Tests.PacksIsekai;

public class IsekaiMasteryTests
{
    /// <summary>
    /// One voxel address is used for every harvest; the id passed to Harvest is what makes each
    /// commit different.
    /// </summary>
    static readonly VoxelAddress Plot = new(new ChunkCoord(1, 1, 1), 5);

    static IsekaiHarvestMasteryCommit Harvest(IsekaiWorld world, ulong id, IsekaiMasteryEvidenceCommitStatus status, CropStage before)
    {
        // The crop is created at the given stage, and the accepted result moves it to Harvested at
        // tick 250. The adapter therefore sees both the stage before and the stage after.
        var crop = new CropState(new CropInstanceId(id), world.Actor, Plot, world.Pack.Content.Resolve(BuiltInWorldPackIds.RiceCrop), before, 120U, true);
        var result = FarmingTransactionResult.Accept(crop.WithStage(CropStage.Harvested, 250U));
        // The same id serves as the commit id and the crop id, so a repeated id gives the same
        // evidence; the other arguments are fixed for every call.
        return new IsekaiHarvestMasteryCommit(id, status, world.Actor, crop, result, 3, 1000, 1000, 1000, 1, 250UL);
    }

    [Fact]
    public void AHarvestCommitsFarmingEvidenceOnceAndADuplicateIsRefused()
    {
        var world = new IsekaiWorld();
        var adapter = new IsekaiMasteryEvidenceAdapter(world.Pack);
        var mastery = new MasteryAuthority(world.Pack, world.Progressions);

        // The composition root passes Accepted, the acceptance probe Resolved: both are a committed harvest.
        Assert.True(adapter.TryCreateHarvestEvidence(Harvest(world, 7, IsekaiMasteryEvidenceCommitStatus.Accepted, CropStage.Watered), out var evidence));
        Assert.Equal(world.Pack.Content.Resolve(BuiltInWorldPackIds.MasteryFarming), evidence.Mastery);
        var first = mastery.TryCommit(evidence, world.Progression.Revision);
        Assert.Equal(MasteryAwardStatus.Accepted, first.Status);
        Assert.True(first.AwardedExperience > 0);

        // The same evidence committed again at the same revision is refused as DuplicateEvidence,
        // so repeats are detected from the evidence itself.
        Assert.Equal(MasteryAwardStatus.DuplicateEvidence, mastery.TryCommit(evidence, world.Progression.Revision).Status);
    }

    [Fact]
    public void OnlyACommittedHarvestOfAWateredCropIsEvidence()
    {
        var world = new IsekaiWorld();
        var adapter = new IsekaiMasteryEvidenceAdapter(world.Pack);
        // A Resolved harvest of a watered crop counts, a Miss does not, and a Committed harvest of
        // a crop that was still Growing does not, because the crop must have been watered first.
        Assert.True(adapter.TryCreateHarvestEvidence(Harvest(world, 8, IsekaiMasteryEvidenceCommitStatus.Resolved, CropStage.Watered), out _));
        Assert.False(adapter.TryCreateHarvestEvidence(Harvest(world, 9, IsekaiMasteryEvidenceCommitStatus.Miss, CropStage.Watered), out _));
        Assert.False(adapter.TryCreateHarvestEvidence(Harvest(world, 10, IsekaiMasteryEvidenceCommitStatus.Committed, CropStage.Growing), out _));
    }

    [Fact]
    public void ABowHitSpendsAnArrowAndIsBowEvidenceWhileAMissIsNot()
    {
        var world = new IsekaiWorld();
        var equipment = new EquipmentStore();
        equipment.Create(world.Actor);
        equipment.TryGet(world.Actor, out var worn);
        // The bow goes in MainHand with the bow mastery key attached, which the adapter later
        // reports as the evidence's mastery.
        Assert.True(equipment.TryEquip(world.Actor, worn.Revision, EquipmentSlot.MainHand, new ItemInstanceId(1UL),
            world.Pack.Content.Resolve(BuiltInWorldPackIds.WoodenBowItem), out _, world.Pack.Content.Resolve(BuiltInWorldPackIds.MasteryBow)));
        // Only two arrows are given: the hit uses one and the miss uses the other, so the third
        // shot has none left.
        world.Give(BuiltInWorldPackIds.IronArrowItem, 2);
        var adapter = new IsekaiMasteryEvidenceAdapter(world.Pack);

        Assert.True(IsekaiRegionalAdventureCatalog.TryExecuteBowShot(world.Pack, equipment, world.Inventories, world.Actor, world.RoadMimic,
            BuiltInWorldPackIds.RoadMimicCreature, true, 9U, 21UL, 5UL, out var hit));
        Assert.True(hit.HitConfirmed);
        Assert.True(adapter.TryCreateCombatEvidence(hit.Commit!.Value, out var evidence));
        Assert.Equal(world.Pack.Content.Resolve(BuiltInWorldPackIds.MasteryBow), evidence.Mastery);

        Assert.True(IsekaiRegionalAdventureCatalog.TryExecuteBowShot(world.Pack, equipment, world.Inventories, world.Actor, world.RoadMimic,
            BuiltInWorldPackIds.RoadMimicCreature, false, 9U, 22UL, 6UL, out var miss));
        // A miss still produces a commit, but the adapter makes no evidence from it.
        Assert.False(adapter.TryCreateCombatEvidence(miss.Commit!.Value, out _));
        Assert.False(IsekaiRegionalAdventureCatalog.TryExecuteBowShot(world.Pack, equipment, world.Inventories, world.Actor, world.RoadMimic,
            BuiltInWorldPackIds.RoadMimicCreature, true, 9U, 23UL, 7UL, out var empty));
        // With no arrows the shot returns false, and InventoryError gives NotEnoughItems as the
        // reason.
        Assert.Equal(InventoryMutationError.NotEnoughItems, empty.InventoryError);
    }
}
