using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// The two strings of the visible sample bow.
    ///
    /// A bow and an arrow must move as one: the string opens as the arrow is
    /// pulled back, and the arrow stays on the string.
    /// </summary>
    public sealed class IxdeZaBowString
    {
        public const string UpperBone = "bowstringupper";
        public const string LowerBone = "bowstringlower";

        private readonly Transform _item;
        private readonly Transform _upper;
        private readonly Transform _lower;

        private readonly Quaternion _upperRest;
        private readonly Quaternion _lowerRest;
        private readonly Vector3 _upperScale;
        private readonly Vector3 _lowerScale;

        private readonly float _upperLength;
        private readonly float _lowerLength;
        private readonly float _behind;     // which side of the bow the string is on
        private readonly float _nockZ;      // the string relaxed, where the arrow waits

        // Each bone's parent frame, seen from the bow. A turn given in bow space
        // is carried through this frame before it is applied to the bone.
        private readonly Quaternion _upperFrame;
        private readonly Quaternion _lowerFrame;

        // Each bone's own axis along the limb — measured at startup, not assumed.
        private readonly int _upperAlong;
        private readonly int _lowerAlong;

        private Transform _arrow;
        /// <summary>
        /// Starts below any clamped distance, so the first Pull, even Pull(0), is never skipped by
        /// the no-change check.
        /// </summary>
        private float _pulled = -1f;

        private IxdeZaBowString(Transform item, Transform upper, Transform lower)
        {
            _item  = item;
            _upper = upper;
            _lower = lower;

            _upperRest  = upper.localRotation;
            _lowerRest  = lower.localRotation;
            _upperScale = upper.localScale;
            _lowerScale = lower.localScale;

            var upperTip = item.InverseTransformPoint(upper.position);
            var lowerTip = item.InverseTransformPoint(lower.position);
            // The nock is midway between the two bone tips. Tips at y 0.6 and -0.4 give nock 0.1
            // and each length 0.5.
            var nock     = (upperTip.y + lowerTip.y) * 0.5f;

            // Lengths are floored at 0.05, so Atan2 and the stretch division in Pull never see
            // zero or a negative length, even with swapped or coincident tips.
            _upperLength = Mathf.Max(0.05f, upperTip.y - nock);
            _lowerLength = Mathf.Max(0.05f, nock - lowerTip.y);
            _nockZ       = (upperTip.z + lowerTip.z) * 0.5f;
            // A nock exactly on z = 0 counts as +1.
            _behind      = _nockZ >= 0f ? 1f : -1f;
            NockHeight   = nock;

            // Bow space -> the bone's parent space.
            _upperFrame = Quaternion.Inverse(item.rotation)
                         * (upper.parent != null ? upper.parent.rotation : Quaternion.identity);
            _lowerFrame = Quaternion.Inverse(item.rotation)
                         * (lower.parent != null ? lower.parent.rotation : Quaternion.identity);

            // And where the bow's "along the limb" axis lands inside each bone.
            _upperAlong = Along(Quaternion.Inverse(upper.rotation) * item.up);
            _lowerAlong = Along(Quaternion.Inverse(lower.rotation) * item.up);
        }

        /// <summary>
        /// Returns the index (0 = x, 1 = y, 2 = z) of the largest absolute component. Ties go to x,
        /// then y.
        /// </summary>
        private static int Along(Vector3 direction)
        {
            var d = new Vector3(Mathf.Abs(direction.x), Mathf.Abs(direction.y), Mathf.Abs(direction.z));
            if (d.x >= d.y && d.x >= d.z)
            {
                return 0;
            }

            return d.y >= d.z ? 1 : 2;
        }

        /// <summary>
        /// Turning a bone: a turn given in bow space, carried through the bone's
        /// parent frame and applied on top of its rest rotation.
        /// </summary>
        private static Quaternion InBone(Quaternion frame, Quaternion turnInBow, Quaternion rest)
        {
            // Wrapping the turn in the frame expresses it in parent space. The rest rotation comes
            // last, so the turn is added to the rest pose rather than replacing it.
            return Quaternion.Inverse(frame) * turnInBow * frame * rest;
        }

        private static Vector3 Stretched(Vector3 scale, int along, float by)
        {
            // The scale is a struct copy, so the stored rest scale stays untouched.
            scale[along] *= by;
            return scale;
        }

        /// <summary>Where the string waits, in bow space — the arrow's home.</summary>
        public float NockHeight { get; }

        /// <summary>Which way the arrow travels while it is drawn (-1 or +1 on bow Z).</summary>
        public float Behind => _behind;

        public Transform Item => _item;

        /// <summary>
        /// The string of a bow, found by its two bone names under the item.
        ///
        /// Which bone is upper and which is lower comes from the names; the
        /// lengths and the nock point are then measured in bow space.
        /// </summary>
        public static IxdeZaBowString Find(Transform item)
        {
            if (item == null)
            {
                return null;
            }

            Transform upper = null;
            Transform lower = null;
            foreach (var transform in item.GetComponentsInChildren<Transform>(true))
            {
                var bone = IxdeZaCharacterRig.BoneName(transform.name);
                // When a name repeats, the first bone found in hierarchy order wins.
                if (bone == UpperBone && upper == null)
                {
                    upper = transform;
                }
                else if (bone == LowerBone && lower == null)
                {
                    lower = transform;
                }
            }

            return upper != null && lower != null ? new IxdeZaBowString(item, upper, lower) : null;
        }

        /// <summary>
        /// Draw the string back this far. 0 lets it go.
        ///
        /// The pull is an angle per string, taken from how far the nock point
        /// travels. The two strings bend in opposite directions, which is why
        /// one is negated and the other is not.
        /// </summary>
        public void Pull(float distance)
        {
            distance = Mathf.Max(0f, distance);
            // Near-equal pulls return before touching bones or arrow. A new distance is still
            // recorded even when the bones are gone.
            if (Mathf.Abs(distance - _pulled) < 0.00001f)
            {
                return;
            }

            _pulled = distance;
            if (_upper == null || _lower == null)
            {
                return;
            }

            // A pull of 0.1 on a 0.5 string gives atan2(0.1, 0.5), about 11.3 degrees.
            var upperBend = Mathf.Atan2(distance, _upperLength) * Mathf.Rad2Deg;
            var lowerBend = Mathf.Atan2(distance, _lowerLength) * Mathf.Rad2Deg;

            _upper.localRotation = InBone(_upperFrame, Quaternion.AngleAxis(-_behind * upperBend, Vector3.right), _upperRest);
            _lower.localRotation = InBone(_lowerFrame, Quaternion.AngleAxis( _behind * lowerBend, Vector3.right), _lowerRest);

            // The bones stretch so each string still reaches the pulled nock point.
            var upperStretch = Mathf.Sqrt(_upperLength * _upperLength + distance * distance) / _upperLength;
            var lowerStretch = Mathf.Sqrt(_lowerLength * _lowerLength + distance * distance) / _lowerLength;
            // Scaling from the rest scale, not the current one, keeps repeated pulls from
            // compounding.
            _upper.localScale = Stretched(_upperScale, _upperAlong, upperStretch);
            _lower.localScale = Stretched(_lowerScale, _lowerAlong, lowerStretch);

            PlaceArrow();
        }

        // ---- The arrow ------------------------------------------------------

        /// <summary>
        /// Nock an arrow on the string, or pass null to clear it.
        ///
        /// The arrow is <em>parented to the bow</em>, which is what keeps an
        /// arrow and a bow moving as one.
        /// </summary>
        public void Nock(GameObject arrowModel, int layer)
        {
            if (_arrow != null)
            {
                // Only one arrow is ever held. The previous one is destroyed before anything else,
                // so passing null simply clears it.
                Kill(_arrow.gameObject);
                _arrow = null;
            }

            if (arrowModel == null || _item == null)
            {
                return;
            }

            // With worldPositionStays false the model keeps its own local pose under the bow until
            // PlaceArrow sets it.
            var instance = UnityEngine.Object.Instantiate(arrowModel, _item, false);
            instance.name = "Nocked arrow";
            foreach (var transform in instance.GetComponentsInChildren<Transform>(true))
            {
                transform.gameObject.layer = layer;
            }

            foreach (var collider in instance.GetComponentsInChildren<Collider>(true))
            {
                // The held arrow carries no colliders.
                Kill(collider);
            }

            // On layer 2 the arrow casts no shadow.
            foreach (var renderer in instance.GetComponentsInChildren<Renderer>(true))
            {
                renderer.shadowCastingMode = layer == 2
                    ? ShadowCastingMode.Off : ShadowCastingMode.On;
                // A model whose renderers were forced off still shows once nocked.
                renderer.forceRenderingOff = false;
            }

            _arrow = instance.transform;

            // The arrow keeps unit scale relative to the bow.
            _arrow.localScale = Vector3.one;

            PlaceArrow();
        }

        public bool Nocked => _arrow != null;

        /// <summary>
        /// The arrow sits on the nock point, in bow space: a little outside the
        /// string and pulled straight back along the string as the bow opens.
        /// </summary>
        private void PlaceArrow()
        {
            if (_arrow == null)
            {
                return;
            }

            // Before any Pull, _pulled is -1, so the arrow sits at the rest nock.
            var drawn = Mathf.Max(0f, _pulled);
            _arrow.localPosition = new Vector3(
                0.04f * Mathf.Sign(_item.lossyScale.x),
                NockHeight,
                _nockZ + _behind * drawn);
            // Points the arrow along bow Z, turned to match the side the string sits on.
            _arrow.localRotation = Quaternion.AngleAxis(_behind > 0f ? -90f : 90f, Vector3.right);
        }

        public void Release()
        {
            // The arrow is cleared first, so the Pull(0) that follows only relaxes the bones.
            Nock(null, 0);
            Pull(0f);
        }

        private static void Kill(UnityEngine.Object made)
        {
            if (made == null)
            {
                return;
            }

            // Destroy is deferred and meant for play mode. Outside play mode objects have to go at
            // once.
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(made);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(made);
            }
        }
    }
}
