/*
 * Builds world slots on disk in the layout the menu's world catalog reads, then checks how the
 * catalog lists an intact slot beside one whose world image was cut short. WriteWorld is shared
 * with the deletion tests in MenuTests and TildeWorldDeletionTests; every caller passes the
 * PlayerProcess whose Home the launched program reads.
 */
using System;
using System.IO;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Persistence;
using IxdeZa.Tests.Start;
using Xunit;

namespace IxdeZa.Tests.Menu;

public sealed class WorldCatalogMenuTests
{
    /// <summary>
    /// Writes a world slot as the catalog reads it (family marker, manifest, active world image) under
    /// the menu's catalog root in the player's HOME, and returns the slot folder.
    /// </summary>
    internal static string WriteWorld(PlayerProcess player, string name)
    {
        Guid id = Guid.NewGuid();
        // Unity keeps persistent data under HOME/.config/unity3d on Linux. The listed name comes
        // from this folder, since nothing else written here holds it, and the id follows "--" in
        // "N" form (32 hex digits, no hyphens).
        string folder = Path.Combine(player.Home, ".config", "unity3d", "IxdeZa", "IxdeZa", "Worlds", name + "--" + id.ToString("N"));
        Directory.CreateDirectory(folder);
        string basePath = Path.Combine(folder, "world");
        var world = new WorldId(id);
        var header = new WorldSaveHeader(WorldSaveHeader.CurrentSchemaVersion, ContentKey.Parse("built_in:base"), SemanticVersion.Parse("1.0.0"),
            Hash256.Compute(new byte[] { 1 }), Hash256.Compute(new byte[] { 2 }), Hash256.Compute(new byte[] { 3 }));
        byte[] image = WorldSaveCodec.Encode(new WorldSaveImage(header, Array.Empty<WorldChunkSnapshot>()));
        var other = new IdentityAwareBundleDescriptor(1, Hash256.Compute(new byte[] { 0 }));
        var owner = new ActorReservationReference(world, new PlayerId(Guid.NewGuid()), new EntityId(1), new ReservationId(Guid.NewGuid()), 1UL);
        // The world-image descriptor records the encoded image's exact length and hash, so slot 0
        // agrees with the manifest only while its bytes stay as written; one shared descriptor
        // fills the five other bundles.
        var manifest = new IdentityAwareGenerationManifest(IdentityAwareGenerationManifest.CurrentSchemaVersion, world, WorldGameplayMode.Standard, 1UL, 0,
            owner, 42UL, new IdentityAwareBundleDescriptor((uint)image.Length, Hash256.Compute(image)), other, other, other, other, other);
        File.WriteAllBytes(IdentityAwareWorldStoragePaths.GetFamilyMarkerPath(basePath), IdentityAwareWorldFamilyIntent.EncodeMarker());
        File.WriteAllBytes(WorldSaveGenerationCoordinator.GetManifestPath(basePath), IdentityAwareGenerationCodec.Encode(manifest));
        File.WriteAllBytes(WorldSaveGenerationCoordinator.GetWorldSlotPath(basePath, 0), image);
        return folder;
    }

    [Fact]
    public void ATruncatedWorldImageListsAsUnreadableBesideTheOtherWorlds()
    {
        using var player = new PlayerProcess();
        WriteWorld(player, "Intact");
        string broken = WriteWorld(player, "Broken");
        // The slot file is named directly here, so the name must agree with
        // GetWorldSlotPath(basePath, 0). Cutting it to 20 bytes leaves the manifest pointing at a
        // length and hash that the file no longer has.
        using (var file = new FileStream(Path.Combine(broken, "world.slot0.wnworld"), FileMode.Open)) file.SetLength(20);

        var (exit, output) = player.Run("wait 5\nclick Thế giới\nwait 3\nscreen\n");

        Assert.Equal(0, exit);
        // The broken slot is still listed, marked (disabled), next to the intact one, so one bad
        // slot does not hide the rest of the list.
        Assert.Contains("[Broken Cơ bản · Sáng tạo · Dữ liệu thế giới bị thiếu hoặc không đọc được.] (disabled)", output);
        Assert.Contains("[Intact Cơ bản · Sinh tồn · Sẵn sàng]", output);
    }
}
