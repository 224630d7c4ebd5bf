/*
 * Runs one boss encounter by steering a body that the wildlife system spawned. Create spawns the
 * body, marks it driven and attaches this component. From then on Update runs a per-frame state
 * machine: Asleep, Waking, Fighting, Returning (which leads back to Asleep), or Dead. While
 * fighting, the brain picks a move. StartMove and AimMove lay ground decals, ServiceMove re-aims
 * them during the first half of the windup, Land resolves damage through the Struck callback, and
 * a recovery period then frees the boss for its next pick. Health thresholds call EnterPhase,
 * which can resize the body, spawn a band, raise pylons that ward the body until PylonBroken
 * clears them, and start an enrage aura; GoHome and OnDestroy release the band, and the ward is
 * lowered on death, return or destruction.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace IxdeZa.Bootstrap
{
    using global::IxdeZa.Packs.Isekai.Runtime;
    using global::IxdeZa.Vfx;

    using Bosses = global::IxdeZa.Packs.Isekai.Runtime.IsekaiBosses;

    /// <summary>
    /// One overworld boss fight: wake, telegraphed moves, hits, called-in bands, phases,
    /// and its fall.
    /// </summary>
    /// <remarks>
    /// The animal is the body; the fight drives it beside the wildlife system. The brain
    /// that picks the moves lives in
    /// <see cref="global::IxdeZa.Packs.Isekai.Runtime.IsekaiBosses"/>.
    ///
    /// Telegraphs are real objects: warning decals on the ground that follow the move's aim
    /// until the boss commits.
    /// </remarks>
    public sealed class IxdeZaBossFight : MonoBehaviour
    {
        /// <summary>
        /// Wildlife system that owns the body; if it is null, Update destroys this component.
        /// </summary>
        private IxdeZaWildlife _wild;
        private Bosses.Boss _boss;
        /// <summary>
        /// Chooses moves and is told about each one used; reset when the boss settles back at its
        /// lair.
        /// </summary>
        private Bosses.Brain _brain;
        /// <summary>
        /// Spawn point; aggro and leash distances are measured from the player to here, not from
        /// the body.
        /// </summary>
        private Vector3 _lair;
        /// <summary>
        /// Supplies the player's position each frame; when null, this object's own position stands
        /// in.
        /// </summary>
        private Func<Vector3> _player;
        /// <summary>
        /// Transform the walker hunts while closing in.
        /// </summary>
        private Transform _quarry;
        /// <summary>
        /// The committed move, or null when the boss is free to pick another.
        /// </summary>
        private Bosses.Move _move;
        /// <summary>
        /// Seconds since the move started; windup end, hold, charge time and recovery are all
        /// measured against it.
        /// </summary>
        private float _moveClock;
        /// <summary>
        /// False during the windup; set the frame the windup ends, so Land runs once per move.
        /// </summary>
        private bool _landed;
        /// <summary>
        /// Where the move resolves: the body's position for swipes and fissures, the decal centre
        /// for impacts and leaps.
        /// </summary>
        private Vector3 _aim;
        private Vector3 _chargeFrom;
        private Vector3 _chargeTo;
        /// <summary>
        /// Limits a charge to one hit.
        /// </summary>
        private bool _chargeHit;
        private bool _shock;
        private float _shockClock;
        private Vector3 _shockAt;
        /// <summary>
        /// Also primed when the impact itself already covered the player, so the ring does not hit
        /// a second time.
        /// </summary>
        private bool _shockHit;
        /// <summary>
        /// Highest phase entered so far; compared with the phase for current health so each phase
        /// is entered once, and reset to 0 at the lair.
        /// </summary>
        private int _phaseEntered;
        /// <summary>
        /// Seconds the player has stayed beyond the leash in a row; past 2 the boss goes home.
        /// </summary>
        private float _leashClock;
        private VfxHandle _rage;
        private float _healClock;
        private VfxHandle _shell;
        /// <summary>
        /// Last WardTurned count seen; a change means the shield turned another blow.
        /// </summary>
        private int _wardTurnedSeen;
        private Vector3 _leapFrom;
        private Vector3 _leapTo;
        private bool _leapAirborne;
        /// <summary>
        /// Kept for pylon placement and passed to the brain.
        /// </summary>
        private int _seed;

        /// <summary>
        /// Ring growth in units per second from a 0.6 start; a range of 12 is passed after (12 -
        /// 0.6) / 10 = 1.14 s.
        /// </summary>
        private const float ShockSpeed = 10f;
        /// <summary>
        /// Walker speed during a charge; it also sets the charge's length through ChargeSeconds.
        /// </summary>
        private const float ChargeSpeed = 13f;
        /// <summary>
        /// Fraction of the windup spent crouched before liftoff; the flight fills the remaining
        /// 0.65, so it lands exactly when the windup ends.
        /// </summary>
        private const float LeapCrouch = 0.35f;
        private const float LeapPeak = 6f;
        /// <summary>
        /// Height used for line-of-sight checks, and also the offset of the first charge decal.
        /// </summary>
        private const float BossEyeHeight = 1.5f;

        /// <summary>The boss being fought.</summary>
        public Bosses.Boss Boss => _boss;

        /// <summary>The body the fight drives.</summary>
        public IxdeZaWildlife.Animal Animal { get; private set; }

        /// <summary>Overworld states.</summary>
        public enum State {
            Asleep,
            Waking,
            Fighting,
            Returning,
            Dead
        }

        /// <summary>
        /// Starts at Asleep, the enum's default value.
        /// </summary>
        public State Now { get; private set; }
        /// <summary>
        /// Index into the boss's phase list; 0 is the opening phase.
        /// </summary>
        public int Phase { get; private set; }

        public Vector3 Lair => _lair;

        /// <summary>True while it wakes or fights.</summary>
        public bool Engaged => Now == State.Waking || Now == State.Fighting;

        /// <summary>
        /// Health as a 0..1 share of MaxHealth; for example 45 of 60 gives 0.75. It drives the
        /// phase thresholds and is 0 when there is no body.
        /// </summary>
        public float HealthShare {
            get {
                if (Animal == null) return 0f;
                return Mathf.Clamp01((float)Animal.Health / MaxHealth);
            }
        }

        /// <summary>
        /// Three points per species hit, with at least one hit; for example Hits 20 gives 60, and
        /// Hits 0 gives 3.
        /// </summary>
        public int MaxHealth => Math.Max(1, _boss.Species.Hits) * 3;

        /// <summary>True when the boss may fight.</summary>
        public Func<bool> MayFight { get; set; }

        /// <summary>Shockwaves work only on ground.</summary>
        public Func<bool> PlayerGrounded { get; set; }

        /// <summary>
        /// Resolves a hit on the player; true when it hurt.
        /// </summary>
        public Func<Bosses.Move, int, Vector3, bool> Struck { get; set; }

        /// <summary>
        /// Announce carries player-facing lines, Fallen fires once when the body dies, and Quake
        /// receives a shake strength.
        /// </summary>
        public Action<string> Announce { get; set; }
        public Action Fallen { get; set; }
        public Action<float> Quake { get; set; }

        /// <summary>Ground height at a column, or null.</summary>
        public Func<float, float, float?> GroundAt { get; set; }

        /// <summary>
        /// Raises this phase's pylons around the lair. Returns where it placed them; empty
        /// means no shield and the boss fights on without one.
        /// </summary>
        public Func<Bosses.Phase, Vector3, (float x, float z)[], List<Vector3>> RaiseWard { get; set; }

        /// <summary>Removes the given pylons.</summary>
        public Action<IReadOnlyList<Vector3>> ClearWard { get; set; }

        /// <summary>Spawns a boss. Null when its body cannot be spawned.</summary>
        public static IxdeZaBossFight Create(Transform parent, IxdeZaWildlife wild, Bosses.Boss boss,
            Vector3 lair, int seed, Func<Vector3> player, Transform quarry)
        {
            // A missing wildlife system or boss yields no fight object at all.
            if (wild == null || boss == null) return null;
            // A boss may spawn in a stand-in body with its own species key and scale.
            (string species, float scale)? stand = Bosses.StandIn(boss);
            IxdeZaWildlife.Animal made = stand.HasValue
                ? wild.Spawn(boss.Species, lair, stand.Value.species, stand.Value.scale)
                : wild.Spawn(boss.Species, lair);
            // If the body fails to spawn, no GameObject is created.
            if (made == null) return null;
            var go = new GameObject("IxdeZa Boss " + boss.Name);
            go.transform.SetParent(parent, false);
            var fight = go.AddComponent<IxdeZaBossFight>();
            fight._wild = wild;
            fight._boss = boss;
            fight._lair = lair;
            fight._player = player;
            fight._quarry = quarry;
            fight._brain = new Bosses.Brain(boss, seed);
            fight._seed = seed;
            // Driven: the fight moves the body.
            made.Driven = true;
            fight.Animal = made;
            // The sleeping boss idles from its first frame.
            wild.PlayClip(made, "idle", 0f, 0f);
            return fight;
        }

        /// <summary>
        /// Stops every effect the fight owns, then returns still-living band members and the body
        /// to the wildlife system; dead ones are left to it.
        /// </summary>
        private void OnDestroy()
        {
            ClearWarnings();
            StopRage();
            LowerWard();
            if (_wild != null)
            {
                foreach (IxdeZaWildlife.Animal band in _band)
                    if (band != null && !band.Dead) _wild.Release(band);
                if (Animal != null && !Animal.Dead) _wild.Release(Animal);
            }
        }

        private void Update()
        {
            // Once the body or its system is gone, the fight removes itself.
            if (_wild == null || Animal == null || Animal.Root == null)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            // Frame time is capped so that a hitch does not jump the clocks; a 0.5 s stall counts
            // as 0.1 s.
            float dt = Mathf.Min(Time.deltaTime, 0.1f);
            // Serviced before the death check, so a ring already in flight keeps expanding and can
            // still hit after the boss falls.
            ServiceShockwave(dt);
            if (Now == State.Dead) return;
            // First frame of death: effects, ward and leap are cleared and Fallen fires. Later
            // frames return early on State.Dead, so this block runs only once.
            if (Animal.Dead)
            {
                Now = State.Dead;
                ClearWarnings();
                StopRage();
                LowerWard();
                EndLeap();
                _move = null;
                UnityEngine.Debug.Log("IXDEZA_BOSS fallen " + _boss.Key);
                Fallen?.Invoke();
                return;
            }
            Vector3 player = _player != null ? _player() : transform.position;
            Vector3 pos = Animal.Root.position;
            Vector3 toPlayer = player - pos; toPlayer.y = 0f;
            Vector3 fromLair = player - _lair; fromLair.y = 0f;
            // A null MayFight means fighting is always allowed.
            bool may = MayFight == null || MayFight();

            // Aura and ward shell track the root every frame.
            if (_rage.IsValid && global::IxdeZa.Vfx.VfxSystem.Enabled)
                global::IxdeZa.Vfx.VfxSystem.Shared.SetPose(_rage, pos + Vector3.up * 1.4f, Quaternion.identity);
            if (_shell.IsValid && global::IxdeZa.Vfx.VfxSystem.Enabled)
                global::IxdeZa.Vfx.VfxSystem.Shared.SetPose(_shell, pos + Vector3.up * 0.2f, Quaternion.identity);
            // The notice is rate-limited to one every 6 s, but the seen count is updated on every
            // change, so muted blocks do not queue up later notices.
            if (Animal.Warded && Animal.WardTurned != _wardTurnedSeen)
            {
                _wardTurnedSeen = Animal.WardTurned;
                if (Time.time - _wardNoticeAt > 6f)
                {
                    _wardNoticeAt = Time.time;
                    Announce?.Invoke("Khiên pha lê chặn đòn! Còn " + _pylons.Count + " trụ Vực tinh: đập vỡ chúng trước.");
                }
            }

            switch (Now)
            {
                case State.Asleep:
                    // Asleep bodies still have walkers: stop it if it tried.
                    Animal.Walker?.Halt();
                    _wild.PlayClip(Animal, "idle", 0f, 0.3f);
                    // Waking needs permission, the player within Aggro of the lair on the ground
                    // plane, and less than 8 units of height difference from the body.
                    if (may && fromLair.magnitude <= _boss.Aggro && Mathf.Abs(player.y - pos.y) < 8f)
                        Wake(toPlayer);
                    break;
                // Turns toward the player for the 1.8 s roar, then fights. Setting the clock to -1
                // means Fight does not replay the roar.
                case State.Waking:
                    Face(toPlayer, dt, 6f);
                    if ((_roarClock -= dt) <= 0f)
                    {
                        _roarClock = -1f;
                        Now = State.Fighting;
                    }
                    break;
                case State.Fighting:
                    // Only a continuous stretch beyond the leash counts; stepping back inside
                    // resets the clock.
                    if (fromLair.magnitude > _boss.Leash) _leashClock += dt; else _leashClock = 0f;
                    if (_leashClock > 2f) { GoHome(may); break; }
                    // Any move in progress is dropped so the boss does not strike while fighting
                    // is forbidden.
                    if (!may)
                    {
                        // Not allowed to fight: stand still and watch the player.
                        if (_move != null) CancelMove();
                        Animal.Walker?.StopHunt();
                        Animal.Walker?.Halt();
                        Face(toPlayer, dt, 3f);
                        _wild.PlayClip(Animal, "idle", 0f, 0.3f);
                        break;
                    }
                    Fight(player, pos, toPlayer, dt);
                    break;
                case State.Returning:
                    // May re-wake straight away at the lair if the player is still in range.
                    ServiceReturn(pos, dt, may, fromLair);
                    break;
            }
        }

        // ------------------------------------------------------------------ overworld states

        private void Wake(Vector3 toPlayer)
        {
            // Rate 100 with a dt of 1 clamps the turn factor to 1, so the boss snaps to face the
            // player instantly.
            Now = State.Waking;
            _roarClock = 1.8f;
            Face(toPlayer, 1f, 100f);
            IxdeZaWildlife.ReplayClip(Animal, "roar");
            PlayAt("boss_roar", Animal.Root.position + Vector3.up * 2.2f, 1f, null);
            Announce?.Invoke(_boss.Name + " thức giấc! " + _boss.Title);
            UnityEngine.Debug.Log("IXDEZA_BOSS wake " + _boss.Key);
        }

        /// <summary>
        /// The may flag is passed in as playerStillHere, so the homecoming line is only announced
        /// while fighting is still allowed.
        /// </summary>
        private void GoHome(bool playerStillHere)
        {
            Now = State.Returning;
            CancelMove();
            StopRage();
            LowerWard();
            // Restores full size after a split-off phase.
            SetSize(1f);
            _leashClock = 0f;
            Animal.Walker?.StopHunt();
            Animal.Walker?.Go(_lair, _boss.Species.Speed);
            foreach (IxdeZaWildlife.Animal band in _band)
                if (band != null && !band.Dead) _wild.Release(band);
            // Band members are released and forgotten, so the next fight's phases call in fresh
            // ones.
            _band.Clear();
            // Only announce it while the fight was still allowed.
            if (playerStillHere)
                Announce?.Invoke(_boss.Name + " quay về trại và hồi lại sức. Trận đấu bắt đầu lại.");
            UnityEngine.Debug.Log("IXDEZA_BOSS home " + _boss.Key);
        }

        /// <summary>
        /// Heals every 0.25 s by a twelfth of MaxHealth, at least 1; with 60 max that is 5 per
        /// tick, 20 per second. Once within 2 units of the lair, or once the walker stops, it heals
        /// fully, resets phase and brain, and sleeps.
        /// </summary>
        private void ServiceReturn(Vector3 pos, float dt, bool may, Vector3 fromLair)
        {
            Vector3 homeWeight = _lair - pos; homeWeight.y = 0f;
            if ((_healClock -= dt) <= 0f)
            {
                _healClock = 0.25f;
                Animal.Health = Math.Min(MaxHealth, Animal.Health + Math.Max(1, MaxHealth / 12));
            }
            float measured = Animal.Walker != null ? Animal.Walker.Measured : 0f;
            _wild.PlayClip(Animal, measured > 0.15f ? "walk" : "idle",
                measured > 0.15f ? 1f : 0f, 0.2f);
            // Keeps returning only while it is still far away and still walking, so a walker that
            // stalls away from the lair still resets the fight there.
            if (homeWeight.magnitude >= 2f && Animal.Walker != null && Animal.Walker.Going) return;
            Animal.Health = MaxHealth;
            Phase = 0;
            _phaseEntered = 0;
            _brain.Reset();
            Now = State.Asleep;
            // If the player waits at the lair, the boss wakes again on the same frame.
            if (may && fromLair.magnitude <= _boss.Aggro)
                Wake((_player != null ? _player() : transform.position) - pos);
        }

        // ------------------------------------------------------------------ the fight

        private void Fight(Vector3 player, Vector3 pos, Vector3 flat, float dt)
        {
            // Order of precedence: stagger, roar, active move, pending phase, new move, then
            // movement.
            IxdeZaVoxelWalker walker = Animal.Walker;

            // A staggered boss telegraphs nothing and threatens nothing: the stun is the player's
            // window.
            if (Animal.Poise.Staggered)
            {
                // Cancelling also clears the decals, so nothing threatens during the stun.
                if (_move != null) CancelMove();
                walker?.Halt();
                walker?.StopHunt();
                _wild.PlayClip(Animal, "hurt", 0f, 0.1f);
                return;
            }

            // The roar plays out before anything else.
            if (_roarClock > 0f)
            {
                // Only EnterPhase sets this clock positive here; the wake roar is used up in the
                // Waking state.
                Face(flat, dt, 4f);
                if ((_roarClock -= dt) <= 0f) _roarClock = -1f;
                return;
            }

            if (_move != null) { ServiceMove(player, pos, flat, dt); return; }

            // One phase is entered at a time. A health drop across two thresholds enters the
            // second one only after the first phase's roar ends.
            if (Bosses.PhaseAt(_boss, HealthShare) > _phaseEntered)
            {
                EnterPhase(_phaseEntered + 1);
                return;
            }

            float distance = flat.magnitude;
            // Given the time, distance and phase; null means no move is ready.
            Bosses.Move pick = _brain.Pick(Time.time, distance, Phase);
            // Leaps and charges may start without line of sight; every other move needs an
            // unblocked view of the player.
            if (pick != null && (pick.Kind == Bosses.MoveKind.Leap
                || pick.Kind == Bosses.MoveKind.Charge
                || !_wild.BlockedBetween(pos, player, BossEyeHeight)))
            {
                StartMove(pick, player, pos, flat);
                return;
            }

            // Close in, or hold and turn, at the phase's pace.
            float pace = _boss.Species.Speed * _boss.Phases[Phase].SpeedScale;
            if (walker != null)
            {
                // Beyond 2.2 units it hunts the quarry, issuing Hunt again only when the walker's
                // target differs; closer than that it stops and turns in place.
                if (distance > 2.2f)
                {
                    if (walker.target != _quarry && _quarry != null) walker.Hunt(_quarry, pace);
                    walker.Pace = pace;
                }
                else
                {
                    walker.StopHunt();
                    walker.Halt();
                    Face(flat, dt, 6f);
                }
            }
            // The hurt clip overrides the movement clips, but the walker keeps moving.
            if (Animal.HurtClock > 0f)
            {
                _wild.PlayClip(Animal, "hurt", 0f, 0.05f);
                return;
            }
            float measured = walker != null ? walker.Measured : 0f;
            // Runs above 60 % of species speed; with speed 5, that is anything above 3.
            if (measured > 0.15f)
                _wild.PlayClip(Animal, measured > _boss.Species.Speed * 0.6f ? "run" : "walk",
                    measured > _boss.Species.Speed * 0.6f ? 2.5f : 1f, 0.2f);
            else
                _wild.PlayClip(Animal, "idle", 0f, 0.3f);
        }

        /// <summary>Enters a phase: roar, split-off, called band, ward and enrage.</summary>
        private void EnterPhase(int phase)
        {
            // Phase and _phaseEntered move together here; only the return home sets them back.
            Phase = phase;
            _phaseEntered = phase;
            Bosses.Phase level = _boss.Phases[phase];
            Animal.Walker?.StopHunt();
            Animal.Walker?.Halt();
            // Fight waits out this roar before doing anything else.
            _roarClock = 1.8f;
            IxdeZaWildlife.ReplayClip(Animal, "roar");
            Vector3 at = Animal.Root.position;
            PlayAt("boss_roar", at + Vector3.up * 2.2f, 1.2f, null);
            if (!string.IsNullOrEmpty(level.Announce)) Announce?.Invoke(level.Announce);
            Quake?.Invoke(0.4f);
            // A split-off phase resizes the body and calls its band around the body itself;
            // otherwise the band appears around the lair.
            if (level.SplitsOff)
            {
                SetSize(level.Size);
                PlayAt("boss_slime_splash", at + Vector3.up * 0.4f, 1.6f, null);
            }
            for (int i = 0; i < level.Calls.Count; i++)
            {
                // Members are spaced evenly with a half-step offset, and the phase number in
                // radians rotates the ring each phase; for 2 calls in phase 1 the angles are π/2 +
                // 1 and 3π/2 + 1.
                float angle = (i + 0.5f) * Mathf.PI * 2f / level.Calls.Count + Phase;
                Vector3 direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                Vector3 spot = level.SplitsOff
                    ? at + direction * 2.2f
                    : _lair + direction * Mathf.Max(5f, _boss.Arena - 3f);
                IxdeZaWildlife.Animal band = _wild.Spawn(level.Calls[i], spot + Vector3.up * 0.5f);
                // Failed spawns are skipped, so the band holds only bodies that exist.
                if (band == null) continue;
                band.Hunting = true;
                _band.Add(band);
                if (!level.SplitsOff)
                    PlayAt("explosion", spot + Vector3.up * 0.3f, 0.6f, new Color(0.75f, 0.65f, 0.5f));
            }
            if (level.Wards > 0) RaiseWardOf(level);
            // The aura starts only once, even if several phases are enraged.
            if (level.Enraged && !_rage.IsValid && !UnityEngine.Application.isBatchMode && global::IxdeZa.Vfx.VfxSystem.Enabled)
                _rage = global::IxdeZa.Vfx.VfxSystem.Shared.Play("boss_enrage",
                    at + Vector3.up * 1.4f, Quaternion.identity, 1.3f, null);
            UnityEngine.Debug.Log("IXDEZA_BOSS phase " + _boss.Key + " phase=" + phase + " band=" + level.Calls.Count + " pylons=" + _pylons.Count + " size=" + _size);
        }

        private void StartMove(Bosses.Move move, Vector3 player, Vector3 pos, Vector3 flat)
        {
            // Clock, landing and charge-hit flags reset so each move starts fresh.
            _move = move;
            _moveClock = 0f;
            _landed = false;
            _chargeHit = false;
            Animal.Walker?.StopHunt();
            Animal.Walker?.Halt();
            Face(flat, 1f, 100f);
            // The brain is told at start time, not at landing, so a cancelled move still counts as
            // used.
            _brain.Used(move, Time.time, Phase);
            IxdeZaWildlife.ReplayClip(Animal,
                move.Kind == Bosses.MoveKind.Charge ? "roar"
                : move.Kind == Bosses.MoveKind.Leap ? "charge" : move.Clip);
            // A leap starts from here.
            _leapFrom = pos;
            _leapAirborne = false;
            AimMove(player, pos);
            UnityEngine.Debug.Log("IXDEZA_BOSS move " + _boss.Key + " " + move.Kind + " phase=" + Phase);
        }

        /// <summary>
        /// Telegraph decals, and their aim: a swipe's arc, an impact's circle, fissure lines,
        /// a leap's landing, a charge's lane. Refreshed while the boss still turns.
        /// </summary>
        private void AimMove(Vector3 player, Vector3 pos)
        {
            // Marks are rebuilt on every call. Decals are recreated only when their count changes;
            // otherwise the existing ones are moved in place.
            _marks.Clear();
            Vector3 ahead = Animal.Root.forward; ahead.y = 0f;
            // Falls back to world forward if the body faces straight up or down.
            if (ahead.sqrMagnitude < 0.001f) ahead = Vector3.forward; ahead.Normalize();
            switch (_move.Kind)
            {
                case Bosses.MoveKind.Swipe:
                    _aim = pos;
                    // Arc decal centred 0.45 of reach ahead, with radius 0.6 of reach; reach 5
                    // gives a centre 2.25 ahead and a radius of 3.
                    _marks.Add((pos + ahead * (_move.Reach * 0.45f), _move.Reach * 0.6f));
                    break;
                case Bosses.MoveKind.Impact:
                    _aim = pos + ahead * _move.Reach;
                    _marks.Add((_aim, _move.Radius));
                    break;
                case Bosses.MoveKind.Fissures:
                    _aim = pos;
                    // Marks every 2 units from 1.6 up to reach along each line; reach 8 gives 1.6,
                    // 3.6, 5.6 and 7.6, so four per line.
                    foreach ((float x, float z) in Bosses.FissureLines(_move, ahead.x, ahead.z))
                        for (float r = 1.6f; r <= _move.Reach; r += 2f)
                            _marks.Add((pos + new Vector3(x, 0f, z) * r, _move.Radius * 1.2f));
                    break;
                case Bosses.MoveKind.Leap:
                {
                    (float x, float z) = Bosses.LeapLanding(_move, _leapFrom.x, _leapFrom.z,
                        player.x, player.z, _lair.x, _lair.z, _boss.Leash);
                    // With no ground callback or no ground found, the landing keeps the takeoff
                    // height.
                    float? land = GroundAt?.Invoke(x, z);
                    _aim = new Vector3(x, land ?? _leapFrom.y, z);
                    _leapTo = _aim;
                    // The landing circle scales with the body's size.
                    _marks.Add((_aim, _move.Radius * _size));
                    break;
                }
                case Bosses.MoveKind.Charge:
                {
                    // A charge telegraphs a lane straight ahead, reaching a little past the player.
                    Vector3 to = player - pos; to.y = 0f;
                    // The lane reaches 4 units past the player, capped at Reach; with the player 6
                    // away and reach 13 it is 10 long.
                    float far = Mathf.Min(_move.Reach, to.magnitude + 4f);
                    _chargeFrom = pos;
                    _chargeTo = pos + ahead * far;
                    for (float r = BossEyeHeight; r <= far; r += 2.2f)
                        _marks.Add((pos + ahead * r, _move.Radius));
                    break;
                }
            }
            // A count change, such as the first call, rebuilds the decals.
            if (_marks.Count != _warnings.Count)
            {
                ClearWarnings();
                foreach ((Vector3 at, float radius) in _marks) Warn(at, radius);
                return;
            }
            if (!global::IxdeZa.Vfx.VfxSystem.Enabled) return;
            for (int i = 0; i < _marks.Count; i++)
                if (_warnings[i].IsValid)
                    global::IxdeZa.Vfx.VfxSystem.Shared.SetPose(
                        _warnings[i], _marks[i].at + Vector3.up * 0.06f, Quaternion.identity);
        }

        /// <summary>
        /// For non-charge moves: damage at Windup, a 0.4 s hold, then idle for Recover before the
        /// move clears; windup 1 and recover 0.8 free the boss at 2.2 s.
        /// </summary>
        private void ServiceMove(Vector3 player, Vector3 pos, Vector3 flat, float dt)
        {
            _moveClock += dt;
            if (!_landed)
            {
                // Still winding up: it tracks the player over the first half of the windup only,
                // so a wide move cannot be outrun sideways by turning late.
                if (_moveClock < _move.Windup * 0.5f)
                {
                    Face(flat, dt, 5f);
                    AimMove(player, pos);
                }
                // A leap flies during its windup.
                if (_move.Kind == Bosses.MoveKind.Leap) Fly();
                if (_moveClock < _move.Windup) return;
                // Set before Land, so landing logic cannot repeat.
                _landed = true;
                ClearWarnings();
                Land(player, pos);
                return;
            }
            if (_move.Kind == Bosses.MoveKind.Charge)
            {
                // The charge ends when the walker stops covering ground, or when its time runs out.
                float charging = _moveClock - _move.Windup;
                if (charging < ChargeSeconds)
                {
                    // A hit needs the lane test from the charge's start plus the player within 2.6
                    // units and 2.5 height; it lands at most once.
                    if (!_chargeHit && Bosses.ChargeMeets(_move.Radius,
                        _chargeFrom.x, _chargeFrom.z, pos.x, pos.z, player.x, player.z)
                        && (player - pos).magnitude < 2.6f && Mathf.Abs(player.y - pos.y) < 2.5f)
                    {
                        _chargeHit = true;
                        Hit(_move, _move.Damage, pos);
                        Quake?.Invoke(0.5f);
                    }
                    // Once the walker stops after the first 0.25 s, the clock jumps to the end of
                    // charge time, which skips straight to recovery.
                    if ((Animal.Walker != null && Animal.Walker.Going) || charging < 0.25f) return;
                    _moveClock = _move.Windup + ChargeSeconds;
                    Animal.Walker?.Halt();
                }
                _wild.PlayClip(Animal, "idle", 0f, 0.3f);
                // The recovery period starts after the full charge time.
                if (_moveClock >= _move.Windup + ChargeSeconds + _move.Recover) _move = null;
                return;
            }
            if (_moveClock < _move.Windup + 0.4f) return;
            _wild.PlayClip(Animal, "idle", 0f, 0.3f);
            if (_moveClock >= _move.Windup + 0.4f + _move.Recover) _move = null;
        }

        /// <summary>
        /// Time to cover Reach at charge speed plus 0.4 s; Reach 13 gives 1.4 s. It is 0 with no
        /// move.
        /// </summary>
        private float ChargeSeconds => _move == null ? 0f : _move.Reach / ChargeSpeed + 0.4f;

        private void Land(Vector3 player, Vector3 pos)
        {
            Vector3 ahead = Animal.Root.forward; ahead.y = 0f;
            ahead.Normalize();
            Vector3 toPlayer = player - pos;
            // Every hit needs the player within 2.5 units of height.
            bool onSameLevel = Mathf.Abs(toPlayer.y) < 2.5f;
            switch (_move.Kind)
            {
                case Bosses.MoveKind.Swipe:
                    // Swipes also require an unblocked line to the player at the moment of
                    // landing.
                    if (onSameLevel
                        && Bosses.SweepMeets(_move, ahead.x, ahead.z, toPlayer.x, toPlayer.z)
                        && !_wild.BlockedBetween(pos, player, BossEyeHeight))
                        Hit(_move, _move.Damage, pos);
                    break;
                case Bosses.MoveKind.Impact:
                    PlayAt("boss_ground_crack", _aim, 1.4f, null);
                    Vector3 gap = player - _aim; gap.y = 0f;
                    // The blast radius is measured on the ground plane from the decal centre, not
                    // from the body.
                    if (onSameLevel && gap.magnitude <= _move.Radius) Hit(_move, _move.Damage, _aim);
                    Quake?.Invoke(0.6f);
                    // In shockwave phases the impact sends a ring out across the ground.
                    if (_boss.Phases[Phase].Shockwave)
                    {
                        _shock = true;
                        _shockClock = 0f;
                        _shockAt = _aim;
                        _shockHit = gap.magnitude <= _move.Radius;
                        PlayAt("boss_shockwave", _aim, 1f, null);
                    }
                    break;
                case Bosses.MoveKind.Charge:
                    IxdeZaWildlife.ReplayClip(Animal, "charge");
                    // The charge itself starts only now; ServiceMove watches the walker cover the
                    // lane.
                    Animal.Walker?.Go(_chargeTo, ChargeSpeed);
                    break;
                case Bosses.MoveKind.Fissures:
                {
                    Vector3 rel = toPlayer; rel.y = 0f;
                    foreach ((float x, float z) in Bosses.FissureLines(_move, ahead.x, ahead.z))
                        for (float r = 1.6f; r <= _move.Reach; r += 2f)
                            PlayAt("boss_lava_burst",
                                pos + new Vector3(x, 0.05f, z) * r, 1.1f, null);
                    // Burst effects trace the same lines and steps as the telegraph decals.
                    if (onSameLevel && Bosses.FissureMeets(_move, ahead.x, ahead.z, rel.x, rel.z))
                        Hit(_move, _move.Damage, pos);
                    Quake?.Invoke(0.45f);
                    break;
                }
                case Bosses.MoveKind.Leap:
                    // Puts the root on the landing spot and wakes the walker before the landing
                    // resolves.
                    EndLeap();
                    IxdeZaWildlife.ReplayClip(Animal, _move.Clip);
                    PlayAt("boss_slime_splash", _aim + Vector3.up * 0.2f, 1.4f * _size, null);
                    PlayAt("boss_ground_crack", _aim, 1.2f * _size, null);
                    Vector3 landing = player - _aim; landing.y = 0f;
                    // Leap hits use the landing circle scaled by body size, matching its decal.
                    if (Mathf.Abs(player.y - _aim.y) < 2.5f && landing.magnitude <= _move.Radius * _size)
                        Hit(_move, _move.Damage, _aim);
                    Quake?.Invoke(0.7f);
                    if (_boss.Phases[Phase].Shockwave)
                    {
                        _shock = true;
                        _shockClock = 0f;
                        _shockAt = _aim;
                        _shockHit = landing.magnitude <= _move.Radius * _size;
                        PlayAt("boss_shockwave", _aim, 0.9f, SlimeTint);
                    }
                    break;
            }
        }

        /// <summary>
        /// The body's trip: windup crouch, then an arc with the root easing from where the body
        /// left the ground to the landing decal.
        /// </summary>
        private void Fly()
        {
            // Progress after the crouch: with windup 2 and clock 1.35, (0.675 - 0.35) / 0.65 =
            // 0.5, so the body is halfway. The 0.05 floor keeps a zero windup from dividing by
            // zero.
            float t = (_moveClock / Mathf.Max(0.05f, _move.Windup) - LeapCrouch) / 0.65f;
            if (t <= 0f) return;
            // At liftoff it records the real start and disables the walker, which would otherwise
            // fight the root moves.
            if (!_leapAirborne)
            {
                _leapAirborne = true;
                _leapFrom = Animal.Root.position;
                if (Animal.Walker != null)
                {
                    Animal.Walker.Halt();
                    Animal.Walker.enabled = false;
                }
                PlayAt("boss_slime_splash", _leapFrom + Vector3.up * 0.2f, 0.8f * _size, null);
            }
            t = Mathf.Clamp01(t);
            Vector3 at = Vector3.Lerp(_leapFrom, _leapTo, t);
            at.y += Bosses.LeapHeight(t, LeapPeak);
            Animal.Root.position = at;
        }

        /// <summary>Puts the body at the landing spot and hands it back to its walker.</summary>
        private void EndLeap()
        {
            // Does nothing unless the body is airborne, so it can be called from death, cancel and
            // landing alike.
            if (!_leapAirborne) return;
            _leapAirborne = false;
            if (Animal?.Root != null) Animal.Root.position = _leapTo + Vector3.up * 0.05f;
            // A dead body's walker is left disabled.
            if (Animal?.Walker != null && !Animal.Dead)
            {
                Animal.Walker.enabled = true;
                Animal.Walker.Halt();
            }
        }

        /// <summary>Raises this phase's pylons and the shield around the boss.</summary>
        private void RaiseWardOf(Bosses.Phase phase)
        {
            // Skipped with no callback, or while pylons are already standing.
            if (RaiseWard == null || _pylons.Count > 0) return;
            (float x, float z)[] spots = Bosses.PylonSpots(phase.Wards, phase.WardRadius, _seed);
            List<Vector3> raised = RaiseWard(phase, _lair, spots);
            // An empty or null result leaves the boss unwarded.
            if (raised == null || raised.Count == 0)
            {
                UnityEngine.Debug.LogWarning("IXDEZA_BOSS ward " + _boss.Key + " raised no pylon: no shield");
                return;
            }
            _pylons.AddRange(raised);
            Animal.Warded = true;
            // Synced on raising, so the shield coming up does not trigger a block notice.
            _wardTurnedSeen = Animal.WardTurned;
            if (!UnityEngine.Application.isBatchMode && global::IxdeZa.Vfx.VfxSystem.Enabled)
            {
                // Beams are added in pylon order, so _pylonBeams lines up with _pylons by index;
                // in batch mode or without effects it stays empty.
                _shell = global::IxdeZa.Vfx.VfxSystem.Shared.Play("boss_ward", Animal.Root.position + Vector3.up * 0.2f,
                    Quaternion.identity, 2.2f * _size, null);
                foreach (Vector3 pylon in _pylons)
                    _pylonBeams.Add(global::IxdeZa.Vfx.VfxSystem.Shared.Play("boss_pylon", pylon + new Vector3(0.5f, 2.2f, 0.5f),
                        Quaternion.identity, 1f, null));
            }
            UnityEngine.Debug.Log("IXDEZA_BOSS ward " + _boss.Key + " pylons=" + _pylons.Count);
        }

        /// <summary>
        /// A player's edit: true when the cell is a live pylon, which it breaks. Each break is
        /// announced; the last one lowers the shield and leaves the boss staggered.
        /// </summary>
        public bool PylonBroken(Vector3Int cell)
        {
            // Each break removes only the first matching pylon; a cell that matches none returns
            // false.
            for (int i = 0; i < _pylons.Count; i++)
            {
                Vector3 p = _pylons[i];
                if (cell.x != Mathf.FloorToInt(p.x) || cell.z != Mathf.FloorToInt(p.z)) continue;
                // Matches the pylon's column and any of the four cells from its base height to
                // base + 3.
                if (cell.y < Mathf.FloorToInt(p.y) || cell.y > Mathf.FloorToInt(p.y) + 3) continue;
                ClearWard?.Invoke(new[] { p });
                _pylons.RemoveAt(i);
                // The beam is removed by the same index only when beams exist.
                if (i < _pylonBeams.Count)
                {
                    if (_pylonBeams[i].IsValid && global::IxdeZa.Vfx.VfxSystem.Enabled && global::IxdeZa.Vfx.VfxSystem.Shared.IsAlive(_pylonBeams[i])) global::IxdeZa.Vfx.VfxSystem.Shared.Stop(_pylonBeams[i]);
                    _pylonBeams.RemoveAt(i);
                }
                PlayAt("explosion", p + new Vector3(0.5f, 1f, 0.5f), 0.8f, new Color(0.5f, 0.85f, 1f));
                UnityEngine.Debug.Log("IXDEZA_BOSS pylon broken " + _boss.Key + " left=" + _pylons.Count);
                if (_pylons.Count > 0)
                {
                    Announce?.Invoke("Một trụ Vực tinh vỡ. Còn " + _pylons.Count + ".");
                    return true;
                }
                LowerWard();
                Announce?.Invoke("Trụ cuối cùng vỡ! Khiên pha lê sụp đổ, " + _boss.Name + " loạng choạng.");
                // Filling poise to capacity staggers the boss, which opens the window in Fight.
                Animal.Poise.Add(Animal.Poise.Capacity);
                CancelMove();
                Quake?.Invoke(0.5f);
                return true;
            }
            return false;
        }

        public IReadOnlyList<Vector3> Pylons => _pylons;
        public bool Warded => Animal != null && Animal.Warded;

        private void LowerWard()
        {
            // Clears the body's flag, the shell, all beams and every remaining pylon through
            // ClearWard. It is called on death, on return, on destruction and when the last pylon
            // breaks.
            if (Animal != null) Animal.Warded = false;
            if (_shell.IsValid && global::IxdeZa.Vfx.VfxSystem.Enabled && global::IxdeZa.Vfx.VfxSystem.Shared.IsAlive(_shell)) global::IxdeZa.Vfx.VfxSystem.Shared.Stop(_shell);
            _shell = default;
            if (global::IxdeZa.Vfx.VfxSystem.Enabled)
                foreach (VfxHandle beam in _pylonBeams)
                    if (beam.IsValid && global::IxdeZa.Vfx.VfxSystem.Shared.IsAlive(beam)) global::IxdeZa.Vfx.VfxSystem.Shared.Stop(beam);
            _pylonBeams.Clear();
            if (_pylons.Count > 0) ClearWard?.Invoke(_pylons.ToArray());
            _pylons.Clear();
        }

        /// <summary>Grows or shrinks the body.</summary>
        private void SetSize(float size)
        {
            // Size never drops below 0.2.
            _size = Mathf.Max(0.2f, size);
            if (Animal?.Root != null) Animal.Root.localScale = Vector3.one * _size;
        }

        /// <summary>A ring on the ground growing from an impact; one hit, at the right radius.</summary>
        private void ServiceShockwave(float dt)
        {
            // The ring starts at radius 0.6 and ends once it passes ShockwaveRange. It hurts at
            // most once, only within 2.5 units of height, and a null PlayerGrounded counts as
            // grounded.
            if (!_shock) return;
            _shockClock += dt;
            float radius = 0.6f + ShockSpeed * _shockClock;
            if (radius > _boss.ShockwaveRange) { _shock = false; return; }
            if (_shockHit || _player == null) return;
            Vector3 d = _player() - _shockAt;
            if (Mathf.Abs(d.y) > 2.5f) return;
            d.y = 0f;
            bool grounded = PlayerGrounded == null || PlayerGrounded();
            if (!Bosses.ShockwaveMeets(radius, d.magnitude, grounded)) return;
            _shockHit = true;
            Hit(null, _boss.ShockwaveDamage, _shockAt);
        }

        // ------------------------------------------------------------------ utilities

        private void Hit(Bosses.Move move, int damage, Vector3 from)
        {
            // Without a Struck callback nothing is hurt; a null move marks shockwave damage.
            bool landed = Struck != null && Struck(move, damage, from);
            UnityEngine.Debug.Log("IXDEZA_BOSS hit " + (move != null ? move.Kind.ToString() : "Shockwave")
                + " damage=" + damage + " hurt=" + landed);
        }

        /// <summary>
        /// Lands any leap first so the body is not left mid-air, then drops the move and its
        /// decals.
        /// </summary>
        private void CancelMove()
        {
            EndLeap();
            _move = null;
            _landed = false;
            ClearWarnings();
            Animal?.Walker?.Halt();
        }

        private void Face(Vector3 flat, float dt, float rate)
        {
            // A near-zero direction is ignored. The turn factor is dt × rate clamped to 1, so
            // large rates snap.
            if (flat.sqrMagnitude < 0.001f || Animal?.Root == null) return;
            Animal.Root.rotation = Quaternion.Slerp(Animal.Root.rotation,
                Quaternion.LookRotation(flat.normalized), Mathf.Clamp01(dt * rate));
        }

        private void Warn(Vector3 at, float radius)
        {
            // In batch mode or without effects no decal is made; _warnings then stays empty.
            if (UnityEngine.Application.isBatchMode || !global::IxdeZa.Vfx.VfxSystem.Enabled) return;
            _warnings.Add(global::IxdeZa.Vfx.VfxSystem.Shared.Play("boss_warning", at + Vector3.up * 0.06f,
                Quaternion.identity, Mathf.Max(0.5f, radius), WarningTint));
        }

        private void ClearWarnings()
        {
            if (global::IxdeZa.Vfx.VfxSystem.Enabled)
                foreach (VfxHandle warning in _warnings)
                    if (warning.IsValid && global::IxdeZa.Vfx.VfxSystem.Shared.IsAlive(warning)) global::IxdeZa.Vfx.VfxSystem.Shared.Stop(warning);
            _warnings.Clear();
        }

        private void StopRage()
        {
            if (_rage.IsValid && global::IxdeZa.Vfx.VfxSystem.Enabled && global::IxdeZa.Vfx.VfxSystem.Shared.IsAlive(_rage)) global::IxdeZa.Vfx.VfxSystem.Shared.Stop(_rage);
            _rage = default;
        }

        /// <summary>
        /// Fire-and-forget: no handle is kept, so these effects run out on their own.
        /// </summary>
        private static void PlayAt(string preset, Vector3 at, float scale, Color? tint)
        {
            if (UnityEngine.Application.isBatchMode || !global::IxdeZa.Vfx.VfxSystem.Enabled) return;
            global::IxdeZa.Vfx.VfxSystem.Shared.Play(preset, at, Quaternion.identity, scale, tint);
        }

        private static readonly Color WarningTint = new Color(1f, 0.35f, 0.22f);
        private static readonly Color LavaTint = new Color(1f, 0.55f, 0.15f);
        private static readonly Color SlimeTint = new Color(0.45f, 0.95f, 0.4f);

        /// <summary>
        /// Lined up with _marks by index when the counts match.
        /// </summary>
        private readonly List<VfxHandle> _warnings = new List<VfxHandle>();
        /// <summary>
        /// Negative means no roar is running; a positive value counts down.
        /// </summary>
        private float _roarClock = -1f;

        /// <summary>The move it is committed to, or null.</summary>
        public Bosses.Move CurrentMove => _move;

        /// <summary>How many of its called-in band still stand.</summary>
        public int BandStanding
        {
            get
            {
                int standing = 0;
                // Counts members that are alive and still have a root.
                foreach (IxdeZaWildlife.Animal band in _band)
                    if (band != null && !band.Dead && band.Root != null) standing++;
                return standing;
            }
        }
        /// <summary>
        /// Band members gathered across phases; the list is cleared only on the return home.
        /// </summary>
        private readonly List<IxdeZaWildlife.Animal> _band = new List<IxdeZaWildlife.Animal>();
        /// <summary>
        /// Positions of live pylons; an empty list means no ward.
        /// </summary>
        private readonly List<Vector3> _pylons = new List<Vector3>();

        private readonly List<VfxHandle> _pylonBeams = new List<VfxHandle>();
        /// <summary>
        /// Starts far in the past, so the first block notice can show at once.
        /// </summary>
        private float _wardNoticeAt = -100f;
        private float _size = 1f;
        /// <summary>
        /// Decal centres and radii from the latest AimMove.
        /// </summary>
        private readonly List<(Vector3 at, float radius)> _marks = new List<(Vector3, float)>();
    }
}
