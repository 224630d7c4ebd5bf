/*
 * Lays out and sows the home village's rice paddies, both the home plots and the outer fields, as
 * the player comes near, and clears village growth from column ranges. ServiceVillagePaddies is
 * the per-frame entry point: it rebuilds the field list through LoadVillagePaddies when the
 * farming authority changes, then at most twice a second works one nearby field. SowPaddyCells
 * batches soil and crop voxel writes, commits them, and then registers each crop with the farming
 * authority. PaddySeasonStage reads the basin map that the same sow pass fills, so it is only
 * meaningful inside that pass.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai.Runtime;
using UnityEngine;
using VoxelPlay;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        /// <summary>
        /// Walks the column upward from fromY to toY and queues an empty write for each cell
        /// holding village growth, returning how many writes were accepted. The walk stops at the
        /// first cell whose chunk is not populated yet, so cells above it are left for a later
        /// call.
        /// </summary>
        int ClearVillageGrowth(Vector2Int column, int fromY, int toY)
        {
            int cleared = 0;
            for (int y = fromY; y <= toY; y++)
            {
                if (!IsVillageCellLoaded(column.x, y, column.y)) break;
                VoxelAddress address = StructureWorldAddress(column.x, y, column.y);
                bool hasOwner = VoxelCallers.TryRead(address, out VoxelValue value);
                // A readable cell is kept unless it holds village growth. A cell with no readable
                // value is cleared only when the native world reports it occupied.
                if (hasOwner && (value.IsEmpty || !IsVillageGrowth(value))) continue;
                if (!hasOwner && !IsVillageNativeCellOccupied(column.x, y, column.y)) continue;
                if (AddVillageGroundWrite(new VoxelWrite(address, VoxelValue.Empty))) cleared++;
            }
            return cleared;
        }
        bool IsVillageCellLoaded(int worldX, int worldY, int worldZ)
        {
            // The lookup uses the voxel's centre (+0.5 on each axis), so the position falls inside
            // the intended cell and not on a boundary.
            VoxelChunk chunk = environment.GetChunk(new Vector3d(worldX + 0.5, worldY + 0.5, worldZ + 0.5), false);
            // A missing or unpopulated chunk is requested so that a later retry can find it
            // loaded.
            if (chunk == null || !chunk.isPopulated) { RequestStructureChunk(StructureWorldAddress(worldX, worldY, worldZ).Chunk); return false; }
            return true;
        }
        bool IsVillageNativeCellOccupied(int worldX, int worldY, int worldZ)
        {
            return !environment.IsEmptyAtPosition(new Vector3d(worldX + 0.5, worldY + 0.5, worldZ + 0.5));
        }
        bool IsVillageGrowth(VoxelValue value)
        {
            // The growth verdict is cached per content handle, so the declaration lookup and key
            // test run once per kind of voxel.
            if (_villageGrowthCache.TryGetValue(value.Content, out bool remembered)) return remembered;
            bool growth = IsekaiVillageBlueprints.IsGrowthVoxel(_activePack.Content.GetDeclaration(value.Content).Key.Value);
            _villageGrowthCache.Add(value.Content, growth);
            return growth;
        }
        /// <summary>
        /// PaddyWork is created lazily on first access and then reused.
        /// </summary>
        PaddyWork _paddyWork => _paddyWorkInstance ?? (_paddyWorkInstance = new PaddyWork(this));
        /// <summary>How many village paddies have been laid.</summary>
        public int VillagePaddiesLaid { get; private set; }
        /// <summary>Lifetime rice harvests taken out of this village's paddies.</summary>
        public int PaddyHarvests { get; private set; }
        /// <summary>How many times the paddies have been sown with rice.</summary>
        public int PaddySowings { get; private set; }
        /// <summary>How many times a paddy has been tended.</summary>
        public int PaddyTendings { get; private set; }
        public int VillageRiceStore { get; private set; }
        static ContentKey PaddyKey(int field, int basin)
        {
            // Invariant formatting keeps the save key the same under any culture; for example,
            // field 3, basin 1 gives the prefix followed by "paddy/3/1".
            return ContentKey.Parse(FormattableString.Invariant($"{VillageGroundKeyPrefix}paddy/{field}/{basin}"));
        }
        /// <summary>Lay the next unlaid field, or resow an outer one, once the player is near enough to
        /// see it happen. At most one field is worked per try, and a try is made every half second.</summary>
        void ServiceVillagePaddies()
        {
            // Paddies are worked only for a launched Isekai pack in the ground dimension, after
            // the home village is placed, and while no travel arrival is being held.
            if (!_identityLaunchKind.HasValue
                || _selectedPack != IxdeZaBuiltInPack.Isekai
                || _farmingAuthority == null
                || ActiveDimension != BuiltInWorldPackIds.GroundDimension
                || IsTravelArrivalHeld
                || !_homeVillagePlaced
                || _villageRoadColumns == null
                || _villageFootprint == null
                || controller == null)
                return;
            // A new farming authority instance invalidates the field list, so it is rebuilt from
            // the saved records.
            if (_paddyFarming != _farmingAuthority || _paddies == null)
            {
                _paddyFarming = _farmingAuthority;
                LoadVillagePaddies();
            }
            // The season is serviced on every call, ahead of the half-second throttle below.
            ServicePaddySeason();
            if (Time.realtimeSinceStartup < _paddyNextTryAt) return;
            _paddyNextTryAt = Time.realtimeSinceStartup + 0.5f;
            Vector3 player = controller.transform.position;
            foreach (VillagePaddy paddy in _paddies)
            {
                if (paddy.Skipped) continue;
                // Home fields are finished once laid. An outer field gets one extra pass to be
                // resown after it has been laid.
                if (paddy.Laid && (!paddy.Outer || paddy.Resown)) continue;
                float dx = paddy.X0 + paddy.Width * 0.5f - player.x;
                float dz = paddy.Z0 + paddy.Depth * 0.5f - player.z;
                // 9216 is 96 squared, so only fields whose centre is within 96 blocks horizontally
                // are worked. For example, dx 60 and dz 80 give 10000, and that field is passed
                // over.
                if (dx * dx + dz * dz > 9216f) continue;
                try
                {
                    if (paddy.Laid)
                    {
                        // -1 means chunks were not ready or writes were refused, so Resown stays
                        // false and the field is retried on a later try.
                        if (SowPaddyCells(paddy, "resown") >= 0) paddy.Resown = true;
                        return;
                    }
                    // If a field cannot be laid yet, the same try moves on to the next field
                    // instead of ending.
                    if (!TryLayVillagePaddy(paddy)) continue;
                    return;
                }
                catch (Exception e)
                {
                    // A field that throws is skipped for as long as this list stays loaded, so one
                    // faulty field cannot stop the others.
                    paddy.Skipped = true;
                    UnityEngine.Debug.LogWarning("IXDEZA_PADDY_FAULT field=" + paddy.Index + " " + e);
                    return;
                }
            }
        }
        /// <summary>Build the village's field list - the home plots first, then the outer fields - and
        /// restore which of them are already laid from their saved basin records.</summary>
        void LoadVillagePaddies()
        {
            // Rebuilding resets the reserved set and the laid count, because both are derived
            // again from the records below.
            _paddies = new List<VillagePaddy>();
            _paddyReserved.Clear();
            VillagePaddiesLaid = 0;
            List<IsekaiHomeAmbience.Plot> plots = new List<IsekaiHomeAmbience.Plot>(IsekaiHomeAmbience.Plots());
            int homeCount = plots.Count;
            // Home plots come first, so an index below homeCount marks a home field, and that
            // index is also the field number in its save keys.
            plots.AddRange(IsekaiHomeAmbience.OuterFields());
            for (int index = 0; index < plots.Count; index++)
            {
                IsekaiHomeAmbience.Plot plot = plots[index];
                bool outer = index >= homeCount;
                VillagePaddy paddy = new VillagePaddy
                {
                    Index = index,
                    Plot = plot,
                    Outer = outer,
                    Settings = outer ? OuterPaddySettings : PaddySettings,
                    X0 = _homeVillageCenterX + plot.X0,
                    Z0 = _homeVillageCenterZ + plot.Z0,
                    Width = plot.X1 - plot.X0 + 1,
                    Depth = plot.Z1 - plot.Z0 + 1
                };
                // The planner returns the cell kinds and fills BasinOf and Basins through ref.
                // Plot bounds are inclusive, so X0 = 2 and X1 = 5 give a width of 4.
                paddy.Cells = TerraceFieldPlanner.Layout(paddy.Width, paddy.Depth, paddy.Settings.BasinWidth, ref paddy.BasinOf, ref paddy.Basins);
                paddy.BasinLevels = new int[paddy.Basins.Length];
                int recorded = 0;
                for (int basin = 0; basin < paddy.Basins.Length; basin++)
                {
                    if (_villageGroundRecords.TryGetValue(PaddyKey(index, basin), out StructurePlacementSaveState record))
                    {
                        ChunkCoord chunk = record.Anchor.Chunk;
                        // The basin level comes from the saved anchor: chunk Y times 16 plus
                        // LocalIndex / 256. For example, chunk Y 4 with LocalIndex 2600 gives 64 +
                        // 10 = 74.
                        paddy.BasinLevels[basin] = chunk.Y * 16 + record.Anchor.LocalIndex / 256;
                        recorded++;
                    }
                }
                // A field counts as laid only when every basin has a record, so a layout with zero
                // basins also counts as laid.
                paddy.Laid = recorded == paddy.Basins.Length;
                // An unlaid field whose first basin key may not be worked is skipped for good.
                paddy.Skipped = !paddy.Laid && !MayWorkVillageGround(PaddyKey(index, 0));
                if (paddy.Laid) VillagePaddiesLaid++;
                _paddies.Add(paddy);
            }
        }
        /// <summary>Whether the field on this plot has been laid.</summary>
        bool IsVillagePlotLaid(IsekaiHomeAmbience.Plot plot)
        {
            if (_paddies == null) return false;
            foreach (VillagePaddy paddy in _paddies)
            {
                // Plots are matched by their village-relative corner, and the first match decides.
                if (paddy.Plot.X0 == plot.X0 && paddy.Plot.Z0 == plot.Z0) return paddy.Laid;
            }
            return false;
        }
        /// <summary>Whether (x,z) lies inside a laid field.</summary>
        bool IsLaidPaddyColumn(int x, int z)
        {
            if (_paddies == null) return false;
            foreach (VillagePaddy paddy in _paddies)
            {
                // The third Contains argument is 0 here.
                if (paddy.Laid && paddy.Contains(x, z, 0)) return true;
            }
            return false;
        }
        /// <summary>Whether an outer field may be cut here: it must keep clear of roads, buildings,
        /// keep-out ground and trails, and its ground must be mostly dry, barely sandy and not steep.</summary>
        bool IsOuterPaddyFit(VillagePaddy paddy, Dictionary<Vector2Int, int> surfaces, out string reason)
        {
            // This scan covers the field plus a one-cell ring around it, so a field may not even
            // touch a road, a building, keep-out ground or a trail.
            for (int z = paddy.Z0 - 1; z <= paddy.Z0 + paddy.Depth; z++)
            {
                for (int x = paddy.X0 - 1; x <= paddy.X0 + paddy.Width; x++)
                {
                    Vector2Int column = new Vector2Int(x, z);
                    if (_villageRoadColumns.Contains(column)
                        || _villageFootprint.Contains(column)
                        || _villageFieldKeepOut.Contains(column)
                        || (_villageBankKeepOut != null && _villageBankKeepOut.Contains(column))
                        || (_trailCells != null && _trailCells.Contains(column)))
                    {
                        reason = "village-ground at (" + x + "," + z + ")";
                        return false;
                    }
                }
            }
            // Without water the level is negative infinity, so only columns with no known surface
            // count as wet.
            float waterLevel = environment != null && environment.hasWater ? environment.waterLevel : float.NegativeInfinity;
            int lowest = int.MaxValue;
            int highest = int.MinValue;
            int wet = 0;
            int sandy = 0;
            int area = paddy.Width * paddy.Depth;
            for (int z = paddy.Z0; z < paddy.Z0 + paddy.Depth; z++)
            {
                for (int x = paddy.X0; x < paddy.X0 + paddy.Width; x++)
                {
                    // Wet columns are left out of the height range and the sand count.
                    if (!surfaces.TryGetValue(new Vector2Int(x, z), out int surface) || surface < waterLevel)
                    {
                        wet++;
                        continue;
                    }
                    lowest = Mathf.Min(lowest, surface);
                    highest = Mathf.Max(highest, surface);
                    if (IsSandyGround(x, surface, z)) sandy++;
                }
            }
            // The checks run in order (water, then sand, then height range), and reason names only
            // the first one that fails.
            if (wet > area * OuterPaddyMostUnderWater)
            {
                reason = "water cells=" + wet;
                return false;
            }
            // The sand limit is 8% of the area; a 12 by 10 field allows 9.6, so 10 sandy cells
            // reject it.
            if (sandy > area * 0.08f)
            {
                reason = "sand cells=" + sandy;
                return false;
            }
            // A rise of more than 10 blocks between the lowest and highest dry surface counts as
            // too steep.
            if (highest - lowest > 10)
            {
                reason = "steep rise=" + (highest - lowest);
                return false;
            }
            reason = null;
            return true;
        }
        bool IsSandyGround(int x, int y, int z)
        {
            if (!VoxelCallers.TryRead(StructureWorldAddress(x, y, z), out VoxelValue value) || value.IsEmpty) return false;
            string key = _content.GetDeclaration(value.Content).Key.Value;
            // This is a plain substring match on the content key, so any key containing "sand",
            // "desert" or "beach" counts.
            return key != null && (key.Contains("sand") || key.Contains("desert") || key.Contains("beach"));
        }
        /// <summary>Sow every free planting cell of one field with rice: till the ground where needed,
        /// write the crop's first look, then register each crop with the farm and give it its opening
        /// stage. Returns the number of crops planted, or -1 while the field's chunks are not ready or
        /// its writes are refused.</summary>
        int SowPaddyCells(VillagePaddy paddy, string what)
        {
            ContentHandle tilled = default;
            ContentHandle seed = default;
            ContentKey ripeVoxel = default;
            ContentHandle ripe = default;
            // A missing content entry returns 0, not -1, so the caller treats the field as sown
            // and does not retry.
            if (!_content.TryResolve(IsekaiFarmContent.TilledSoilVoxel, ref tilled))
                return 0;
            if (!_content.TryResolve(BuiltInWorldPackIds.RiceSeedItem, ref seed))
                return 0;
            // The first crop look written is the Seedling stage look.
            if (!IsekaiFarmContent.TryGetStageLook(BuiltInWorldPackIds.RiceCrop, (byte)CropStage.Seedling, out ripeVoxel))
                return 0;
            if (!_content.TryResolve(ripeVoxel, ref ripe))
                return 0;
            VoxelValue soil = new VoxelValue(tilled);
            VoxelValue ripeCrop = new VoxelValue(ripe);
            List<VoxelAddress> sown = new List<VoxelAddress>();
            // The basin map is refilled on each sow pass for PaddySeasonStage to read.
            _paddySowBasins.Clear();
            BeginVillageGroundWrites();
            for (int z = 0; z < paddy.Depth; z++)
            {
                for (int x = 0; x < paddy.Width; x++)
                {
                    // Cells are stored row by row, at index z * Width + x, and only Growing cells
                    // take a crop.
                    if (paddy.Cells[z * paddy.Width + x] != TerraceFieldCell.Growing) continue;
                    int level = paddy.LevelOf(x, z);
                    int columnX = paddy.X0 + x;
                    int columnZ = paddy.Z0 + z;
                    // The crop sits one block above the basin level, so both the ground and the
                    // cell above must be loaded.
                    if (!IsVillageCellLoaded(columnX, level + 1, columnZ)) return -1;
                    VoxelAddress ground = StructureWorldAddress(columnX, level, columnZ);
                    VoxelAddress crop = StructureWorldAddress(columnX, level + 1, columnZ);
                    if (!VoxelCallers.TryRead(ground, out VoxelValue current)) return -1;
                    // Only a cell with no standing crop is sown, and only where nothing but air, a crop
                    // look or village growth is in the way.
                    if (!_farmingAuthority.TryGetCrop(crop, out CropState existing) || existing.Stage == CropStage.Empty)
                    {
                        if (VoxelCallers.TryRead(crop, out VoxelValue above)
                            && !above.IsEmpty
                            && !IsCropLook(above)
                            && !IsVillageGrowth(above))
                            continue;
                        // Empty ground is written as soil directly. Ground that is not empty is
                        // tilled only if its declaration is tillable, and otherwise the cell is
                        // left alone.
                        if (current != soil)
                        {
                            if (!current.IsEmpty && !IsekaiFarmContent.IsTillable(_content.GetDeclaration(current.Content).Key))
                                continue;
                            AddVillageGroundWrite(new VoxelWrite(ground, soil));
                        }
                        AddVillageGroundWrite(new VoxelWrite(crop, ripeCrop));
                        sown.Add(crop);
                        _paddySowBasins[crop] = paddy.BasinOf[z * paddy.Width + x];
                    }
                }
            }
            if (sown.Count == 0) return 0;
            // Stale crop state at each address is dropped before the new voxels are committed.
            foreach (VoxelAddress address in sown) ForgetCropAt(address);
            if (!CommitVillageFieldWrites())
                return -1;
            uint now = unchecked((uint)CurrentAbilityTick);
            int grown = 0;
            foreach (VoxelAddress crop in sown)
            {
                // Each crop needs soil preparation and planting both accepted at the same tick. If
                // either is refused, its crop record is removed, and the committed voxels stay as
                // they are.
                if (!_farmingAuthority.TryPrepareSoil(
                        _actor,
                        crop,
                        now,
                        default(ContentHandle),
                        tilled).IsAccepted
                    || !_farmingAuthority.TryPlant(
                        _actor,
                        crop,
                        seed,
                        now,
                        default(FarmWorkOrderId),
                        tilled).IsAccepted)
                {
                    _farmingAuthority.TryRemoveCrop(crop);
                    continue;
                }
                CropStage stage = PaddySeasonStage(paddy, crop);
                // A stage change is requested only when the chosen stage differs from the Seedling
                // stage the crop was planted at.
                if (stage != CropStage.Seedling) _farmingAuthority.TrySetGrowthStage(crop, stage, now);
                grown++;
            }
            UnityEngine.Debug.Log("IXDEZA_PADDY " + what + " field=" + paddy.Index + " cells=" + grown);
            return grown;
        }
        /// <summary>The stage a paddy pad opens at. A deterministic hash of the field and the pad's basin
        /// picks one of four stages, so the field's harvests are spread out; a pad without a recorded
        /// basin opens at the planted stage.</summary>
        CropStage PaddySeasonStage(VillagePaddy paddy, VoxelAddress address)
        {
            // A cell missing from this pass's basin map, or holding a negative basin, opens at
            // Seedling.
            if (!_paddySowBasins.TryGetValue(address, out int basin) || basin < 0)
                return CropStage.Seedling;
            // The hash depends only on the field index and the basin, so every pad in one basin
            // opens at the same stage on every sowing.
            uint hash = unchecked((uint)((paddy.Index + 1) * -1640531535 ^ (basin + 7) * -2048144777));
            hash ^= hash >> 15;
            hash *= 739982445u;
            hash ^= hash >> 12;
            // hash % 4 adds 0 to 3, which picks Seedling or one of the three stages that follow it
            // in the enum.
            return CropStage.Seedling + (byte)(hash % 4u);
        }
    }
}
