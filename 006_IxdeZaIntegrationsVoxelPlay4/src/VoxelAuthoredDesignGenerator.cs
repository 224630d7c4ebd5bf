/*
 * Plugs authored voxel designs into VoxelPlay's per-chunk detail pass. A planner decides which
 * designs go where in each 16-cube chunk, and AddDetail writes the expanded cells into the chunk's
 * voxel array after native generation. CreateRuntime builds a plain generator that samples live
 * terrain and rejects any rule whose tree admission mode is not NativeOrder. CreatePreparedRuntime
 * builds a protected generator instead: it samples frozen columns, is bound to one authority
 * thread, and registers itself as its planner's owner. Admission and native-initialization
 * callbacks must be attached before Init or PlanChunk run. Any failure sets a fault flag that
 * stays set and blocks further protected work, and releasing the world disposes the columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;
using VoxelPlay;
using Unity.Profiling;
using IxdeZa.Core.Authoring;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// Runtime-only VoxelPlay integration for an immutable, content-addressed design.
    /// The generator is configured before VoxelPlay receives it and is not a persisted asset.
    /// </summary>
    public sealed class VoxelAuthoredDesignGenerator : VoxelPlayDetailGenerator
    {
        /// <summary>
        /// Profiler scopes wrap PlanChunk, RequiresChunkCompletion and AddDetail, so each step's
        /// cost shows separately in the Unity profiler.
        /// </summary>
        private static readonly ProfilerMarker PlanMarker = new ProfilerMarker("IxdeZa.AuthoredDesign.PlanChunk");
        private static readonly ProfilerMarker AdmissionMarker = new ProfilerMarker("IxdeZa.AuthoredDesign.Admission");
        private static readonly ProfilerMarker DetailMarker = new ProfilerMarker("IxdeZa.AuthoredDesign.AddDetail");
        /// <summary>
        /// Maps each prepared planner to the generator that created it, which is how
        /// RequirePreparedAuthority finds the owner. The table holds keys weakly, so an entry never
        /// keeps a planner alive. Entries are removed on release or when creation fails.
        /// </summary>
        private static readonly ConditionalWeakTable<VoxelAuthoredDesignPlanner, VoxelAuthoredDesignGenerator> PreparedOwners = new ConditionalWeakTable<VoxelAuthoredDesignPlanner, VoxelAuthoredDesignGenerator>();
        private VoxelAuthoredDesignPlanner _planner;
        private uint _seed;
        /// <summary>
        /// A private copy of the validated definition map. Init and AddDetail resolve cell voxel
        /// keys here.
        /// </summary>
        private Dictionary<ContentKey, VoxelDefinition> _definitions;
        /// <summary>
        /// Null until RequireColumnContext binds it lazily or PrepareNativeInitialization binds it
        /// once. It is disposed by ReleaseColumns.
        /// </summary>
        private VoxelFrozenColumnProvider _columns;
        /// <summary>
        /// Only the prepared path sets this. Column sampling compares the active VoxelPlay world
        /// against it by reference.
        /// </summary>
        private WorldDefinition _ownerWorld;
        /// <summary>
        /// Each of these three callbacks can be attached at most once. Their attach methods reject
        /// a second binding.
        /// </summary>
        private Action _requireAttachedAdmission;
        private Action _prepareNativeInputs;
        private Action<string> _reportNativeFault;
        /// <summary>
        /// Once set, nothing in this class clears this flag. Protected planning, column sampling
        /// and callback attachment all throw afterwards.
        /// </summary>
        private bool _generationFault;
        private bool _released;
        /// <summary>
        /// The managed thread id of the thread that ran CreatePreparedRuntime. It stays 0 on the
        /// plain path, where PlanChunk does not check it.
        /// </summary>
        private int _authorityThread;

        /// <summary>
        /// Stable count of non-empty cells written by this generator instance. It is for diagnostics and Play Mode measurements.
        /// </summary>
        public long OccupiedCellWrites { get; private set; }
        public override bool affectsOcclusionTerrainClassification => true;
        /// <summary>
        /// A non-null value marks the protected mode. Most guards below branch on this property
        /// rather than on a separate flag.
        /// </summary>
        public VoxelAuthoredTreeInputs TreeInputs { get; private set; }
        public string ProfileIdentity { get; private set; }
        /// <summary>
        /// Also reports faults raised inside the bound column provider, not just this class's own
        /// flag.
        /// </summary>
        public bool HasGenerationFault => _generationFault ||
            (_columns != null && _columns.HasFault);

        internal VoxelAuthoredDesignPlanner Planner => _planner;
        internal uint Seed => _seed;
        internal int AuthorityThread => _authorityThread;
        internal bool HasAttachedAdmission => _requireAttachedAdmission != null;

        /// <summary>
        /// Lets other code in the assembly set the same flag that RequireProtectedActivation and
        /// RequireColumnContext check.
        /// </summary>
        internal void LatchGenerationFault()
        {
            _generationFault = true;
        }

        public VoxelAuthoredTreeRuntime AttachTreeAdmission(
            VoxelPlayEnvironment owner,
            TreeBeforeCreateEvent legacyBefore,
            Action<string> onFault,
            TreeAfterCreateEvent legacyAfter = null)
        {
            // Throws unless this generator's planner is registered as prepared and the caller is
            // on the authority thread, so a plain generator can never attach tree admission.
            RequirePreparedAuthority(_planner);
            return VoxelAuthoredTreeRuntime.Attach(
                owner,
                new VoxelAuthoredTreeAdmission(_planner, _seed, TreeInputs.Geometry),
                legacyBefore, onFault, legacyAfter);
        }

        /// <summary>
        /// Builds the protected generator. Setup runs in this order: tree inputs and owner world,
        /// authority thread, planner wired to the frozen-column sampler, configuration, owner
        /// registration, then the release hook.
        /// </summary>
        internal static VoxelAuthoredDesignGenerator CreatePreparedRuntime(
            VoxelAuthoredDesignProfile profile,
            WorldDefinition world,
            IReadOnlyDictionary<ContentKey, VoxelDefinition> definitions,
            IReadOnlyDictionary<ContentKey, BiomeDefinition> biomes,
            VoxelAuthoredTreeInputs inputs)
        {
            // A null definitions map is not checked here. ConfigureCore rejects it, and the catch
            // block below then destroys the half-built instance.
            if (profile == null || world == null || biomes == null || inputs == null) throw new ArgumentNullException();
            // This is the mirror of CreateRuntime's check: at least one rule must use a protected
            // admission mode, or frozen inputs have nothing to serve.
            if (!profile.Registrations.Any(row => row.TreeAdmission != VoxelAuthoredTreeAdmissionMode.NativeOrder))
                throw new InvalidOperationException("Frozen tree inputs require protected authored rules.");
            var generator = ScriptableObject.CreateInstance<VoxelAuthoredDesignGenerator>();
            try
            {
                generator.name = "Authored designs";
                // DontSave keeps Unity from persisting the instance, which matches its
                // runtime-only role.
                generator.hideFlags = HideFlags.DontSave;
                generator.TreeInputs = inputs;
                generator._ownerWorld = world;
                // Captured here so every later authority check compares against the creating
                // thread.
                generator._authorityThread = Thread.CurrentThread.ManagedThreadId;
                generator.ProfileIdentity = profile.ConfigIdentity;
                // The planner receives SampleFrozenColumn as its column source, so every placement
                // decision reads frozen columns through the fault-latching wrapper.
                var planner = new VoxelAuthoredDesignPlanner(
                    profile.Registrations.Select(row => new VoxelAuthoredDesignRule(
                        row.DesignKey,
                        row.Document,
                        row.SourceDigest,
                        row.BiomeKeys,
                        row.Density,
                        row.QuarterTurns,
                        row.CarveIncludedAir,
                        row.Foundation,
                        row.Fit,
                        row.TreeAdmission)).ToArray(),
                    generator.SampleFrozenColumn);
                // Passing true skips ConfigureCore's rejection of non-NativeOrder rules, which
                // only the plain path needs.
                generator.ConfigureCore(planner, (uint)world.seed, definitions, true);
                // Registration happens only after configuration succeeds, so a planner that failed
                // validation is never reachable through RequirePreparedAuthority.
                PreparedOwners.Add(planner, generator);
                // When the world is released, ReleaseColumns disposes the columns and unregisters
                // the planner.
                VoxelPlay4RuntimeWorldOwnership.OnRelease(world, generator.ReleaseColumns);
                return generator;
            }
            catch
            {
                // Undoes the registration if a later step threw. If the planner was never added,
                // Remove simply returns false.
                if (generator._planner != null) PreparedOwners.Remove(generator._planner);
                // Object.Destroy cannot run in edit mode, so DestroyImmediate is used outside Play
                // Mode.
                if (Application.isPlaying)
                    UnityEngine.Object.Destroy(generator);
                else
                    UnityEngine.Object.DestroyImmediate(generator);
                throw;
            }
        }

        /// <summary>
        /// Returns the generator registered for the planner. It throws if the planner is null,
        /// unregistered (never prepared, or already released), or the caller is not on that
        /// generator's creation thread.
        /// </summary>
        internal static VoxelAuthoredDesignGenerator RequirePreparedAuthority(
            VoxelAuthoredDesignPlanner planner)
        {
            if (planner == null ||
                !PreparedOwners.TryGetValue(planner, out var owner) ||
                Thread.CurrentThread.ManagedThreadId != owner._authorityThread)
                throw new InvalidOperationException(
                    "Admission requires its prepared planner on the authority thread.");
            return owner;
        }

        /// <summary>
        /// Any failure, whether from binding, the health check or the sample itself, is latched and
        /// reported before the exception reaches the planner.
        /// </summary>
        private VoxelAuthoredDesignColumn SampleFrozenColumn(int x, int z)
        {
            try
            {
                RequireColumnContext();
                return _columns.Sample(x, z);
            }
            catch (Exception error)
            {
                ReportColumnFault(error);
                throw;
            }
        }

        internal void RequireColumnContext()
        {
            try
            {
                // Refuses plain generators (TreeInputs null), latched faults and released worlds
                // before touching the columns.
                if (TreeInputs == null || _generationFault || _released)
                    throw new InvalidOperationException(
                        "Protected authored column owner is unavailable or faulted.");
                // The active VoxelPlay world must be the same object the generator was prepared
                // for. A reloaded or different world fails here.
                var active = VoxelPlayEnvironment.instance;
                if (active == null || !ReferenceEquals(active.world, _ownerWorld))
                    throw new InvalidOperationException(
                        "Frozen authored columns cannot bind another runtime world.");
                // Binds on first use with the frozen seed, and later calls reuse the same
                // provider. If PrepareNativeInitialization already bound it, that binding is kept.
                _columns ??= VoxelFrozenColumnProvider.Bind(
                    TreeInputs.Columns, active, _seed);
                // Runs on every sample, so a provider that turns faulty stops sampling at the next
                // call.
                _columns.RequireHealthy();
            }
            catch (Exception error)
            {
                ReportColumnFault(error);
                throw;
            }
        }

        /// <summary>
        /// Unlike RequireColumnContext, this never binds, latches or reports. It only throws if the
        /// columns are not already bound to the given owner's world.
        /// </summary>
        internal void RequireBoundColumnContextReadOnly(VoxelPlayEnvironment owner)
        {
            if (TreeInputs == null || _generationFault || _released || owner == null ||
                !ReferenceEquals(owner.world, _ownerWorld) || _columns == null)
                throw new InvalidOperationException(
                    "Bound authored column context is unavailable or changed.");
            _columns.RequireBoundContextReadOnly();
        }

        /// <summary>
        /// The flag is set before the reporter runs, so a reporter that throws still leaves the
        /// fault latched. The reporter receives only the message text.
        /// </summary>
        private void ReportColumnFault(Exception error)
        {
            _generationFault = true;
            _reportNativeFault?.Invoke(error.Message);
        }

        /// <summary>
        /// Allowed once, only in protected mode, and only before any fault or release.
        /// </summary>
        internal void AttachNativeInitializationCallbacks(
            Action prepare, Action<string> reportFault)
        {
            if (TreeInputs == null || _prepareNativeInputs != null || _released || _generationFault)
                throw new InvalidOperationException(
                    "Native initialization ownership cannot be rebound.");
            _prepareNativeInputs = prepare ?? throw new ArgumentNullException(nameof(prepare));
            _reportNativeFault = reportFault ?? throw new ArgumentNullException(nameof(reportFault));
        }

        /// <summary>
        /// Must run before any sampling binds the columns. A second call, or a call after
        /// RequireColumnContext has bound them, throws.
        /// </summary>
        internal void PrepareNativeInitialization(
            VoxelPlayEnvironment owner, VoxelNativeInitializationPermit permit)
        {
            if (_columns != null || !ReferenceEquals(owner.world, _ownerWorld))
                throw new InvalidOperationException(
                    "Native startup columns must bind exactly once to their prepared world.");
            _columns = VoxelFrozenColumnProvider.BindNativeInitialization(
                TreeInputs.Columns, owner, _seed, permit);
        }

        /// <summary>
        /// After this, _released makes column access and activation throw, and removing the planner
        /// makes RequirePreparedAuthority fail for it.
        /// </summary>
        private void ReleaseColumns()
        {
            _columns?.Dispose();
            if (_planner != null) PreparedOwners.Remove(_planner);
            _released = true;
        }

        /// <summary>
        /// The validator is attached once and then run at each protected activation check.
        /// </summary>
        internal void AttachAdmissionValidation(Action requireAttachedAdmission)
        {
            if (TreeInputs == null || _requireAttachedAdmission != null || _generationFault || _released)
                throw new InvalidOperationException("Protected admission ownership cannot be rebound.");
            _requireAttachedAdmission = requireAttachedAdmission ?? throw new ArgumentNullException(nameof(requireAttachedAdmission));
        }

        /// <summary>
        /// Does nothing on the plain path. In protected mode, any exception, including one thrown
        /// by the validator itself, latches the fault before it propagates.
        /// </summary>
        private void RequireProtectedActivation()
        {
            if (TreeInputs == null) return;
            try
            {
                if (_generationFault || _released)
                    throw new InvalidOperationException("Protected authored generation fault remains latched.");
                if (_requireAttachedAdmission == null)
                    throw new InvalidOperationException("Protected authored generation requires attached admission before activation.");
                _requireAttachedAdmission();
            }
            catch
            {
                _generationFault = true;
                throw;
            }
        }

        /// <summary>
        /// Builds a plain generator that reads live terrain. It rejects every protected admission
        /// mode, because this path has no frozen inputs or admission runtime.
        /// </summary>
        public static VoxelAuthoredDesignGenerator CreateRuntime(
            VoxelAuthoredDesignProfile profile,
            WorldDefinition world,
            IReadOnlyDictionary<ContentKey, VoxelDefinition> definitions,
            IReadOnlyDictionary<ContentKey, BiomeDefinition> biomes)
        {
            if (profile == null || world == null || biomes == null) throw new ArgumentNullException();
            if (profile.Registrations.Any(row => row.TreeAdmission != VoxelAuthoredTreeAdmissionMode.NativeOrder))
                throw new InvalidOperationException("Protected authored generation requires frozen tree inputs and an owned admission runtime before activation.");
            // A reverse lookup from biome definition object to content key. Duplicate or null
            // definitions are rejected because a biome would then map ambiguously.
            var reverse = new Dictionary<BiomeDefinition, ContentKey>();
            foreach (var binding in biomes)
            {
                if (binding.Value == null || reverse.ContainsKey(binding.Value))
                    throw new ArgumentException("Authored biome bindings must be unique.", nameof(biomes));
                reverse.Add(binding.Value, binding.Key);
            }

            var planner = new VoxelAuthoredDesignPlanner(
                profile.Registrations.Select(row => new VoxelAuthoredDesignRule(
                    row.DesignKey,
                    row.Document,
                    row.SourceDigest,
                    row.BiomeKeys,
                    row.Density,
                    row.QuarterTurns,
                    row.CarveIncludedAir,
                    row.Foundation,
                    row.Fit,
                    row.TreeAdmission)).ToArray(),
                (x, z) =>
                {
                    // Checked on every sample, so the closure cannot read terrain from a world
                    // other than the one it was created for.
                    var active = VoxelPlayEnvironment.instance;
                    if (active == null || !ReferenceEquals(active.world, world))
                        throw new InvalidOperationException("Authored generator cannot sample another runtime world.");
                    var info = active.GetTerrainInfo(x, z);
                    // A biome with no binding yields the default key. For example, terrain whose
                    // biome is missing from the map produces a column with a default key and the
                    // real ground level.
                    return info.biome != null && reverse.TryGetValue(info.biome, out var key)
                        ? new VoxelAuthoredDesignColumn(key, info.groundLevel)
                        : new VoxelAuthoredDesignColumn(default, info.groundLevel);
                });

            var generator = ScriptableObject.CreateInstance<VoxelAuthoredDesignGenerator>();
            try
            {
                generator.name = "Authored designs";
                generator.hideFlags = HideFlags.DontSave;
                // This uses the public Configure, so TreeInputs stays null: no authority thread,
                // admission validator or frozen columns apply.
                generator.Configure(planner, (uint)world.seed, definitions);
                return generator;
            }
            catch
            {
                if (Application.isPlaying) UnityEngine.Object.Destroy(generator);
                else UnityEngine.Object.DestroyImmediate(generator);
                throw;
            }
        }

        /// <summary>
        /// Configures the generator once before VoxelPlay activation. Repeated setup is rejected
        /// so an enabled world cannot silently change generation semantics.
        /// </summary>
        public void Configure(
            VoxelAuthoredDesignPlanner planner,
            uint seed,
            IReadOnlyDictionary<ContentKey, VoxelDefinition> definitions)
        {
            // The public entry always applies the rule that every rule must use NativeOrder
            // admission.
            ConfigureCore(planner, seed, definitions, false);
        }

        private void ConfigureCore(
            VoxelAuthoredDesignPlanner planner,
            uint seed,
            IReadOnlyDictionary<ContentKey, VoxelDefinition> definitions,
            bool preparedProtected)
        {
            // _planner is assigned only at the end, so an attempt that fails validation leaves the
            // generator unconfigured and able to be configured again.
            if (_planner != null) throw new InvalidOperationException("Authored generation configuration is frozen.");
            if (planner == null) throw new ArgumentNullException(nameof(planner));
            if (!preparedProtected && planner.Rules.Any(rule =>
                rule.TreeAdmission != VoxelAuthoredTreeAdmissionMode.NativeOrder))
                throw new InvalidOperationException("Protected authored generation requires an owned admission runtime before configuration.");
            if (definitions == null) throw new ArgumentNullException(nameof(definitions));
            // Bindings are copied into a new dictionary, so later changes to the caller's map do
            // not alter lookups here.
            var boundDefinitions = new Dictionary<ContentKey, VoxelDefinition>();
            foreach (var binding in definitions)
            {
                // Each binding needs a valid key and a non-null definition. The definition must be
                // a cube render type, not dynamic, emit no light, use SmoothGeometryMode.Always
                // and have canonical empty micro voxels.
                if (!binding.Key.IsValid || binding.Value == null ||
                    !VoxelDesignGeometry.IsCube(binding.Value.renderType) ||
                    binding.Value.isDynamic || binding.Value.lightIntensity > 0 ||
                    binding.Value.smoothGeometry != SmoothGeometryMode.Always ||
                    !VoxelDesignGeometry.HasCanonicalEmptyMicro(binding.Value.microVoxels))
                    throw new ArgumentException("Authored generation requires stable canonical cube bindings without native light sources.", nameof(definitions));
                boundDefinitions.Add(binding.Key, binding.Value);
            }
            // Every cell of every design must be fully opaque (alpha 255) and reference a bound
            // voxel. AddDetail checks the same again at write time.
            foreach (var rule in planner.Rules)
            {
                foreach (var cell in rule.Document.Cells)
                {
                    if (cell.A != 255 || !boundDefinitions.ContainsKey(cell.Voxel))
                        throw new ArgumentException("Every authored cell requires a bound voxel and opaque native tint.", nameof(definitions));
                }
            }
            // The fields are assigned only after all checks pass.
            _definitions = boundDefinitions;
            _seed = seed;
            _planner = planner;
        }

        public IReadOnlyList<VoxelAuthoredDesignPlacement> PlanChunk(ChunkCoord chunk, uint seed)
        {
            // The thread check applies only in protected mode. Plain generators may plan from any
            // thread.
            if (TreeInputs != null && Thread.CurrentThread.ManagedThreadId != _authorityThread)
                throw new InvalidOperationException("Protected planning requires its authority thread.");
            using (PlanMarker.Auto())
            {
                RequireProtectedActivation();
                // In protected mode, a caller-supplied seed that differs from the frozen one
                // latches a fault. Plain mode passes the seed through unchecked.
                if (TreeInputs != null && seed != _seed)
                {
                    _generationFault = true;
                    throw new InvalidOperationException("Protected authored planning requires its frozen world seed.");
                }
                // An unconfigured generator plans nothing and returns an empty array.
                return _planner?.PlanChunk(chunk, seed) ?? Array.Empty<VoxelAuthoredDesignPlacement>();
            }
        }

        /// <summary>
        /// Reports whether a just-loaded chunk needs authored-design completion.
        /// </summary>
        public bool RequiresChunkCompletion(VoxelChunk chunk)
        {
            using (AdmissionMarker.Auto())
            {
                // Disabled components, unconfigured generators, modified chunks and cloud chunks
                // never need completion.
                if (!enabled || _planner == null || chunk == null || chunk.modified || chunk.isCloud)
                    return false;
                // Chunk coordinates are the floor of position divided by 16. For example, x = -8
                // gives floor(-0.5) = -1 and x = 24 gives 1. An out-of-range double makes the
                // checked cast throw.
                var chunkCoord = checked(new ChunkCoord(
                    (int)Math.Floor(chunk.position.x / 16d),
                    (int)Math.Floor(chunk.position.y / 16d),
                    (int)Math.Floor(chunk.position.z / 16d)));
                // This goes through PlanChunk, so protected thread and activation checks apply
                // here too. It returns at the first non-empty cell, so a placement made only of
                // air never counts.
                foreach (var placement in PlanChunk(chunkCoord, _seed))
                {
                    foreach (var cell in _planner.ExpandCellsInChunk(placement, chunkCoord))
                        if (!cell.IsEmpty) return true;
                }
                return false;
            }
        }

        public override void Init()
        {
            // Activation is checked first, so a protected generator without its admission
            // validator fails before its bindings are inspected.
            RequireProtectedActivation();
            if (_planner == null)
                throw new InvalidOperationException("Configure authored generation before activation.");
            // Each palette key must resolve to a definition with a positive native index.
            // Otherwise native voxel bindings are not ready.
            foreach (var rule in _planner.Rules)
            {
                foreach (var key in rule.Document.Palette)
                {
                    if (!_definitions.TryGetValue(key, out var definition) || definition == null || definition.index <= 0)
                        throw new InvalidOperationException("Initialize native voxel bindings before authored generation.");
                }
            }
            // This runs last, only after every check above has passed.
            _prepareNativeInputs?.Invoke();
        }

        public override bool ExploreArea(Vector3d position, bool borders, long endTime)
        {
            // No exploration work is done here. Placement happens entirely in AddDetail.
            return false;
        }

        public override bool DoWork(long endTime)
        {
            // There is no incremental background work to report.
            return false;
        }

        /// <summary>
        /// Writes a freshly deterministic chunk after VoxelPlay's native generation. A modified chunk is skipped.
        /// </summary>
        public override void AddDetail(VoxelChunk chunk)
        {
            using (DetailMarker.Auto())
            {
                if (_planner == null || chunk == null || chunk.modified || chunk.isCloud || chunk.voxels == null)
                    return;
                var chunkCoord = checked(new ChunkCoord(
                    (int)Math.Floor(chunk.position.x / 16d),
                    (int)Math.Floor(chunk.position.y / 16d),
                    (int)Math.Floor(chunk.position.z / 16d)));
                // These are the chunk's world origin in voxels. For example, coordinate (-1, 0, 2)
                // gives (-16, 0, 32).
                int chunkX = checked(chunkCoord.X * 16);
                int chunkY = checked(chunkCoord.Y * 16);
                int chunkZ = checked(chunkCoord.Z * 16);
                // Each placement is staged and committed on its own, so one skipped placement does
                // not affect the others.
                foreach (var placement in PlanChunk(chunkCoord, _seed))
                {
                    var cells = _planner.ExpandCellsInChunk(placement, chunkCoord);
                    var staged = new List<(int Index, Voxel Value)>();
                    bool paintedVoid = false;
                    foreach (var cell in cells)
                    {
                        // The subtraction is done in long so it cannot overflow. Cells outside
                        // this chunk's 16-cube are skipped.
                        long lx = (long)cell.Position.X - chunkX;
                        long ly = (long)cell.Position.Y - chunkY;
                        long lz = (long)cell.Position.Z - chunkZ;
                        if (lx < 0 || lx >= 16 || ly < 0 || ly >= 16 ||
                            lz < 0 || lz >= 16) continue;
                        // The layout has x varying fastest, then z, then y. For example, lx = 3,
                        // lz = 5, ly = 2 gives 3 + 80 + 512 = 595.
                        int index = checked((int)(lx + 16 * (lz + 16 * ly)));
                        // An out-of-range index or a cell holding micro voxels abandons the whole
                        // placement: none of its staged cells are written.
                        if (index >= chunk.voxels.Length || (chunk.microVoxels != null && chunk.microVoxels.ContainsKey(index)))
                        {
                            paintedVoid = true;
                            break;
                        }
                        var voxel = chunk.voxels[index];
                        // A non-empty cell starts from the chunk's current voxel value. It is then
                        // set to the bound definition with the cell's tint and yaw as texture
                        // rotation.
                        if (!cell.IsEmpty)
                        {
                            if (cell.A != 255 || !_definitions.TryGetValue(cell.VoxelKey, out var definition) ||
                                definition == null || definition.index <= 0)
                                throw new InvalidOperationException("Authored generation is missing a live canonical voxel binding: " + cell.VoxelKey);
                            voxel.Set(definition, new Color32(cell.R, cell.G, cell.B, cell.A));
                            voxel.SetTextureRotation((int)cell.Yaw);
                        }
                        else
                        {
                            // Empty cells are still staged, and writing them clears whatever
                            // native generation put there.
                            voxel = Voxel.Empty;
                        }
                        staged.Add((index, voxel));
                    }
                    // Skips the commit for an abandoned placement and moves on to the next one.
                    if (paintedVoid) continue;
                    foreach (var pending in staged)
                    {
                        chunk.voxels[pending.Index] = pending.Value;
                        // Only cells that actually have content are counted, so air writes do not
                        // raise OccupiedCellWrites.
                        if (pending.Value.hasContent) OccupiedCellWrites++;
                    }
                    // The chunk is marked dirty whenever anything was staged, even if every staged
                    // cell was empty.
                    if (staged.Count > 0) chunk.isDirty = true;
                }
            }
        }
    }

    /// <summary>
    /// An immutable, validated rule. The constructor rejects bad input with argument exceptions
    /// before any property is set.
    /// </summary>
    public sealed class VoxelAuthoredDesignRule
    {
        public VoxelAuthoredDesignRule(
            ContentKey designKey,
            VoxelDesignDocument document,
            string expectedDigest,
            IEnumerable<ContentKey> biomeKeys,
            double density,
            IEnumerable<byte> quarterTurns,
            bool carveIncludedAir,
            VoxelAuthoredDesignFoundation foundation = VoxelAuthoredDesignFoundation.Surface,
            VoxelAuthoredDesignFit fit = VoxelAuthoredDesignFit.None,
            VoxelAuthoredTreeAdmissionMode treeAdmission = VoxelAuthoredTreeAdmissionMode.NativeOrder)
        {
            if (!designKey.IsValid) throw new ArgumentException("A stable design key is required.", nameof(designKey));
            Document = document ?? throw new ArgumentNullException(nameof(document));
            // The comparison is ordinal, so the expected digest must match the document's digest
            // exactly, including case.
            if (!string.Equals(expectedDigest, document.Digest, StringComparison.Ordinal))
                throw new ArgumentException("Expected design digest does not match the immutable document.", nameof(expectedDigest));
            // Density must be finite and lie within 0 to 1 inclusive.
            if (double.IsNaN(density) || double.IsInfinity(density) || density < 0d || density > 1d) throw new ArgumentOutOfRangeException(nameof(density));
            if (!Enum.IsDefined(typeof(VoxelAuthoredDesignFoundation), foundation))
                throw new ArgumentOutOfRangeException(nameof(foundation));
            if (!Enum.IsDefined(typeof(VoxelAuthoredDesignFit), fit))
                throw new ArgumentOutOfRangeException(nameof(fit));
            // Only these two admission modes are accepted, even if the enum defines others.
            if (treeAdmission != VoxelAuthoredTreeAdmissionMode.NativeOrder &&
                treeAdmission != VoxelAuthoredTreeAdmissionMode.ExcludeIntersectingTreesV1)
                throw new ArgumentOutOfRangeException(nameof(treeAdmission));
            DesignKey = designKey;
            ExpectedDigest = expectedDigest;
            Density = density;
            CarveIncludedAir = carveIncludedAir;
            Foundation = foundation;
            Fit = fit;
            TreeAdmission = treeAdmission;

            // The biome keys are copied, checked for validity and uniqueness, and sorted, so rules
            // built from the same set in any order hold identical lists.
            var biomes = new List<ContentKey>(biomeKeys ?? throw new ArgumentNullException(nameof(biomeKeys)));
            if (biomes.Count == 0 || biomes.Any(key => !key.IsValid) || biomes.Distinct().Count() != biomes.Count)
                throw new ArgumentException("Biome keys must be non-empty, valid and unique.", nameof(biomeKeys));
            biomes.Sort();
            BiomeKeys = new System.Collections.ObjectModel.ReadOnlyCollection<ContentKey>(biomes);

            var turns = new List<byte>(quarterTurns ?? throw new ArgumentNullException(nameof(quarterTurns)));
            // Turns must be unique values from 0 through 3 and are stored sorted. For example, {3,
            // 1} becomes [1, 3].
            if (turns.Count == 0 || turns.Any(turn => turn > 3) || turns.Distinct().Count() != turns.Count)
                throw new ArgumentException("Quarter turns must be non-empty, unique values from zero through three.", nameof(quarterTurns));
            turns.Sort();
            QuarterTurns = new System.Collections.ObjectModel.ReadOnlyCollection<byte>(turns);
        }

        public ContentKey DesignKey { get; }
        public VoxelDesignDocument Document { get; }
        public string ExpectedDigest { get; }
        public IReadOnlyList<ContentKey> BiomeKeys { get; }
        public double Density { get; }
        public IReadOnlyList<byte> QuarterTurns { get; }
        public bool CarveIncludedAir { get; }
        public VoxelAuthoredDesignFoundation Foundation { get; }
        public VoxelAuthoredDesignFit Fit { get; }
        public VoxelAuthoredTreeAdmissionMode TreeAdmission { get; }
    }

    /// <summary>
    /// The per-column sample the planner reads. A default BiomeKey means the column's biome has no
    /// authored binding.
    /// </summary>
    public readonly struct VoxelAuthoredDesignColumn
    {
        public VoxelAuthoredDesignColumn(ContentKey biomeKey, int surfaceHeight)
        {
            BiomeKey = biomeKey;
            SurfaceHeight = surfaceHeight;
        }
        public ContentKey BiomeKey { get; }
        public int SurfaceHeight { get; }
    }

    /// <summary>
    /// Two placements are equal when their design key, each anchor coordinate and turn count all
    /// match.
    /// </summary>
    public readonly struct VoxelAuthoredDesignPlacement : IEquatable<VoxelAuthoredDesignPlacement>
    {
        public VoxelAuthoredDesignPlacement(ContentKey designKey, VoxelDesignPoint anchor, byte quarterTurns)
        {
            DesignKey = designKey;
            Anchor = anchor;
            QuarterTurns = quarterTurns;
        }
        public ContentKey DesignKey { get; }
        public VoxelDesignPoint Anchor { get; }
        public byte QuarterTurns { get; }
        public bool Equals(VoxelAuthoredDesignPlacement other) =>
            DesignKey == other.DesignKey &&
            Anchor.X == other.Anchor.X &&
            Anchor.Y == other.Anchor.Y &&
            Anchor.Z == other.Anchor.Z &&
            QuarterTurns == other.QuarterTurns;
        public override bool Equals(object obj) => obj is VoxelAuthoredDesignPlacement other && Equals(other);
        /// <summary>
        /// Combines the fields with the multiplier 397 and XOR. Overflow wraps around because the
        /// expression is unchecked.
        /// </summary>
        public override int GetHashCode() =>
            unchecked((((((DesignKey.GetHashCode() * 397 ^ Anchor.X) * 397 ^ Anchor.Y) * 397) ^ Anchor.Z) * 397 ^ QuarterTurns));
    }
}
