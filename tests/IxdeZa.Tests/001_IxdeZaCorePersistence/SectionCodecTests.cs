/*
 * Round-trip tests for the save section codecs. Each test builds a checkpoint or image, runs it
 * through the codec's Encode then Decode, and compares chosen fields. The market and creative
 * receipt tests also feed in foreign or damaged bytes and expect the codec's own exception.
 * Sections inside an ability save are nullable, so the image test dereferences them with the
 * null-forgiving operator once it knows they were written.
 */
using System;
using System.IO;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Simulation;
using Xunit;

namespace IxdeZa.Tests.Persistence;

public class SectionCodecTests
{
    [Fact]
    public void AbilitySavesCarryHouseholdAppearanceAndDropSections()
    {
        var content = SmallWorld.Content();
        var anchor = new RespawnAnchorSaveState(ContentKey.Parse("test:overworld"), new VoxelAddress(new ChunkCoord(0, 1, 0), 5), ContentKey.Parse("test:stone"));
        // The decoded value is compared to this one as a whole, so every field of it must survive
        // encoding.
        var dna = new CharacterDna(42, CharacterSex.Male, CharacterAge.Elder, 1, 1700, 3, 3, 3, 3, 3, 50);
        var drop = new DroppedItemSaveState(new EntityId(11), 2, ContentKey.Parse("test:apple"), 4, new VoxelAddress(new ChunkCoord(0, 0, 0), 1));
        // CaptureEmpty supplies a header matching the small world's pack and content. The
        // household and appearance sections are then attached with the With methods.
        AbilitySaveImage image = new AbilityPersistenceService()
            .CaptureEmpty(SmallWorld.Pack, SmallWorld.Version, SmallWorld.PackSet, content)
            .WithHousehold(new HouseholdCheckpoint(16, null, anchor))
            .WithAppearance(new CharacterAppearanceCheckpoint(new[] { new CharacterAppearanceSaveState(new EntityId(3), dna) }));
        // The drop section is attached through the constructor. The household and appearance from
        // the previous image are passed back in, so they are kept in the new image.
        image = new AbilitySaveImage(image.Header, image.Actors, drops: new DroppedItemCheckpoint(16, 1, new[] { drop }),
            household: image.Household, appearance: image.Appearance);

        AbilitySaveImage decoded = AbilitySaveCodec.Decode(AbilitySaveCodec.Encode(image));
        Assert.Equal(anchor.Anchor, decoded.Household!.Respawn.Anchor);
        Assert.True(decoded.Appearance!.TryGet(new EntityId(3), out CharacterDna back));
        Assert.Equal(dna, back);
        Assert.Equal(new EntityId(11), decoded.Drops!.Items[0].Entity);
        Assert.Equal((ushort)4, decoded.Drops.Items[0].Quantity);
    }

    [Fact]
    public void TimedProjectilesRoundTrip()
    {
        var owner = new EntityId(4);
        // The asserts below show the third argument comes back as NextInstanceId 8. The one
        // projectile entry and the one use entry belong to the same owner.
        var checkpoint = new TimedProjectileCheckpoint(Hash256.Compute(new byte[] { 5 }), 20, 8,
            new[] { new TimedProjectileCheckpointEntry(3, owner, ContentKey.Parse("test:bomb"), new AbilityVector(1, 2, 3), new AbilityVector(0, -1, 0), 40, false) },
            new[] { new TimedProjectileUseCheckpoint(owner, 7, 12) });
        TimedProjectileCheckpoint decoded = TimedProjectileCheckpointCodec.Decode(TimedProjectileCheckpointCodec.Encode(checkpoint));
        Assert.Equal(8UL, decoded.NextInstanceId);
        Assert.Equal(40U, decoded.Projectiles[0].RemainingFuseTicks);
        Assert.Equal(new AbilityVector(1, 2, 3), decoded.Projectiles[0].Position);
        Assert.Equal(12U, decoded.Uses[0].RemainingCooldownTicks);
    }

    [Fact]
    public void SettlementMarketsRoundTripAndRefuseAForeignPayload()
    {
        var market = new MarketSaveSnapshot(ContentKey.Parse("test:market"), 3, 250, 99,
            new[] { new CommodityStockSnapshot(ContentKey.Parse("test:apple"), 12, 90) });
        var decoded = SettlementMarketSaveCodec.Decode(SettlementMarketSaveCodec.Encode(new[] { market }));
        Assert.Equal(250, decoded[0].Currency);
        Assert.Equal(12, decoded[0].Commodities[0].CurrentStock);
        Assert.Equal(ContentKey.Parse("test:apple"), decoded[0].Commodities[0].ItemKey);
        // Sixteen zero bytes are not a market payload, so Decode must throw WorldSaveException
        // rather than return an empty list.
        Assert.Throws<WorldSaveException>(() => SettlementMarketSaveCodec.Decode(new byte[16]));
    }

    [Fact]
    public void AbilityActorsKeepTheirStatusesAndLoadouts()
    {
        var content = SmallWorld.Content();
        var actor = new EntityId(6);
        var ability = new ContentHandle(21);
        // The status records the authored invocation that applied it, and the decode below checks
        // that AuthoredAbility survives inside SourceInvocation.
        var status = new AbilityStatusSaveState(new ContentHandle(30), AbilityInvocation.Authored(ability), actor, 2, 15, AbilityStatePersistence.SaveAndReconnect);
        var loadout = new AbilityLoadoutSaveState(1, true, ability, default, 0U);
        AbilitySaveImage empty = new AbilityPersistenceService().CaptureEmpty(SmallWorld.Pack, SmallWorld.Version, SmallWorld.PackSet, content);
        // The actor has no resources or cooldowns but one known ability, one status and one
        // loadout. The loadouts argument is passed by name.
        var image = new AbilitySaveImage(empty.Header, new[]
        {
            new AbilityActorSaveState(actor, 4, Array.Empty<AbilityResourceRuntimeState>(), new[] { ability },
                Array.Empty<AbilityCooldownSaveState>(), new[] { status }, loadouts: new[] { loadout }),
        });

        AbilityActorSaveState decoded = AbilitySaveCodec.Decode(AbilitySaveCodec.Encode(image)).Actors[0];
        Assert.Equal(actor, decoded.Actor);
        Assert.Equal(new ContentHandle(30), decoded.Statuses[0].Status);
        Assert.Equal(ability, decoded.Statuses[0].SourceInvocation.AuthoredAbility);
        Assert.Equal(15U, decoded.Statuses[0].RemainingTicks);
        Assert.Equal((byte)1, decoded.Loadouts[0].Slot);
        Assert.Equal(ability, decoded.Loadouts[0].AuthoredAbility);
    }

    [Fact]
    public void SurfaceAttachmentsRoundTripWithTheirDebit()
    {
        var layout = new IxdeZa.Core.World.VoxelGridLayout(16);
        var support = new VoxelAddress(new ChunkCoord(0, 0, 0), 100);
        // The target is derived from the support voxel and the PositiveY face, so the stored
        // object carries both addresses and the face. The decode checks the target comes back
        // unchanged.
        Assert.True(IxdeZa.Core.World.SurfaceAttachmentPlacement.TryGetTarget(layout, support, IxdeZa.Core.World.VoxelHitFace.PositiveY, out VoxelAddress target));
        var owner = new EntityId(2);
        // Alongside the objects, the checkpoint stores one sequence value per owner as pairs, and
        // these come back as a dictionary lookup.
        var checkpoint = new SurfaceAttachmentCheckpoint(Hash256.Compute(new byte[] { 9 }), 16,
            new[] { new SurfaceAttachmentObject(new EntityId(8), owner, ContentKey.Parse("test:torch"), support, target, IxdeZa.Core.World.VoxelHitFace.PositiveY, SurfaceAttachmentDebit.Consumed) },
            new[] { new System.Collections.Generic.KeyValuePair<EntityId, ulong>(owner, 3) });
        SurfaceAttachmentCheckpoint decoded = SurfaceAttachmentCheckpointCodec.Decode(SurfaceAttachmentCheckpointCodec.Encode(checkpoint));
        Assert.Equal(target, decoded.Objects[0].Target);
        Assert.Equal(SurfaceAttachmentDebit.Consumed, decoded.Objects[0].Debit);
        Assert.Equal(3UL, decoded.Sequences[owner]);
    }

    [Fact]
    public void TemplateReceiptsRoundTripWithTheirCosts()
    {
        var actor = new EntityId(2);
        // The receipt carries its anchor, a quarter-turn count of 3 and a cost map of six planks,
        // and the decode checks all three.
        var receipt = new TemplatePlacementReceipt(new EntityId(12), actor, 1, ContentKey.Parse("test:hut"), ContentKey.Parse("test:hut_kit"),
            new VoxelAddress(new ChunkCoord(1, 0, 0), 40), 3, false,
            new System.Collections.Generic.Dictionary<ContentKey, int> { [ContentKey.Parse("test:plank")] = 6 });
        // Like the attachment checkpoint, template receipts travel with per-actor sequence pairs.
        var checkpoint = new VoxelTemplateCheckpoint(Hash256.Compute(new byte[] { 4 }), 16, new[] { receipt },
            new[] { new System.Collections.Generic.KeyValuePair<EntityId, ulong>(actor, 1) });
        TemplatePlacementReceipt decoded = VoxelTemplateCheckpointCodec.Decode(VoxelTemplateCheckpointCodec.Encode(checkpoint)).Receipts[0];
        Assert.Equal(receipt.Anchor, decoded.Anchor);
        Assert.Equal(3, decoded.QuarterTurns);
        Assert.Equal(6, decoded.Costs[ContentKey.Parse("test:plank")]);
    }

    [Fact]
    public void CreativeReceiptsRoundTripAndAreRefusedWhenDamaged()
    {
        var world = new IxdeZa.Core.Network.WorldId(Guid.Parse("5e4d3c2b-1a09-4f8e-8d7c-6b5a49382716"));
        var owner = new IxdeZa.Core.Network.ActorReservationReference(world, new IxdeZa.Core.Network.PlayerId(Guid.Parse("11111111-2222-4333-8444-555555555555")),
            new EntityId(1), new IxdeZa.Core.Network.ReservationId(Guid.Parse("66666666-7777-4888-9999-aaaaaaaaaaaa")), 1);
        var stream = new IxdeZa.Core.Network.OperationStreamId(Guid.Parse("bbbbbbbb-cccc-4ddd-8eee-ffffffffffff"));
        CreativeInventoryMutation grant = CreativeInventoryMutation.GrantItems(owner, 9, stream, 1, ContentKey.Parse("test:apple"), 5, 3);
        // The committed receipt is created from the grant and its result, and it carries a
        // PayloadHash that the decode checks for equality.
        CreativeOperationReceipt receipt = CreativeOperationReceiptCodec.CreateCommittedReceipt(grant, 2, new CreativeInventoryReceiptResult(4, -1, 5));
        var bundle = new CreativeOperationReceiptBundle(owner, 9, 2, stream, 1, new[] { receipt });

        byte[] bytes = CreativeOperationReceiptCodec.EncodeBundle(bundle);
        CreativeOperationReceiptBundle decoded = CreativeOperationReceiptCodec.DecodeBundle(bytes);
        // The decoded bundle must report a committed high-water mark of 1 and keep the receipt's
        // operation and payload hash.
        Assert.Equal(1UL, decoded.CommittedHighWater);
        Assert.Equal(receipt.PayloadHash, decoded.Receipts[0].PayloadHash);
        Assert.Equal(CreativeOperation.GrantItems, decoded.Receipts[0].Operation);
        // Flipping a single bit 40 bytes from the end of the encoding must make DecodeBundle throw
        // CreativeOperationReceiptException rather than return altered receipts.
        bytes[bytes.Length - 40] ^= 1;
        Assert.Throws<CreativeOperationReceiptException>(() => CreativeOperationReceiptCodec.DecodeBundle(bytes));
    }
}
