/*
 * Repaints voxel chunks that touch the abyss region and seeds a few crystal voxels there. For each
 * blighted column, Paint turns turf and exposed soil into the configured surface voxel and buried
 * soil into ash or deep rock, clears plants and tree crowns, and chars trunks. Paint places
 * crystals in chosen columns of the chunk it is painting. KeepCrystals, called with a player
 * position, surveys the remaining chosen columns near the player and places crystals in any that
 * Paint missed. Both paths share a cached table that maps each voxel type index to a Kind, and
 * sets that track which crystal columns have been chosen and placed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Packs.Isekai.Runtime;
using Object = UnityEngine.Object;

namespace IxdeZa.Bootstrap
{
    public sealed class IxdeZaAbyssGround
    {
        /// <summary>
        /// Chunk edge length. Voxel arrays are indexed ly * Row + lz * Size + lx, so Row is one
        /// horizontal layer of 256 cells.
        /// </summary>
        private const int Size = 16;
        private const int Row = Size * Size;
        /// <summary>
        /// In Survey, chunks whose base is at or below surface + SkyMargin are fetched with the
        /// last GetChunk argument true, and a failed fetch makes the result Unknown. Failed fetches
        /// of higher chunks are skipped as sky.
        /// </summary>
        private const int SkyMargin = 32;

        /// <summary>
        /// Role of a voxel type, assigned by KindsOf. Other is zero, so a fresh table starts all
        /// Other. Paint leaves Other untouched, and IsFree treats it as solid.
        /// </summary>
        private enum Kind : byte
        {
            Other = 0,
            Turf = 1,
            Soil = 2,
            Plant = 3,
            Crown = 4,
            Trunk = 5,
            Air = 6,
            Water = 7
        }

        private readonly VoxelDefinition[] _surface;
        private readonly VoxelDefinition _deepRock;
        private readonly VoxelDefinition _ash;
        private readonly VoxelDefinition _charred;
        private readonly VoxelDefinition _crystal;

        /// <summary>
        /// Only the keys matter: these are the live crystal spots. Keys are removed by
        /// ForgetCrystal or when Survey finds water or no ground.
        /// </summary>
        private readonly Dictionary<long, bool> _crystalColumns = new Dictionary<long, bool>();

        /// <summary>
        /// Candidates are consumed in order through _nextCandidate, so each is considered at most
        /// once.
        /// </summary>
        private readonly List<(int, int)> _crystalCandidates = new List<(int, int)>();
        /// <summary>
        /// Every column ever chosen. Nothing removes from this set, so IsCrystalColumn stays true
        /// after ForgetCrystal drops the spot.
        /// </summary>
        private readonly HashSet<long> _chosenColumns = new HashSet<long>();
        private readonly HashSet<long> _placedColumns = new HashSet<long>();
        /// <summary>
        /// Snapshot for KeepCrystals, because its loop removes entries from _crystalColumns.
        /// </summary>
        private readonly List<long> _keeperWork = new List<long>();
        /// <summary>
        /// Local column indices (lz * Size + lx) gathered during Paint, then emptied after the
        /// crystal pass.
        /// </summary>
        private readonly List<int> _columnsHere = new List<int>();
        private bool _crystalsChosen;
        private int _nextCandidate;
        /// <summary>
        /// The -1 start makes the first KindsOf call rebuild the table.
        /// </summary>
        private int _kindsFor = -1;
        private Kind[] _kinds;
        private VoxelPlayEnvironment _kindsEnvironment;

        public int CrystalsPlaced { get; private set; }

        public IxdeZaAbyssGround(VoxelDefinition[] surface, VoxelDefinition deepRock,
            VoxelDefinition ash, VoxelDefinition charred, VoxelDefinition crystal,
            IEnumerable<(int, int)> crystalColumns)
        {
            // A null deep rock, ash or charred voxel falls back to surface[0]. A null crystal
            // turns off every crystal path.
            if (surface == null || surface.Length == 0 || surface[0] == null)
                throw new ArgumentException("The waste needs a surface voxel.", nameof(surface));
            _surface = surface;
            _deepRock = deepRock ?? surface[0];
            _ash = ash ?? surface[0];
            _charred = charred ?? surface[0];
            _crystal = crystal;
            if (crystalColumns != null)
                _crystalCandidates.AddRange(crystalColumns);
        }

        /// <summary>
        /// Counts live spots, including those that already hold a crystal.
        /// </summary>
        public int CrystalColumnsLeft { get { return _crystalColumns.Count; } }
        public bool IsCrystalColumn(int x, int z) { return _chosenColumns.Contains(Column(x, z)); }
        public void ForgetCrystal(int x, int z) { _crystalColumns.Remove(Column(x, z)); }

        /// <summary>
        /// Runs its body once. The flag is set before the loop, so if fewer than eight spots are
        /// found, later calls add none; only TakeSpareColumn refills a spot after one is dropped.
        /// </summary>
        private void ChooseCrystalColumns(VoxelPlayEnvironment environment)
        {
            if (_crystalsChosen) return;
            _crystalsChosen = true;
            while (_crystalColumns.Count < 8 && TakeSpareColumn(environment)) { }
            Debug.Log("IXDEZA_ABYSS crystal spots=" + _crystalColumns.Count
                      + " of " + _crystalCandidates.Count + " candidates");
        }

        /// <summary>
        /// Returns true after adding the next usable candidate. A candidate is skipped when the
        /// terrain height read with the last argument true is more than half a block above the
        /// reading with false. For example, readings of 20.0 and 22.0 skip it, since 22.0 &gt;
        /// 20.5.
        /// </summary>
        private bool TakeSpareColumn(VoxelPlayEnvironment environment)
        {
            while (_nextCandidate < _crystalCandidates.Count)
            {
                var (x, z) = _crystalCandidates[_nextCandidate++];
                var key = Column(x, z);
                if (_chosenColumns.Contains(key)) continue;
                float ground = environment.GetTerrainHeight(x + 0.5, z + 0.5, false);
                if (environment.GetTerrainHeight(x + 0.5, z + 0.5, true) > ground + 0.5f) continue;
                _crystalColumns[key] = true;
                _chosenColumns.Add(key);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Decodes a Column key: x comes from the high 32 bits, z from the low 32 bits read as
        /// signed.
        /// </summary>
        private static int ColumnX(long column) { return (int)(column >> 32); }
        private static int ColumnZ(long column) { return (int)column; }

        /// <summary>
        /// Returns how many crystals this call placed. Out of reach and Unknown columns are retried
        /// on later calls.
        /// </summary>
        public int KeepCrystals(VoxelPlayEnvironment environment,
            double playerX, double playerZ, double reach)
        {
            if (_crystal == null) return 0;
            if (environment == null || !environment.initialized) return 0;
            var kinds = KindsOf(environment);
            if (kinds == null) return 0;
            ChooseCrystalColumns(environment);
            _keeperWork.Clear();
            foreach (var column in _crystalColumns.Keys)
                if (!_placedColumns.Contains(column)) _keeperWork.Add(column);
            int placed = 0;
            foreach (var key in _keeperWork)
            {
                int x = ColumnX(key), z = ColumnZ(key);
                double dx = x + 0.5 - playerX, dz = z + 0.5 - playerZ;
                // Squared distance check with the boundary included. With reach 10 and an offset
                // of (6, 8), 100 is not greater than 100, so the column is processed.
                if (dx * dx + dz * dz > reach * reach) continue;
                int groundY;
                switch (Survey(environment, kinds, x, z, out groundY))
                {
                    // The chunk is missing or not populated yet, so the column is left for a later
                    // call.
                    case Ground.Unknown:
                        break;
                    case Ground.HasCrystal:
                        _placedColumns.Add(key);
                        break;
                    case Ground.Water:
                    // Dropping the spot pulls in one spare. The spare is not in the snapshot, so
                    // it is first handled on a later call.
                    case Ground.None:
                        _crystalColumns.Remove(key);
                        bool another = TakeSpareColumn(environment);
                        Debug.Log("IXDEZA_ABYSS crystal spot " + x + "," + z + " is "
                                  + (groundY == int.MinValue ? "without ground" : "water at " + groundY)
                                  + ", spare " + (another ? "taken" : "none left")
                                  + ", spots=" + _crystalColumns.Count);
                        break;
                    default:
                        // The crystal goes one block above the first solid voxel, at the voxel
                        // centre.
                        environment.VoxelPlace(new Vector3d(x + 0.5, groundY + 1 + 0.5, z + 0.5),
                            _crystal, _crystal.tintColor, false, true);
                        _placedColumns.Add(key);
                        CrystalsPlaced++;
                        placed++;
                        Debug.Log("IXDEZA_ABYSS crystal placed=" + CrystalsPlaced + " at " + x + ","
                                  + (groundY + 1) + "," + z + " by keeper");
                        break;
                }
            }
            _keeperWork.Clear();
            return placed;
        }

        /// <summary>
        /// Scans the column from surface + 64 down to surface - 48. The first crystal gives
        /// HasCrystal. The first voxel that is not free gives Water or Solid and sets groundY. If
        /// the scan ends with neither, the result is None.
        /// </summary>
        private Ground Survey(VoxelPlayEnvironment environment, Kind[] kinds, int x, int z, out int groundY)
        {
            groundY = int.MinValue;
            int surface = (int)Math.Floor(environment.GetTerrainHeight(x + 0.5, z + 0.5, false));
            int top = surface + 64, bottom = surface - 48;
            // Non-negative local coordinate. For x = -3: (-3 % 16 + 16) % 16 = 13.
            int px = ((x % Size) + Size) % Size, pz = ((z % Size) + Size) % Size;
            for (int y = top; y >= bottom;)
            {
                // Floors to the chunk's base height. y = -1 gives -16, not 0.
                int chunkY = (int)Math.Floor(y / (double)Size) * Size;
                bool query = chunkY <= surface + SkyMargin;
                VoxelChunk chunk;
                if (!environment.GetChunk(new Vector3d(x + 0.5, y + 0.5, z + 0.5), out chunk, query) ||
                    chunk == null || chunk.voxels == null)
                {
                    if (query) return Ground.Unknown;
                    // Jumps to the top of the chunk below.
                    y = chunkY - 1;
                    continue;
                }
                if (!chunk.isPopulated) return Ground.Unknown;
                // chunk.position is the chunk centre, so half a chunk is subtracted to get the
                // bottom layer.
                int baseY = (int)Math.Floor(chunk.position.y) - Size / 2;
                // Shares y with the outer loop. When ly drops below 0, the outer loop fetches the
                // next chunk down at the current y.
                for (int ly = y - baseY; ly >= 0 && y >= bottom; ly--, y--)
                {
                    var type = chunk.voxels[ly * Row + pz * Size + px].typeIndex;
                    if (type == _crystal.index) { groundY = y; return Ground.HasCrystal; }
                    if (!IsFree(kinds, type))
                    {
                        groundY = y;
                        return (Kind)(type < kinds.Length ? kinds[type] : 0) == Kind.Water
                            ? Ground.Water : Ground.Solid;
                    }
                }
            }
            return Ground.None;
        }

        private enum Ground : byte { Unknown, Solid, Water, None, HasCrystal }

        /// <summary>
        /// Packs x into the high 32 bits and z into the low 32. The uint cast keeps a negative z
        /// from filling the high bits: Column(3, -2) is 0x00000003FFFFFFFE.
        /// </summary>
        private static long Column(int x, int z) { return ((long)x << 32) ^ (uint)z; }

        /// <summary>
        /// Returns whether any voxel was changed. Chunks outside the abyss bounds, or calls made
        /// before the environment and kind table exist, do nothing.
        /// </summary>
        public bool Paint(VoxelChunk chunk)
        {
            if (chunk == null || chunk.voxels == null) return false;
            int baseX = (int)Math.Floor(chunk.position.x) - Size / 2;
            int baseY = (int)Math.Floor(chunk.position.y) - Size / 2;
            int baseZ = (int)Math.Floor(chunk.position.z) - Size / 2;
            if (!IsekaiAbyss.Touches(baseX, baseZ, baseX + Size, baseZ + Size)) return false;
            var environment = VoxelPlayEnvironment.instance;
            if (environment == null) return false;
            var kinds = KindsOf(environment);
            if (kinds == null) return false;
            if (_crystal != null) ChooseCrystalColumns(environment);

            // Trees are turned off when the weight at the chunk's centre is at least 0.35.
            if (IsekaiAbyss.Weight(baseX + 8.0, baseZ + 8.0) >= 0.35f) chunk.allowTrees = false;

            var voxels = chunk.voxels;
            bool changed = false;
            for (int lz = 0; lz < Size; lz++)
            {
                for (int lx = 0; lx < Size; lx++)
                {
                    int x = baseX + lx, z = baseZ + lz;
                    float weight = IsekaiAbyss.Weight(x + 0.5, z + 0.5);
                    if (!IsekaiAbyss.IsBlighted(x, z, weight)) continue;
                    // A null slot in the surface array falls back to surface[0].
                    var turf = _surface[Slot(x, z, weight)] ?? _surface[0];
                    var soil = weight > 0.6f ? _deepRock : _ash;

                    // Tracks whether the cell above is open, meaning air or just cleared. The top
                    // layer starts open because nothing above the chunk is checked. Going down
                    // through air, air, soil, soil, stone: the first soil becomes turf, the second
                    // becomes ash or rock, and the stone is kept.
                    bool under = true;
                    for (int ly = Size - 1; ly >= 0; ly--)
                    {
                        int index = ly * Row + lz * Size + lx;
                        var type = voxels[index].typeIndex;
                        var kind = type < kinds.Length ? kinds[type] : Kind.Other;
                        if (kind == Kind.Air) { under = true; continue; }
                        if (kind == Kind.Plant || kind == Kind.Crown)
                        {
                            chunk.ClearVoxel(index, voxels[index].light);
                            changed = true;
                            under = true;
                            continue;
                        }
                        if (kind == Kind.Trunk)
                        {
                            chunk.SetVoxel(index, _charred, _charred.tintColor);
                            changed = true;
                            under = false;
                            continue;
                        }
                        if (kind == Kind.Turf || kind == Kind.Soil)
                        {
                            var definition = (under || kind == Kind.Turf) ? turf : soil;
                            chunk.SetVoxel(index, definition, definition.tintColor);
                            changed = true;
                            under = false;
                            continue;
                        }
                        under = false;
                    }

                    // Columns are only noted here; crystals are placed after the whole chunk is
                    // repainted, so the search sees the new ground.
                    if (_crystal != null && _crystalColumns.ContainsKey(Column(x, z)))
                        _columnsHere.Add(lz * Size + lx);
                }
            }

            foreach (int local in _columnsHere)
            {
                if (PlaceCrystal(chunk, kinds, baseY, local % Size, local / Size, environment)) changed = true;
            }
            _columnsHere.Clear();
            return changed;
        }

        /// <summary>
        /// minY is the chunk's bottom layer height. The method gives up if the column's terrain
        /// surface is more than 24 blocks from the chunk, or if the chunk's column already holds a
        /// crystal.
        /// </summary>
        private bool PlaceCrystal(VoxelChunk chunk, Kind[] kinds, int minY, int lx, int lz,
            VoxelPlayEnvironment environment)
        {
            var voxels = chunk.voxels;
            int x = (int)Math.Floor(chunk.position.x) - Size / 2 + lx;
            int z = (int)Math.Floor(chunk.position.z) - Size / 2 + lz;
            int surface = (int)Math.Floor(environment.GetTerrainHeight(x + 0.5, z + 0.5, false));
            if (surface + 24 < minY || surface - 24 >= minY + Size) return false;
            for (int ly = 0; ly < Size; ly++)
                if (voxels[ly * Row + lz * Size + lx].typeIndex == _crystal.index) return false;

            for (int down = 0; down <= 12; down++)
            {
                // Tries heights around the surface in the order 0, -1, +1, -2, +2, up to -6 and
                // +6.
                int tip = surface + (((down & 1) == 0) ? down / 2 : -((down + 1) / 2));
                int ly = tip - minY;
                if (ly < 0 || ly >= Size) continue;
                int index = ly * Row + lz * Size + lx;
                if (!IsFree(kinds, voxels[index].typeIndex)) continue;
                // The cell below must be solid and not water. At ly 0 the cell below is in another
                // chunk, so only the exact surface height is accepted there.
                if (ly > 0)
                {
                    var below = voxels[index - Row].typeIndex;
                    if (IsFree(kinds, below)) continue;
                    if (IsWater(kinds, below)) continue;
                }
                else if (tip != surface) continue;
                return SetCrystal(chunk, index, x, tip, z, "map");
            }

            // Fallback, used only when the top cell of the column is open: the crystal goes on the
            // highest non-free voxel, unless that voxel is water or the crystal would be more than
            // 24 from the surface.
            if (!IsFree(kinds, voxels[(Size - 1) * Row + lz * Size + lx].typeIndex)) return false;
            for (int ly = Size - 2; ly >= 0; ly--)
            {
                int index = ly * Row + lz * Size + lx;
                if (IsFree(kinds, voxels[index].typeIndex)) continue;
                if (IsWater(kinds, voxels[index].typeIndex)) return false;
                int tip = minY + ly + 1;
                if (Math.Abs(tip - surface) > 24) return false;
                return SetCrystal(chunk, index + Row, x, tip, z, "open sky");
            }
            return false;
        }

        /// <summary>
        /// Marks the column as placed, so KeepCrystals skips it later.
        /// </summary>
        private bool SetCrystal(VoxelChunk chunk, int cell, int x, int y, int z, string how)
        {
            chunk.SetVoxel(cell, _crystal, _crystal.tintColor);
            _placedColumns.Add(Column(x, z));
            CrystalsPlaced++;
            Debug.Log("IXDEZA_ABYSS crystal placed=" + CrystalsPlaced
                + " at " + x + "," + y + "," + z + " by " + how);
            return true;
        }

        /// <summary>
        /// Type 0 and Air, Plant and Crown are free: cells a crystal may occupy or that Survey
        /// looks past. Types beyond the table count as Other, which is not free.
        /// </summary>
        private static bool IsFree(Kind[] kinds, ushort type)
        {
            if (type == 0) return true;
            var kind = type < kinds.Length ? kinds[type] : Kind.Other;
            return kind == Kind.Air || kind == Kind.Plant || kind == Kind.Crown;
        }

        private static bool IsWater(Kind[] kinds, ushort type)
        {
            return type < kinds.Length && kinds[type] == Kind.Water;
        }

        private static int Slot(int x, int z, float weight)
        {
            return IsekaiAbyss.SurfaceSlot(x, z, weight);
        }

        /// <summary>
        /// The table is rebuilt only when the environment instance or its definition count changes.
        /// Biome roles are marked first. Generic vegetation and water flags then fill only entries
        /// still Other. Finally this class's own voxels are forced back to Other, so Paint never
        /// repaints its own output.
        /// </summary>
        private Kind[] KindsOf(VoxelPlayEnvironment environment)
        {
            int count = environment.voxelDefinitionsCount;
            if (_kinds != null && _kindsFor == count && ReferenceEquals(_kindsEnvironment, environment))
                return _kinds;
            var world = environment.world;
            if (world == null || world.biomes == null || environment.voxelDefinitions == null) return null;

            // Ensures index 0 exists even when the count is zero.
            var kinds = new Kind[Math.Max(count, 1)];
            kinds[0] = Kind.Air;
            foreach (var biome in world.biomes)
            {
                if (biome == null) continue;
                Mark(kinds, biome.voxelTop, Kind.Turf);
                Mark(kinds, biome.voxelShore, Kind.Turf);
                if (biome.voxelTopAdditional != null)
                    foreach (var item in biome.voxelTopAdditional)
                        Mark(kinds, item != null ? item.voxelDefinition : null, Kind.Turf);
                Mark(kinds, biome.voxelDirt, Kind.Soil);
                if (biome.voxelDirtAdditional != null)
                    foreach (var item in biome.voxelDirtAdditional)
                        Mark(kinds, item != null ? item.voxelDefinition : null, Kind.Soil);
                if (biome.vegetation != null)
                    foreach (var item in biome.vegetation)
                        Mark(kinds, item.vegetation, Kind.Plant);
                if (biome.trees != null)
                    foreach (var item in biome.trees)
                    {
                        if (item.tree == null || item.tree.bits == null) continue;
                        foreach (var bit in item.tree.bits)
                        {
                            var definition = bit.voxelDefinition;
                            if (definition == null) continue;
                            // Tree bits that render as Cutout, CutoutCross or OpaqueNoAO count as
                            // crowns, which Paint clears. Other tree bits count as trunks, which
                            // Paint chars.
                            Mark(kinds, definition,
                                definition.renderType == RenderType.Cutout ||
                                definition.renderType == RenderType.CutoutCross ||
                                definition.renderType == RenderType.OpaqueNoAO
                                    ? Kind.Crown : Kind.Trunk);
                        }
                    }
            }
            // Bounded by both the count and the array length, since either may be the smaller.
            for (int i = 0; i < count && i < environment.voxelDefinitions.Length; i++)
            {
                var definition = environment.voxelDefinitions[i];
                if (definition == null || kinds[i] != Kind.Other) continue;
                if (definition.isVegetation) kinds[i] = Kind.Plant;
                else if (definition.renderType == RenderType.Water ||
                         definition.renderType == RenderType.Cascade) kinds[i] = Kind.Water;
            }
            foreach (var definition in _surface) Mark(kinds, definition, Kind.Other);
            Mark(kinds, _deepRock, Kind.Other);
            Mark(kinds, _ash, Kind.Other);
            Mark(kinds, _charred, Kind.Other);
            Mark(kinds, _crystal, Kind.Other);

            _kinds = kinds;
            _kindsFor = count;
            _kindsEnvironment = environment;
            return kinds;
        }

        /// <summary>
        /// Kind.Other always overwrites. Otherwise a role is written only over Other or Plant, so
        /// the first non-plant role marked for a type is kept: a voxel marked Turf and later Soil
        /// stays Turf, while Plant can be upgraded to Crown. Indices beyond the table are ignored.
        /// </summary>
        private static void Mark(Kind[] kinds, VoxelDefinition definition, Kind kind)
        {
            if (definition == null || definition.index >= kinds.Length) return;
            if (kind == Kind.Other || kinds[definition.index] == Kind.Other ||
                kinds[definition.index] == Kind.Plant)
                kinds[definition.index] = kind;
        }
    }
}
