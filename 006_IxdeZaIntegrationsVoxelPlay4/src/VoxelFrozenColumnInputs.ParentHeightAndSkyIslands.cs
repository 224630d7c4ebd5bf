/*
 * Stages, checks, adopts and tears down a captured parent-height cache image, and installs a
 * captured sky-island policy into an exact VoxelPlay4LayeredTerrainGenerator target. Both features
 * charge the shared _biomeGrowth ledger when staging begins and refund it only while nothing has
 * been adopted yet, so a failure before adoption rolls back and a failure after it sets
 * _materialFaulted. Staged parent-height state goes through StageParentHeight,
 * RequireStagedParentHeight and AdoptParentHeight, or is undone by CancelPendingParentHeight.
 * RequireParentHeightPaint and RequireSkyRuntime re-check thread, owner, world and native fields
 * before each use. ClearRetiredSky and ClearRetiredParentHeight release what was adopted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public sealed partial class VoxelFrozenColumnInputs
    {
        internal sealed partial class PaintNumericInstallation
        {
            /// <summary>
            /// Stages the image only when the source holds one; with no image this is a no-op. The
            /// target must be exactly the Layered generator type (a subclass is rejected), staging
            /// may happen only once, and the generator's caves, sky and strata policies must be the
            /// very instances this installation claimed.
            /// </summary>
            void StageParentHeight(VoxelFrozenColumnInputs source,
                NativeContextGraph context)
            {
                if (source._parentHeightImage == null)
                {
                    return;
                }
                // The image is fully validated before any storage is charged, so a malformed image
                // throws with the ledger untouched.
                ParentHeightImage request = source.RequireParentHeightImage();
                RequireParentHeightStorage();
                ValidateParentHeightImage(source, request);
                if (_target.GetType() != typeof(
                        VoxelPlay4LayeredTerrainGenerator))
                {
                    throw new InvalidOperationException(
                        "Captured parent cache requires an exact owned Layered receiver.");
                }
                if (_parentHeightTarget != null)
                {
                    throw new InvalidOperationException(
                        "Parent height cache already staged.");
                }
                VoxelPlay4LayeredTerrainGenerator layered =
                    (VoxelPlay4LayeredTerrainGenerator)_target;
                if (!ReferenceEquals(layered.Caves, _cavesPolicy)
                    || !ReferenceEquals(layered.SkyIslands, _skyPolicy)
                    || !ReferenceEquals(layered.Strata, _strataPolicy))
                {
                    throw new InvalidOperationException(
                        "Parent cache requires already claimed native policies.");
                }
                // Charges the ledger first and then records the same amount in
                // _parentHeightGrowth, which is what CancelPendingParentHeight later removes.
                // Keeping the two equal is what lets the refund balance the charge.
                long bytes = ParentHeightTargetBytes(request);
                _biomeGrowth.Add(bytes);
                _parentHeightGrowth = bytes;
                _parentHeightTarget = new ParentHeightTarget();
                // Staging copies the native context's biome order, default biome and tint flag.
                // RequirePaintContext-style checks later compare against those captured values.
                _parentHeightTarget.Stage(request, context.Order,
                    context.Default, context.Tint);
            }

            /// <summary>
            /// Checks every structural invariant of the captured image and throws on the first
            /// mismatch. Covered are the hashed slot table, its bucket and free chains, the node
            /// list and its doubly linked LRU order, the fixed-size arrays, the role stamps, and
            /// the raw cell values. The retained-bytes call runs first, so sizes it refuses fail
            /// before any index is used.
            /// </summary>
            void ValidateParentHeightImage(VoxelFrozenColumnInputs source,
                ParentHeightImage request)
            {
                ParentHeightImageRetainedBytes(request.D, request.N,
                    request.A, request.C, request.O, request.R);
                // Counts must agree with one another, for example Used=10 and Free=3 require N=7.
                // The role count O must be one more than the source's biome count, because the
                // extra last role stands for the default biome. Generation must stay below
                // Int32.MaxValue so it can still be advanced.
                if (request.Max <= 0 || request.N > request.Max
                    || request.Used < 0 || request.Used > request.D
                    || request.Free < 0 || request.Free > request.Used
                    || request.N != request.Used - request.Free
                    || request.Generation < 0 || request.Generation == Int32.MaxValue
                    || request.Evictions < 0 || request.O != source._biomes.Length + 1
                    || request.Slots == null || request.Slots.Length != request.D
                    || request.Buckets == null || request.Buckets.Length != request.D
                    || request.Nodes == null || request.Nodes.Length != request.N
                    || request.Arrays == null || request.Arrays.Length != request.A
                    || request.Cells == null || request.Cells.Length != request.C
                    || request.Roles == null || request.Roles.Length != request.O)
                {
                    throw new InvalidOperationException(
                        "Captured parent cache shape/history changed.");
                }
                // Role i must carry the key of source biome i, and the last role the default
                // biome's key. When the expected biome is null the stored key must be invalid
                // rather than merely different.
                for (int role = 0; role < request.O; role++)
                {
                    BiomeInput expected = role < source._biomes.Length
                        ? source._biomes[role] : source._defaultBiome;
                    if (expected == null ? request.Roles[role].Key.IsValid
                            : request.Roles[role].Key != expected.Key)
                    {
                        throw new InvalidOperationException(
                            "Captured parent cache role changed.");
                    }
                    // The same key may appear in more than one role (for example when the default
                    // biome also appears in the list), but every such alias must carry the same
                    // generation stamp.
                    for (int earlier = 0; earlier < role; earlier++)
                    {
                        if (request.Roles[role].Key.IsValid
                            && request.Roles[role].Key == request.Roles[earlier].Key
                            && request.Roles[role].Generation
                                != request.Roles[earlier].Generation)
                        {
                            throw new InvalidOperationException(
                                "Aliased captured role stamps disagree.");
                        }
                    }
                }

                // Slots are in one of three states. Slots at or past Used must be fully zeroed
                // with Node -1. Used slots with a negative hash are free and must hold exactly
                // Hash -1 and Node -1. All others are occupied and are counted and cross-checked
                // below.
                int occupied = 0, free = 0;
                for (int slot = 0; slot < request.D; slot++)
                {
                    ParentHeightSlot item = request.Slots[slot];
                    if (slot >= request.Used)
                    {
                        if (item.Hash != 0 || item.Next != 0
                            || item.Key != 0 || item.Node != -1)
                        {
                            throw new InvalidOperationException(
                                "Captured unused dictionary slot changed.");
                        }
                        continue;
                    }
                    if (item.Hash < 0)
                    {
                        if (item.Hash != -1 || item.Node != -1)
                        {
                            throw new InvalidOperationException(
                                "Captured free slot changed.");
                        }
                        free++;
                        continue;
                    }
                    occupied++;
                    // An occupied slot's hash must equal the key's hash code with the sign bit
                    // cleared, so it is never negative. That keeps it apart from free slots and
                    // makes the modulo below non-negative.
                    if ((uint)item.Node >= (uint)request.N
                        || item.Hash != (item.Key.GetHashCode() & Int32.MaxValue))
                    {
                        throw new InvalidOperationException(
                            "Captured dictionary node changed.");
                    }
                    ParentHeightNode node = request.Nodes[item.Node];
                    // The node named by the slot must point back to the same slot and key, be
                    // Ready and not Filling, and reference an array index inside A.
                    if (node.Slot != slot || node.Key != item.Key || !node.Ready
                        || node.Filling || (uint)node.Array >= (uint)request.A)
                    {
                        throw new InvalidOperationException(
                            "Captured node correspondence changed.");
                    }
                    // Buckets store chain heads as index+1, so a stored 0 becomes -1 and means an
                    // empty chain. With D=8 and Hash=13 the slot must be found in bucket 13%8=5.
                    // The visited counter caps the walk at Used steps, so a cycle throws instead
                    // of looping forever.
                    int index = request.Buckets[item.Hash % request.D] - 1;
                    int visited = 0, matches = 0;
                    while (index != -1)
                    {
                        if ((uint)index >= (uint)request.Used
                            || ++visited > request.Used
                            || request.Slots[index].Hash < 0
                            || request.Slots[index].Hash % request.D
                                != item.Hash % request.D)
                        {
                            throw new InvalidOperationException(
                                "Captured bucket chain changed.");
                        }
                        if (index == slot)
                        {
                            matches++;
                        }
                        index = request.Slots[index].Next;
                    }
                    // The slot must appear exactly once in its own bucket's chain. Zero means it
                    // cannot be found, and two means the chain revisits it.
                    if (matches != 1)
                    {
                        throw new InvalidOperationException(
                            "Captured bucket membership changed.");
                    }
                }
                // The occupied and free tallies from the slot scan must equal N and Free. Together
                // with N=Used-Free, this accounts for every used slot.
                if (occupied != request.N || free != request.Free)
                {
                    throw new InvalidOperationException(
                        "Captured occupied/free counts changed.");
                }
                // A second pass walks every bucket from its head, so that no chain holds free
                // slots or slots whose hash belongs to another bucket. The same Used cap guards
                // against cycles.
                for (int bucket = 0; bucket < request.D; bucket++)
                {
                    int index = request.Buckets[bucket] - 1;
                    int visited = 0;
                    while (index != -1)
                    {
                        if ((uint)index >= (uint)request.Used
                            || ++visited > request.Used
                            || request.Slots[index].Hash < 0
                            || request.Slots[index].Hash % request.D != bucket)
                        {
                            throw new InvalidOperationException(
                                "Captured bucket changed.");
                        }
                        index = request.Slots[index].Next;
                    }
                }
                // The free list starts at FreeList, ends at -1, and links through Next. Each entry
                // must be a used slot marked Hash -1. The walk is capped at Free, and its length
                // must equal Free exactly.
                int freeIndex = request.FreeList;
                int freeVisited = 0;
                while (freeIndex != -1)
                {
                    if ((uint)freeIndex >= (uint)request.Used
                        || ++freeVisited > request.Free
                        || request.Slots[freeIndex].Hash != -1)
                    {
                        throw new InvalidOperationException(
                            "Captured free chain changed.");
                    }
                    freeIndex = request.Slots[freeIndex].Next;
                }
                if (freeVisited != request.Free)
                {
                    throw new InvalidOperationException(
                        "Captured free chain count changed.");
                }
                // A pairwise comparison, quadratic in N, so that no two nodes share a key. The
                // bucket checks alone would not catch a duplicate stored in another slot.
                for (int index = 0; index < request.N; index++)
                {
                    for (int other = 0; other < index; other++)
                    {
                        if (request.Nodes[index].Key == request.Nodes[other].Key)
                        {
                            throw new InvalidOperationException(
                                "Captured cache keys are duplicated.");
                        }
                    }
                }
                // Walks forward from Head and backward from Tail at the same time for exactly N
                // steps. Each forward node's Previous and Next must be mirrored by its neighbours,
                // and only Head may lack a predecessor and only Tail a successor.
                int head = request.Head, tail = request.Tail;
                for (int step = 0; step < request.N; step++)
                {
                    if ((uint)head >= (uint)request.N
                        || (uint)tail >= (uint)request.N)
                    {
                        throw new InvalidOperationException(
                            "Captured LRU changed.");
                    }
                    ParentHeightNode node = request.Nodes[head];
                    if (node.Previous < 0
                            ? head != request.Head
                            : (uint)node.Previous >= (uint)request.N
                                || request.Nodes[node.Previous].Next != head)
                    {
                        throw new InvalidOperationException(
                            "Captured LRU backlink changed.");
                    }
                    if (node.Next < 0
                            ? head != request.Tail
                            : (uint)node.Next >= (uint)request.N
                                || request.Nodes[node.Next].Previous != head)
                    {
                        throw new InvalidOperationException(
                            "Captured LRU forward link changed.");
                    }
                    head = node.Next;
                    tail = request.Nodes[tail].Previous;
                }
                // After N steps both walkers must have run off their ends (-1). That proves the
                // list holds exactly N nodes with no cycle. An empty cache must have both Head and
                // Tail at -1.
                if (head != -1 || tail != -1
                    || (request.N == 0
                        && (request.Head != -1 || request.Tail != -1)))
                {
                    throw new InvalidOperationException(
                        "Captured LRU length changed.");
                }
                for (int array = 0; array < request.A; array++)
                {
                    // Arrays must be packed back to back, each 256 long, so array 2 must start at
                    // offset 512. The checked multiply throws on overflow instead of wrapping.
                    if (request.Arrays[array].Offset != checked(array * 256)
                        || request.Arrays[array].Length != 256)
                    {
                        throw new InvalidOperationException(
                            "Captured array changed.");
                    }
                    // Every array must be referenced by at least one node, so no captured storage
                    // is orphaned.
                    bool reachable = false;
                    for (int node = 0; node < request.N; node++)
                    {
                        if (request.Nodes[node].Array == array)
                        {
                            reachable = true;
                            break;
                        }
                    }
                    if (!reachable)
                    {
                        throw new InvalidOperationException(
                            "Captured array is unreachable.");
                    }
                }
                foreach (ParentHeightCell cell in request.Cells)
                {
                    // A cell role of -1 means no role. Any other value must index an existing role
                    // whose key is valid, so cells cannot point at a null or missing biome slot.
                    if (cell.Primary < -1 || cell.Primary >= request.O
                        || cell.Secondary < -1 || cell.Secondary >= request.O
                        || (cell.Primary >= 0
                            && !request.Roles[cell.Primary].Key.IsValid)
                        || (cell.Secondary >= 0
                            && !request.Roles[cell.Secondary].Key.IsValid))
                    {
                        throw new InvalidOperationException(
                            "Captured cell role is unsupported.");
                    }
                    // Height, moisture and mix are stored as raw float bits and decoded here.
                    // Height must be finite and lie in [-2^31, 2^31) so it fits an int range,
                    // while moisture and mix must be finite and within 0..1 inclusive.
                    float height = BitConverter.Int32BitsToSingle(cell.Height);
                    float moisture = BitConverter
                        .Int32BitsToSingle(cell.Moisture);
                    float mix = BitConverter.Int32BitsToSingle(cell.Mix);
                    if (!NativeFinite(height) || height < -2147483648.0f
                        || height >= 2147483648.0f || !NativeFinite(moisture)
                        || moisture < 0.0f || moisture > 1.0f
                        || !NativeFinite(mix) || mix < 0.0f || mix > 1.0f)
                    {
                        throw new InvalidOperationException(
                            "Captured raw cell is unsupported.");
                    }
                }
            }

            /// <summary>
            /// Re-validates the source image and then requires that the already staged target still
            /// matches it. This catches changes made to the image between staging and adoption.
            /// With no image it does nothing.
            /// </summary>
            void RequireStagedParentHeight(VoxelFrozenColumnInputs source)
            {
                if (source._parentHeightImage == null)
                {
                    return;
                }
                ParentHeightImage request = source.RequireParentHeightImage();
                ValidateParentHeightImage(source, request);
                _parentHeightTarget.RequireImage(request);
            }

            /// <summary>
            /// Sets _parentHeightAdopted before calling Adopt. From that point
            /// CancelPendingParentHeight returns without refunding, so even if Adopt throws, the
            /// charged bytes are treated as owned by the adopted cache and are not released twice.
            /// </summary>
            void AdoptParentHeight()
            {
                if (_parentHeightTarget == null)
                {
                    return;
                }
                _parentHeightAdopted = true;
                _parentHeightTarget.Adopt(_environment, _target);
            }

            /// <summary>
            /// Refunds only a charge that was made and not adopted. A zero _parentHeightGrowth
            /// means staging never charged, so repeated calls are harmless no-ops.
            /// </summary>
            void CancelPendingParentHeight()
            {
                if (_parentHeightAdopted || _parentHeightGrowth == 0L)
                {
                    return;
                }
                if (_parentHeightTarget != null)
                {
                    // The staged buffers are cleared before the ledger refund, and the target and
                    // recorded growth are reset. A later StageParentHeight can then pass its
                    // "already staged" check.
                    _parentHeightTarget.Clear();
                }
                _biomeGrowth.Remove(_parentHeightGrowth);
                _parentHeightGrowth = 0L;
                _parentHeightTarget = null;
            }

            /// <summary>
            /// An incomplete paint sets _materialFaulted, which RequireParentHeightPaint and
            /// RequireSkyRuntime both reject from then on. The painting flag is cleared either way.
            /// </summary>
            internal void EndParentHeightPaint(bool complete)
            {
                if (!complete)
                {
                    _materialFaulted = true;
                }
                _parentHeightPainting = false;
            }

            /// <summary>
            /// Gate run before a parent-cache paint. It must be on the owning thread, adopted,
            /// native preparation closed, not faulted, released or already painting, called by the
            /// owning environment, and registered in PaintInstallations as this very installation.
            /// It then re-checks the whole native context against what was captured.
            /// </summary>
            internal void RequireParentHeightPaint(
                VoxelPlay.VoxelPlayEnvironment caller)
            {
                PaintNumericInstallation existing;
                if (Thread.CurrentThread.ManagedThreadId != _thread
                    || _released || _materialFaulted || _parentHeightPainting
                    || !_parentHeightAdopted || !_nativePreparationClosed
                    || !ReferenceEquals(caller, _environment)
                    || !PaintInstallations.TryGetValue(_target, out existing)
                    || !ReferenceEquals(existing, this))
                {
                    throw new InvalidOperationException(
                        "Captured parent-cache paint owner is unavailable or busy.");
                }
                // This cast is sound because staging accepted only the exact Layered type. The
                // three policy references are compared again because they could have been swapped
                // on the generator after staging.
                VoxelPlay4LayeredTerrainGenerator layered =
                    (VoxelPlay4LayeredTerrainGenerator)_target;
                if (!ReferenceEquals(layered.Caves, _cavesPolicy)
                    || !ReferenceEquals(layered.SkyIslands, _skyPolicy)
                    || !ReferenceEquals(layered.Strata, _strataPolicy))
                {
                    throw new InvalidOperationException(
                        "Captured parent-cache native policies changed.");
                }
                VoxelPlay.WorldDefinition world = _environment.world;
                // The environment must be disabled and single-threaded, with trees, vegetation,
                // ores and detail generators off and every queue empty (first index equal to last,
                // no deferred vegetation, no pending writes or refresh chunks). The environment's
                // cache field must still hold the staged cache, and tint and transition width must
                // match the capture.
                if (_target == null || _environment == null || world == null
                    || !_target.isInitialized || !_environment.initialized
                    || !ReferenceEquals(VoxelPlay.VoxelPlayEnvironment.instance,
                        _environment)
                    || !ReferenceEquals(world, _nativeContext.World)
                    || !ReferenceEquals(world.biomes, _nativeContext.Order)
                    || !ReferenceEquals(world.defaultBiome,
                        _nativeContext.Default)
                    || !ReferenceEquals(world.terrainGenerator, _target)
                    || !ReferenceEquals(PaintEnvironment.GetValue(_target),
                        _environment)
                    || !ReferenceEquals(PaintWorld.GetValue(_target), world)
                    || !VoxelPlay4RuntimeWorldOwnership.Owns(world, world)
                    || !VoxelPlay4RuntimeWorldOwnership.Owns(world, _target)
                    || !VoxelPlay4RuntimeWorldOwnership.Owns(world, _environment)
                    || _environment.enabled || _environment.multiThreadGeneration
                    || _environment.enableTrees || _environment.enableVegetation
                    || _environment.enableOres
                    || _environment.enableDetailGenerators
                    || _environment.treesInCreationQueueCount != 0
                    || _environment.vegetationInCreationQueueCount != 0
                    || (int)PaintTreeFirst.GetValue(_environment)
                        != (int)PaintTreeLast.GetValue(_environment)
                    || (int)PaintVegetationFirst.GetValue(_environment)
                        != (int)PaintVegetationLast.GetValue(_environment)
                    || (int)PaintDeferredVegetation.GetValue(_environment) != 0
                    || ((IDictionary)PaintPendingWrites.GetValue(_environment))
                        ?.Count > 0
                    || ((HashSet<VoxelPlay.VoxelChunk>)PaintTreeRefresh
                        .GetValue(_environment))?.Count > 0
                    || ((HashSet<VoxelPlay.VoxelChunk>)PaintVegetationRefresh
                        .GetValue(_environment))?.Count > 0
                    || ParentHeightNativeFields.Cache.GetValue(_environment)
                        != _parentHeightTarget.Cache
                    || _parentHeightTarget.Cache.MaxColumns
                        != _parentHeightTarget.Max
                    || _environment.hasUndergroundZones
                        != _nativeContext.Enabled
                    || _environment.enableBiomeTinting
                        != _parentHeightTarget.Tint
                    || BitConverter.SingleToInt32Bits(
                            _environment.biomeTransitionWidth)
                        != BitConverter.SingleToInt32Bits(_nativeContext.Width)
                    || world.biomes.Length != _parentHeightTarget.RoleCount)
                {
                    throw new InvalidOperationException(
                        "Captured parent-cache native paint context changed.");
                }
                // Besides the count check above, every role reference in the world must match the
                // staged roles.
                _parentHeightTarget.RequireRoleReferences(world);
                // History is read only when tinting is off, otherwise it is taken as 0. Growth is
                // the fixed per-role constant times RoleCount, computed with checked so the
                // product cannot wrap.
                int generation = (int)PaintGeneration.GetValue(_target);
                int history = _parentHeightTarget.Tint
                        ? 0 : (int)BiomeHistoryCursor.GetValue(null);
                long growth = checked(262400L * _parentHeightTarget.RoleCount);
                // Requires room for one more generation step, for the history cursor to grow by
                // the full growth amount when tinting is off, and for evictions to rise by 1025. A
                // paint that could push any counter to its maximum is refused before it starts.
                if (generation < 0 || generation + 1L >= Int32.MaxValue
                    || (!_parentHeightTarget.Tint
                        && (history < 0 || history + growth >= Int32.MaxValue))
                    || _parentHeightTarget.Cache.Evictions < 0
                    || _parentHeightTarget.Cache.Evictions + 1025L
                        >= Int64.MaxValue)
                {
                    throw new InvalidOperationException(
                        "Captured parent-cache paint history headroom is exhausted.");
                }
            }

            /// <summary>
            /// An unstaged cache is a no-op. For an adopted cache, release is allowed only once
            /// both the target and environment references are gone. The height array read from the
            /// Central field is zeroed, and both native fields are reset to null before the staged
            /// buffers are cleared.
            /// </summary>
            void ClearRetiredParentHeight()
            {
                if (_parentHeightTarget == null)
                {
                    return;
                }
                if (_parentHeightAdopted)
                {
                    if (_target != null || _environment != null)
                    {
                        throw new InvalidOperationException(
                            "Captured parent cache requires destroyed target and environment before release.");
                    }
                    VoxelPlay.HeightMapInfo[] heights = ParentHeightNativeFields.Central
                        .GetValue(_target) as VoxelPlay.HeightMapInfo[];
                    if (heights != null)
                    {
                        Array.Clear(heights, 0, heights.Length);
                    }
                    ParentHeightNativeFields.Central.SetValue(_target, null);
                    ParentHeightNativeFields.Cache.SetValue(_environment, null);
                }
                _parentHeightTarget.Clear();
            }

            /// <summary>
            /// Installs the captured sky policy in two passes. A first preflight is checked against
            /// the world and rows, storage is charged, and the profile and policy are built. Then
            /// the install window and preflight are read again and must match the first pass before
            /// anything is committed to the installed fields.
            /// </summary>
            internal void InstallSkyIslands(
                VoxelFrozenBiomeMaterialSelection selection,
                VoxelPlay4ChunkCodec codec)
            {
                RequireSkyInstallWindow();
                if (selection == null)
                    throw new ArgumentNullException("selection");
                VoxelFrozenSkyInputs preflight;
                ContentKey rockKey, surfaceKey; VoxelPlay.VoxelDefinition rock, surface;
                VoxelFrozenPrimitiveDefinition rockDescriptor, surfaceDescriptor;
                selection.PreflightCapturedSky(codec, _environment,
                    _environment.world, out preflight, out rockKey, out surfaceKey,
                    out rock, out surface, out rockDescriptor, out surfaceDescriptor);
                RequireSkyWorld(preflight);
                RequireSkyRows(codec);
                // adopted marks the point after which failures are no longer rolled back.
                // _skyCharged marks whether the ledger holds SkyGrowthBytes that a rollback must
                // refund.
                bool adopted = false;
                try
                {
                    _biomeGrowth.Add(SkyGrowthBytes);
                    _skyCharged = true;
                    RequireSkyStageStorage();
                    // Stores the inputs with a copied hash string, a separate instance from the
                    // preflight's. The guard delegate bound to the policy is RequireSkyRuntime.
                    _skyInput = preflight.WithHash(string.Copy(preflight.InputsHash));
                    _skyWorld = _environment.world;
                    _skyGuard = RequireSkyRuntime;
                    // Profile and policy exist only when the preflight reports a policy. Otherwise
                    // _skyPolicy is committed as null, and RequireInstalledSkyCurrent stops after
                    // the world check.
                    if (preflight.PolicyPresent)
                    {
                        _pendingSkyProfile = VoxelPlay4SkyIslandProfile.CreateCaptured(
                            rockKey, surfaceKey, preflight.MinHeight, preflight.MaxHeight,
                            preflight.Spacing, preflight.Radius, preflight.Thickness);
                        _skyProfileHash = _pendingSkyProfile.ConfigHash;
                        _pendingSkyPolicy = VoxelPlay4SkyIslandPolicy.CreateCaptured(
                            _pendingSkyProfile, rock, surface);
                        _pendingSkyPolicy.BindCapturedGuard(_skyGuard);
                        _pendingSkyPolicy.RequireCapturedFacts(_skyInput,
                            rockKey, surfaceKey, rock, surface, _pendingSkyProfile,
                            _skyProfileHash);
                    }
                    RequireSkyInstallWindow();
                    VoxelFrozenSkyInputs again;
                    ContentKey rockNow, surfaceNow; VoxelPlay.VoxelDefinition rockNowDef, surfaceNowDef;
                    VoxelFrozenPrimitiveDefinition rockNowDescriptor, surfaceNowDescriptor;
                    selection.PreflightCapturedSky(codec, _environment,
                        _environment.world, out again, out rockNow, out surfaceNow,
                        out rockNowDef, out surfaceNowDef, out rockNowDescriptor,
                        out surfaceNowDescriptor);
                    // The second preflight must reproduce the same hash, policy presence, keys and
                    // definition instances. Any drift while the policy was being built aborts the
                    // install and triggers the rollback below.
                    if (again.InputsHash != preflight.InputsHash
                        || again.PolicyPresent != preflight.PolicyPresent
                        || rockNow != rockKey || surfaceNow != surfaceKey
                        || !ReferenceEquals(rockNowDef, rock)
                        || !ReferenceEquals(surfaceNowDef, surface))
                    {
                        throw new InvalidOperationException(
                            "Captured Sky selection changed during staging.");
                    }
                    RequireSkyWorld(again);
                    RequireSkyRows(codec);
                    if (preflight.PolicyPresent)
                    {
                        _pendingSkyPolicy.RequireCapturedFacts(again, rockKey, surfaceKey,
                            rock, surface, _pendingSkyProfile, _skyProfileHash);
                    }
                    // Commits the second-pass values and moves the pending profile and policy into
                    // the installed fields, leaving the pending fields null. From here a cleanup
                    // would not retire them as pending.
                    _skyRockKey = rockNow;
                    _skySurfaceKey = surfaceNow;
                    _skyRock = rockNowDef;
                    _skySurface = surfaceNowDef;
                    _skyRockDescriptor = rockNowDescriptor;
                    _skySurfaceDescriptor = surfaceNowDescriptor;
                    _skyCodec = codec;
                    _skyOwnedProfile = _pendingSkyProfile;
                    _skyPolicy = _pendingSkyPolicy;
                    _pendingSkyPolicy = null;
                    _pendingSkyProfile = null;
                    _skyInstalled = true;
                    // adopted is set before InstallCapturedSky runs. A failure inside that call
                    // therefore faults the material instead of refunding storage the generator may
                    // already reference.
                    adopted = true;
                    ((VoxelPlay4LayeredTerrainGenerator)_target)
                        .InstallCapturedSky(_skyPolicy, _skyGuard);
                }
                catch (Exception preparationFailure)
                {
                    // After adoption the exception is rethrown with _materialFaulted set. If
                    // nothing was charged it is rethrown as is. Otherwise pending state is cleared
                    // and the ledger refunded.
                    if (adopted)
                    {
                        _materialFaulted = true;
                        throw;
                    }
                    if (!_skyCharged)
                    {
                        throw;
                    }
                    try
                    {
                        ClearPendingSky();
                        _biomeGrowth.Remove(SkyGrowthBytes);
                        _skyCharged = false;
                    }
                    catch (Exception cleanupFailure)
                    {
                        _materialFaulted = true;
                        throw new AggregateException(
                            "Sky staging retained cleanup ownership.",
                            preparationFailure, cleanupFailure);
                    }
                    throw;
                }
            }

            /// <summary>
            /// Sky may be installed only once, only on the exact Layered type, and only while
            /// material, caves and strata preparation are still open. Material operands and terrain
            /// roles must already be installed, the growth ledger must exist with at least one
            /// biome, and the world must own itself.
            /// </summary>
            void RequireSkyInstallWindow()
            {
                RequireMaterialWindow(); RequireCavesPreparationOpen();
                RequireStrataPreparationOpen();
                if (_skyInstalled || _target.GetType() != typeof(VoxelPlay4LayeredTerrainGenerator)
                    || !_materialOperandsInstalled || !_terrainRolesInstalled
                    || _biomeGrowth == null || _biomeCount < 1
                    || !VoxelPlay4RuntimeWorldOwnership.Owns(
                        _environment.world, _environment.world))
                    throw new InvalidOperationException(
                        "Sky requires completed pristine owned Layered numeric/material/row/role preparation.");
            }

            /// <summary>
            /// Called by later admission paths. Once sky is installed, adding materials, rows or
            /// terrain roles is refused.
            /// </summary>
            void RequireSkyPreparationOpen()
            {
                if (_skyInstalled)
                    throw new InvalidOperationException(
                        "Captured Sky closes later material/row/terrain-role admission.");
            }

            /// <summary>
            /// Requires a codec, a row table of 1 to MaximumInstalledBiomes entries, and at most
            /// 256 world biomes. Each installed row must use a paint biome key the codec accepts
            /// and a live, world-owned biome that is still the default or in world.biomes.
            /// </summary>
            void RequireSkyRows(VoxelPlay4ChunkCodec codec)
            {
                if (codec == null || _biomeRows == null || _biomeCount < 1
                    || _biomeCount > MaximumInstalledBiomes)
                    throw new InvalidOperationException(
                        "Bounded Sky rows and target bindings required.");
                VoxelPlay.WorldDefinition world = _environment.world;
                if (world.biomes == null || world.biomes.Length > 256)
                    throw new InvalidOperationException(
                        "Bounded Sky world roles required.");
                for (int index = 0; index < _biomeCount; index++)
                {
                    BiomeRows rows = _biomeRows[index];
                    codec.RequirePaintBiomeKey(rows.Key);
                    if (!rows.MayReferenceRows || rows.Biome == null
                        || !VoxelPlay4RuntimeWorldOwnership.Owns(world,
                            rows.Biome))
                        throw new InvalidOperationException(
                            "Every Sky role requires live owned installed rows.");
                    bool current = ReferenceEquals(world.defaultBiome,
                        rows.Biome);
                    foreach (VoxelPlay.BiomeDefinition role in world.biomes)
                    {
                        if (ReferenceEquals(role, rows.Biome)) current = true;
                    }
                    if (!current)
                        throw new InvalidOperationException(
                            "Installed Sky row no longer belongs to current world roles.");
                }
                // Checks the reverse direction. Every non-null world role, including the default
                // at index Length, must match exactly one installed row. For biomes [A,B] and
                // default C, rows {A,B,C} pass, while rows {A,A,C} fail, since B has zero matches
                // and A has two. Only the default may be null.
                for (int ordered = 0; ordered <= world.biomes.Length; ordered++)
                {
                    VoxelPlay.BiomeDefinition expected =
                        ordered == world.biomes.Length
                            ? world.defaultBiome : world.biomes[ordered];
                    if ((object)expected == null)
                    {
                        if (ordered < world.biomes.Length)
                            throw new InvalidOperationException(
                                "Null Sky ordered role.");
                        continue;
                    }
                    int matches = 0;
                    for (int row = 0; row < _biomeCount; row++)
                    {
                        if (ReferenceEquals(_biomeRows[row].Biome, expected))
                            matches++;
                    }
                    if (matches != 1)
                        throw new InvalidOperationException(
                            "Every current Sky world role requires exactly one installed row.");
                }
            }

            /// <summary>
            /// Compares vectors by raw float bits per component, so -0.0 differs from 0.0 and
            /// identical NaNs count as equal. Plain float == would treat both pairs the other way.
            /// </summary>
            static bool SkySame(Vector3 a, Vector3 b)
            {
                return BitConverter.SingleToInt32Bits(a.x)
                        == BitConverter.SingleToInt32Bits(b.x)
                    && BitConverter.SingleToInt32Bits(a.y)
                        == BitConverter.SingleToInt32Bits(b.y)
                    && BitConverter.SingleToInt32Bits(a.z)
                        == BitConverter.SingleToInt32Bits(b.z);
            }

            /// <summary>
            /// The live world's seed, infinite flag, center and extents must equal the captured
            /// inputs, and so must the target's max height (by bits) and ground offset y.
            /// </summary>
            void RequireSkyWorld(VoxelFrozenSkyInputs input)
            {
                VoxelPlay.WorldDefinition world = _environment.world;
                if (world == null || world.seed != input.Seed
                    || world.infinite != input.Infinite
                    || !SkySame(world.center, input.Center)
                    || !SkySame(world.extents, input.Extents)
                    || BitConverter.SingleToInt32Bits(_target.maxHeight)
                        != BitConverter.SingleToInt32Bits(
                            input.MaxHeightBranch)
                    || _target.groundOffset.y
                        != input.GroundOffsetY)
                {
                    throw new InvalidOperationException(
                        "Initialized Sky world or separate branch operands differ from captured data.");
                }
            }

            /// <summary>
            /// Confirms the installed sky is still attached and is still the generator's SkyIslands
            /// policy on the same world. When a policy exists, it re-resolves the rock and surface
            /// bindings through the codec and requires the same definition objects and the same key
            /// Value references.
            /// </summary>
            void RequireInstalledSkyCurrent()
            {
                if (!_skyInstalled || _skyDetached
                    || !ReferenceEquals(_environment.world, _skyWorld)
                    || !ReferenceEquals(
                        ((VoxelPlay4LayeredTerrainGenerator)_target).SkyIslands,
                        _skyPolicy))
                    throw new InvalidOperationException(
                        "Installed captured Sky identity changed.");
                RequireSkyWorld(_skyInput);
                if (!_skyInput.PolicyPresent)
                    return;
                VoxelPlay.VoxelDefinition rock = _skyCodec.RequirePaintBinding(
                    _skyRockKey), surface = _skyCodec.RequirePaintBinding(
                    _skySurfaceKey);
                if (!ReferenceEquals(rock, _skyRock)
                    || !ReferenceEquals(surface, _skySurface)
                    || !ReferenceEquals(
                        _skyCodec.RequirePaintBindingKey(_skyRockKey).Value,
                        _skyRockKey.Value)
                    || !ReferenceEquals(
                        _skyCodec.RequirePaintBindingKey(_skySurfaceKey).Value,
                        _skySurfaceKey.Value))
                {
                    throw new InvalidOperationException(
                        "Captured Sky passive target role bindings changed.");
                }
                // Both descriptors must still match their live definitions, and both definitions
                // must still render opaque, before the policy re-checks its captured facts.
                _skyRockDescriptor.RequirePaintOperandsMatch(
                    rock, _environment, _skyWorld);
                _skySurfaceDescriptor.RequirePaintOperandsMatch(
                    surface, _environment, _skyWorld);
                if (rock.renderType != VoxelPlay.RenderType.Opaque
                    || surface.renderType != VoxelPlay.RenderType.Opaque)
                {
                    throw new InvalidOperationException(
                        "Captured Sky requires opaque runtime roles.");
                }
                _skyPolicy.RequireCapturedFacts(_skyInput, _skyRockKey, _skySurfaceKey,
                    rock, surface, _skyOwnedProfile, _skyProfileHash);
            }

            /// <summary>
            /// Runtime guard the policy calls through _skyGuard. columnOnly calls skip the
            /// caller-identity check but must supply the captured seed. All calls need the owning
            /// thread, an enabled and attached sky, closed native preparation, and an initialized,
            /// disabled, single-threaded environment that still owns the target.
            /// </summary>
            void RequireSkyRuntime(VoxelPlay.VoxelPlayEnvironment caller, int seed,
                bool columnOnly)
            {
                if (Thread.CurrentThread.ManagedThreadId != _thread
                    || (!columnOnly && !ReferenceEquals(caller, _environment))
                    || _released || _materialFaulted || !_skyInstalled
                    || !_skyRuntimeEnabled || _skyDetached
                    || !_nativePreparationClosed)
                {
                    throw new InvalidOperationException(
                        "Captured Sky owner/thread/caller lifetime changed.");
                }
                if (_target == null || _environment == null || _skyWorld == null
                    || !_target.isInitialized || !_environment.initialized
                    || !ReferenceEquals(_environment.world, _skyWorld)
                    || !ReferenceEquals(_skyWorld.terrainGenerator, _target)
                    || !ReferenceEquals(PaintEnvironment.GetValue(_target),
                        _environment)
                    || !ReferenceEquals(PaintWorld.GetValue(_target), _skyWorld)
                    || _environment.enabled
                    || _environment.multiThreadGeneration
                    || !VoxelPlay4RuntimeWorldOwnership.Owns(_skyWorld, _target)
                    || !VoxelPlay4RuntimeWorldOwnership.Owns(_skyWorld,
                        _environment)
                    || (columnOnly && seed != _skyInput.Seed))
                {
                    throw new InvalidOperationException(
                        "Captured Sky runtime target context changed.");
                }
                RequireInstalledSkyCurrent();
            }

            /// <summary>
            /// Turns on the runtime flag that RequireSkyRuntime requires, then enables the policy's
            /// execution. When no policy was captured only the flag is set.
            /// </summary>
            void EnableSkyAfterTerminal()
            {
                if (!_skyInstalled)
                    return;
                _skyRuntimeEnabled = true;
                _skyPolicy?.EnableCapturedExecution();
            }

            /// <summary>
            /// Shared release is blocked while an installed sky still records its world.
            /// ClearRetiredSky clears _skyWorld through ClearPendingSky, so it must run first.
            /// </summary>
            void RequireSkyRetired()
            {
                if (_skyInstalled && _skyWorld != null)
                    throw new InvalidOperationException(
                        "The adopted Sky world must finish destruction before shared release.");
            }

            /// <summary>
            /// Retires any uncommitted policy storage and resets every staging field to its
            /// default. It leaves _skyInstalled, _skyDetached and _skyPolicy unchanged, so after a
            /// commit it only drops the recorded facts.
            /// </summary>
            void ClearPendingSky()
            {
                _pendingSkyPolicy?.RetireCapturedStorage();
                _pendingSkyPolicy = null;
                _pendingSkyProfile = null;
                _skyOwnedProfile = null;
                _skyInput = default(VoxelFrozenSkyInputs);
                _skyRock = null;
                _skySurface = null;
                _skyRockDescriptor = default(VoxelFrozenPrimitiveDefinition);
                _skySurfaceDescriptor = default(VoxelFrozenPrimitiveDefinition);
                _skyRockKey = default(ContentKey);
                _skySurfaceKey = default(ContentKey);
                _skyCodec = null;
                _skyWorld = null;
                _skyProfileHash = default(Hash256);
                _skyGuard = null;
            }

            /// <summary>
            /// The runtime flag is cleared first so the guard rejects any further calls. The
            /// generator is detached once, with _skyDetached preventing a second detach. The
            /// installed policy's storage is then retired and the staging fields are cleared.
            /// </summary>
            void ClearRetiredSky()
            {
                _skyRuntimeEnabled = false;
                if (_skyInstalled && !_skyDetached)
                {
                    ((VoxelPlay4LayeredTerrainGenerator)_target)
                        .ClearRetiredCapturedSky(_skyPolicy);
                    _skyDetached = true;
                }
                _skyPolicy?.RetireCapturedStorage();
                _skyPolicy = null;
                ClearPendingSky();
            }

            /// <summary>
            /// Storage models are checked first. The payload size plus two pointers plus 192 and 16
            /// bytes must fit in 1024. With 8-byte pointers that leaves at most 800 bytes for
            /// SkyStagePayload.
            /// </summary>
            static void RequireSkyStageStorage()
            {
                VoxelFrozenSkyInputs.RequireStorageModel();
                VoxelFrozenPrimitiveDefinition.RequireBindingStorageModel();
                if (UnsafeUtility.SizeOf<SkyStagePayload>()
                        + 2 * IntPtr.Size + 192 + 16 > 1024)
                {
                    throw new InvalidOperationException(
                        "Captured Sky stage facts exceed their admitted metadata.");
                }
            }

            /// <summary>
            /// Installs strata without ore bands. It differs from the next method only in the flag
            /// passed to InstallStrataPolicyCore.
            /// </summary>
            internal void InstallStrataPolicy(
                VoxelFrozenBiomeMaterialSelection selection,
                VoxelPlay4WorldContentRegistry childRegistry,
                VoxelPlay4ChunkCodec codec)
            {
                InstallStrataPolicyCore(selection, childRegistry, codec, false);
            }

            internal void InstallStrataPolicyWithOreBands(
                VoxelFrozenBiomeMaterialSelection selection,
                VoxelPlay4WorldContentRegistry childRegistry,
                VoxelPlay4ChunkCodec codec)
            {
                InstallStrataPolicyCore(selection, childRegistry, codec, true);
            }
        }
    }
}
