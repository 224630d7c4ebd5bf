using System;
using System.Collections.Generic;
using UnityEngine;

namespace IxdeZa.Vfx
{
    /// <summary>
    /// Handle to a playing effect.
    /// </summary>
    public readonly struct VfxHandle : IEquatable<VfxHandle>
    {
        /// <summary>
        /// Zero is never handed out as an Id, so zero marks a handle that refers to no effect.
        /// </summary>
        internal VfxHandle(int id) => Id = id;

        public int Id { get; }
        /// <summary>
        /// default(VfxHandle) is invalid; Play returns it whenever it refuses an effect.
        /// </summary>
        public bool IsValid => Id != 0;

        public bool Equals(VfxHandle other) => Id == other.Id;
        public override bool Equals(object obj) => obj is VfxHandle h && Equals(h);
        public override int GetHashCode() => Id;
    }

    /// <summary>
    /// The CPU side of the VFX: emits, integrates and retires particles, and
    /// hands back instances for the cube renderer.
    ///
    /// Simulation is pure - no Unity scene objects, no materials, no camera - so
    /// edit mode previews with the game's own renderer and a test can drive it
    /// without a GPU.
    /// </summary>
    public sealed class VfxSimulation
    {
        public const int MaxParticles = 4096;
        public const int MaxEmitters = 256;

        private const float G = 9.81f;

        /// <summary>0..1. Spawning of emitted, non-attached particles thins by this; durations do not.</summary>
        public static float Density = 1f;

        // Collision test for layers that collide: true where the point is solid.
        // Null (the tests, edit preview) means nothing collides.
        public Func<Vector3, bool> Solid;

        /// <summary>
        /// Ambient surface light at a point: 0 in a sealed cave, 1 in the open.
        /// When present it shades layers that are not fully emissive; when
        /// absent every particle is drawn at full light, so tests and edit
        /// preview stay as they were.
        /// </summary>
        public Func<Vector3, float> LightAt;

        /// <summary>
        /// The HDR colour-target path. When set, colour above 1.0 goes through
        /// <see cref="ToHdrRange"/> instead of <see cref="ToDisplayRange"/>, so
        /// the folded colour is lifted above 1.0 rather than held inside the range.
        /// </summary>
        public bool HdrOutput;
        // ---- Effects asleep out of view ------------------------------------

        /// <summary>
        /// Beyond this distance, or outside the view, a looping emitter emits
        /// nothing and only ages; its particles are not drawn.
        ///
        /// Sleeping is not stopping: a looping effect keeps its clock, so a
        /// player who walks around an effect comes back to one mid-run rather
        /// than to nothing. One-shots are never put to sleep.
        /// </summary>
        public const float SleepDistance = 56f;

        /// <summary>
        /// Extra slack inside the view frustum before an effect wakes, so
        /// rotating the camera does not start particles mid-flight at the edge
        /// of the screen.
        /// </summary>
        public const float ViewMargin = 3f;

        private readonly Plane[] _viewPlanes = new Plane[6];
        private bool _hasView;
        private Vector3 _viewPoint;

        /// <summary>
        /// The view the renderer is drawing from: the camera position and its
        /// six frustum planes. Supplied for a frame, then cleared, so edit
        /// preview and the simulation tests - which never call this - keep
        /// stepping every emitter exactly as they always have.
        ///
        /// The planes are stored as given; the margin is applied at the test
        /// so a caller can reason about the plane it was given.
        /// </summary>
        public void SetView(Vector3 point, Plane[] planes)
        {
            _viewPoint = point;
            // An array with fewer than six planes counts as no view, and then every emitter is
            // treated as in view.
            _hasView = planes != null && planes.Length >= 6;
            if (_hasView)
            {
                // Copied, so the caller may reuse or change its own array after the call.
                Array.Copy(planes, _viewPlanes, 6);
            }
        }

        public void ClearView()
        {
            // With no view, InView answers true and every looping emitter runs again.
            _hasView = false;
        }

        /// <summary>Emitters skipped on the last step: for the count overlay and the tests.</summary>
        public int SleepingEmitters { get; private set; }

        /// <summary>A sphere against the stored view: the sleep distance first, then the six planes.</summary>
        private bool InView(Vector3 point, float radius)
        {
            if (!_hasView)
            {
                return true;
            }

            // The distance is measured from the view point to the centre only, ignoring the
            // radius; 56 squared is 3136.
            if ((point - _viewPoint).sqrMagnitude > SleepDistance * SleepDistance)
            {
                return false;
            }

            for (int i = 0; i < 6; i++)
            {
                // The sphere counts as outside only when its centre lies more than radius behind a
                // plane. This assumes each plane's normal points into the frustum, as the planes
                // from GeometryUtility.CalculateFrustumPlanes do.
                if (_viewPlanes[i].GetDistanceToPoint(point) < -radius)
                {
                    return false;
                }
            }

            return true;
        }
        // ---- State ---------------------------------------------------------

        private Particle[] _particles = new Particle[MaxParticles];
        /// <summary>
        /// Parallel to _particles: slot i of all three arrays describes the same particle, and Kill
        /// moves all three together.
        /// </summary>
        private VfxLayer[] _layers = new VfxLayer[MaxParticles];
        private Emitter[] _owners = new Emitter[MaxParticles];
        private int _count;
        private readonly List<Emitter> _emitters = new List<Emitter>();
        private readonly Dictionary<int, Emitter> _byId = new Dictionary<int, Emitter>();
        /// <summary>
        /// Starts at 1 because 0 is the invalid handle.
        /// </summary>
        private int _nextId = 1;
        /// <summary>
        /// Advanced on every unseeded Play, so effects started in the same step still get different
        /// generators.
        /// </summary>
        private uint _nextSeed = 0x9E3779B9u;
        private float _time;

        public int ParticleCount => _count;
        public int EmitterCount => _emitters.Count;

        /// <summary>Particles refused for lack of room: for the count overlay and debugging.</summary>
        public int DroppedParticles { get; private set; }

        // ---- Emitters ------------------------------------------------------

        public VfxHandle Play(VfxEffect effect, Vector3 position, Quaternion rotation, float scale = 1f, Color? tint = null, int? seed = null)
        {
            // A null effect or one with no layers yields an invalid handle, not an error.
            if (effect == null || effect.layers == null || effect.layers.Length == 0)
            {
                return default;
            }

            // At 256 emitters, further plays are refused with an invalid handle.
            if (_emitters.Count >= MaxEmitters)
            {
                return default;
            }

            // Written as !(scale > 0f) so a NaN scale is refused along with zero and negative
            // ones.
            if (!IsFinite(position) || !(scale > 0f))
            {
                return default;
            }

            int n = effect.layers.Length;
            // A caller-given seed makes the layout repeatable. The per-layer carry and burst
            // arrays are sized to the layer count and indexed by layer position.
            var e = new Emitter
            {
                Id = _nextId++,
                Effect = effect,
                Position = position,
                StepStart = position,
                Rotation = rotation,
                Scale = scale,
                Tint = tint ?? Color.white,
                Rng = new System.Random(seed ?? unchecked((int)(_nextSeed += 1831565813u))),
                RateCarry = new float[n],
                MetreCarry = new float[n],
                BurstDone = new bool[n],
            };

            // Resetting before int.MaxValue is reached keeps 0 out of use.
            if (_nextId == int.MaxValue)
            {
                _nextId = 1;
            }

            _emitters.Add(e);
            _byId[e.Id] = e;
            return new VfxHandle(e.Id);
        }

        /// <summary>Re-points a running effect: follows an actor every frame.</summary>
        public bool SetPose(VfxHandle handle, Vector3 position, Quaternion rotation)
        {
            // Unknown, retired or non-finite poses are refused. A NaN position would otherwise
            // reach the velocity Emit derives from the move.
            if (!_byId.TryGetValue(handle.Id, out Emitter e) || e.Dead || !IsFinite(position))
            {
                return false;
            }

            e.Position = position;
            e.Rotation = rotation;
            return true;
        }

        /// <summary>A looping effect ends gracefully: no new particles, existing ones finish their life.</summary>
        public void Stop(VfxHandle handle)
        {
            // An unknown handle is ignored. A one-shot already ending is simply marked again.
            if (_byId.TryGetValue(handle.Id, out Emitter e))
            {
                e.Stopping = true;
            }
        }

        public bool IsPlaying(VfxHandle handle)
        {
            // Turns false as soon as Stop is called, even while the effect's particles are still
            // alive; IsAlive stays true until they are gone.
            return _byId.TryGetValue(handle.Id, out Emitter e) && !e.Stopping && !e.Dead;
        }

        public bool IsAlive(VfxHandle handle) => _byId.ContainsKey(handle.Id);

        public void Clear()
        {
            // Particle structs past the count are left in place but never read. The layer and
            // owner slots are nulled so they hold no references.
            _count = 0;
            Array.Clear(_layers, 0, _layers.Length);
            Array.Clear(_owners, 0, _owners.Length);
            _emitters.Clear();
            _byId.Clear();
        }

        // ---- Stepping ------------------------------------------------------

        public void Step(float dt)
        {
            // Also rejects NaN. A zero dt would divide by zero when Emit derives the emitter
            // velocity.
            if (!(dt > 0f)) return;

            // A hitch must not vanish particles mid-flight or cause a burst storm.
            dt = Mathf.Min(dt, 0.1f);
            // Example: a 0.5 s hitch advances the simulation by only 0.1 s.
            _time += dt;

            int asleep = 0;
            for (int i = 0; i < _emitters.Count; i++)
            {
                // The in-view test uses radius ViewMargin + 2 × Scale; at scale 2 that is 7.
                Emitter e = _emitters[i];

                // A looping effect still running but out of view keeps aging and
                // emits nothing.
                if (e.Effect.loop && !e.Stopping && !InView(e.Position, ViewMargin + 2f * e.Scale))
                {
                    if (!e.Asleep)
                    {
                        // Leave no half-born burst behind: sleeping mid-rate must
                        // not fire a clump of particles the instant the player
                        // comes back to a torch.
                        Array.Clear(e.RateCarry, 0, e.RateCarry.Length);
                    }

                    e.Asleep = true;
                    e.Age += dt;
                    // Resetting the step start means a woken emitter does not treat the whole
                    // distance moved while asleep as one step. Otherwise it would lay a per-metre
                    // trail across it and inherit a huge velocity. Age keeps advancing, so the
                    // loop phase is kept.
                    e.StepStart = e.Position;
                    asleep++;
                    continue;
                }

                // Cleared before Collect reads it, so a woken emitter's particles are drawn again
                // this frame.
                e.Asleep = false;
                Emit(e, dt);

                // A looping emitter reads the light at its own position once a
                // step, and all its particles are drawn with that reading.
                if (e.Effect.loop)
                {
                    // Only loops store a reading; one-shots keep 1 here, and Collect samples the
                    // light at each of their particles instead.
                    e.Light = LightAt == null ? 1f : Mathf.Clamp01(LightAt(e.Position));
                }
            }

            SleepingEmitters = asleep;
            // Particles are integrated after emission, so those born this step move this step too.
            UpdateParticles(dt);

            // Retire stopped emitters once empty.
            for (int i = _emitters.Count - 1; i >= 0; i--)
            {
                // Walked from the end so RemoveAt does not skip the emitter that slides into slot
                // i.
                Emitter e = _emitters[i];
                // Live reaches zero only when every particle, including attached ones killed on
                // stop, is gone. Dead makes stale handles fail SetPose even while an outside
                // reference remains.
                if (e.Stopping && e.Live <= 0)
                {
                    e.Dead = true;
                    _byId.Remove(e.Id);
                    _emitters.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Step guarantees dt &gt; 0, so the division below is defined.
        /// </summary>
        private void Emit(Emitter e, float dt)
        {
            Vector3 move = e.Position - e.StepStart;
            e.Velocity = move / dt;
            float duration = e.Effect.duration;
            e.Age += dt;

            // Example: duration 2 and age 5.3 give cycle 2 and t = 1.3. One-shots always stay in
            // cycle 0. Cycle starts at -1, so the first step counts as a new cycle.
            int cycle = e.Effect.loop ? Mathf.FloorToInt(e.Age / duration) : 0;
            if (cycle != e.Cycle)
            {
                e.Cycle = cycle;
                Array.Clear(e.BurstDone, 0, e.BurstDone.Length);
            }

            float t = e.Age - cycle * duration;

            VfxLayer[] layers = e.Effect.layers;
            for (int k = 0; k < layers.Length; k++)
            {
                VfxLayer layer = layers[k];
                // A layer does nothing, not even its burst, until its start delay within the cycle
                // has passed.
                if (layer == null || t < layer.startDelay)
                {
                    continue;
                }

                // Burst fires once per cycle the layer is live in.
                if (!e.BurstDone[k])
                {
                    e.BurstDone[k] = true;
                    // Attached particles live until the emitter stops, so their burst runs only in
                    // the first cycle rather than piling up every loop. A stopping emitter marks
                    // the burst done but spawns nothing.
                    if (!e.Stopping && (!layer.attached || e.Cycle <= 0))
                    {
                        for (int n = 0; n < layer.burst; n++)
                        {
                            Spawn(e, layer, 0f, n, layer.burst);
                        }
                    }
                }

                if (e.Stopping)
                {
                    continue;
                }

                // A negative emitDuration means the rate runs for the whole cycle. The burst above
                // has already fired either way.
                if (layer.emitDuration >= 0f && t - layer.startDelay >= layer.emitDuration)
                {
                    continue;
                }

                if (layer.rate > 0f)
                {
                    // The fraction carries between steps. Example: rate 30 with dt 0.016 adds
                    // 0.48, so one spawn every two or three steps.
                    e.RateCarry[k] += layer.rate * dt;
                    while (e.RateCarry[k] >= 1f)
                    {
                        e.RateCarry[k] -= 1f;
                        Spawn(e, layer, (float)e.Rng.NextDouble());
                    }
                }

                if (layer.ratePerMetre > 0f)
                {
                    float metres = move.magnitude;
                    e.MetreCarry[k] += layer.ratePerMetre * metres;
                    // Example: 4 per metre over 0.6 m brings the carry to 2.4, which makes 2
                    // spawns and keeps 0.4. The spawns are spread evenly along the segment with
                    // jitter.
                    int whole = Mathf.FloorToInt(e.MetreCarry[k]);
                    e.MetreCarry[k] -= whole;
                    for (int n = 0; n < whole; n++)
                    {
                        Spawn(e, layer, (n + (float)e.Rng.NextDouble()) / Mathf.Max(1, whole));
                    }
                }
            }

            // Updated only after spawning, because the spawns interpolate from the previous
            // StepStart.
            e.StepStart = e.Position;
            // A one-shot stops emitting at its duration and is retired once its particles die.
            if (!e.Effect.loop && e.Age >= duration)
            {
                e.Stopping = true;
            }
        }

        private void Spawn(Emitter e, VfxLayer layer, float along, int index = 0, int count = 0)
        {
            // A full pool rejects before any random draw, and the refusal is counted.
            if (_count >= MaxParticles)
            {
                DroppedParticles++;
                return;
            }

            // Every draw below comes from the emitter's own generator. A seeded Play repeats its
            // layout only while pool room and Density match.
            System.Random r = e.Rng;

            // Reduced density drops a share of emitted particles outright.
            // Attached work and small bursts are never thinned - the player's
            // own aura and heal are anchors the eye goes straight to.
            if (Density < 1f && !layer.attached && (layer.burst > 3 || layer.rate > 0f || layer.ratePerMetre > 0f)
                && r.NextDouble() >= Density)
            {
                return;
            }

            Vector3 dir;
            Vector3 local = Vector3.zero;
            // Only bursts pass an index and count. Rate and per-metre spawns always get random
            // placement.
            bool even = layer.even && count > 0;
            float orbit = float.NaN;

            switch (layer.shape)
            {
                case VfxSpawnShape.Sphere:
                    dir = OnSphere(r);
                    // The cube root spreads points evenly through the ball's volume rather than
                    // crowding the centre.
                    local = dir * layer.radius * Mathf.Pow((float)r.NextDouble(), 1f / 3f);
                    break;
                case VfxSpawnShape.Cone:
                    dir = InCone(r, layer.coneAngle);
                    // The position radius is linear in the random draw, so cone spawn points
                    // gather toward the centre.
                    local = OnSphere(r) * layer.radius * (float)r.NextDouble();
                    break;
                case VfxSpawnShape.Ring:
                    if (!even)
                    {
                        // Disc checks for Ring below and keeps the full radius, so a random ring
                        // stays on its edge.
                        goto case VfxSpawnShape.Disc;
                    }

                    // Example: 8 spawns are placed 45° apart.
                    float a = (float)(index * Math.PI * 2.0 / count);
                    dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    local = dir * layer.radius;
                    orbit = -(a * Mathf.Rad2Deg + 90f); // spins about Y, so spawn angle -> phase
                    break;
                case VfxSpawnShape.Star:
                    local = StarPoint(layer, even ? index : -1, count, r, out dir, out orbit);
                    break;
                case VfxSpawnShape.Disc:
                    float angle = (float)(r.NextDouble() * Math.PI * 2.0);
                    dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    // The square root gives an even spread over the disc's area.
                    float disk = layer.shape == VfxSpawnShape.Ring
                        ? layer.radius
                        : layer.radius * Mathf.Sqrt((float)r.NextDouble());
                    local = dir * disk;
                    break;
                case VfxSpawnShape.Tube:
                    float w = (float)(r.NextDouble() * Math.PI * 2.0);
                    // A circle in the local XY plane around the Z axis.
                    dir = new Vector3(Mathf.Cos(w), Mathf.Sin(w), 0f);
                    local = dir * layer.radius;
                    break;
                case VfxSpawnShape.Line:
                    dir = OnSphere(r);
                    // Spread along local Z from -radius to radius; the direction is fully random.
                    local = new Vector3(0f, 0f, Range(r, -layer.radius, layer.radius));
                    break;
                default:
                    dir = OnSphere(r);
                    break;
            }

            // The offset is added in layer space, so world particles have it scaled and rotated
            // with the emitter.
            local += layer.offset;

            // layer.velocity is added unscaled by the random speed.
            Vector3 velocity = dir * Range(r, layer.speed.x, layer.speed.y) + layer.velocity;
            float size = Range(r, layer.size.x, layer.size.y) * e.Scale;

            // The ring/star phase maps 0..360° onto 0..100, the same range as the random phase.
            // Example: orbit -135° becomes 225°, giving phase 62.5. Plate draws multiply it back
            // by 3.6.
            var p = new Particle
            {
                Life = Range(r, layer.life.x, layer.life.y),
                // All three axes, so a slab or a streak keeps its proportions.
                BaseSize = new Vector3(size * layer.aspect.x, size * layer.aspect.y, size * layer.aspect.z),
                SpinAxis = OnSphere(r),
                Spin = layer.spin * Range(r, 0.5f, 1f) * (r.NextDouble() < 0.5 ? -1f : 1f),
                // Ring and star points take their phase from where they were
                // placed; everything else gets a random one.
                Phase = float.IsNaN(orbit) ? (float)r.NextDouble() * 100f : Mathf.Repeat(orbit, 360f) / 3.6f,
                // The default render mode starts from a random orientation; the
                // others get theirs from the emitter or when they are drawn.
                Rotation = layer.render == VfxRenderMode.Billboard ? RandomRotation(r) : Quaternion.identity,
            };

            if (layer.localSpace || layer.attached)
            {
                // Kept in layer units. Collect applies the owner's pose and scale each frame, so
                // these follow SetPose.
                p.Position = local;
                p.Velocity = velocity;
            }
            else
            {
                // Between the previous emitter position and this one, so a moving
                // emitter lays down a trail instead of dotted points.
                Vector3 origin = Vector3.Lerp(e.StepStart, e.Position, along);
                // World particles get the pose baked in at spawn; a later SetPose does not move
                // them.
                p.Position = origin + e.Rotation * (local * e.Scale);
                // Example: inheritVelocity 0.5 carries half the emitter's motion into the
                // particle.
                p.Velocity = e.Rotation * (velocity * e.Scale) + e.Velocity * layer.inheritVelocity;

                // Plates and oriented particles face the emitter's direction.
                if (layer.render == VfxRenderMode.Plate || layer.render == VfxRenderMode.Oriented)
                {
                    p.Rotation = e.Rotation;
                }
            }

            _particles[_count] = p;
            _layers[_count] = layer;
            _owners[_count] = e;
            e.Live++;
            _count++;
        }

        private void UpdateParticles(float dt)
        {
            // Walked backwards because Kill swaps in the last particle, and that one has already
            // been updated; each particle is updated once per step.
            for (int i = _count - 1; i >= 0; i--)
            {
                ref Particle p = ref _particles[i];
                VfxLayer layer = _layers[i];
                Emitter owner = _owners[i];

                if (layer.attached)
                {
                    if (owner.Stopping || owner.Dead)
                    {
                        Kill(i);
                        continue;
                    }

                    // Held at age 0: attached particles never expire by life, keep life01 at 0,
                    // and die only when their emitter stops.
                    p.Age = 0f;
                }
                else
                {
                    // A life of zero or less dies on the first update.
                    p.Age += dt;
                    if (p.Age >= p.Life)
                    {
                        Kill(i);
                        continue;
                    }
                }

                // Resting particles keep aging but no longer move or spin.
                if (p.Resting)
                {
                    continue;
                }

                // gravity is a multiple of 9.81; a negative value lifts.
                p.Velocity.y -= layer.gravity * G * dt;
                if (layer.drag > 0f)
                {
                    // Clamped so drag × dt above 1 stops the particle instead of reversing it;
                    // drag 20 at dt 0.1 gives zero.
                    p.Velocity *= Mathf.Max(0f, 1f - layer.drag * dt);
                }

                if (layer.orbitSpeed != 0f)
                {
                    // orbitSpeed is in degrees per second.
                    Quaternion turn = Quaternion.AngleAxis(layer.orbitSpeed * dt, Vector3.up);
                    if (layer.localSpace || layer.attached)
                    {
                        p.Position = turn * p.Position;
                        p.Velocity = turn * p.Velocity;
                    }
                    else
                    {
                        // Turn the velocity about the emitter's forward axis.
                        Quaternion axis = Quaternion.AngleAxis(layer.orbitSpeed * dt, owner.Rotation * Vector3.forward);
                        // World particles only have their velocity turned; their positions are not
                        // swung about the emitter.
                        p.Velocity = axis * p.Velocity;
                    }
                }

                Vector3 next = p.Position + p.Velocity * dt;

                // Only world-space particles collide, since local positions are not world points.
                if (layer.collide && !layer.localSpace && !layer.attached && Solid != null && Solid(next))
                {
                    // Bounce off whichever axis is blocked. Checking per axis
                    // stops a lateral wall from pinning the particle to the floor,
                    // and the same for a ceiling.
                    if (Solid(new Vector3(p.Position.x, next.y, p.Position.z)))
                    {
                        // Only a downward-moving particle can come to rest, and only if its
                        // bounced vertical speed is under 0.8. Example: bounce 0.3 at -2 gives
                        // 0.6, so it rests.
                        bool rising = p.Velocity.y < 0f;
                        p.Velocity.y = -p.Velocity.y * layer.bounce;
                        // A floor or ceiling hit also keeps only 60% of the horizontal speed.
                        p.Velocity.x *= 0.6f;
                        p.Velocity.z *= 0.6f;
                        next.y = p.Position.y;
                        if (rising && Mathf.Abs(p.Velocity.y) < 0.8f)
                        {
                            p.Resting = true;
                            p.Velocity = Vector3.zero;
                        }
                    }
                    else
                    {
                        // X and Z are tested separately, so a corner can reflect both.
                        if (Solid(new Vector3(next.x, p.Position.y, p.Position.z)))
                        {
                            p.Velocity.x = -p.Velocity.x * layer.bounce;
                            next.x = p.Position.x;
                        }

                        if (Solid(new Vector3(p.Position.x, p.Position.y, next.z)))
                        {
                            p.Velocity.z = -p.Velocity.z * layer.bounce;
                            next.z = p.Position.z;
                        }
                    }
                }

                p.Position = next;

                if (p.Spin != 0f)
                {
                    // Spin is in degrees per second about the particle's random axis.
                    p.Rotation = Quaternion.AngleAxis(p.Spin * dt, p.SpinAxis) * p.Rotation;
                }
            }
        }

        /// <summary>Swap-remove, keeping layer and owner in step with the particle.</summary>
        private void Kill(int i)
        {
            // Decremented before the slot is overwritten, while _owners[i] still names the dying
            // particle's owner.
            _owners[i].Live--;

            int last = _count - 1;
            _particles[i] = _particles[last];
            _layers[i] = _layers[last];
            _owners[i] = _owners[last];
            // Also correct when i is the last slot, which copies onto itself and is then cleared.
            _layers[last] = null;
            _owners[last] = null;
            _count = last;
        }

        // ---- Rendering hand-off --------------------------------------------

        public void Collect(List<VfxCubeRenderer.Instance> into, ref Bounds bounds, ref bool hasBounds)
        {
            // Appends to the caller's list and grows the caller's bounds, so several simulations
            // can share both.
            for (int i = 0; i < _count; i++)
            {
                ref Particle p = ref _particles[i];
                VfxLayer layer = _layers[i];
                Emitter owner = _owners[i];

                // Sleeping emitters' particles are still simulated but not drawn.
                if (owner.Asleep) continue;

                bool local = layer.localSpace || layer.attached;
                Vector3 world = local
                    ? owner.Position + owner.Rotation * (p.Position * owner.Scale)
                    : p.Position;
                Vector3 velocity = local
                    ? owner.Rotation * p.Velocity + owner.Velocity
                    : p.Velocity;

                // Guards against division by zero for a zero life.
                float life01 = p.Life > 0f ? p.Age / p.Life : 0f;
                // Example: sizeStart 1 and sizeEnd 0 at half life give half size.
                Vector3 size = p.BaseSize * Mathf.Lerp(layer.sizeStart, layer.sizeEnd, life01);

                Quaternion orientation = p.Rotation;
                switch (layer.render)
                {
                    case VfxRenderMode.Streak:
                        // Loses its tail as it slows: length tracks speed rather
                        // than age, so a brake shortens it instead of leaving a
                        // stale fixed-length stick in the air.
                        float speed = velocity.magnitude;
                        if (speed > 0.001f)
                        {
                            // Below 0.001 the previous orientation is kept, avoiding a look
                            // direction of zero.
                            orientation = Quaternion.LookRotation(velocity / speed);
                        }

                        // Example: speed 10, streakLength 0.05, scale 1 adds 0.5 to the length.
                        size.z += speed * layer.streakLength * owner.Scale;
                        break;
                    case VfxRenderMode.Plate:
                        float swirl = local && layer.orbitSpeed != 0f
                            ? layer.orbitSpeed * p.Age
                            : 0f;
                        orientation = (local ? owner.Rotation : p.Rotation)
                            * Quaternion.AngleAxis(p.Phase * 3.6f + p.Age * p.Spin + swirl, Vector3.up);
                        size.y *= 0.12f; // the slab thickness
                        break;
                    case VfxRenderMode.Oriented:
                        orientation = local ? owner.Rotation : p.Rotation;
                        break;
                }

                // Near-zero instances are skipped and do not grow the bounds.
                if (size.x <= 0.0001f && size.y <= 0.0001f && size.z <= 0.0001f) continue;

                // intensity above 1 pushes the colour past range, and the fold below handles that.
                Color color = layer.Sample(life01) * owner.Tint * layer.intensity;
                if (layer.flicker > 0f)
                {
                    float wiggle = Mathf.PerlinNoise(p.Phase, _time * 12f) - 0.5f;
                    // Example: flicker 0.5 scales the colour by roughly 0.5 to 1.5.
                    color *= 1f + (layer.flicker * wiggle * 2f);
                }

                // Colours within range pass untouched; only those past 1.0 are
                // folded, and with HDR output lifted again.
                color = HdrOutput ? ToHdrRange(color) : ToDisplayRange(color);

                // Fully emissive layers, or no light source, draw at full light;
                // loops use their emitter's reading, others sample at the particle.
                float emission = layer.emission >= 0.999f || LightAt == null
                    ? 1f
                    : (owner.Effect.loop ? owner.Light : Mathf.Clamp01(LightAt(world)));

                // The w components carry the light reading and clamped emission; alpha is always
                // 1.
                into.Add(new VfxCubeRenderer.Instance
                {
                    PositionLight = new Vector4(world.x, world.y, world.z, emission),
                    Rotation = orientation,
                    Scale = new Vector4(size.x, size.y, size.z, Mathf.Clamp01(layer.emission)),
                    UvRect = new Vector4(0f, 0f, 1f, 1f),
                    Tint = new Vector4(color.r, color.g, color.b, 1f),
                    Slices = new Vector4(-1f, -1f, -1f, 0f),
                });

                if (!hasBounds)
                {
                    // The first drawn point seeds a unit box; later points only grow it.
                    bounds = new Bounds(world, Vector3.one);
                    hasBounds = true;
                }
                else
                {
                    bounds.Encapsulate(world);
                }
            }
        }

        // ---- Display range -------------------------------------------------

        /// <summary>
        /// Colours over 1.0 are folded back into range instead of clamped: the
        /// channel ratios survive, so an ember pushed to 4x stays orange-red, and
        /// the hue is blended toward white as the peak grows, reaching white at a
        /// peak of 13.5. Colours already inside the range pass through untouched.
        /// </summary>
        public static Color ToDisplayRange(Color color)
        {
            // Example: (4, 1.2, 0.4) has peak 4, giving hue (1, 0.3, 0.1) and blend 0.24, so the
            // result is about (1, 0.47, 0.32). Alpha is always returned as 1.
            float peak = Mathf.Max(color.r, Mathf.Max(color.g, color.b));
            if (peak <= 1f)
            {
                return color;
            }

            // Saturation toward white reaches 1 at peak 13.5.
            float blend = Mathf.Clamp01((peak - 1f) * 0.08f);
            // peak is above 1 here, so the division is defined.
            Color hue = color / peak;
            return new Color(
                Mathf.Lerp(hue.r, 1f, blend),
                Mathf.Lerp(hue.g, 1f, blend),
                Mathf.Lerp(hue.b, 1f, blend),
                1f);
        }

        /// <summary>
        /// The HDR range: the same fold as ToDisplayRange, then lifted above 1.0
        /// by a factor that grows with the peak toward <see cref="HdrCeiling"/>.
        /// </summary>
        public const float HdrCeiling = 1.5f;

        public static Color ToHdrRange(Color color)
        {
            float peak = Mathf.Max(color.r, Mathf.Max(color.g, color.b));
            if (peak <= 1f)
            {
                return color;
            }

            Color settled = ToDisplayRange(color);
            // Equals 1 at peak 1, so the result meets the unfolded range smoothly. Peak 4 gives
            // 1.375, and large peaks approach 1.5.
            float lift = 1f + (HdrCeiling - 1f) * (1f - 1f / peak);
            return new Color(settled.r * lift, settled.g * lift, settled.b * lift, 1f);
        }
        // ---- Helpers -------------------------------------------------------

        private static float Range(System.Random r, float min, float max) => min + (float)r.NextDouble() * (max - min);

        /// <summary>
        /// A point on the star outline about the layer's own axes, its outward
        /// direction, and the heading of its edge. With index >= 0 it is one of
        /// `count` spawns laid out over the points and evened along each edge;
        /// otherwise it is a random place along a random edge.
        /// </summary>
        public static Vector3 StarPoint(VfxLayer layer, int index, int count, System.Random r,
            out Vector3 dir, out float turn)
        {
            // points is held to 3..24. step is held to 1..points-1, so an edge never joins a point
            // to itself.
            int points = Mathf.Clamp(layer.points, 3, 24);
            int step = Mathf.Clamp(layer.step, 1, points - 1);

            int start;
            float along;
            if (index < 0 || count <= 0)
            {
                start = r.Next(points);
                along = (float)r.NextDouble();
            }
            else
            {
                start = index % points;

                // Each pass round the points is another lap, and the laps share
                // each edge out evenly.
                int laps = Mathf.Max(1, (count + points - 1) / points);
                along = (index / points + 0.5f) / laps;
            }

            float a0 = (float)(start * Math.PI * 2.0 / points);
            // Example: 5 points with step 2 trace a five-pointed star.
            float a1 = (float)((start + step) % points * Math.PI * 2.0 / points);
            // Sin gives x and Cos gives z, so point 0 lies on +Z.
            Vector3 p0 = new Vector3(Mathf.Sin(a0), 0f, Mathf.Cos(a0)) * layer.radius;
            Vector3 p1 = new Vector3(Mathf.Sin(a1), 0f, Mathf.Cos(a1)) * layer.radius;

            // dir points outward from the centre through the point.
            Vector3 mid = Vector3.Lerp(p0, p1, along);
            // mid is near zero when an edge crosses the centre, such as 6 points with step 3 at
            // along 0.5; forward is used then.
            dir = mid.sqrMagnitude > 1e-6f ? mid.normalized : Vector3.forward;

            // turn is the edge's heading about Y, in degrees.
            Vector3 edge = p1 - p0;
            turn = -Mathf.Atan2(edge.z, edge.x) * Mathf.Rad2Deg;

            return mid;
        }

        private static Vector3 OnSphere(System.Random r)
        {
            // A uniform z with a uniform angle gives points evenly spread over the sphere.
            float z = Range(r, -1f, 1f);
            float a = (float)(r.NextDouble() * Math.PI * 2.0);
            float rad = Mathf.Sqrt(1f - z * z);
            return new Vector3(rad * Mathf.Cos(a), rad * Mathf.Sin(a), z);
        }

        private static Vector3 InCone(System.Random r, float degrees)
        {
            // The cone axis is +Z. Angles are held to 0..180, and 180 covers the whole sphere.
            float minDot = Mathf.Cos(Mathf.Clamp(degrees, 0f, 180f) * Mathf.Deg2Rad);
            float z = Range(r, minDot, 1f);
            float a = (float)(r.NextDouble() * Math.PI * 2.0);
            // The Max keeps rounding from taking a square root of a negative.
            float rad = Mathf.Sqrt(Mathf.Max(0f, 1f - z * z));
            return new Vector3(rad * Mathf.Cos(a), rad * Mathf.Sin(a), z);
        }

        private static Quaternion RandomRotation(System.Random r)
        {
            return Quaternion.Euler(Range(r, 0f, 360f), Range(r, 0f, 360f), Range(r, 0f, 360f));
        }

        private static bool IsFinite(Vector3 v)
        {
            // Rejects NaN and both infinities.
            return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
                && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
        }

        // ---- Types ---------------------------------------------------------

        private sealed class Emitter
        {
            public int Id;
            public VfxEffect Effect;
            public Vector3 Position;
            public Vector3 StepStart;
            public Vector3 Velocity;
            public float Age;
            public bool Stopping;
            public bool Dead;
            public bool Asleep;
            /// <summary>
            /// The number of pool particles this emitter owns; retirement waits for zero.
            /// </summary>
            public int Live;
            public System.Random Rng;
            public float[] RateCarry;
            public float[] MetreCarry;
            public bool[] BurstDone;
            public Quaternion Rotation = Quaternion.identity;
            public float Scale = 1f;
            public Color Tint = Color.white;
            public float Light = 1f;
            /// <summary>
            /// -1 so the first step always starts a new cycle.
            /// </summary>
            public int Cycle = -1;
        }

        private struct Particle
        {
            public Vector3 Position;
            public Vector3 Velocity;
            public Vector3 BaseSize;
            public Vector3 SpinAxis;
            public Quaternion Rotation;
            public float Age;
            public float Life;
            public float Spin;
            public float Phase;
            public bool Resting;
        }
    }
}
