using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap
{
    public sealed class IxdeZaFigure : MonoBehaviour
    {
        /// <summary>A worker hands the area's shared work on, or takes the
        /// chore another figure has free, one job at a time.</summary>
        public interface IFieldWork
        {
            /// <summary>The figure has free hands. Hand it a chore of its power.</summary>
            bool TryTake(IxdeZaFigure who, Vector3 place, out FieldJob job);
            /// <summary>The chore is done.</summary>
            void Finish(IxdeZaFigure who, FieldJob job);
            /// <summary>The figure walked off; the chore is free again.</summary>
            void Drop(IxdeZaFigure who, FieldJob job);
        }

        /// <summary>One chore handed to a worker.</summary>
        public sealed class FieldJob
        {
            /// <summary>Where the worker stands, grounded.</summary>
            public Vector3 Stand;
            /// <summary>What is being worked on.</summary>
            public Vector3 Look;
            /// <summary>The swing animation (else the use animation).</summary>
            public bool Swing;
            /// <summary>Seconds the beat takes once arrived.</summary>
            public float Seconds = 2.5f;
            /// <summary>What the chore is, for the work planner's notes.</summary>
            public object Tag;
        }

        /// <summary>Reads the ground height near a point, or none where there is no ground.</summary>
        public delegate float? GroundProbe(Vector3 near);

        /// <summary>How long the work takes once a worker is at the chore.</summary>
        private const float WorkBeat = 1.5f;
        private const string IdleState = "clip_idle";
        private const string TalkState = "clip_talk";
        private const string WaveState = "clip_wave";
        private const string SwingState = "clip_swing";
        private const string UseState = "clip_use";
        private const string SitState = "clip_sit";
        private const string SleepState = "clip_sleep";
        /// <summary>How far off the animators stay ticking.</summary>
        public const float AnimateNearDistance = 48f;
        /// <summary>How far round to the side, self to goal, the face may turn.</summary>
        public const float HeadYawLimit = 60f;
        /// <summary>How far off the head stops turning at all.</summary>
        public const float HeadBehindAngle = 110f;
        /// <summary>How far the head tips up or down.</summary>
        private const float HeadPitchLimit = 25f;
        /// <summary>Degrees a second, so the head slews rather than snaps.</summary>
        private const float HeadTurnSpeed = 200f;
        /// <summary>How close someone must get before the talker looks up.</summary>
        public const float NoticeDistance = 6f;
        /// <summary>How close someone must get before the talker stops to speak.</summary>
        public const float EngageDistance = 3.6f;
        /// <summary>How close someone must get before the talker says hello.</summary>
        public const float GreetDistance = 3.2f;
        /// <summary>How squarely the visitor must face the talker, in degrees.</summary>
        public const float LookedAtAngle = 30f;
        /// <summary>How long the same person must wait before a line is said again.</summary>
        public const float RegreetSeconds = 300f;
        /// <summary>How long someone must be looked at before the talker stops to speak.</summary>
        private const float EngageAfter = 0.5f;
        /// <summary>How long the visitor must look away before the talker carries on.</summary>
        private const float DisengageAfter = 2.5f;
        /// <summary>The slot names of the headwear and the hair it covers.</summary>
        public const string HatSlot = "hat";
        public const string HairSlot = "hair";
        public const string BareHairSlot = "hair_bare";
        /// <summary>How close counts as there, and how slow counts as stopped.</summary>
        public const float ExactArrival = 0.2f;
        /// <summary>How near a spot must be before the figure steps onto it itself.</summary>
        public const float StepInReach = 1.8f;
        public const string WaveGesture = "clip_wave";
        public const string BowGesture = "clip_bow";
        /// <summary>How long a figure must not move while walking before it counts as standing still.</summary>
        private const float StillAfterSeconds = 0.35f;
        /// <summary>When set, no figure greets anyone.</summary>
        public static bool GreetingsMuted;
        private static readonly int SpeedParameter = Animator.StringToHash("Speed");
        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        private WorldFigurePlacement _placement;
        private GameObject _visual;
        private Animator _animator;
        private Transform _head;
        private IxdeZaSteadyStance _stance;
        private Vector3[] _route;
        private int _target;
        private float _pauseLeft;
        private float _groundSampleLeft;
        private float _walk;
        private float _yaw;
        private float _headYaw;
        private float _headPitch;
        private float _headTop = 1.7f;
        private Quaternion _headBase = Quaternion.identity;
        private Quaternion _headWritten = Quaternion.identity;
        private float? _groundY;
        private GroundProbe _ground;
        private bool _headTurned;
        private bool _seen;
        private readonly List<Renderer> _seenRenderers = new List<Renderer>();
        private int _seenFrame = -1000;
        private int _seenListFrame = -1000;
        private bool _talkingShown;
        private GameObject _bubble;
        private Text _bubbleText;
        private float _bubbleLeft;
        private float _waveLeft;
        private float _gestureLeft;
        private int _greetIndex;
        private float _glanceLeft;
        private float _glanceRest;
        private readonly IxdeZaDetailCulling.Group _detail = new IxdeZaDetailCulling.Group();
        /// <summary>
        /// Each figure takes the next phase from a shared counter.
        /// </summary>
        private readonly int _simulationPhase = _nextSimulationPhase++;
        private float _lookedAtFor;
        private float _lookedAwayFor;
        private bool _engaged;
        private float _strideAt = -1f;
        private Func<float> _hour;
        private IxdeZaVoxelWalker _walker;
        private bool _arrived;
        private int _duty = -1;
        private bool _indoors;
        private float? _light = null;
        private readonly List<Material> _materials = new List<Material>();
        private readonly HashSet<Material> _owned = new HashSet<Material>();
        private FieldJob _job;
        /// <summary>The worker this figure is mid-way through.</summary>
        public FieldJob CurrentJob => _job;
        private bool _appeared = true;
        private float _feetSeen = float.NaN;
        private float _appearWait;
        private float _feetSteady;
        private const float AppearGiveUpSeconds = 20f;
        private const float FeetSteadySeconds = 0.25f;
        private (Vector3, float)?[] _work;
        private float _goClock;
        private float _strollLeft;
        private bool _roundSent;
        private string _taskState;
        private float _workBeat;
        private IxdeZaCharacterRig _rig;
        private bool _sleeping;
        private (Vector3, float)?[] _rest;
        /// <summary>Complete visual pieces available for the saved look.</summary>
        private IxdeZaCharacterParts _parts;
        private float _faintLeft = -1f;
        private int _lieSettle;
        private Transform _headBone;
        private Transform _footRight;
        private Transform _footLeft;
        private static int _nextSimulationPhase;

        /// <summary>What the figure is placed as, in the content.</summary>
        public WorldFigurePlacement Placement => _placement;

        /// <summary>Who speaks through this figure.</summary>
        public ContentKey Speaker => _placement == null ? default : _placement.Speaker;

        /// <summary>Whether the figure has found ground under it.</summary>
        public bool Grounded => _groundY.HasValue;

        /// <summary>Who the figure notices, looks at and greets.</summary>
        public Transform Watch { get; set; }

        /// <summary>Whether the figure is in a conversation.</summary>
        public bool Talking { get; set; }

        /// <summary>Whether the figure is held still by its caller.</summary>
        public bool Held { get; set; }

        /// <summary>Whether the figure is walking at all.</summary>
        public bool IsWalking => _walk > 0.3f;

        /// <summary>The last line the figure said.</summary>
        public string LastGreeting { get; private set; }

        /// <summary>How many greetings the figure has said.</summary>
        public int Greetings { get; private set; }

        /// <summary>Whether the figure has stopped to speak to the watcher.</summary>
        public bool Engaged => _engaged;

        /// <summary>Whether the figure is looking at the watcher now.</summary>
        public bool Looking => Talking || Held || _engaged || _glanceLeft > 0f;

        /// <summary>The height of the top of the head above the feet.</summary>
        public float HeadTop => _headTop;

        /// <summary>Whether the ground under a point is there yet; the figure waits for it.</summary>
        public Func<Vector3, bool> GroundReady { get; set; }

        /// <summary>Whether the figure is shown on its ground.</summary>
        public bool Appeared => _appeared;

        /// <summary>The rig that carries the figure's hand item.</summary>
        public IxdeZaCharacterRig Rig => _rig;

        /// <summary>The pieces a character can wear, read from its rig.</summary>
        public IxdeZaCharacterParts Parts
        {
            get
            {
                // The parts are attached once, and the Changed handler is subscribed only then.
                if (_parts == null && _visual != null)
                {
                    _parts = IxdeZaCharacterParts.Attach(_visual);
                    _parts.Changed += Readopt;
                }
                return _parts;
            }
        }
        /// <summary>The visible size of this figure, as a scale.</summary>
        public void SetScale(float scale)
        {
            // A scale of zero or less is ignored.
            if (_visual == null || scale <= 0f) return;
            _visual.transform.localScale = Vector3.one * scale;
            Readopt();
        }
        /// <summary>Measures the model again after its scale or its pieces change.</summary>
        private void Readopt()
        {
            var bounds = Adopt(_visual);
            if (bounds != null)
                _headTop = Mathf.Clamp(bounds.Value.max.y - transform.position.y, 0.8f, 2.6f);
            if (_light is { } light)
            {
                var tint = new Color(light, light, light, 1f);
                foreach (var material in _materials)
                    if (material != null && material.HasProperty(BaseColor))
                        material.SetColor(BaseColor, tint);
            }
            // Clearing the remembered answer makes the next WearHeadWear apply again to the
            // changed pieces.
            _bared = null;
        }
        /// <summary>The last answer given to <see cref="WearHeadWear"/>.</summary>
        private bool? _bared;

        /// <summary>Set a headwear on or off, with the hair it shows.</summary>
        private void WearHeadWear(bool worn)
        {
            // A repeat of the last answer is skipped. Null never matches, so the first call always
            // applies.
            if (_parts == null || _bared == !worn) return;
            _bared = !worn;
            _parts.Show(HatSlot, worn);
            // The hair pieces are swapped only where a bare-hair piece exists.
            if (_parts.Has(BareHairSlot))
            {
                _parts.Show(HairSlot, worn);
                _parts.Show(BareHairSlot, !worn);
            }
        }

        /// <summary>Whether the figure is gone to bed for the night.</summary>
        public bool Sleeping => _sleeping;
        /// <summary>What the figure is seen carrying, in hand or on its back.</summary>
        public CharacterCarry Carry => _rig != null && _rig.HandItem != null ? _rig.Carry : CharacterCarry.Hands;
        /// <summary>Which duty of the day the figure is in now, or -1 off duty.</summary>
        public int Duty => _duty;

        /// <summary>Whether a scheduled figure is standing at its duty.</summary>
        public bool AtDuty => _arrived;

        /// <summary>Whether the figure's duty puts it indoors.</summary>
        public bool Indoors => _indoors;

        /// <summary>What it is doing right now, for the tools that script it.</summary>
        public WorldFigureTask? CurrentTask => _duty < 0 ? null : _placement.Day[_duty].Task;

        /// <summary>Its own kind of work, offered between duties (a worker in the fields).</summary>
        public IFieldWork FieldWork { get; set; }

        /// <summary>The beats it works between its stands.</summary>
        public int JobsDone { get; private set; }

        /// <summary>Builds a figure and its visual under <paramref name="parent"/>, placed at the start of its route.</summary>
        public static IxdeZaFigure Create(Transform parent, WorldFigurePlacement placement, Vector3[] route, GameObject prefab, GroundProbe ground, VoxelPlayEnvironment environment = null, Func<float> hour = null)
        {
            if (placement == null) throw new ArgumentNullException(nameof(placement));
            if (prefab == null) throw new ArgumentNullException(nameof(prefab));
            if (route == null || route.Length == 0)
                throw new ArgumentException("A figure needs a place to stand.", nameof(route));

            var figure = new GameObject("Figure " + (placement.Name ?? placement.Character.Value))
                .AddComponent<IxdeZaFigure>();
            figure.transform.SetParent(parent, false);
            figure.Build(placement, route, prefab, ground);
            figure._hour = hour;
            // A day needs exactly one route point per duty, a world and a clock. A patrol with a
            // walker needs at least two points. Anything else stands or patrols on ground probes
            // without a walker.
            if (placement.Day.Count > 0 && placement.Day.Count == route.Length
                && environment != null && hour != null)
                figure.BeginDay(environment, hour);
            else if (placement.Conduct == WorldFigureConduct.Patrol && route.Length > 1
                     && environment != null)
                figure.BeginRound(environment);
            return figure;
        }

        private void Build(WorldFigurePlacement placement, Vector3[] route, GameObject prefab, GroundProbe ground)
        {
            _placement = placement;
            _route = route;
            _ground = ground;

            _visual = Instantiate(prefab, transform, false);
            _visual.name = "Character";
            _animator = _visual.GetComponentInChildren<Animator>(true);
            // Animators start always on, and UpdateAnimatorCulling changes that each slice.
            if (_animator != null) _animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // The model is hidden and shown often, and this makes it come back from its default
            // pose.
            if (_animator != null) _animator.writeDefaultValuesOnDisable = true;
            _rig = IxdeZaCharacterRig.Attach(_visual);
            _stance = IxdeZaSteadyStance.For(_rig);
            _headBone = _rig.Bone("head");
            _footRight = _rig.Bone("rightfoot");
            _footLeft = _rig.Bone("leftfoot");

            // Match the head by name where present.
            foreach (var transform in _visual.GetComponentsInChildren<Transform>(true))
            {
                // Only the first match is used. With none, _head stays null and the head never
                // turns.
                if (transform.name.StartsWith("g_allhead_", StringComparison.Ordinal))
                {
                    _head = transform;
                    break;
                }
            }
            var bounds = Adopt(_visual);
            if (bounds != null)
                _headTop = Mathf.Clamp(bounds.Value.max.y - transform.position.y, 0.8f, 2.6f);

            transform.position = route[0];
            _yaw = placement.FacingDegrees;
            if (route.Length > 1)
            {
                _target = 1;
                var first = route[1] - route[0];
                // A first leg longer than 0.1 metres sets the starting heading, overriding the
                // placement's facing.
                if (first.sqrMagnitude > 0.01f)
                    _yaw = Mathf.Atan2(first.x, first.z) * Mathf.Rad2Deg;
            }
            transform.rotation = Quaternion.Euler(0f, _yaw, 0f);
            _greetIndex = UnityEngine.Random.Range(0, Mathf.Max(1, placement.Greetings.Length));
            _glanceRest = UnityEngine.Random.Range(0.5f, 4f);
            _strideSpeeds = IxdeZaStridePace.For(_animator, transform, _footRight, _footLeft);
            if (_animator != null)
                _animator.Play(IdleState, 0, UnityEngine.Random.value);

            IxdeZaRigidPartMerger.Attach(_visual);
        }

        /// <summary>
        /// Gives the model its own runtime material copies so a tint belongs to
        /// this figure and not every other user of the shared asset. Returns the
        /// bounds of the visible renderers, or none if the model has nothing to
        /// show.
        /// </summary>
        private Bounds? Adopt(GameObject model)
        {
            var copies = new Dictionary<Material, Material>();
            Bounds bounds = default;
            bool any = false;
            foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                var shared = renderer.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < shared.Length; i++)
                {
                    var source = shared[i];
                    // Copies this figure already owns are skipped, so a later Readopt or Equip
                    // does not copy a copy.
                    if (source == null || _owned.Contains(source)) continue;
                    // Renderers that share a material share one copy.
                    if (!copies.TryGetValue(source, out var copy))
                    {
                        copy = new Material(source);
                        copies.Add(source, copy);
                        _materials.Add(copy);
                        _owned.Add(copy);
                    }
                    shared[i] = copy;
                    changed = true;
                }
                // The materials array is assigned back only when a slot was replaced.
                if (changed) renderer.sharedMaterials = shared;
                // Every renderer of the model is set to cast shadows.
                renderer.shadowCastingMode = ShadowCastingMode.On;
                if (!any)
                {
                    // The bounds are in world space, so the head top is measured from the figure's
                    // current height.
                    bounds = renderer.bounds;
                    any = true;
                }
                else bounds.Encapsulate(renderer.bounds);
            }
            return any ? bounds : null;
        }

        /// <summary>
        /// Puts an item in the figure's hand through its rig, gives the item its
        /// own materials, and re-tints it to match.
        /// </summary>
        public void Equip(GameObject handItemPrefab, CharacterHandItem profile)
        {
            if (_rig == null) return;
            var item = _rig.SetHandItem(handItemPrefab, profile);
            if (item == null) return;
            // Its materials are its own, so the lantern's light can reach it.
            Adopt(item);
            if (_light is { } light)
            {
                var tint = new Color(light, light, light, 1f);
                foreach (var material in _materials)
                    if (material.HasProperty(BaseColor))
                        material.SetColor(BaseColor, tint);
            }
            UpdateCarry(false);
        }

        /// <summary>
        /// Where the figure sleeps during a duty: the bed's spot and the way it lies.
        /// A figure already at that duty goes to bed at once.
        /// </summary>
        public void SetRestSpot(int duty, Vector3 place, float yawDegrees)
        {
            if (_placement == null || duty < 0 || duty >= _placement.Day.Count) return;
            // The bed table is sized to the day, with one entry per duty.
            _rest ??= new (Vector3, float)?[_placement.Day.Count];
            _rest[duty] = (place, yawDegrees);
            if (_walker != null && duty == _duty && _arrived
                && _placement.Day[duty].Task == WorldFigureTask.Sleeping && !_sleeping)
            {
                // A figure in bed is shown, not counted as indoors.
                _indoors = false;
                LieDown(duty);
            }
        }

        /// <summary>
        /// Stands a figure at a point and turns it to face a way. Work between duties
        /// is read from the spot it works at, measured on the point it stands there.
        /// </summary>
        public void SetWorkSpot(int duty, Vector3 place, float yawDegrees)
        {
            if (_placement == null || duty < 0 || duty >= _placement.Day.Count) return;
            _work ??= new (Vector3, float)?[_placement.Day.Count];
            _work[duty] = (place, yawDegrees);
            // Only a figure already standing at the duty moves to a reread point that
            // is really different; never drag one that is walking there.
            if (_walker != null && duty == _duty && _arrived && !_walker.Going)
            {
                _yaw = yawDegrees;
                bool stepped = (transform.position - place).sqrMagnitude > 0.09f;
                transform.SetPositionAndRotation(place, Quaternion.Euler(0f, _yaw, 0f));
                if (stepped)
                {
                    _walker.Reground();
                    if (_appeared && GroundReady != null) HideUntilGrounded();
                }
            }
        }

        public (Vector3, float)? WorkSpot(int duty)
            => _work != null && duty >= 0 && duty < _work.Length ? _work[duty] : null;

        private bool HasBed(int duty)
            => _rest != null && duty >= 0 && duty < _rest.Length && _rest[duty] != null;

        /// <summary>Puts the figure in its bed: asleep, holding still all night, the room dark.</summary>
        private void LieDown(int duty)
        {
            // Stop the walker, so nothing moves the body out of its bed.
            _walker.Halt();
            _walker.enabled = false;
            _sleeping = true;
            // The body is measured onto the bed a few frames on, once the sleep
            // clip has taken over the pose.
            _lieSettle = 3;
            // The body takes the bed's height as its ground, so no probe moves it off the bed.
            var (place, yaw) = _rest[duty].Value;
            _yaw = yaw;
            transform.SetPositionAndRotation(place, Quaternion.Euler(0f, _yaw, 0f));
            _groundY = place.y;
            HideBubble();
        }

        /// <summary>Gets the figure up at its work stand, back in the light and on its feet.</summary>
        private void GetUp(int fromDuty)
        {
            _sleeping = false;
            transform.position = DutyPlace(fromDuty);
            _walker.Reground();
            _walker.enabled = true;
            if (GroundReady != null) HideUntilGrounded();
        }

        /// <summary>Whether the figure can walk the route at that moment, or only look at where it stands.</summary>
        public bool CanJoinScene => _walker != null;

        /// <summary>
        /// Gets a figure on its feet at a given place. The figure keeps its own
        /// day: it carries on toward its duty from here. Returns false where there
        /// is no walker to do it.
        /// </summary>
        public bool JoinScene(Vector3 place)
        {
            // The walker is off while the figure is placed and grounded, and comes back on at the
            // new height.
            if (_placement == null || _walker == null) return false;
            _walker.Halt();
            _walker.enabled = false;
            DropJob();
            _sleeping = false;
            _indoors = false;
            transform.position = place;
            SnapToGround();
            _walker.Reground();
            _walker.enabled = true;
            // Not yet at its duty, so the walk that was stopped above can begin again.
            _arrived = false;
            _goClock = 0f;
            _roundSent = false;
            if (_visual != null && !_visual.activeSelf) _visual.SetActive(true);
            return true;
        }

        /// <summary>Whether the hour is between nightfall and first light.</summary>
        public static bool IsNightHour(float hour) => hour >= 21f || hour < 5f;

        private void UpdateCarry(bool walking)
        {
            WearHeadWear(!_sleeping);
            if (_rig == null || _rig.HandItem == null) return;
            // A figure off duty at night puts a plain tool away and walks with
            // empty hands; other items stay as they are.
            if (_walker == null || _duty < 0)
            {
                // At night, a figure off duty carrying a tool shows empty hands. Other item roles
                // go on to the usual carry.
                if (_hour?.Invoke() is { } h && IsNightHour(h)
                    && _rig.HandItemProfile.Role == CharacterItemRole.Tool)
                {
                    // No night carry to speak of: let the hand clips play instead
                    // of pinning the arm to whatever the last walk frame held.
                    _rig.Working = false;
                    _rig.SetCarry(CharacterCarry.Hands);
                    return;
                }
            }
            CharacterActivity activity;
            bool busy = false;
            if (_sleeping) activity = CharacterActivity.Sleeping;
            // A figure off duty (a guard out on its round) reads as still or walking.
            else if (_walker == null || _duty < 0) activity = walking ? CharacterActivity.Walk : CharacterActivity.Idle;
            else
            {
                var task = _placement.Day[_duty].Task;
                bool walkTask = task == WorldFigureTask.Work || task == WorldFigureTask.Lunch || task == WorldFigureTask.PatrolRestricted;
                // Before arriving, walking tasks read as Walk and all others as Stand. A Leave
                // duty always reads as Stand.
                if (!_arrived || task == WorldFigureTask.Leave) activity = !_arrived && walkTask ? CharacterActivity.Walk : CharacterActivity.Stand;
                else switch (task)
                {
                    case WorldFigureTask.Work:
                        // Working counts as busy only while not in a conversation.
                        activity = CharacterActivity.Work; busy = !Talking; break;
                    case WorldFigureTask.Lunch:
                        activity = CharacterActivity.Lunch; break;
                    case WorldFigureTask.Stand:
                        activity = Talking ? CharacterActivity.TalkStand : CharacterActivity.Counter; break;
                    case WorldFigureTask.Sleeping:
                    case WorldFigureTask.Closed:
                        activity = CharacterActivity.Sleeping; break;
                    default:
                        activity = CharacterActivity.TalkStand; break;
                }
            }
            _rig.Working = busy;
            _rig.SetCarry(CharacterCarryRules.For(activity, _rig.HandItemProfile));
        }

        /// <summary>Sets how bright the overcast is at the figure, 1 in the sun and dim at night.</summary>
        public void ApplyLight(float light)
        {
            light = Mathf.Clamp(light, 0.12f, 1f);
            // The first call always applies, since no light compares as -1. After that, changes
            // under 0.01 are skipped.
            if (Mathf.Abs(light - (_light ?? -1f)) < 0.01f) return;
            _light = light;
            var tint = new Color(light, light, light, 1f);
            // Copies destroyed elsewhere are dropped before tinting.
            _materials.RemoveAll(material => material == null);
            foreach (var material in _materials)
                if (material.HasProperty(BaseColor)) material.SetColor(BaseColor, tint);
        }

        private Vector3 ProbeAt(Vector3 position)
        {
            // A figure standing in place probes from no lower than its own spot,
            // so a raised terrace or a slope under it is still found.
            if (_placement == null || _placement.Conduct != WorldFigureConduct.Stand
                || _route == null || _route.Length == 0) return position;
            // Only standing figures raise the probe to their first route point's height. For
            // example, a probe from below a terrace still starts at the terrace.
            return new Vector3(position.x, Mathf.Max(position.y, _route[0].y), position.z);
        }

        /// <summary>
        /// Hides the figure until ground exists under it again, which happens when
        /// a new terrain is built. Without this the figure would stand on the air
        /// between two worlds until its next probe happened to succeed.
        /// </summary>
        public void HideUntilGrounded()
        {
            _appeared = false;
            _appearWait = 0f;
            _feetSteady = 0f;
            _feetSeen = float.NaN;
            if (_visual != null && _visual.activeSelf)
            {
                // Release the rig to its rest before hiding the model.
                if (_rig != null) _rig.ResetToRest();
                _visual.SetActive(false);
            }
            // A task the figure has in hand starts again once the ground is back.
            _taskState = null;
            _walk = 0f;
            // A sleeping figure's walker is already off, and it stays off so the figure keeps its
            // bed.
            if (_walker != null && !_sleeping && _walker.enabled)
            {
                // The walk and the ground under it are no longer the same place.
                _walker.Halt();
                _walker.enabled = false;
            }
        }

        /// <summary>
        /// Shows a figure again once it is truly on the ground under it. With a
        /// walker, that means the walker is enabled and the feet have settled;
        /// without one, a ground probe that answers is enough.
        /// </summary>
        private bool TryAppear(float dt)
        {
            // Keep the model hidden while it probes the terrain; it appears only
            // once the ground answers.
            if (_visual != null && _visual.activeSelf) _visual.SetActive(false);
            _appearWait += dt;
            // A figure that cannot be settled would otherwise wait for its ground forever.
            bool gaveUp = _appearWait >= AppearGiveUpSeconds;
            if (!gaveUp && GroundReady != null && !GroundReady(transform.position))
            {
                if (_walker != null && !_sleeping && _walker.enabled)
                {
                    _walker.Halt();
                    _walker.enabled = false;
                }
                _feetSteady = 0f;
                return false;
            }
            // Asleep the figure holds its bed and is shown at once; without a
            // walker it is shown once its probe finds ground.
            if (_sleeping || _walker == null)
            {
                if (!_sleeping)
                {
                    SnapToGround();
                    // Without a walker the figure stays hidden until a probe answers, unless it
                    // has given up waiting.
                    if (_groundY == null && !gaveUp) return false;
                }
                _appeared = true;
                return true;
            }
            // Ground has passed; start the physical walker only now. A walker
            // attached at an unprobed Y would fall or float before its first settle.
            if (!_walker.enabled)
            {
                SnapToGround();
                _walker.Reground();
                _walker.enabled = true;
                _feetSteady = 0f;
                _feetSeen = float.NaN;
                return false;
            }
            if (!_walker.Settled)
                return false;
            _walker.SnapToFeet();
            // The figure is shown once its feet have stopped moving, not as soon
            // as the walker reports it has settled.
            float feetY = _walker.FeetY;
            // The feet must read exactly the same height for 0.25 s in a row before the figure is
            // shown.
            if (feetY == _feetSeen) _feetSteady += dt;
            else { _feetSeen = feetY; _feetSteady = 0f; }
            if (_feetSteady < FeetSteadySeconds && !gaveUp) return false;
            _groundY = transform.position.y;
            _appeared = true;
            return true;
        }

        public void SnapToGround()
        {
            _groundY = _ground?.Invoke(ProbeAt(transform.position));
            if (_groundY == null) return;
            var position = transform.position;
            position.y = _groundY.Value;
            transform.position = position;
        }

        private void Update()
        {
            if (_visual != null) _detail.Apply(_visual, transform.position);
            // A figure whose simulation chunk is not due skips the whole step. The time it missed
            // arrives later as one larger dt.
            if (!IxdeZaSimulationChunks.DueNow(transform.position, _simulationPhase,
                    ref _simulationCarry, Time.deltaTime, out float dt)) return;
            // The do-while runs at least once and cuts a long dt into slices of at most 0.1 s. For
            // example, 0.35 s becomes 0.1, 0.1, 0.1 and 0.05.
            do
            {
                float slice = Mathf.Min(dt, 0.1f);
                Tick(slice);
                dt -= slice;
            } while (dt > 0.0001f);
        }

        private float _simulationCarry;

        /// <summary>How fast the figure is moving along the ground, metres a second.</summary>
        public float GroundSpeed => _groundSpeed;

        /// <summary>How long the road takes, so the stride can be held to it.</summary>
        public IxdeZaStridePace.Speeds StrideSpeeds => _strideSpeeds;

        private IxdeZaStridePace.Speeds _strideSpeeds;

        /// <summary>Whether the figure has stood still long enough to be called still.</summary>
        public bool StandingStill => _stillFor >= StillAfterSeconds;

        /// <summary>The measured ground speed, smoothed.</summary>
        float _groundSpeed;

        /// <summary>How long the figure has not moved while a walk was wanted.</summary>
        float _stillFor;

        /// <summary>
        /// Measures how fast the figure crosses the ground, from its whole-body
        /// position, and how long it has barely moved while a walk was wanted.
        /// </summary>
        private void MeasureStride(float wantWalk)
        {
            float now = Time.time;
            if (_strideAt < 0f)
            {
                _strideAt = now;
                _strideFrom = transform.position;
                return;
            }
            float dt = now - _strideAt;
            if (dt < 0.05f) return;
            var step = transform.position - _strideFrom;
            float measured = new Vector2(step.x, step.z).magnitude;
            _strideAt = now;
            _strideFrom = transform.position;
            // The speed is measured at least 0.05 s apart and smoothed by a factor of 10 times the
            // interval, capped at 1. For example, a reading 0.05 s apart moves halfway to the new
            // speed.
            _groundSpeed = Mathf.Lerp(_groundSpeed, measured / dt, Mathf.Clamp01(dt * 10f));
            float pace = _placement != null ? Mathf.Max(ExactArrival, _placement.Speed) : 1f;
            // While a walk is wanted, moving slower than a fifth of the pace counts toward
            // standing still. For example, a pace of 1.5 gives a limit of 0.3 metres a second. The
            // pace is never taken below 0.2.
            if (wantWalk > 0f && measured / dt < pace * ExactArrival)
            {
                _stillFor += dt;
                return;
            }
            _stillFor = 0f;
        }

        /// <summary>Where the figure was when its ground speed was last measured.</summary>
        Vector3 _strideFrom;

        public void Tick(float dt)
        {
            if (_placement == null) return;
            // Each slice is held to 0.1 s even when called directly.
            dt = Mathf.Clamp(dt, 0f, 0.10f);
            // Hidden figures are not moved or resident until settled on real ground.
            if (!_appeared && !TryAppear(dt)) return;
            // A faint or a fight owns the figure while it lasts.
            if (TickFight(dt)) return;
            var position = transform.position;
            var toWatch = Vector3.zero;
            float watchDistance = float.MaxValue;
            if (Watch != null)
            {
                toWatch = Watch.position - position;
                watchDistance = new Vector2(toWatch.x, toWatch.z).magnitude;
            }
            UpdateAttention(dt, toWatch, watchDistance);
            bool busy = Talking || _waveLeft > 0f || _gestureLeft > 0f || _engaged;
            bool atWork = _arrived && _duty >= 0 && _placement.Day[_duty].Task != WorldFigureTask.Leave;
            bool near = Looking;
            UpdateAnimatorCulling(watchDistance);
            float walk = 0f;
            // A walker with no day walks its round.
            if (_walker != null && _duty < 0)
            {
                walk = TickRound(dt, busy || Held);
                if (walk <= 0f && busy && Watch != null) TurnToward(toWatch, dt, atWork);
            }
            // A figure with a scheduled day tells the time rather than holding a
            // spot, going to each duty in turn.
            else if (_walker != null)
            {
                walk = TickDay(dt, busy || Held);
                // A sleeping figure stops here, with no head turn or greeting.
                if (_sleeping)
                {
                    // Asleep: lying where the bed lies.
                    _walk = 0f;
                    if (!_visual.activeSelf) _visual.SetActive(true);
                    UpdateCarry(false);
                    AnimateDay();
                    _headYaw = _headPitch = 0f;
                    return;
                }
                // Standing outdoors: turned to whoever it is busy with, or to the
                // facing of the duty it stands at.
                if (walk <= 0f && !_indoors)
                {
                    if (busy && Watch != null) TurnToward(toWatch, dt, atWork);
                    // A worker holds the stand its chore gave it while a job is in
                    // hand; otherwise the duty's own facing.
                    else if (_job == null && _arrived && _duty >= 0
                        && _placement.Day[_duty].Task != WorldFigureTask.Leave)
                        _yaw = Mathf.MoveTowardsAngle(_yaw, WorkSpot(_duty)?.Item2
                            ?? _placement.Day[_duty].FacingDegrees, 180f * dt);
                }
            }
            else if (_placement.Conduct == WorldFigureConduct.Patrol && _route.Length > 1
                     && !Held && !busy && _groundY.HasValue)
            {
                if (_pauseLeft > 0f)
                {
                    _pauseLeft -= dt;
                }
                else
                {
                    var goal = _route[_target];
                    var delta = new Vector2(goal.x - position.x, goal.z - position.z);
                    float distance = delta.magnitude;
                    if (distance < 0.12f)
                    {
                        _target = (_target + 1) % _route.Length;
                        // Each point reached holds a pause of 0.6 to 1.3 times the placement's
                        // Pause.
                        _pauseLeft = _placement.Pause * UnityEngine.Random.Range(0.6f, 1.3f);
                    }
                    else
                    {
                        // Speed builds with _walk, but a patrol starts at no less than a quarter
                        // of its pace.
                        float step = Mathf.Min(distance,
                            _placement.Speed * dt * Mathf.Clamp01(_walk + FeetSteadySeconds));
                        position.x += delta.x / distance * step;
                        position.z += delta.y / distance * step;
                        float heading = Mathf.Atan2(delta.x, delta.y) * Mathf.Rad2Deg;
                        _yaw = Mathf.MoveTowardsAngle(_yaw, heading, 240f * dt);
                        walk = 1f;
                    }
                }
            }
            else if (busy && Watch != null)
            {
                TurnToward(toWatch, dt, atWork: false);
            }
            else if (_placement.Conduct == WorldFigureConduct.Stand)
            {
                // A standing figure returns to its facing at 45 degrees a second.
                _yaw = Mathf.MoveTowardsAngle(_yaw, _placement.FacingDegrees, 45f * dt);
            }
            MeasureStride(walk);
            // _walk ramps at 4 a second, so it goes from still to full walk in 0.25 s.
            _walk = Mathf.MoveTowards(_walk, walk, dt * 4f);
            if (_walker != null)
            {
                position = transform.position;
                // While walking, the walker sets the heading, and _yaw copies it back.
                if (walk > 0f) _yaw = transform.eulerAngles.y;
                // Ground height is taken only from a settled walker.
                if (_walker.Settled) _groundY = position.y;
                transform.rotation = Quaternion.Euler(0f, _yaw, 0f);
                // The model shows only with known ground and while the figure is not indoors.
                bool ready = _groundY != null && !_indoors;
                if (_visual.activeSelf != ready) _visual.SetActive(ready);
                UpdateCarry(walk > 0f);
                AnimateDay();
                HeadAndGreet(dt, near, toWatch, watchDistance);
                return;
            }
            // Without a walker: vertical probes, not a physical navigator.
            _groundSampleLeft -= dt;
            // Figures without a walker probe the ground every 0.12 s, or every slice until the
            // first probe answers.
            if (_groundSampleLeft <= 0f || _groundY == null)
            {
                _groundSampleLeft = 0.12f;
                var sampled = _ground?.Invoke(ProbeAt(position));
                // A failed probe changes nothing.
                if (sampled != null) _groundY = sampled;
            }
            if (_groundY != null)
                position.y = Mathf.MoveTowards(position.y, _groundY.Value, dt * 4f);
            transform.SetPositionAndRotation(position, Quaternion.Euler(0f, _yaw, 0f));
            if (_visual.activeSelf != (_groundY != null)) _visual.SetActive(_groundY != null);
            UpdateCarry(walk > 0f);
            if (_animator != null && _visual.activeSelf)
            {
                // A figure that wants to walk but has not moved for 0.35 s gets speed 0, so its
                // feet do not paddle in place.
                _animator.SetFloat(SpeedParameter, (_walk > 0.05f && !StandingStill ? _placement.Speed * _walk : 0f));
                if (_gestureLeft > 0f)
                {
                    // A completed one-shot gesture restores the steady talk/idle
                    // state rather than leaving the carry value pinned.
                    if ((_gestureLeft -= dt) <= 0f) _talkingShown = !Talking;
                }
                else if (Talking != _talkingShown)
                {
                    _talkingShown = Talking;
                    _waveLeft = 0f;
                    // The crossfade here takes 0.25 s and also ends any wave in progress.
                    _animator.CrossFadeInFixedTime(Talking ? TalkState : IdleState, FeetSteadySeconds);
                }
                else if (_waveLeft > 0f && (_waveLeft -= dt) <= 0f && !Talking)
                    _animator.CrossFadeInFixedTime(IdleState, 0.3f);
            }
            HeadAndGreet(dt, near, toWatch, watchDistance);
        }

        /// <summary>
        /// Decides whether the talker is being spoken to: being looked at, from
        /// near enough and square on. Looking takes a moment to count, and
        /// looking away or walking off for long enough ends it.
        /// </summary>
        private void UpdateAttention(float dt, Vector3 toWatch, float watchDistance)
        {
            // Nobody to watch, asleep, or indoors: no engaging, no glancing.
            if (Watch == null || _sleeping || _indoors)
            {
                _engaged = false;
                _glanceLeft = 0f;
                _lookedAtFor = 0f;
                return;
            }
            // The watcher counts as in front within 100 degrees either side of the body's heading.
            bool faces = Mathf.Abs(Mathf.DeltaAngle(_yaw,
                Mathf.Atan2(toWatch.x, toWatch.z) * Mathf.Rad2Deg)) < 100f;
            bool looked = watchDistance < EngageDistance && LooksAtMe(toWatch);
            _lookedAtFor = looked ? _lookedAtFor + dt : 0f;
            _lookedAwayFor = looked ? 0f : _lookedAwayFor + dt;
            if (!_engaged)
            {
                // Engaging needs half a second of being looked at from within 3.6 metres, and the
                // watcher in front. Within 1.6 metres the watcher counts even from behind.
                if (_lookedAtFor >= EngageAfter && (faces || watchDistance < 1.6f))
                    _engaged = true;
            }
            else if (watchDistance > 4.8f || _lookedAwayFor > DisengageAfter)
            {
                _engaged = false;
                _glanceLeft = 0f;
                _glanceRest = UnityEngine.Random.Range(8f, 15f);
            }
            if (_engaged || Talking || Held) return;
            // Now and then a glance at someone near and in front of the talker.
            if (_glanceLeft > 0f)
            {
                _glanceLeft -= dt;
                // A glance ends early once the watcher is beyond 7 metres or goes behind, followed
                // by a rest of 12 to 25 s.
                if (_glanceLeft <= 0f || watchDistance > 7f || !faces)
                {
                    _glanceLeft = 0f;
                    _glanceRest = UnityEngine.Random.Range(12f, 25f);
                }
            }
            else
            {
                if (_glanceRest > 0f) _glanceRest -= dt;
                else if (watchDistance < NoticeDistance && faces)
                    _glanceLeft = UnityEngine.Random.Range(1.5f, 3.5f);
            }
        }

        /// <summary>Whether the visitor is looking at the talker: from the front looks only.</summary>
        private bool LooksAtMe(Vector3 toWatch)
        {
            var facing = Watch.forward;
            facing.y = 0f;
            // The watcher's forward is compared with the direction from the watcher to this
            // figure, both flattened. Within 30 degrees counts as being looked at.
            var mine = -toWatch; mine.y = 0f;
            if (facing.sqrMagnitude < 0.0001f || mine.sqrMagnitude < 0.0001f) return false;
            return Vector3.Angle(facing, mine) < LookedAtAngle;
        }

        /// <summary>
        /// Turns the talker toward the visitor gently, the head still doing the rest:
        /// its heading follows only the part of the turn the head cannot take. A
        /// figure at its work is not turned unless it is talking or waving.
        /// </summary>
        private void TurnToward(Vector3 toWatch, float dt, bool atWork = false)
        {
            bool greeting = Talking || _waveLeft > 0f;
            // A figure at its work keeps its heading unless it is talking or waving.
            if (atWork && !greeting) return;
            float toHead = Mathf.Atan2(toWatch.x, toWatch.z) * Mathf.Rad2Deg;
            float ahead = Mathf.DeltaAngle(_yaw, toHead);
            if (greeting)
            {
                // A greeting turns the body fully to the visitor at 140 degrees a second.
                _yaw = Mathf.MoveTowardsAngle(_yaw, toHead, 140f * dt);
                return;
            }
            float springBack = 50f;
            // Turning for a glance, the body follows only the part of the angle beyond 50 degrees.
            // For example, a visitor 80 degrees off turns the body to 30 degrees off, and the
            // head's 60-degree range covers the remaining 50.
            if (Mathf.Abs(ahead) > springBack)
                _yaw = Mathf.MoveTowardsAngle(_yaw, toHead - Mathf.Sign(ahead) * springBack, 90f * dt);
        }

        /// <summary>Swings the head toward the visitor within its range, then says the greeting.</summary>
        private void HeadAndGreet(float dt, bool near, Vector3 toWatch, float watchDistance)
        {
            // Back toward level when no one is near, so a figure between lookers
            // does not hold its head wrenched over.
            var (yaw, pitch) = HeadAim(_yaw, toWatch, _headTop, near || Talking || Held);
            // Slew there rather than snap, so the head reads as moving.
            float blend = 1f - Mathf.Exp(-dt * 6f);
            _headYaw = Mathf.MoveTowards(_headYaw, Mathf.Lerp(_headYaw, yaw, blend),
                HeadTurnSpeed * dt);
            _headPitch = Mathf.MoveTowards(_headPitch, Mathf.Lerp(_headPitch, pitch, blend),
                HeadTurnSpeed * dt);
            Greet(dt, watchDistance);
        }

        /// <summary>
        /// Where the head should be turned: toward the visitor within its range, or
        /// nothing when there is no one to look at or they stand behind. Pure so it
        /// can be measured without a renderer.
        /// </summary>
        public static (float yaw, float pitch) HeadAim(float bodyYaw, Vector3 toWatch, float headTop,
            bool looking)
        {
            // A watcher within 0.1 metres has no usable direction, so the head rests level.
            if (!looking || toWatch.sqrMagnitude <= 0.01f) return (0f, 0f);
            float toHead = Mathf.Atan2(toWatch.x, toWatch.z) * Mathf.Rad2Deg;
            float yaw = Mathf.DeltaAngle(bodyYaw, toHead);
            if (Mathf.Abs(yaw) > HeadBehindAngle) return (0f, 0f);
            float horizontal = new Vector2(toWatch.x, toWatch.z).magnitude;
            // The head aims 0.2 metres below its top. The horizontal distance never counts as less
            // than 0.3 metres, so someone standing almost on top of the figure does not flip the
            // pitch. The pitch is held to ±25 degrees.
            float pitch = Mathf.Clamp(
                -Mathf.Atan2(toWatch.y - (headTop - 0.2f),
                    Mathf.Max(0.3f, horizontal)) * Mathf.Rad2Deg,
                -25f, 25f);
            // Clamped to the range the head can turn, and eased to nothing as the
            // visitor goes round behind.
            float turn = Mathf.Clamp(yaw, -HeadYawLimit, HeadYawLimit);
            // The ease is full up to 80 degrees off the body's heading and falls to nothing at
            // 110. For example, a visitor at 95 degrees gets half the 60-degree clamped turn,
            // which is 30 degrees.
            float ease = Mathf.InverseLerp(HeadBehindAngle, HeadBehindAngle - 30f,
                Mathf.Abs(yaw));
            return (turn * ease, pitch * ease);
        }

        /// <summary>A full-size animator for a figure someone is able to be looking at.</summary>
        private void UpdateAnimatorCulling(float watchDistance)
        {
            if (_animator == null) return;
            // A sleeping figure, or one near or in view, keeps animating; any other
            // stops entirely.
            var wanted = _sleeping || Watch == null || watchDistance < AnimateNearDistance || SeenByCamera()
                ? AnimatorCullingMode.AlwaysAnimate : AnimatorCullingMode.CullCompletely;
            if (_animator.cullingMode != wanted) _animator.cullingMode = wanted;
        }

        /// <summary>
        /// Whether any of the figure's renderers is seen by a camera, found with
        /// Unity's own visibility test. Cached for a few frames, and the renderer
        /// list is refreshed now and then.
        /// </summary>
        private bool SeenByCamera()
        {
            int frame = Time.frameCount;
            // Visibility is rechecked every 6 frames and the renderer list every 60. The starting
            // frame of -1000 makes the first call check both.
            if (frame - _seenFrame < 6) return _seen;
            _seenFrame = frame;
            if (frame - _seenListFrame >= 60 || _seenRenderers.Count == 0)
            {
                _seenListFrame = frame;
                // This overload clears the list before filling it.
                _visual.GetComponentsInChildren(true, _seenRenderers);
            }
            _seen = false;
            foreach (var renderer in _seenRenderers)
                if (renderer != null && renderer.isVisible) { _seen = true; break; }
            return _seen;
        }

        /// <summary>Whether the visible rig is currently advancing clips.</summary>
        public bool Animating => _animator != null
            && _animator.cullingMode == AnimatorCullingMode.AlwaysAnimate;

        /// <summary>
        /// Convert the sleeping pose from an approximate silhouette into a true
        /// bed placement. The head landmark and the midpoint between the two feet
        /// define the recumbent body direction, so the authored bed yaw means
        /// "supine along this bed". The body's middle is then carried onto the
        /// bed's spot.
        /// </summary>
        private void SettleOnBed()
        {
            if (_headBone == null || _footRight == null || _footLeft == null)
                return;
            if (HasBed(_duty) == false)
                return;
            // Wait until the sleep clip is playing.
            if (_animator != null
                && !_animator.GetCurrentAnimatorStateInfo(0).IsName(SleepState))
            { _lieSettle++; return; }
            var (place, bedYaw) = _rest[_duty].Value;
            var heading = (_footRight.position + _footLeft.position) * 0.5f - _headBone.position;
            heading.y = 0f;
            // A head less than 0.2 metres from the feet on the floor gives no usable direction, so
            // nothing is moved.
            if (heading.sqrMagnitude < 0.04f) return;
            float measured = Mathf.Atan2(heading.x, heading.z) * Mathf.Rad2Deg;
            // The measured head-to-feet heading is turned onto the bed's yaw. For example, a body
            // measured lying along 30 degrees on a bed of 90 degrees turns the figure by +60
            // degrees.
            _yaw += Mathf.DeltaAngle(measured, bedYaw);
            transform.rotation = Quaternion.Euler(0f, _yaw, 0f);
            // Measure where the recumbent body actually is on the floor and carry it
            // onto the bed.
            var bodyNow = (_headBone.position + (_footRight.position + _footLeft.position) * 0.5f) * 0.5f;
            var carry = place - bodyNow;
            carry.y = 0f;
            transform.position += carry;
        }

        /// <summary>Holds a sleeping figure in its bed pose until its pose has settled in.</summary>
        private void LateUpdate()
        {
            // LieDown sets the count to 3, so the bed is measured on the third LateUpdate at the
            // earliest. SettleOnBed adds one back while the sleep clip is not yet current, which
            // makes it try again on the next frame until the clip plays.
            if (_sleeping && _lieSettle > 0 && _visual.activeSelf && --_lieSettle == 0) SettleOnBed();
            // Hold the stance steady after everything else has posed.
            if (_stance != null && _visual.activeSelf && !_sleeping)
                _stance.Apply(_animator, Time.deltaTime);
            // Keep the stride in step with the measured ground speed.
            IxdeZaStridePace.Apply(_animator, _strideSpeeds, _groundSpeed);
            ApplyHeadTurn();
        }

        /// <summary>
        /// Where each foot is at the present frame, in the world. An end-of-frame
        /// reading: call it from LateUpdate, after the figure has been posed.
        /// </summary>
        public (Vector3 right, Vector3 left) FeetNow => (
            _footRight != null ? _footRight.position : transform.position,
            _footLeft != null ? _footLeft.position : transform.position);

        /// <summary>
        /// Turns the head within its own range, after the animator has posed it, so
        /// the clip cannot undo the turn in the same frame.
        /// </summary>
        private void ApplyHeadTurn()
        {
            if (_head == null || !_visual.activeSelf) return;
            var posed = _head.localRotation;
            // The animator may or may not have written the head this frame. A rotation that
            // differs from the one written last frame is a fresh clip pose and becomes the new
            // base. Otherwise the old base is kept, so the turn is never stacked on top of itself
            // frame after frame.
            if (!_headTurned || Quaternion.Angle(posed, _headWritten) > 0.01f) _headBase = posed;
            // Once both angles are under 0.05 degrees, the clip pose is put back exactly, and only
            // once.
            if (Mathf.Abs(_headYaw) < 0.05f && Mathf.Abs(_headPitch) < 0.05f)
            { if (_headTurned) { _head.localRotation = _headBase; _headTurned = false; } return; }
            // The posed local turn is expressed in the parent's frame, then turned
            // round the body's own axes.
            var frame = _head.parent != null ? _head.parent.rotation : Quaternion.identity;
            // The turn is built in world space: yaw round the body's up, then pitch round the
            // body's right, applied to the posed rotation carried into world space through the
            // parent. Writing it as a local rotation would turn the head round its own tilted axes
            // instead.
            _head.rotation = Quaternion.AngleAxis(_headYaw, transform.up)
                * Quaternion.AngleAxis(_headPitch, transform.right) * (frame * _headBase);
            _headWritten = _head.localRotation;
            _headTurned = true;
        }

        /// <summary>How far the head is turned now, round and up or down, for the checks.</summary>
        public Vector2 HeadTurn => new Vector2(_headYaw, _headPitch);

        /// <summary>Recomputes the turn now, for the renderer-free checks.</summary>
        public void ApplyHeadTurnNow() => ApplyHeadTurn();

        /// <summary>Takes the figure over from its route: walking a schedule of duties through the day.</summary>
        private void BeginDay(VoxelPlayEnvironment environment, Func<float> hour)
        {
            _hour = hour;
            // The duty's route index is also its starting point.
            _duty = WorldFigureDuty.IndexAt(_placement.Day, hour());
            transform.position = _route[_duty];
            SnapToGround();
            // The day begins with the figure already at its duty.
            _arrived = true;
            _indoors = _placement.Day[_duty].Task == WorldFigureTask.Closed
                || _placement.Day[_duty].Task == WorldFigureTask.Sleeping;
            _yaw = _placement.Day[_duty].FacingDegrees;
            transform.rotation = Quaternion.Euler(0f, _yaw, 0f);
            _walker = IxdeZaVoxelWalker.Attach(gameObject, environment,
                new IxdeZaVoxelWalker.Build(2, StillAfterSeconds, 2));
            _walker.Pace = _placement.Speed;
        }

        /// <summary>The figure walks the route forever.</summary>
        private void BeginRound(VoxelPlayEnvironment environment)
        {
            _walker = IxdeZaVoxelWalker.Attach(gameObject, environment,
                new IxdeZaVoxelWalker.Build(2, StillAfterSeconds, 2));
            _walker.Pace = _placement.Speed;
            _roundSent = false;
        }

        private float TickRound(float dt, bool hold)
        {
            if (hold)
            {
                // Held: stand, and send the leg again afterwards.
                _walker.Halt();
                _roundSent = false;
                return 0f;
            }
            if (_pauseLeft > 0f)
            {
                _pauseLeft -= dt;
                // Idling is still walking as far as the feet are concerned, until
                // the walker has settled down to stand.
                return _walker.Measured > ExactArrival ? 1f : 0f;
            }
            var goal = _route[_target];
            var delta = new Vector2(goal.x - transform.position.x, goal.z - transform.position.z);
            // A round leg ends at 0.6 metres from its point, when the walker has stopped after the
            // leg was sent, or when 30 s have passed. That clock is counted only while the leg is
            // out and the walker is still going.
            if (delta.magnitude < 0.6f || (_roundSent && !_walker.Going) || (_roundSent && (_goClock += dt) > 30f))
            {
                _walker.Halt();
                _roundSent = false;
                _target = (_target + 1) % _route.Length;
                _pauseLeft = _placement.Pause * UnityEngine.Random.Range(0.6f, 1.3f);
                return 0f;
            }
            if (!_roundSent)
            {
                // With no day, _duty is -1 and WorkSpot is not consulted, so the goal is the route
                // point dropped onto the probed ground.
                _walker.Go(DutyPlace(_target), _placement.Speed);
                _roundSent = true;
                _goClock = 0f;
            }
            return _walker.Measured > ExactArrival ? 1f : 0f;
        }

        /// <summary>Where a duty stands: its posted spot, or its route slot on the floor.</summary>
        private Vector3 DutyPlace(int duty)
        {
            // A posted spot is used only when the figure has a day. The duty index doubles as the
            // route index.
            if (_duty >= 0 && WorkSpot(duty) is var spot && spot != null) return spot.Value.Item1;
            var place = _route[duty];
            var ground = _ground?.Invoke(place);
            if (ground != null) place.y = ground.Value;
            return place;
        }

        private float TickDay(float dt, bool hold)
        {
            int duty = WorldFigureDuty.IndexAt(_placement.Day, _hour());
            if (duty != _duty)
            {
                // GetUp must run before _duty changes, because it stands the figure at the old
                // duty's place.
                if (_sleeping) GetUp(_duty);
                // A worker mid-chore walks off it first: the chore goes back
                // to the area's list rather than vanishing under the feet.
                DropJob();
                _duty = duty;
                _arrived = false;
                _indoors = false;
                _goClock = 0f;
                _walker.Go(DutyPlace(duty), _placement.Speed);
            }
            var part = _placement.Day[_duty];
            if (_sleeping)
            {
                // Asleep the figure holds the bed it was laid down in until the
                // day wakes it.
                return 0f;
            }
            if (hold)
            {
                _walker.Halt();
                return 0f;
            }
            // Work between duties steps onto the spot itself; where a duty has no
            // posted spot, arriving near its route slot is enough.
            bool worksite = WorkSpot(_duty) != null;
            var stand = worksite ? WorkSpot(_duty).Value.Item1 : _route[_duty];
            var delta = new Vector2(stand.x - transform.position.x, stand.z - transform.position.z);
            if (!_arrived)
            {
                // Arrival is within 0.2 metres of a posted spot, or within 1.2 metres of a plain
                // route slot.
                if (delta.magnitude < (worksite ? ExactArrival : 1.2f)) Arrive(part);
                else if (worksite && delta.magnitude < StepInReach && (delta.magnitude < 1.2f || !_walker.Going))
                {
                    // The last stretch onto a work spot is stepped; where the step
                    // is refused and the walker has stopped, the figure is there.
                    if (StepIn(stand, dt)) return 1f;
                    if (!_walker.Going) Arrive(part);
                }
                else
                {
                    // The clock resets whenever the walker is going and actually moving, so 45 s
                    // counts time without progress, not the length of the walk.
                    if (_walker.Going && _walker.Measured > ExactArrival) _goClock = 0f;
                    else _goClock += dt;
                    // With no watcher within 30 metres, or no watcher at all, the figure is placed
                    // at its duty directly.
                    if (_goClock > 45f && !SeenFromNear())
                    {
                        // Backstop for a walk that stopped short: out of sight,
                        // so put it there.
                        transform.position = DutyPlace(_duty);
                        Arrive(part);
                    }
                    else if (!_walker.Going) _walker.Go(DutyPlace(_duty), _placement.Speed);
                }
            }
            else
            {
                // Chores are taken only during Work and Lunch duties, and only once the figure has
                // arrived.
                if (FieldWork != null && (part.Task == WorldFigureTask.Work || part.Task == WorldFigureTask.Lunch)
                    && TickFieldWork(dt, stand)) return 1f;
                // A figure about to leave strolls back and forth around its stand
                // rather than holding a single point.
                if (part.Task == WorldFigureTask.Leave && !_walker.Going
                    && (_strollLeft -= dt) <= 0f)
                {
                    _strollLeft = _placement.Pause * UnityEngine.Random.Range(1.2f, 3f);
                    var offset = UnityEngine.Random.insideUnitCircle * 4f;
                    _walker.Go(new Vector3(stand.x + offset.x, transform.position.y, stand.z + offset.y), _placement.Speed * 0.8f);
                }
            }
            return _walker.Measured > ExactArrival ? 1f : 0f;
        }

        private bool _jobAtStand;
        private float _jobLeft;
        private float _jobLookAgain;
        private float _jobClock;

        /// <summary>
        /// Hands the figure its area's next beat and walks it through one: to
        /// the patch, holds the use pose for the beat's length, then back for
        /// another. Returns true while stepping onto the chore, so the walker
        /// does not stroll on up to the spot the task owns.
        /// </summary>
        private bool TickFieldWork(float dt, Vector3 place)
        {
            if (_job == null)
            {
                // An empty-handed worker asks for a chore at most every 1.5 s. After a finished
                // chore it asks again after 0.4 s.
                if ((_jobLookAgain -= dt) > 0f) return false;
                _jobLookAgain = 1.5f;
                // A true answer with no job counts as no job.
                if (!FieldWork.TryTake(this, place, out _job) || _job == null) { _job = null; return false; }
                _jobAtStand = false;
                _jobClock = 0f;
                _walker.Go(_job.Stand, _placement.Speed);
                return false;
            }
            var toStand = new Vector2(_job.Stand.x - transform.position.x, _job.Stand.z - transform.position.z);
            if (!_jobAtStand)
            {
                _jobClock += dt;
                // Within 0.2 metres the worker is at the chore, and the beat runs for the job's
                // Seconds, 2.5 by default.
                if (toStand.magnitude < ExactArrival) { _walker.Halt(); _jobAtStand = true; _jobLeft = _job.Seconds; }
                else
                {
                    // Close to the chore, the last stretch is stepped rather than
                    // left to the walker.
                    if ((toStand.magnitude < 0.7f || (!_walker.Going && toStand.magnitude < StepInReach))
                        && StepIn(_job.Stand, dt)) return true;
                    if (!_walker.Going && toStand.magnitude < StepInReach)
                    { _jobAtStand = true; _jobLeft = _job.Seconds; }
                    // A walk that takes too long ends: out of sight the worker is
                    // put at the chore, in sight the chore is given up.
                    else if (_jobClock > 25f)
                    {
                        // After 25 s on the way, a worker out of sight is placed at the chore. In
                        // sight of a watcher within 30 metres, the chore is handed back instead.
                        if (!SeenFromNear())
                        { _walker.Halt(); transform.position = _job.Stand; _jobAtStand = true; _jobLeft = _job.Seconds; }
                        else DropJob();
                    }
                    else if (!_walker.Going) _walker.Go(_job.Stand, _placement.Speed);
                }
                return false;
            }
            // Turns to its work while it swings, and only then takes the next
            // beat.
            var toward = _job.Look - transform.position;
            // The worker faces what it works on at 270 degrees a second. A target within 0.1
            // metres horizontally leaves the heading as it is.
            if (new Vector2(toward.x, toward.z).sqrMagnitude > 0.01f)
                _yaw = Mathf.MoveTowardsAngle(_yaw, Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg,
                    270f * dt);
            if ((_jobLeft -= dt) > 0f) return false;
            var done = _job;
            // _job is cleared before Finish is called, so CurrentJob already reads null during
            // that call.
            _job = null;
            _jobLookAgain = 0.4f;
            JobsDone++;
            FieldWork.Finish(this, done);
            return false;
        }

        /// <summary>Puts the chore back; the area offers it to someone else.</summary>
        private void DropJob()
        {
            if (_job == null) return;
            var gone = _job;
            // _job is cleared before Drop, so a second DropJob does nothing.
            _job = null;
            FieldWork?.Drop(this, gone);
        }

        /// <summary>
        /// Steps the figure one beat toward <paramref name="spot"/>, refusing where
        /// the ground halfway there lies more than a little above or below the
        /// spot. Returns false where the move is refused; true while it is underway.
        /// </summary>
        private bool StepIn(Vector3 spot, float dt)
        {
            var from = transform.position;
            var toward = new Vector2(spot.x - from.x, spot.z - from.z);
            float distance = toward.magnitude;
            if (distance < 0.001f) return false;
            if (_ground != null)
            {
                var check = Vector3.Lerp(from, spot, 0.5f);
                var dipped = _ground(check);
                // The step is refused where the ground halfway there lies more than 0.6 metres
                // above or below the spot. A probe that finds no ground does not refuse it.
                if (dipped != null && Mathf.Abs(dipped.Value - spot.y) > 0.6f) return false;
            }
            // The walker is halted so it does not pull against the step.
            _walker.Halt();
            // The step moves at the figure's pace, but never slower than 0.5 metres a second, and
            // never past the spot.
            float stride = Mathf.Min(distance, Mathf.Max(0.5f, _placement.Speed) * dt);
            from.x += toward.x / distance * stride;
            from.z += toward.y / distance * stride;
            // Height eases to the spot's at 4 metres a second, and the heading turns at 360
            // degrees a second.
            from.y = Mathf.MoveTowards(from.y, spot.y, dt * 4f);
            float angle = Mathf.Atan2(toward.x, toward.y) * Mathf.Rad2Deg;
            transform.SetPositionAndRotation(from,
                Quaternion.Euler(0f, Mathf.MoveTowardsAngle(transform.eulerAngles.y, angle, 360f * dt), 0f));
            return true;
        }

        private void Arrive(WorldFigureDuty part)
        {
            _arrived = true;
            _walker.Halt();
            _strollLeft = _placement.Pause;
            if (part.Task == WorldFigureTask.Sleeping && HasBed(_duty)) LieDown(_duty);
            else
            {
                // Closed, or asleep without a bed: the figure is indoors and out of sight.
                _indoors = part.Task is WorldFigureTask.Closed or WorldFigureTask.Sleeping;
                // Indoors, any line showing is hidden.
                if (_indoors) HideBubble();
            }
        }

        private bool SeenFromNear()
        {
            if (Watch == null) return false;
            var toward = Watch.position - transform.position;
            toward.y = 0f;
            // No watcher counts as unseen, so the fallbacks that place the figure directly can
            // run.
            return toward.magnitude < 30f;
        }

        private void AnimateDay()
        {
            if (_animator == null || !_visual.activeSelf) return;
            _animator.SetFloat(SpeedParameter, _walk > 0.05f && !StandingStill ? _placement.Speed * _walk : 0f);
            string want = null;
            if (_sleeping)
            {
                want = SleepState;
            }
            else
            {
                if (_gestureLeft > 0f)
                {
                    // The cleared _taskState makes the next call choose the steady clip again.
                    if ((_gestureLeft -= Time.deltaTime) <= 0f) _taskState = null;
                    // Once the gesture's time is up, the steady clip is chosen
                    // again on the next frame.
                    return;
                }
                if (Talking) want = TalkState;
                else if (_waveLeft > 0f) { _waveLeft -= Time.deltaTime; return; }
                else if (_walk <= 0.05f && _job != null)
                {
                    // A beat being worked plays the chore's own pose once the
                    // worker is at it.
                    if (_jobAtStand) want = _job.Swing ? SwingState : UseState;
                }
                else if (_walk <= 0.05f && _arrived && _duty >= 0)
                {
                    switch (_placement.Day[_duty].Task)
                    {
                        case WorldFigureTask.Work: want = SwingState; break;
                        case WorldFigureTask.Lunch: want = UseState; break;
                        case WorldFigureTask.Stand: want = SitState; break;
                    }
                }
            }
            // A rig without the clip stands idle instead.
            if (want != null && !_animator.HasState(0, Animator.StringToHash(want))) want = null;
            want = want ?? IdleState;
            _talkingShown = Talking;
            if (want == _taskState)
            {
                // let a tool-use pose repeat itself instead of freezing mid-stroke
                if (want == SwingState && (_workBeat -= Time.deltaTime) <= 0f)
                {
                    _workBeat = WorkBeat;
                    _animator.CrossFadeInFixedTime(SwingState, 0.12f, 0, 0f);
                }
                return;
            }
            _taskState = want;
            // Asleep the pose is taken at once, with no blend from the old clip.
            _workBeat = WorkBeat;
            // Going to sleep snaps into the pose; all other clips blend over 0.3 s.
            _animator.CrossFadeInFixedTime(want, _sleeping ? 0f : 0.3f);
        }

        private void Greet(float dt, float watchDistance)
        {
            if (GreetingsMuted) { HideGreeting(); return; }
            if (_bubbleLeft > 0f)
            {
                // A line already showing runs its course, unless a talk takes over.
                _bubbleLeft -= dt;
                // A conversation starting hides the line at once.
                if (_bubbleLeft <= 0f || Talking) HideBubble();
                else if (_bubble != null && Watch != null) FaceBubble();
                return;
            }
            // A duty's own lines take the place of the placement's greetings only when it has at
            // least one.
            var lines = _duty >= 0 && _placement.Day[_duty].Lines.Length > 0 ? _placement.Day[_duty].Lines : _placement.Greetings;
            // No greeting is given while talking, held, indoors or asleep, when there are no
            // lines, before engaging, or beyond 3.2 metres.
            if (Talking || Held || _indoors || _sleeping || lines.Length == 0 || !_engaged || watchDistance > GreetDistance) return;
            var key = GreetKey;
            float now = Clock();
            // GreetedAt is static, so the 300-second wait is shared by every figure with the same
            // key. The key is built from the character, the name or speaker, and the route start
            // rounded to whole metres, for example "<character>/<name>/12,-4". Two figures that
            // match on all of these share one wait.
            bool heardBefore = GreetedAt.TryGetValue(key, out float earlier);
            if (heardBefore && now - earlier < RegreetSeconds) return;
            // The time is recorded before the line is said, so the same key cannot greet twice
            // within this wait.
            GreetedAt[key] = now;
            // _greetIndex starts at a random line, so figures with the same lines open
            // differently. The modulo keeps it in range when a duty's own lines replace the
            // greetings.
            var line = lines[_greetIndex % lines.Length];
            _greetIndex += 1;
            Say(line, 4f);
            Greetings++;
            // The wave belongs to a figure meeting someone for the first time, not
            // to a worker at its duty.
            bool atWork = _arrived && _duty >= 0 && _placement.Day[_duty].Task != WorldFigureTask.Leave;
            // The wave plays only the first time a key is greeted, and never while standing at a
            // duty other than Leave. Setting _taskState to the wave keeps AnimateDay from choosing
            // a clip while _waveLeft runs.
            if (!heardBefore && !atWork && _animator != null && _visual.activeSelf && _animator.HasState(0, Animator.StringToHash(WaveState)))
            {
                _animator.CrossFadeInFixedTime(WaveState, 0.2f);
                _waveLeft = 2.4f;
                _taskState = WaveState;
            }
        }

        /// <summary>Who the speaker is and where it stands, for remembering what has already been said.</summary>
        private string GreetKey => _placement.Character + "/"
            + (string.IsNullOrEmpty(_placement.Name) ? _placement.Speaker.ToString() : _placement.Name)
            + "/" + Mathf.RoundToInt(_route != null && _route.Length > 0 ? _route[0].x : 0f)
            + "," + Mathf.RoundToInt(_route != null && _route.Length > 0 ? _route[0].z : 0f);
        /// <summary>When each speaker was last heard, by whoever runs the clock.</summary>
        private static readonly Dictionary<string, float> GreetedAt = new Dictionary<string, float>();
        /// <summary>The clock greetings are timed by.</summary>
        public static Func<float> Clock = () => Time.unscaledTime;
        /// <summary>Forgets when every line was last said, for a measurement alone.</summary>
        public static void ForgetGreetings() => GreetedAt.Clear();
        /// <summary>
        /// Plays a named pose once where the figure stands, without saying
        /// anything. Returns whether the pose could play: a hidden or sleeping
        /// figure, or a rig without the clip, plays nothing.
        /// </summary>
        public bool Gesture(string state, float seconds = 2.2f)
        {
            // A hidden or sleeping figure, an empty name, or a rig without the clip plays nothing.
            if (_animator == null || _visual == null || !_visual.activeSelf || _sleeping
                || string.IsNullOrEmpty(state)) return false;
            if (!_animator.HasState(0, Animator.StringToHash(state))) return false;
            _animator.CrossFadeInFixedTime(state, 0.15f, 0, 0f);
            _gestureLeft = seconds;
            _waveLeft = 0f;
            _taskState = state;
            return true;
        }

        /// <summary>Fainted by a content call, until the faint is over.</summary>
        public bool Fainted => _faintLeft > 0f;

        /// <summary>The opponent a fight has named, or none.</summary>
        public Transform Foe => _foe;
        private Transform _foe;

        /// <summary>How far the named opponent stands, or infinity with none.</summary>
        public float FoeDistance
        {
            get
            {
                if (_foe == null) return float.PositiveInfinity;
                var delta = _foe.position - transform.position; delta.y = 0f;
                return new Vector2(delta.x, delta.z).magnitude;
            }
        }

        /// <summary>Plays the flinch under a blow taken.</summary>
        public void Flinch()
        {
            if (Fainted || _animator == null || _visual == null || !_visual.activeSelf) return;
            if (_animator.HasState(0, Animator.StringToHash(UseState)))
                _animator.CrossFadeInFixedTime(UseState, 0.05f, 0, 0.3f);
            _gestureLeft = 0.35f;
            _taskState = UseState;
        }

        /// <summary>Falls over for as long as it is told, then gets up and heads back to its duty.</summary>
        public void Faint(float seconds)
        {
            // Clearing the fight first may send the walker toward the duty. The Halt below stops
            // that walk for the faint.
            Fight(null);
            // A faint lasts at least 0.1 s.
            _faintLeft = Mathf.Max(0.1f, seconds);
            if (_walker != null)
            {
                _walker.StopHunt();
                _walker.Halt();
            }
            DropJob();
            _walk = 0f;
            if (_animator != null && _visual != null && _visual.activeSelf
                && _animator.HasState(0, Animator.StringToHash(SleepState)))
            {
                _animator.SetFloat(SpeedParameter, 0f);
                _animator.CrossFadeInFixedTime(SleepState, 0.15f);
                _taskState = SleepState;
            }
            HideGreeting();
        }

        /// <summary>
        /// Names the opponent this figure is in a fight with, or clears it. A
        /// figure taken by a fight gets up out of whatever it was doing, and is
        /// sent back to its duty once the fight is called off.
        /// </summary>
        public void Fight(Transform foe)
        {
            // Naming the same opponent again changes nothing.
            if (foe == _foe) return;
            bool ended = _foe != null && foe == null;
            _foe = foe;
            if (_walker != null) _walker.StopHunt();
            if (foe != null)
            {
                DropJob();
                // Only a figure with a day has a stand to get up at.
                if (_sleeping && _duty >= 0) GetUp(_duty);
                _indoors = false;
                if (_animator != null && _visual != null && _visual.activeSelf)
                    _animator.CrossFadeInFixedTime(IdleState, 0.15f);
                _taskState = IdleState;
                _gestureLeft = 0f;
                _waveLeft = 0f;
            }
            // Called off: head back to its duty.
            if (ended && _walker != null)
            {
                _walker.Halt();
                // After the fight the figure is not yet at its duty, so the walk there begins
                // again.
                _arrived = false;
                _goClock = 0f;
                _roundSent = false;
                if (_duty >= 0) _walker.Go(DutyPlace(_duty), _placement.Speed);
            }
        }

        /// <summary>Plays the weapon stroke once, then stands again.</summary>
        public void Strike()
        {
            if (Fainted || _animator == null || _visual == null || !_visual.activeSelf) return;
            // A figure without the stroke clip plays nothing.
            if (!_animator.HasState(0, Animator.StringToHash(SwingState))) return;
            _animator.CrossFadeInFixedTime(SwingState, 0.08f, 0, 0f);
            // The stroke owns the animator for 0.7 s, after which the fight step returns to idle.
            _gestureLeft = 0.7f;
            _taskState = SwingState;
        }

        /// <summary>Runs the faint and the fight's own step, returning true while
        /// either one owns the figure's walk for the frame.</summary>
        private bool TickFight(float dt)
        {
            if (_faintLeft > 0f)
            {
                _faintLeft -= dt;
                if (_faintLeft > 0f)
                {
                    // On the floor: nothing the walk says reaches the body.
                    if (_walker != null) _walker.Halt();
                    return true;
                }
                // Up again: a stand, then a walk back to its duty.
                _faintLeft = -1f;
                if (_animator != null && _visual != null && _visual.activeSelf)
                    _animator.CrossFadeInFixedTime(IdleState, 0.4f);
                _taskState = IdleState;
                if (_walker != null)
                {
                    _arrived = false;
                    _goClock = 0f;
                    _roundSent = false;
                }
                // The slice in which the faint ends still belongs to it, so movement resumes on
                // the next one.
                return true;
            }
            if (_foe == null) return false;
            // The opponent can leave the scene while the fight still names them;
            // the fight then ends itself here.
            if (!_foe.gameObject.activeInHierarchy) { Fight(null); return false; }
            var toward = _foe.position - transform.position; toward.y = 0f;
            float distance = toward.magnitude;
            if (_walker != null)
            {
                // Walks itself up to a sword's reach and then stops, so the
                // opponent's own model is never stood inside.
                if (distance > 1.6f)
                { if (_walker.target != _foe) _walker.Hunt(_foe, Mathf.Max(_placement.Speed * 2.2f, 3.2f)); }
                else if (_walker.target == _foe) { _walker.StopHunt(); _walker.Halt(); }
                if (_walker.Settled) _groundY = transform.position.y;
            }
            if (toward.sqrMagnitude > 0.0001f)
                _yaw = Mathf.MoveTowardsAngle(_yaw, Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg, 360f * dt);
            transform.rotation = Quaternion.Euler(0f, _yaw, 0f);
            float moved = _walker != null ? _walker.Measured : 0f;
            _walk = moved > ExactArrival ? 1f : 0f;
            if (_visual != null && !_visual.activeSelf && _groundY != null) _visual.SetActive(true);
            if (_animator != null && _visual != null && _visual.activeSelf)
            {
                // The animator's speed is the walker's measured speed, not the placement's pace.
                _animator.SetFloat(SpeedParameter, moved > ExactArrival ? moved : 0f);
                if (_gestureLeft > 0f) _gestureLeft -= dt;
                else if (_taskState != IdleState)
                { _taskState = IdleState; _animator.CrossFadeInFixedTime(IdleState, ExactArrival); }
            }
            // A figure walking toward its opponent carries itself like a figure
            // walking anywhere else.
            UpdateCarry(moved > ExactArrival);
            return true;
        }

        /// <summary>Shows a line above the figure for the given time, replacing any line already showing.</summary>
        public void Say(string line, float seconds)
        {
            if (string.IsNullOrEmpty(line)) return;
            if (_bubble == null) BuildBubble();
            var speaker = string.IsNullOrEmpty(_placement.Name) ? string.Empty : "<b>" + _placement.Name + "</b>\n";
            _bubbleText.text = speaker + line;
            _bubble.SetActive(true);
            _bubbleLeft = seconds;
            LastGreeting = line;
            FaceBubble();
        }

        /// <summary>Hides the figure's line, if one is showing.</summary>
        public void HideGreeting()
        {
            if (_bubble != null && _bubble.activeSelf) HideBubble();
        }

        private void HideBubble()
        {
            if (_bubble != null) _bubble.SetActive(false);
            _bubbleLeft = 0f;
        }

        private void FaceBubble()
        {
            if (_bubble == null) return;
            // Faces the main camera, or the watcher where there is none.
            var camera = UnityEngine.Camera.main != null ? UnityEngine.Camera.main.transform : Watch;
            // The line floats 0.4 metres above the head top.
            _bubble.transform.position = transform.position + Vector3.up * (_headTop + 0.4f);
            // The canvas's forward points away from the camera, which is the way a world-space
            // canvas reads unmirrored.
            if (camera != null) _bubble.transform.rotation = Quaternion.LookRotation(_bubble.transform.position - camera.position);
        }

        /// <summary>Builds the line that rises out of the figure, sized to the figure.</summary>
        private void BuildBubble()
        {
            _bubble = new GameObject("Greeting", typeof(RectTransform), typeof(Canvas));
            _bubble.transform.SetParent(transform, false);
            _bubble.GetComponent<Canvas>().renderMode = RenderMode.WorldSpace;
            var bubbleRect = (RectTransform)_bubble.transform;
            bubbleRect.sizeDelta = new Vector2(360f, 96f);
            // 360 by 96 units at 0.0062 is about 2.2 by 0.6 metres.
            bubbleRect.localScale = Vector3.one * 0.0062f;

            var panel = new GameObject("Panel", typeof(RectTransform), typeof(Image),
                typeof(ContentSizeFitter), typeof(VerticalLayoutGroup));
            panel.transform.SetParent(_bubble.transform, false);
            var panelRect = (RectTransform)panel.transform;
            // Anchored at its bottom centre, the panel grows upward as the text wraps.
            panelRect.anchorMin = panelRect.anchorMax = new Vector2(0.5f, 0f);
            panelRect.pivot = new Vector2(0.5f, 0f);
            panel.GetComponent<Image>().color = new Color(0.07f, 0.09f, 0.14f, 0.82f);
            var layout = panel.GetComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(14, 14, 8, 8);
            layout.childControlWidth = layout.childControlHeight = true;
            var fitter = panel.GetComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var text = new GameObject("Text", typeof(RectTransform), typeof(Text), typeof(LayoutElement));
            text.transform.SetParent(panel.transform, false);
            _bubbleText = text.GetComponent<Text>();
            _bubbleText.font = IxdeZaUiTheme.LoadBodyFont();
            _bubbleText.fontSize = 22;
            _bubbleText.supportRichText = true;
            _bubbleText.alignment = TextAnchor.MiddleCenter;
            _bubbleText.color = new Color(0.97f, 0.95f, 0.88f, 1f);
            _bubbleText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _bubbleText.raycastTarget = false;
            // Text wraps at 320 units, about 2 metres.
            text.GetComponent<LayoutElement>().preferredWidth = 320f;
        }
        /// <summary>Returns this figure's tinted copies to Unity's memory.</summary>
        private void OnDestroy()
        {
            // The chore goes back to the area before the figure is gone.
            DropJob();
            // Only the copies this figure made are destroyed; the shared asset materials are left
            // alone.
            foreach (var material in _materials)
                if (material != null) Destroy(material);
            _materials.Clear();
        }
    }
}
