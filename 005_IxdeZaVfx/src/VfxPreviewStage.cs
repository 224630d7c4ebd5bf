/*
 * Plays a skill's effects in a repeating cast, flight, impact and pulse sequence and renders them
 * into an off-screen RenderTexture. The constructor creates a hidden camera that sees only
 * StageLayer and points at a small floor-and-block set placed around Origin. Show selects the
 * effects and restarts the sequence. Each Tick advances a phase machine that starts and moves
 * effects in a shared VfxSimulation, steps that simulation, and then draws the set's cubes and the
 * particles in a single instanced pass. Dispose releases the simulation, the renderer, the camera
 * object and the texture.
 */
using System.Collections.Generic;
using UnityEngine;

namespace IxdeZa.Vfx
{
    public sealed class VfxPreviewStage : System.IDisposable
    {
        /// <summary>
        /// Layer 31 is both the camera's culling mask and the layer passed to the renderer, so the
        /// camera draws only the stage.
        /// </summary>
        public const int StageLayer = 31;
        /// <summary>
        /// Every stage position, from floor tiles to effect poses, is Origin plus a small local
        /// offset.
        /// </summary>
        public static readonly Vector3 Origin = new Vector3(0f, 6000f, 0f);

        /// <summary>
        /// From and To are local to Origin. The projectile flies 3.8 units along +x at a height of
        /// 0.9.
        /// </summary>
        private static readonly Vector3 From = new Vector3(-2.3f, 0.9f, 0f);
        private static readonly Vector3 To = new Vector3(1.5f, 0.9f, 0f);
        /// <summary>
        /// Phase lengths in seconds: flight, the wait after impact before the pulse, and the wait
        /// after the pulse before the cycle restarts.
        /// </summary>
        private const float FlightTime = 0.75f;
        private const float ImpactHold = 0.9f;
        private const float PulseHold = 1.7f;

        private readonly VfxSimulation _simulation;
        private readonly VfxCubeRenderer _renderer;
        private readonly List<VfxCubeRenderer.Instance> _instances;
        /// <summary>
        /// Each list has exactly one entry: a null texture array, start 0, and a count that Draw
        /// overwrites. Every instance is therefore drawn as one group.
        /// </summary>
        private readonly List<Texture2DArray> _groups;
        private readonly List<int> _starts;
        private readonly List<int> _counts;
        private readonly GameObject _host;
        private readonly Camera _camera;

        private VfxSkillEffects _effects;
        private VfxPulseKind _pulse;
        private VfxHandle _travel;
        private float _clock;
        private int _phase;   // -1 cast, 0 flight, 1 impact, 2 pulse

        public RenderTexture Texture { get; }
        /// <summary>
        /// In batch mode Draw renders nothing, but Tick still runs the simulation.
        /// </summary>
        public bool IsSupported => _renderer.IsSupported && !Application.isBatchMode;

        /// <summary>
        /// The look direction is built from local points, so Origin cancels out. The camera sits at
        /// (-0.2, 1.7, -4.6) relative to Origin and aims at (0, 0.55, 0). It renders only into
        /// Texture, at depth -50.
        /// </summary>
        public VfxPreviewStage(int width = 480, int height = 270)
        {
            _simulation = new VfxSimulation();
            _renderer = new VfxCubeRenderer();
            _instances = new List<VfxCubeRenderer.Instance>();
            _groups = new List<Texture2DArray> { null };
            _starts = new List<int> { 0 };
            _counts = new List<int> { 0 };

            Texture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32)
            {
                name = "Skill VFX Preview",
                antiAliasing = 2
            };

            _host = new GameObject("Skill VFX Preview Camera");
            _host.hideFlags = HideFlags.HideAndDontSave;
            _host.transform.SetPositionAndRotation(Origin + new Vector3(-0.2f, 1.7f, -4.6f),
                Quaternion.LookRotation(new Vector3(0f, 0.55f, 0f) - new Vector3(-0.2f, 1.7f, -4.6f)));
            _camera = _host.AddComponent<Camera>();
            _camera.clearFlags = CameraClearFlags.SolidColor;
            _camera.backgroundColor = new Color(0.03f, 0.07f, 0.13f, 1f);
            _camera.cullingMask = 1 << StageLayer;
            _camera.fieldOfView = 38f;
            _camera.nearClipPlane = 0.1f;
            _camera.farClipPlane = 40f;
            _camera.allowHDR = false;
            _camera.allowMSAA = true;
            _camera.targetTexture = Texture;
            _camera.depth = -50f;
        }

        /// <summary>
        /// Effects that are already playing are cleared. Nothing new starts until the next Tick,
        /// because phase -1 is where the cast is launched.
        /// </summary>
        public void Show(VfxSkillEffects effects, VfxPulseKind pulse)
        {
            _effects = effects;
            _pulse = pulse;
            _simulation.Clear();
            _travel = default;
            _clock = 0f;
            _phase = -1;
        }

        public void Tick(float dt)
        {
            // Does nothing before Show has been called or after the host has been destroyed.
            if (_effects == null || _host == null)
            {
                return;
            }

            // A long frame is capped so that phases advance by at most 0.05 s per tick. For
            // example, a 0.2 s hitch moves the sequence forward only 0.05 s instead of skipping
            // most of the flight.
            dt = Mathf.Clamp(dt, 0f, 0.05f);
            _clock += dt;
            switch (_phase)
            {
                // The clock is reset after launching, so the time of this tick does not count
                // toward the flight.
                case -1:
                    var forward = Quaternion.LookRotation(Vector3.right);
                    if (_effects.Cast != null)
                    {
                        _simulation.Play(_effects.Cast, Origin + From, forward, 0.8f);
                    }
                    if (_effects.Travel != null)
                    {
                        _travel = _simulation.Play(_effects.Travel, Origin + From, forward);
                    }
                    _phase = 0;
                    _clock = 0f;
                    break;
                case 0:
                    // Example: at a clock of 0.375, u is 0.5 and the travel effect sits at Origin
                    // plus (-0.4, 0.9, 0).
                    var u = Mathf.Clamp01(_clock / FlightTime);
                    _simulation.SetPose(_travel, Origin + Vector3.Lerp(From, To, u), Quaternion.LookRotation(Vector3.right));
                    // On arrival the travel effect is stopped and the impact plays at To, facing
                    // back along -x toward the caster.
                    if (u >= 1f)
                    {
                        _simulation.Stop(_travel);
                        if (_effects.Impact != null)
                        {
                            _simulation.Play(_effects.Impact, Origin + To, Quaternion.LookRotation(Vector3.left));
                        }
                        _phase = 1;
                        _clock = 0f;
                    }
                    break;
                case 1:
                    if (_clock >= ImpactHold)
                    {
                        // The pulse kind chosen in Show selects which pulse effect to play. A null
                        // result skips the effect but the timing still proceeds. The pulse faces
                        // -z, the side where the camera is.
                        var pulse = _effects.Pulse(_pulse);
                        if (pulse != null)
                        {
                            _simulation.Play(pulse, Origin + new Vector3(-0.4f, 0f, 0.4f), Quaternion.LookRotation(Vector3.back));
                        }
                        _phase = 2;
                        _clock = 0f;
                    }
                    break;
                default:
                    // The cycle loops. The simulation is not cleared here, so particles that are
                    // still alive carry over into the next cast.
                    if (_clock >= PulseHold)
                    {
                        _phase = -1;
                    }
                    break;
            }

            // Stepping comes after the phase switch, so an effect started in this tick advances
            // within the same tick.
            _simulation.Step(dt);
            Draw();
        }

        private void Draw()
        {
            if (!IsSupported)
            {
                return;
            }

            // Stage cubes are added before the particles. Bounds start as a 12-unit cube around
            // Origin and are passed by reference into Collect.
            _instances.Clear();
            AddStage();
            var bounds = new Bounds(Origin, Vector3.one * 12f);
            var any = true;
            _simulation.Collect(_instances, ref bounds, ref any);
            // The single group's count is set to the total after collecting, so it covers both the
            // stage cubes and the particles.
            _counts[0] = _instances.Count;
            _renderer.Draw(_instances, _groups, _starts, _counts, bounds, _camera, StageLayer, false);
        }

        // A small courtyard floor and a house block, so VFX read against something.
        private void AddStage()
        {
            // Six by four floor tiles with x centred at x + 0.5 and alternating shades. Each tile
            // is 0.98 wide, leaving 0.02 gaps, and its top is at y = 0.
            for (var x = -3; x <= 2; x++)
            {
                for (var z = -1; z <= 2; z++)
                {
                    var shade = (x + z) % 2 == 0 ? 0.2f : 0.17f;
                    Cube(new Vector3(x + 0.5f, -0.05f, z), new Vector3(0.98f, 0.1f, 0.98f), new Color(shade, shade + 0.03f, shade + 0.08f));
                }
            }
            // Two stacked unit cubes centred at x = 2 form a block 2 units tall. Its near face is
            // at x = 1.5, exactly where To ends the flight.
            Cube(new Vector3(2f, 0.5f, 0f), Vector3.one, new Color(0.34f, 0.33f, 0.36f));
            Cube(new Vector3(2f, 1.5f, 0f), Vector3.one, new Color(0.30f, 0.29f, 0.32f));
        }

        private void Cube(Vector3 local, Vector3 size, Color color)
        {
            // Converts a local position to world space with Origin and adds one unrotated instance
            // with the given size and tint.
            var world = Origin + local;
            _instances.Add(new VfxCubeRenderer.Instance
            {
                PositionLight = new Vector4(world.x, world.y, world.z, 1f),
                Rotation = Quaternion.identity,
                Scale = new Vector4(size.x, size.y, size.z, 0f),
                UvRect = new Vector4(0f, 0f, 1f, 1f),
                Tint = color,
                Slices = new Vector4(-1f, -1f, -1f, 0f)
            });
        }

        /// <summary>
        /// Frees everything the constructor created. The texture is released before its object is
        /// destroyed.
        /// </summary>
        public void Dispose()
        {
            _simulation.Clear();
            _renderer.Dispose();
            if (_host != null)
            {
                Object.Destroy(_host);
            }
            if (Texture != null)
            {
                Texture.Release();
                Object.Destroy(Texture);
            }
        }
    }
}
