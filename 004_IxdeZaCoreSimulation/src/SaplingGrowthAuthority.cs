/*
 * Tracks planted saplings on a voxel grid and turns each into a set of tree voxel writes once its
 * growth time has passed. Species definitions are keyed by sapling voxel handle. Each live
 * SaplingState is indexed twice, by address and by id, and planting, removal, loading and maturing
 * all update both maps together. TryPlantSapling checks species, occupancy, ground, soil and
 * headroom before handing out the next id. AdvanceTick marks due saplings mature and returns the
 * writes built by GenerateTreeWrites; it never writes to the backend itself. Matured saplings stay
 * indexed until TryRemoveSapling drops them.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Simulation;

public sealed class SaplingSpeciesDefinition
{
    public SaplingSpeciesDefinition(
        ContentHandle saplingVoxel,
        ContentHandle trunkVoxel,
        ContentHandle foliageVoxel,
        uint growthDurationTicks,
        int trunkHeight = 4,
        int canopyRadius = 2,
        ContentHandle requiredSoil = default,
        bool bambooStyle = false)
    {
        // Sapling, trunk and foliage handles must all be valid; RequiredSoil is not checked here,
        // and planting enforces it only when RequiredSoil.IsValid.
        if (!saplingVoxel.IsValid) throw new ArgumentException("Sapling voxel must be valid.", nameof(saplingVoxel));
        if (!trunkVoxel.IsValid) throw new ArgumentException("Trunk voxel must be valid.", nameof(trunkVoxel));
        if (!foliageVoxel.IsValid) throw new ArgumentException("Foliage voxel must be valid.", nameof(foliageVoxel));
        if (growthDurationTicks == 0) throw new ArgumentOutOfRangeException(nameof(growthDurationTicks));
        // A trunk of at least 2 guarantees one trunk cell above the base, which the canopy loop in
        // GenerateTreeWrites starts from; a canopy radius of 0 is allowed.
        if (trunkHeight < 2) throw new ArgumentOutOfRangeException(nameof(trunkHeight));
        if (canopyRadius < 0) throw new ArgumentOutOfRangeException(nameof(canopyRadius));

        SaplingVoxel = saplingVoxel;
        TrunkVoxel = trunkVoxel;
        FoliageVoxel = foliageVoxel;
        GrowthDurationTicks = growthDurationTicks;
        TrunkHeight = trunkHeight;
        CanopyRadius = canopyRadius;
        RequiredSoil = requiredSoil;
        BambooStyle = bambooStyle;
    }

    public ContentHandle SaplingVoxel { get; }
    public ContentHandle TrunkVoxel { get; }
    public ContentHandle FoliageVoxel { get; }
    public uint GrowthDurationTicks { get; }
    public int TrunkHeight { get; }
    public int CanopyRadius { get; }
    public ContentHandle RequiredSoil { get; }
    public bool BambooStyle { get; }
}

public sealed class SaplingState
{
    /// <summary>
    /// Planter and address are not validated; only the id and sapling voxel must be valid.
    /// </summary>
    public SaplingState(SaplingInstanceId id, EntityId planter, VoxelAddress address, ContentHandle saplingVoxel, uint plantedTick, bool isMature = false)
    {
        if (!id.IsValid) throw new ArgumentException("Sapling ID must be valid.", nameof(id));
        if (!saplingVoxel.IsValid) throw new ArgumentException("Sapling voxel must be valid.", nameof(saplingVoxel));

        Id = id;
        Planter = planter;
        Address = address;
        SaplingVoxel = saplingVoxel;
        PlantedTick = plantedTick;
        IsMature = isMature;
    }

    public SaplingInstanceId Id { get; }
    public EntityId Planter { get; }
    public VoxelAddress Address { get; }
    public ContentHandle SaplingVoxel { get; }
    public uint PlantedTick { get; }
    public bool IsMature { get; }

    /// <summary>
    /// Returns a new instance with identical fields and IsMature set; the original object is left
    /// unchanged.
    /// </summary>
    public SaplingState AsMature()
    {
        return new SaplingState(Id, Planter, Address, SaplingVoxel, PlantedTick, true);
    }
}

public readonly partial struct TreeGrowthResult
{
    public SaplingState Sapling { get; }
    public IReadOnlyList<VoxelWrite> TreeWrites { get; }
}

public sealed class SaplingGrowthAuthority
{
    private readonly VoxelGridLayout _layout;
    private readonly IVoxelBackend _backend;
    /// <summary>
    /// When two definitions share a SaplingVoxel, the later one in the constructor sequence
    /// replaces the earlier.
    /// </summary>
    private readonly Dictionary<ContentHandle, SaplingSpeciesDefinition> _speciesBySapling;
    private readonly Dictionary<VoxelAddress, SaplingState> _saplingsByAddress = new();
    private readonly Dictionary<SaplingInstanceId, SaplingState> _saplingsById = new();
    /// <summary>
    /// Ids are handed out by post-increment, so the first planted sapling gets 1; Load moves this
    /// past the highest loaded id.
    /// </summary>
    private ulong _nextId = 1;

    public SaplingGrowthAuthority(VoxelGridLayout layout, IVoxelBackend backend, IEnumerable<SaplingSpeciesDefinition>? species = null)
    {
        _layout = layout ?? throw new ArgumentNullException(nameof(layout));
        _backend = backend ?? throw new ArgumentNullException(nameof(backend));
        _speciesBySapling = new Dictionary<ContentHandle, SaplingSpeciesDefinition>();
        if (species != null)
        {
            foreach (var definition in species)
            {
                // Null definitions are skipped silently rather than rejected.
                if (definition != null)
                {
                    _speciesBySapling[definition.SaplingVoxel] = definition;
                }
            }
        }
    }

    /// <summary>
    /// A live view over the id map, so it includes matured saplings that have not been removed.
    /// </summary>
    public IReadOnlyCollection<SaplingState> ActiveSaplings => _saplingsById.Values;

    public bool IsSapling(ContentHandle saplingVoxel) => _speciesBySapling.ContainsKey(saplingVoxel);

    public bool TryGetSapling(VoxelAddress address, out SaplingState state) => _saplingsByAddress.TryGetValue(address, out state);

    /// <summary>
    /// Looks up by address, then removes from both maps using the stored state's id so the two
    /// indexes stay in step.
    /// </summary>
    public bool TryRemoveSapling(VoxelAddress address)
    {
        if (_saplingsByAddress.TryGetValue(address, out var state))
        {
            _saplingsByAddress.Remove(address);
            _saplingsById.Remove(state.Id);
            return true;
        }

        return false;
    }

    public bool TryGetSpecies(ContentHandle saplingVoxel, out SaplingSpeciesDefinition species) => _speciesBySapling.TryGetValue(saplingVoxel, out species);

    /// <summary>
    /// Replaces all tracked saplings. Null entries are skipped, and a later state with the same id
    /// or address replaces the earlier entry in that map.
    /// </summary>
    public void Load(IEnumerable<SaplingState> states)
    {
        if (states == null) throw new ArgumentNullException(nameof(states));

        _saplingsByAddress.Clear();
        _saplingsById.Clear();
        ulong maxId = 0;

        foreach (var state in states)
        {
            if (state != null)
            {
                _saplingsById[state.Id] = state;
                _saplingsByAddress[state.Address] = state;
                if (state.Id.Value > maxId)
                {
                    maxId = state.Id.Value;
                }
            }
        }

        // For example, loading ids 3 and 7 sets the next id to 8; loading nothing resets it to 1.
        _nextId = maxId + 1;
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure returns false with a reason and a null
    /// state; on success the reason stays empty.
    /// </summary>
    public bool TryPlantSapling(EntityId planter, VoxelAddress address, ContentHandle saplingVoxel, uint currentTick, out SaplingState state, out string rejectionReason)
    {
        state = null!;
        rejectionReason = string.Empty;

        if (!saplingVoxel.IsValid)
        {
            rejectionReason = "Sapling voxel is invalid.";
            return false;
        }

        if (!_speciesBySapling.TryGetValue(saplingVoxel, out var species))
        {
            rejectionReason = "Unknown sapling species.";
            return false;
        }

        if (_saplingsByAddress.ContainsKey(address))
        {
            rejectionReason = "A sapling already exists at this location.";
            return false;
        }

        // Ground beneath sapling must exist.
        if (!_layout.TryStepBelow(address, out var below))
        {
            rejectionReason = "No ground support beneath sapling.";
            return false;
        }

        // A failed read counts the same as an empty voxel, so ground must be readable and solid.
        if (!_backend.TryRead(below, out var belowVal) || belowVal.IsEmpty)
        {
            rejectionReason = "Ground beneath sapling is empty.";
            return false;
        }

        // Compares the content of the voxel directly below against the species soil; any solid
        // block passes when no valid soil is required.
        if (species.RequiredSoil.IsValid && belowVal.Content != species.RequiredSoil)
        {
            rejectionReason = "Soil type does not match sapling requirement.";
            return false;
        }

        // Verify space for growth (no obstructions above).
        var current = address;
        // Checks the TrunkHeight minus 1 cells above the sapling; with TrunkHeight 4 that is three
        // cells. A failed read counts as free space here, unlike the ground check. Canopy and
        // crown cells are not checked.
        for (int i = 1; i < species.TrunkHeight; i++)
        {
            if (!_layout.TryStepAbove(current, out var next))
            {
                rejectionReason = "Reached world ceiling, insufficient headroom.";
                return false;
            }
            current = next;

            if (_backend.TryRead(current, out var val) && !val.IsEmpty)
            {
                rejectionReason = "Insufficient vertical space for tree growth.";
                return false;
            }
        }

        // The id is taken only after every check passes, so rejected attempts consume no ids.
        var id = new SaplingInstanceId(_nextId++);
        state = new SaplingState(id, planter, address, saplingVoxel, currentTick);
        _saplingsById[id] = state;
        _saplingsByAddress[address] = state;

        return true;
    }

    /// <summary>
    /// Returns how many saplings matured on this call and hands back their tree writes.
    /// Already-mature saplings and those whose species is no longer known are skipped.
    /// </summary>
    public int AdvanceTick(uint currentTick, out IReadOnlyList<TreeGrowthResult> maturedTrees)
    {
        var results = new List<TreeGrowthResult>();
        var toRemove = new List<SaplingState>();

        foreach (var sapling in _saplingsById.Values)
        {
            if (!sapling.IsMature && _speciesBySapling.TryGetValue(sapling.SaplingVoxel, out var species))
            {
                // Due once the current tick reaches planted tick plus duration; a sapling planted
                // at 100 with a duration of 50 matures on any call at tick 150 or later.
                if (currentTick >= sapling.PlantedTick + species.GrowthDurationTicks)
                {
                    var treeWrites = GenerateTreeWrites(sapling.Address, species);
                    var matureState = sapling.AsMature();
                    // Despite its name, toRemove collects mature replacements. The loop below
                    // writes them back into both maps after enumeration, so the dictionary is not
                    // modified while its values are being read.
                    toRemove.Add(matureState);
                    results.Add(new TreeGrowthResult(matureState, treeWrites));
                }
            }
        }

        foreach (var updated in toRemove)
        {
            _saplingsById[updated.Id] = updated;
            _saplingsByAddress[updated.Address] = updated;
        }

        maturedTrees = results;
        return results.Count;
    }

    /// <summary>
    /// The sapling's own cell becomes the base trunk voxel. The generated set ensures each address
    /// is written at most once, and the first write to an address wins. Steps blocked by the world
    /// ceiling are skipped, which gives a shorter tree.
    /// </summary>
    private IReadOnlyList<VoxelWrite> GenerateTreeWrites(VoxelAddress baseAddress, SaplingSpeciesDefinition def)
    {
        var writes = new List<VoxelWrite>();
        var generated = new HashSet<VoxelAddress>();

        if (def.BambooStyle)
        {
            // Bamboo style: straight vertical trunk with foliage cap at the top.
            var current = baseAddress;
            writes.Add(new VoxelWrite(current, new VoxelValue(def.TrunkVoxel)));
            generated.Add(current);

            // With TrunkHeight 4 this writes trunk at the base and the next two cells and foliage
            // at the fourth. If the ceiling stops the climb early, no foliage cap is written.
            for (int i = 1; i < def.TrunkHeight; i++)
            {
                if (_layout.TryStepAbove(current, out var next))
                {
                    current = next;
                    var voxel = (i == def.TrunkHeight - 1) ? def.FoliageVoxel : def.TrunkVoxel;
                    writes.Add(new VoxelWrite(current, new VoxelValue(voxel)));
                    generated.Add(current);
                }
            }

            return writes;
        }

        // Standard style: vertical trunk with a radial canopy.
        var tip = baseAddress;
        writes.Add(new VoxelWrite(tip, new VoxelValue(def.TrunkVoxel)));
        generated.Add(tip);

        // Despite its name, trunkTop holds every trunk cell from the base upward, so its index
        // matches the height level.
        var trunkTop = new List<VoxelAddress> { tip };
        for (int i = 1; i < def.TrunkHeight; i++)
        {
            if (_layout.TryStepAbove(tip, out var next))
            {
                tip = next;
                writes.Add(new VoxelWrite(tip, new VoxelValue(def.TrunkVoxel)));
                generated.Add(tip);
                trunkTop.Add(tip);
            }
        }

        // Radial canopy around the upper trunk levels.
        for (int i = Math.Max(1, def.TrunkHeight - 2); i < trunkTop.Count; i++)
        {
            var pivot = trunkTop[i];
            
            int r = def.CanopyRadius;
            // Offsets run over a square of side 2r+1 using the first and third TryStep offsets,
            // with the middle one fixed at 0. The pivot itself is skipped, and for r above 1 the
            // four corners are too. So r = 2 gives 20 candidates per level, r = 1 gives 8, and r =
            // 0 gives none.
            for (int dy = -r; dy <= r; dy++)
            {
                for (int dz = -r; dz <= r; dz++)
                {
                    if (dy == 0 && dz == 0) continue;
                    // Ensure circle shape (2D oval)
                    if (Math.Abs(dy) == r && Math.Abs(dz) == r && r > 1) continue;

                    if (_layout.TryStep(pivot, dy, 0, dz, out var foliageAddr))
                    {
                        if (generated.Add(foliageAddr))
                        {
                            writes.Add(new VoxelWrite(foliageAddr, new VoxelValue(def.FoliageVoxel)));
                        }
                    }
                }
            }
        }

        // Crown (cap) - one level above the trunk.
        var crown = trunkTop[trunkTop.Count - 1];
        // If there is no cell above the top trunk cell, neither the cap nor its ring is written.
        if (_layout.TryStepAbove(crown, out var capTop))
        {
            if (generated.Add(capTop))
            {
                writes.Add(new VoxelWrite(capTop, new VoxelValue(def.FoliageVoxel)));
            }

            // The cap ring uses a diamond (|dy|+|dz| <= r) with r at least 1. CanopyRadius 2 or
            // below gives r = 1: the cap cell plus four neighbours, with the centre already taken
            // by the cap write above.
            int r = Math.Max(1, def.CanopyRadius - 1);
            for (int dy = -r; dy <= r; dy++)
            {
                for (int dz = -r; dz <= r; dz++)
                {
                    if (Math.Abs(dy) + Math.Abs(dz) > r) continue;
                    if (_layout.TryStep(capTop, dy, 0, dz, out var capAddr))
                    {
                        if (generated.Add(capAddr))
                        {
                            writes.Add(new VoxelWrite(capAddr, new VoxelValue(def.FoliageVoxel)));
                        }
                    }
                }
            }
        }

        return writes;
    }
}
