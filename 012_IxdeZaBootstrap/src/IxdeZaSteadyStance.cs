using UnityEngine;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    ///     Holds legs and back of an avatar at their rest pose while it stands still.
    /// </summary>
    internal sealed class IxdeZaSteadyStance
    {
        private static readonly int IdleState = Animator.StringToHash( "clip_idle" );
        private static readonly int TalkState = Animator.StringToHash( "clip_talk" );

        private readonly Transform _hips;
        private readonly Transform _legs;
        private readonly Transform _rightLeg;
        private readonly Transform _leftLeg;
        private readonly Transform _chest;

        private readonly Quaternion _hipsRest;
        private readonly Quaternion _legsRest;
        private readonly Quaternion _rightRest;
        private readonly Quaternion _leftRest;
        private readonly Quaternion _chestRest;

        private float _weight;

        /// <summary>
        /// Only the pelvis, the leg bones and the upper body are held; each rest rotation is read
        /// once here, so later changes to the rig's rest pose are not picked up.
        /// </summary>
        private IxdeZaSteadyStance( IxdeZaCharacterRig rig )
        {
            _hips = rig.Bone( "downbody" );
            _legs = rig.Bone( "leg" );
            _rightLeg = rig.Bone( "rightleg" );
            _leftLeg = rig.Bone( "leftleg" );
            _chest = rig.Bone( "upperbody" );

            _hipsRest = Rest( rig, "downbody" );
            _legsRest = Rest( rig, "leg" );
            _rightRest = Rest( rig, "rightleg" );
            _leftRest = Rest( rig, "leftleg" );
            _chestRest = Rest( rig, "upperbody" );
        }

        /// <summary>Builds the component for a rig, or null when there is no biped to hold.</summary>
        public static IxdeZaSteadyStance For( IxdeZaCharacterRig rig )
        {
            // Returns null when there is no rig or no "downbody" bone, so callers must check for
            // null before calling Apply.
            return rig != null && rig.Bone( "downbody" ) != null
                ? new IxdeZaSteadyStance( rig )
                : null;
        }

        /// <summary>How far the avatar is currently held at its rest pose, 0 to 1.</summary>
        public float Weight => _weight;

        private static Quaternion Rest( IxdeZaCharacterRig rig, string bone )
        {
            return rig.RestLocal( bone ).rotation;
        }

        /// <summary>
        ///     Whether the avatar is standing: the current state is idle or talk, and so is the
        ///     state a running transition is heading into.
        /// </summary>
        public static bool Stands( Animator animator )
        {
            if ( animator == null ||
                 !animator.isActiveAndEnabled ||
                 animator.runtimeAnimatorController == null ||
                 !IsStanding( animator.GetCurrentAnimatorStateInfo( 0 ).shortNameHash ) )
            {
                return false;
            }

            // During a transition, both the current state and the state being entered must be idle
            // or talk. Walking off from idle therefore releases the hold at once.
            return animator.IsInTransition( 0 )
                ? IsStanding( animator.GetNextAnimatorStateInfo( 0 ).shortNameHash )
                : true;
        }

        private static bool IsStanding( int state )
        {
            return state == IdleState || state == TalkState;
        }

        /// <summary>
        ///     Holds the rest pose while the controller is standing, easing in and out of it.
        /// </summary>
        public void Apply( Animator animator, float dt )
        {
            Apply( Stands( animator ), dt );
        }

        public void Apply( bool stands, float dt )
        {
            // The weight rises toward 1 at 5 per second, taking 0.2 s from 0, and falls toward 0
            // at 12 per second, taking about 0.08 s. A negative dt is treated as 0.
            _weight = Mathf.MoveTowards(
                _weight,
                stands ? 1f : 0f,
                Mathf.Max( 0f, dt ) *
                ( stands ? 5f : 12f ) );

            // At weight 0 the animated pose is left exactly as the animator wrote it.
            if ( _weight <= 0f )
            {
                return;
            }

            Hold( _hips, _hipsRest );
            Hold( _legs, _legsRest );
            Hold( _rightLeg, _rightRest );
            Hold( _leftLeg, _leftRest );

            if ( _chest == null )
            {
                return;
            }

            // Only the chest's pitch away from rest survives; yaw and roll are pulled back to
            // rest. DeltaAngle turns an Euler x of 350 into -10, so the pitch keeps its sign.
            Vector3 twist = ( Quaternion.Inverse( _chestRest ) * _chest.localRotation ).eulerAngles;
            Quaternion toRest = _chestRest *
                                Quaternion.Euler( Mathf.DeltaAngle( 0f, twist.x ), 0f, 0f );
            _chest.localRotation = Quaternion.Slerp( _chest.localRotation, toRest, _weight );
        }

        private void Hold( Transform bone, Quaternion rest )
        {
            if ( bone != null )
            {
                // At weight 1 the rest rotation replaces the animated one; between 0 and 1 the two
                // are blended.
                bone.localRotation = Quaternion.Slerp( bone.localRotation, rest, _weight );
            }
        }
    }
}
