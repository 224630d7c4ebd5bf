using System.Collections.Generic;
using UnityEngine;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    ///     Plays locomotion at the rate its ground speed demands.
    /// </summary>
    public static class IxdeZaStridePace
    {
        private static readonly int WalkHash = Animator.StringToHash( WalkState );
        private static readonly int RunHash = Animator.StringToHash( RunState );

        /// <summary>
        ///     The cycle clips that are paced by measurement.
        /// </summary>
        public const string WalkState = "clip_walk";

        public const string RunState = "clip_run";

        /// <summary>The clamp every pacing assignment goes through.</summary>
        public const float MinRate = 0.45f;

        public const float MaxRate = 1.8f;

        /// <summary>Measured speeds per controller, so each is measured only once.</summary>
        private static readonly Dictionary<RuntimeAnimatorController, Speeds> Measured =
            new Dictionary<RuntimeAnimatorController, Speeds>();

        /// <summary>
        ///     What a controller's two locomotion cycles travel, measured from the clips' feet.
        /// </summary>
        public readonly struct Speeds
        {
            public Speeds( float walk, float run )
            {
                Walk = walk;
                Run = run;
            }

            /// <summary>Ground speed of the walk cycle at its own rate, on the body's scale.</summary>
            public float Walk { get; }

            /// <summary>Ground speed of the run cycle at its own rate; 0 where it is not measurable.</summary>
            public float Run { get; }

            /// <summary>False when neither cycle was measurable: nothing to pace by.</summary>
            public bool Known => Walk > 0f || Run > 0f;
        }

        /// <summary>
        ///     Both cycles' ground speeds for an animator's chosen controller.
        /// </summary>
        public static Speeds For( Animator animator, Transform body,
                                  Transform rightFoot, Transform leftFoot )
        {
            if ( animator == null || body == null || rightFoot == null || leftFoot == null )
            {
                return default;
            }

            RuntimeAnimatorController controller = animator.runtimeAnimatorController;
            if ( controller == null )
            {
                return default;
            }

            // The cache is keyed by controller instance and never cleared. A controller is
            // measured once per run, and a result of 0 is kept too. The empty result returned
            // above is never cached.
            if ( Measured.TryGetValue( controller, out Speeds cached ) )
            {
                return cached;
            }

            AnimationClip walk = null;
            AnimationClip run = null;
            AnimationClip idle = null;
            foreach ( AnimationClip clip in controller.animationClips )
            {
                if ( clip == null )
                {
                    continue;
                }

                // Clips are matched by name suffix. Where several clips match, the last one listed
                // wins.
                if ( clip.name.EndsWith( WalkState ) )
                {
                    walk = clip;
                }
                else if ( clip.name.EndsWith( RunState ) )
                {
                    run = clip;
                }
                else if ( clip.name.EndsWith( "clip_idle" ) )
                {
                    idle = clip;
                }
            }

            // Sampling poses the animator's own GameObject, so the character visibly takes the
            // last sampled pose until idle is sampled below.
            Speeds speeds = new Speeds(
                GroundSpeed( walk, animator.gameObject, body, rightFoot, leftFoot ),
                GroundSpeed( run, animator.gameObject, body, rightFoot, leftFoot ) );

            // Measuring leaves the pose of the last sample; idle's first frame puts it back.
            if ( idle != null )
            {
                idle.SampleAnimation( animator.gameObject, 0f );
            }

            Measured[controller] = speeds;
            return speeds;
        }

        /// <summary>
        ///     How fast a cycle clip moves over the ground at its own rate: how far its feet
        ///     travel in the clip's length, on the body's scale. 0 when it is not measurable.
        /// </summary>
        public static float GroundSpeed( AnimationClip clip, GameObject animated, Transform body,
                                         Transform rightFoot, Transform leftFoot )
        {
            // Clips of 0.05 s or shorter count as not measurable.
            if ( clip == null || clip.length <= 0.05f )
            {
                return 0f;
            }

            const int samples = 32;
            Vector2 minRight = new Vector2( float.MaxValue, float.MaxValue );
            Vector2 maxRight = -minRight;
            Vector2 minLeft = minRight;
            Vector2 maxLeft = -minRight;
            for ( int i = 0; i < samples; i++ )
            {
                // The 32 samples fall at 0, 1/32, …, 31/32 of the length; the end frame is not
                // sampled.
                clip.SampleAnimation( animated, clip.length * i / samples );
                Vector3 r = body.InverseTransformPoint( rightFoot.position );
                Vector3 l = body.InverseTransformPoint( leftFoot.position );
                minRight = Vector2.Min( minRight, new Vector2( r.x, r.z ) );
                maxRight = Vector2.Max( maxRight, new Vector2( r.x, r.z ) );
                minLeft = Vector2.Min( minLeft, new Vector2( l.x, l.z ) );
                maxLeft = Vector2.Max( maxLeft, new Vector2( l.x, l.z ) );
            }

            // The mean span of both feet, along whichever horizontal axis they travel most.
            Vector2 travel = 0.5f * ( maxRight - minRight + ( maxLeft - minLeft ) );
            // The larger of the two horizontal axes is taken, so a cycle that moves its feet along
            // x measures the same as one that moves them along z.
            float span = Mathf.Max( travel.x, travel.y );
            // A mean span of 0.02 or less counts as feet that do not travel.
            if ( span <= 0.02f )
            {
                return 0f;
            }

            // The span is counted twice per cycle. For example, a span of 0.4 in a 1 s clip gives
            // a speed of 0.8.
            return 2f * span / clip.length;
        }

        /// <summary>
        ///     The rate a ground speed demands of a cycle that travels clipSpeed at its own
        ///     rate, clamped between MinRate and MaxRate.
        ///     <para>1 where there is no speed to follow.</para>
        /// </summary>
        public static float Rate( float clipSpeed, float groundSpeed )
        {
            // Ground speeds of 0.05 or less play at rate 1 rather than dropping to MinRate.
            if ( clipSpeed <= 0f || groundSpeed <= 0.05f )
            {
                return 1f;
            }

            // For example, a clip speed of 2 and a ground speed of 3 give 1.5; a ground speed of 5
            // gives 2.5, which is clamped to 1.8.
            return Mathf.Clamp( groundSpeed / clipSpeed, MinRate, MaxRate );
        }

        /// <summary>
        ///     Sets the animator's speed to the rate the current walk or run state demands,
        ///     and to 1 in any other state.
        /// </summary>
        public static void Apply( Animator animator, Speeds speeds, float groundSpeed )
        {
            // With no known speeds, animator.speed is left as it is and is not reset to 1.
            if ( animator == null || !speeds.Known || !animator.isActiveAndEnabled )
            {
                return;
            }

            // While a transition into walk or run is under way, pace by the state being entered.
            int state = animator.GetCurrentAnimatorStateInfo( 0 ).shortNameHash;
            // A transition out of walk or run into any other state keeps pacing by the current
            // cycle until the transition ends.
            if ( animator.IsInTransition( 0 ) )
            {
                int next = animator.GetNextAnimatorStateInfo( 0 ).shortNameHash;
                if ( next == WalkHash || next == RunHash )
                {
                    state = next;
                }
            }

            float rate = 1f;
            if ( state == WalkHash )
            {
                rate = Rate( speeds.Walk, groundSpeed );
            }
            else if ( state == RunHash )
            {
                // Without a measured run cycle the walk speed serves.
                rate = Rate( speeds.Run > 0f ? speeds.Run : speeds.Walk, groundSpeed );
            }

            // Changes of 0.01 or less are not written, so a steady speed is not reassigned every
            // frame.
            if ( Mathf.Abs( animator.speed - rate ) > 0.01f )
            {
                animator.speed = rate;
            }
        }
    }
}
