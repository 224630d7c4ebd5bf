/*
 * Runs combat between the player, guards, townspeople and monsters, and opens the talk window with
 * a figure. Each figure gets one vitality record, created lazily by VitalityOf and cached in
 * _figureVitals; health queries, hits, guard logic and monster targeting all share it.
 * ServiceFigureCombat runs once per frame: it ticks every record, drops records whose figure is
 * gone, then drives each standing guard. Player swings and monster bites both go through
 * HurtFigure, which updates counters, grudges, messages and effects. Guard attacks wind up first
 * and resolve later, using two per-guard timestamps kept in _figureBlowReadyAt and
 * _figureBlowLandsAt.
 */
using System.Collections.Generic;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai.Runtime;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        // What a crop says about itself when you ask it.
        private string CropStageName(ContentKey crop, CropStage stage)
        {
            // The Moonberry crop gets its own wording at every stage, and every other crop shares
            // the second set of phrases.
            bool berry = crop == BuiltInWorldPackIds.MoonberryCrop;
            switch (stage)
            {
                case CropStage.S1: return berry ? "còn là cây con" : "mới gieo";
                case CropStage.S2: return berry ? "đang ra lá, chưa có quả" : "đang lên mạ";
                case CropStage.S3: return berry ? "đã có quả xanh" : "đang trổ bông";
                // The default branch covers the last stage and any stage past S3, so every value
                // yields a phrase.
                default: return berry ? "quả đã chín" : "đã chín";
            }
        }

        // ------------------------------------------------------------------
        // Fighting her people.
        // ------------------------------------------------------------------
        public int FigureBlowsTaken { get; private set; }
        /// <summary>
        /// Raised only when HurtFigure sees an outcome of Fainted, whether the player or a monster
        /// dealt the blow.
        /// </summary>
        public int FiguresFainted { get; private set; }

        /// <summary>
        /// Counts blows that connected, on the player or on a monster; misses and blows refused by
        /// the ability authority are not counted.
        /// </summary>
        public int GuardBlowsLanded { get; private set; }

        // One record of how much each figure can take, settled once from its placement.
        private IsekaiFigureCombat.Vitality VitalityOf(IxdeZaFigure figure)
        {
            // Figures with no placement get no record, so every caller treats them as out of
            // combat.
            if (figure == null || figure.Placement == null) return null;
            IsekaiFigureCombat.Vitality v;
            // The record is built once and kept, so health and grudge carry over between frames
            // and between calls.
            if (_figureVitals.TryGetValue(figure, out v)) return v;
            WorldFigurePlacement p = figure.Placement;
            // The stance depends on the placement's character, its name and whether its speaker is
            // valid; the starting health then depends on that stance.
            IsekaiFigureCombat.Stance stance = IsekaiFigureCombat.StanceOf(
                p.Character, p.Name, p.Speaker.IsValid);
            v = new IsekaiFigureCombat.Vitality(stance,
                IsekaiFigureCombat.HealthOf(stance, p.Character));
            _figureVitals[figure] = v;
            return v;
        }

        // Read-only view of a figure's health; nothing here writes it.
        public bool TryGetFigureHealth(IxdeZaFigure figure, out int health, out int maximum, out bool fainted)
        {
            // The first call for a figure creates and caches its record, so asking before any
            // fight already fixes its stance and maximum.
            IsekaiFigureCombat.Vitality v = VitalityOf(figure);
            health = v != null ? v.Health : 0;
            maximum = v != null ? v.Maximum : 0;
            fainted = v != null && v.Fainted;
            return v != null;
        }

        // People fight her only while she is playing and no dialogue is up.
        private bool MayPeopleFightPlayer()
        {
            // Creative mode, travel arrival, a pending respawn, an open dialog and a missing
            // controller each stop both guard aggression and guard blows.
            return IsReady
                && _selectedGameplayMode != WorldGameplayMode.Creative
                && !IsTravelArrivalHeld && !IsRespawnPending
                && !IsSummoningDialogOpen
                && !IsDialogueOpen
                && controller != null;
        }

        // One pass per frame, for the people only.
        private void ServiceFigureCombat()
        {
            // Spell bystanders are serviced first, before any vitality is ticked this frame.
            ServiceSpellBystanders();

            float dt = Time.deltaTime;

            // Destroyed figures are collected first and removed after the loop, because a
            // dictionary cannot change while it is being enumerated.
            _figureCombatGone.Clear();
            foreach (KeyValuePair<IxdeZaFigure, IsekaiFigureCombat.Vitality> entry in _figureVitals)
            {
                IxdeZaFigure figure = entry.Key;
                // Unity's overloaded null check also matches destroyed figures, so their records
                // and both blow timers are dropped.
                if (figure == null) { _figureCombatGone.Add(figure); continue; }
                // When Tick reports true, the figure says a line and the log records it as woken.
                if (entry.Value.Tick(dt))
                {
                    figure.Say("Ư... đầu tôi...", 3f);
                    Debug.Log("IXDEZA_FIGURE_COMBAT woke " + (figure.Placement?.Name));
                }
            }
            foreach (IxdeZaFigure figure in _figureCombatGone)
            {
                _figureVitals.Remove(figure);
                _figureBlowReadyAt.Remove(figure);
                _figureBlowLandsAt.Remove(figure);
            }

            // Only guards act on their own; other stances just take damage and recover through the
            // tick above.
            if (_figures.Count == 0) return;
            // This is checked once per frame and shared by all guards, so one open dialogue calms
            // every guard at once.
            bool playerLive = MayPeopleFightPlayer();
            Transform player = controller != null ? controller.transform : null;
            foreach (IxdeZaFigure guard in _figures)
            {
                if (guard == null || guard.Placement == null || guard.Fainted) continue;
                IsekaiFigureCombat.Vitality v = VitalityOf(guard);
                if (v == null || v.Stance != IsekaiFigureCombat.Stance.Guard) continue;
                ServiceGuard(guard, v, player, playerLive);
            }
        }

        // A guard's whole job: answer a grudge against the player, otherwise go for
        // the nearest monster.
        private void ServiceGuard(IxdeZaFigure guard,
            IsekaiFigureCombat.Vitality vitality, Transform player, bool mayFightPlayer)
        {
            Transform rival = null;
            IxdeZaWildlife.Animal rivalMonster = null;
            // A grudge wins over monsters, but only while the player may be fought.
            if (vitality.Grudge > 0f && mayFightPlayer && player != null)
            {
                Vector3 apart = player.position - guard.transform.position;
                // Example: a grudging guard 41 units away forgets the grudge here and drops back
                // to hunting monsters in the same call.
                if (Flat(apart) > 40f) vitality.Grudge = 0f; // did not follow
                else rival = player;
            }
            if (rival == null && _wildlife != null)
            {
                // Monsters are searched only within 16 units, and only when no player rival was
                // chosen.
                rivalMonster = NearestMonster(guard.transform.position, 16f);
                if (rivalMonster != null) rival = rivalMonster.Root;
            }

            // A new rival, or losing one, retargets the guard and cancels any blow still winding
            // up against the old rival.
            if (rival != guard.Foe)
            {
                // A line is spoken only when the guard goes from idle to fighting, not when it
                // switches from one rival to another.
                if (rival != null && guard.Foe == null)
                    guard.Say(rivalMonster == null ? IsekaiFigureCombat.GuardLine(_figureLineSeed++)
                        : IsekaiFigureCombat.GuardMonsterLine(_figureLineSeed++),
                        StationWorkLeash);
                guard.Fight(rival);
                _figureBlowLandsAt.Remove(guard);
            }
            if (rival == null) return;

            // A foe kept from an earlier frame may be a monster's root, so it is resolved back to
            // its animal here.
            if (rivalMonster == null && rival != player) rivalMonster = MonsterAt(rival);
            float now = Time.time;

            float landsAt;
            // A pending blow is resolved before any new swing starts, so a guard has at most one
            // blow in flight.
            if (_figureBlowLandsAt.TryGetValue(guard, out landsAt))
            {
                if (now < landsAt) return;
                _figureBlowLandsAt.Remove(guard);
                // The wind-up allows 2.6 units, more than the 2.1 needed to start a swing, so a
                // rival stepping back a little is still hit.
                if (guard.FoeDistance > 2.6f) return; // she stepped out of reach: a miss
                Vector3 from = guard.transform.position;
                // Whether a blow on the player counts as landed is decided by GuardStrikesPlayer,
                // which can still refuse it.
                if (rival == player) { if (GuardStrikesPlayer(guard)) GuardBlowsLanded++; }
                else if (rivalMonster != null && !rivalMonster.Dead)
                {
                    Vector3 swing = rivalMonster.Root.position - from;
                    // A guard deals 6 points to a monster, pushed along the line from the guard to
                    // the monster.
                    _wildlife.StrikeBy(rivalMonster, 6,
                        swing, guard.transform);
                    PlayBlowDealt(rivalMonster.Root.position + Vector3.up * 0.5f, rivalMonster.Dead);
                    GuardBlowsLanded++;
                    Debug.Log("IXDEZA_FIGURE_COMBAT guard_blow monster="
                        + rivalMonster.Species.Model + " dead=" + rivalMonster.Dead);
                }
                return;
            }

            // No swing starts until the rival is within 2.1 units.
            if (guard.FoeDistance > 2.1f) return;      // still closing the last short bit
            float readyAt;
            // Example: a swing started at t=10 lands at t=10.35 and the next can start no earlier
            // than t=11.3.
            if (_figureBlowReadyAt.TryGetValue(guard, out readyAt) && now < readyAt) return;
            _figureBlowReadyAt[guard] = now + 1.3f;
            _figureBlowLandsAt[guard] = now + 0.35f;
            // Only the animation starts now; the damage is applied when the timer set above runs
            // out.
            guard.Strike();
        }

        // One blow from a guard into the player, through the ability authority.
        private bool GuardStrikesPlayer(IxdeZaFigure guard)
        {
            // Every service the damage path needs is checked before TryTakePlayerBlow, so a blow
            // is only consumed when it can actually be applied.
            if (!MayPeopleFightPlayer() || HasPendingCreativePublication
                || _activePack?.CombatProfile == null
                || _abilityAuthority == null
                || !_abilityAuthority.TryGetActor(_actor, out AbilityActorRuntimeSnapshot actor)) return false;
            if (!TryTakePlayerBlow()) return false;
            int left;
            AbilityActorRuntimeSnapshot _;
            // 8 points are applied against the actor's current state revision; a failed apply or a
            // result that is not positive means no blow landed.
            if (!_abilityAuthority.TryApplyDirectDamage(_actor, actor.AbilityState.Revision,
                    _activePack.CombatProfile.Health, 8, out _, out left)
                || left <= 0) return false;
            string who = string.IsNullOrEmpty(guard.Placement?.Name) ? "Lính gác" : guard.Placement.Name;
            _statusMessage = who + " đánh bạn: mất " + left + " máu.";
            Debug.Log("IXDEZA_FIGURE_COMBAT guard_blow player damage="
                + left);
            // Only a blow that was applied marks the music as in combat.
            NoteMusicCombat();
            return true;
        }

        private IxdeZaWildlife.Animal NearestMonster(Vector3 at, float within)
        {
            if (_wildlife == null) return null;
            IxdeZaWildlife.Animal best = null;
            // The search starts at the limit, so a monster exactly 16 units away never qualifies;
            // only strictly nearer ones do.
            float bestGap = within;
            IReadOnlyList<IxdeZaWildlife.Animal> animals = _wildlife.Animals;
            for (int i = 0; i < animals.Count; i++)
            {
                IxdeZaWildlife.Animal candidate = animals[i];
                if (candidate == null || candidate.Dead || candidate.Root == null) continue;
                if (!candidate.Species.IsMonster) continue;
                float gap = Flat(candidate.Root.position - at);
                // Monsters more than 6 units above or below are ignored, so guards do not go after
                // ones on another level.
                if (gap < bestGap && Mathf.Abs(candidate.Root.position.y - at.y) < 6f)
                { bestGap = gap; best = candidate; }
            }
            return best;
        }

        /// <summary>
        /// A linear search over all animals, matching by root transform; it returns null when the
        /// transform belongs to no animal.
        /// </summary>
        private IxdeZaWildlife.Animal MonsterAt(Transform root)
        {
            if (_wildlife == null || root == null) return null;
            IReadOnlyList<IxdeZaWildlife.Animal> animals = _wildlife.Animals;
            for (int i = 0; i < animals.Count; i++)
                if (animals[i] != null && animals[i].Root == root) return animals[i];
            return null;
        }

        /// <summary>
        /// A linear search over the figure list, used to turn a monster's bitten body back into its
        /// figure.
        /// </summary>
        private IxdeZaFigure FigureOf(Transform body)
        {
            if (body == null) return null;
            foreach (IxdeZaFigure figure in _figures)
                if (figure != null && figure.transform == body) return figure;
            return null;
        }

        // The common part of every hit on a person. Returns what the blow meant.
        private IsekaiFigureCombat.Outcome HurtFigure(IxdeZaFigure figure, int points, Vector3 from, bool byPlayer)
        {
            IsekaiFigureCombat.Vitality vitality = VitalityOf(figure);
            // A figure with no record cannot be hurt; the caller gets Unhurt and nothing else
            // happens.
            if (vitality == null) return IsekaiFigureCombat.Outcome.Unhurt;
            string who = string.IsNullOrEmpty(figure.Placement.Name) ? "Người dân" : figure.Placement.Name;

            IsekaiFigureCombat.Outcome outcome = vitality.Take(points);
            // An Unhurt blow changes no counter, voice or effect, except that a guest struck by
            // the player protests and calls the guards.
            if (outcome == IsekaiFigureCombat.Outcome.Unhurt)
            {
                if (vitality.Stance == IsekaiFigureCombat.Stance.Guest && byPlayer)
                {
                    figure.Say(IsekaiFigureCombat.UntouchableLine(_figureLineSeed++), StationWorkLeash);
                    AlertGuards(figure.transform.position);
                }
                return outcome;
            }

            FigureBlowsTaken++;
            // A figure that is hurt closes any talk window open with it, whichever side dealt the
            // blow.
            if (figure == _talkFigure) CloseTalk();

            if (outcome == IsekaiFigureCombat.Outcome.Fainted)
            {
                FiguresFainted++;
                // The figure goes down for 40 seconds, and every animal that had it as a rival
                // lets it go.
                figure.Faint(40f);
                // Nothing she hit chases a fallen figure any further.
                if (_wildlife != null)
                    foreach (IxdeZaWildlife.Animal threat in _wildlife.Animals)
                        if (threat != null && threat.Rival == figure.transform) threat.Rival = null;
                figure.Say("...", 2f);
                if (byPlayer)
                    _statusMessage = who + " ngất đi. Một lúc nữa sẽ tỉnh lại.";
                Debug.Log("IXDEZA_FIGURE_COMBAT fainted " + who + " byPlayer=" + byPlayer);
            }
            else
            {
                figure.Flinch();
                // A guard struck by the player holds a grudge.
                if (vitality.Stance == IsekaiFigureCombat.Stance.Guard)
                {
                    // Only blows from the player set a guard's grudge; a guard bitten by a monster
                    // just speaks.
                    if (byPlayer) vitality.Grudge = WorldSettleTimeoutSeconds;
                    figure.Say(IsekaiFigureCombat.GuardLine(_figureLineSeed++),
                        StationWorkLeash);
                }
                else figure.Say(IsekaiFigureCombat.HurtLine(_figureLineSeed++), StationWorkLeash);
                if (byPlayer)
                    _statusMessage = "Đánh trúng " + who + " ("
                        + vitality.Health + "/" + vitality.Maximum + " máu).";
            }
            // Every blow from the player that hurts someone, fainting or not, also calls nearby
            // guards against her.
            if (byPlayer) AlertGuards(figure.transform.position);

            PlayBlowDealt(figure.transform.position + Vector3.up * 1f,
                outcome == IsekaiFigureCombat.Outcome.Fainted);
            return outcome;
        }

        // Every guard within reach of the trouble turns on her.
        private void AlertGuards(Vector3 at)
        {
            // Every guard that is standing, within 16 units of the trouble, gets the full grudge
            // time, even one that already had a grudge.
            foreach (IxdeZaFigure figure in _figures)
            {
                if (figure == null || figure.Fainted) continue;
                IsekaiFigureCombat.Vitality v = VitalityOf(figure);
                if (v == null || v.Stance != IsekaiFigureCombat.Stance.Guard) continue;
                if (Flat(figure.transform.position - at) > 16f) continue;
                v.Grudge = WorldSettleTimeoutSeconds;
            }
        }

        // The nearest figure along the ray, no further than the first solid block.
        private IxdeZaFigure AimFigure(Ray ray, float reach, float blocked)
        {
            // Keeps the hit nearest along the ray, so a figure standing behind another cannot be
            // struck.
            IxdeZaFigure best = null;
            float bestAlong = float.MaxValue;
            foreach (IxdeZaFigure figure in _figures)
            {
                // Indoor figures and disabled objects cannot be hit.
                if (figure == null || !figure.isActiveAndEnabled || figure.Indoors
                    || figure.Placement == null) continue;
                float along;
                if (!FigureRayDistance(figure, ray.origin, ray.direction, reach, out along)) continue;
                // The 0.2 slack lets a figure leaning against a wall still be hit when the block
                // is reported a little in front of it.
                if (along < bestAlong && along <= blocked + 0.2f)
                {
                    bestAlong = along;
                    best = figure;
                }
            }
            return best;
        }

        private static bool FigureRayDistance(IxdeZaFigure figure, Vector3 origin, Vector3 direction,
            float reach, out float along)
        {
            Vector3 feet = figure.transform.position;
            // A fainted figure counts as 0.5 units tall; a standing one is at least 1.2 units
            // tall, or its head height if that is higher.
            float head = figure.Fainted ? 0.5f : Mathf.Max(1.2f, figure.HeadTop);
            // The figure's mid-height point is projected onto the ray to get how far along it the
            // figure lies.
            along = Vector3.Dot(feet + Vector3.up * (head * 0.5f) - origin, direction);
            if (along <= 0.05f || along > reach) return false;
            Vector3 aimedAt = origin + direction * along;
            // The aimed point is tested against the nearest point on the figure's vertical axis,
            // so it works like a capsule 0.45 units wide.
            float height = Mathf.Clamp(aimedAt.y, feet.y, feet.y + head);
            return (aimedAt - new Vector3(feet.x, height, feet.z)).magnitude <= 0.45f;
        }

        // The player's swing at a person.
        public bool TryStrikeFigure(Ray ray)
        {
            // The wildlife strike timer is shared, so swinging at animals and at people uses the
            // same short cooldown.
            if (_figures.Count == 0 || !IsReady || Time.time < _wildlifeStrikeReadyAt
                || IsPlayerStunned) return false;
            if (_selectedPack != IxdeZaBuiltInPack.KingdomTwoCrowns || IsDialogueOpen) return false;

            float reach = 3.8f;
            // If the voxel ray hits nothing, blocked stays one unit past reach, so only reach
            // limits the swing.
            float blocked = reach + 1f;
            VoxelHitInfo hit = default(VoxelHitInfo);
            if (environment != null && environment.RayCast(
                    new Vector3d(ray.origin.x, ray.origin.y, ray.origin.z), ray.direction, ref hit,
                    reach, 3, ColliderTypes.OnlyVoxels, -1, false, false, default(IgnoreWaterOption)))
                blocked = hit.distance;

            IxdeZaFigure figure = AimFigure(ray, reach, blocked);
            if (figure == null) return false;

            int baseDamage;
            float seconds;
            // Damage comes from what the player holds, then the charge and a falling heavy swing
            // are applied to it.
            HeldBlow(out baseDamage, out seconds);
            float charge = SwingCharge;
            bool falling = controller != null && MeleeSwingRule.IsFalling(controller.isGrounded,
                controller.characterController != null ? controller.characterController.velocity.y : 0f,
                controller.isInWater, controller.isFlying);
            bool heavy = MeleeSwingRule.IsHeavy(charge, falling);
            int points = MeleeSwingRule.Damage(baseDamage, charge, heavy, false);
            _lastSwingAt = Time.time;
            _swingSeconds = seconds;
            // The swing timing is recorded even when the blow does nothing, so an Unhurt hit still
            // counts as a swing.
            _wildlifeStrikeReadyAt = Time.time + 0.12f;

            // Damage on a person goes through PlayerBlowOnPerson before it is applied; the call
            // returns true whatever the outcome.
            IsekaiFigureCombat.Outcome outcome = HurtFigure(figure,
                IsekaiFigureCombat.PlayerBlowOnPerson(points), ray.origin, true);
            Debug.Log("IXDEZA_FIGURE_COMBAT player_blow " + figure.Placement.Name
                + " points=" + points + " outcome=" + outcome);
            return true;
        }

        // A monster goes for the nearest person it can see, if nearer than the player.
        private Transform FindMonsterRival(IxdeZaWildlife.Animal animal)
        {
            if (animal == null || animal.Root == null || _figures.Count == 0) return null;
            Vector3 at = animal.Root.position;
            float sight = animal.Species.Sight;
            // When monsters may not hunt the player, the player's distance is set to the largest
            // float and sight alone limits the search.
            float playerGap = controller != null && MayMonstersHunt()
                ? Flat(controller.transform.position - at) : float.MaxValue;

            IxdeZaFigure best = null;
            // A figure must be at least one unit nearer than the player; example: player 6 units
            // away, sight 10, so only figures under 5 units qualify.
            float bestGap = Mathf.Min(sight, playerGap - 1f);
            foreach (IxdeZaFigure figure in _figures)
            {
                if (figure == null || figure.Fainted || figure.Indoors || figure.Placement == null) continue;
                IsekaiFigureCombat.Vitality v = VitalityOf(figure);
                // Guests are never chosen, only guards and other non-guest stances.
                if (v == null || v.Stance == IsekaiFigureCombat.Stance.Guest) continue;
                float gap = Flat(figure.transform.position - at);
                // Figures more than 5 units above or below are ignored.
                if (gap < bestGap && Mathf.Abs(figure.transform.position.y - at.y) < 5f)
                {
                    bestGap = gap;
                    best = figure;
                }
            }
            return best != null ? best.transform : null;
        }

        private bool MonsterBitesFigure(IsekaiWildlife.Species species, Transform body, Vector3 from)
        {
            IxdeZaFigure figure = FigureOf(body);
            if (figure == null || species == null) return false;
            // A bite passes false for byPlayer, so it never sets a grudge, alerts guards or
            // changes the status message.
            IsekaiFigureCombat.Outcome outcome = HurtFigure(figure, species.Bite, from, false);
            // Returning false on Unhurt tells the caller the bite had no effect.
            if (outcome == IsekaiFigureCombat.Outcome.Unhurt) return false;
            IsekaiFigureCombat.Vitality v = VitalityOf(figure);
            Debug.Log("IXDEZA_FIGURE_COMBAT monster_blow " + species.Name + " on "
                + figure.Placement.Name + " outcome=" + outcome
                + " health=" + (v != null ? v.Health : 0));
            return true;
        }

        // A monster's spell is presentation only.
        private void PresentMonsterSpell(IsekaiWildlife.Species species, Vector3 at, bool struck)
        {
            // Only sound and light are produced here; no figure or player takes damage.
            PlaySpellAudio(default(IxdeZaSpellSound.Element),
                struck ? IxdeZaSpellSound.Phase.Impact : IxdeZaSpellSound.Phase.Fizzle, at);
            if (struck) FlashSpellLight(IxdeZaSpellSound.Element.Arcane,
                at + Vector3.up * 0.6f, StockCameraRise);
        }

        private void ClearFigureCombat()
        {
            // Only the per-figure records and both timers are reset; the public counters keep
            // their totals.
            _figureVitals.Clear();
            _figureBlowReadyAt.Clear();
            _figureBlowLandsAt.Clear();
        }

        // Talking to a figure.
        public bool IsTalkOpen { get { return _talkBox != null; } }
        public IxdeZaFigure TalkFigure { get { return _talkFigure; } }
        public string TalkLine { get { return _talkView != null ? _talkView.Line : null; } }

        // The figure under the crosshair, no further than the block it rests on.
        private IxdeZaFigure FindTalkTarget()
        {
            // Without a camera, a controller or any figures, nobody can be targeted.
            if (_figures.Count == 0 || controller == null || environment == null
                || environment.cameraMain == null) return null;
            if (IsDialogueOpen || _summoningDialog != null || _sleeping) return null;

            Transform view = environment.cameraMain.transform;
            Vector3 origin = view.position;
            Vector3 direction = view.forward;
            float world = float.MaxValue;
            VoxelHitInfo hit = controller.crosshairHitInfo;
            // The crosshair's block hit caps the distance, so a figure behind a wall cannot be
            // talked to.
            if (hit.chunk != null) world = hit.distance;

            IxdeZaFigure best = null;
            float bestAlong = float.MaxValue;
            foreach (IxdeZaFigure figure in _figures)
            {
                if (figure == null || !figure.isActiveAndEnabled || figure.Sleeping
                    || figure.Indoors || figure.Placement == null) continue;

                Vector3 feet = figure.transform.position;
                float head = Mathf.Max(OpeningWalkSeconds, figure.HeadTop);
                Vector3 apart = feet - origin;
                // A cheap squared-distance check drops distant figures before the projection work.
                if (apart.sqrMagnitude > (TalkReach + 2f) * (TalkReach + 2f)) continue;

                // The aim point sits at 60 percent of the figure's height, higher than in the
                // combat check.
                float along = Vector3.Dot(apart + Vector3.up * (head * 0.6f), direction);
                // Figures are accepted up to 0.3 units past the block hit, so one standing right
                // at a block stays reachable.
                if (along <= 0.2f || along > TalkReach || along > world + 0.3f) continue;
                Vector3 aimedAt = origin + direction * along;
                float height = Mathf.Clamp(aimedAt.y, feet.y, feet.y + head);
                Vector3 closest = new Vector3(feet.x, height, feet.z);
                // As in FigureRayDistance, the aimed point must lie within TalkAimRadius of the
                // figure's vertical axis.
                if ((aimedAt - closest).magnitude > TalkAimRadius) continue;
                if (along >= bestAlong) continue;

                bestAlong = along;
                best = figure;
            }
            return best;
        }

        // The prompt half of talking to a figure: a target snapshot, or null when there
        // is nobody to talk to.
        private IxdeZaTargetUiSnapshot? CaptureFigureTalkTargetSnapshot()
        {
            // The target is cleared first, so a stale figure never stays targeted when the checks
            // below return early.
            _talkTarget = null;
            if (_selectedPack != IxdeZaBuiltInPack.KingdomTwoCrowns || !IsReady
                || IsTalkOpen) return null;

            _talkTarget = FindTalkTarget();
            if (_talkTarget == null) return null;

            // The door target is cleared so the talk prompt takes the place of the door one.
            _doorInteractionTarget = default;
            return new IxdeZaTargetUiSnapshot(
                BuiltInLocalizationKeys.HudTarget, BuiltInLocalizationKeys.ActionInteract,
                true, IxdeZaTargetPrimaryActionKind.Interact,
                CachedTalkTargetName(_talkTarget), "Nói chuyện");
        }

        // The figure's name with its title badged after it; kept while the same figure stays targeted.
        private static string TalkTargetName(IxdeZaFigure figure)
        {
            IsekaiFigureTalk.Profile p = IsekaiFigureTalk.For(figure.Placement);
            // A figure with no name shows its title; name and title then match, so no badge is
            // added.
            string name = string.IsNullOrEmpty(figure.Placement.Name) ? p.Title : figure.Placement.Name;
            // Example: a figure with a name and a different title is shown as "name · title".
            return name == p.Title ? name : name + " · " + p.Title;
        }

        private string CachedTalkTargetName(IxdeZaFigure figure)
        {
            // The name is rebuilt only when the targeted figure changes, so holding the crosshair
            // on one figure builds no new string each frame.
            if (figure != _talkNameFigure)
            {
                _talkNameFigure = figure;
                _talkName = TalkTargetName(figure);
            }
            return _talkName;
        }

        private bool TryTalkToTargetFigure()
        {
            IxdeZaFigure target = _talkTarget;
            if (target == null || IsTalkOpen) return false;
            // An opening chore conversation, if one applies, replaces the normal talk window.
            if (TryOpenOpeningChoreTalk(target)) return true;
            OpenTalk(target);
            // The result shows whether the window really opened, since OpenTalk can refuse.
            return IsTalkOpen;
        }

        public bool OpenTalk(IxdeZaFigure figure)
        {
            // Only one conversation at a time: an open talk box, dialogue or summoning dialog
            // blocks a new one.
            if (figure == null || figure.Placement == null || _talkBox != null
                || IsDialogueOpen || _summoningDialog != null) return false;

            _talkFigure = figure;
            _talkProfile = IsekaiFigureTalk.For(figure.Placement);
            // Random.Range on integers leaves out the upper bound, so the turn runs from zero to
            // one below StructureClearanceMaxRise.
            _talkTurn = UnityEngine.Random.Range(0, StructureClearanceMaxRise);
            _talkTarget = null;
            HideTalkHint();

            string who = string.IsNullOrEmpty(figure.Placement.Name) ? _talkProfile.Title : figure.Placement.Name;
            _talkView = CreateConversationView("IxdeZa Talk Window", out _talkBox);
            _talkView.SkipVisible = false;
            // Cancelling the window goes through CloseTalk, the same path used when the figure is
            // hurt.
            _talkView.CancelRequested += CloseTalk;
            _talkView.SetSpeaker(who, _talkProfile.Title);
            _talkView.ShowLine(IsekaiFigureTalk.Opening(figure.Placement, _talkProfile, _talkTurn));
            SetTalkChoices();
            // The opening frame is stored so code elsewhere can tell that the window opened this
            // frame.
            _talkOpenedFrame = Time.frameCount;
            // The figure is marked as talking while the window is open.
            figure.Talking = true;
            Debug.Log("IXDEZA_TALK opened name=" + who + " work=" + _talkProfile.Title
                + " service=" + _talkProfile.Service);
            return true;
        }

    }
}
