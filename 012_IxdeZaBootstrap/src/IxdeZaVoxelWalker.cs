using UnityEngine;
using VoxelPlay;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Walks an NPC over the voxel terrain: finds the way, climbs and drops
    /// through the world grid, and parts a knot of bodies that would otherwise
    /// tangle. The A* pathfinding, fall, ledge escape, separation and stuck
    /// recovery all live in VoxelPlayPathAgent; this subclass only supplies the
    /// wheres and the pace. It finds the <see cref="VoxelPlayEnvironment"/> on
    /// its own at Start, so the host it is attached to needs no walk-aware code
    /// of its own.
    /// </summary>
    public sealed class IxdeZaVoxelWalker : VoxelPlayPathAgent
    {
        /// <summary>
        /// Null unless Attach set it; applied to env only after base Start has run.
        /// </summary>
        VoxelPlayEnvironment _environment;

        // How fast the body really moves, which is read from where it is rather
        // than from where it was told to be.
        Vector3 _lastPosition;
        /// <summary>
        /// False on the first Update, which only records the position, so Measured stays 0 until
        /// the second frame.
        /// </summary>
        bool _hasLast;

        /// <summary>What the body is paced at; also what the hunt reads back.</summary>
        public float Pace { get; set; } = 1f;

        /// <summary>The body's own speed, measured off its motion over a step or
        /// two rather than off its input.</summary>
        public float Measured { get; private set; }

        /// <summary>Heading for a mark, with no quarry attached.</summary>
        public bool Going => hasFixedDestination && !arrivalNotified;

        /// <summary>The body has found the ground its presentation stands on.</summary>
        public bool Settled => feetResolved;

        /// <summary>
        /// Attaches the walker and tunes it for a narrow, single-occupant actor:
        /// the footing the body must clear, how far it may fall, how close it may
        /// pass before the crowd avoidance parts it, how fast it turns and how
        /// often it re-plans. These differ per subject and so the caller gives
        /// them rather than guessing them here.
        /// </summary>
        public static IxdeZaVoxelWalker Attach(
            GameObject body, VoxelPlayEnvironment environment, Build build)
        {
            // Build has already clamped its values, so height and drop are at least 1 and radius
            // at least 0.1.
            var walker = body.AddComponent<IxdeZaVoxelWalker>();
            walker._environment = environment;

            // Position is already the feet (the grounded pipeline writes the
            // collider bottom onto the body's own transform), so no lift.
            walker.heightOffset = 0f;

            // The column the body must fit in, above its feet.
            walker.agentHeight = build.Height;
            // One cell wide, matching the single-occupant column.
            walker.agentWidth = 1;

            // How far it will step down rather than place a two-cell stair.
            walker.maxDrop = build.Drop;

            // How close it may pass before the crowd avoidance parts it.
            walker.separationRadius = build.Radius;
            walker.separationStrength = 2f;

            // Slows it on the last stretch rather than stopping it dead on the
            // point: arriving has to read as having got there.
            walker.stoppingDistance = 0.35f;

            walker.turnSpeed = 360f;

            // Re-planning every 0.45s with around two hundred bodies is far too
            // often; a settler is already repathed once a second by the walk
            // clock, so this only picks up the ground changing underneath.
            walker.repathInterval = 0.8f;

            // Quick to unstick, since these never carry the quarry's continuous
            // path intent.
            walker.stuckRepathTime = 1.2f;

            // Only a swimmer moves through water, and setting this to Ignore is
            // what turns off the footing probe and the buoyancy rest. Water depth
            // is taken into account as slow terrain and handled by the walk
            // itself: a body this size moves slowly through it already, and one
            // holding still stays put.
            walker.fluidTraversal = FluidTraversal.Ignore;
            walker.maxWadeDepth = 1;

            // Lets it step a single raised cell without a hop.
            walker.colliderStepHeight = 0.35f;

            // Keeps a knot of bodies moving rather than clamping up against one
            // another.
            walker.crowdAvoidance = 1f;

            return walker;
        }

        // The subject body is placed at its spawn in plain Start, so it is
        // already live by the time this one runs. If VoxelPlayPathAgent's own
        // Start is allowed to connect during its Awake, it grounds the body at
        // its lazy (0,0) height field and then clobbers the position we set; by
        // the time we take it over in Start, the transform already holds the
        // real spawn and grounding runs from there instead.
        protected override void Start()
        {
            base.Start();
            // A walker added without Attach keeps whatever environment the base class found.
            if (_environment != null) env = _environment;
        }

        /// <summary>
        /// Speed is Pace exactly, with no scaling here; Go and Hunt both set it before any movement
        /// is requested.
        /// </summary>
        protected override float GetMoveSpeed() => Pace;

        protected override void Update()
        {
            // Measured after base.Update, so it includes this frame's movement.
            base.Update();

            var position = transform.position;
            float dt = Time.deltaTime;
            // Skips frames with zero delta time, such as while paused at timeScale 0, which would
            // otherwise divide by zero.
            if (_hasLast && dt > 0f)
            {
                // A step of 0.05 over a 1/60 s frame reads 3 units per second before smoothing.
                // The blend weight is dt × 12, which is 0.2 at that rate, and any frame of 1/12 s
                // or longer replaces the value outright.
                var step = position - _lastPosition;
                // Only horizontal travel counts, so falls and climbs do not inflate the speed.
                step.y = 0f;
                // Smoothed, since one frame's step is noise and the agent
                // driving the pace every step needs it steady.
                Measured = Mathf.Lerp(Measured, step.magnitude / dt, Mathf.Clamp01(dt * 12f));
            }
            _lastPosition = position;
            _hasLast = true;
        }

        /// <summary>Sets a heading without saying what the body is walking for.</summary>
        public void Go(Vector3 destination, float pace)
        {
            Pace = pace;
            SetDestination(destination);
        }

        public void Halt()
        {
            // Does nothing without a fixed destination, so it never stops a hunt.
            if (!hasFixedDestination) return;
            ClearDestination();
            // It will plan again next time it moves, off the start it is standing on.
            if (activeRequest != null)
            {
                activeRequest.Cancel();
                activeRequest = null;
            }
        }

        /// <summary>
        /// Takes up a moving quarry rather than standing on one patch of ground.
        /// The walker re-plans as the target moves, which is what makes this a
        /// hunt; the destination has to be cleared first because a destination
        /// overrides the target outright. The range and line-of-sight gates are
        /// opened up: range to 0 allows anywhere within the search radius, and
        /// line of sight off saves the trace.
        /// </summary>
        public void Hunt(Transform quarry, float pace)
        {
            Pace = pace;
            // These gates stay changed after StopHunt; nothing here restores them.
            detectionRange = 0f;
            loseTargetDistance = 0f;
            requireLineOfSight = false;
            returnHome = false;

            if (hasFixedDestination) ClearDestination();
            target = quarry;
            forceRepath = true;
        }

        /// <summary>The quarry caught or lost.</summary>
        public void StopHunt()
        {
            // Without a target this does nothing, so no repath is forced.
            if (target == null) return;
            target = null;
            forceRepath = true;
        }

        /// <summary>Closing on a live quarry rather than walking to a mark.</summary>
        public bool Hunting => target != null && !hasFixedDestination;

        /// <summary>
        /// Where the body's own feet stand. This is the ground height for this
        /// body as grounding has it, not what a caller would have to infer from
        /// the two presentation bodies sitting on that same ground.
        /// </summary>
        public float FeetY => currentFeet + heightOffset;

        /// <summary>
        /// Hands the walker back to the world when voxels around it have changed
        /// by something other than its own stepping. While it keeps its feet the
        /// ground is the cached face it last resolved, which is always the right
        /// answer in calm water: it never bobs, so a wading body stays put rather
        /// than being chased to wherever the surface happens to be this frame.
        /// </summary>
        public void Reground()
        {
            // Settled reads false until the base class resolves the feet again, and SnapToFeet
            // does nothing meanwhile.
            feetResolved = false;
            groundedContentVersion = -1;
        }

        /// <summary>
        /// Snaps the walker to the feet it is standing on. Changing the ground
        /// level only makes the walker set them at its next spatial tick, which
        /// is why a body carried through a tick immediately after its walk was
        /// settled has a stride's worth of drift left in it.
        /// </summary>
        public void SnapToFeet()
        {
            // FeetY is only used once the feet are resolved; before that the snap is skipped
            // rather than guessed.
            if (!feetResolved) return;

            var position = transform.position;
            position.y = FeetY;
            transform.position = position;
            // The snapped position is also recorded as the last write, keeping it in step with the
            // transform.
            lastWrittenPosition = position;
            hasWrittenPosition = true;
        }

        /// <summary>An alarm is a push away from what caused it, which also lets a
        /// body that was standing clear of the blow be taken up by it.</summary>
        public void Shove(Vector3 velocity) => AddKnockback(velocity);

        /// <summary>The terrain ruling, in one place rather than at each spawn.
        /// Height is how tall the column is that the body must fit in; drop is
        /// how much fall it will take rather than lay a bridge.</summary>
        public readonly struct Build
        {
            /// <summary>
            /// Out-of-range values are clamped: Build(0, 0f, 0) becomes height 1, radius 0.1, drop
            /// 1.
            /// </summary>
            public Build(int height, float radius, int drop)
            {
                Height = Mathf.Max(1, height);
                Radius = Mathf.Max(0.1f, radius);
                Drop = Mathf.Max(1, drop);
            }

            public int Height { get; }
            public float Radius { get; }
            public int Drop { get; }
        }
    }
}
