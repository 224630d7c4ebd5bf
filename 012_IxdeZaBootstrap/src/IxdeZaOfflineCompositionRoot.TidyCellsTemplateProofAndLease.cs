/*
 * Classifies world cells around a structure placement for earthworks tidying, and guards a
 * template edit's pre-apply proof with a lease over managed occupancy. StructureTidyCells marks
 * the job's non-empty writes as a per-chunk bitset, collects neighbouring settled sites and tree
 * voxel types, then answers At queries from the bitset, those sites and cached chunk reads.
 * PreApplyTemplateProofV2 owns a TemplateManagedOccupancyLease plus native root input and rechecks
 * the lease, root bindings, Core owner and plan before and after each read it exposes. The lease
 * snapshots root state and holds the pose, creature, drop and attachment reservations, plus scene
 * writer reservations when a motor budget is given.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.Isekai;
using IxdeZa.Packs.Isekai.Runtime;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        private sealed partial class StructureTidyCells
        {
            /// <summary>
            /// One ulong word per 64 voxels of a chunk; a set bit marks a voxel this job writes
            /// with a non-empty value.
            /// </summary>
            private readonly Dictionary<ChunkCoord, ulong[]> _structureCells =
                new Dictionary<ChunkCoord, ulong[]>();
            /// <summary>
            /// Caches every chunk lookup, including null for a missing or unpopulated chunk, so
            /// each coordinate is fetched from the environment at most once.
            /// </summary>
            private readonly Dictionary<ChunkCoord, VoxelChunk> _chunks =
                new Dictionary<ChunkCoord, VoxelChunk>();
            /// <summary>
            /// Keyed by voxel type index; the value says whether that type counts as growth.
            /// </summary>
            private readonly Dictionary<int, bool> _growthTypes = new Dictionary<int, bool>();
            /// <summary>
            /// Every voxel definition used by any biome tree model, so tree parts count as growth
            /// even when they are not marked as vegetation.
            /// </summary>
            private readonly HashSet<VoxelDefinition> _treeParts = new HashSet<VoxelDefinition>();
            /// <summary>
            /// Sites of other settled jobs in the same dimension; cells inside them always classify
            /// as hard blockers.
            /// </summary>
            private readonly List<IsekaiStructureSite> _others = new List<IsekaiStructureSite>();

            /// <summary>
            /// Cells the caller has already cleared; At reports them as earth or empty before
            /// reading any chunk.
            /// </summary>
            public readonly HashSet<EarthworksVoxel> Cleared = new HashSet<EarthworksVoxel>();

            /// <summary>
            /// Builds all lookup state once per job. Empty writes are skipped, so a cell the job
            /// only clears is not treated as structure.
            /// </summary>
            public StructureTidyCells(
                IxdeZaOfflineCompositionRoot root,
                StructurePlacementJob job)
            {
                _root = root;
                _environment = root.environment;
                foreach (List<VoxelWrite> list in job.Writes.Values)
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (!list[i].Value.IsEmpty)
                        {
                            MarkStructureCellWritten(_structureCells, list[i].Address);
                        }
                    }
                }
                _host = root.StructureHostSite(job);

                ContentKey dimension = StructureSiteDimension(job.Nominal);
                // An other job is kept only when it is settled, differs from this job, shares the
                // dimension and IsStructureSpreadUnseenBy returns false for the pair.
                for (int i = 0; i < root._structurePlacementJobs.Count; i++)
                {
                    StructurePlacementJob other = root._structurePlacementJobs[i];
                    if (other == job || !other.Settled
                        || StructureSiteDimension(other.Nominal) != dimension
                        || IsStructureSpreadUnseenBy(job, other))
                    {
                        continue;
                    }
                    _others.Add(other.Site);
                }

                // With no world or no biome list, the tree-part set stays empty and only
                // vegetation and caller checks decide growth.
                BiomeDefinition[] biomes = _environment.world != null ? _environment.world.biomes : null;
                if (biomes != null)
                {
                    for (int i = 0; i < biomes.Length; i++)
                    {
                        BiomeDefinition biome = biomes[i];
                        if (biome == null || biome.trees == null)
                        {
                            continue;
                        }
                        for (int tree = 0; tree < biome.trees.Length; tree++)
                        {
                            ModelDefinition definition = biome.trees[tree].tree;
                            if (definition == null || definition.bits == null)
                            {
                                continue;
                            }
                            for (int bit = 0; bit < definition.bits.Length; bit++)
                            {
                                VoxelDefinition part = definition.bits[bit].voxelDefinition;
                                if (part != null)
                                {
                                    _treeParts.Add(part);
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Converts a chunk coordinate to its centre in world space using 16-voxel chunks;
            /// coordinate (1, 0, -1) gives (24, 8, -8).
            /// </summary>
            public VoxelChunk Chunk(ChunkCoord coord)
            {
                VoxelChunk chunk;
                if (_chunks.TryGetValue(coord, out chunk))
                {
                    return chunk;
                }
                chunk = _environment.GetChunk(
                    new Vector3d((coord.X + 0.5d) * 16d,
                        (coord.Y + 0.5d) * 16d,
                        (coord.Z + 0.5d) * 16d),
                    false);
                // An unpopulated chunk is treated as missing, so At reports its cells as hard
                // blockers instead of reading voxels that are not there yet.
                if (chunk != null && !chunk.isPopulated)
                {
                    chunk = null;
                }
                // The null result is cached too, so the chunk stays missing for this object's
                // lifetime even if it populates later.
                _chunks.Add(coord, chunk);
                return chunk;
            }

            /// <summary>
            /// LocalIndex &gt;&gt; 6 picks the word and LocalIndex &amp; 63 the bit; index 130
            /// reads bit 2 of word 2.
            /// </summary>
            public bool IsStructureCell(int x, int y, int z)
            {
                VoxelAddress address = StructureWorldAddress(x, y, z);
                ulong[] cells;
                return _structureCells.TryGetValue(address.Chunk, out cells)
                    && (cells[address.LocalIndex >> 6] & (1UL << (address.LocalIndex & 63))) != 0;
            }

            /// <summary>
            /// Checks run in a fixed priority: cleared cells, missing chunk, this structure's own
            /// cells, host box, other sites, water, empty, then growth or tidy. The first match
            /// wins.
            /// </summary>
            public EarthworksCell At(int x, int y, int z)
            {
                // The Count test skips building a key and hashing when nothing has been cleared
                // yet.
                if (Cleared.Count > 0 && Cleared.Contains(new EarthworksVoxel(x, y, z)))
                {
                    return EarthworksCell.EarthOrEmpty;
                }
                VoxelAddress address = StructureWorldAddress(x, y, z);
                VoxelChunk chunk = Chunk(address.Chunk);
                if (chunk == null || chunk.voxels == null)
                {
                    return EarthworksCell.HardBlocker;
                }
                ulong[] cells;
                if (_structureCells.TryGetValue(address.Chunk, out cells)
                    && (cells[address.LocalIndex >> 6] & (1UL << (address.LocalIndex & 63))) != 0)
                {
                    return EarthworksCell.HardBlocker;
                }
                if (_host != null && IsekaiCitadelBlueprints.IsInsideBox(_host, x, y, z))
                {
                    return EarthworksCell.HardBlocker;
                }
                if (IsInsideOtherSite(_others, x, z))
                {
                    return EarthworksCell.HardBlocker;
                }

                Voxel voxel = chunk.voxels[address.LocalIndex];
                if (voxel.hasWater)
                {
                    return EarthworksCell.HardBlocker;
                }
                if (!voxel.hasContent)
                {
                    return EarthworksCell.EarthOrEmpty;
                }
                VoxelDefinition definition = voxel.type;
                if (definition == null)
                {
                    return EarthworksCell.HardBlocker;
                }
                // Cells with either of these render types are hard blockers even when they carry
                // solid content.
                if (definition.renderType == RenderType.Water
                    || definition.renderType == (RenderType)11)
                {
                    return EarthworksCell.HardBlocker;
                }
                // Any remaining solid voxel is either growth or tidy material; only the type index
                // and, for some types, the caller-recorded value at this address decide which.
                return IsGrowthType(voxel, address) ? EarthworksCell.Growth : EarthworksCell.Tidy;
            }

            /// <summary>
            /// Decides growth from the definition's vegetation flag or tree-part membership, then
            /// from the value VoxelCallers recorded at the address. The result is stored per type
            /// index, so later voxels of the same type reuse it without another caller lookup.
            /// </summary>
            public bool IsGrowthType(Voxel voxel, VoxelAddress address)
            {
                int typeIndex = voxel.typeIndex;
                bool growth;
                if (_growthTypes.TryGetValue(typeIndex, out growth))
                {
                    return growth;
                }
                VoxelDefinition definition = voxel.type;
                if (definition == null)
                {
                    growth = false;
                }
                else
                {
                    growth = definition.isVegetation || _treeParts.Contains(definition);
                    VoxelValue accepted;
                    // Only a non-empty recorded value is passed to IsVillageGrowth; a failed read
                    // or an empty value leaves the type as not growth.
                    if (!growth && _root.VoxelCallers.TryRead(address, out accepted) && !accepted.IsEmpty)
                    {
                        growth = _root.IsVillageGrowth(accepted);
                    }
                }
                _growthTypes.Add(typeIndex, growth);
                return growth;
            }
        }

        /// <summary>
        /// Caller-generation-bound first half of the ordered payload/apply commit. Managed
        /// occupancy and Core proof may only advance while this lease remains current.
        /// </summary>
        internal sealed class PreApplyTemplateProofV2 : IDisposable
        {
            private readonly IxdeZaOfflineCompositionRoot _root;
            private readonly VoxelTemplateAuthority.PreparedTemplatePlacement _edit;
            private readonly VoxelTemplateAuthority _authority;
            private VoxelTemplateAuthority.PendingTemplateCapture _capture;
            private VoxelTemplatePlan _capturePlan;
            private readonly IVoxelTemplateReadView _view;
            private readonly RootTemplateCallerBinding _callers;
            private readonly VoxelPlay4Backend _backend;
            private readonly ChunkRevisionStore _revisions;
            private readonly VoxelPlay4AttachmentOccupancy _occupancy;
            private readonly NativeStorageBudget _budget;
            /// <summary>
            /// Managed thread id at construction; Dispose throws when called from any other thread.
            /// </summary>
            private readonly int _thread;
            /// <summary>
            /// Owned by this proof and disposed with it; null after Dispose, which RequireCurrent
            /// reports as ObjectDisposedException.
            /// </summary>
            private TemplateManagedOccupancyLease _lease;
            private NativeTemplateRootInputV2 _input;
            private NativeRootModelInputFence _modelFence;
            private NativeRootProducerInputs _producerInputs;
            private NativeRootBiomeMaterialInputs _materialInputs;
            private NativeRootColumnInputs _columnInputs;
            private NativeRootSeedInputs _seedInputs;

            /// <summary>
            /// Edit-based form: Plan comes from the prepared placement and the Core owner is the
            /// edit's pending state. Root references are captured here so RequireRootBindings can
            /// detect any later swap on the root.
            /// </summary>
            internal PreApplyTemplateProofV2(
                IxdeZaOfflineCompositionRoot root,
                VoxelTemplateAuthority.PreparedTemplatePlacement edit,
                TemplateManagedOccupancyLease lease,
                NativeTemplateRootInputV2 input,
                NativeStorageBudget budget)
            {
                _root = root;
                _edit = edit;
                _authority = root._templateAuthority;
                _view = root._templateReadView;
                _backend = root._backend;
                _callers = root._templateCallers;
                _revisions = root._chunkRevisions;
                _occupancy = root._templateOccupancy;
                _budget = budget;
                _thread = Thread.CurrentThread.ManagedThreadId;
                _lease = lease;
                _input = input;
            }

            /// <summary>
            /// Capture-based form: the edit is passed as null through the other constructor, so
            /// Plan and HasCurrentCoreOwner follow the capture path. The optional fences are
            /// rechecked only when supplied.
            /// </summary>
            internal PreApplyTemplateProofV2(
                IxdeZaOfflineCompositionRoot root,
                VoxelTemplateAuthority.PendingTemplateCapture capture,
                VoxelTemplatePlan plan,
                TemplateManagedOccupancyLease lease,
                NativeTemplateRootInputV2 input,
                NativeStorageBudget budget,
                NativeRootModelInputFence modelFence = null,
                NativeRootSeedInputs seedInputs = null,
                NativeRootColumnInputs columnInputs = null,
                NativeRootProducerInputs producerInputs = null,
                NativeRootBiomeMaterialInputs materialInputs = null)
                : this(root, (VoxelTemplateAuthority.PreparedTemplatePlacement)null, lease, input, budget)
            {
                // The capture check runs after the chained constructor has stored the lease and
                // input, so a throw here leaves them undisposed by this object.
                if (capture == null) throw new ArgumentNullException(nameof(capture));
                _capture = capture;
                _capturePlan = plan ?? throw new ArgumentNullException(nameof(plan));
                _modelFence = modelFence;
                _seedInputs = seedInputs;
                _columnInputs = columnInputs;
                _producerInputs = producerInputs;
                _materialInputs = materialInputs;
            }

            /// <summary>
            /// Exactly one source is set: the edit's plan in the edit form, the borrowed capture
            /// plan otherwise.
            /// </summary>
            private VoxelTemplatePlan Plan { get { return _edit != null ? _edit.Plan : _capturePlan; } }
            /// <summary>
            /// Edit form: current only while no capture is attached and the edit is still pending
            /// for the authority. Capture form: RequireBorrowedPlanCurrent throws when the plan is
            /// no longer current, so reaching the return means true.
            /// </summary>
            private bool HasCurrentCoreOwner()
            {
                if (_edit != null) return _capture == null && _edit.IsPendingFor(_authority);
                if (_capture == null || _capturePlan == null) return false;
                _capture.RequireBorrowedPlanCurrent(_authority, _capturePlan);
                return true;
            }

            /// <summary>
            /// Digest and Length pass the full RequireCurrent check before exposing input metadata.
            /// </summary>
            internal Hash256 Digest { get { RequireCurrent(); return _input.Digest; } }
            internal int Length { get { RequireCurrent(); return _input.Length; } }
            /// <summary>
            /// Lighter check used for source image metadata: lease, bindings and Core owner only,
            /// without plan revision, read validation or occupancy checks.
            /// </summary>
            private void RequireSourceMetadata()
            {
                if (_lease == null || _input == null) throw new ObjectDisposedException(nameof(PreApplyTemplateProofV2));
                _lease.RequireCurrent(false); RequireRootBindings();
                if (!HasCurrentCoreOwner())
                    throw new InvalidOperationException("V2 source-image owner is no longer pending.");
            }
            internal int SourceImageCount { get { RequireSourceMetadata(); return _input.SourceImageCount; } }
            internal ChunkCoord SourceImageCoordinateAt(int index) { RequireSourceMetadata(); return _input.SourceImageCoordinateAt(index); }
            internal Hash256 SourceImageHashAt(int index) { RequireSourceMetadata(); return _input.SourceImageHashAt(index); }
            internal int SourceImageLengthAt(int index) { RequireSourceMetadata(); return _input.SourceImageLengthAt(index); }
            /// <summary>
            /// Checked before and after the copy, so a change that occurs during the copy throws
            /// after the bytes were written to the destination.
            /// </summary>
            internal void CopySourceImageAt(int index, byte[] admittedDestination, int offset)
            { RequireCurrent(); _input.CopySourceImageAt(index, admittedDestination, offset); RequireCurrent(); }

            internal void CopyTo(byte[] admittedDestination, int offset)
            { RequireCurrent(); _input.CopyTo(admittedDestination, offset); RequireCurrent(); }

            /// <summary>
            /// Captures with the full budget and the caller's deadline; if the state changes during
            /// capture, the new bundle is disposed before the exception propagates.
            /// </summary>
            internal NativeTemplateOutboundSourceBundleV2 CaptureOutboundSourceBundleV2(NativeDeadline deadline)
            {
                RequireCurrent();
                NativeTemplateOutboundSourceBundleV2 result =
                    NativeTemplateOutboundSourceBundleV2.Capture(_input, _budget, deadline);
                try { RequireCurrent(); return result; }
                catch { result.Dispose(); throw; }
            }

            /// <summary>
            /// Runs the capture under a mesher read scope with a shorter deadline, then enforces
            /// the caller's original deadline afterwards.
            /// </summary>
            internal NativeTemplateOutboundSourceBundleV2 CaptureMesherFencedOutboundSourceBundleV2(NativeDeadline deadline)
            {
                if (deadline == null) throw new ArgumentNullException(nameof(deadline));
                RequireCurrent();
                // Remaining time is read between two currency checks so the budget is derived from
                // a still-valid proof.
                TimeSpan rootRemaining = deadline.Remaining;
                RequireCurrent();
                if (rootRemaining <= TimeSpan.Zero) throw new TimeoutException("Root source capture deadline expired.");
                // The mesher deadline is the smaller of the remaining time and two seconds; 5 s
                // remaining gives 2 s, 0.8 s gives 0.8 s.
                NativeDeadline mesherDeadline = new NativeDeadline(rootRemaining < TimeSpan.FromSeconds(2d) ? rootRemaining : TimeSpan.FromSeconds(2d));
                NativeTemplateOutboundSourceBundleV2 result = null;
                try
                {
                    // On any failure the catch reruns RequireCurrent, so a stale proof throws its
                    // own exception instead of the original; otherwise the original is rethrown.
                    try
                    {
                        NativeRootMesherReadScope readScope;
                        string blocked;
                        // The read scope is disposed in the inner finally whether capture succeeds
                        // or throws, and is checked for currency before and after the read-only
                        // capture.
                        if (!NativeRootMesherReadScope.TryAcquire(_root.environment, _budget, out readScope, out blocked))
                            throw new InvalidOperationException("Root mesher capture unavailable: " + blocked);
                        try { readScope.RequireCurrent(); result = NativeTemplateOutboundSourceBundleV2.CaptureReadOnly(_input, _budget, mesherDeadline); readScope.RequireCurrent(); }
                        finally { readScope.Dispose(); }
                    }
                    catch { RequireCurrent(); throw; }
                    // Expiry is sampled before the last currency check, so a stale proof is
                    // reported ahead of a timeout.
                    bool expired = deadline.IsExpired;
                    RequireCurrent();
                    if (expired) throw new TimeoutException("Root capture exceeded its original deadline.");
                    // Nulling result hands ownership to the caller; the outer finally disposes the
                    // bundle only on paths that did not reach this return.
                    NativeTemplateOutboundSourceBundleV2 owned = result; result = null; return owned;
                }
                finally
                {
                    if (result != null) result.Dispose();
                }
            }

            /// <summary>
            /// Full proof check: lease, bindings, Core owner, plan revision and read validation,
            /// then occupancy and read images, then lease, owner and revision again to catch
            /// changes made while observing.
            /// </summary>
            internal void RequireCurrent()
            {
                if (_lease == null || _input == null) throw new ObjectDisposedException(nameof(PreApplyTemplateProofV2));
                _lease.RequireCurrent(false);
                RequireRootBindings();
                // Plan must be current against the chunk revisions and its reads must still
                // validate as Applicable against the captured read view.
                if (!HasCurrentCoreOwner() || !Plan.IsCurrent(_revisions)
                    || Plan.ValidateReads(_view) != VoxelTemplatePlanStatus.Applicable)
                    throw new InvalidOperationException("V2 root pre-Apply Core proof changed.");
                RequireRootBindings();
                // Every read address must have no attachment reservation; any result other than
                // false, including a non-false non-true value, fails the proof.
                for (int i = 0; i < _input.ReadAddressCount; i++)
                    if (_root.ReadAttachmentReservations(_input.ReadAddressAt(i)) != false)
                        throw new InvalidOperationException("V2 root managed occupancy changed.");
                RequireRootBindings();
                _input.RequireReadImages();
                _lease.RequireCurrent(false);
                RequireRootBindings();
                if (!HasCurrentCoreOwner() || !Plan.IsCurrent(_revisions))
                    throw new InvalidOperationException("V2 root pre-Apply authority changed during observation.");
            }

            /// <summary>
            /// Confirms supplied fences are still current and that the root still holds the exact
            /// authority, view, callers, backend, revisions and occupancy instances captured at
            /// construction.
            /// </summary>
            private void RequireRootBindings()
            {
                if (_modelFence != null) _modelFence.RequireCurrent(_root.environment.world, _root._packBindings);
                if (_seedInputs != null) _seedInputs.RequireCurrent();
                if (_columnInputs != null) _columnInputs.RequireCurrent();
                if (_producerInputs != null) _producerInputs.RequireCurrent();
                if (_materialInputs != null) _materialInputs.RequireCurrent();
                // Callers must also be bound to the captured revision store, and the plan's
                // content must be the backend's current content instance.
                if (!ReferenceEquals(_root._templateAuthority, _authority)
                    || !ReferenceEquals(_root._templateReadView, _view)
                    || !ReferenceEquals(_root._templateCallers, _callers) || _callers == null || !_callers.IsBoundTo(_revisions)
                    || !ReferenceEquals(_root._backend, _backend)
                    || !ReferenceEquals(_root._chunkRevisions, _revisions)
                    || !ReferenceEquals(_root._templateOccupancy, _occupancy)
                    || !ReferenceEquals(Plan.Content, _backend.Content))
                    throw new InvalidOperationException("V2 root pre-Apply bindings changed.");
            }

            /// <summary>
            /// Must run on the constructing thread. Input is disposed before the lease; a second
            /// call finds both null and disposes nothing again.
            /// </summary>
            public void Dispose()
            {
                if (_thread != Thread.CurrentThread.ManagedThreadId)
                    throw new InvalidOperationException("V2 root proof disposal changed authority thread.");
                _capturePlan = null;
                _capture = null;
                _modelFence = null;
                _seedInputs = null;
                _columnInputs = null;
                _producerInputs = null;
                _materialInputs = null;
                if (_input != null) { _input.Dispose(); _input = null; }
                if (_lease != null) { _lease.Dispose(); _lease = null; }
            }
        }

        internal sealed partial class TemplateManagedOccupancyLease : IDisposable
        {
            private readonly IxdeZaOfflineCompositionRoot _root;
            private readonly int _thread;
            /// <summary>
            /// Frame, epochs, generations and session are snapshotted here so later currency checks
            /// can compare them with the root.
            /// </summary>
            private readonly int _frame;
            private readonly int _epoch;
            private readonly ulong _generation;
            private readonly OfflineWorldReadySession _session;
            private readonly ulong _agentEnrollmentEpoch;
            private readonly Dictionary<EntityId, OfflineAgentSession> _agents;
            private readonly Dictionary<EntityId, OfflineAgentSession> _agentReservations;
            private readonly HashSet<EntityId> _agentActors;
            private readonly AbilityAuthority _ability;
            private readonly CreatureInteractionAuthority _creatures;
            private readonly DroppedItemStore _drops;
            private readonly SurfaceAttachmentAuthority _attachments;
            private AbilityAuthority.TemplatePoseLease _pose;
            private IDisposable _creatureReservation;
            private IDisposable _dropReservation;
            private IDisposable _attachmentReservation;
            private IsekaiCreatureSceneController _presentationScene;
            private VoxelPlay4SpawnAwareFirstPersonController _phaseController;
            /// <summary>
            /// Set once scene reservations are attempted for a motor budget; together with a live
            /// pose it defines HoldsSceneReservation.
            /// </summary>
            private bool _sceneReservationsRequired;
            /// <summary>
            /// Set by invalidation or teardown; it marks the scene reservations as no longer valid
            /// without releasing the pose.
            /// </summary>
            private bool _sceneInvalidated;
            private NativeStorageBudget.GrowingReservation _phaseMetadata;
            private DropProjectionPin[] _dropProjection;
            private IxdeZaSurfaceAttachmentPresentation _attachmentScene;
            private IxdeZaSurfaceAttachmentPresentation.TemplateProjectionPin[] _attachmentProjection;
            private readonly ulong _sessionGeneration;

            /// <summary>
            /// Takes ownership of the four reservations. The agent maps and actor set are copied,
            /// so later changes on the root do not alter this snapshot.
            /// </summary>
            private TemplateManagedOccupancyLease(
                IxdeZaOfflineCompositionRoot root,
                AbilityAuthority.TemplatePoseLease pose,
                IDisposable creatures,
                IDisposable drops,
                IDisposable attachments)
            {
                _root = root;
                _thread = Thread.CurrentThread.ManagedThreadId;
                _frame = Time.frameCount;
                _epoch = root._runtimeAttemptEpoch;
                _generation = root.SaveGeneration;
                _session = root._identitySession;
                _sessionGeneration = _session.Generation;
                _agentEnrollmentEpoch = root._offlineAgentEnrollmentEpoch;
                _agents = new Dictionary<EntityId, OfflineAgentSession>(root._offlineAgents);
                _agentReservations = new Dictionary<EntityId, OfflineAgentSession>(root._offlineAgentReservations);
                _agentActors = new HashSet<EntityId>(root._offlineAgentActors);
                _ability = root._abilityAuthority;
                _creatures = root._creatureAuthority;
                _drops = root._drops;
                _attachments = root._surfaceAttachmentAuthority;
                _presentationScene = root._creatureScene;
                _attachmentScene = root._surfaceAttachmentPresentation;
                _phaseController = root.controller as VoxelPlay4SpawnAwareFirstPersonController;
                _pose = pose;
                _creatureReservation = creatures;
                _dropReservation = drops;
                _attachmentReservation = attachments;
            }

            /// <summary>
            /// Returns false without throwing when root state forbids a template or any reservation
            /// fails. On true, the lease is also registered as the root's agent enrollment owner.
            /// </summary>
            internal static bool TryAcquire(
                IxdeZaOfflineCompositionRoot root,
                out TemplateManagedOccupancyLease owner,
                NativeStorageBudget motorBudget = null)
            {
                owner = null;
                // && binds tighter than ||, so a nonzero scene mutation depth blocks acquisition
                // only when a motor budget is supplied.
                if (root == null || root.CanonicalPaintOwnsSceneAdmission
                    || root._templateAgentEnrollmentOwner != null
                    || root._offlineAgentEnrollmentMutationDepth != 0
                    || motorBudget != null && root._templateRootSceneMutationDepth != 0
                    || root._abilityAuthority == null
                    || root._drops == null || root._surfaceAttachmentAuthority == null
                    || root._identitySession == null)
                    return false;
                AbilityAuthority.TemplatePoseLease pose = null;
                IDisposable creatures = null, drops = null, attachments = null;
                TemplateManagedOccupancyLease lease = null;
                try
                {
                    // Reservations are taken in order: pose, creatures (only when a creature
                    // authority exists), drops, attachments. Those already taken stay in locals
                    // and are disposed by the finally on failure.
                    if (!root._abilityAuthority.TryReserveTemplatePoseSync(out pose)
                        || root._creatureAuthority != null
                            && !root._creatureAuthority.TryReserveMutations(out creatures)
                        || !root._drops.TryReserveMutations(ref drops)
                        || !root._surfaceAttachmentAuthority.TryReserveMutations(out attachments))
                        return false;
                    lease = new TemplateManagedOccupancyLease(root, pose, creatures, drops, attachments);
                    // Clearing the locals transfers ownership to the lease so the finally does not
                    // dispose them a second time.
                    pose = null; creatures = null; drops = null; attachments = null;
                    // Registered before the scene reservations so their checks can see this lease
                    // as the enrollment owner; the finally clears it again if acquisition fails.
                    root._templateAgentEnrollmentOwner = lease;
                    // Scene writer reservations are only attempted with a motor budget; without
                    // one the lease holds just the authority reservations.
                    if (motorBudget != null && !lease.TryReserveAgentMotors(motorBudget)) return false;
                    if (motorBudget != null && !lease.TryReserveDropProjection()) return false;
                    if (motorBudget != null && lease._attachmentScene != null
                        && !lease._attachmentScene.TryReserveTemplateProjection(
                            lease, lease._phaseMetadata, out lease._attachmentProjection))
                        return false;
                    // RequireCurrent may throw; owner is still null then, so the finally disposes
                    // the lease and clears the root registration before the exception leaves.
                    lease.RequireCurrent(false);
                    owner = lease;
                    return true;
                }
                finally
                {
                    // Also runs when an exception escapes, so no partially acquired reservation
                    // outlives a failed attempt.
                    if (owner == null)
                    {
                        if (lease != null) lease.Dispose();
                        root._templateAgentEnrollmentOwner = null;
                        if (attachments != null) attachments.Dispose();
                        if (drops != null) drops.Dispose();
                        if (creatures != null) creatures.Dispose();
                        if (pose != null) pose.Dispose();
                    }
                }
            }

            /// <summary>
            /// Charges metadata to a growing reservation: 512 up front, 128 per newly reserved
            /// agent motor, 512 for the controller, then the presentation amount. Three distinct
            /// motors give 512 + 384 + 512 before presentation.
            /// </summary>
            private bool TryReserveAgentMotors(NativeStorageBudget budget)
            {
                _sceneReservationsRequired = true;
                _phaseMetadata = budget.ReserveGrowing(512L);
                if (!TryReserveAgentMotors(_agents, budget)
                    || !TryReserveAgentMotors(_agentReservations, budget)) return false;
                if (_phaseController == null) return false;
                _phaseMetadata.Add(512L);
                if (!_phaseController.TryReserveTemplateControllerMotion(this, _root.environment)) return false;
                // Without a creature authority, success requires that no presentation scene was
                // captured either.
                if (_creatures == null) return ReferenceEquals(_presentationScene, null);
                if (_presentationScene == null) return false;
                int reservedActors = _presentationScene.Actors.Count;
                _phaseMetadata.Add(IsekaiCreatureSceneController
                    .TemplatePresentationMetadataBytes(reservedActors));
                return _presentationScene.TryReserveTemplatePresentation(
                    this, _creatures, _ability, reservedActors);
            }

            /// <summary>
            /// Fails on the first session with no motor or a refused reservation, leaving earlier
            /// motors reserved for the caller's cleanup.
            /// </summary>
            private bool TryReserveAgentMotors(
                Dictionary<EntityId, OfflineAgentSession> sessions,
                NativeStorageBudget budget)
            {
                foreach (OfflineAgentSession session in sessions.Values)
                {
                    VoxelPlay4AgentMotor motor = session.VoxelPlayMotor;
                    if (motor == null) return false;
                    // Charges only motors not yet reserved by this lease, so a motor appearing in
                    // both agent maps is counted once.
                    if (!motor.IsTemplateMotionReservedBy(this)) _phaseMetadata.Add(128L);
                    if (!motor.TryReserveTemplateMotion(this)) return false;
                }
                return true;
            }

            /// <summary>
            /// Throws if any snapshotted session has lost its motor or if the motor's template
            /// motion check fails for this lease.
            /// </summary>
            private void RequireAgentMotors(Dictionary<EntityId, OfflineAgentSession> sessions)
            {
                foreach (OfflineAgentSession session in sessions.Values)
                {
                    VoxelPlay4AgentMotor motor = session.VoxelPlayMotor;
                    if (motor == null) throw new InvalidOperationException("Template motor body is unavailable.");
                    motor.RequireTemplateMotion(this);
                }
            }

            /// <summary>
            /// Pins every current drop view; with three views the metadata charge is 256 + 256 × 3
            /// = 1024 bytes, computed with overflow checking.
            /// </summary>
            private bool TryReserveDropProjection()
            {
                int count = _root._dropViews.Count;
                if (count == 0) { _dropProjection = Array.Empty<DropProjectionPin>(); return true; }
                _phaseMetadata.Add(checked(256L + 256L * count));
                _dropProjection = new DropProjectionPin[count];
                int index = 0;
                foreach (KeyValuePair<EntityId, DropViewState> pair in _root._dropViews)
                {
                    // A missing state or view fails the whole projection, leaving the array partly
                    // filled.
                    if (pair.Value == null || pair.Value.View == null) return false;
                    _dropProjection[index++] = new DropProjectionPin(pair.Key, pair.Value);
                }
                return true;
            }

            /// <summary>
            /// Releases in the reverse of reservation order; each release call only acts on
            /// endpoints this lease owns.
            /// </summary>
            private void ReleaseSceneWriterEndpoints()
            {
                if (_attachmentScene != null) _attachmentScene.ReleaseTemplateProjectionIfOwned(this);
                if (!ReferenceEquals(_presentationScene, null)) _presentationScene.ReleaseTemplatePresentationIfOwned(this);
                if (!ReferenceEquals(_phaseController, null)) _phaseController.ReleaseTemplateControllerMotionIfOwned(this);
                ReleaseAgentMotors(_agents); ReleaseAgentMotors(_agentReservations);
            }

            /// <summary>
            /// A no-op unless scene reservations are held; otherwise marks them invalid and
            /// releases the writers on the owning thread.
            /// </summary>
            internal void InvalidateAndReleaseSceneWritersForTeardown()
            {
                if (!HoldsSceneReservation) return;
                if (_thread != Thread.CurrentThread.ManagedThreadId)
                    throw new InvalidOperationException("Template scene teardown changed thread.");
                _sceneInvalidated = true; ReleaseSceneWriterEndpoints();
            }

            /// <summary>
            /// Motors are compared by reference, so a non-null reference still receives the release
            /// call.
            /// </summary>
            private void ReleaseAgentMotors(Dictionary<EntityId, OfflineAgentSession> sessions)
            {
                foreach (OfflineAgentSession session in sessions.Values)
                {
                    VoxelPlay4AgentMotor motor = session.VoxelPlayMotor;
                    if (!ReferenceEquals(motor, null)) motor.ReleaseTemplateMotionIfOwned(this);
                }
            }

            /// <summary>
            /// True only after a motor-budget acquisition attempt and while the pose reservation is
            /// still held.
            /// </summary>
            internal bool HoldsSceneReservation { get { return _sceneReservationsRequired && _pose != null; } }
            /// <summary>
            /// Only marks the reservation invalid; endpoints stay reserved until teardown or
            /// disposal releases them.
            /// </summary>
            internal void InvalidateSceneReservation()
            { if (HoldsSceneReservation) _sceneInvalidated = true; }
            /// <summary>
            /// The pose is returned only after the lease passes its currency check.
            /// </summary>
            internal AbilityAuthority.TemplatePoseLease PoseLease
            { get { RequireCurrent(false); return _pose; } }
        }
    }
}
