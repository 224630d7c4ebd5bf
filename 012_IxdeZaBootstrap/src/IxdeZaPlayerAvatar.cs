/*
 * Drives the player's visible character body alongside a VoxelPlay first-person controller and its
 * camera. Create builds a shell object, instantiates the body prefab under it, resolves the rig
 * bones it needs and places the shell at the controller's feet. Each LateUpdate applies the steady
 * stance and then runs Tick, which follows the feet, measures horizontal speed, sets the
 * first-person set-back, and in a fixed order services the arm pose, bow, animator state, layered
 * upper-body shots, the first-person view arm and renderer visibility and tint. Around every
 * render of its own camera, BeginView shifts the body by the crouch offset and may move the camera
 * to a shoulder boom or a lying eye, and EndView puts both back. Dirty flags mark the renderer
 * settings, view arm copy, bone lists and clip cache for rebuilding after the character's parts
 * change.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using VoxelPlay;
using IxdeZa.Core.Content;

namespace IxdeZa.Bootstrap
{
    [DefaultExecutionOrder(-10)]
    [DisallowMultipleComponent]
    public sealed partial class IxdeZaPlayerAvatar : MonoBehaviour
    {
        /// <summary>
        /// Longest boom length behind the shoulder offset in ViewPosition; the clearance probe can
        /// shorten it.
        /// </summary>
        public const float ViewDistance = 4.2f;

        /// <summary>
        /// Upward part of the shoulder offset ViewPosition adds before backing the camera off.
        /// </summary>
        public const float ViewRise = 0.4f;

        /// <summary>
        /// Sideways part of the shoulder offset; its side comes from the sign of Shoulder.
        /// </summary>
        public const float ViewSide = 0.75f;

        /// <summary>
        /// Gap kept from whatever the clearance probe hits: probes are cast this much longer and
        /// the margin is taken off the result.
        /// </summary>
        public const float ViewMargin = 0.25f;

        /// <summary>
        /// The third-person camera is never placed closer to the eye than this; ViewPosition pushes
        /// it back along the rear direction.
        /// </summary>
        public const float ViewNearest = 0.45f;

        /// <summary>
        /// Upper clamp for the aim distance used to turn the boom camera, and the probe length when
        /// only the clearance delegate is available.
        /// </summary>
        public const float ViewAimReach = 48f;

        /// <summary>
        /// Lower clamp for the aim distance, so the boom never turns toward a point right at the
        /// eye.
        /// </summary>
        public const float ViewAimNearest = 1.5f;

        /// <summary>
        /// Rate per second for the exponential aim smoothing in AimSeen; ServiceBow also uses it as
        /// the speed at which the shown draw eases back down.
        /// </summary>
        private const float ViewAimFollow = 14f;

        /// <summary>
        /// Returns the free distance from a point along a direction, up to length; Clear clamps
        /// whatever it returns into [0, length].
        /// </summary>
        public delegate float Clearance(Vector3 from, Vector3 direction, float length);

        /// <summary>
        /// Animator state names on layer 0; ClipOf also looks for an animation clip whose name
        /// equals the state name.
        /// </summary>
        private const string IdleState = "clip_idle";

        private const string SneakState = "clip_sneak";

        private const string SwingState = "clip_swing";

        private const string UseState = "clip_use";

        private const string HurtState = "clip_hurt";

        private const string DeathState = "clip_death";

        private const string SleepState = "clip_sleep";

        /// <summary>
        /// Upper clamp of SetBackFromTheEyes, and the set-back used when there is no camera.
        /// </summary>
        public const float FirstPersonSetBack = 0.22f;

        /// <summary>
        /// Lower clamp of SetBackFromTheEyes.
        /// </summary>
        private const float FirstPersonSetBackLeast = 0.11f;

        /// <summary>
        /// Base term of the set-back formula, before the pitch-dependent shoulder term is added.
        /// </summary>
        private const float FirstPersonChestFront = 0.12f;

        /// <summary>
        /// Scales the tangent of the adjusted pitch in SetBackFromTheEyes.
        /// </summary>
        private const float FirstPersonShoulderDrop = 0.15f;

        /// <summary>
        /// Degrees added to the camera pitch before the tangent is taken in SetBackFromTheEyes.
        /// </summary>
        private const float FirstPersonShoulderMargin = 5f;

        /// <summary>
        /// Roll in degrees about the reach direction, applied when the empty-hand view arm is
        /// built.
        /// </summary>
        private const float ViewArmRoll = 0f;

        /// <summary>
        /// Length of the view arm's half-sine swing started by Swing and Use.
        /// </summary>
        private const float ViewArmSwingSeconds = 0.28f;

        /// <summary>
        /// Pitch in degrees the view arm reaches at the peak of its swing.
        /// </summary>
        private const float ViewArmSwingDegrees = 20f;

        private GameObject _visual;

        private Animator _animator;

        private IxdeZaCharacterRig _rig;

        private IxdeZaSteadyStance _stance;

        private IxdeZaCharacterParts _parts;

        private VoxelPlayFirstPersonController _controller;

        private CharacterController _capsule;

        private Camera _camera;

        private Clearance _clearance;

        private Transform _head;

        private Transform _headBone;

        private Transform _eyes;

        private Transform _footRight;

        private Transform _footLeft;

        /// <summary>
        /// Animator state Animate or Shot last asked for; "locomotion" stands for the walk cycle,
        /// reached through idle.
        /// </summary>
        private string _state;

        /// <summary>
        /// Name of the current shot state; read only while _shotLeft is positive.
        /// </summary>
        private string _shot;

        /// <summary>
        /// Seconds left in the current shot; Animate counts it down and zero or less means no shot.
        /// </summary>
        private float _shotLeft;

        /// <summary>
        /// Seconds since the shot started; LayShot samples the clip at this time.
        /// </summary>
        private float _shotElapsed;

        /// <summary>
        /// Seconds since the controller last counted as grounded.
        /// </summary>
        private float _airborne;

        /// <summary>
        /// Smoothed horizontal speed in units per second, measured from feet movement in Tick.
        /// </summary>
        private float _planar;

        /// <summary>
        /// Clip LayShot samples over the walk; null when the shot plays as a full animator state
        /// instead.
        /// </summary>
        private AnimationClip _shotClip;

        /// <summary>
        /// Bones under "upbody"; the six pose arrays below are index-aligned with these two bone
        /// arrays and rebuilt together in CollectBones.
        /// </summary>
        private Transform[] _upperBones;

        private Transform[] _lowerBones;

        private Vector3[] _upperPosition;

        private Vector3[] _upperScale;

        private Vector3[] _lowerPosition;

        private Vector3[] _lowerScale;

        private Quaternion[] _upperRotation;

        private Quaternion[] _lowerRotation;

        /// <summary>
        /// Feet position from the previous Tick; paired with _hasLastFeet so the first frame after
        /// creation or getting up measures no step.
        /// </summary>
        private Vector3 _lastFeet;

        private bool _hasLastFeet;

        private bool _lying;

        /// <summary>
        /// Set while BeginView has moved the camera for the current render, so RestoreView knows to
        /// put it back.
        /// </summary>
        private bool _moved;

        private Transform _armBone;

        private Transform _leftArmBone;

        private Transform _viewArm;

        /// <summary>
        /// Camera pitch in degrees above which both arms are drawn in first person.
        /// </summary>
        public const float FirstPersonArmsFromPitch = 50f;

        /// <summary>
        /// Once the arms are down, the pitch must drop this much below FirstPersonArmsFromPitch
        /// before they go up again.
        /// </summary>
        public const float FirstPersonArmsHysteresis = 5f;

        private bool _armsDown;

        /// <summary>
        /// Local pose of the view arm as built; swing offsets are applied on top of it each frame.
        /// </summary>
        private Vector3 _viewArmRestPosition;

        /// <summary>
        /// Parent the view arm was built under; when ViewArmParent no longer matches,
        /// ServiceViewArm rebuilds the copy.
        /// </summary>
        private Transform _viewArmHolds;

        private Transform _crouch;

        /// <summary>
        /// Reflected private field of the controller giving the crouch node's rest position; looked
        /// up once, together with _crouch.
        /// </summary>
        private FieldInfo _crouchRest;

        private bool _crouchLooked;

        /// <summary>
        /// Set while the body is shifted by _shift for the current render; RestoreView subtracts
        /// the same vector.
        /// </summary>
        private bool _shifted;

        private Vector3 _shift;

        /// <summary>
        /// Ticks left before SettleOnBed runs; it decrements each lying Tick and settles when it
        /// reaches zero.
        /// </summary>
        private int _lieSettle;

        private Vector3 _liePlace;

        /// <summary>
        /// Camera pose saved in BeginView before moving it, restored in RestoreView.
        /// </summary>
        private Vector3 _savedCameraPosition;

        private Quaternion _savedCameraRotation;

        private float _lieYaw;

        /// <summary>
        /// Reused for every renderer in ApplyRenderers so no block is allocated per frame.
        /// </summary>
        private MaterialPropertyBlock _block;

        /// <summary>
        /// While not close, the view counts as close when the boom is shorter than this; BeginView
        /// applies the same thresholds.
        /// </summary>
        public const float ViewHeadHideNear = 1f;

        /// <summary>
        /// Once close, the boom must be longer than this before the view stops counting as close.
        /// </summary>
        public const float ViewHeadShowFar = 1.25f;

        /// <summary>
        /// While not close, an aim distance under this makes the view close.
        /// </summary>
        public const float ViewHeadHideAim = 2.6f;

        /// <summary>
        /// Once close, the aim distance must exceed this before the view stops counting as close.
        /// </summary>
        public const float ViewHeadShowAim = 3.2f;

        /// <summary>
        /// When set in third person, Drawn hides the head so it does not fill a camera sitting near
        /// it.
        /// </summary>
        private bool _viewClose;

        private bool _down;

        /// <summary>
        /// Height added above the lying eye; LyingEye adds the same 0.06.
        /// </summary>
        public const float LyingEyeRise = 0.06f;

        /// <summary>
        /// Tilt in degrees from straight up toward the feet; LyingLook uses the same 35.
        /// </summary>
        public const float LyingLookTowardFeet = 35f;

        /// <summary>
        /// Cap on how far above the bed place the lying eye may sit; LyingEye uses the same 0.3.
        /// </summary>
        public const float LyingHeadAboveBed = 0.3f;

        /// <summary>
        /// Last light applied; -1 means none yet, and ApplyRenderers then tints with full
        /// brightness 1.
        /// </summary>
        private float _light = -1f;

        /// <summary>
        /// State name to clip, including null for a miss so a missing clip is not searched for
        /// again until MarkRenderers clears the cache.
        /// </summary>
        private readonly Dictionary<string, AnimationClip> _clips = new Dictionary<string, AnimationClip>(StringComparer.Ordinal);

        private bool _bonesDirty = true;

        private bool _renderersDirty = true;

        /// <summary>
        /// Drawn() value last applied; -1 forces the first ApplyRenderers call to run.
        /// </summary>
        private int _drawnApplied = -1;

        private Renderer[] _viewArmRenderers = Array.Empty<Renderer>();

        private bool _viewArmDirty = true;

        /// <summary>
        /// Seconds into the view arm's swing; -1 means no swing is running.
        /// </summary>
        private float _viewArmSwing = -1f;

        private Quaternion _viewArmRestRotation = Quaternion.identity;

        private static readonly int SpeedParameter = Animator.StringToHash("Speed");

        private static readonly int GroundedParameter = Animator.StringToHash("Grounded");

        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");

        /// <summary>
        /// Hand position in camera space for the empty-hand view arm.
        /// </summary>
        private static readonly Vector3 ViewArmHand = new Vector3(0.79f, 0.22f, 0.47f);

        /// <summary>
        /// Direction in camera space the empty-hand arm reaches along, from shoulder to hand;
        /// normalized at use.
        /// </summary>
        private static readonly Vector3 ViewArmAlong = new Vector3(-0.32f, 0.52f, 0.79f);

        /// <summary>
        /// Offset added to the view arm's rest position at the peak of a swing, scaled by the
        /// half-sine amount.
        /// </summary>
        private static readonly Vector3 ViewArmSwingShift = new Vector3(-0.14f, 0.05f, 0.1f);

        /// <summary>
        /// Where the hand sits in the held item's anchor space when the view arm holds an item.
        /// </summary>
        public static readonly Vector3 ViewHoldGrip = new Vector3(0f, -0.085f, 0.015f);

        public bool ThirdPerson { get; set; }

        /// <summary>
        /// Given eye and look direction, returns the distance to what the view aims at; AimSeen
        /// prefers it over the clearance delegate.
        /// </summary>
        public Func<Vector3, Vector3, float> AimDistance { get; set; }

        public bool FirstPersonBody { get; set; } = true;

        /// <summary>
        /// Only the sign is used; zero counts as the right shoulder.
        /// </summary>
        public float Shoulder { get; set; } = 1f;

        /// <summary>
        /// Smoothed aim distance, the frame it was computed on (-1 for never) and the unsmoothed
        /// value of that frame.
        /// </summary>
        private float _aimSeen = 48f;

        private int _aimFrame = -1;

        private float _aimRaw = 48f;

        public bool ViewClose => _viewClose;


        public bool CameraFree { get; set; }

        public bool Down
        {
            get { return _down; }
            set
            {
                // Going down ends any shot in progress.
                if (value && !_down)
                {
                    // Going down ends any shot in progress.
                    _shotLeft = 0f;
                    _shotClip = null;
                }

                _down = value;
            }
        }

        public bool Lying => _lying;

        public bool BodyShown => ThirdPerson;

        public bool EmptyHand { get; set; }

        /// <summary>
        /// The own body is drawn in first person unless it is already shown in third person or the
        /// player is down.
        /// </summary>
        public bool OwnBodyShown => FirstPersonBody && !BodyShown && !Down;

        public Transform ViewHoldAnchor { get; set; }

        public Vector3 ViewHoldRestPosition { get; set; } = Vector3.zero;

        public Quaternion ViewHoldRestRotation { get; set; } = Quaternion.identity;

        /// <summary>
        /// Needs an empty hand or an item anchor to hang from, plus the arm bone to copy and the
        /// camera.
        /// </summary>
        public bool ViewArmShown => OwnBodyShown && !_lying && (EmptyHand || ViewHoldAnchor != null) && _armBone != null && _camera != null;

        /// <summary>
        /// The camera when the hand is empty or no anchor is set, otherwise the held item's anchor.
        /// </summary>
        private Transform ViewArmParent => EmptyHand || ViewHoldAnchor == null ? (_camera == null ? null : _camera.transform) : ViewHoldAnchor;

        public Transform ViewArm => _viewArm;

        public string State => _state;

        public IxdeZaCharacterRig Rig => _rig;

        public IxdeZaCharacterParts Parts => _parts;

        public GameObject Visual => _visual;

        public float PlanarSpeed => _planar;

        /// <summary>
        /// Throws on a null prefab. The caller's controller and camera may be null; the methods
        /// below check for them. The MarkRenderers subscription is removed in OnDestroy.
        /// </summary>
        public static IxdeZaPlayerAvatar Create(Transform parent, GameObject bodyPrefab, VoxelPlayFirstPersonController controller, Camera camera, Clearance clearance)
        {
            if (bodyPrefab == null)
            {
                throw new ArgumentNullException(nameof(bodyPrefab));
            }

            GameObject shell = new GameObject("IxdeZa Player Avatar");
            shell.transform.SetParent(parent, false);
            IxdeZaPlayerAvatar avatar = shell.AddComponent<IxdeZaPlayerAvatar>();
            avatar._controller = controller;
            avatar._capsule = controller == null ? null : controller.GetComponent<CharacterController>();
            avatar._camera = camera;
            avatar._clearance = clearance;
            avatar._visual = Instantiate(bodyPrefab, shell.transform, false);
            avatar._visual.name = "Character";
            avatar._animator = avatar._visual.GetComponentInChildren<Animator>(true);
            if (avatar._animator != null)
            {
                // AlwaysAnimate keeps the body animating even when none of its renderers are in
                // view.
                avatar._animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }

            avatar._parts = IxdeZaCharacterParts.Attach(avatar._visual);
            avatar._rig = avatar._parts.Rig;
            avatar._stance = IxdeZaSteadyStance.For(avatar._rig);
            avatar._parts.Changed += avatar.MarkRenderers;
            // The head to hide and turn prefers "allhead" and falls back to "head"; _headBone is
            // always "head" and is used for lying geometry.
            avatar._head = avatar._rig.Bone("allhead") ?? avatar._rig.Bone("head");
            avatar._headBone = avatar._rig.Bone("head");
            avatar._eyes = avatar._rig.Bone("eyes");
            avatar._footRight = avatar._rig.Bone("rightfoot");
            avatar._footLeft = avatar._rig.Bone("leftfoot");
            avatar._armBone = avatar._rig.Bone("rightarm");
            avatar._leftArmBone = avatar._rig.Bone("leftarm");
            if (avatar._animator != null)
            {
                // Starts in idle so Animate's first change to locomotion has a state to fade from.
                avatar._animator.Play(IdleState, 0, 0f);
            }

            // Places the shell at the feet at once, before the first Tick.
            avatar.Follow();
            return avatar;
        }

        /// <summary>
        /// A change of the character's parts invalidates renderer settings, the view arm copy, the
        /// collected bone lists and the clip cache.
        /// </summary>
        private void MarkRenderers()
        {
            _renderersDirty = true;
            _viewArmDirty = true;
            _bonesDirty = true;
            _clips.Clear();
        }

        /// <summary>
        /// Scales of zero or below are ignored.
        /// </summary>
        public void SetScale(float scale)
        {
            if (_visual != null && scale > 0f)
            {
                _visual.transform.localScale = Vector3.one * scale;
            }
        }

        public void SetHeld(GameObject model, CharacterHandItem profile)
        {
            if (_rig == null)
            {
                return;
            }

            if (model == null)
            {
                // A null model clears the hand; otherwise the carry mode follows whether the body
                // is lying.
                _rig.ClearHandItem();
            }
            else if (_rig.SetHandItem(model, profile) != null)
            {
                _rig.SetCarry(_lying ? CharacterCarry.SleepingBag : CharacterCarry.Hands);
            }

            // The new or removed item changes which renderers need visibility and tint set.
            _renderersDirty = true;
        }

        /// <summary>
        /// Builds a hand item from a view model: copies it under an inactive template, measures it,
        /// rescales and offsets it so the grip lands at the template origin, passes the template to
        /// SetHeld, then destroys the template whatever happens. An invalid key or null visual
        /// clears the hand.
        /// </summary>
        public void SetHeldFromView(GameObject viewVisual, ContentKey item, bool flat = false)
        {
            if (_rig == null)
            {
                return;
            }

            if (viewVisual == null || !item.IsValid)
            {
                SetHeld(null, default);
                return;
            }

            GameObject made = new GameObject("Held template");
            // The template is inactive, so the copy under it stays inactive in the hierarchy while
            // it is measured.
            made.SetActive(false);
            try
            {
                GameObject visual = UnityEngine.Object.Instantiate(viewVisual, made.transform, false);
                visual.name = "Visual";
                visual.SetActive(true);
                visual.transform.localPosition = Vector3.zero;
                visual.transform.localRotation = Quaternion.Euler(0f, -90f, 0f);
                visual.transform.localScale = Vector3.one;
                bool any = false;
                Bounds whole = new Bounds();
                List<Vector3> shape = new List<Vector3>();
                // Measures in template space: readable meshes give their vertices for the grip,
                // and every mesh gives its eight bound corners for the overall bounds.
                foreach (MeshFilter filter in visual.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (filter.sharedMesh == null)
                    {
                        continue;
                    }

                    if (filter.sharedMesh.isReadable)
                    {
                        foreach (Vector3 vertex in filter.sharedMesh.vertices)
                        {
                            shape.Add(made.transform.InverseTransformPoint(filter.transform.TransformPoint(vertex)));
                        }
                    }

                    Bounds local = filter.sharedMesh.bounds;
                    // Bits 0, 1 and 2 of i pick min or max on x, y and z; for example i = 5 picks
                    // max x, min y, max z.
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 corner = new Vector3(
                            (i & 1) == 0 ? local.min.x : local.max.x,
                            (i & 2) == 0 ? local.min.y : local.max.y,
                            (i & 4) == 0 ? local.min.z : local.max.z);
                        Vector3 point = made.transform.InverseTransformPoint(filter.transform.TransformPoint(corner));
                        if (!any)
                        {
                            whole = new Bounds(point, Vector3.zero);
                            any = true;
                        }
                        else
                        {
                            whole.Encapsulate(point);
                        }
                    }
                }

                // Every part of the held model renders on the default layer and
                // is never forced off.
                foreach (Transform node in visual.GetComponentsInChildren<Transform>(true))
                {
                    node.gameObject.layer = 0;
                }

                foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
                {
                    renderer.forceRenderingOff = false;
                }

                // A model with no meshes clears the hand.
                if (!any)
                {
                    SetHeld(null, default);
                    return;
                }

                Vector3 size = whole.size;
                float longest = Mathf.Max(size.x, size.y, size.z);
                float shortest = Mathf.Min(size.x, size.y, size.z);
                // A model of near-zero size clears the hand as well.
                if (longest < 0.0001f)
                {
                    SetHeld(null, default);
                    return;
                }

                // Flat and block-like models are held small; anything else is
                // scaled to a fixed length.
                bool sheet = (shortest / longest) > 0.6f || flat;
                float build = (flat ? 0.2f : sheet ? 0.24f : 0.5f) / longest;
                visual.transform.localScale = Vector3.one * build;

                // Points were taken before the scale was set, so they are multiplied by build
                // here.
                Vector3 heart = whole.center * build;
                Vector3 grasp = heart;
                if (!sheet && shape.Count > 0)
                {
                    // The grip sits at the average of the model's lowest tenth.
                    float wrist = whole.min.y + (size.y * 0.1f);
                    Vector3 balance = Vector3.zero;
                    int resting = 0;
                    foreach (Vector3 point in shape)
                    {
                        if (point.y > wrist)
                        {
                            continue;
                        }

                        balance += point;
                        resting++;
                    }

                    if (resting > 0)
                    {
                        grasp = (balance / resting) * build;
                    }
                }

                // x and z put the grip on the template's vertical axis; sheets are centred
                // vertically, raised 0.02, while other models hang with their bottom 0.1 below the
                // origin.
                visual.transform.localPosition = new Vector3(
                    -grasp.x,
                    sheet ? -heart.y + 0.02f : -(whole.min.y * build) - 0.1f,
                    -grasp.z);
                SetHeld(
                    made,
                    new CharacterHandItem(
                        item,
                        CharacterGrip.Carried,
                        CharacterStowPlace.None,
                        CharacterItemRole.Tool));
            }
            finally
            {
                // Destroy is deferred in play mode; edit mode needs DestroyImmediate.
                if (Application.isPlaying)
                {
                    Destroy(made);
                }
                else
                {
                    DestroyImmediate(made);
                }
            }
        }

        public bool BowRaised { get; set; }

        public float BowDraw { get; set; }

        public bool BowNocked { get; set; }

        public GameObject ArrowModel { get; set; }

        public float BowAim => _bowAim;

        private const float BowRaiseSeconds = 0.18f;

        // The shown draw follows the real one up at once and eases back down.
        private float _bowAim;

        private float _bowShownDraw;

        /// <summary>
        /// Eases the bow up over BowRaiseSeconds, lets the shown draw jump up but ease down, passes
        /// aim, draw and camera pitch to the rig, and nocks or clears the arrow only when that
        /// state changes.
        /// </summary>
        private void ServiceBow(float dt)
        {
            if (_rig == null)
            {
                return;
            }

            bool raised = BowRaised && !Down && !_lying;
            // Example: with dt 0.018 the aim moves 0.1 a frame, so a full raise takes 10 frames.
            _bowAim = Mathf.MoveTowards(_bowAim, raised ? 1f : 0f, dt / BowRaiseSeconds);
            float target = Mathf.Clamp01(BowDraw);
            // A release falls at ViewAimFollow per second, so a full draw drops to zero in about
            // 0.07 seconds.
            _bowShownDraw = target < _bowShownDraw ? Mathf.MoveTowards(_bowShownDraw, target, dt * ViewAimFollow) : target;
            _rig.BowAim = _bowAim;
            _rig.BowDraw = _bowShownDraw;
            // DeltaAngle turns the 0 to 360 euler pitch into -180 to 180, positive looking down.
            _rig.BowPitch = _camera != null ? Mathf.DeltaAngle(0f, _camera.transform.eulerAngles.x) : 0f;
            // The arrow shows only once the bow is more than half raised.
            bool nocked = BowNocked && _bowAim > 0.5f && ArrowModel != null;
            IxdeZaBowString bowString = _rig.BowString;
            if (bowString != null && nocked != bowString.Nocked)
            {
                bowString.Nock(nocked ? ArrowModel : null, 0);
                // The arrow added or removed needs visibility and tint set.
                _renderersDirty = true;
            }
        }

        public void Swing()
        {
            // Swing and Use also restart the first-person arm swing; Hurt does not.
            Shot(SwingState, 0.5f);
            _viewArmSwing = 0f;
        }

        public void Use()
        {
            Shot(UseState, 0.6f);
            _viewArmSwing = 0f;
        }

        public void Hurt()
        {
            Shot(HurtState, 0.45f);
        }

        /// <summary>
        /// Non-null only while a clip-layered shot is running.
        /// </summary>
        public string UpperBodyShot => _shotLeft > 0f && _shotClip != null ? _shot : null;

        /// <summary>
        /// Ignored with no animator, while down or lying, or when layer 0 has no such state. With a
        /// matching clip the shot is layered by LayShot; otherwise it crossfades as a full state,
        /// which Animate holds while _shotLeft is positive.
        /// </summary>
        private void Shot(string state, float seconds)
        {
            if (_animator == null || Down || _lying || !_animator.HasState(0, Animator.StringToHash(state)))
            {
                return;
            }

            _shot = state;
            _shotLeft = seconds;
            _shotElapsed = 0f;
            _shotClip = ClipOf(state);
            _animator.speed = 1f;
            if (_shotClip != null)
            {
                // Played over the walk cycle by the late pass, so walking and the
                // swing overlap instead of the swing shortening the step.
                return;
            }

            _state = state;
            _animator.CrossFadeInFixedTime(state, 0.06f, 0, 0f);
        }

        /// <summary>
        /// Searches the animator controller's clips by exact name and caches the result, misses
        /// included.
        /// </summary>
        private AnimationClip ClipOf(string state)
        {
            if (_clips.TryGetValue(state, out AnimationClip clip))
            {
                return clip;
            }

            AnimationClip found = null;
            RuntimeAnimatorController controller = _animator == null ? null : _animator.runtimeAnimatorController;
            if (controller != null)
            {
                foreach (AnimationClip candidate in controller.animationClips)
                {
                    if (candidate == null || !string.Equals(candidate.name, state, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    found = candidate;
                    break;
                }
            }

            _clips[state] = found;
            return found;
        }

        /// <summary>
        /// Splits the rig into the bones a shot may move and the bones that must keep the walk, and
        /// sizes the pose arrays to match.
        /// </summary>
        private void CollectBones()
        {
            _bonesDirty = false;
            List<Transform> upper = new List<Transform>();
            List<Transform> lower = new List<Transform>();
            Transform up = _rig == null ? null : _rig.Bone("upbody");
            Transform down = _rig == null ? null : _rig.Bone("downbody");
            if (up != null)
            {
                // GetComponentsInChildren lists the upbody bone itself first, which LayShot relies
                // on for _upperBones[0].
                upper.AddRange(up.GetComponentsInChildren<Transform>(true));
            }

            if (down != null)
            {
                lower.AddRange(down.GetComponentsInChildren<Transform>(true));
            }

            // The animator and the bones that carry the whole character belong
            // to the walk.
            if (_animator != null)
            {
                lower.Add(_animator.transform);
            }

            foreach (string name in new[] { "root", "allbody" })
            {
                Transform bone = _rig == null ? null : _rig.Bone(name);
                if (bone != null)
                {
                    lower.Add(bone);
                }
            }

            _upperBones = upper.ToArray();
            _lowerBones = lower.ToArray();
            _upperPosition = new Vector3[_upperBones.Length];
            _upperRotation = new Quaternion[_upperBones.Length];
            _upperScale = new Vector3[_upperBones.Length];
            _lowerPosition = new Vector3[_lowerBones.Length];
            _lowerRotation = new Quaternion[_lowerBones.Length];
            _lowerScale = new Vector3[_lowerBones.Length];
        }

        // SampleAnimation writes every channel, so the lower body's pose is
        // recorded and put back after sampling; the upper body then eases into
        // and out of the swing by how far into the shot it is.
        private void LayShot(float dt)
        {
            // Runs after the animator has written this frame's walk pose, so the sample overwrites
            // it and the walk parts are put back.
            if (_shotClip == null || _shotLeft <= 0f || _animator == null || Down || _lying)
            {
                return;
            }

            if (_bonesDirty || _upperBones == null)
            {
                CollectBones();
            }

            if (_upperBones.Length == 0 || _lowerBones.Length == 0)
            {
                return;
            }

            _shotElapsed += dt;
            // Ramps in over the first 0.06 seconds and out over the last 0.1; example: 0.03
            // seconds in gives 0.5, as does 0.05 seconds left, and mid-shot gives 1.
            float blend = Mathf.Clamp01(_shotElapsed / 0.06f) * Mathf.Clamp01(_shotLeft / 0.1f);
            for (int i = 0; i < _lowerBones.Length; i++)
            {
                Transform bone = _lowerBones[i];
                if (bone == null)
                {
                    continue;
                }

                _lowerPosition[i] = bone.localPosition;
                _lowerRotation[i] = bone.localRotation;
                _lowerScale[i] = bone.localScale;
            }

            for (int i = 0; i < _upperBones.Length; i++)
            {
                Transform bone = _upperBones[i];
                if (bone == null)
                {
                    continue;
                }

                _upperPosition[i] = bone.localPosition;
                _upperRotation[i] = bone.localRotation;
                _upperScale[i] = bone.localScale;
            }

            // Sampling past the clip's end holds its last frame.
            _shotClip.SampleAnimation(_animator.gameObject, Mathf.Min(_shotElapsed, _shotClip.length));
            for (int i = 0; i < _lowerBones.Length; i++)
            {
                Transform bone = _lowerBones[i];
                if (bone == null)
                {
                    continue;
                }

                bone.localPosition = _lowerPosition[i];
                bone.localRotation = _lowerRotation[i];
                bone.localScale = _lowerScale[i];
            }

            Transform top = _upperBones[0];
            if (top != null)
            {
                // The upper body keeps the turn it had before the swing,
                // relative to its rest.
                Quaternion restTwist = _rig.RestLocal("upbody").rotation;
                // Result = pre-swing rotation * inverse(rest) * sampled, so whatever turn the
                // upper body had away from rest is kept on top of the sampled pose.
                top.localRotation = _upperRotation[0] * Quaternion.Inverse(restTwist) * top.localRotation;
            }

            // At full blend the sampled pose stands as is.
            if (blend >= 0.999f)
            {
                return;
            }

            for (int i = 0; i < _upperBones.Length; i++)
            {
                Transform bone = _upperBones[i];
                if (bone == null)
                {
                    continue;
                }

                // Blends from the pre-swing pose toward the sampled pose by blend.
                bone.localPosition = Vector3.Lerp(_upperPosition[i], bone.localPosition, blend);
                bone.localRotation = Quaternion.Slerp(_upperRotation[i], bone.localRotation, blend);
                bone.localScale = Vector3.Lerp(_upperScale[i], bone.localScale, blend);
            }
        }

        /// <summary>
        /// Puts the body at the bed place and yaw, cancels any shot and stows a held item in the
        /// sleeping bag carry. With _lieSettle at 3, SettleOnBed runs on the third lying Tick.
        /// </summary>
        public void LieOn(Vector3 place, float yawDegrees)
        {
            _lying = true;
            _liePlace = place;
            _lieYaw = yawDegrees;
            _lieSettle = 3;
            _shotLeft = 0f;
            transform.SetPositionAndRotation(place, Quaternion.Euler(0f, yawDegrees, 0f));
            if (_rig != null && _rig.HandItem != null)
            {
                _rig.SetCarry(CharacterCarry.SleepingBag);
            }

            _renderersDirty = true;
        }

        /// <summary>
        /// Shows the cape again, returns a held item to the hands and clears the last feet position
        /// so the first step after getting up is not measured as a jump from the bed.
        /// </summary>
        public void GetUp()
        {
            if (!_lying)
            {
                return;
            }

            _lying = false;
            // The cape hidden while lying shows again.
            Transform restored = _rig == null ? null : _rig.Bone("cape");
            if (restored != null)
            {
                restored.localScale = Vector3.one;
            }

            if (_rig != null && _rig.HandItem != null)
            {
                _rig.SetCarry(CharacterCarry.Hands);
            }

            _hasLastFeet = false;
            _renderersDirty = true;
            Follow();
        }

        /// <summary>
        /// Clamps light to 0.12 to 1 and ignores changes under 0.01, so slowly varying light does
        /// not re-tint every frame; example: 0.5 then 0.505 is ignored.
        /// </summary>
        public void ApplyLight(float light)
        {
            light = Mathf.Clamp(light, 0.12f, 1f);
            if (Mathf.Abs(light - _light) < 0.01f)
            {
                return;
            }

            _light = light;
            _renderersDirty = true;
        }

        /// <summary>
        /// Bottom centre of the enabled capsule; else the controller position less half the capsule
        /// height, or 0.9 with no capsule; else this object's own position.
        /// </summary>
        public Vector3 Feet()
        {
            if (_capsule != null && _capsule.enabled)
            {
                Bounds b = _capsule.bounds;
                return new Vector3(b.center.x, b.min.y, b.center.z);
            }

            if (_controller != null)
            {
                Vector3 c = _controller.transform.position;
                float half = _capsule == null ? 0.9f : _capsule.height * 0.5f;
                return new Vector3(c.x, c.y - half, c.z);
            }

            return transform.position;
        }

        /// <summary>
        /// Only yaw is copied, so the body stays upright when the view pitches.
        /// </summary>
        private void Follow()
        {
            if (_controller == null)
            {
                return;
            }

            transform.SetPositionAndRotation(Feet(), Quaternion.Euler(0f, _controller.transform.eulerAngles.y, 0f));
        }

        private void LateUpdate()
        {
            // The stance runs before Tick, so Tick's animator state changes and layering follow it
            // each frame.
            if (_stance != null && _visual != null && _visual.activeInHierarchy)
            {
                _stance.Apply(_animator, Time.deltaTime);
            }

            Tick(Time.deltaTime);
        }

        /// <summary>
        /// Called from LateUpdate; returns at once when there is no body.
        /// </summary>
        public void Tick(float dt)
        {
            if (_visual == null)
            {
                return;
            }

            if (_lying)
            {
                // Counts down once per lying Tick; SettleOnBed can add one back to retry on the
                // next Tick.
                if (_lieSettle > 0 && --_lieSettle == 0)
                {
                    SettleOnBed();
                }

                // The cape is hidden for the length of the lie.
                Transform cape = _rig == null ? null : _rig.Bone("cape");
                if (cape != null)
                {
                    cape.localScale = Vector3.zero;
                }
            }
            else
            {
                Follow();
                Vector3 feet = transform.position;
                // Example: at dt 1/60 the smoothing factor is 1 - e^-0.2, about 0.18; a measured
                // speed over 40 units per second counts as a teleport and zeroes the speed.
                if (_hasLastFeet && dt > 0.0001f)
                {
                    Vector3 step = feet - _lastFeet;
                    float measured = new Vector2(step.x, step.z).magnitude / dt;
                    _planar = measured > 40f ? 0f : Mathf.Lerp(_planar, measured, 1f - Mathf.Exp(-dt * 12f));
                }

                _lastFeet = feet;
                _hasLastFeet = true;
            }

            // The own body sits back behind the eyes in first person.
            float setBack = OwnBodyShown && !_lying ? SetBackFromTheEyes() * _visual.transform.localScale.z : 0f;
            // Written only when it changes.
            if (!Mathf.Approximately(_visual.transform.localPosition.z, -setBack))
            {
                _visual.transform.localPosition = new Vector3(0f, 0f, -setBack);
            }

            // Order matters: Animate picks the state before LayShot layers the shot, the view arm
            // is built before ApplyRenderers tints it, and the head turn comes last.
            ServiceArmsDown();
            ServiceBow(dt);
            Animate(dt);
            LayShot(dt);
            ServiceViewArm(dt);
            ApplyRenderers();

            // The head turns after the animator has written it, following the
            // camera pitch.
            if (_head != null && !_lying && !Down && _camera != null && BodyShown)
            {
                float pitch = Mathf.DeltaAngle(0f, _camera.transform.eulerAngles.x);
                // Example: a pitch of 30 becomes 18 degrees of head turn about the avatar's right
                // axis; the cap is 24.
                _head.rotation = Quaternion.AngleAxis(Mathf.Clamp(pitch, -40f, 40f) * 0.6f, transform.right) * _head.rotation;
            }
        }

        /// <summary>
        /// Feeds speed and grounded to the animator, picks one target state and crossfades to it
        /// when it changes.
        /// </summary>
        private void Animate(float dt)
        {
            if (_animator == null)
            {
                return;
            }

            bool moving = !_lying && _planar > 0.35f;
            bool grounded = true;
            bool sneaking = false;
            bool running = false;
            if (_controller != null)
            {
                // Flying, swimming and being in water count as grounded, so they do not show as
                // airborne.
                grounded = _controller.isGrounded || _controller.isFlying || _controller.isSwimming || _controller.isInWater;
                sneaking = _controller.isCrouched;
                running = _controller.isRunning;
            }

            _airborne = grounded ? 0f : _airborne + dt;
            if (_shotLeft > 0f)
            {
                _shotLeft -= dt;
            }

            // One target state at a time.
            string target;
            if (Down)
            {
                target = DeathState;
            }
            else if (_lying)
            {
                target = SleepState;
            }
            else if (_shotLeft > 0f && _shotClip == null)
            {
                // A shot without a clip of its own plays as a full state.
                target = _shot;
            }
            else if (sneaking)
            {
                target = SneakState;
            }
            else
            {
                target = "locomotion";
            }

            // A state missing from layer 0 falls back to the walk cycle.
            if (target != "locomotion" && !_animator.HasState(0, Animator.StringToHash(target)))
            {
                target = "locomotion";
            }

            bool full = target != "locomotion";
            // Grounded stays true for full states and for the first 0.18 seconds off the ground,
            // so short drops do not flicker.
            _animator.SetBool(GroundedParameter, full || _airborne < 0.18f);
            // Speed 0 when still or in a full state, 3 running, 1 walking.
            _animator.SetFloat(SpeedParameter, full || !moving ? 0f : running ? 3f : 1f);
            // The sneak clip is a single held pose, so it is frozen while
            // standing still.
            _animator.speed = target == SneakState && _state == SneakState && !moving && !_animator.IsInTransition(0) ? 0f : 1f;
            bool swinging = _shotLeft > 0f && _shotClip != null && (_shot == SwingState || _shot == UseState);
            if (_rig != null)
            {
                // Working is set during a layered swing or use and when a swing or use plays as a
                // full state.
                _rig.Working = swinging || target == SwingState || target == UseState;
            }

            if (target == _state)
            {
                return;
            }

            string previous = _state;
            _state = target;
            if (full)
            {
                // Sleep snaps in with no fade; other full states fade over 0.12 seconds.
                _animator.CrossFadeInFixedTime(target, target == SleepState ? 0f : 0.12f);
                return;
            }

            // Back to the walk cycle through idle.
            if (previous != null)
            {
                // The first call, with no previous state, leaves the idle Create started.
                _animator.CrossFadeInFixedTime(IdleState, 0.15f);
            }
        }

        // Turns the lying body to face along the bed and centres it on the
        // bed's place once the sleep state is current.
        private void SettleOnBed()
        {
            // Needs the head and both feet; without them the body stays as LieOn placed it.
            if (_headBone == null || _footRight == null || _footLeft == null)
            {
                return;
            }

            if (_animator != null && !_animator.GetCurrentAnimatorStateInfo(0).IsName(SleepState))
            {
                // Until the sleep state is current, try again next frame.
                _lieSettle++;
                return;
            }

            // Horizontal direction from head to the midpoint of the feet; under 0.2 long (squared
            // 0.04) it gives no usable facing.
            Vector3 aim = (_footRight.position + _footLeft.position) * 0.5f - _headBone.position;
            aim.y = 0f;
            if (aim.sqrMagnitude < 0.04f)
            {
                return;
            }

            float facing = Mathf.Atan2(aim.x, aim.z) * Mathf.Rad2Deg;
            // Example: head-to-feet facing 80 and bed yaw 90 give DeltaAngle 10, turning the body
            // 10 degrees so head-to-feet lies along the bed yaw.
            transform.rotation = Quaternion.Euler(0f, transform.eulerAngles.y + Mathf.DeltaAngle(facing, _lieYaw), 0f);
            // The midpoint between head and feet is moved horizontally onto the bed place.
            Vector3 crownCentre = 0.5f * (_headBone.position + (_footRight.position + _footLeft.position) * 0.5f);
            Vector3 drift = _liePlace - crownCentre;
            drift.y = 0f;
            transform.position += drift;
        }

        // How far the body sits behind the eyes; further as the view looks down.
        private float SetBackFromTheEyes()
        {
            if (_camera == null)
            {
                return FirstPersonSetBack;
            }

            // Example: pitch 0 with a 60 field of view gives 30 + 5 - 90 = -55, tan is about
            // -1.43, 0.12 - 0.21 is below the least, so 0.11; pitch 80 gives 25, tan about 0.47,
            // so about 0.19.
            float pitch = Mathf.Clamp(Mathf.DeltaAngle(0f, _camera.transform.eulerAngles.x) + (_camera.fieldOfView * 0.5f) + FirstPersonShoulderMargin - 90f, -80f, 80f);
            return Mathf.Clamp(FirstPersonChestFront + (FirstPersonShoulderDrop * Mathf.Tan(pitch * Mathf.Deg2Rad)), FirstPersonSetBackLeast, FirstPersonSetBack);
        }

        // What of the body is drawn: 0 nothing, 2 all, 3 all but the head; in
        // first person 1, plus 4 with the view arm and 8 with the arms shown.
        private int Drawn()
        {
            if (BodyShown)
            {
                return _viewClose && ThirdPerson && !_lying ? 3 : 2;
            }

            // Example: first person with the view arm shown and the arms down gives 5 | 8 = 13.
            return OwnBodyShown ? (ViewArmShown ? 5 : 1) | ((_armsDown || _lying) ? 8 : 0) : 0;
        }

        /// <summary>
        /// With no camera the arms stay down. Example: they go down past pitch 50 and come back up
        /// only at 45 or less.
        /// </summary>
        private void ServiceArmsDown()
        {
            if (_camera == null)
            {
                _armsDown = true;
                return;
            }

            float pitch = Mathf.DeltaAngle(0f, _camera.transform.eulerAngles.x);
            float from = FirstPersonArmsFromPitch - (_armsDown ? FirstPersonArmsHysteresis : 0f);
            _armsDown = pitch > from;
        }

        /// <summary>
        /// Does nothing unless renderers are dirty or Drawn changed. Hidden renderers are set to
        /// shadows only, so the body still casts a shadow.
        /// </summary>
        private void ApplyRenderers()
        {
            int drawn = Drawn();
            if (!_renderersDirty && drawn == _drawnApplied)
            {
                return;
            }

            _renderersDirty = false;
            _drawnApplied = drawn;
            _block ??= new MaterialPropertyBlock();
            // The light only dims and never lifts a texture.
            float value = _light < 0f ? 1f : _light;
            Color tint = new Color(value, value, value, 1f);
            Transform held = _rig == null || _rig.HandItem == null ? null : _rig.HandItem.transform;
            foreach (Renderer renderer in _visual.GetComponentsInChildren<Renderer>(true))
            {
                bool shown = drawn == 2;
                if (drawn == 3)
                {
                    // Mode 3: everything but the head.
                    shown = _head == null || !renderer.transform.IsChildOf(_head);
                }
                else if (drawn != 0 && drawn != 2)
                {
                    Transform part = renderer.transform;
                    bool whole = (drawn & 8) != 0;
                    bool draws = (drawn & 4) != 0;
                    // First person: hide the head and the held item, the right arm when the view
                    // arm draws it (bit 4 implies the arm bone exists), and both arms unless bit 8
                    // is set.
                    shown = !((_head != null && part.IsChildOf(_head))
                           || (held != null && part.IsChildOf(held))
                           || (draws && part.IsChildOf(_armBone))
                           || (!whole && ((_armBone != null && part.IsChildOf(_armBone)) || (_leftArmBone != null && part.IsChildOf(_leftArmBone)))));
                }

                renderer.shadowCastingMode = shown ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
                renderer.GetPropertyBlock(_block);
                _block.SetColor(BaseColor, tint);
                renderer.SetPropertyBlock(_block);
            }

            // The view arm copy gets the same tint as the body.
            foreach (Renderer renderer in _viewArmRenderers)
            {
                if (renderer == null)
                {
                    continue;
                }

                renderer.GetPropertyBlock(_block);
                _block.SetColor(BaseColor, tint);
                renderer.SetPropertyBlock(_block);
            }
        }

        /// <summary>
        /// Destroy is deferred in play mode; edit mode needs DestroyImmediate.
        /// </summary>
        private static void Kill(GameObject made)
        {
            if (Application.isPlaying)
            {
                Destroy(made);
            }
            else
            {
                DestroyImmediate(made);
            }
        }

        /// <summary>
        /// The first-person right arm: a copy of the body's arm bone with every part hanging from
        /// it, hung from the camera when the hand is empty (the hand at ViewArmHand, the arm
        /// reaching along ViewArmAlong, rolled by ViewArmRoll) or from the held item's anchor,
        /// whose grip the hand then holds (ViewHoldGrip). The body's own arm stays as it is; its
        /// copy casts no shadow and is tinted with the body.
        /// </summary>
        private void BuildViewArm()
        {
            // Any previous copy goes first; the build runs when the copy is dirty, missing or its
            // parent changed.
            if (_viewArm != null)
            {
                Kill(_viewArm.gameObject);
            }

            _viewArm = null;
            _viewArmRenderers = Array.Empty<Renderer>();
            _viewArmDirty = false;
            _viewArmHolds = ViewArmParent;
            if (_armBone == null || _viewArmHolds == null)
            {
                return;
            }

            // The grip bone is preferred, with the hand bone as fallback.
            Transform grip = _rig != null ? (_rig.Bone("rightgrip") ?? _rig.Bone("righthand")) : null;
            // The hand in the arm's own space; with no hand bone the arm is taken as one unit long.
            Vector3 hand = grip != null ? _armBone.InverseTransformPoint(grip.position) : Vector3.down;
            GameObject copy = Instantiate(_armBone.gameObject, _viewArmHolds, false);
            copy.name = "View arm";
            Transform arm = copy.transform;
            // The item in the body's hand is not copied: the held view draws it.
            if (_rig != null && _rig.HandItem != null && _rig.HandItem.transform.IsChildOf(_armBone))
            {
                // Path from the arm bone down to the item; example: item "Sword" under "righthand"
                // gives "righthand/Sword", found in the copy under the same names.
                string path = _rig.HandItem.name;
                for (Transform step = _rig.HandItem.transform.parent; step != _armBone; step = step.parent)
                {
                    path = step.name + "/" + path;
                }

                Transform twin = arm.Find(path);
                if (twin != null)
                {
                    // Unparented before the deferred destroy so the copy's renderer list below no
                    // longer includes it.
                    twin.SetParent(null, false);
                    Kill(twin.gameObject);
                }
            }

            // The arm's world scale becomes its local scale under the new parent.
            arm.localScale = _armBone.lossyScale;
            // Hanging from the camera means the empty-hand pose; otherwise the hand holds the
            // anchor's grip.
            bool empty = _viewArmHolds == (_camera == null ? null : _camera.transform);
            Vector3 target = empty ? ViewArmHand : ViewHoldGrip;
            Vector3 along = empty ? ViewArmAlong.normalized : Vector3.forward;
            Vector3 reach = Vector3.Scale(hand, arm.localScale);
            Quaternion rotation = Quaternion.AngleAxis(ViewArmRoll, along)
                * Quaternion.FromToRotation(reach.sqrMagnitude > 0f ? reach.normalized : Vector3.down, along);
            // Turns the shoulder-to-hand vector onto along, then places the shoulder so the hand
            // lands on target; example: reach (0, -0.6, 0) held along forward puts the shoulder
            // 0.6 behind the grip.
            arm.localRotation = rotation;
            arm.localPosition = target - rotation * reach;
            _viewArm = arm;
            _viewArmRestPosition = arm.localPosition;
            _viewArmRestRotation = arm.localRotation;
            _viewArmRenderers = copy.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in _viewArmRenderers)
            {
                // The copy casts no shadow; the body's own arm still does.
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            _renderersDirty = true;
        }

        /// <summary>
        /// Builds or rebuilds the copy when needed, shows or hides it and drives its swing.
        /// </summary>
        private void ServiceViewArm(float dt)
        {
            bool shown = ViewArmShown;
            if (shown && (_viewArmDirty || _viewArm == null || _viewArmHolds != ViewArmParent))
            {
                BuildViewArm();
            }

            if (_viewArm == null)
            {
                return;
            }

            if (_viewArm.gameObject.activeSelf != shown)
            {
                _viewArm.gameObject.SetActive(shown);
            }

            if (!shown)
            {
                // Hiding the arm also ends any swing.
                _viewArmSwing = -1f;
                return;
            }

            // Held on an item's anchor the arm stays at rest and does not swing.
            if (_viewArmHolds != null && _viewArmHolds != _camera.transform)
            {
                _viewArmSwing = -1f;
                _viewArm.localPosition = _viewArmRestPosition;
                _viewArm.localRotation = _viewArmRestRotation;
                return;
            }

            float amount = 0f;
            if (_viewArmSwing >= 0f)
            {
                _viewArmSwing += dt;
                if (_viewArmSwing >= ViewArmSwingSeconds)
                {
                    _viewArmSwing = -1f;
                }
                else
                {
                    // Half-sine: 0 at the start, 1 at 0.14 seconds, 0 at 0.28.
                    amount = Mathf.Sin(_viewArmSwing / ViewArmSwingSeconds * Mathf.PI);
                }
            }

            _viewArm.localPosition = _viewArmRestPosition + ViewArmSwingShift * amount;
            _viewArm.localRotation = Quaternion.Euler(ViewArmSwingDegrees * amount, 0f, 0f) * _viewArmRestRotation;
        }

        /// <summary>
        /// Offsets from the eye toward the shoulder as far as clearance allows, then backs off
        /// along the rear of the look as far as clearance allows, and keeps at least ViewNearest
        /// from the eye. Example: with nothing hit the shoulder part is its full 0.85 and the boom
        /// 4.2; a wall 1 behind gives 0.75.
        /// </summary>
        public Vector3 ViewPosition(Vector3 eye, Quaternion look)
        {
            // Right or left by the sign of Shoulder, plus a rise, in world space.
            Vector3 shoulder = look * Vector3.right * (ViewSide * Mathf.Sign(Shoulder == 0f ? 1f : Shoulder)) + Vector3.up * ViewRise;
            float sideline = shoulder.magnitude;
            Vector3 offset = eye;
            if (sideline > 0.0001f)
            {
                Vector3 sideways = shoulder / sideline;
                offset = eye + (sideways * Mathf.Clamp(Clear(eye, sideways, sideline + ViewMargin) - ViewMargin, 0f, sideline));
            }

            Vector3 rearward = look * Vector3.back;
            float distance = Mathf.Clamp(Clear(offset, rearward, ViewDistance + ViewMargin) - ViewMargin, 0f, ViewDistance);
            Vector3 position = offset + (rearward * distance);
            if ((position - eye).sqrMagnitude < ViewNearest * ViewNearest)
            {
                position = eye + (rearward * ViewNearest);
            }

            return position;
        }

        /// <summary>
        /// With no delegate the full length counts as clear.
        /// </summary>
        private float Clear(Vector3 from, Vector3 direction, float length)
        {
            return _clearance == null ? length : Mathf.Clamp(_clearance(from, direction, length), 0f, length);
        }

        /// <summary>
        /// Turns the camera at place toward a point aim ahead of the eye along look, with aim
        /// clamped to 1.5 to 48, keeping look's up for roll; a zero direction keeps look.
        /// </summary>
        public static Quaternion ViewLook(Vector3 place, Vector3 eye, Quaternion look, float aim)
        {
            Vector3 toward = eye + (look * Vector3.forward * Mathf.Clamp(aim, ViewAimNearest, ViewAimReach)) - place;
            return toward.sqrMagnitude <= 0.000001f
                ? look
                : Quaternion.LookRotation(toward, look * Vector3.up);
        }

        // The aim distance the view follows, smoothed once per frame; the raw
        // one is kept as well.
        private float AimSeen(Vector3 eye, Quaternion look)
        {
            // Cached once per frame, so repeated calls in one frame get the same value.
            if (_aimFrame == Time.frameCount)
            {
                return _aimSeen;
            }

            // A fresh or stale filter takes the new aim at once.
            bool reset = _aimFrame < 0 || Time.frameCount - _aimFrame > 2;
            _aimFrame = Time.frameCount;
            Vector3 direction = look * Vector3.forward;
            // AimDistance is preferred, then the clearance probe, then the full reach.
            float raw = AimDistance != null ? AimDistance(eye, direction) : _clearance != null ? _clearance(eye, direction, ViewAimReach) : ViewAimReach;
            raw = Mathf.Clamp(raw, ViewAimNearest, ViewAimReach);
            _aimRaw = raw;
            // Unscaled time keeps the smoothing going when the time scale is zero; example: at
            // 1/60 seconds the factor is about 0.21.
            _aimSeen = reset ? raw : Mathf.Lerp(_aimSeen, raw, 1f - Mathf.Exp(-ViewAimFollow * Time.unscaledDeltaTime));
            return _aimSeen;
        }

        private void OnEnable()
        {
            // Scriptable render pipeline callbacks wrap each camera's render, so the camera and
            // body moves happen only for the duration of a render.
            RenderPipelineManager.beginCameraRendering += BeginView;
            RenderPipelineManager.endCameraRendering += EndView;
        }

        private void OnDisable()
        {
            RenderPipelineManager.beginCameraRendering -= BeginView;
            RenderPipelineManager.endCameraRendering -= EndView;
            // Puts back any camera or body move still in place when the component is disabled.
            RestoreView();
        }

        // How far the controller's crouch node sits from its rest, so the drawn
        // body follows the crouch.
        private Vector3 DrawnShift()
        {
            if (_controller == null || _lying)
            {
                return Vector3.zero;
            }

            // The node and the reflected field are looked up only once.
            if (!_crouchLooked)
            {
                _crouchLooked = true;
                _crouch = _controller.transform.Find("Crouch");
                // May be null, in which case only the horizontal offset is used.
                _crouchRest = typeof(VoxelPlayFirstPersonController).GetField("crouchLocalPosition", BindingFlags.NonPublic | BindingFlags.Instance);
            }

            if (_crouch == null || _crouch.parent != _controller.transform)
            {
                return Vector3.zero;
            }

            Vector3 rest = Vector3.zero;
            bool resting = false;
            if (_crouchRest != null)
            {
                try
                {
                    // A failed read leaves resting false and the rest at zero.
                    rest = (Vector3)_crouchRest.GetValue(_controller);
                    resting = true;
                }
                catch (Exception)
                {
                }
            }

            // Without a rest value the node's offset from the controller position is used with its
            // height dropped.
            Vector3 target = _crouch.position - _controller.transform.TransformPoint(rest);
            if (!resting)
            {
                target.y = 0f;
            }

            // Offsets over 1.5 (squared 2.25) are ignored.
            return target.sqrMagnitude > 2.25f ? Vector3.zero : target;
        }

        /// <summary>
        /// Only for this avatar's camera. Shifts the body by the crouch offset once per render,
        /// then, unless already moved, places the camera for third person or lying and saves its
        /// pose for EndView.
        /// </summary>
        private void BeginView(ScriptableRenderContext context, Camera camera)
        {
            if (camera == null || camera != _camera)
            {
                return;
            }

            if (!_shifted)
            {
                _shift = DrawnShift();
                if (_shift.sqrMagnitude > 0.0000000001f)
                {
                    transform.position += _shift;
                    _shifted = true;
                }
            }

            if (_moved)
            {
                return;
            }

            // The close flag is cleared for a free camera, first person or lying, and renderers
            // are re-applied.
            if (CameraFree || ((!ThirdPerson && !_lying) || _lying))
            {
                if (_viewClose)
                {
                    _viewClose = false;
                    _renderersDirty = true;
                }
            }

            // A free camera and standing first person are left alone; lying always moves the
            // camera.
            if (CameraFree || (!ThirdPerson && !_lying))
            {
                return;
            }

            Transform cameraTransform = camera.transform;
            _savedCameraPosition = cameraTransform.position;
            _savedCameraRotation = cameraTransform.rotation;
            if (_lying)
            {
                Vector3 eye = LyingEye();
                if (ThirdPerson)
                {
                    // Lying third person keeps the camera's rotation and puts the boom from the
                    // lying eye.
                    cameraTransform.position = ViewPosition(eye, cameraTransform.rotation);
                }
                else
                {
                    cameraTransform.SetPositionAndRotation(eye, LyingLook());
                }
            }
            else
            {
                // The boom is placed first and then turned toward the aim.
                Vector3 from = cameraTransform.position;
                Quaternion look = cameraTransform.rotation;
                Vector3 place = ViewPosition(from, look);
                float distance = (place - from).magnitude;
                float seen = AimSeen(from, look);
                // Hysteresis: close under 1 of boom or 2.6 of aim, and stays close until above
                // 1.25 and 3.2.
                _viewClose = distance < (_viewClose ? 1.25f : 1f) || _aimRaw < (_viewClose ? 3.2f : 2.6f);
                cameraTransform.SetPositionAndRotation(place, ViewLook(place, from, look, seen));
            }

            // Marked moved even when the pose did not change, so RestoreView puts back the saved
            // pose.
            _moved = true;
        }

        public Vector3 LyingEye()
        {
            // The eye while lying, kept no higher than just above the bed.
            Vector3 centre = _eyes != null ? _eyes.position : _headBone != null ? _headBone.position + (_headBone.up * 0.12f) : _liePlace + (Vector3.up * 0.3f);
            centre.y = Mathf.Min(centre.y, _liePlace.y + 0.3f);
            return centre + (Vector3.up * 0.06f);
        }

        /// <summary>
        /// The gaze while lying: tilted from straight up toward the feet.
        /// </summary>
        public Quaternion LyingLook()
        {
            // The bed yaw direction, which SettleOnBed turns the head-to-feet direction onto.
            Vector3 onward = Quaternion.Euler(0f, _lieYaw, 0f) * Vector3.forward;
            Vector3 toward = Quaternion.AngleAxis(-35f, Vector3.Cross(onward, Vector3.up)) * Vector3.up;
            // If the tilt went away from the feet, tilt the other way.
            if (Vector3.Dot(toward, onward) < 0f)
            {
                toward = Quaternion.AngleAxis(35f, Vector3.Cross(onward, Vector3.up)) * Vector3.up;
            }

            // Screen up points away from the feet, so the feet sit at the bottom of the view.
            return Quaternion.LookRotation(toward, -onward);
        }

        private void EndView(ScriptableRenderContext context, Camera camera)
        {
            // Only this avatar's camera is restored.
            if (camera == _camera)
            {
                RestoreView();
            }
        }

        /// <summary>
        /// Undoes the body shift, then the camera move, each only if it was made.
        /// </summary>
        private void RestoreView()
        {
            if (_shifted)
            {
                _shifted = false;
                transform.position -= _shift;
            }

            if (!_moved)
            {
                return;
            }

            _moved = false;
            if (_camera != null)
            {
                _camera.transform.SetPositionAndRotation(_savedCameraPosition, _savedCameraRotation);
            }
        }

        /// <summary>
        /// Destroys the view arm copy and stops listening for part changes.
        /// </summary>
        private void OnDestroy()
        {
            if (_viewArm != null)
            {
                Kill(_viewArm.gameObject);
            }

            if (_parts != null)
            {
                _parts.Changed -= MarkRenderers;
            }
        }
    }
}
