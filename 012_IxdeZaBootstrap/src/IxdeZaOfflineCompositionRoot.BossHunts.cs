/*
 * Runs the goblin warlord hunt and the boss handling it shares with the other bosses in the
 * floating-islands dimension. Hunt progress lives in one entry of _villageGroundRecords: chunk X
 * and Z hold the camp column, the low bit of chunk Y marks that the camp posts were built, and the
 * local index holds the hunt step. ServiceBosses is the entry point on each call. It looks for the
 * camp once per visit, moves the story forward through dialogue, spawns or removes the fight by
 * distance, services the other bosses, then refreshes the boss bar. The fight reports back through
 * callbacks for strikes, announcements and its fall, and the fall moves the stored step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using FishNet.Transporting;
using VoxelPlay;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Core.Generation;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai.Runtime;
using IxdeZa.UI;
using IxdeZa.Vfx;
using Debug = UnityEngine.Debug;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot
    {
        /// <summary>
        /// Uses whichever fight NearestBossFight picks, meaning an engaged one or a fallen one
        /// whose body is still there. Otherwise it falls back to the warlord fight, which may
        /// itself be null.
        /// </summary>
        public IxdeZaBossFight ActiveBossFight =>
            NearestBossFight() ?? _warlordFight;
        public IsekaiBosses.HuntStep WarlordStep
        {
            get
            {
                // The step is read from the record's local index and clamped to 0..3, so an
                // out-of-range stored value still maps to a defined step. When there is no record,
                // the step is Free.
                if (!_villageGroundRecords.TryGetValue(
                    WarlordRecordKey, out StructurePlacementSaveState record))
                {
                    return IsekaiBosses.HuntStep.Free;
                }
                return (IsekaiBosses.HuntStep)Mathf.Clamp(
                    record.Anchor.LocalIndex, 0, 3);
            }
        }

        /// <summary>
        /// Decodes the camp from the warlord record. The column centre is chunk X and Z plus 0.5 at
        /// height 0, and the raised flag is the low bit of chunk Y. It returns false with both
        /// outputs defaulted when there is no record.
        /// </summary>
        private bool TryGetWarlordCamp(
            out Vector3 camp, out bool raised)
        {
            camp = default;
            raised = false;
            if (!_villageGroundRecords.TryGetValue(
                WarlordRecordKey, out StructurePlacementSaveState record))
            {
                return false;
            }
            ChunkCoord c = record.Anchor.Chunk;
            // Example: chunk (120, 1, -40) gives camp (120.5, 0, -39.5) with raised true.
            camp = new Vector3(c.X + 0.5f, 0f, c.Z + 0.5f);
            raised = (c.Y & 1) != 0;
            return true;
        }

        // The camp post plus its state in one record.
        private void SetWarlordRecord(
            IsekaiBosses.HuntStep step, int x, int z, bool raised)
        {
            // Chunk Y carries only the raised flag, as 1 or 0, and the local index carries the
            // step. TryGetWarlordCamp and WarlordStep read them back.
            _villageGroundRecords[WarlordRecordKey] =
                new StructurePlacementSaveState(
                    WarlordRecordKey,
                    new VoxelAddress(
                        new ChunkCoord(x, raised ? 1 : 0, z),
                        (int)step),
                    false);
        }
        /// <summary>
        /// Rewrites only the step and keeps the stored camp column and raised flag. It does nothing
        /// while no record exists, so a step can't be set before a camp is found.
        /// </summary>
        private void SetWarlordStep(IsekaiBosses.HuntStep step)
        {
            if (!TryGetWarlordCamp(out Vector3 camp, out bool raised))
            {
                return;
            }
            // FloorToInt undoes the +0.5 added when decoding, so the column comes back unchanged,
            // negative values included. For example, -39.5 floors back to -40.
            SetWarlordRecord(
                step, Mathf.FloorToInt(camp.x), Mathf.FloorToInt(camp.z), raised);
            Debug.Log("IXDEZA_BOSS warlord step=" + step);
        }

        /// <summary>
        /// Order matters here. The quest source is registered before any early return, so the quest
        /// list works in every dimension. PresentBossBar runs on every path, so the bar clears once
        /// fights have ended.
        /// </summary>
        private void ServiceBosses()
        {
            EnsureBossQuestSource();
            bool highland = ActiveDimension
                == BuiltInWorldPackIds.FloatingIslandsDimension;
            // Outside the floating islands, or without kingdom wildlife, a controller or
            // readiness, every boss fight is torn down.
            if (!highland || _wildlife == null || !_wildlifeIsKingdom
                || controller == null || !IsReady)
            {
                EndWarlordFight();
                EndOtherBossFights();
                if (!highland)
                {
                    // A fresh visit may find lairs this one had not loaded.
                    _warlordLairSearched = false;
                }
                PresentBossBar();
                return;
            }
            // During the travel arrival hold or the travel veil, fights are neither spawned nor
            // ended; only the bar is refreshed.
            if (IsTravelArrivalHeld || _travelVeilActive)
            {
                PresentBossBar();
                return;
            }
            // The camp search runs at most once per highland visit. A failed search is not retried
            // until the player leaves the dimension and the flag is reset above.
            if (!_villageGroundRecords.ContainsKey(WarlordRecordKey)
                && !_warlordLairSearched)
            {
                _warlordLairSearched = true;
                if (TryFindWarlordCamp(out int hx, out int hz))
                {
                    // A newly found camp starts at Free and not raised, so its posts are built
                    // later, when the player first comes near.
                    SetWarlordRecord(
                        IsekaiBosses.HuntStep.Free, hx, hz, false);
                    Debug.Log(
                        "IXDEZA_BOSS warlord camp=" + hx + "," + hz);
                }
            }
            ServiceWarlordStory();
            ServiceWarlordPresence();
            ServiceOtherBosses();
            NoteGuardianWake();
            PresentBossBar();
        }

        /// <summary>
        /// Moves the hunt forward through dialogue. Free becomes Accepted once the hero trial is
        /// far enough along, and Dead becomes Retained when the player reports to the king. Nothing
        /// happens in creative director mode or without a camp record.
        /// </summary>
        private void ServiceWarlordStory()
        {
            if (!_villageGroundRecords.ContainsKey(WarlordRecordKey)
                || _selectedGameplayMode
                    == WorldGameplayMode.CreativeDirector)
            {
                return;
            }
            IsekaiBosses.HuntStep step = WarlordStep;
            // Ready means the hero trial record exists, its step is at least 4 and the player is
            // judged a hero.
            bool ready = _villageGroundRecords.ContainsKey(HeroTrialRecordKey)
                && (int)HeroTrialStep >= 4
                && IsJudgedHero;
            // Quiet keeps dialogue from stacking. It requires no open dialogue, no queued
            // hero-trial dialogue, no summoning card or dialog, and no UI holding input.
            bool quiet = !IsDialogueOpen
                && _heroTrialPendingDialogue == null
                && _summoningCard == null && _summoningDialog == null
                && (_playerUi == null || !_playerUi.InputCaptured);
            if (step == IsekaiBosses.HuntStep.Free && ready && quiet)
            {
                // The step is written before the dialogue is queued, so the next call sees
                // Accepted and the quest is not offered twice.
                SetWarlordStep(IsekaiBosses.HuntStep.Accepted);
                QueueHeroTrialDialogue(
                    IsekaiBosses.CreateWarlordQuest());
                AnnounceSystem(
                    "Nhiệm vụ mới: Trại goblin đồi Thanh Vân.");
            }
            else if (step == IsekaiBosses.HuntStep.Dead && ready && quiet
                && IsNearKing())
            {
                // Reporting the kill needs the player near the king, as tested by IsNearKing.
                SetWarlordStep(IsekaiBosses.HuntStep.Retained);
                QueueHeroTrialDialogue(
                    IsekaiBosses.CreateWarlordReport());
                AnnounceSystem(
                    "Nhiệm vụ hoàn thành: Trại goblin đồi Thanh Vân.");
            }
        }

        /// <summary>
        /// Near the king means within 6 Flat units of the king figure and less than 4 apart in
        /// height. If the figure can't be found, being within 12 Flat units of the recorded
        /// summoning hall anchor counts instead, with no height check.
        /// </summary>
        private bool IsNearKing()
        {
            Vector3 at = controller.transform.position;
            if (TryFindOpeningFigurePosition(
                IsekaiSummoningContent.KingSpeaker, out Vector3 king))
            {
                return Flat(king - at) <= 6f
                    && Mathf.Abs(king.y - at.y) < 4f;
            }
            return TryGetRecordedSiteAnchor(
                    BuiltInWorldPackIds.FloatingIslandsDimension,
                    IsekaiStructureBlueprints.SummoningHallSite,
                    out Vector3 hall)
                && Flat(hall - at) <= 12f;
        }

        // The fight opens when you walk to the camp.
        private void ServiceWarlordPresence()
        {
            // Without a camp record there is nothing to fight, so any lingering fight is removed.
            if (!TryGetWarlordCamp(
                out Vector3 camp, out bool raised))
            {
                EndWarlordFight();
                return;
            }
            IsekaiBosses.HuntStep step = WarlordStep;
            Vector3 at = controller.transform.position;
            float dist = Flat(camp - at);
            if (_warlordFight != null)
            {
                // An existing fight is kept until the player is over 150 units away and the fight
                // is not engaged. Spawning needs 90 or less, so the gap between the two limits
                // stops a fight from being created and destroyed over and over near one edge.
                if (dist > 150f
                    && !_warlordFight.Engaged)
                {
                    EndWarlordFight();
                }
                return;
            }
            // No fight spawns once the warlord is Dead or past it, or while the player is more
            // than 90 units away.
            if (step >= IsekaiBosses.HuntStep.Dead
                || dist > 90f)
            {
                return;
            }
            // The lair height comes from the wildlife column sample. If that column isn't
            // available yet, spawning waits for a later call.
            IxdeZaWildlife.Column? sample = WildColumn(camp.x, camp.z);
            if (!sample.HasValue)
            {
                return;
            }
            Vector3 lair = new(
                camp.x,
                sample.Value.Ground,
                camp.z);
            // Posts are built only on the first spawn, and setting the raised bit stops later
            // spawns from rebuilding them. The step read above is passed through, so it is kept.
            if (!raised)
            {
                RaiseWarlordCamp(lair);
                SetWarlordRecord(
                    step,
                    Mathf.FloorToInt(camp.x), Mathf.FloorToInt(camp.z),
                    true);
            }
            // Example: world seed 1, which is also used when no world exists, gives fight seed
            // 1*17+31249 = 31266.
            int worldSeed = environment != null
                    && environment.world != null
                ? environment.world.seed : 1;
            // The fight spawns 0.2 above the sampled ground. Its player-position delegate returns
            // the origin once the controller is gone.
            _warlordFight = IxdeZaBossFight.Create(
                transform,
                _wildlife,
                IsekaiBosses.GoblinWarlord,
                lair + Vector3.up * 0.2f,
                worldSeed * 17 + 31249,
                () => controller != null
                    ? controller.transform.position : Vector3.zero,
                controller.transform);
            // Create can return null. No callbacks or campfire are set up then, and since
            // _warlordFight stays null, the next call tries again.
            if (_warlordFight == null)
            {
                return;
            }
            // These callbacks send the fight's gating, grounded checks, hits, announcements and
            // death back into this class. WarlordFell is where the hunt step moves.
            _warlordFight.MayFight = MayMonstersHunt;
            _warlordFight.PlayerGrounded = () =>
                controller == null || controller.isGrounded;
            _warlordFight.Struck = BossStrikesPlayer;
            _warlordFight.Announce = line =>
                AnnounceSystem(line, true);
            _warlordFight.Fallen = WarlordFell;
            // Skipped in batch, which never draws.
            if (!Application.isBatchMode && VfxSystem.Enabled)
            {
                // The campfire sits 3 units along -Z from the lair, and EndWarlordFight stops it.
                _warlordCampfire = VfxSystem.Shared.Play(
                    "hearth_fire",
                    lair + new Vector3(0f, 0.1f, -3f),
                    Quaternion.identity,
                    DropMergeRadius);
            }
            Debug.Log("IXDEZA_BOSS warlord at camp " + lair);
        }

        /// <summary>
        /// Can be called repeatedly: each part is null- or validity-checked, and both the fight
        /// field and the campfire handle are reset.
        /// </summary>
        private void EndWarlordFight()
        {
            if (_warlordFight != null)
            {
                // Unity destroys the object later in the frame. The field is cleared right away,
                // so nothing later in this call reaches the old fight.
                UnityEngine.Object.Destroy(_warlordFight.gameObject);
            }
            _warlordFight = null;
            // The campfire is stopped only while the VFX system still tracks it.
            if (_warlordCampfire.IsValid && VfxSystem.Enabled
                && VfxSystem.Shared.IsAlive(_warlordCampfire))
            {
                VfxSystem.Shared.Stop(_warlordCampfire);
            }
            _warlordCampfire = default;
        }

        private void WarlordFell()
        {
            // A kill during the accepted quest moves to Dead, which still needs a report to the
            // king before Retained. A kill in any other step goes straight to Retained, and only
            // the quest kill queues the slain dialogue.
            bool met = WarlordStep == IsekaiBosses.HuntStep.Accepted;
            SetWarlordStep(met
                ? IsekaiBosses.HuntStep.Dead
                : IsekaiBosses.HuntStep.Retained);
            AnnounceSystem(
                "Răng Gãy đã gục! Thủ lĩnh trại goblin đồi Thanh Vân bị hạ.");
            if (met)
            {
                QueueHeroTrialDialogue(
                    IsekaiBosses.CreateWarlordSlain());
            }
            NoteMusicCombat();
        }

        private bool BossStrikesPlayer(
            IsekaiBosses.Move move, int damage, Vector3 from)
        {
            // Returns true only when damage was actually dealt. Every false path returns before
            // the status message is touched.
            if (!MayMonstersHunt() || HasPendingCreativePublication
                || !_abilityAuthority.TryGetActor(
                    _actor, out AbilityActorRuntimeSnapshot current))
            {
                return false;
            }
            if (!TryTakePlayerBlow())
            {
                return false;
            }
            // The damage is applied against the revision from the snapshot read just above.
            if (!_abilityAuthority.TryApplyDirectDamage(
                    _actor,
                    current.AbilityState.Revision,
                    _activePack.CombatProfile.Health,
                    damage,
                    out AbilityActorRuntimeSnapshot updated,
                    out int dealt) || dealt <= 0)
            {
                return false;
            }
            // A null move stands for the shockwave and gets that label. Example: move X dealing 12
            // gives "X: mất 12 máu."
            string from2 = (move != null ? move.Name : "Sóng chấn động")
                + ": mất " + dealt + " máu.";
            _statusMessage = from2;
            if (move != null)
            {
                RollAfflictions(move.Causes);
            }
            // RollAfflictions may set its own status message. If it did, the blow text is put in
            // front so both show together.
            if (_statusMessage != from2)
            {
                _statusMessage = from2 + " " + _statusMessage;
            }
            Debug.Log("IXDEZA_BOSS_BLOW "
                + (move != null ? move.Kind.ToString() : "Shockwave")
                + " damage=" + dealt + " at=" + from);
            NoteMusicCombat();
            return true;
        }

        private bool TryFindWarlordCamp(out int bestX, out int bestZ)
        {
            // Looks for the flattest camp spot around the Thanh Vân village anchor, or around the
            // summoning hall anchor if the village has none. Candidates lie on rings of radius 80,
            // 95, 70 and 110, each with 16 headings starting from a bearing fixed by the world
            // seed, so the same world always picks the same spot.
            bestZ = bestX = 0;
            ContentKey highland =
                BuiltInWorldPackIds.FloatingIslandsDimension;
            if (!TryGetRecordedSiteAnchor(
                    highland, ThanhVanSite, out Vector3 anchor)
                && !TryGetRecordedSiteAnchor(
                    highland,
                    IsekaiStructureBlueprints.SummoningHallSite, out anchor))
            {
                return false;
            }
            // Example: world seed 1, also used without a world, seeds the generator with
            // 1*131+45141 = 45272.
            System.Random random = new(
                (environment != null && environment.world != null
                    ? environment.world.seed : 1) * 131 + 45141);
            float bearing = (float)(random.NextDouble() * Math.PI * 2d);
            float footprint = IsekaiBosses.GoblinWarlord.Arena;
            float waterLevel = environment != null
                ? environment.waterLevel : 0f;
            float span = float.MaxValue;
            float[] rings = { 80f, 95f, 70f, 110f };
            for (int ring = 0; ring < rings.Length; ring++)
            {
                float radius = rings[ring];
                // The 16 headings are 22.5 degrees apart, starting from the bearing.
                for (int step = 0; step < 16; step++)
                {
                    float heading = bearing
                        + step * Mathf.PI * 2f / 16f;
                    int tx = Mathf.FloorToInt(
                        anchor.x + Mathf.Cos(heading) * radius);
                    int tz = Mathf.FloorToInt(
                        anchor.z + Mathf.Sin(heading) * radius);
                    // Candidates within 48 of the world edge are skipped.
                    if (!IsInsideWorldBounds(tx, tz, 48))
                    {
                        continue;
                    }
                    // A candidate is dropped if it lies in the abyss, or if its centre or any of
                    // the four points at arena distance is near a kingdom settlement.
                    if (IsekaiAbyss.Weight(tx, tz) > 0f
                        || IsNearKingdomSettlement(
                            new Vector3(tx, 0f, tz))
                        || IsNearKingdomSettlement(
                            new Vector3(tx + footprint, 0f, tz))
                        || IsNearKingdomSettlement(
                            new Vector3(tx - footprint, 0f, tz))
                        || IsNearKingdomSettlement(
                            new Vector3(tx, 0f, tz + footprint))
                        || IsNearKingdomSettlement(
                            new Vector3(tx, 0f, tz - footprint)))
                    {
                        continue;
                    }
                    float centre = GeneratorGroundHeight(
                        tx + 0.5d, tz + 0.5d);
                    // The centre must have a generated height of at least the water level plus
                    // PickupRadius.
                    if (float.IsNaN(centre)
                        || centre < waterLevel + PickupRadius)
                    {
                        continue;
                    }
                    float low = centre;
                    float high = centre;
                    bool clear = true;
                    // Eight points at 45 degree steps on the arena circle must all be at least 1
                    // above water. The first failure stops sampling and rejects the candidate.
                    for (int point = 0; point < 8 && clear; point++)
                    {
                        float around = point * Mathf.PI / 4f;
                        float height = GeneratorGroundHeight(
                            tx + 0.5d + Mathf.Cos(around) * footprint,
                            tz + 0.5d + Mathf.Sin(around) * footprint);
                        if (float.IsNaN(height)
                            || height < waterLevel + 1f)
                        {
                            clear = false;
                            continue;
                        }
                        low = Mathf.Min(low, height);
                        high = Mathf.Max(high, height);
                    }
                    if (!clear)
                    {
                        continue;
                    }
                    // Flatness is the height range across the centre and the eight points. Only a
                    // strictly smaller range replaces the best, so ties keep the earlier
                    // candidate.
                    float cross = high - low;
                    if (cross < span)
                    {
                        span = cross;
                        bestX = tx;
                        bestZ = tz;
                    }
                }
                // After each full ring, the search stops if the best range is 3 or less. Example:
                // a best of 5 on the 80 ring moves on to 95, and a best of 2.5 there ends the
                // search. A later ring can only replace the winner with a flatter spot.
                if (span <= 3f)
                {
                    break;
                }
            }
            // True when any candidate passed every check.
            return span < float.MaxValue;
        }
        // Posts in a ring around the camp, with a gap facing the village and
        // a brazier cap on every fourth post.
        private void RaiseWarlordCamp(Vector3 centre)
        {
            // Nothing is built when the content registry or the log voxel is unavailable. A
            // missing brazier falls back to log caps.
            ContentHandle logHandle = default;
            if (_content == null
                || !_content.TryResolve(
                    BuiltInWorldPackIds.MapleLogVoxel, ref logHandle))
            {
                return;
            }
            VoxelValue log = new(logHandle);
            VoxelValue torch;
            ContentHandle brazier = default;
            torch = _content.TryResolve(
                    BuiltInWorldPackIds.BrazierVoxel, ref brazier)
                ? new VoxelValue(brazier) : log;
            // Fire points from the camp towards the village on the flat plane. Without a village
            // anchor, or when the two points nearly coincide, it stays world forward.
            Vector3 fire = Vector3.forward;
            if (TryGetRecordedSiteAnchor(
                BuiltInWorldPackIds.FloatingIslandsDimension,
                ThanhVanSite, out Vector3 village))
            {
                fire = village - centre;
                fire.y = 0f;
                if (fire.sqrMagnitude < 0.01f)
                {
                    fire = Vector3.forward;
                }
                fire.Normalize();
            }
            float extent = IsekaiBosses.GoblinWarlord.Arena;
            // The ground search starts at the floor of the centre height minus
            // KingdomTownPrepareFrameSeconds.
            int gy = Mathf.FloorToInt(
                centre.y - KingdomTownPrepareFrameSeconds);
            // One shared batch for the whole camp.
            List<VoxelWrite> writes = new();
            int posts = 0;
            const int ringPosts = 30;
            for (int post = 0; post < ringPosts; post++)
            {
                // The 30 posts sit 12 degrees apart on the arena circle.
                float heading = post * Mathf.PI * 2f / ringPosts;
                Vector3 outward = new(
                    Mathf.Cos(heading), 0f, Mathf.Sin(heading));
                // A dot above 0.93 means within about 21.6 degrees of the village direction. With
                // 12 degree spacing, that drops three or four posts and leaves the gap.
                if (Vector3.Dot(outward, fire) > 0.93f)
                {
                    continue;
                }
                int px = Mathf.FloorToInt(
                    centre.x + outward.x * extent);
                int pz = Mathf.FloorToInt(
                    centre.z + outward.z * extent);
                // Posts without ready stone ground below, or whose base cell is warded, are
                // skipped.
                if (TryFindStoneGround(
                        px, gy, pz, out int ground)
                    != StoneColumn.Ready)
                {
                    continue;
                }
                if (IsStructureWarded(
                    StructureWorldAddress(px, ground + 1, pz)))
                {
                    continue;
                }
                // Posts are 2 cells tall, or 3 when the index is a multiple of 3.
                int height = 2 + (post % 3 == 0 ? 1 : 0);
                for (int tier = 0; tier < height; tier++)
                {
                    EnsureStoneRingChunk(
                        px, ground + 1 + tier, pz);
                    VoxelAddress address = StructureWorldAddress(
                        px, ground + 1 + tier, pz);
                    // Stacking stops at the first cell that can't be read or isn't empty. A post
                    // cut short this way gets no cap, because only the planned top tier can take
                    // the brazier.
                    if (!VoxelCallers.TryRead(address, out VoxelValue seen)
                        || !seen.IsEmpty)
                    {
                        break;
                    }
                    bool capped = tier == height - 1;
                    writes.Add(new VoxelWrite(
                        address,
                        capped && post % 4 == 0 ? torch : log));
                }
                // The count includes every post that passed the ground and ward checks, even one
                // that ended up writing no cells.
                posts++;
            }
            // Writes go out in a single call, and only when at least one cell was queued.
            bool ok = writes.Count > 0
                && ApplyEnvironmentalWrites(writes, null);
            Debug.Log("IXDEZA_BOSS warlord camp raised posts="
                + posts + " cells=" + writes.Count + " ok=" + ok);
        }

        private void EnsureBossQuestSource()
        {
            // The stored delegate makes this register the boss quest source only once.
            if (_bossQuestSource != null)
            {
                return;
            }
            _bossQuestSource = BossQuests;
            AddQuestSource(_bossQuestSource);
        }
        private IEnumerable<IxdeZaQuestUiEntry> BossQuests()
        {
            IsekaiBosses.HuntStep step = WarlordStep;
            // The warlord quest is listed only when story quests apply, the hunt has left Free and
            // the hero trial record exists.
            if (!StoryQuestsApply
                || step == IsekaiBosses.HuntStep.Free
                || !_villageGroundRecords.ContainsKey(
                    HeroTrialRecordKey))
            {
                return Array.Empty<IxdeZaQuestUiEntry>();
            }
            IReadOnlyList<(string, bool)> raw =
                IsekaiBosses.WarlordQuestSteps(step);
            IxdeZaQuestStepUi[] steps =
                new IxdeZaQuestStepUi[raw.Count];
            for (int i = 0; i < raw.Count; i++)
            {
                steps[i] = new IxdeZaQuestStepUi(raw[i].Item1, raw[i].Item2);
            }
            // Retained and any higher step count as cleared.
            bool cleared = step >= IsekaiBosses.HuntStep.Retained;
            // Overwrites slot 0 of the shared scratch array and returns that same array on every
            // call. The location hint is empty once the quest is cleared or while in the floating
            // islands; otherwise it names the kingdom.
            _bossQuestScratch[0] = new IxdeZaQuestUiEntry(
                "isekai.boss.goblin_warlord",
                IxdeZaQuestKind.Bounty,
                "Trại goblin đồi Thanh Vân",
                "Một bầy goblin dựng trại trong đồi ngoài trấn Thanh Vân. "
                    + "Kẻ cầm đầu, Răng Gãy, phải bị hạ trước khi trấn bị "
                    + "cướp lần nữa.",
                steps,
                "Tuyến Anh hùng",
                cleared || ActiveDimension
                    == BuiltInWorldPackIds.FloatingIslandsDimension
                    ? string.Empty : "Ở Vương quốc Thượng Khung",
                IsekaiBosses.WarlordQuestRewards,
                cleared,
                null,
                null,
                true);
            return _bossQuestScratch;
        }
        private string DescribeBossStep()
        {
            // Another boss's description takes priority. Warlord text is given only in the
            // floating islands, with a hero trial record and non-null guidance. Accepted adds the
            // way to the camp. Dead adds the way to the king or, failing that, to the summoning
            // hall.
            string other = DescribeOtherBossStep();
            if (other != null)
            {
                return other;
            }
            if (ActiveDimension != BuiltInWorldPackIds.FloatingIslandsDimension
                || !_villageGroundRecords.ContainsKey(HeroTrialRecordKey))
            {
                return null;
            }
            IsekaiBosses.HuntStep step = WarlordStep;
            string guidance = IsekaiBosses.WarlordGuidance(step);
            if (guidance == null)
            {
                return null;
            }
            if (step == IsekaiBosses.HuntStep.Accepted
                && TryGetWarlordCamp(out Vector3 camp, out _))
            {
                return guidance + DescribeWayTo(camp);
            }
            if (step == IsekaiBosses.HuntStep.Dead)
            {
                if (TryFindOpeningFigurePosition(
                    IsekaiSummoningContent.KingSpeaker,
                    out Vector3 king))
                {
                    return guidance + DescribeWayTo(king);
                }
                if (TryGetRecordedSiteAnchor(
                    BuiltInWorldPackIds.FloatingIslandsDimension,
                    IsekaiStructureBlueprints.SummoningHallSite,
                    out Vector3 hall))
                {
                    return guidance + DescribeWayTo(hall);
                }
            }
            return guidance;
        }
        private void PresentBossBar()
        {
            if (_playerUi == null)
            {
                return;
            }
            IxdeZaBossFight shown = NearestBossFight();
            // The bar shows a fight that is engaged, or one that is dead with its body still
            // present. Otherwise it is hidden with null names and -1 shares.
            if (shown == null || shown.Animal == null
                || !shown.Engaged
                    && (shown.Now != IxdeZaBossFight.State.Dead
                        || shown.Animal.Root == null))
            {
                _playerUi.ShowBossBar(null, null, -1f, null, -1f, false, false);
                return;
            }
            IsekaiBosses.Boss boss = shown.Boss;
            // Phase marks are the starting points of each phase after the first, so 3 phases give
            // 2 marks. Max keeps the length at zero when there are no phases.
            float[] marks = new float[
                System.Math.Max(0, boss.Phases.Count - 1)];
            for (int i = 1; i < boss.Phases.Count; i++)
            {
                marks[i - 1] = boss.Phases[i].From;
            }
            IxdeZaWildlife.Animal animal = shown.Animal;
            // While staggered, the poise gauge shows the stagger share instead of the normal
            // share.
            float poise = animal.Poise.Staggered
                ? animal.Poise.StaggerShare : animal.Poise.Share;
            _playerUi.ShowBossBar(
                boss.Name, boss.Title, shown.HealthShare, marks, poise,
                animal.Poise.Staggered, boss.Phases[shown.Phase].Enraged);
        }

        public IsekaiBosses.HuntStep GuardianStep => RecordStep(GuardianRecordKey);
        public IsekaiBosses.HuntStep SlimeKingStep =>
            RecordStep(SlimeKingRecordKey);

        private IsekaiBosses.HuntStep RecordStep(ContentKey key)
        {
            // Uses the same encoding as the warlord record: the local index clamped to 0..3, or
            // Free when there is no record.
            return _villageGroundRecords.TryGetValue(
                key, out StructurePlacementSaveState record)
                ? (IsekaiBosses.HuntStep)Mathf.Clamp(
                    record.Anchor.LocalIndex, 0, 3)
                : IsekaiBosses.HuntStep.Free;
        }
        private void SetRecord(
            ContentKey key, IsekaiBosses.HuntStep step, int x, int z)
        {
            // Unlike the warlord record, chunk Y is always 0 here, so these records carry no
            // raised flag.
            _villageGroundRecords[key] = new StructurePlacementSaveState(
                key,
                new VoxelAddress(new ChunkCoord(x, 0, z), (int)step),
                false);
            Debug.Log("IXDEZA_BOSS record " + key + " step=" + step);
        }

        private bool TryGetRecordSpot(ContentKey key, out Vector3 spot)
        {
            spot = default;
            if (!_villageGroundRecords.TryGetValue(
                key, out StructurePlacementSaveState record))
            {
                return false;
            }
            spot = new Vector3(
                record.Anchor.Chunk.X + 0.5f, 0f, record.Anchor.Chunk.Z + 0.5f);
            return true;
        }

        private void SetRecordStep(
            ContentKey key, IsekaiBosses.HuntStep step)
        {
            // Keeps the stored column. Without a record, the spot stays at its default, so the new
            // record is stored at column 0,0.
            TryGetRecordSpot(key, out Vector3 spot);
            SetRecord(key, step, Mathf.FloorToInt(spot.x), Mathf.FloorToInt(spot.z));
        }

        private bool MayBossFight()
        {
            // Bosses may fight only outside creative director mode and outside travel, respawn,
            // summoning and dialogue holds. A combat profile and an ability authority must be
            // present, and the player's health must be readable and above zero.
            if (!IsReady || _selectedGameplayMode
                    == WorldGameplayMode.CreativeDirector
                || IsTravelArrivalHeld || IsRespawnPending
                || IsSummoningDialogOpen || IsDialogueOpen
                || _activePack?.CombatProfile == null
                || _abilityAuthority == null)
            {
                return false;
            }
            return _abilityAuthority.TryGetResourceValue(
                       _actor, _activePack.CombatProfile.Health, out int current)
                   && current > 0;
        }

        // One bar; a living fight outranks one that has fallen.
        private IxdeZaBossFight NearestBossFight()
        {
            // The choice goes by order, not distance. The first engaged fight in warlord,
            // guardian, slime king order wins; otherwise it is the last fallen one whose body
            // still exists, or null.
            IxdeZaBossFight dead = null;
            foreach (IxdeZaBossFight candidate in new[]
            {
                _warlordFight, _guardianFight, _slimeKingFight })
            {
                if (candidate == null || candidate.Animal == null)
                {
                    continue;
                }
                if (candidate.Engaged)
                {
                    return candidate;
                }
                if (candidate.Now == IxdeZaBossFight.State.Dead
                    && candidate.Animal.Root != null)
                {
                    dead = candidate;
                }
            }
            return dead;
        }

        private void EndOtherBossFights()
        {
            EndBossFight(ref _guardianFight);
            EndBossFight(ref _slimeKingFight);
            // Leaving the floating islands also resets the slime lair search, so a later visit
            // searches again.
            if (ActiveDimension != BuiltInWorldPackIds.FloatingIslandsDimension)
            {
                _slimeLairSearched = false;
            }
        }

        /// <summary>
        /// Taken by ref so the caller's field is cleared as well as the object destroyed.
        /// </summary>
        private static void EndBossFight(ref IxdeZaBossFight fight)
        {
            if (fight != null)
            {
                UnityEngine.Object.Destroy(fight.gameObject);
            }
            fight = null;
        }

        private void ServiceOtherBosses()
        {
            // The slime quest source is registered before either boss is serviced.
            EnsureSlimeQuestSource();
            ServiceGuardian();
            ServiceSlimeKing();
        }
    }
}
