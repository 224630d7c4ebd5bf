using System;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Persistence;

/// <summary>
/// Owns the capture/restore boundary for entity stores. Gameplay systems should mutate equipment and inventories
/// and then ask this service to persist them; it should not reach into save file internals to write item state.
/// Restore is two-phase: every bound and compatibility check completes before the caller begins replacing live
/// room state.
/// </summary>
public sealed class InventoryPersistenceService
{
    private readonly AtomicInventorySaveStore _store;

    public InventoryPersistenceService(AtomicInventorySaveStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    public void CaptureAndSave(
        string path,
        ContentKey gamePackId,
        SemanticVersion gamePackVersion,
        Hash256 packSetHash,
        FrozenContentRegistry content,
        InventoryStore inventories,
        EquipmentStore? equipments = null)
    {
        // Capture completes before Save runs, so a capture that throws writes nothing.
        _store.Save(path, Capture(gamePackId, gamePackVersion, packSetHash, content, inventories, equipments));
    }

    public InventorySaveImage Capture(
        ContentKey gamePackId,
        SemanticVersion gamePackVersion,
        Hash256 packSetHash,
        FrozenContentRegistry content,
        InventoryStore inventories,
        EquipmentStore? equipments = null)
    {
        if (content is null) throw new ArgumentNullException(nameof(content));
        if (inventories is null) throw new ArgumentNullException(nameof(inventories));
        // The header records version 3 and the registry's mapping and content hashes, which
        // PrepareRestore later checks.
        var header = new InventorySaveHeader(
            3,
            gamePackId,
            gamePackVersion,
            packSetHash,
            content.MappingHash,
            content.ContentHash);
        return new InventorySaveImage(
            header,
            inventories.CaptureAll(),
            equipments?.CaptureAll() ?? Array.Empty<EquipmentSnapshot>());
    }

    public InventoryRestorePackage PrepareRestore(
        string path,
        ContentKey expectedGamePackId,
        SemanticVersion expectedGamePackVersion,
        Hash256 expectedPackSetHash,
        FrozenContentRegistry content)
    {
        if (content is null) throw new ArgumentNullException(nameof(content));
        // Loading and validation finish before anything is returned. Any error other than None
        // throws, so live stores are never touched.
        InventoryRestorePackage package = _store.Load(path);
        InventorySaveCompatibilityError error = InventorySaveCompatibility.Validate(
            package.Image.Header,
            expectedGamePackId,
            expectedGamePackVersion,
            expectedPackSetHash,
            content);
        if (error != InventorySaveCompatibilityError.None)
            throw new InventorySaveException(InventorySaveError.IncompatibleContent, "Inventory save compatibility check failed: " + error + ".");
        return package;
    }

    /// <summary>
    /// Applies a fully prepared stores-only package. Callers still own higher-level room/session quiescence: do not
    /// commit while gameplay may concurrently mutate these snapshot stores, and perform a complete cross-store
    /// transaction elsewhere if inventories must change with other world state.
    /// </summary>
    public void CommitRestore(InventoryRestorePackage package, InventoryStore inventories, EquipmentStore? equipments = null)
    {
        if (package is null) throw new ArgumentNullException(nameof(package));
        if (inventories is null) throw new ArgumentNullException(nameof(inventories));
        // Inventories are replaced before equipment. With a null equipment store only inventories
        // change.
        inventories.ReplaceAll(package.Image.Inventories);
        equipments?.ReplaceAll(package.Image.Equipments);
    }
}
