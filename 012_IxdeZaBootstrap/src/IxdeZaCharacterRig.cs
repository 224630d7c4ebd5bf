using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using UnityEngine;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// The character's bones, named and found — along with what changes them.
    ///
    /// Clips write the skeleton; this <see cref="MonoBehaviour"/> writes its holds
    /// late, after the clips have finished writing, so a held item's arm pose and
    /// the bow's aim win over what was played. Nothing here renames anything: the
    /// clips keep addressing the bones they always addressed.
    ///
    /// It is also the only thing that knows a bone is one — a name starting
    /// <i>g_</i> with a later underscore: <i>g_arm_r</i> but not
    /// <i>g_getHoldingItem</i> or <i>g_getPlayerLookAction</i>.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class IxdeZaCharacterRig : MonoBehaviour
    {
        public GameObject HandItem => _item;
        public CharacterHandItem HandItemProfile => _profile;
        public CharacterCarry Carry => _carry;

        /// <summary>
        /// Working, rather than set down: the gesture of the work, on top of
        /// whatever the runtime is already playing rather than in place of it.
        /// Externally imposed, so "not working" does not mean idle.
        /// </summary>
        public bool Working { get; set; }
        public float CarryWeight => _weight;

        /// <summary>
        /// Bones are keyed by their name from BoneName, compared ordinally. The first node found
        /// under a name keeps it, and later nodes with the same name are skipped.
        /// </summary>
        private readonly Dictionary<string, Transform> _bones =
            new Dictionary<string, Transform>(StringComparer.Ordinal);

        // A bone's at rest, recorded the moment it is found, and never again.
        private readonly Dictionary<string, Matrix4x4> _rest =
            new Dictionary<string, Matrix4x4>(StringComparer.Ordinal);

        private Transform _arm;
        private Transform _fore;
        private Transform _grip;
        private Transform _back;
        private Transform _hip;

        private Quaternion _restArm = Quaternion.identity;
        private Quaternion _restFore = Quaternion.identity;

        // What was last written to the arm: compared against what the bone holds
        // now, the two differ only when a clip moved it since.
        private Quaternion _writtenArm;
        private Quaternion _writtenFore;
        private Quaternion _clipArm;
        private Quaternion _clipFore;
        private bool _wrote;

        // The stance, measured in the rig's own scale: where the shoulder is, and
        // how long each bone of the arm is.
        private float _shoulderHeight;
        private float _upperLength;
        private float _lowerLength;

        private GameObject _item;
        private CharacterHandItem _profile;
        private CharacterCarry _carry = CharacterCarry.Wielded;
        private float _poleScale = 1f;

        // The extent of the item's own meshes below and above the grip.
        private float _below;
        private float _above;

        private float _weight;
        private float _work;
        private float _workShown = -1f;

        private bool _bound;

        // Taken off the pole's scaled lower length before it is lifted for work.
        const float WorkChoke = 0.25f;

        /// <summary>The bow arm's turn across the body while aiming, in degrees
        /// about the up axis.</summary>
        public const float BowArmIn = -8f;

        /// <summary>The draw hand, pulling: into the chest as the string comes back,
        /// and folded so that it arrives at the string rather than merely
        /// near it.</summary>
        public const float DrawArmInAtNock = 30f;
        public const float DrawArmInAtFull = -40f;
        public const float DrawFoldAtNock = 10f;
        public const float DrawFoldAtFull = 150f;

        /// <summary>How far back the string is pulled when the bow is fully drawn
        /// and fully aimed.</summary>
        public const float BowPullAtFull = 0.36f;

        /// <summary>The cant the hands hold the bow at while aiming, in degrees
        /// about its forward axis.</summary>
        public const float BowCant = -12f;

        /// <summary>Returns the rig on a character, putting one there first if
        /// nothing has.</summary>
        public static IxdeZaCharacterRig Attach(GameObject character)
        {
            if (character == null) throw new ArgumentNullException(nameof(character));
            var rig = character.GetComponent<IxdeZaCharacterRig>();
            if (rig == null) rig = character.AddComponent<IxdeZaCharacterRig>();
            rig.Bind();
            return rig;
        }

        /// <summary>A node's bone name, or <c>null</c> if it is not one: what lies
        /// between a leading "g_" and the last underscore, so <i>g_arm_r</i>
        /// is <i>arm</i>.</summary>
        public static string BoneName(string nodeName)
        {
            // Examples: "g_arm_r" has its last underscore at index 5, so the name is "arm".
            // "g_getHoldingItem" has its last underscore at index 1, so it gives null. "g_a_b_c"
            // gives "a_b".
            if (string.IsNullOrEmpty(nodeName) || !nodeName.StartsWith("g_", StringComparison.Ordinal))
            {
                return null;
            }

            // Requiring the underscore past index 2 means the result is never empty: "g__r" gives
            // null.
            int close = nodeName.LastIndexOf('_');
            return close > 2 ? nodeName.Substring(2, close - 2) : null;
        }

        /// <summary>
        /// Runs once per component. The rest poses and the stance are taken from whatever the
        /// transforms hold at that moment.
        /// </summary>
        void Bind()
        {
            if (_bound)
            {
                return;
            }

            _bound = true;
            _bones.Clear();
            foreach (var t in GetComponentsInChildren<Transform>(true))
            {
                string name = BoneName(t.name);
                if (name == null || _bones.ContainsKey(name))
                {
                    continue;
                }

                _bones.Add(name, t);
                _rest.Add(name, Matrix4x4.TRS(t.localPosition, t.localRotation, t.localScale));
            }

            _arm = Bone("rightarm");
            _fore = Bone("rightforearm");
            // With no grip bone the hand bone is used. With neither, wielded items have nowhere to
            // go and are hidden.
            _grip = Bone("rightgrip") ?? Bone("righthand");
            _back = Bone("backstow");
            _hip = Bone("hipstow");
            // Without both arm bones the stance is never measured, and SetHandItem refuses every
            // item.
            if (_arm == null || _fore == null)
            {
                return;
            }

            // The stance, before the hold is put on it, in the rig's own scale.
            _restArm = _arm.localRotation;
            _restFore = _fore.localRotation;
            var arm = transform.InverseTransformPoint(_arm.position);
            var elbow = transform.InverseTransformPoint(_fore.position);
            // With no grip or hand bone, the hand is taken at the elbow, so the lower length is 0.
            var hand = transform.InverseTransformPoint((_grip != null ? _grip : _fore).position);
            _shoulderHeight = arm.y;
            _upperLength = (arm - elbow).magnitude;
            _lowerLength = (elbow - hand).magnitude;
        }

        public Transform Bone(string name)
        {
            // A null name gives null rather than reaching the dictionary, which would throw on it.
            return name != null && _bones.TryGetValue(name, out var t) ? t : null;
        }

        /// <summary>The bone's rest in the space of its parent: local position,
        /// local rotation, and local scale.</summary>
        public Matrix4x4 RestLocal(string name)
        {
            // An unknown name gives the identity matrix, not an error.
            return _rest.TryGetValue(name, out var m) ? m : Matrix4x4.identity;
        }

        /// <summary>Puts every bone back where it was when it was found.</summary>
        public void ResetToRest()
        {
            foreach (var pair in _bones)
            {
                if (pair.Value == null || !_rest.TryGetValue(pair.Key, out var m))
                {
                    continue;
                }

                // Position is the matrix's fourth column. Rotation and scale are read back from
                // the TRS built when the bone was found.
                pair.Value.localPosition = m.GetColumn(3);
                pair.Value.localRotation = m.rotation;
                pair.Value.localScale = m.lossyScale;
            }
        }

        /// <summary>Adds a bone the rig did not have, to be laid on and gestured at
        /// as if it had.</summary>
        public void AddBone(string name, Transform bone)
        {
            // A name already bound is left alone, so an added bone never displaces a found one.
            if (string.IsNullOrEmpty(name) || bone == null || _bones.ContainsKey(name))
            {
                return;
            }

            _bones.Add(name, bone);
            // The indexer is used so a rest left behind under this name is overwritten rather than
            // throwing.
            _rest[name] = Matrix4x4.TRS(bone.localPosition, bone.localRotation, bone.localScale);
        }

        /// <summary>Forgets a bone this rig added, because its item has left: an
        /// added bone is not the rig's, and leaving it bound would move the wrong
        /// thing the next time a clip named the same bone.</summary>
        public void RemoveBone(string name, Transform bone)
        {
            // The bone is removed only if the name still maps to this same transform. A different
            // bone bound under the name stays.
            if (name != null && _bones.TryGetValue(name, out var found) && found == bone)
            {
                _bones.Remove(name);
                _rest.Remove(name);
            }
        }

        /// <summary>Lays an item on the character, and takes off whatever was there
        /// before. Where it goes follows the carry: the hand's grip when wielded,
        /// the back or hip when stowed.</summary>
        public GameObject SetHandItem(GameObject prefab, CharacterHandItem profile)
        {
            // Cleared first, so a refused item still leaves the character empty-handed.
            ClearHandItem();
            if (prefab == null || !profile.IsValid || _arm == null || _fore == null)
            {
                return null;
            }

            _item = UnityEngine.Object.Instantiate(prefab);
            _item.name = "Hand item " + profile.Key.Value;
            _profile = profile;

            // Must run before the pole scale and Place, both of which read the extents it sets.
            Measure();

            // The arm as the hold bends it, which is what the pole has to reach
            // down from.
            var (arm, fore) = CharacterCarryRules.ArmBend(profile.Grip);
            _poleScale = 1f;
            if (profile.Grip == CharacterGrip.Pole && _below > 0.3f)
            {
                // Reach is the shoulder's height minus each arm segment's vertical drop at the
                // held bend. Example: shoulder 1.4, segments 0.3, arm 30°, fore 60°: 1.4 −
                // 0.3·0.866 − 0.3·cos 90° ≈ 1.14.
                float reach = _shoulderHeight
                    - _upperLength * Mathf.Cos(arm * Mathf.Deg2Rad)
                    - _lowerLength * Mathf.Cos((arm + fore) * Mathf.Deg2Rad);
                // The reach is in rig units, so it is taken to world scale before being divided by
                // the item's lower extent. Example: 1.14 / 1.2 ≈ 0.95. The result is kept within
                // 0.8–1.15, and extents of 0.3 or less are never scaled.
                _poleScale = Mathf.Clamp(
                    reach * transform.lossyScale.y / _below,
                    0.8f, 1.15f);
            }

            Place();
            return _item;
        }

        public void ClearHandItem()
        {
            if (_item != null)
            {
                // Destroy is only allowed in play mode, so the editor path destroys at once.
                if (Application.isPlaying)
                {
                    Destroy(_item);
                }
                else
                {
                    DestroyImmediate(_item);
                }
            }

            _item = null;
            _profile = default;
        }

        public void SetCarry(CharacterCarry carry)
        {
            // Only a real change re-places the item, which would also reset the work turn.
            if (carry == _carry)
            {
                return;
            }

            _carry = carry;
            Place();
        }

        void Measure()
        {
            _below = 0f;
            _above = 0f;
            var root = _item.transform;
            // Inactive children count too. Both extents start at 0, so an item lying wholly above
            // its grip has no lower extent.
            foreach (var filter in _item.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null)
                {
                    continue;
                }

                var bounds = filter.sharedMesh.bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    // The three low bits of the corner index choose min or max on x, y and z,
                    // covering all 8 corners.
                    var local = new Vector3(
                        (corner & 1) == 0 ? bounds.min.x : bounds.max.x,
                        (corner & 2) == 0 ? bounds.min.y : bounds.max.y,
                        (corner & 4) == 0 ? bounds.min.z : bounds.max.z);
                    // Each corner is taken into the item root's space, so the extents ignore where
                    // the item is later parented.
                    float y = root.InverseTransformPoint(filter.transform.TransformPoint(local)).y;
                    _below = Mathf.Max(_below, -y);
                    _above = Mathf.Max(_above, y);
                }
            }
        }

        Quaternion HoldArm(float scale)
        {
            var (arm, _) = CharacterCarryRules.ArmBend(_profile.Grip);
            // The arm hold replaces the rest rotation outright, while the forearm's is applied on
            // top of its rest. A bend of 0 or less leaves the rest untouched.
            return arm > 0f
                ? Quaternion.AngleAxis(-arm * scale, Vector3.right)
                : _restArm;
        }

        Quaternion HoldFore(float scale)
        {
            var (_, fore) = CharacterCarryRules.ArmBend(_profile.Grip);
            return fore > 0f
                ? _restFore * Quaternion.AngleAxis(-fore * scale, Vector3.right)
                : _restFore;
        }

        void Place()
        {
            if (_item == null)
            {
                return;
            }

            // This local shadows the component's own transform, so the character itself has to be
            // reached through base.
            var transform = _item.transform;
            bool pole = _profile.Grip == CharacterGrip.Pole;
            float size = pole ? _poleScale : 1f;

            // Which bone and which attitude: the grip when wielded, the back or
            // the hip when stowed, and the character itself when worked. With
            // no such bone the item is hidden.
            Transform to = null;
            Vector3 position = Vector3.zero;
            Quaternion rotation = Quaternion.identity;
            switch (_carry)
            {
                case CharacterCarry.Wielded:
                    to = _grip;
                    // Counter-rotated by the full hold, so the item keeps the attitude it would
                    // have on an unbent arm.
                    rotation = Quaternion.Inverse(HoldArm(1f) * HoldFore(1f));
                    break;
                case CharacterCarry.Stowed:
                    if (_profile.Stow == CharacterStowPlace.Back && _back != null)
                    {
                        to = _back;
                        rotation = Quaternion.AngleAxis(pole ? 24f : 160f, Vector3.forward);
                        // Shifted by half the difference between its extents, turned with it, so
                        // it hangs centred on the bone. Example: above 0.9, below 0.3, size 1
                        // gives −0.3 along the turned up axis.
                        position = rotation * new Vector3(0f, -(_above - _below) * 0.5f * size, 0f);
                    }
                    else if (_profile.Stow == CharacterStowPlace.Hip && _hip != null)
                    {
                        to = _hip;
                        rotation = Quaternion.AngleAxis(-14f, Vector3.right);
                        position = new Vector3(0.02f, -_above * 0.35f, 0f);
                    }
                    break;
                case CharacterCarry.Worked:
                    to = base.transform;
                    if (_profile.Grip == CharacterGrip.WieldedTwoHanded)
                    {
                        // A tool held with both hands stands upright beside the
                        // character.
                        position = new Vector3(0.55f, _below, 0.12f);
                    }
                    else
                    {
                        rotation = Quaternion.AngleAxis(90f, Vector3.right);
                        position = new Vector3(0.6f, 0.04f, -(_above - _below) * 0.5f * size);
                    }
                    break;
            }

            // Place writes a fresh attitude, so the work turn has to be written again on the next
            // frame.
            _workShown = -1f;
            if (to == null)
            {
                // A hidden item stays wherever it was parented before.
                _item.SetActive(false);
                return;
            }

            // A wearer's own scale is taken back out so the held size is the
            // item's, not the creature's on top of it.
            transform.SetParent(to, false);
            transform.localPosition = position;
            transform.localRotation = rotation;
            var owner = to.lossyScale;
            // The bone's world scale is divided out, so the item's world size is its own times
            // size. Example: owner scale 2 gives a local scale of 0.5. The floor of 0.0001 guards
            // against a zero scale.
            transform.localScale = new Vector3(
                size / Mathf.Max(0.0001f, owner.x),
                size / Mathf.Max(0.0001f, owner.y),
                size / Mathf.Max(0.0001f, owner.z));
            _item.SetActive(true);
        }

        /// <summary>Turns a held pole tool toward the work as the hand does it,
        /// lifting it by as much of its lower end as the turn takes.</summary>
        void TurnForWork()
        {
            if (_item == null || _carry != CharacterCarry.Wielded
                || _profile.Grip != CharacterGrip.Pole || _profile.Role != CharacterItemRole.Tool)
            {
                return;
            }

            // Rewritten only when the work amount has moved since it was last shown.
            if (Mathf.Approximately(_work, _workShown))
            {
                return;
            }

            _workShown = _work;
            var restHold = Quaternion.Inverse(HoldArm(1f) * HoldFore(1f));
            var turned = Quaternion.AngleAxis(170f, Vector3.right);
            var rotation = Quaternion.Slerp(restHold, turned, _work);
            // Example: lower extent 1.0 at scale 1 lifts 0.75 at full work. A pole whose scaled
            // lower end is 0.25 or shorter is never lifted.
            float lift = Mathf.Max(0f, _below * _poleScale - WorkChoke) * _work;
            var item = _item.transform;
            item.localRotation = rotation;
            item.localPosition = rotation * new Vector3(0f, lift, 0f);
        }

        void LateUpdate()
        {
            Apply(Time.deltaTime);
        }

        /// <summary>
        /// How far the bow is raised to aim, from 0 to 1. The bones are written
        /// over what the clips left every frame, so when it drops to 0 the bow is
        /// set back where its carry puts it.
        /// </summary>
        public float BowAim { get; set; }

        /// <summary>0 when the arrow is not drawn, 1 when it is fully drawn.</summary>
        public float BowDraw { get; set; }

        /// <summary>Degrees the held bow is raised above level; down is negative.
        /// It sets how far the arms are folded while aiming.</summary>
        public float BowPitch { get; set; }

        /// <summary>The bow's string, found in the held item and re-found whenever
        /// the item changes.</summary>
        public IxdeZaBowString BowString => _bowString;

        private Transform _leftArm;
        private Transform _leftFore;
        private Quaternion _restLeftFore = Quaternion.identity;
        private IxdeZaBowString _bowString;
        private GameObject _bowStringOf;
        private bool _bowPosed;

        void ApplyBowAim()
        {
            // Only a one-handed item, wielded, is posed as a bow. The string is searched for once
            // per item instance.
            float w = Mathf.Clamp01(BowAim);
            bool bearing = _item != null && _carry == CharacterCarry.Wielded
                && _profile.Grip == CharacterGrip.OneHanded
                && _arm != null && _fore != null;
            if (bearing && _bowStringOf != _item)
            {
                _bowStringOf = _item;
                _bowString = IxdeZaBowString.Find(_item.transform);
            }

            // Below the threshold, the release and the re-placing happen once, on the frame the
            // pose is dropped.
            if (!bearing || w <= 0.001f)
            {
                if (_bowPosed)
                {
                    _bowPosed = false;
                    _bowString?.Release();

                    // Restored where the carry left the bow: the aim was written on
                    // top of that pose every frame, with nothing of it remembered.
                    Place();
                }
                return;
            }

            // The left arm bones are looked up lazily, on the first aimed frame.
            if (_leftArm == null)
            {
                _leftArm = Bone("leftarm");
                _leftFore = Bone("leftforearm");
                if (_leftFore != null)
                {
                    _restLeftFore = RestLocal("leftforearm").rotation;
                }
            }

            _bowPosed = true;
            float draw = Mathf.Clamp01(BowDraw);
            // The higher the pitch, the less the arm is folded.
            float fold = Mathf.Clamp(90f - BowPitch * 0.85f, 35f, DrawFoldAtFull);
            var lift = Quaternion.AngleAxis(BowArmIn, Vector3.up)
                * Quaternion.AngleAxis(-fold, Vector3.right);
            // Like HoldArm, the aim replaces the arm's rotation rather than adding to its rest,
            // weighted by the aim.
            _arm.localRotation = Quaternion.Slerp(_arm.localRotation, lift, w);

            // The bow arm's forearm is eased back to its rest.
            _fore.localRotation = Quaternion.Slerp(_fore.localRotation, _restFore, w);
            // Recorded so that, next frame, ApplyCarry does not take the aim pose for a clip's
            // unless something else moved the arm.
            _writtenArm = _arm.localRotation;
            _writtenFore = _fore.localRotation;

            // The free arm drawn across the body to the string, and the fold that
            // brings its hand to the nock.
            if (_leftArm != null)
            {
                var across = Quaternion.AngleAxis(
                        Mathf.Lerp(DrawArmInAtNock, DrawArmInAtFull, draw), Vector3.up)
                    * Quaternion.AngleAxis(-fold, Vector3.right);
                _leftArm.localRotation = Quaternion.Slerp(_leftArm.localRotation, across, w);
            }
            if (_leftFore != null)
            {
                var foldIn = _restLeftFore * Quaternion.AngleAxis(
                    Mathf.Lerp(DrawFoldAtNock, DrawFoldAtFull, draw), Vector3.forward);
                _leftFore.localRotation = Quaternion.Slerp(_leftFore.localRotation, foldIn, w);
            }

            // The bow itself: the arm's turn cancelled and the cant put on, weighted
            // against the hold it has when merely wielded.
            var bow = _item.transform;
            var restHold = Quaternion.Inverse(HoldArm(1f) * HoldFore(1f));
            // Undoing the arm chain's current rotation keeps the bow's world attitude independent
            // of how the arms are folded.
            var aimed = Quaternion.Inverse(_arm.localRotation * _fore.localRotation)
                * Quaternion.AngleAxis(BowCant, Vector3.forward);
            bow.localRotation = Quaternion.Slerp(restHold, aimed, w);

            // And the string, pulled back as far as the bow is drawn and aimed.
            bow.localPosition = Vector3.zero;
            // Example: full draw at half aim pulls 0.18.
            _bowString?.Pull(BowPullAtFull * draw * w);
        }

        public void Apply(float dt)
        {
            // The order matters: the bow's aim is written over the carry's hold, not the other way
            // round.
            ApplyCarry(dt);
            ApplyBowAim();
        }

        void ApplyCarry(float dt)
        {
            if (_arm == null || _fore == null)
            {
                return;
            }

            float arm = 0f;
            float fore = 0f;
            if (_item != null)
            {
                (arm, fore) = CharacterCarryRules.ArmBend(_profile.Grip);
            }

            bool holding = _item != null && _carry == CharacterCarry.Wielded && (arm > 0f || fore > 0f);
            // At 5 per second, the hold and the work each take 0.2 s to go fully in or out.
            _weight = Mathf.MoveTowards(_weight, holding ? 1f : 0f, dt * 5f);
            _work = Mathf.MoveTowards(_work, Working ? 1f : 0f, dt * 5f);
            TurnForWork();

            // What the bones hold now is the clip's, unless it is what was
            // written here last.
            if (!_wrote || _arm.localRotation != _writtenArm)
            {
                _clipArm = _arm.localRotation;
            }
            if (!_wrote || _fore.localRotation != _writtenFore)
            {
                _clipFore = _fore.localRotation;
            }

            if (_weight <= 0.001f)
            {
                // On the frame the hold fades out, the clip's pose is put back once. After that
                // the bones are left entirely to the clips.
                if (_wrote)
                {
                    _arm.localRotation = _clipArm;
                    _fore.localRotation = _clipFore;
                }
                _wrote = false;
                return;
            }

            // Working lets more of the clip's own motion through and bends the
            // hold less.
            float follow = Mathf.Lerp(0.2f, 1f, _work);
            float hold = Mathf.Lerp(1f, 0.35f, _work);
            // The clip's motion is its turn away from rest, so only the change a clip makes is
            // carried onto the hold.
            var armMotion = Quaternion.Slerp(Quaternion.identity, Quaternion.Inverse(_restArm) * _clipArm, follow);
            var foreMotion = Quaternion.Slerp(Quaternion.identity, Quaternion.Inverse(_restFore) * _clipFore, follow);
            _writtenArm = Quaternion.Slerp(_clipArm, HoldArm(hold) * armMotion, _weight);
            _writtenFore = Quaternion.Slerp(_clipFore, HoldFore(hold) * foreMotion, _weight);
            _arm.localRotation = _writtenArm;
            _fore.localRotation = _writtenFore;
            _wrote = true;
        }

        void OnDestroy()
        {
            // An item hanging from a bone goes with the character; a loose one
            // has to be taken away here.
            if (_item != null && _item.transform.parent == null)
            {
                if (Application.isPlaying)
                {
                    Destroy(_item);
                    return;
                }

                DestroyImmediate(_item);
            }
        }
    }
}
