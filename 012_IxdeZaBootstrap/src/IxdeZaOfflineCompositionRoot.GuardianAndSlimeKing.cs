/*
 * Runs two staged boss encounters (the Abyss Guardian before the demon throne and the grassland
 * Slime King) and admits bounded template and canonical chunk-paint work. Each boss has a service
 * method, called repeatedly, that reads a persisted hunt record, measures the player's distance to
 * the lair, and creates or drops an IxdeZaBossFight through StartBossFight. Fights report back
 * through callbacks that raise and clear crystal pylons, announce lines, and advance the record
 * when the boss falls. The Slime King's lair is searched once and stored in the record; its quest
 * entry and guidance text are built from that record. The admission methods snapshot shared Root
 * and session state before work and re-check it afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using FishNet.Managing.Scened;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.FishNet;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai.Runtime;
using IxdeZa.UI;
using IxdeZa.Vfx;
using Debug = UnityEngine.Debug;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        /// <summary>Starts one staged encounter, wiring its stage reads and player-facing lines. Null when the fight cannot be created.</summary>
        private IxdeZaBossFight StartBossFight(IsekaiBosses.Boss boss, Vector3 lair, int salt, Func<bool> may, Action fell)
        {
            // Falls back to seed 1 when there is no environment or world, so a fight can still be
            // seeded.
            int worldSeed = environment != null && environment.world != null ? environment.world.seed : 1;
            // The fight seed mixes the world seed with a per-boss salt; for example seed 3 with
            // salt 20910 gives 3 * 17 + 20910 = 20961, so the two bosses get different seeds in
            // the same world.
            var fight = IxdeZaBossFight.Create(transform, _wildlife, boss, lair, worldSeed * 17 + salt,
                () => controller != null ? controller.transform.position : Vector3.zero, controller.transform);
            // Create can refuse; every caller must check for null before wiring more hooks.
            if (fight == null)
            {
                return null;
            }
            fight.MayFight = may;
            // With no controller the player is treated as grounded.
            fight.PlayerGrounded = () => controller == null || controller.isGrounded;
            fight.Struck = BossStrikesPlayer;
            fight.Announce = line => AnnounceSystem(line, true);
            fight.Fallen = fell;
            // Height probe handed to the fight: null when the wildlife map has no column at that
            // spot.
            fight.GroundAt = (meshX, meshZ) =>
            {
                IxdeZaWildlife.Column? c = WildColumn(meshX, meshZ);
                return c.HasValue ? c.Value.Ground : (float?)null;
            };
            return fight;
        }

        /// <summary>Services the Abyss Guardian: sets it before the throne when the player draws near.</summary>
        private void ServiceGuardian()
        {
            // The guardian only applies on a recorded demon route that has reached ThroneResolved
            // while _visionKind is 0.
            bool demonRoute = HasDemonRouteRecord && DemonRouteStep == IsekaiDemonRoute.Step.ThroneResolved && _visionKind == 0;
            IsekaiBosses.HuntStep step = GuardianStep;
            // Any of these exits also retires an idle guardian, but never one already engaged or
            // dead.
            if (!demonRoute || step >= IsekaiBosses.HuntStep.Slain || !TryGetGuardianLair(out Vector3 lair))
            {
                // A guardian not yet engaged is taken down when the route no longer calls for it.
                if (_guardianFight != null && !_guardianFight.Engaged && _guardianFight.Now != IxdeZaBossFight.State.Dead)
                {
                    EndBossFight(ref _guardianFight);
                }
                return;
            }
            // Distance from the player to the lair, measured with Flat.
            float distance = Flat(lair - controller.transform.position);
            if (_guardianFight != null)
            {
                // Spawning needs 90 units but dropping needs 150, so a player hovering between the
                // two neither spawns nor loses the guardian repeatedly; an engaged fight is never
                // dropped here.
                if (distance > 150f && !_guardianFight.Engaged)
                {
                    // The player has moved off; the guardian is set again on return.
                    EndBossFight(ref _guardianFight);
                }
                return;
            }
            if (distance > 90f)
            {
                return;
            }
            // Started with a salt distinct from the Slime King's.
            _guardianFight = StartBossFight(IsekaiBosses.AbyssGuardian, lair, 27181, MayBossFight, GuardianFell);
            if (_guardianFight == null)
            {
                return;
            }
            // The fight calls these to stand and remove its pylon ward; they are set only on the
            // guardian, so the Slime King fight has no ward hooks from this code.
            _guardianFight.RaiseWard = RaiseGuardianPylons;
            _guardianFight.ClearWard = TakeDownPylons;
            // Only the first setting moves the record from None to Begun; later respawns after the
            // player leaves and returns keep the existing step.
            if (step == IsekaiBosses.HuntStep.None)
            {
                SetRecord(GuardianRecordKey, IsekaiBosses.HuntStep.Begun, 0, 0);
                Debug.Log("IXDEZA_BOSS guardian set before the throne at " + lair);
            }
        }

        /// <summary>The guardian waits a few paces before the throne, on the side away from the seat.</summary>
        private bool TryGetGuardianLair(out Vector3 lair)
        {
            lair = default;
            // Both the throne seat and the recorded throne site anchor must be known, or there is
            // no lair.
            if (!TryGetThroneSeat(out Vector3 seat) || !TryGetRecordedSiteAnchor(BuiltInWorldPackIds.FloatingIslandsDimension, IsekaiStructureBlueprints.DemonThroneSite, out Vector3 throne))
            {
                return false;
            }
            // Direction from seat to throne, flattened, so the lair lies past the throne on the
            // far side from the seat.
            Vector3 outward = throne - seat;
            outward.y = 0f;
            // When seat and throne are within 0.5 units horizontally the direction is meaningless,
            // so a fixed backward direction is used.
            if (outward.sqrMagnitude < 0.25f)
            {
                outward = Vector3.back;
            }
            // Example: throne at (10,5,10) and seat at (10,5,7) give outward (0,0,3), so the lair
            // is at (10,5.2,14).
            lair = throne + outward.normalized * 4f;
            lair.y = throne.y + 0.2f;
            return true;
        }

        private void GuardianFell()
        {
            // Slain makes ServiceGuardian stop respawning it and makes GuardianLetsThroneBe return
            // true.
            SetRecordStep(GuardianRecordKey, IsekaiBosses.HuntStep.Slain);
            AnnounceSystem("Hộ vệ Ngai Thống Khổ đã quỳ! Ngai đang chờ bạn.", true);
            OpenDemonDialogue(IsekaiBosses.CreateGuardianSlain(), null);
            NoteMusicCombat();
        }

        /// <summary>The throne only opens once the guardian is slain.</summary>
        private bool GuardianLetsThroneBe()
        {
            // Once slain the throne is always allowed.
            if (GuardianStep >= IsekaiBosses.HuntStep.Slain)
            {
                return true;
            }
            // The refusal notice is rate-limited to one every 8 seconds of game time; the throne
            // is still refused on the silent calls.
            if (Time.time - _guardianBarsNoticeAt > 8f)
            {
                _guardianBarsNoticeAt = Time.time;
                AnnounceSystem("Ngai chưa nhận bạn: Hộ vệ Ngai Thống Khổ vẫn còn đứng.", true);
            }
            return false;
        }

        /// <summary>Opens the guardian's wake dialogue once, when its fight starts waking.</summary>
        private void NoteGuardianWake()
        {
            // _guardianWakeTold makes this fire at most once, and only while the fight is in its
            // Waking state.
            if (_guardianWakeTold || _guardianFight == null || _guardianFight.Now != IxdeZaBossFight.State.Waking)
            {
                return;
            }
            _guardianWakeTold = true;
            OpenDemonDialogue(IsekaiBosses.CreateGuardianWake(), null);
        }

        /// <summary>Stands the crystal pylons of the current phase where a stone ground still has clear sky within reach.</summary>
        private List<Vector3> RaiseGuardianPylons(IsekaiBosses.Phase phase, Vector3 lair, (float Across, float Outward)[] spots)
        {
            var raised = new List<Vector3>();
            // Without the crystal voxel resolved, no pylons are raised and the fight receives an
            // empty list.
            if (_content == null || !_content.TryResolve(IsekaiAbyss.CrystalVoxel, out ContentHandle handle))
            {
                return raised;
            }
            var crystal = new VoxelValue(handle);
            // Ground found for a pylon must lie within StructureClearanceMaxRise of this floor.
            int baseY = Mathf.FloorToInt(lair.y);
            foreach ((float across, float outward) in spots)
            {
                // A drawn spot needs stone at hand; nudge a few paces so terrain quirks do not leave one empty.
                for (int attempt = 0; attempt < 8; attempt++)
                {
                    // Attempts alternate sides with growing angle in radians: 0, -0.35, 0.7,
                    // -1.05, 1.4, and so on, up to attempt 7.
                    float spin = attempt * 0.35f * (attempt % 2 == 0 ? 1f : -1f);
                    float cos = Mathf.Cos(spin);
                    float sin = Mathf.Sin(spin);
                    // Rotates the (across, outward) offset by spin around the lair; attempt 0 uses
                    // the drawn spot unrotated.
                    int x = Mathf.FloorToInt(lair.x + across * cos - outward * sin);
                    int z = Mathf.FloorToInt(lair.z + across * sin + outward * cos);
                    // A spot is used only when the search returns Ready and the ground lies within
                    // StructureClearanceMaxRise of the lair's floor.
                    if (TryFindStoneGround(x, baseY + 2, z, out int groundY) != StoneColumn.Ready || Mathf.Abs(groundY - baseY) > StructureClearanceMaxRise)
                    {
                        continue;
                    }
                    var writes = new List<VoxelWrite>();
                    bool open = true;
                    // All three cells above the ground must read as empty; an unreadable or
                    // occupied cell rejects this attempt and moves on to the next angle.
                    for (int rise = 1; rise <= 3 && open; rise++)
                    {
                        // Called before addressing each cell, ahead of the read.
                        EnsureStoneRingChunk(x, groundY + rise, z);
                        VoxelAddress address = StructureWorldAddress(x, groundY + rise, z);
                        if (!VoxelCallers.TryRead(address, out VoxelValue current) || !current.IsEmpty)
                        {
                            open = false;
                            break;
                        }
                        writes.Add(new VoxelWrite(address, crystal));
                    }
                    // Chunk by chunk: the static ward exempts the guardian's own stone, and the whole group lands in
                    // one stroke of a chunk's edit buffer, so declaring the ward afterwards tears nothing.
                    if (open && CommitByChunk(writes))
                    {
                        // The recorded foot is the lowest crystal cell, groundY + 1, which
                        // TakeDownPylons clears upward from.
                        raised.Add(new Vector3(x, groundY + 1, z));
                        // One pylon per spot; a spot whose eight attempts all fail gets none, so
                        // raised can be shorter than spots.
                        break;
                    }
                }
            }
            Debug.Log("IXDEZA_BOSS guardian pylons raised=" + raised.Count + "/" + spots.Length);
            return raised;
        }

        /// <summary>Clears the pylon crystals standing on each recorded foot.</summary>
        private void TakeDownPylons(IReadOnlyList<Vector3> feet)
        {
            var writes = new List<VoxelWrite>();
            foreach (Vector3 foot in feet)
            {
                // Clears the foot and the two cells above it, the same three cells
                // RaiseGuardianPylons filled.
                for (int rise = 0; rise < 3; rise++)
                {
                    // Writes Empty to each of those cells without reading what is there.
                    writes.Add(new VoxelWrite(StructureWorldAddress(Mathf.FloorToInt(foot.x), Mathf.FloorToInt(foot.y) + rise, Mathf.FloorToInt(foot.z)), VoxelValue.Empty));
                }
            }
            // Skips the commit when no feet were given.
            if (writes.Count > 0)
            {
                CommitByChunk(writes);
            }
        }

        /// <summary>Commits edits grouped per chunk, exempt from the guardian's standing ward.</summary>
        private bool CommitByChunk(List<VoxelWrite> writes)
        {
            // Writes are grouped by their chunk so each chunk gets one commit.
            var byChunk = new Dictionary<ChunkCoord, List<VoxelWrite>>();
            foreach (VoxelWrite write in writes)
            {
                if (!byChunk.TryGetValue(write.Address.Chunk, out List<VoxelWrite> list))
                {
                    byChunk[write.Address.Chunk] = list = new List<VoxelWrite>();
                }
                list.Add(write);
            }
            bool ok = true;
            foreach (KeyValuePair<ChunkCoord, List<VoxelWrite>> pair in byChunk)
            {
                // The &= keeps going after a failure, so every chunk is attempted; false means at
                // least one chunk failed, and chunks that succeeded are not undone here.
                ok &= VoxelCallers.CommitWardExempt(pair.Key, pair.Value).IsSuccess;
            }
            return ok;
        }

        /// <summary>True when the broken block was one of the warded guardian's pylons.</summary>
        private bool TryBreakGuardianPylon(int x, int y, int z)
        {
            // Only consulted while the ward is up; otherwise no block counts as a pylon.
            return _guardianFight != null && _guardianFight.Warded && _guardianFight.PylonBroken(new Vector3Int(x, y, z));
        }

        /// <summary>Services the Slime King: finds its lair once, and starts the fight when the player comes near.</summary>
        private void ServiceSlimeKing()
        {
            // The lair search runs at most once per instance and only when no record exists; a
            // failed search is not retried because the flag stays set.
            if (!_villageGroundRecords.ContainsKey(SlimeKingRecordKey) && !_slimeLairSearched)
            {
                _slimeLairSearched = true;
                if (TryFindSlimeLair(out int lairX, out int lairZ))
                {
                    // The found lair is stored with step None, so the quest stays unstarted until
                    // the rumor opens.
                    SetRecord(SlimeKingRecordKey, IsekaiBosses.HuntStep.None, lairX, lairZ);
                    Debug.Log("IXDEZA_BOSS slime king lair=" + lairX + "," + lairZ);
                }
            }
            // Runs on every call, before the lair and distance checks.
            ServiceSlimeStory();
            // Without a stored lair any running Slime King fight is ended.
            if (!TryGetRecordSpot(SlimeKingRecordKey, out Vector3 lair))
            {
                EndBossFight(ref _slimeKingFight);
                return;
            }
            IsekaiBosses.HuntStep step = SlimeKingStep;
            float distance = Flat(lair - controller.transform.position);
            // Same 90/150 spawn and drop distances as the guardian.
            if (_slimeKingFight != null)
            {
                if (distance > 150f && !_slimeKingFight.Engaged)
                {
                    EndBossFight(ref _slimeKingFight);
                }
                return;
            }
            // A Slain step stops new spawns.
            if (step >= IsekaiBosses.HuntStep.Slain || distance > 90f)
            {
                return;
            }
            // Ground height comes from the wildlife column; an unknown or water column postpones
            // the start to a later call.
            IxdeZaWildlife.Column? c = WildColumn(lair.x, lair.z);
            if (!c.HasValue || c.Value.Water)
            {
                return;
            }
            // The fight stands 0.2 above the column's ground rather than at the recorded lair
            // height.
            _slimeKingFight = StartBossFight(IsekaiBosses.SlimeKing, new Vector3(lair.x, c.Value.Ground + 0.2f, lair.z), 20910,
                MayBossFight, SlimeKingFell);
            if (_slimeKingFight != null)
            {
                Debug.Log("IXDEZA_BOSS slime king at lair " + lair);
            }
        }

        /// <summary>Once the warlord's quest is complete, opens the grassland slime story when the player is near the king.</summary>
        private void ServiceSlimeStory()
        {
            // The story needs a stored lair and is skipped in Singleplayer mode.
            if (!_villageGroundRecords.ContainsKey(SlimeKingRecordKey) || _selectedGameplayMode == WorldGameplayMode.Singleplayer)
            {
                return;
            }
            // Closed means no dialogue, pending hero-trial dialogue, summoning card or dialog is
            // up and the player UI is not capturing input.
            bool closed = !IsDialogueOpen && _heroTrialPendingDialogue == null && _summoningCard == null && _summoningDialog == null &&
                          (_playerUi == null || !_playerUi.InputCaptured);
            // The rumor starts only from None, after the warlord hunt is Completed, and while the
            // player is near the king.
            if (SlimeKingStep == IsekaiBosses.HuntStep.None && WarlordStep == IsekaiBosses.HuntStep.Completed && closed && IsNearKing())
            {
                SetRecordStep(SlimeKingRecordKey, IsekaiBosses.HuntStep.Begun);
                QueueHeroTrialDialogue(IsekaiBosses.CreateSlimeRumor(), null);
                AnnounceSystem("Nhiệm vụ mới: Vua Slime đồng cỏ.", false);
            }
        }

        private void SlimeKingFell()
        {
            // Read before the step is overwritten: killing the king before the rumor started omits
            // the quest-complete text.
            bool quested = SlimeKingStep == IsekaiBosses.HuntStep.Begun;
            // The record moves to Completed.
            SetRecordStep(SlimeKingRecordKey, IsekaiBosses.HuntStep.Completed);
            AnnounceSystem("Vua Slime vỡ tung! " + (quested ? "Nhiệm vụ hoàn thành: Vua Slime đồng cỏ." : string.Empty), false);
            QueueHeroTrialDialogue(IsekaiBosses.CreateSlimeSlain(), null);
            NoteMusicCombat();
        }

        /// <summary>Finds a flat grassland patch out from the hall, clear of every settlement.</summary>
        private bool TryFindSlimeLair(out int bestX, out int bestZ)
        {
            bestZ = bestX = 0;
            ContentKey floating = BuiltInWorldPackIds.FloatingIslandsDimension;
            // The search is centred on the recorded summoning hall; without it there is no lair.
            if (!TryGetRecordedSiteAnchor(floating, IsekaiStructureBlueprints.SummoningHallSite, out Vector3 hall))
            {
                return false;
            }
            bool warHalfKnown = TryGetWarlordCamp(out Vector3 warCamp, out bool warHalfStood);
            // The starting bearing is drawn from a Random seeded by the world seed (1 when absent)
            // times 151 plus 20759, so a given world always starts at the same angle.
            float bearing = (float)(new System.Random((environment != null && environment.world != null ? environment.world.seed : 1) * 151 + 20759).NextDouble() * Math.PI * 2);
            float water = environment != null ? environment.waterLevel : 0f;
            float search = IsekaiBosses.SlimeKing.Arena;
            float bestRelief = float.MaxValue;
            // Rings are tried in this order; each ring samples 18 bearings 20 degrees apart.
            foreach (float distance in new float[] { 150f, FigureFarRange, 130f, TrailExtendRange })
            {
                for (int k = 0; k < 18; k++)
                {
                    float angle = bearing + k * Mathf.PI * 2f / 18f;
                    int x = Mathf.FloorToInt(hall.x + Mathf.Cos(angle) * distance);
                    int z = Mathf.FloorToInt(hall.z + Mathf.Sin(angle) * distance);
                    // Rejects points outside the world with a 48 margin or with any abyss weight
                    // at the point or 40 units either side on x.
                    if (!IsInsideWorldBounds(x, z, 48) || IsekaiAbyss.Weight(x, z) > 0f || IsekaiAbyss.Weight(x + 40, z) > 0f || IsekaiAbyss.Weight(x - 40, z) > 0f)
                    {
                        continue;
                    }
                    // The wing may have moved its camp while the hall waited: the lair yields to the standing one.
                    if (warHalfKnown && Flat(new Vector3(x, 0f, z) - warCamp) < 70f)
                    {
                        continue;
                    }
                    // The centre and four points at arena radius along the axes must all be clear
                    // of kingdom settlements.
                    if (IsNearKingdomSettlement(new Vector3(x, 0f, z)) || IsNearKingdomSettlement(new Vector3(x + search, 0f, z)) || IsNearKingdomSettlement(new Vector3(x - search, 0f, z))
                        || IsNearKingdomSettlement(new Vector3(x, 0f, z + search)) || IsNearKingdomSettlement(new Vector3(x, 0f, z - search)))
                    {
                        continue;
                    }
                    float center = GeneratorGroundHeight(x + 0.5, z + 0.5);
                    // The centre must stand at least PickupRadius above the water level.
                    if (float.IsNaN(center) || center < water + PickupRadius)
                    {
                        continue;
                    }
                    float lowest = center;
                    float highest = center;
                    bool flat = true;
                    // Samples eight points 45 degrees apart on a circle of arena radius; any
                    // sample that is NaN or below water + 1 rejects the candidate.
                    for (int ring = 0; ring < 8 && flat; ring++)
                    {
                        float spin = ring * Mathf.PI / 4f;
                        float height = GeneratorGroundHeight(x + 0.5 + Mathf.Cos(spin) * search, z + 0.5 + Mathf.Sin(spin) * search);
                        if (float.IsNaN(height) || height < water + 1f)
                        {
                            flat = false;
                            continue;
                        }
                        lowest = Mathf.Min(lowest, height);
                        highest = Mathf.Max(highest, height);
                    }
                    if (!flat)
                    {
                        continue;
                    }
                    // Relief is the height spread across the centre and its eight samples.
                    float relief = highest - lowest;
                    // Strictly smaller relief wins, so among ties the first candidate found is
                    // kept.
                    if (relief < bestRelief)
                    {
                        bestRelief = relief;
                        bestX = x;
                        bestZ = z;
                    }
                }
                // After each ring, a best relief at or below StationWorkLeash ends the search;
                // otherwise later rings may still find a flatter spot, which replaces the best.
                if (bestRelief <= StationWorkLeash)
                {
                    break;
                }
            }
            // False only when no candidate passed every filter.
            return bestRelief < float.MaxValue;
        }

        /// <summary>Registers the slime quest source once.</summary>
        private void EnsureSlimeQuestSource()
        {
            // The stored delegate makes registration happen once.
            if (_slimeQuestSource != null)
            {
                return;
            }
            _slimeQuestSource = SlimeQuests;
            AddQuestSource(_slimeQuestSource);
        }

        private IEnumerable<IxdeZaQuestUiEntry> SlimeQuests()
        {
            IsekaiBosses.HuntStep step = SlimeKingStep;
            // No quest entry before the hunt has begun or when story quests do not apply.
            if (!StoryQuestsApply || step == IsekaiBosses.HuntStep.None)
            {
                return Array.Empty<IxdeZaQuestUiEntry>();
            }
            IReadOnlyList<(string Text, bool Done)> raw = IsekaiBosses.SlimeQuestSteps(step);
            var steps = new IxdeZaQuestStepUi[raw.Count];
            for (int i = 0; i < raw.Count; i++)
            {
                steps[i] = new IxdeZaQuestStepUi(raw[i].Text, raw[i].Done);
            }
            // Done means the step is Slain or later.
            bool done = step >= IsekaiBosses.HuntStep.Slain;
            // The same scratch array is filled and returned on every call, so a caller holding an
            // earlier result sees it overwritten by the next call.
            _slimeQuestScratch[0] = new IxdeZaQuestUiEntry("isekai.boss.slime_king", IxdeZaQuestKind.Main,
                "Vua Slime đồng cỏ",
                "Dân đồng cỏ đồn có một con slime to bằng cả ngôi nhà, đội vương miện chìm trong thân. Nó nhảy đè lên người, và bị chém thì tách ra thành bầy slime con.",
                steps, "Truyền thuyết đồng cỏ", !done && ActiveDimension != BuiltInWorldPackIds.FloatingIslandsDimension ? "Ở Vương quốc Thượng Khung" : string.Empty, IsekaiBosses.SlimeQuestRewards, done,
                null, null, true);
            return _slimeQuestScratch;
        }

        private string DescribeOtherBossStep()
        {
            // Guidance is given only inside the floating islands dimension.
            if (ActiveDimension != BuiltInWorldPackIds.FloatingIslandsDimension)
            {
                return null;
            }
            // Guardian guidance takes priority over the slime hunt while the guardian blocks the
            // throne.
            if (HasDemonRouteRecord && DemonRouteStep == IsekaiDemonRoute.Step.ThroneResolved && GuardianStep < IsekaiBosses.HuntStep.Slain && TryGetGuardianLair(out Vector3 lair))
            {
                return "Hộ vệ Ngai Thống Khổ chặn đường tới ngai. Hạ nó (đập vỡ trụ Vực tinh khi nó dựng khiên):" + DescribeWayTo(lair);
            }
            // SlimeGuidance returns null for steps with nothing to say; a stored lair spot is also
            // required.
            string guidance = IsekaiBosses.SlimeGuidance(SlimeKingStep);
            if (guidance != null && TryGetRecordSpot(SlimeKingRecordKey, out Vector3 spot))
            {
                return guidance + DescribeWayTo(spot);
            }
            return null;
        }

        private void RequireBoundedEmptyRequestCurrentForSeal(TemplateSourceCaptureRequest request)
        {
            RequireTemplateSourceThread();
            // Argument and cancellation checks come before the identity check against the live
            // template source request.
            if (request == null) throw new ArgumentNullException("request");
            if (request.IsCancellationRequested) throw new OperationCanceledException();
            if (!ReferenceEquals(_templateSourceRequest, request)) throw new InvalidOperationException("Originating empty-creation request changed.");
            request.RequireCurrentAfterClockAdmission();
            request.RequireSourceIntentCurrent();
            request.RequireReadinessCurrent();
            request.RequireMissingSourceHistoryAbsent();
            // Cancellation is checked again at the end so a cancel raised during the request
            // checks also aborts.
            if (request.IsCancellationRequested) throw new OperationCanceledException();
        }

        private BoundedEmptyAttempt AttemptBoundedSuccessfulEmptyWithinCurrentAdmission(TemplateSourceCaptureRequest request, ChunkCoord coordinate, IxdeZa.Integrations.VoxelPlay4.NativeStorageBudget budget, IxdeZa.Integrations.VoxelPlay4.NativeRootPoolPreload parent)
        {
            RequireTemplateSourceThread();
            // Requires being exactly one level deep in a Root scene mutation, a ready and healthy
            // generator, an admitted identity session, and the environment still holding the owned
            // prepared world.
            if (_templateRootSceneMutationDepth != 1 || !IsReady || !CheckGenerationHealth() || _identitySession == null || !_identitySession.IsAdmitted || !ReferenceEquals(environment.world, _ownedPreparedWorld))
                throw new InvalidOperationException("Bounded empty creation requires the current admitted Root window.");
            RequireKnownEmptyHistoryAbsent(coordinate);
            // Snapshot of the Root context, compared again after Execute to detect any change
            // during the attempt.
            WorldDefinition expectedWorld = environment.world;
            OfflineWorldReadySession expectedSession = _identitySession;
            int expectedEpoch = _runtimeAttemptEpoch;
            int expectedLifetime = _templateSourceLifetime;
            WorldId expectedWorldId = _identityWorldId;
            Hash256 expectedPackSet = _packSetHash;
            // The seed is kept as an unchecked uint and cast back for the comparison, so negative
            // seeds round-trip.
            uint expectedSeed = unchecked((uint)expectedWorld.seed);
            var attempt = BoundedEmptyAttempt.Prepare(environment, coordinate, budget, parent);
            try
            {
                attempt.BindOriginatingRequest(request);
                RequireBoundedEmptyRequestCurrentForSeal(request);
                attempt.Execute();
                // Any change in epoch, lifetime, world, session, world id, pack set, seed,
                // readiness or health throws before sealing.
                if (_runtimeAttemptEpoch != expectedEpoch || _templateSourceLifetime != expectedLifetime || !ReferenceEquals(environment.world, expectedWorld) || !ReferenceEquals(_identitySession, expectedSession)
                    || _identityWorldId != expectedWorldId || _packSetHash != expectedPackSet || expectedWorld.seed != unchecked((int)expectedSeed) || !IsReady || !CheckGenerationHealth())
                    throw new InvalidOperationException("Bounded empty creation Root context changed.");
                // History and request currency are checked again after execution, just before the
                // seal.
                RequireKnownEmptyHistoryAbsent(coordinate);
                RequireBoundedEmptyRequestCurrentForSeal(request);
                attempt.SealRoot(this, budget, expectedEpoch, expectedLifetime, expectedWorldId, expectedPackSet, expectedSeed);
                return attempt;
            }
            finally
            {
                // The execution borrow is retired whether sealing succeeded or an exception
                // escaped.
                attempt.RetireExecutionBorrow();
            }
        }

        /// <summary>
        /// Scene admission belongs to canonical paint while a post is in progress or its request is
        /// still active.
        /// </summary>
        private bool CanonicalPaintOwnsSceneAdmission => _canonicalPaintPosting || _canonicalPaintRequest?.Active == true;

        /// <summary>
        /// Posts a paint witness only, without hydration capture.
        /// </summary>
        internal CanonicalPaintWitnessRequest PostCanonicalChunkPaintWitness(ChunkCoord coordinate, NativeStorageBudget budget, NativeDeadline deadline, CancellationToken cancellation)
        {
            return PostCanonicalPaintCore(
                coordinate,
                budget,
                deadline,
                cancellation,
                captureHydration: false);
        }

        /// <summary>
        /// Adds hydration capture to the witness.
        /// </summary>
        internal CanonicalPaintWitnessRequest PostCanonicalChunkPaintHydration(ChunkCoord coordinate, NativeStorageBudget budget, NativeDeadline deadline, CancellationToken cancellation)
        {
            return PostCanonicalPaintCore(
                coordinate,
                budget,
                deadline,
                cancellation,
                captureHydration: true);
        }

        /// <summary>
        /// Captures both hydration and vegetation.
        /// </summary>
        internal CanonicalPaintWitnessRequest PostCanonicalChunkPaintVegetationHydration(ChunkCoord coordinate, NativeStorageBudget budget, NativeDeadline deadline, CancellationToken cancellation)
        {
            return PostCanonicalPaintCore(
                coordinate,
                budget,
                deadline,
                cancellation,
                captureHydration: true,
                captureVegetation: true);
        }

        /// <summary>
        /// Like the vegetation variant, but also waits for vegetation, timed from the moment of
        /// posting.
        /// </summary>
        internal CanonicalPaintWitnessRequest PostCanonicalPendingVegetationHydration(ChunkCoord coordinate, NativeStorageBudget budget, NativeDeadline deadline, CancellationToken cancellation)
        {
            return PostCanonicalPaintCore(
                coordinate,
                budget,
                deadline,
                cancellation,
                captureHydration: true,
                captureVegetation: true,
                waitForVegetation: true);
        }

        private CanonicalPaintWitnessRequest PostCanonicalPaintCore(ChunkCoord coordinate, NativeStorageBudget budget, NativeDeadline deadline, CancellationToken cancellation, bool captureHydration, bool captureVegetation = false, bool waitForVegetation = false, bool singleCreate = false)
        {
            RequireTemplateSourceThread();
            if (budget == null || deadline == null) throw new ArgumentNullException();
            // Admission is exclusive: it is refused while a pool preload exists, another paint or
            // template source post or request is live, an agent enrollment owner is set, or a Root
            // scene mutation is open.
            if (VoxelPlay4RuntimeWorldOwnership.HasPoolPreload(environment == null ? null : environment.world) ||
                _canonicalPaintPosting || _canonicalPaintRequest != null ||
                _templateSourcePosting || _templateSourceRequest != null ||
                _templateAgentEnrollmentOwner != null || _templateRootSceneMutationDepth != 0)
                throw new InvalidOperationException("Canonical generation admission is unavailable.");
            // Budgets above 64 MiB (67,108,864 bytes) or with more reservations than
            // StructureClearanceMaxRise are refused.
            if (budget.MaximumBytes > 64L * 1024L * 1024L || budget.MaximumReservations > StructureClearanceMaxRise)
                throw new InvalidOperationException("Canonical generation exceeds the original shared envelope.");
            CanonicalPaintWitnessRequest.ValidateCoordinate(coordinate);
            // The timestamp is taken only when the request will wait for vegetation.
            long waitStart = waitForVegetation ? Stopwatch.GetTimestamp() : 0L;
            // Set before any reservation so the exclusivity check above rejects overlapping posts.
            _canonicalPaintPosting = true;
            IDisposable requestProof = null;
            IDisposable singleCreateExactHistoryReservation = null;
            try
            {
                // Reserves 4096 from the budget as the request's proof; on failure before handover
                // the finally block disposes it.
                requestProof = budget.ReserveAuthorityProof(4096);
                if (singleCreate)
                {
                    // An extra 1024 reservation is taken only for single-create requests.
                    singleCreateExactHistoryReservation = budget.ReserveAuthorityProof(1024);
                }
                var request = new CanonicalPaintWitnessRequest(
                    this,
                    coordinate,
                    budget,
                    deadline,
                    cancellation,
                    requestProof,
                    captureHydration,
                    captureVegetation,
                    waitForVegetation,
                    waitStart);
                // Ownership of the proof passed to the request, so the local is cleared to stop
                // the finally block disposing it.
                requestProof = null;
                _canonicalPaintRequest = request;
                try
                {
                    if (singleCreate)
                    {
                        IDisposable reservation = singleCreateExactHistoryReservation;
                        // Same handover for the single-create reservation before
                        // InitializeSingleCreate takes it.
                        singleCreateExactHistoryReservation = null;
                        request.InitializeSingleCreate(reservation);
                    }
                    // Admit runs before single-create cache qualification.
                    request.Admit();
                    request.QualifySingleCreateCache();
                    return request;
                }
                catch (Exception error)
                {
                    // A failed admission is marked terminal and finished before the error leaves.
                    request.Failure = error;
                    request.Terminal = true;
                    FinishCanonicalPaintWitness(request);
                    // If the request is still the current one after finishing, the error is
                    // wrapped with the request attached.
                    if (ReferenceEquals(_canonicalPaintRequest, request)) throw new CanonicalPaintAdmissionFailure(error, request);
                    // Reads the exception of a faulted Completion before the original error is
                    // rethrown.
                    if (request.Completion.IsFaulted) _ = request.Completion.Exception;
                    throw;
                }
            }
            finally
            {
                try
                {
                    // Disposes only reservations that were not handed to the request.
                    if (singleCreateExactHistoryReservation != null) singleCreateExactHistoryReservation.Dispose();
                    if (requestProof != null) requestProof.Dispose();
                }
                finally
                {
                    // The posting flag is cleared even if disposal throws.
                    _canonicalPaintPosting = false;
                    // A disable or teardown deferred during posting is completed here once the
                    // request is no longer active.
                    if (_canonicalPaintDeferredDisable || _canonicalPaintDeferredTeardown)
                        if (_canonicalPaintRequest?.Active == false) FinishCanonicalPaintWitness(_canonicalPaintRequest);
                }
            }
        }
    }
}
