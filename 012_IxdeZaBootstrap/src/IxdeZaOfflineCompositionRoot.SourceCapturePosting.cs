/*
 * Posts template-source captures paired with a current-source retirement, and handles spawn-egg
 * placement and spell aiming for the offline composition root. Each internal Post entry point
 * fixes a set of flags and then forwards them to PostCurrentSourceRetirement. Most entry points
 * first check a lease, a transfer and the matching transfer posting requirement.
 * PostCurrentSourceRetirement derives the same requirement from those flags, validates thread,
 * state and inputs, and reserves an authority proof. It then builds a
 * NativeRootSourceRetirementHandle, stores it in _sourceRetirement and _sourceRetirementToken, and
 * runs PostTemplateSourceCaptureCore. The egg and aim code reads the voxel environment, the
 * crosshair hit and the player controller to pick spawn positions and aim targets.
 */
using System;
using System.Diagnostics;
using System.Threading;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Managing.Object;
using FishNet.Transporting.Tugboat;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using VoxelPlay;
using IxdeZa.Core.Application;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.Entities;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai.Runtime;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap
{
public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
{
    /// <summary>
    /// Plainest entry: with no tracking lease and no transfer, every posting requirement in the
    /// core is skipped. Because requiredGroup stays false, requested must be non-null.
    /// </summary>
    internal SourceRetirementRequest
        PostTemplateSourceCaptureWithCurrentSourceRetirement(
            VoxelAddress anchor,
            int turns,
            ulong sequence,
            uint inventoryRevision,
            int selectedSlot,
            NativeStorageBudget budget,
            NativeDeadline deadline,
            CancellationToken cancellation,
            VoxelChunk requested)
    {
        return PostCurrentSourceRetirement(
            anchor,
            turns,
            sequence,
            inventoryRevision,
            selectedSlot,
            budget,
            deadline,
            cancellation,
            requested,
            null);
    }

    /// <summary>
    /// Shared core for every entry point. Callers set flags cumulatively: a more specialised
    /// variant also sets the flags of the variants it extends. The if/else chain below enforces
    /// only the first flag it meets in its fixed order, so keep that order when adding a flag.
    /// Callers pass requested as null only when requiredGroup is true.
    /// </summary>
    private SourceRetirementRequest PostCurrentSourceRetirement(
        VoxelAddress anchor,
        int turns,
        ulong sequence,
        uint inventoryRevision,
        int selectedSlot,
        NativeStorageBudget budget,
        NativeDeadline deadline,
        CancellationToken cancellation,
        VoxelChunk requested,
        NativeStorageBudget.PayloadTrackingMetadataLease tracking,
        bool requiredReadManifest = false,
        NativeCurrentValueTransfer transfer = null,
        bool requiredGroup = false,
        bool combined = false,
        bool sourceWriterCut = false,
        bool conditionalWriteLookup = false,
        bool cachedNullWriteLookup = false,
        bool immediateVegetationRing = false,
        bool nextVegetationDestination = false,
        bool orientation = false,
        bool explicitGrowth = false,
        bool nativeGrowth = false,
        bool readyWrite = false,
        bool wholeTree = false,
        int graphProfile = 0,
        bool rootReadDirectory = false)
    {
        // A supplied lease must be active for this budget before anything else runs; a null lease
        // skips the check.
        tracking?.RequireActive(budget);
        // This root read-directory check is added to whatever the chain below picks. With no other
        // flag set, the chain falls through to RequirePosting with requiredGroup, so the
        // read-directory variant enforces both requirements.
        if (rootReadDirectory) transfer.RequireRootSourceReadDependencyPosting(budget, tracking);
        // Only profile 0, or profile 2 together with wholeTree, gets past this line. For example,
        // graphProfile 2 with wholeTree false, or graphProfile 1 with any flags, throws here
        // before any reservation.
        if (graphProfile != 0) { if (!wholeTree || graphProfile != 2) throw new InvalidOperationException("CURRENT composed graph posting profile mismatch."); }
        // The first matching flag wins, so wholeTree outranks readyWrite, nativeGrowth and the
        // rest. For example, the native-growth entry also sets orientation and explicitGrowth, yet
        // only RequireNativeVegetationGrowthPosting runs. Every branch uses ?., so a null transfer
        // skips the requirement entirely.
        if (wholeTree && graphProfile == 2) transfer?.RequireWholeTreePhysicalGraphsPosting(budget, tracking);
        else if (wholeTree) transfer?.RequireWholeTreePosting(budget, tracking);
        else if (readyWrite) transfer?.RequireReadyWritePosting(budget, tracking);
        else if (nativeGrowth) transfer?.RequireNativeVegetationGrowthPosting(budget, tracking);
        else if (explicitGrowth) transfer?.RequireExplicitVegetationGrowthPosting(budget, tracking);
        else if (orientation) transfer?.RequireVegetationOrientationPosting(budget, tracking);
        else if (nextVegetationDestination)
            transfer?.RequireNextVegetationDestinationPosting(budget, tracking);
        else if (immediateVegetationRing)
            transfer?.RequireImmediateVegetationRingPosting(budget, tracking);
        else if (cachedNullWriteLookup)
            transfer?.RequireCachedNullWriteLookupPosting(budget, tracking);
        else if (conditionalWriteLookup)
            transfer?.RequireConditionalWriteLookupPosting(budget, tracking);
        else if (sourceWriterCut)
            transfer?.RequireSourceWriterCutPosting(budget, tracking);
        else if (combined)
            transfer?.RequireCombinedPosting(budget, tracking);
        else transfer?.RequirePosting(budget, tracking, requiredGroup);
        // Thread and clear-state checks run before anything is reserved, so a failure here leaves
        // nothing to release.
        RequireTemplateSourceThread();
        RequireSourceRetirementClear();
        // requested may be null only for required-group postings, and the environment must exist
        // and be initialized. Any failure here throws before the authority proof is reserved, so
        // the catch below never sees it.
        if (budget == null || deadline == null ||
            (!requiredGroup && requested == null) ||
            environment == null || !environment.initialized)
            throw new InvalidOperationException(
                "Current-source retirement posting is unavailable.");

        // Read-directory postings reserve 8200 and all others reserve 8192; the value is passed
        // straight to the budget.
        IDisposable authority = budget.ReserveAuthorityProof(
            rootReadDirectory ? 8200 : 8192);
        // handle stays null until its constructor returns. That is how the catch tells a failed
        // construction, with only the bare authority to release, from a later failure, which is
        // cleaned up through the handle.
        NativeRootSourceRetirementHandle handle = null;
        try
        {
            handle = new NativeRootSourceRetirementHandle(
                this,
                requested,
                authority,
                requiredReadManifest,
                transfer);
            // The handle now owns the authority proof. Clearing the local stops the catch from
            // disposing the proof a second time if a later step throws.
            authority = null;
            // The handle and its token are recorded before PostTemplateSourceCaptureCore runs, so
            // both fields are already set during that call.
            _sourceRetirement = handle;
            _sourceRetirementToken = handle.Token;
            // The capture core always gets false for its ninth argument, and rootReadDirectory is
            // passed for both trailing flags. The returned request bundles the capture result with
            // the handle and the transfer.
            return new SourceRetirementRequest(
                PostTemplateSourceCaptureCore(
                    anchor,
                    turns,
                    sequence,
                    inventoryRevision,
                    selectedSlot,
                    budget,
                    deadline,
                    cancellation,
                    false,
                    handle,
                    tracking,
                    transfer,
                    rootReadDirectory,
                    rootReadDirectory),
                handle,
                transfer);
        }
        catch
        {
            // Cleanup with a handle calls EndCapture first, then Pump. If either call throws, a
            // SourceRetirementPostingFailure carrying the handle replaces the original exception.
            if (handle != null)
            {
                try
                {
                    handle.EndCapture();
                    handle.Pump();
                }
                catch
                {
                    throw new SourceRetirementPostingFailure(handle);
                }
            }
            else if (authority != null)
            {
                // Handle construction failed before the handle took the proof, so the proof is
                // disposed directly. A disposal failure is reported as a
                // SourceRetirementPostingFailure carrying the proof.
                try { authority.Dispose(); }
                catch { throw new SourceRetirementPostingFailure(authority); }
            }
            // When cleanup succeeds, the original exception propagates with its stack intact.
            throw;
        }
    }

    /// <summary>
    /// Same as the plain entry, but it demands a lease. The lease is checked active here and again
    /// inside the core; there is still no transfer, and requested must be non-null.
    /// </summary>
    internal SourceRetirementRequest
        PostTemplateSourceCaptureWithTrackedCurrentSourceRetirement(
            VoxelAddress anchor,
            int turns,
            ulong sequence,
            uint inventoryRevision,
            int selectedSlot,
            NativeStorageBudget budget,
            NativeDeadline deadline,
            CancellationToken cancellation,
            VoxelChunk requested,
            NativeStorageBudget.PayloadTrackingMetadataLease tracking)
    {
        if (tracking == null) throw new ArgumentNullException(nameof(tracking));
        tracking.RequireActive(budget);
        return PostCurrentSourceRetirement(
            anchor,
            turns,
            sequence,
            inventoryRevision,
            selectedSlot,
            budget,
            deadline,
            cancellation,
            requested,
            tracking);
    }

    /// <summary>
    /// Passes true for requiredReadManifest into the handle, with no lease and no transfer;
    /// requested must be non-null.
    /// </summary>
    internal SourceRetirementRequest
        PostTemplateSourceCaptureWithRequiredReadManifestRetirement(
            VoxelAddress anchor,
            int turns,
            ulong sequence,
            uint inventoryRevision,
            int selectedSlot,
            NativeStorageBudget budget,
            NativeDeadline deadline,
            CancellationToken cancellation,
            VoxelChunk requested)
    {
        return PostCurrentSourceRetirement(
            anchor,
            turns,
            sequence,
            inventoryRevision,
            selectedSlot,
            budget,
            deadline,
            cancellation,
            requested,
            null,
            true);
    }

    /// <summary>
    /// Transferred entry: requiredGroup stays false, so requested must be non-null. The core's
    /// chain ends at RequirePosting with requiredGroup false, repeating the check made just above.
    /// </summary>
    internal SourceRetirementRequest
        PostTemplateSourceCaptureWithTransferredCurrentSourceRetirement(
            VoxelAddress anchor,
            int turns,
            ulong sequence,
            uint inventoryRevision,
            int selectedSlot,
            NativeStorageBudget budget,
            NativeDeadline deadline,
            CancellationToken cancellation,
            VoxelChunk requested,
            NativeStorageBudget.PayloadTrackingMetadataLease tracking,
            NativeCurrentValueTransfer transfer)
    {
        if (tracking == null || transfer == null) throw new ArgumentNullException();
        transfer.RequirePosting(budget, tracking);
        return PostCurrentSourceRetirement(
            anchor,
            turns,
            sequence,
            inventoryRevision,
            selectedSlot,
            budget,
            deadline,
            cancellation,
            requested,
            tracking,
            transfer: transfer);
    }


    /// <summary>
    /// Read-directory entry: no requested chunk, with the required manifest and group set. The root
    /// read dependency is checked here and again in the core, which also enforces RequirePosting
    /// with requiredGroup true and reserves the 8200 proof.
    /// </summary>
    internal SourceRetirementRequest PostTemplateSourceCaptureWithReadDirectoryAndTransfer(VoxelAddress anchor,int turns,ulong sequence,uint inventoryRevision,int selectedSlot,NativeStorageBudget budget,NativeDeadline deadline,CancellationToken cancellation,NativeStorageBudget.PayloadTrackingMetadataLease tracking,NativeCurrentValueTransfer transfer)
    {
        if (tracking == null || transfer == null) throw new ArgumentNullException();
        transfer.RequireRootSourceReadDependencyPosting(budget, tracking);
        return PostCurrentSourceRetirement(anchor,turns,sequence,inventoryRevision,selectedSlot,budget,deadline,cancellation,null,tracking,true,transfer:transfer,requiredGroup:true,rootReadDirectory:true);
    }

    /// <summary>
    /// Required-group entry: requested is passed as null, which the core accepts only because
    /// requiredGroup is true. The core's chain ends at the same RequirePosting call made here.
    /// </summary>
    internal SourceRetirementRequest
        PostTemplateSourceCaptureWithTransferredRequiredCurrentGroup(
            VoxelAddress anchor,
            int turns,
            ulong sequence,
            uint inventoryRevision,
            int selectedSlot,
            NativeStorageBudget budget,
            NativeDeadline deadline,
            CancellationToken cancellation,
            NativeStorageBudget.PayloadTrackingMetadataLease tracking,
            NativeCurrentValueTransfer transfer)
    {
        if (tracking == null || transfer == null) throw new ArgumentNullException();
        transfer.RequirePosting(budget, tracking, requiredGroup: true);
        return PostCurrentSourceRetirement(
            anchor,
            turns,
            sequence,
            inventoryRevision,
            selectedSlot,
            budget,
            deadline,
            cancellation,
            null,
            tracking,
            true,
            transfer: transfer,
            requiredGroup: true);
    }

    /// <summary>
    /// The combined flag makes the core's chain pick RequireCombinedPosting, matching the check
    /// here.
    /// </summary>
    internal SourceRetirementRequest
        PostTemplateSourceCaptureWithTransferredRequiredGroupAndDeferredData(
            VoxelAddress anchor,
            int turns,
            ulong sequence,
            uint inventoryRevision,
            int selectedSlot,
            NativeStorageBudget budget,
            NativeDeadline deadline,
            CancellationToken cancellation,
            NativeStorageBudget.PayloadTrackingMetadataLease tracking,
            NativeCurrentValueTransfer transfer)
    {
        if (tracking == null || transfer == null) throw new ArgumentNullException();
        transfer.RequireCombinedPosting(budget, tracking);
        return PostCurrentSourceRetirement(
            anchor,
            turns,
            sequence,
            inventoryRevision,
            selectedSlot,
            budget,
            deadline,
            cancellation,
            null,
            tracking,
            true,
            transfer: transfer,
            requiredGroup: true,
            combined: true);
    }


    /// <summary>
    /// This entry also sets combined, but sourceWriterCut comes before combined in the core's
    /// chain, so RequireSourceWriterCutPosting is the requirement enforced.
    /// </summary>
    internal SourceRetirementRequest
        PostTemplateSourceCaptureWithSourceWriterCut(
            VoxelAddress anchor,
            int turns,
            ulong sequence,
            uint inventoryRevision,
            int selectedSlot,
            NativeStorageBudget budget,
            NativeDeadline deadline,
            CancellationToken cancellation,
            NativeStorageBudget.PayloadTrackingMetadataLease tracking,
            NativeCurrentValueTransfer transfer)
    {
        if (tracking == null || transfer == null) throw new ArgumentNullException();
        transfer.RequireSourceWriterCutPosting(budget, tracking);
        return PostCurrentSourceRetirement(
            anchor,
            turns,
            sequence,
            inventoryRevision,
            selectedSlot,
            budget,
            deadline,
            cancellation,
            null,
            tracking,
            true,
            transfer: transfer,
            requiredGroup: true,
            combined: true,
            sourceWriterCut: true);
    }

    /// <summary>
    /// Adds conditionalWriteLookup on top of the writer-cut flags; that flag sits ahead of
    /// sourceWriterCut in the chain.
    /// </summary>
    internal SourceRetirementRequest
        PostTemplateSourceCaptureWithSourceWriterCutAndConditionalWriteLookup(
            VoxelAddress anchor,
            int turns,
            ulong sequence,
            uint inventoryRevision,
            int selectedSlot,
            NativeStorageBudget budget,
            NativeDeadline deadline,
            CancellationToken cancellation,
            NativeStorageBudget.PayloadTrackingMetadataLease tracking,
            NativeCurrentValueTransfer transfer)
    {
        if (tracking == null || transfer == null) throw new ArgumentNullException();
        transfer.RequireConditionalWriteLookupPosting(budget, tracking);
        return PostCurrentSourceRetirement(anchor, turns, sequence, inventoryRevision, selectedSlot, budget,
            deadline, cancellation, null, tracking, true, transfer: transfer, requiredGroup: true, combined: true,
            sourceWriterCut: true, conditionalWriteLookup: true);
    }

    /// <summary>
    /// Also sets conditionalWriteLookup, but cachedNullWriteLookup is checked first. The core
    /// therefore enforces the cached-null requirement, matching the one here.
    /// </summary>
    internal SourceRetirementRequest
        PostTemplateSourceCaptureWithSourceWriterCutAndCachedNullWriteLookup(
            VoxelAddress anchor,
            int turns,
            ulong sequence,
            uint inventoryRevision,
            int selectedSlot,
            NativeStorageBudget budget,
            NativeDeadline deadline,
            CancellationToken cancellation,
            NativeStorageBudget.PayloadTrackingMetadataLease tracking,
            NativeCurrentValueTransfer transfer)
    {
        if (tracking == null || transfer == null) throw new ArgumentNullException();
        transfer.RequireCachedNullWriteLookupPosting(budget, tracking);
        return PostCurrentSourceRetirement(anchor, turns, sequence, inventoryRevision, selectedSlot, budget,
            deadline, cancellation, null, tracking, true, transfer: transfer, requiredGroup: true, combined: true,
            sourceWriterCut: true, conditionalWriteLookup: true,
            cachedNullWriteLookup: true);
    }

    /// <summary>
    /// The immediate vegetation ring outranks the writer-cut and lookup flags in the chain, so its
    /// requirement is the one the core repeats.
    /// </summary>
    internal SourceRetirementRequest
        PostTemplateSourceCaptureWithSourceWriterCutAndImmediateVegetationRing(
            VoxelAddress anchor,
            int turns,
            ulong sequence,
            uint inventoryRevision,
            int selectedSlot,
            NativeStorageBudget budget,
            NativeDeadline deadline,
            CancellationToken cancellation,
            NativeStorageBudget.PayloadTrackingMetadataLease tracking,
            NativeCurrentValueTransfer transfer)
    {
        if (tracking == null || transfer == null) throw new ArgumentNullException();
        transfer.RequireImmediateVegetationRingPosting(budget, tracking);
        return PostCurrentSourceRetirement(anchor, turns, sequence, inventoryRevision, selectedSlot, budget,
            deadline, cancellation, null, tracking, true, transfer: transfer, requiredGroup: true, combined: true,
            sourceWriterCut: true, immediateVegetationRing: true);
    }

    /// <summary>
    /// Sets the ring flag as well, but nextVegetationDestination is checked before it.
    /// </summary>
    internal SourceRetirementRequest
        PostTemplateSourceCaptureWithSourceWriterCutAndNextVegetationDestination(
            VoxelAddress anchor,
            int turns,
            ulong sequence,
            uint inventoryRevision,
            int selectedSlot,
            NativeStorageBudget budget,
            NativeDeadline deadline,
            CancellationToken cancellation,
            NativeStorageBudget.PayloadTrackingMetadataLease tracking,
            NativeCurrentValueTransfer transfer)
    {
        if (tracking == null || transfer == null) throw new ArgumentNullException();
        transfer.RequireNextVegetationDestinationPosting(budget, tracking);
        return PostCurrentSourceRetirement(anchor, turns, sequence, inventoryRevision, selectedSlot, budget,
            deadline, cancellation, null, tracking, true, transfer: transfer, requiredGroup: true, combined: true,
            sourceWriterCut: true, immediateVegetationRing: true,
            nextVegetationDestination: true);
    }

    /// <summary>
    /// Orientation outranks the destination and ring flags that this entry also sets.
    /// </summary>
    internal SourceRetirementRequest
        PostTemplateSourceCaptureWithVegetationOrientationReadClosure(
            VoxelAddress anchor,
            int turns,
            ulong sequence,
            uint inventoryRevision,
            int selectedSlot,
            NativeStorageBudget budget,
            NativeDeadline deadline,
            CancellationToken cancellation,
            NativeStorageBudget.PayloadTrackingMetadataLease tracking,
            NativeCurrentValueTransfer transfer)
    {
        if (tracking == null || transfer == null) throw new ArgumentNullException();
        transfer.RequireVegetationOrientationPosting(budget, tracking);
        return PostCurrentSourceRetirement(anchor, turns, sequence, inventoryRevision, selectedSlot, budget,
            deadline, cancellation, null, tracking, true, transfer: transfer, requiredGroup: true, combined: true,
            sourceWriterCut: true, immediateVegetationRing: true,
            nextVegetationDestination: true,
            orientation: true);
    }

    /// <summary>
    /// Explicit growth outranks orientation and every vegetation flag it builds on.
    /// </summary>
    internal SourceRetirementRequest
        PostTemplateSourceCaptureWithExplicitVegetationGrowthReadClosure(
            VoxelAddress anchor,
            int turns,
            ulong sequence,
            uint inventoryRevision,
            int selectedSlot,
            NativeStorageBudget budget,
            NativeDeadline deadline,
            CancellationToken cancellation,
            NativeStorageBudget.PayloadTrackingMetadataLease tracking,
            NativeCurrentValueTransfer transfer)
    {
        if (tracking == null || transfer == null) throw new ArgumentNullException();
        transfer.RequireExplicitVegetationGrowthPosting(budget, tracking);
        return PostCurrentSourceRetirement(anchor, turns, sequence, inventoryRevision, selectedSlot, budget,
            deadline, cancellation, null, tracking, true, transfer: transfer, requiredGroup: true, combined: true,
            sourceWriterCut: true, immediateVegetationRing: true,
            nextVegetationDestination: true,
            orientation: true, explicitGrowth: true);
    }

    /// <summary>
    /// Besides wholeTree, this entry sets only the writer-cut and combined flags. wholeTree with
    /// profile 0 selects RequireWholeTreePosting.
    /// </summary>
    internal SourceRetirementRequest
        PostTemplateSourceCaptureWithWholeTreeReadClosure(
            VoxelAddress anchor, int turns, ulong sequence,
            uint inventoryRevision, int selectedSlot,
            NativeStorageBudget budget, NativeDeadline deadline,
            CancellationToken cancellation,
            NativeStorageBudget.PayloadTrackingMetadataLease tracking,
            NativeCurrentValueTransfer transfer)
    {
        if (tracking == null || transfer == null) throw new ArgumentNullException();
        transfer.RequireWholeTreePosting(budget, tracking);
        return PostCurrentSourceRetirement(anchor, turns, sequence, inventoryRevision, selectedSlot, budget,
            deadline, cancellation, null, tracking, true, transfer: transfer, requiredGroup: true, combined: true,
            sourceWriterCut: true,
            wholeTree: true);
    }

    /// <summary>
    /// graphProfile 2 is valid only with wholeTree. It selects the physical-graphs branch, which is
    /// checked before plain whole-tree.
    /// </summary>
    internal SourceRetirementRequest
        PostTemplateSourceCaptureWithWholeTreeReadClosureAndPhysicalGraphs(
            VoxelAddress anchor, int turns, ulong sequence,
            uint inventoryRevision, int selectedSlot,
            NativeStorageBudget budget, NativeDeadline deadline,
            CancellationToken cancellation,
            NativeStorageBudget.PayloadTrackingMetadataLease tracking,
            NativeCurrentValueTransfer transfer)
    {
        if (tracking == null || transfer == null) throw new ArgumentNullException();
        transfer.RequireWholeTreePhysicalGraphsPosting(budget, tracking);
        return PostCurrentSourceRetirement(anchor, turns, sequence, inventoryRevision,
            selectedSlot, budget, deadline, cancellation, null, tracking, true,
            transfer: transfer, requiredGroup: true, combined: true,
            sourceWriterCut: true,
            wholeTree: true, graphProfile: 2);
    }

    /// <summary>
    /// readyWrite ranks below wholeTree but above every vegetation flag in the chain.
    /// </summary>
    internal SourceRetirementRequest
        PostTemplateSourceCaptureWithReadyWriteReadClosure(
            VoxelAddress anchor, int turns, ulong sequence,
            uint inventoryRevision, int selectedSlot,
            NativeStorageBudget budget, NativeDeadline deadline,
            CancellationToken cancellation,
            NativeStorageBudget.PayloadTrackingMetadataLease tracking,
            NativeCurrentValueTransfer transfer)
    {
        if (tracking == null || transfer == null) throw new ArgumentNullException();
        transfer.RequireReadyWritePosting(budget, tracking);
        return PostCurrentSourceRetirement(anchor, turns, sequence, inventoryRevision, selectedSlot, budget,
            deadline, cancellation, null, tracking, true, transfer: transfer, requiredGroup: true, combined: true,
            sourceWriterCut: true,
            readyWrite: true);
    }

    /// <summary>
    /// Sets every vegetation flag. nativeGrowth is checked first among them, so the core's chain
    /// lands on RequireNativeVegetationGrowthPosting, matching the check here.
    /// </summary>
    internal SourceRetirementRequest
        PostTemplateSourceCaptureWithNativeVegetationGrowthReadClosure(
            VoxelAddress anchor, int turns, ulong sequence,
            uint inventoryRevision, int selectedSlot,
            NativeStorageBudget budget, NativeDeadline deadline,
            CancellationToken cancellation,
            NativeStorageBudget.PayloadTrackingMetadataLease tracking,
            NativeCurrentValueTransfer transfer)
    {
        if (tracking == null || transfer == null) throw new ArgumentNullException();
        transfer.RequireNativeVegetationGrowthPosting(budget, tracking);
        return PostCurrentSourceRetirement(anchor, turns, sequence, inventoryRevision, selectedSlot, budget,
            deadline, cancellation, null, tracking, true, transfer: transfer, requiredGroup: true, combined: true,
            sourceWriterCut: true, immediateVegetationRing: true,
            nextVegetationDestination: true,
            orientation: true, explicitGrowth: true,
            nativeGrowth: true);
    }

    /// <summary>
    /// Enabling the component runs the same clear-state check that posting performs.
    /// </summary>
    private void OnEnable()
    {
        RequireSourceRetirementClear();
    }


    /// <summary>
    /// Returns false only when inventory, content or controller is missing, the held slot is empty,
    /// or the held item is not a known spawn egg. Every other outcome returns true, including
    /// refusals and clicks during the cooldown.
    /// </summary>
    private bool TryHatchSelectedEgg(VoxelChunk chunk, int voxelIndex)
    {
        if (_inventory == null || _content == null || controller == null) return false;
        ItemStack held = _inventory.GetSlot(_inventory.SelectedHotbarSlot);
        if (held.IsEmpty) return false;
        if (!IsekaiSpawnEggContent.TryGetEgg(
            _content.GetDeclaration(held.Item).Key,
            out IsekaiSpawnEggContent.Egg egg)) return false;
        // A click inside the 0.25 s cooldown is swallowed. The cooldown is armed before
        // validation, so refused attempts are throttled too.
        if (Time.realtimeSinceStartup < _nextEggAt) return true;
        _nextEggAt = Time.realtimeSinceStartup + 0.25f;

        IsekaiWildlife.Species creature = IsekaiWildlife.Find(egg.Creature);
        if (_selectedGameplayMode != WorldGameplayMode.Creative)
            return RefuseEgg("Trứng sinh vật chỉ dùng được ở chế độ sáng tạo.");
        if (creature == null)
            return RefuseEgg("Trứng này không gọi được sinh vật nào.");
        if (_wildlife == null)
            return RefuseEgg("Ở nơi này không gọi được sinh vật.");
        // Counts animals that are alive or still falling; at 40 or more, no further spawn is
        // allowed.
        if (_wildlife.AliveOrFalling >= 40)
            return RefuseEgg("Quanh đây đã quá đông sinh vật (tối đa "
                + 40 + ").");

        // The crosshair must still point at the chunk and voxel the caller passed; otherwise the
        // spawn is refused.
        VoxelHitInfo hit = controller.crosshairHitInfo;
        if (hit.chunk != chunk || hit.voxelIndex != voxelIndex)
            return RefuseEgg("Hãy nhắm vào một khối để thả sinh vật.");

        // Stepping from the hit voxel's center along the face normal lands in the neighbour on
        // that face, and flooring plus 0.5 snaps to its center. For example, center (3.5, 10.5,
        // 7.5) with an upward normal gives (3.5, 11.5, 7.5).
        Vector3 cell = (Vector3)hit.voxelCenter + hit.normal;
        Vector3 center = new Vector3(
            Mathf.Floor(cell.x) + 0.5f,
            Mathf.Floor(cell.y) + 0.5f,
            Mathf.Floor(cell.z) + 0.5f);
        // Only the FatFish body counts as aquatic and needs a water cell. Any other creature only
        // needs a cell that is not solid.
        bool water = creature.Body == IsekaiWildlife.Body.FatFish;
        bool waterCell = IsWaterAt(center);
        if (water && !waterCell)
            return RefuseEgg(creature.Name + " cần được thả xuống nước.");
        if (!water && IsSolidAt(center))
            return RefuseEgg("Chỗ này không còn trống để thả sinh vật.");

        // Aquatic creatures spawn at the cell center; others are placed at the height returned by
        // StandingFloor.
        Vector3 position = water
            ? center
            : new Vector3(center.x, StandingFloor(center), center.z);
        IxdeZaWildlife.Animal animal = _wildlife.Spawn(creature, position);
        if (animal == null)
            return RefuseEgg("Chưa có mô hình cho " + creature.Name + ".");
        // Turns the animal toward the player on the horizontal plane. The 0.01 threshold skips the
        // turn when the player is almost straight above the spawn point, where the flattened
        // direction is near zero.
        Vector3 face = controller.transform.position - position;
        face.y = 0f;
        if (face.sqrMagnitude > 0.01f) animal.Root.rotation = Quaternion.LookRotation(face);
        // Success feedback is the use animation, an accepted message, status text, and a log line
        // with the creature key and position.
        _playerUi?.GetComponent<IxdeZaHeldItemPresentation>()?.PlayItemUseAttempt();
        _playerUi?.ShowInteractionFeedback(
            BuiltInLocalizationKeys.SubmissionAccepted,
            IxdeZaUiMessageSeverity.Success);
        _statusMessage = "Đã gọi " + creature.Name + ".";
        UnityEngine.Debug.Log("IXDEZA_SPAWN_EGG "
            + creature.Key + " at=" + position);
        return true;
    }

    /// <summary>
    /// Records the message as rejected status, clears the pending player notification and shows a
    /// warning. It always returns true, so TryHatchSelectedEgg can return its result directly as a
    /// consumed click.
    /// </summary>
    private bool RefuseEgg(string message)
    {
        SetRejectedStatus(message);
        _playerNotification = IxdeZaUiMessage.None;
        _playerUi?.ShowInteractionFeedback(
            BuiltInLocalizationKeys.SubmissionRejected,
            IxdeZaUiMessageSeverity.Warning);
        return true;
    }

    /// <summary>
    /// False when there is no environment or no voxel at that position; otherwise IsFluidVoxel
    /// decides.
    /// </summary>
    private bool IsWaterAt(Vector3 cell)
    {
        VoxelChunk chunk;
        int index;
        return environment != null
            && environment.GetVoxelIndex(
                new Vector3d(cell.x, cell.y, cell.z),
                out chunk,
                out index)
            && IsFluidVoxel(chunk, index);
    }

    /// <summary>
    /// A position outside a loaded chunk or outside the chunk's voxel array counts as not solid. A
    /// voxel blocks only when it is both non-empty and solid.
    /// </summary>
    private bool IsSolidAt(Vector3 cell)
    {
        VoxelChunk chunk;
        int index;
        if (environment == null
            || !environment.GetVoxelIndex(
                new Vector3d(cell.x, cell.y, cell.z),
                out chunk,
                out index)
            || chunk == null
            || chunk.voxels == null
            || index < 0
            || index >= chunk.voxels.Length) return false;
        Voxel voxel = chunk.voxels[index];
        return !voxel.isEmpty && voxel.isSolid;
    }

    // Survey the column below the chosen cell; voxel y is [y - 0.5, y + 0.5],
    // so a clear surface is the nearest upward face 0.45 above its cell center.
    private float StandingFloor(Vector3 cell)
    {
        // Casts down from 0.45 above the cell center, up to 6 units, against voxels only and
        // without hitting water. A hit counts only on an upward-facing surface (normal y above
        // 0.5). For example, a cell at y 11.5 starts the ray at 11.95, and a floor voxel centered
        // at 10.5 returns 11.
        VoxelHitInfo below;
        if (environment != null && environment.RayCast(
            new Vector3d(cell.x, cell.y + 0.45f, cell.z), Vector3.down,
            out below, 6f, 3,
            ColliderTypes.OnlyVoxels, ~0,
            queryTriggerInteraction: false,
            ignoreWater: IgnoreWaterOption.DontIntersectWater)
            && below.normal.y > 0.5f) return (float)below.point.y;
        // With no usable surface below, the bottom of the cell itself is used: 11.5 - 0.5 = 11 in
        // the same example.
        return cell.y - 0.5f;
    }


    /// <summary>
    /// Prefers the environment's main camera and falls back to Camera.main.
    /// </summary>
    private Camera SpellCamera
    {
        get
        {
            return environment != null && environment.cameraMain != null
                ? environment.cameraMain
                : Camera.main;
        }
    }

    /// <summary>
    /// Preference order: the current creature target if it is ahead of the camera, then the first
    /// hit along the screen-center ray within SpellAimReach, then the point at full reach along
    /// that ray. Without a camera, it uses a point 1.4 units up and SpellAimReach ahead of the
    /// player.
    /// </summary>
    private Vector3 PlayerAimPoint()
    {
        Camera camera = SpellCamera;
        Transform player = controller != null
            ? controller.transform
            : transform;
        if (camera == null)
            return player.position + Vector3.up * 1.4f
                + player.forward * SpellAimReach;
        // Viewport (0.5, 0.5) is the screen center, where the crosshair sits.
        Ray ray = camera.ViewportPointToRay(new Vector3(0.5f, 0.5f));
        if (_creatureScene != null && _creatureScene.CurrentTarget != null)
        {
            Vector3 target = _creatureScene.CurrentTarget.transform.position
                + Vector3.up * 0.9f;
            // The target counts only if it lies ahead of the camera, meaning a positive dot with
            // the ray direction; a target behind falls through to the raycast. The 0.9 lift aims
            // above the creature's transform origin.
            if (Vector3.Dot(target - ray.origin, ray.direction) > 0f) return target;
        }
        VoxelHitInfo hit;
        // The raycast needs both environment and controller because it uses the controller's
        // crosshair layer mask. It ignores the player and does not intersect water.
        if (environment != null && controller != null
            && environment.RayCast(
            ray.origin,
            ray.direction,
            out hit,
            SpellAimReach,
            0,
            ColliderTypes.IgnorePlayer,
            controller.crosshairHitLayerMask,
            false,
            false,
            IgnoreWaterOption.DontIntersectWater))
            return (Vector3)hit.point;
        // Nothing was hit within reach, so the aim point sits SpellAimReach along the
        // screen-center ray.
        return ray.origin + ray.direction * SpellAimReach;
    }

}
}
