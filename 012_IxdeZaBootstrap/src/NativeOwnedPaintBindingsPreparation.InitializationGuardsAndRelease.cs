/*
 * Prepares an inactive, never-initialized child voxel environment so it paints only with cloned
 * voxel definitions, and guards and tears down that preparation. PrepareCore validates the child,
 * gathers every voxel definition reachable from the bindings, world, terrain and biomes into a
 * bounded list, and reserves a metadata budget. It then clones each definition and rewrites every
 * world, terrain, biome and binding reference to the clones through Map.
 * ApplyHistoricalInitialization may apply one same-seed context afterwards. RequireContext guards
 * later use, and Bindings and CreateCodec are only served once _ready is set. Release disposes
 * each installation, then clears arrays, and only runs after the child, world, terrain and all
 * clones have been destroyed.
 */
namespace IxdeZa.Bootstrap;

internal sealed partial class NativeOwnedPaintBindingsPreparation
{
    /// <summary>
    /// Throws unless the preparation is not retiring, closed or started and the child is inactive,
    /// never initialized and points at _world. The terrain generator must be exactly the layered
    /// generator type and not yet initialized. The world, child and generator must pass Owns, there
    /// must be at most 255 biomes, and tree, vegetation, ore, detail and multithreaded generation
    /// must all be off. PrepareCore and ApplyHistoricalInitialization call it before and after
    /// their work, so a change made during a step is caught.
    /// </summary>
    void RequireBeforeInitialization()
    {
        // The thread check runs before any Unity object is read.
        RequireThread();
        // Unity's overloaded == treats a destroyed object as null, so a destroyed child or world
        // also fails here. The GetType comparison is exact, so a subclass of the layered generator
        // is rejected.
        if (_retiring || _closed || _started || _child == null || _world == null || _child.gameObject.activeInHierarchy
            || !ReferenceEquals(_child.world, _world) || _child.initialized || _world.terrainGenerator == null
            || _world.terrainGenerator.isInitialized || _world.terrainGenerator.GetType()
            != typeof(IxdeZa.Integrations.VoxelPlay4.VoxelPlay4LayeredTerrainGenerator)
            || !IxdeZa.Integrations.VoxelPlay4.VoxelPlay4RuntimeWorldOwnership.Owns(_world, _world)
            || !IxdeZa.Integrations.VoxelPlay4.VoxelPlay4RuntimeWorldOwnership.Owns(_world, _child)
            || !IxdeZa.Integrations.VoxelPlay4.VoxelPlay4RuntimeWorldOwnership.Owns(_world,
            _world.terrainGenerator) || _world.biomes is null || _world.biomes.Length > 255
            || _child.enableTrees || _child.enableVegetation || _child.enableOres || _child.enableDetailGenerators
            || _child.multiThreadGeneration)
        { throw new System.InvalidOperationException("Owned paint bindings require an inactive never-initialized owned synchronous child."); }
        // Once a historical context has been applied, the world and terrain must still match it.
        if (_hasHistoricalInitialization && !_historicalInitialization.Matches(_world, _terrain))
        { throw new System.InvalidOperationException(
            "Historical paint initialization values changed before child startup."); }
    }

    /// <summary>
    /// Counts the slots of one reference array for the metadata estimate. Null counts as zero and
    /// arrays longer than 65535 throw, so a 10-element array with null entries still yields 10.
    /// </summary>
    static int Slots(System.Array array)
    {
        if (array is null) return 0;
        if (array.Length > ushort.MaxValue)
        {
            throw new System.InvalidOperationException(
                "Owned paint reference array exceeds its declared bound.");
        }
        return array.Length;
    }

    /// <summary>
    /// Appends a definition to the closure at most once, comparing by reference with a linear scan.
    /// Null is skipped. A destroyed object (not null by reference but == null) or a subclass of
    /// VoxelDefinition throws.
    /// </summary>
    static void Add(System.Collections.Generic.List<VoxelPlay.VoxelDefinition> values, VoxelPlay.VoxelDefinition value)
    {
        if (value is null) return;
        if (value == null || value.GetType() != typeof(VoxelPlay.VoxelDefinition))
        { throw new System.InvalidOperationException("Owned paint definition is unavailable or unsupported."); }
        for (var index = 0; index < values.Count; index++)
            if (ReferenceEquals(values[index], value)) return;
        // This is reached only for a new distinct definition, because duplicates returned above.
        // The list therefore never holds more than Limit entries.
        if (values.Count == Limit)
        { throw new System.InvalidOperationException("Owned paint definition closure exceeds4096."); }
        values.Add(value);
    }

    /// <summary>
    /// Feeds one biome's definitions into the closure and returns the total length of its seven
    /// reference arrays. The biome must exist and pass Owns.
    /// </summary>
    static long ObserveBiome(VoxelPlay.BiomeDefinition biome, System.Collections.Generic.List<VoxelPlay.VoxelDefinition> values, VoxelPlay.WorldDefinition world)
    {
        if (biome == null || !IxdeZa.Integrations.VoxelPlay4.VoxelPlay4RuntimeWorldOwnership.Owns(world, biome))
        { throw new System.InvalidOperationException("Owned paint biome must be a genuine prepared clone."); }
        Add(values, biome.voxelTop); Add(values, biome.voxelDirt); Add(values,
            biome.voxelLakeBed); Add(values, biome.voxelShore); Add(values, biome.voxelWater);
        // Lengths include null entries, so the estimate covers every slot and not only distinct
        // definitions.
        long slots = Slots(biome.voxelTopAdditional) + Slots(biome.voxelDirtAdditional) + Slots(biome.ores)
            + Slots(biome.vegetation) + Slots(biome.underwaterVegetation) + Slots(biome.undergroundVegetation)
            + Slots(biome.undergroundCeilingVegetation);
        // Null arrays and null entries in the additional surface and underground arrays are
        // skipped. Add ignores a null definition inside an entry.
        if (biome.voxelTopAdditional is not null)
            foreach (var additional in biome.voxelTopAdditional) if (additional is not null)
                    Add(values, additional.voxelDefinition);
        if (biome.voxelDirtAdditional is not null)
            foreach (var additional in biome.voxelDirtAdditional) if (additional is not null)
                    Add(values, additional.voxelDefinition);
        if (biome.ores is not null) foreach (var ore in biome.ores) Add(values, ore.ore);
        // The four vegetation arrays share one loop, and any that are null are skipped.
        foreach (var vegetation in new[]
        { biome.vegetation, biome.underwaterVegetation, biome.undergroundVegetation, biome.undergroundCeilingVegetation })
            if (vegetation is not null) foreach (var value in vegetation) Add(values, value.vegetation);
        return slots;
    }

    /// <summary>
    /// Builds the clone closure, swaps every reference to the clones, and builds the bindings
    /// exposed by Bindings. It sets _prepared only if every step succeeds.
    /// </summary>
    void PrepareCore(IxdeZaPackRuntimeBindings source, IxdeZa.Core.Content.FrozenContentRegistry content)
    {
        RequireBeforeInitialization();
        _content = content!;
        // _end is the Stopwatch tick at which CheckExpiry starts throwing.
        _end = _deadline.CaptureSharedExpiry(System.Diagnostics.Stopwatch.GetTimestamp,
            System.Diagnostics.Stopwatch.Frequency);
        // The guard runs again right after the deadline capture, before any work that depends on
        // the validated state.
        RequireBeforeInitialization();
        CheckExpiry();
        // This cast relies on the exact-type check in RequireBeforeInitialization.
        _terrain = (VoxelPlay.TerrainDefaultGenerator)_world!.terrainGenerator;
        // There must be between 1 and Limit voxel bindings. Native items and property bindings may
        // each number at most 65535.
        if (source.VoxelBindings.Count < 1 || source.VoxelBindings.Count > Limit
            || source.NativeItems.Count > ushort.MaxValue || source.PropertyBindings.Count > ushort.MaxValue)
            throw new System.InvalidOperationException("Owned paint frozen binding vectors exceed their bound.");
        // The capacity is Limit because Add never lets the list grow past it.
        var sources = new System.Collections.Generic.List<VoxelPlay.VoxelDefinition>(Limit);
        for (var i = 0; i < source.VoxelBindings.Count; i++)
        {
            var binding = source.VoxelBindings[i];
            // Each binding must name Voxel content in the frozen registry. No two bindings may
            // share a content handle, which is checked against every earlier binding.
            if (content.GetDeclaration(binding.Content).Kind != IxdeZa.Core.Content.ContentKind.Voxel)
                throw new System.InvalidOperationException("Child paint binding is not frozen Voxel content.");
            for (var j = 0; j < i; j++)
                if (source.VoxelBindings[j].Content == binding.Content)
                    throw new System.InvalidOperationException("Duplicate frozen child voxel handle.");
            Add(sources, binding.Definition);
        }
        // Reference slots start with the moreVoxels and geological layer array lengths. Biome
        // slots are added with checked arithmetic below.
        long referenceSlots = Slots(_world!.moreVoxels) + Slots(_world.geologicalLayers);
        if (_world.moreVoxels is not null) foreach (var value in _world.moreVoxels) Add(sources, value);
        Add(sources, _world.cloudVoxel); Add(sources, _terrain!.waterVoxel);
        Add(sources, _terrain.shoreVoxel); Add(sources, _terrain.bedrockVoxel);
        if (_world.geologicalLayers is not null)
            foreach (var layer in _world.geologicalLayers)
                if (layer is not null) Add(sources, layer.voxelDefinition);
        // The loop runs one index past the end, and that extra index stands for defaultBiome. A
        // null default biome is skipped, but a null entry inside the biomes array reaches
        // ObserveBiome and throws. For example, with 3 biomes, i runs 0..3 and i=3 is the default
        // biome.
        for (var i = 0; i <= _world.biomes!.Length; i++)
        {
            var biome = i < _world.biomes.Length ? _world.biomes[i] : _world.defaultBiome;
            if (i == _world.biomes.Length && biome is null) continue;
            referenceSlots = checked(referenceSlots + ObserveBiome(biome!, sources, _world));
        }
        // sources.Count is read on every pass, so definitions appended by these Add calls are also
        // visited. The list ends as the transitive closure over promotesTo, replacedBy, burnsInto,
        // seeThroughVoxel and upsideDownVoxel.
        for (var i = 0; i < sources.Count; i++)
        {
            var definition = sources[i];
            Add(sources, definition.promotesTo); Add(sources, definition.replacedBy);
            Add(sources, definition.burnsInto); Add(sources, definition.seeThroughVoxel);
            Add(sources, definition.upsideDownVoxel); CheckExpiry();
        }
        // The estimate is linear in each count. For example, 10 sources, 20 reference slots, 2
        // bindings, no items or properties and 3 biomes give 65536+5120+1920+128+2048 = 74752.
        // Checked arithmetic turns overflow into an exception.
        long metadata = checked(65536 + 512L * sources.Count + 64L * (referenceSlots + sources.Count)
            + 64L * source.VoxelBindings.Count + 16L * source.NativeItems.Count
            + 64L * source.PropertyBindings.Count + 512L * (_world.biomes.Length + 1));
        // The reservation is held in _retained until Release disposes it.
        _retained = _budget.ReserveAuthorityProof(metadata);
        // _clones and _registered run parallel to _sources. _registered[i] becomes true once clone
        // i has been passed to OwnClone.
        _sources = sources.ToArray(); _clones = new VoxelPlay.VoxelDefinition[_sources.Length];
        _registered = new bool[_sources.Length];
        _map = new System.Collections.Generic.Dictionary<VoxelPlay.VoxelDefinition, VoxelPlay.VoxelDefinition>(_sources.Length);
        // The capacity is seven remapped arrays per biome, including the default biome, plus the
        // new moreVoxels and geological layer arrays.
        _arrays = new System.Collections.Generic.List<System.Array>(checked((_world.biomes.Length + 1) * 7 + 2));
        for (var i = 0; i < _sources.Length; i++)
        {
            CheckExpiry();
            var clone = UnityEngine.Object.Instantiate(_sources[i]);
            // _assetWork is set right after each Instantiate, before registration, so it is
            // already set if OwnClone throws.
            _clones[i] = clone; _assetWork = true;
            // DontSave keeps the runtime clones out of scene saving.
            clone.hideFlags = UnityEngine.HideFlags.DontSave;
            IxdeZa.Integrations.VoxelPlay4.VoxelPlay4RuntimeWorldOwnership.OwnClone(
                _world, clone, _sources[i]); _registered[i] = true;
            // Keys are source definitions, never clones. This is why Map rejects a reference that
            // has already been remapped.
            _map.Add(_sources[i], clone);
        }
        // A second pass is needed because a clone's link can name a definition that is cloned
        // later. The links were copied from the source, and because the closure followed them, Map
        // finds every one.
        for (var i = 0; i < _clones.Length; i++)
        {
            var clone = _clones[i];
            clone.promotesTo = Map(clone.promotesTo); clone.replacedBy = Map(clone.replacedBy);
            clone.burnsInto = Map(clone.burnsInto); clone.seeThroughVoxel = Map(clone.seeThroughVoxel);
            clone.upsideDownVoxel = Map(clone.upsideDownVoxel);
        }
        // The new moreVoxels holds the mapped originals followed by all clones. For example, 2
        // originals and 5 clones give length 7, with the clones at indices 2..6. Null originals
        // stay null.
        var original = _world.moreVoxels?.Length ?? 0;
        _more = new VoxelPlay.VoxelDefinition[checked(original + _clones.Length)];
        _arrays.Add(_more);
        for (var i = 0; i < original; i++) _more[i] = Map(_world.moreVoxels![i])!;
        System.Array.Copy(_clones, 0, _more, original, _clones.Length);
        _world.moreVoxels = _more; _world.cloudVoxel = Map(_world.cloudVoxel)!;
        _terrain!.waterVoxel = Map(_terrain.waterVoxel)!; _terrain.shoreVoxel = Map(_terrain.shoreVoxel)!;
        _terrain.bedrockVoxel = Map(_terrain.bedrockVoxel)!;
        // The set stops a biome from being remapped twice, for example when defaultBiome also
        // appears in the array. A second pass would hand clones to Map, which throws.
        var remapped = new System.Collections.Generic.HashSet<VoxelPlay.BiomeDefinition>();
        for (var i = 0; i <= _world.biomes!.Length; i++)
        {
            var biome = i < _world.biomes.Length ? _world.biomes[i] : _world.defaultBiome;
            if (biome is not null && remapped.Add(biome)) { RemapBiome(biome); }
        }
        // New GeologicalLayer objects go into a new array, so the previous array and its layers
        // are left unchanged. Null entries stay null.
        if (_world.geologicalLayers is not null)
        {
            var layers = new VoxelPlay.GeologicalLayer[_world.geologicalLayers.Length];
            _arrays.Add(layers);
            for (var i = 0; i < layers.Length; i++)
            {
                var value = _world.geologicalLayers[i];
                if (value is not null)
                    layers[i] = new VoxelPlay.GeologicalLayer
                    {
                        voxelDefinition = Map(value.voxelDefinition)!, probability = value.probability,
                        altitudeMin = value.altitudeMin, altitudeMax = value.altitudeMax
                    };
            }
            _world.geologicalLayers = layers;
        }
        // Binding rows keep their content handles but point at the clones. Item and property rows
        // are copied as they are, and drops and harvest requirements are passed through.
        _bindingRows = new IxdeZa.Integrations.VoxelPlay4.VoxelPlay4Binding[source.VoxelBindings.Count];
        for (var i = 0; i < _bindingRows.Length; i++)
            _bindingRows[i] = new(source.VoxelBindings[i].Content,
                Map(source.VoxelBindings[i].Definition)!);
        _itemRows = new VoxelPlay.ItemDefinition[source.NativeItems.Count];
        for (var i = 0; i < _itemRows.Length; i++) _itemRows[i] = source.NativeItems[i];
        _propertyRows = new IxdeZa.Integrations.VoxelPlay4.VoxelPlay4PropertyBinding[source.PropertyBindings.Count];
        for (var i = 0; i < _propertyRows.Length; i++) _propertyRows[i] = source.PropertyBindings[i];
        _bindings = new IxdeZaPackRuntimeBindings(_bindingRows, _itemRows, source.NaturalDrops,
            source.HarvestRequirements, _propertyRows);
        RequireBeforeInitialization();
        CheckExpiry();
        // This is the only place _prepared is set, and it happens after the final guard and expiry
        // check.
        _prepared = true; _scratch!.Dispose(); _scratch = null;
    }

    /// <summary>
    /// Returns null for null and the clone for a source in the closure. It throws for a destroyed
    /// object or any reference outside the closure, including a clone itself.
    /// </summary>
    VoxelPlay.VoxelDefinition? Map(VoxelPlay.VoxelDefinition? value)
    {
        if (value is null) return null;
        if (value == null || !_map!.TryGetValue(value, out var clone))
        { throw new System.InvalidOperationException("Paint reference escaped its counted clone closure."); }
        return clone;
    }

    /// <summary>
    /// Edits the biome's own fields in place and replaces each array with a new one that is
    /// recorded in _arrays. This lets Release clear the arrays that held clone references.
    /// </summary>
    void RemapBiome(VoxelPlay.BiomeDefinition biome)
    {
        biome.voxelTop = Map(biome.voxelTop)!; biome.voxelDirt = Map(biome.voxelDirt)!;
        biome.voxelLakeBed = Map(biome.voxelLakeBed)!; biome.voxelShore = Map(biome.voxelShore)!;
        biome.voxelWater = Map(biome.voxelWater)!;
        if (biome.voxelTopAdditional is not null)
        {
            // Surface entries are rebuilt as new objects, so the entries in the previous array
            // keep their previous definitions.
            var array = new VoxelPlay.BiomeSurfaceVoxel[biome.voxelTopAdditional.Length]; _arrays!.Add(array);
            for (var i = 0;
            i < array.Length;
            i++) { var value = biome.voxelTopAdditional[i];
                if (value is not null) array[i] = new VoxelPlay.BiomeSurfaceVoxel
                    {
                        voxelDefinition = Map(value.voxelDefinition)!, probability = value
    .probability
                    }; }
            biome.voxelTopAdditional = array;
        }
        if (biome.voxelDirtAdditional is not null)
        {
            var array = new VoxelPlay.BiomeUndergroundVoxel[biome.voxelDirtAdditional.Length]; _arrays!.Add(array);
            for (var i = 0; i < array.Length; i++)
            {
                var value = biome.voxelDirtAdditional[i];
                if (value is not null) array[i] = new VoxelPlay.BiomeUndergroundVoxel
                    {
                        voxelDefinition = Map(value.voxelDefinition)!, probability = value.probability,
                        altitudeMin = value.altitudeMin, altitudeMax = value.altitudeMax
                    };
            }
            biome.voxelDirtAdditional = array;
        }
        if (biome.ores is not null)
        {
            // The ore array is copied and the elements of the copy are rewritten. The copy is what
            // gets assigned back to the biome.
            var array = (VoxelPlay.BiomeOre[])biome.ores.Clone(); _arrays!.Add(array);
            for (var i = 0;
            i < array.Length;
            i++) { array[i].ore = Map(array[i].ore)!; }
            biome.ores = array;
        }
        biome.vegetation = RemapVegetation(biome.vegetation);
        biome.underwaterVegetation = RemapVegetation(biome.underwaterVegetation);
        biome.undergroundVegetation = RemapVegetation(biome.undergroundVegetation);
        biome.undergroundCeilingVegetation = RemapVegetation(biome.undergroundCeilingVegetation);
    }

    /// <summary>
    /// A null array stays null. Otherwise a copied array with every vegetation reference mapped is
    /// returned and recorded in _arrays.
    /// </summary>
    VoxelPlay.BiomeVegetation[]? RemapVegetation(VoxelPlay.BiomeVegetation[]? source)
    {
        if (source is null) return null;
        var array = (VoxelPlay.BiomeVegetation[])source.Clone(); _arrays!.Add(array);
        for (var i = 0; i < array.Length; i++) { array[i].vegetation = Map(array[i].vegetation)!; }
        return array;
    }

    /// <summary>
    /// The deadline can only shrink: it takes the earlier of its own end and the model
    /// installation's end. A timestamp at or past _end throws TimeoutException.
    /// </summary>
    void CheckExpiry()
    {
        if (_modelInstallation is not null) _end = System.Math.Min(_end, _modelInstallation.End);
        if (System.Diagnostics.Stopwatch.GetTimestamp() >= _end) throw new System.TimeoutException("Original owned paint initialization allowance expired.");
    }

    /// <summary>
    /// Allowed only after PrepareCore, only once, and only for a context with the world's seed.
    /// After it succeeds, both guards also require the world and terrain to keep matching the
    /// context.
    /// </summary>
    internal void ApplyHistoricalInitialization(IxdeZa.Integrations.VoxelPlay4.VoxelFrozenPaintInitializationContext context)
    {
        RequireBeforeInitialization();
        if (!_prepared || _hasHistoricalInitialization || _world!.seed != context.Seed)
        { throw new System.InvalidOperationException("Historical initialization requires one same-seed prepared child."); }
        context.Apply(_world, _terrain!);
        _historicalInitialization = context; _hasHistoricalInitialization = true;
        RequireBeforeInitialization();
    }

    /// <summary>
    /// Release removes this handler from _child.OnInitialized. It records initialization, disables
    /// the child behaviour, and lets any model installation capture the default initialization.
    /// </summary>
    void Suspend()
    {
        _initialized = true; ((UnityEngine.Behaviour)_child!).enabled = false;
        _modelInstallation?.CaptureDefaultInitialization();
    }

    /// <summary>
    /// The post-start guard. Unlike RequireBeforeInitialization, it accepts a started, initialized
    /// child, but the terrain generator must still be the same _terrain instance and every
    /// generation option must stay off. Because &amp;&amp; binds tighter than ||, the historical
    /// match is required only once a context has been applied.
    /// </summary>
    void RequireContext()
    {
        RequireThread();
        if (_retiring || _closed || _child == null || _world == null || !ReferenceEquals(_child.world, _world)
            || !ReferenceEquals(_world.terrainGenerator, _terrain) || _child.enableTrees
            || _child.enableVegetation || _child.enableOres || _child.enableDetailGenerators
            || _child.multiThreadGeneration || _hasHistoricalInitialization
            && !_historicalInitialization.Matches(_world, _terrain!))
        { throw new System.InvalidOperationException("Owned paint initialization context changed."); }
    }

    /// <summary>
    /// The field initializer captures the id of the thread that constructs the preparation.
    /// </summary>
    readonly int _thread = System.Threading.Thread.CurrentThread.ManagedThreadId;

    /// <summary>
    /// Reads pathfinding fields of the child by name to prove they are empty, then keeps their
    /// container objects so later checks can detect any replacement or modification.
    /// </summary>
    sealed class CurrentPathWitness
    {
        object _pool = null!, _poolArray = null!; int _poolVersion;
        static object Read(System.Object value, string name) => NativeTreeRingLayout.Read(value, name);

        /// <summary>
        /// Requires pathfinding to be not running with a zero pending counter, seven named fields
        /// to be null, the request pool to have size 0 with all slots null, each of the three maps
        /// to have zero per-lock counts and null buckets, and the obstacle flag to be off. check
        /// runs between reads so it can stop a long scan early.
        /// </summary>
        internal static void RequireVirgin(VoxelPlay.VoxelPlayEnvironment child, System.Action check)
        {
            check(); NativeCurrentChunkLayout.Need(!(bool)Read(child, "pathfindingRunning") && (int)Read(child, "pathfindingPendingCounter") == 0,
                "path workers/counter are not virgin");
            foreach (var name in new[]
            { "pathfindingPending", "pathfindingCompleted", "pathfindingSignal", "pathfindingContext",
            "pathfindingWorkers", "pathVoxelInfoA", "pathVoxelInfoB" })
            { check(); NativeCurrentChunkLayout.Need(Read(child, name) is null, "native path history exists: " + name); }
            var pool = Read(child, "pathfindingRequestPool");
            NativeCurrentChunkLayout.Need(pool is not null && (int)Read(pool, "_size") == 0, "path request pool has active storage");
            var slots = (System.Array)Read(pool, "_array");
            for (var i = 0; i < slots.Length; i++) { check(); NativeCurrentChunkLayout.Need(slots.GetValue(i) is null, "inactive path request survives"); }
            foreach (var name in EmptyMaps)
            {
                check(); var table = Read(Read(child, name), "_tables"); var buckets = (System.Array)Read(table, "_buckets");
                foreach (var count in (int[])Read(table, "_countPerLock")) { check();
                    NativeCurrentChunkLayout.Need(count == 0, "path occupancy/obstacle count is not empty"); }
                for (var i = 0; i < buckets.Length; i++) { check(); NativeCurrentChunkLayout.Need(buckets.GetValue(i) is null, "path occupancy/obstacle node survives"); }
            }
            NativeCurrentChunkLayout.Need(!(bool)Read(child, "pathfindingHasObstacles"), "path obstacle flag is active");
        }

        /// <summary>
        /// Each array holds one entry per name in EmptyMaps, indexed the same way.
        /// </summary>
        readonly object[] _tables = new object[3], _buckets = new object[3], _locks = new object[3], _counts = new object[3];
        readonly int[] _budgets = new int[3];
        /// <summary>
        /// Runs RequireVirgin, then records the request pool, its backing array and version, and
        /// each map's table, buckets, locks, count array and budget.
        /// </summary>
        internal CurrentPathWitness(VoxelPlay.VoxelPlayEnvironment child, System.Action check)
        {
            RequireVirgin(child, check); _pool = Read(child, "pathfindingRequestPool"); _poolArray = Read(_pool, "_array");
            _poolVersion = (int)Read(_pool, "_version");
            for (var i = 0; i < EmptyMaps.Length; i++) { var value = Read(child, EmptyMaps[i]); _tables[i] = Read(value, "_tables");
                _buckets[i] = Read(_tables[i], "_buckets"); _locks[i] = Read(_tables[i], "_locks"); _counts[i] = Read(_tables[i], "_countPerLock");
                _budgets[i] = (int)Read(value, "_budget"); }
        }

        /// <summary>
        /// Repeats the emptiness checks and then requires the same objects by reference and the
        /// same pool version and budgets. Any reallocation or change to the pool since construction
        /// fails, even when the containers are empty again.
        /// </summary>
        internal void RequireCurrent(VoxelPlay.VoxelPlayEnvironment child, System.Action check) { RequireVirgin(child, check);
            NativeCurrentChunkLayout.Need(ReferenceEquals(Read(child, "pathfindingRequestPool"), _pool) && ReferenceEquals(Read(_pool, "_array"), _poolArray)
                && (int)Read(_pool, "_version") == _poolVersion, "path pool header/backing drift");
            for (var i = 0; i < EmptyMaps.Length; i++) { check(); var value = Read(child, EmptyMaps[i]); var table = Read(value, "_tables");
                NativeCurrentChunkLayout.Need(ReferenceEquals(table, _tables[i]) && ReferenceEquals(Read(table,
                    "_buckets"), _buckets[i]) && ReferenceEquals(Read(table, "_locks"), _locks[i])
                    && ReferenceEquals(Read(table, "_countPerLock"), _counts[i]) && (int)Read(value, "_budget") == _budgets[i],
                    "path empty-map header/backing drift"); }
        }

        /// <summary>
        /// Three maps, which matches the three-element arrays above.
        /// </summary>
        static readonly string[] EmptyMaps = { "pathfindingOccupancy", "pathfindingObstacles", "pathfindingObstacleVersions" };
    }

    sealed partial class CurrentChunkDataInstallation
    {
        NativeOwnedPaintBindingsPreparation _owner = null!; NativeCurrentChunkDataImage _image = null!;
        readonly VoxelPlay.VoxelPlayEnvironment _child; readonly VoxelPlay.WorldDefinition _world;
        readonly VoxelPlay.TerrainDefaultGenerator _terrain; readonly VoxelPlay.VoxelChunk _chunk;
        VoxelPlay.Voxel[] _oldBuffer = null!, _oldCells = null!;
        NativeCurrentMetadata _oldMetadata, _metadata; IxdeZa.Integrations.VoxelPlay4.VoxelPlay4ChunkCodec.PreparedChunk _prepared = null!;
        IxdeZa.Integrations.VoxelPlay4.VoxelPlay4ChunkCodec.StableChunkImage _decoded = null!;
        VoxelPlay.VoxelDefinition[] _definitions = null!; NativeOwnedPaintBindingsPreparation.CurrentPathWitness? _path;
        System.IDisposable _ticket = null!, _codecLoan = null!, _resident = null!;
        IxdeZa.Integrations.VoxelPlay4.NativeStableDecodeScope _decode = null!; bool _loan, _published;
        /// <summary>
        /// Copies the owner's child, world and terrain at construction, so later checks compare
        /// against these captured references.
        /// </summary>
        internal CurrentChunkDataInstallation(NativeOwnedPaintBindingsPreparation owner, NativeCurrentChunkDataImage image, VoxelPlay.VoxelChunk chunk)
        { _owner = owner; _image = image; _child = owner._child!; _world = owner._world!; _terrain = owner._terrain!; _chunk = chunk; }
        internal void Retain(System.IDisposable ticket) => _ticket = ticket;
        /// <summary>
        /// Passive requires the image check, deadline and context guard to pass. The child must
        /// also be the static environment instance, initialized, with initialized terrain, its
        /// behaviour disabled and executePendingTasks off.
        /// </summary>
        void Passive()
        { _image.Check(false); _owner.CheckExpiry(); _owner.RequireContext();
            NativeCurrentChunkLayout.Need(ReferenceEquals(VoxelPlay.VoxelPlayEnvironment.instance, _child) && _child.initialized
                && _terrain.isInitialized && !((UnityEngine.Behaviour)_child).enabled && !_child.executePendingTasks,
                "target must remain the disabled owned singleton"); }
        /// <summary>
        /// For each image key, the codec's paint binding must be the same clone as _definitions[i]
        /// and pass Owns. Its index must be in 4..65535 and below both voxelDefinitionsCount and
        /// the array length, and the child's table must hold that clone at that index. Passive runs
        /// again before each key.
        /// </summary>
        void RequireDefinitions() { for (var i = 0; i < _definitions.Length; i++) { Passive(); var clone = _owner._codec!.RequirePaintBinding(
            IxdeZa.Core.Content.ContentKey.Parse(_image.Keys[i]));
            NativeCurrentChunkLayout.Need(clone != null && ReferenceEquals(clone, _definitions[i])
                && IxdeZa.Integrations.VoxelPlay4.VoxelPlay4RuntimeWorldOwnership.Owns(_world, clone)
                && clone.index > 3 && clone.index <= ushort.MaxValue
                && clone.index < _child.voxelDefinitionsCount && clone.index < _child.voxelDefinitions.Length
                && ReferenceEquals(_child.voxelDefinitions[(int)clone.index], clone),
                "owned stable/native definition mapping changed"); } }
    }

    internal IxdeZaPackRuntimeBindings Bindings
    {
        get
        {
            // Context is checked on every read, and the bindings are served only after _ready.
            RequireContext();
            if (!_ready) throw new System.InvalidOperationException("Owned bindings require completed and validated native initialization.");
            return _bindings!;
        }
    }

    /// <summary>
    /// The codec can be claimed only once. A single token is created and kept so Release can close
    /// the codec with the same token.
    /// </summary>
    internal IxdeZa.Integrations.VoxelPlay4.VoxelPlay4ChunkCodec CreateCodec()
    {
        RequireContext();
        if (!_ready || _codecClaimed || _codecConstructionCleanup is not null)
        { throw new System.InvalidOperationException("Owned child codec construction is unavailable or already claimed."); }
        if (_codecToken is null) _codecToken = new object();
        try
        {
            _codec = IxdeZa.Integrations.VoxelPlay4.VoxelPlay4ChunkCodec.CreateOwnedPaint(
                _content, _bindings!.VoxelBindings, _bindings.PropertyBindings, _budget, _codecToken);
            _codecClaimed = true;
            return _codec;
        }
        catch (IxdeZa.Integrations.VoxelPlay4.VoxelPlay4ChunkCodec.OwnedPaintConstructionFailure failure)
        {
            _codecConstructionCleanup = failure.CleanupOwner;
            _codecClaimed = true;
            throw;
        }
    }

    /// <summary>
    /// Returns at once if already closed. Once the child has started or a model installation
    /// exists, a retirement proof for the child is required.
    /// </summary>
    internal void Release(IxdeZa.Integrations.VoxelPlay4.NativeWorkerRetirementProof? proof)
    {
        RequireThread();
        if (_closed) return;
        if (_started || _modelInstallation is not null)
        {
            if (proof is null)
                throw new System.InvalidOperationException(
                    "Initialized owned paint bindings require exact native retirement proof.");
            proof.RequireRetired(_child);
        }
        // Unity equality is used here, so destroyed objects pass while the references stay set.
        // The unsubscribe below still needs the child reference.
        if (_child != null || _world != null || _terrain != null)
        { throw new System.InvalidOperationException("Owned paint assets must finish destruction before payment release."); }
        if (_clones is not null) foreach (var clone in _clones)
            if (clone != null) throw new System.InvalidOperationException("Owned paint clone remains live.");
        // _retiring is set before any nested release, so both guards fail from this point on.
        // Installations and cleanups are then released in a fixed order, ending with the codec and
        // the model installation.
        _retiring = true; if (_currentChunkDataGroupInstallation is not null)
        { _currentChunkDataGroupInstallation.Release(proof); _currentChunkDataGroupInstallation = null; }
        if (_currentGroupConstructionCleanup is not null)
        { _currentGroupConstructionCleanup.Dispose(); _currentGroupConstructionCleanup = null; }
        if (_currentChunkDataInstallation is not null)
        { _currentChunkDataInstallation.Release(proof); _currentChunkDataInstallation = null; }
        if (_currentChunkConstructionCleanup is not null)
        { _currentChunkConstructionCleanup.Dispose(); _currentChunkConstructionCleanup = null; }
        if (_deferredVegetationInstallation is not null) { _deferredVegetationInstallation.Release(proof); _deferredVegetationInstallation = null; }
        if (_deferredVoxelWriteInstallation is not null) { _deferredVoxelWriteInstallation.Release(proof); _deferredVoxelWriteInstallation = null; }
        if (_treeRingInstallation is not null) { _treeRingInstallation.Release(proof); _treeRingInstallation = null; }
        if (_conditionalWriteLookupAdmission is not null)
        { _conditionalWriteLookupAdmission.Dispose(); _conditionalWriteLookupAdmission = null; }
        // The codec is closed with the same token it was created with.
        if (_codec is not null) { _codec.CloseOwnedPaintBindings(_codecToken); _codec = null; }
        if (_codecConstructionCleanup is not null)
        { _codecConstructionCleanup.Dispose(); _codecConstructionCleanup = null; }
        _codecToken = null;
        if (_modelInstallation is not null) { _modelInstallation.Release(proof); _modelInstallation = null; }
        _content = null; if (_child is not null) _child.OnInitialized -= Suspend;
        // Every remapped array is cleared element by element before it is dropped, so none still
        // holds a clone reference.
        if (_arrays is not null) { foreach (var array in _arrays) System.Array.Clear(array, 0, array.Length); _arrays.Clear(); _arrays = null; }
        if (_sources is not null) System.Array.Clear(_sources, 0, _sources.Length); _sources = null;
        if (_clones is not null) System.Array.Clear(_clones, 0, _clones.Length); _clones = null;
        _map?.Clear(); _map = null; _more = null; _registered = null; if (_bindingRows is not null) System.Array.Clear(_bindingRows, 0, _bindingRows.Length);
        _bindingRows = null;
        if (_itemRows is not null) System.Array.Clear(_itemRows, 0, _itemRows.Length); _itemRows = null;
        if (_propertyRows is not null) System.Array.Clear(_propertyRows, 0, _propertyRows.Length); _propertyRows = null;
        _bindings = null; _historicalInitialization = default;
        if (_scratch is not null) { _scratch.Dispose(); _scratch = null; } if (_retained is not null) { _retained.Dispose();
            _retained = null; }
        // _closed is set last. If anything above throws, Release can be called again.
        _child = null; _world = null; _terrain = null; _closed = true;
    }
}
