using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace IxdeZa.Core.Persistence;

/// <summary>
/// Deterministic artifact names added by the identity-aware world family. These paths cover the
/// family/security/allocator/fence/room-slot state that may survive a failed new-world commit and therefore
/// must participate in explicit first-occupancy recovery.
/// </summary>
public static class IdentityAwareWorldStoragePaths
{
    /// <summary>
    /// Suffixes are appended to the base path verbatim. It is only checked for null or whitespace,
    /// never normalized.
    /// </summary>
    public static string GetFamilyMarkerPath(string basePath) =>
        ValidateBasePath(basePath) + ".wnfamily";

    public static string GetSecurityPath(string basePath) =>
        ValidateBasePath(basePath) + ".wnsecurity";

    public static string GetAllocatorPath(string basePath) =>
        ValidateBasePath(basePath) + ".wnallocator";

    public static string GetCommitFencePath(string basePath) =>
        ValidateBasePath(basePath) + ".wnfence";

    /// <summary>
    /// Slot must be 0 or 1. For example, base "w" with slot 1 gives "w.slot1.wnbindings".
    /// </summary>
    public static string GetBindingsSlotPath(string basePath, byte slot) =>
        ValidateBasePath(basePath) + ".slot" + ValidateSlot(slot) + ".wnbindings";

    public static string GetReceiptsSlotPath(string basePath, byte slot) =>
        ValidateBasePath(basePath) + ".slot" + ValidateSlot(slot) + ".wnreceipts";

    /// <summary>
    /// Complete fixed-name universe allowed to remain from a failed never-existed publication. Each atomic
    /// triple contributes current, temporary and backup; the never-existed family is the base, manifest and four
    /// identity-aware metadata triples plus both world/inventory/progression/ability/bindings/receipt room-slot
    /// triples, 54 names with no wildcard or user-enumerated room roster.
    /// </summary>
    public static IReadOnlyList<string> GetNewDestinationArtifactPaths(string basePath)
    {
        string normalized = ValidateBasePath(basePath);
        // Six single triples give 18 names, and two slots of six triples give 36, for 54 in total.
        // A new artifact kind changes this count.
        var paths = new List<string>(54);

        AddAtomicPaths(paths, normalized);
        AddAtomicPaths(paths, GetFamilyMarkerPath(normalized));
        AddAtomicPaths(paths, WorldSaveGenerationCoordinator.GetManifestPath(normalized));
        AddAtomicPaths(paths, GetSecurityPath(normalized));
        AddAtomicPaths(paths, GetAllocatorPath(normalized));
        AddAtomicPaths(paths, GetCommitFencePath(normalized));

        // The bound of 2 matches ValidateSlot, which allows only 0 and 1.
        for (byte slot = 0; slot < 2; slot++)
        {
            AddAtomicPaths(paths, WorldSaveGenerationCoordinator.GetWorldSlotPath(normalized, slot));
            AddAtomicPaths(paths, WorldSaveGenerationCoordinator.GetInventorySlotPath(normalized, slot));
            AddAtomicPaths(paths, WorldSaveGenerationCoordinator.GetProgressionSlotPath(normalized, slot));
            AddAtomicPaths(paths, WorldSaveGenerationCoordinator.GetAbilitySlotPath(normalized, slot));
            AddAtomicPaths(paths, GetBindingsSlotPath(normalized, slot));
            AddAtomicPaths(paths, GetReceiptsSlotPath(normalized, slot));
        }
        return new ReadOnlyCollection<string>(paths);
    }

    private static void AddAtomicPaths(List<string> paths, string currentPath)
    {
        // Each artifact contributes, in order, its current name, then ".tmp", then ".bak".
        paths.Add(currentPath);
        paths.Add(currentPath + ".tmp");
        paths.Add(currentPath + ".bak");
    }

    private static string ValidateBasePath(string basePath)
    {
        if (string.IsNullOrWhiteSpace(basePath)) throw new ArgumentException("A save base path is required.", nameof(basePath));
        return basePath;
    }

    private static byte ValidateSlot(byte slot)
    {
        if (slot > 1) throw new ArgumentOutOfRangeException(nameof(slot));
        return slot;
    }
}
