/*
 * Runs the village rice paddies and the wildlife of the current dimension. Figures ask
 * TryTakePaddyJob for a paddy cell, which is held in _paddyReserved until DropPaddyJob or
 * FinishPaddyJob releases it; finishing applies the harvest, sow or tend inside a scene mutation.
 * A throttled season pass also resets ripe basins to seedlings, and both routes add to
 * VillageRiceStore. ServiceWildlife keeps exactly one wildlife instance that matches the
 * dimension, rebuilding it with the right callbacks when the dimension changes, and on the ground
 * it restocks the village hens. BindWildlifeStrike routes HUD strike and feed input to wildlife
 * first, then to figures.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.Content;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Core.World;
using IxdeZa.Packs.Isekai.Runtime;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap;

public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
{
    /// <summary>Every village paddy ripens together on the farm calendar: when the clock
    /// rolls into a season, a basin whose mature crops have all waited a full season reaps
    /// itself. Peasants only tend and harvest — the cut is the season's.</summary>
    private void ServicePaddySeason()
    {
        // Throttled to one pass every 5 real seconds, measured with realtime, so the time scale
        // has no effect on it.
        if (_paddies == null || Time.realtimeSinceStartup < _paddyNextSeasonAt) return;
        _paddyNextSeasonAt = Time.realtimeSinceStartup + 5f;
        var tick = (uint)CurrentAbilityTick;
        const uint seasonTicks = 1800u;
        // One list is reused for every basin and cleared at the start of each basin.
        var resting = new List<VoxelAddress>();
        foreach (var paddy in _paddies)
        {
            if (!paddy.Rice || !paddy.Laid || paddy.Skipped || paddy.Basins == null) continue;
            for (var basin = 0; basin < paddy.Basins.Length; basin++)
            {
                resting.Clear();
                var busy = false;
                var mature = true;
                var (bx0, bz0, bx1, bz1) = paddy.Basins[basin];
                // The `!busy` test ends the z loop once the inner x loop has broken out on a
                // tender crop.
                for (var z = bz0; z <= bz1 && !busy; z++)
                    for (var x = bx0; x <= bx1; x++)
                    {
                        // Only paddy cells assigned to this basin count, so neighbouring basins in
                        // the same field ripen on their own.
                        if (paddy.Cells[z * paddy.Width + x] != TerraceFieldCell.Paddy
                            || paddy.BasinOf[z * paddy.Width + x] != basin)
                            continue;
                        // Crops stand on the crown voxel, one above the cell's ground level.
                        var address = StructureWorldAddress(paddy.X0 + x, paddy.LevelOf(x, z) + 1, paddy.Z0 + z);
                        if (!_farmingAuthority.TryGetCrop(address, out var crop) || !crop.Crop.IsValid) continue;
                        // A tender crop is busy ageing and pins its whole basin — nothing of
                        // it is cut until every cell is waiting.
                        if (crop.Stage is CropStage.Newborn or CropStage.Vegetative or CropStage.Reproductive) { busy = true; break; }
                        if (crop.Stage != CropStage.Mature) continue;
                        // The first test stops the unsigned subtraction from wrapping. For
                        // example, at tick 2000 a crop ripe since 500 has waited 1500 ticks, which
                        // is under 1800, so the basin waits.
                        if (crop.StageStartedTick > tick || tick - crop.StageStartedTick < seasonTicks)
                            mature = false;
                        // Reserved cells still have to be ripe for the cut, but they are not
                        // reset, so the figure assigned to one keeps its job.
                        if (!_paddyReserved.Contains(address)) resting.Add(address);
                    }
                // A basin is cut only if none of its crops is tender, every mature cell has waited
                // a full season, and at least one unreserved cell is left to reset.
                if (busy || !mature || resting.Count == 0) continue;
                var cut = 0;
                foreach (var address in resting)
                    if (_farmingAuthority.TrySetGrowthStage(address, CropStage.Newborn, tick).IsAccepted) cut++;
                VillageRiceStore += cut;
                Debug.Log($"IXDEZA_PADDY season cut field={paddy.Index} basin={basin} cells={cut}");
            }
        }
    }

    /// <summary>Tills the standing where needed and sets rice seedlings on the crown. Returns
    /// false, and leaves no crop behind, when any step is refused.</summary>
    private bool SowPaddyCell(VillagePaddy paddy, int x, int z)
    {
        var level = paddy.LevelOf(x, z);
        var worldX = paddy.X0 + x;
        var worldZ = paddy.Z0 + z;
        var standing = StructureWorldAddress(worldX, level, worldZ);
        var crown = StructureWorldAddress(worldX, level + 1, worldZ);
        // Every content lookup is resolved before anything is written, so a missing declaration
        // changes nothing.
        if (!_content.TryResolve(IsekaiFarmContent.TilledSoilVoxel, out var tilled)
            || !_content.TryResolve(BuiltInWorldPackIds.RiceSeedItem, out var seedItem)
            || !IsekaiFarmContent.TryGetStageLook(BuiltInWorldPackIds.RiceCrop, (byte)CropStage.Newborn, out var seedlingLook)
            || !_content.TryResolve(seedlingLook, out var seedling))
            return false;

        var groundValue = new VoxelValue(tilled);
        if (!VoxelCallers.TryRead(standing, out var current)) return false;
        // A tracked crop at the crown whose stage orders after Seed blocks sowing.
        if (_farmingAuthority.TryGetCrop(crown, out var crownCrop)
            && crownCrop.Stage > CropStage.Seed)
            return false;
        // A crown holding a voxel that is neither a crop look nor village growth is left alone.
        if (VoxelCallers.TryRead(crown, out var above) && !above.IsEmpty
            && !IsCropLook(above) && !IsVillageGrowth(above))
            return false;

        BeginVillageGroundWrites();
        // Ground that is already tilled is not rewritten. Empty or tillable ground is tilled, and
        // anything else refuses the cell.
        if (current != groundValue)
        {
            if (!current.IsEmpty && !IsekaiFarmContent.IsTillable(_content.GetDeclaration(current.Content).Key))
                return false;
            AddVillageGroundWrite(new VoxelWrite(standing, groundValue));
        }
        // The old crop record is dropped before the seedling voxel replaces it.
        ForgetCropAt(crown);
        AddVillageGroundWrite(new VoxelWrite(crown, new VoxelValue(seedling)));
        // The voxels are committed before the farming authority is told, so a failed commit
        // registers no crop.
        if (!CommitVillageFieldWrites()) return false;

        var tick = (uint)CurrentAbilityTick;
        // Soil preparation and planting share one tick, and if either is refused the crop is
        // removed at the end.
        if (_farmingAuthority.TryPrepareSoil(_actor, crown, tick, ContentHandle.Invalid, tilled).IsAccepted
            && _farmingAuthority.TryPlant(
                _actor,
                crown,
                seedItem,
                tick,
                default,
                ContentHandle.Invalid).IsAccepted)
            return true;
        _farmingAuthority.TryRemoveCrop(crown);
        return false;
    }

    /// <summary>Whether one of the figure's tend or harvest duties falls on, or just beside,
    /// a rice plot of the home.</summary>
    private bool WorksAVillagePaddy(WorldFigurePlacement placement)
    {
        // Only Tend and Harvest duties count. A plot spanning x 10..14 matches duty columns 8..16
        // because of the two-block margin.
        foreach (var duty in placement.Day)
        {
            if (duty.Task != WorldFigureTask.Tend && duty.Task != WorldFigureTask.Harvest) continue;
            var x = Mathf.FloorToInt(duty.X);
            var z = Mathf.FloorToInt(duty.Z);
            foreach (var plot in IsekaiHomeAmbience.Plots())
                if (plot.Crop == IsekaiHomeAmbience.Crop.Rice
                    && x >= plot.X0 - 2 && x <= plot.X1 + 2 && z >= plot.Z0 - 2 && z <= plot.Z1 + 2)
                    return true;
        }
        return false;
    }

    /// <summary>
    /// Uses floored coordinates and returns the first laid rice paddy within a two-cell margin, or
    /// null. Callers check _paddies first.
    /// </summary>
    private VillagePaddy FindPaddyNear(Vector3 place)
    {
        var x = Mathf.FloorToInt(place.x);
        var z = Mathf.FloorToInt(place.z);
        foreach (var paddy in _paddies)
            if (paddy.Rice && paddy.Laid && paddy.Contains(x, z, 2)) return paddy;
        return null;
    }

    /// <summary>Reserves one paddy cell near a place for a figure: a mature crown (harvest),
    /// a growing crown still wanting care (tend), or workable bare ground (sow). The job kind
    /// ranks first, then how long a crop has stood ripe, then distance.</summary>
    private bool TryTakePaddyJob(IxdeZaFigure who, Vector3 place, out IxdeZaFigure.FieldJob job)
    {
        job = null;
        // Paddy work happens only in the ground dimension and never while a travel arrival is
        // held.
        if (_paddies == null || _farmingAuthority == null
            || ActiveDimension != BuiltInWorldPackIds.GroundDimension || IsTravelArrivalHeld)
            return false;
        var paddy = FindPaddyNear(place);
        if (paddy == null) return false;
        if (!_content.TryResolve(IsekaiFarmContent.TilledSoilVoxel, out var tilled)) return false;
        var here = who.transform.position;
        PaddyJob chosen = null;
        var best = float.MaxValue;
        for (var z = 0; z < paddy.Depth; z++)
            for (var x = 0; x < paddy.Width; x++)
            {
                if (paddy.Cells[z * paddy.Width + x] != TerraceFieldCell.Paddy) continue;
                var level = paddy.LevelOf(x, z);
                var worldX = paddy.X0 + x;
                var worldZ = paddy.Z0 + z;
                var standing = StructureWorldAddress(worldX, level, worldZ);
                var crown = StructureWorldAddress(worldX, level + 1, worldZ);
                // A reserved crown is skipped so that two figures never work the same cell.
                if (_paddyReserved.Contains(crown)) continue;
                if (!VoxelCallers.TryRead(standing, out var ground)) continue;
                PaddyJobKind kind;
                var age = 0f;
                // A crown with a Seed or Dead crop counts as bare and may be sown.
                if (_farmingAuthority.TryGetCrop(crown, out var crop) && crop.Stage != CropStage.Seed
                    && crop.Stage != CropStage.Dead)
                {
                    if (crop.Stage == CropStage.Mature)
                    {
                        kind = PaddyJobKind.Harvest;
                        // Age is how long the crop has been ripe, in whole units of
                        // TrailExtendRange ticks, and never below zero.
                        age = Mathf.Floor(Mathf.Max(0f, (int)(uint)CurrentAbilityTick - (long)crop.StageStartedTick)
                            / TrailExtendRange);
                    }
                    else if (CanTendPaddyCrop(crop)) kind = PaddyJobKind.Tend;
                    else continue;
                }
                else
                {
                    if (VoxelCallers.TryRead(crown, out var above) && !above.IsEmpty
                        && !IsCropLook(above) && !IsVillageGrowth(above)) continue;
                    // Sowing needs ground that is already tilled, empty, or declared tillable.
                    if (ground.Content != tilled && !ground.IsEmpty
                        && !IsekaiFarmContent.IsTillable(_content.GetDeclaration(ground.Content).Key))
                        continue;
                    kind = PaddyJobKind.Sow;
                }
                var dx = worldX + 0.5f - here.x;
                var dz = worldZ + 0.5f - here.z;
                // Lowest score wins. The kind term of one million outweighs everything else, so
                // the PaddyJobKind with the lower value ranks first. Age, capped at 99, subtracts
                // up to 99000, and squared distance breaks ties. For example, a harvest aged 5 at
                // distance 3 scores −4991 plus the kind term, which beats aged 0 at distance 1
                // (+1).
                var score = (int)kind * 1_000_000f - Mathf.Min(age, 99f) * 1000f + dx * dx + dz * dz;
                if (score >= best) continue;
                best = score;
                chosen = new PaddyJob { Paddy = paddy, X = x, Z = z, Level = level,
                    Address = crown, Kind = kind };
            }
        if (chosen == null) return false;
        // The reservation lasts until DropPaddyJob or FinishPaddyJob removes it.
        _paddyReserved.Add(chosen.Address);
        job = new IxdeZaFigure.FieldJob
        {
            Stand = PaddyStandSpot(paddy, chosen.X, chosen.Z),
            Look = new Vector3(paddy.X0 + chosen.X + 0.5f, chosen.Level + 1.3f, paddy.Z0 + chosen.Z + 0.5f),
            Swing = chosen.Kind == PaddyJobKind.Harvest,
            Seconds = chosen.Kind == PaddyJobKind.Harvest ? 3f
                : chosen.Kind == PaddyJobKind.Sow ? IxdeZaOfflineCompositionRoot.StationWorkLeash : 2f,
            Tag = chosen,
        };
        return true;
    }

    /// <summary>A crop is tendable only when the active pack declares care actions for it
    /// and the first of them has not yet been given in the crop's current stage.</summary>
    private bool CanTendPaddyCrop(CropState crop)
    {
        // Only the first accepted care action is checked, so a crop counts as tended once that
        // action has been given in its current stage.
        if (!_activePack.TryGetCrop(crop.Crop, out var definition) || definition.AcceptedCareActions == null
            || definition.AcceptedCareActions.Count == 0)
            return false;
        return !crop.HasCareActionInStage(definition.AcceptedCareActions[0]);
    }

    /// <summary>Where a working peasant stands for a cell: one row outside the basin when the
    /// cell lies on the basin's first row, one row further on otherwise, snapped to the
    /// nearest standing spot.</summary>
    private Vector3 PaddyStandSpot(VillagePaddy paddy, int x, int z)
    {
        var basin = paddy.BasinOf[z * paddy.Width + x];
        var (_, bz0, _, _) = paddy.Basins[basin];
        // For a basin starting at row 4, cell row 4 stands at row 3 and cell row 6 stands at row
        // 7.
        var step = z == bz0 ? -1 : 1;
        var nz = z + step;
        // When the neighbouring row falls outside the field, the cell's own level plus one is used
        // for the height.
        var level = nz < 0 || nz >= paddy.Depth ? paddy.LevelOf(x, z) + 1 : paddy.LevelOf(x, nz);
        var spot = new Vector3(paddy.X0 + x + 0.5f, level + 1f, paddy.Z0 + nz + 0.5f);
        return NearestStandingSpot(spot);
    }

    private void DropPaddyJob(IxdeZaFigure.FieldJob job)
    {
        // Releases the cell without doing any work. Tags that are not paddy jobs are ignored.
        if (job?.Tag is PaddyJob work) _paddyReserved.Remove(work.Address);
    }

    private void FinishPaddyJob(IxdeZaFigure.FieldJob job)
    {
        if (job?.Tag is not PaddyJob work) return;
        // The reservation is freed first, so it is released even when a guard below returns early.
        _paddyReserved.Remove(work.Address);
        if (_farmingAuthority == null || ActiveDimension != BuiltInWorldPackIds.GroundDimension
            || IsTravelArrivalHeld)
            return;
        // All work runs inside a template-root scene mutation, and the finally block always exits
        // it.
        if (!TryEnterTemplateRootSceneMutation()) return;
        try
        {
            switch (work.Kind)
            {
                case PaddyJobKind.Harvest:
                    HarvestPaddyCell(work);
                    break;
                case PaddyJobKind.Sow:
                    if (SowPaddyCell(work.Paddy, work.X, work.Z))
                        PaddySowings++;
                    break;
                // The default branch handles Tend. Mature crops are not tended, and PaddyTendings
                // grows only when the care count actually rose.
                default:
                    if (_farmingAuthority.TryGetCrop(work.Address, out var weeding)
                        && weeding.Stage != CropStage.Mature)
                    {
                        TendCrop(work.Address, weeding, out var cared);
                        if (cared.CareCount > weeding.CareCount) PaddyTendings++;
                    }
                    break;
            }
        }
        catch (Exception exception)
        {
            // Faults are logged and swallowed, so one failed job does not stop the caller.
            Debug.LogWarning("IXDEZA_PADDY_WORK_FAULT " + exception);
        }
        finally
        {
            ExitTemplateRootSceneMutation();
        }
    }

    /// <summary>Reap a cell whose crown is mature into the village rice store, then sow the
    /// cell again; where it cannot be sown, the crown voxel is cleared.</summary>
    private void HarvestPaddyCell(PaddyJob work)
    {
        var crown = work.Address;
        if (!_farmingAuthority.TryGetCrop(crown, out var crop) || crop.Stage != CropStage.Mature) return;
        if (!_farmingAuthority.TryHarvest(_actor, crown, (uint)CurrentAbilityTick, out var yield).IsAccepted)
            return;
        // The harvested crop is settled back to Seed, and the outcome of that call is not checked.
        _farmingAuthority.TrySettleHarvest(_actor, crown, (uint)CurrentAbilityTick, CropStage.Seed);
        VillageRiceStore += yield;
        PaddyHarvests++;
        // If the cell cannot be resown, the crop record is removed and the crown voxel is emptied
        // directly, with its chunk revision recorded.
        if (!SowPaddyCell(work.Paddy, work.X, work.Z))
        {
            _farmingAuthority.TryRemoveCrop(crown);
            VoxelCallers.Commit(work.Address.Chunk,
                new[] { new VoxelWrite(work.Address, VoxelValue.Empty) });
            _chunkRevisions.CommitAccepted(work.Address.Chunk);
        }
        else PaddySowings++;
        Debug.Log("IXDEZA_PADDY"
            + $" harvest field={work.Paddy.Index} cell=({work.X},{work.Z}) yield={yield} store={VillageRiceStore}");
    }

    /// <summary>The animals or monsters roaming the current dimension, if any.</summary>
    public IxdeZaWildlife Wildlife => _wildlife;

    private void ServiceWildlife()
    {
        // Held drops are flushed on every call, even when no wildlife is active.
        FlushHeldDrops();
        var ground = ActiveDimension == BuiltInWorldPackIds.GroundDimension;
        var sky = ActiveDimension == BuiltInWorldPackIds.FloatingIslandsDimension;
        var active = _selectedPack == IxdeZaBuiltInPack.Minecraft && IsReady
            && controller != null && (ground || sky) && !IsTravelArrivalHeld;
        // The instance is destroyed when wildlife is inactive, or when its sky/ground kind no
        // longer matches the dimension, so changing dimensions rebuilds it.
        if (!active || (_wildlife != null && _wildlifeIsKingdom != sky))
        {
            if (_wildlife != null)
            {
                UnityEngine.Object.Destroy(_wildlife.gameObject);
                _wildlife = null;
            }
            if (!active) return;
        }
        if (_wildlife == null)
        {
            // Falls back to seed 1 when no world is loaded.
            var seed = environment != null && environment.world != null ? environment.world.seed : 1;
            _wildlifeIsKingdom = sky;
            if (sky)
            {
                // In the sky, the settlement check sits where the ground instance passes
                // IsWildlifeQuiet, the seed is shifted (seed·31+1744), and the sky species list is
                // supplied.
                _wildlife = IxdeZaWildlife.Create(
                    transform,
                    () => controller != null ? controller.transform.position : Vector3.zero,
                    WildColumn, WildGround, IsNearKingdomSettlement, WildLight, DropWildlifeLeavings,
                    seed * 31 + 1744,
                    environment,
                    IsekaiWildlife.MonstersLivingIn);
                // The sky instance holds at most 6 creatures.
                _wildlife.MaxAround = 6;
                // A monster is met where you are going, not at the door of a bed inside your own roof.
                _wildlife.SpawnMin = 20f;
                _wildlife.MayHunt = MayMonstersHunt;
                _wildlife.Bitten = MonsterBite;
                _wildlife.Quarry = controller.transform;
                _wildlife.FindRival = FindMonsterRival;
                _wildlife.RivalBitten = MonsterBitesFigure;
                _wildlife.SpellLanded = PresentMonsterSpell;
                _wildlife.Warned = WarnOfCharge;
            }
            else
            {
                _wildlife = IxdeZaWildlife.Create(
                    transform,
                    () => controller != null ? controller.transform.position : Vector3.zero,
                    WildColumn, WildGround, IsWildlifeQuiet, WildLight, DropWildlifeLeavings, seed,
                    environment,
                    null);
                // Only ground wildlife lays eggs and has no rival hunting.
                _wildlife.Laid = DropHenEgg;
                _wildlife.MayHunt = MayMonstersHunt;
                _wildlife.Bitten = MonsterBite;
                _wildlife.Quarry = controller.transform;
                _wildlife.SpellLanded = PresentMonsterSpell;
                _wildlife.Warned = WarnOfCharge;
                // A fresh ground instance starts with no hens, so the full flock is placed again.
                _villageHensPlaced = false;
            }
        }
        // Village hens exist only on the ground.
        if (!sky) ServiceVillageHens();
    }

    /// <summary>Monsters may attack only while the player is alive and in play, enemies are
    /// allowed, and no travel hold, respawn or summoning dialog shelters the player.</summary>
    private bool MayMonstersHunt()
        => IsReady
           && _selectedGameplayMode != WorldGameplayMode.NoEnemies
           && !IsTravelArrivalHeld && !IsRespawnPending && !IsSummoningDialogOpen
           && _activePack?.CombatProfile != null && _abilityAuthority != null
           && SummoningOutcome != IxdeZa.Packs.BuiltIn.IsekaiSummoningContent.DemonLordOutcome
           && _abilityAuthority.TryGetResourceValue(_actor, _activePack.CombatProfile.Health, out var health) && health > 0;

    /// <summary>A monster bites the player: damage through the same revision-checked path a fall uses.</summary>
    private bool MonsterBite(IsekaiWildlife.Species species, Vector3 at)
    {
        // Refused while monsters may not hunt, while a creative publication is pending, or when
        // the actor cannot be read.
        if (species == null || !MayMonstersHunt() || HasPendingCreativePublication
            || !_abilityAuthority.TryGetActor(_actor, out var snapshot)) return false;
        if (!TryTakePlayerBlow()) return false;
        // Damage is applied against the snapshot's revision. A refused call, or one that deals no
        // damage, counts as no bite.
        if (!_abilityAuthority.TryApplyDirectDamage(_actor, snapshot.AbilityState.Revision,
                _activePack.CombatProfile.Health, species.Bite, out _, out var dealt) || dealt <= 0) return false;
        var said = $"{species.Name} tấn công bạn: mất {dealt} máu.";
        _statusMessage = said;
        RollAfflictions(IxdeZa.Packs.Isekai.Runtime.IsekaiAfflictions.BlowCauses(species));
        // When afflictions replaced the status message, the bite message is put in front of it.
        if (_statusMessage != said) _statusMessage = said + " " + _statusMessage;
        Debug.Log($"IXDEZA_MONSTER_BITE {species.Name} damage={dealt} at={at}");
        // Under attack the music turns to combat.
        NoteMusicCombat(); return true;
    }

    /// <summary>Whether a point lies within a margin around any structure site placed in the
    /// floating-islands dimension.</summary>
    private bool IsNearKingdomSettlement(Vector3 at)
    {
        if (_structurePlacementJobs == null) return false;
        const float clear = 24f;
        for (var i = 0; i < _structurePlacementJobs.Count; i++)
        {
            var job = _structurePlacementJobs[i];
            // A structure in the Overworld is never a sky landmark, however close it sits.
            if (StructureSiteDimension(job.Nominal) != BuiltInWorldPackIds.FloatingIslandsDimension) continue;
            // The placed site is used when there is one, otherwise the nominal site.
            var circle = job.Site ?? job.Nominal;
            var blueprint = circle.Blueprint;
            // The site's box is widened by 24 on every side. An origin x of 100 with SizeX 30
            // covers x 76 to 154.
            if (at.x >= circle.OriginX - clear && at.x <= circle.OriginX + blueprint.SizeX + clear
                && at.z >= circle.OriginZ - clear && at.z <= circle.OriginZ + blueprint.SizeZ + clear)
                return true;
        }
        return false;
    }

    /// <summary>Settle the home's hens and roosters into their yards: the whole flock the
    /// first time, then one bird at a slow pace whenever the flock has thinned.</summary>
    private void ServiceVillageHens()
    {
        if (_wildlife == null || !TryGetHomeVillageCenter(out var center)) return;
        // Once the flock has been placed, restocking waits on a countdown driven by frame time.
        if (_villageHensPlaced && (_villageHenClock -= Time.deltaTime) > 0f) return;
        // After placement the next check comes in 150 seconds; until then, a failed attempt
        // retries after 1 second.
        _villageHenClock = _villageHensPlaced ? 150f : 1f;

        var wantedHens = 0;
        // Each yard's fourth value is its hen count, and every yard wants one rooster.
        foreach (var yard in IsekaiHomeAmbience.HenYards()) wantedHens += yard.Item4;
        var hens = _wildlife.TameAlive(IsekaiWildlife.VillageHen);
        var yards = IsekaiHomeAmbience.HenYards();
        var roosters = _wildlife.TameAlive(IsekaiWildlife.VillageRooster);
        if (hens >= wantedHens && roosters >= yards.Count)
        {
            _villageHensPlaced = true;
            return;
        }

        // The seed varies with the hen count and elapsed time, so respawns do not repeat
        // positions.
        var random = new System.Random(4242 + hens * 31 + (int)Time.time);
        // The first pass fills every missing rooster; later passes add at most one.
        var newRoosters = _villageHensPlaced ? (roosters < yards.Count ? 1 : 0) : yards.Count - roosters;
        for (var i = 0; i < newRoosters; i++)
        {
            // Yards are taken in turn, starting from the current rooster count.
            var yard = yards[(roosters + i) % yards.Count];
            var spot = new Vector3(center.x - 0.5f + yard.Item1, center.y, center.z - 0.5f + yard.Item2);
            var groundY = HomeGround(spot);
            // Without ground the method stops without setting the placed flag, so an unfinished
            // first pass is tried again in 1 second.
            if (!groundY.HasValue) return;
            spot.y = groundY.Value;
            _wildlife.SpawnTame(IsekaiWildlife.VillageRooster, spot, yard.Item3, spot);
        }

        if (hens >= wantedHens)
        {
            _villageHensPlaced = true;
            return;
        }
        // Later passes add one hen at a time.
        var newHens = _villageHensPlaced ? 1 : wantedHens - hens;
        if (newHens <= 0)
        {
            _villageHensPlaced = true;
            return;
        }
        for (var i = 0; i < newHens; i++)
        {
            var yard = yards[(hens + i) % yards.Count];
            var home = new Vector3(center.x - 0.5f + yard.Item1, center.y, center.z - 0.5f + yard.Item2);
            // Hens scatter up to 60% of the yard's third value around the yard. A value of 5 gives
            // ±3 on each axis.
            var spread = yard.Item3 * 0.6f;
            var spot = home + new Vector3(
                (float)(random.NextDouble() * 2d - 1d) * spread,
                0f,
                (float)(random.NextDouble() * 2d - 1d) * spread);
            var groundY = HomeGround(spot);
            if (!groundY.HasValue) return;
            spot.y = groundY.Value;
            home.y = groundY.Value;
            // The home point is given the same ground height as the spawn spot.
            _wildlife.SpawnTame(IsekaiWildlife.VillageHen, home, yard.Item3, spot);
        }
        _villageHensPlaced = true;
    }

    private float WildLight(Vector3 at)
    {
        // Returns −1 until the voxel environment has been initialized.
        if (environment == null || !environment.initialized) return -1f;
        return environment.GetVoxelLight(new VoxelPlay.Vector3d(at.x, at.y, at.z));
    }

    /// <summary>Wire the player's strike and feed input to wildlife and figures; does nothing
    /// when the HUD carries no item-use input.</summary>
    private void BindWildlifeStrike()
    {
        var input = _playerUi != null ? _playerUi.GetComponent<IxdeZaItemUseInput>() : null;
        if (input == null) return;
        // A strike tries wildlife first and reaches figures only when no creature was hit.
        input.WildlifeStrike = ray => TryStrikeWildlife(ray) || TryStrikeFigure(ray);
        input.WildlifeFeed = ray => TryFeedWildlife(ray);
        input.ActionsBlocked = () => IsPlayerStunned;
        // A held bow takes the primary action for itself.
        input.PrimaryTaken = HoldsBow;
    }
}
