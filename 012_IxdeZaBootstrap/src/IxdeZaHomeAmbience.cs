/*
 * Builds and animates the decoration around the home square from the delegates handed to Create: a
 * heightfield lookup, a ground probe, a light sampler and a clock. Create queues every plot and
 * haystack. Update retries that queue once a second, so nothing appears until the heightfield
 * knows enough of each spot. CheckGround then samples a few stored heights each half second and
 * sends a plot back to the queue, or drops a haystack, when the ground under it moves. All plant
 * meshes share one material and all solid parts another, both textured by an atlas painted in
 * code. Critters are made once, after the first plot is built, and their positions are recomputed
 * from a running clock while a synthesized cricket loop fades in with the dark.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using IxdeZa.Core.World;
using IxdeZa.Packs.Isekai.Runtime;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Ambient life around the home. Each plot becomes a small field of crops (corn, carrot or a third crop), laid
    /// on the meadow's own heightfield and jittered, plus a few haystacks. Swallows circle high above by day,
    /// butterflies drift over the plots, fireflies pulse over them at night, and crickets sing after dark. Plots
    /// and haystacks are rebuilt when the ground under them changes.
    /// </summary>
    public sealed class IxdeZaHomeAmbience : MonoBehaviour
    {
        /// <summary>
        /// Counts built plots only; plots still queued are not included.
        /// </summary>
        public int PlotsShown => _plots.Count;
        /// <summary>
        /// Counts crossed-quad plants: each AddCross call adds 8 vertices, so a plot's share is its
        /// vertex count divided by 8, added on build and subtracted when it is torn down.
        /// </summary>
        public int PlantsShown { get; private set; }
        public int CrittersShown => _critters.Count;
        // 0..1 from the game clock: full from 06:30 to 18:00, dark before 05:00 and after 19:30
        public float Daylight { get; private set; } = 1f;

        /// <summary>
        /// Atlas size in pixels: three 16-pixel plant columns side by side, then a last column
        /// holding the colour swatches and the straw tile.
        /// </summary>
        private const int AtlasW = 64, AtlasH = 32;
        // Swatch indices for the box-built parts
        private const int White = 0, Red = 1, Yellow = 2, Brown = 3, Dark = 4, Cream = 5, Orange = 6, Glow = 7, Blue = 8, Sky = 9;
        /// <summary>
        /// Animator state started on every creature model, at a random point in its cycle.
        /// </summary>
        private const string FlapClip = "clip_walk";
        /// <summary>
        /// Built plots in build order; CheckGround's cursor walks their Ground arrays in this
        /// order, so removing one shifts the positions of all later cells.
        /// </summary>
        private readonly List<PlotView> _plots = new List<PlotView>();
        /// <summary>
        /// Plots waiting for enough known heightfield; BuildPending walks it backwards and removes
        /// each one that builds.
        /// </summary>
        private readonly List<IsekaiHomeAmbience.Plot> _pendingPlots = new List<IsekaiHomeAmbience.Plot>();
        /// <summary>
        /// Haystack spots, in plot-local coordinates, still waiting for a known height.
        /// </summary>
        private readonly List<(float x, float z)> _pendingStacks = new List<(float, float)>();
        private readonly List<Critter> _critters = new List<Critter>();
        /// <summary>
        /// Every material created here, destroyed in OnDestroy.
        /// </summary>
        private readonly List<Material> _materials = new List<Material>();
        private readonly List<StackView> _stacks = new List<StackView>();
        /// <summary>
        /// Atlas rectangle, in pixels, of the straw tile painted in PaintAtlas.
        /// </summary>
        private static readonly Rect Straw = new Rect(48, 16, 16, 16);
        /// <summary>
        /// World position of the home square; Column measures plot coordinates from half a block
        /// below its x and z.
        /// </summary>
        private Vector3 _square;
        private IxdeZaFigure.GroundProbe _ground;
        /// <summary>
        /// Heightfield lookup: null means the height is not known yet, and NaN means the spot is
        /// not meadow (TryBuildStack drops a haystack there).
        /// </summary>
        private Func<float, float, float?> _field;
        /// <summary>
        /// Light sampler; a negative result means no reading and is ignored by Relight.
        /// </summary>
        private Func<Vector3, int> _light;
        private Func<float> _hour;
        /// <summary>
        /// Optional; tells whether a plot follows the terrace layout, and is polled again by
        /// CheckGround.
        /// </summary>
        private Func<IsekaiHomeAmbience.Plot, bool> _laid;
        private Material _plantMaterial, _solidMaterial;
        private Texture2D _atlas;
        /// <summary>
        /// The first three count down to their next tick; _t is the clamped time since start, and
        /// it drives sway, flight paths and pulses.
        /// </summary>
        private float _retry, _windClock, _lightClock, _t;
        /// <summary>
        /// Set once, so the critters are never created twice.
        /// </summary>
        private bool _crittersMade;
        private AudioSource _crickets;
        private AudioClip _cricketClip;
        /// <summary>
        /// Current cricket gain, eased toward its night target.
        /// </summary>
        private float _nightGain;
        /// <summary>
        /// Ever-increasing index into the flat run of plot cells and haystacks, taken modulo the
        /// current total.
        /// </summary>
        private int _groundCursor;

        private enum Kind { Swallow, Butterfly, Firefly }

        /// <summary>
        /// One built plot: its mesh, a rest pose and a rewritten copy for the wind, and the
        /// per-cell heights it was laid on, kept for CheckGround.
        /// </summary>
        private sealed class PlotView
        {
            public Mesh Mesh;
            /// <summary>
            /// Base is the rest pose and is never written; Moved starts as a copy, and only its top
            /// vertices are rewritten.
            /// </summary>
            public Vector3[] Base, Moved;
            /// <summary>
            /// Parallel to Base: true for the upper two vertices of each quad.
            /// </summary>
            public bool[] Top;
            /// <summary>
            /// Middle of the plot at the mean planted height; Relight samples light one unit above
            /// it.
            /// </summary>
            public Vector3 Center;
            public Material Material;
            public IsekaiHomeAmbience.Plot Plot;
            public GameObject Host;
            /// <summary>
            /// One height per cell, row by row, Width cells to a row; NaN where the cell was not
            /// planar or the field did not know it.
            /// </summary>
            public float[] Ground;
            public int Width;
            public bool Laid;
            /// <summary>
            /// True for each cell that the terrace layout left unplanted; null when the plot has no
            /// layout.
            /// </summary>
            public bool[] Bare;
        }

        /// <summary>
        /// Ground is the field height the haystack was set on, compared again in CheckGround.
        /// </summary>
        private sealed class StackView
        {
            public (float x, float z) Spot;
            public GameObject Host;
            public float Ground;
        }

        /// <summary>
        /// One swallow, butterfly or firefly: Root is what gets moved, and Home, Radius, Phase,
        /// Speed and Height shape its path.
        /// </summary>
        private sealed class Critter
        {
            public Kind Kind;
            public Transform Root;
            public Transform[] Parts;
            public Vector3 Home, Target;
            public float Radius, Phase, Speed, Wait, Height;
            public float? Ground;   // last ground height found under it, kept between checks
            /// <summary>
            /// Seconds until the next ground probe under a flier.
            /// </summary>
            public float GroundClock;
            public Material Material;
            /// <summary>
            /// Passed by reference to IxdeZaSimulationChunks.DueNow each frame; the critter is
            /// moved only on frames where that call returns true.
            /// </summary>
            public float SimulationCarry;
            public int SimulationPhase;
            /// <summary>
            /// Applied each frame to the root at its current position, before any movement.
            /// </summary>
            public readonly IxdeZaDetailCulling.Group Detail = new IxdeZaDetailCulling.Group();
        }

        /// <summary>
        /// Sets up the component: the delegates and templates are stored, the two template
        /// materials are copied with the atlas bound, and the full plot and haystack lists are
        /// queued. A null field leaves every haystack queued, and every plot with a cell to plant,
        /// because both builders wait for a known height.
        /// </summary>
        public static IxdeZaHomeAmbience Create(Transform parent, Vector3 square, IxdeZaFigure.GroundProbe ground,
            Func<float, float, float?> field, Func<Vector3, int> light, Func<float> hour,
            Material plantMaterial, Material solidMaterial,
            Func<IsekaiHomeAmbience.Plot, bool> laid = null)
        {
            var host = new GameObject("IxdeZa Home Ambience");
            host.transform.SetParent(parent, false);
            var ambience = host.AddComponent<IxdeZaHomeAmbience>();
            ambience._square = square;
            ambience._ground = ground;
            ambience._field = field;
            ambience._light = light;
            ambience._hour = hour;
            ambience._laid = laid;
            // The atlas must exist before Own, which binds it to each copy.
            ambience._atlas = PaintAtlas();
            ambience._plantMaterial = ambience.Own(plantMaterial);
            ambience._solidMaterial = ambience.Own(solidMaterial);
            ambience._pendingPlots.AddRange(IsekaiHomeAmbience.Plots());
            ambience._pendingStacks.AddRange(IsekaiHomeAmbience.Haystacks());
            ambience.StartAudio();
            return ambience;
        }

        // One material per shape: every plot and every plant is another mesh, never another material, so a
        // hundred and fifty leaves cost one batch rather than a hundred and fifty.
        private Material Own(Material template)
        {
            // Works on a copy, so setting _VoxelLight or the texture here leaves the template
            // untouched; shaders with a _BaseMap property read that rather than mainTexture, hence
            // the second bind.
            var material = new Material(template) { name = "Home ambience " + template.name, mainTexture = _atlas };
            if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", _atlas);
            _materials.Add(material);
            return material;
        }

        /// <summary>
        /// Maps plot-local coordinates to world space, with the square's own column starting at
        /// local 0: for a square at x = 10, local x 3.5 (the centre of cell 3) gives world x 13.
        /// </summary>
        private Vector3 Column(float x, float z) => new Vector3(_square.x - 0.5f + x, _square.y, _square.z - 0.5f + z);

        void Update()
        {
            // Clamped, so a long frame advances the timers and clocks by at most 0.1 s.
            float dt = Mathf.Min(Time.deltaTime, 0.1f);
            _t += dt;
            // With no clock the hour is noon, so Daylight stays 1.
            float hour = _hour != null ? _hour() : 12f;
            // At 19:00 the second term is (19 - 19.5) / (18 - 19.5) = 0.33 and the first is 1, so
            // Daylight is 0.33. Swallows (above 0.3) still fly, butterflies (above 0.5) are gone,
            // and fireflies (below 0.35) are out.
            Daylight = Mathf.Clamp01(Mathf.Min(Mathf.InverseLerp(5f, 6.5f, hour), Mathf.InverseLerp(19.5f, 18f, hour)));
            // Pending plots and stacks are retried once a second; CheckGround sets _retry to 0 to
            // get a rebuild on the next frame.
            if ((_retry -= dt) <= 0f)
            {
                _retry = 1f;
                BuildPending();
            }
            // Wind runs 15 times a second rather than every frame, because each tick re-uploads
            // every plot's vertices.
            if ((_windClock -= dt) <= 0f)
            {
                _windClock = 1f / 15f;
                Sway();
            }
            // Light and ground checks share one half-second clock.
            if ((_lightClock -= dt) <= 0f)
            {
                _lightClock = 0.5f;
                Relight();
                CheckGround();
            }
            for (int i = 0; i < _critters.Count; i++)
            {
                var c = _critters[i];
                // Skips a critter whose root object has been destroyed.
                if (c.Root == null) continue;
                c.Detail.Apply(c.Root.gameObject, c.Root.position);
                // The phase is the critter's list index, reassigned every frame.
                c.SimulationPhase = i;
                if (!IxdeZaSimulationChunks.DueNow(c.Root.position, c.SimulationPhase, ref c.SimulationCarry,
                    dt, out float step)) continue;
                // The step only feeds the ground-probe clock: Move derives each position from _t,
                // so a critter that is stepped rarely still lands where the clock says.
                Move(c, Mathf.Min(step, 0.5f));
            }
            Audio(dt);
        }

        private void BuildPending()
        {
            // Walking backwards keeps RemoveAt(i) from shifting the entries still to be visited.
            for (int i = _pendingPlots.Count - 1; i >= 0; i--)
                if (TryBuildPlot(_pendingPlots[i])) _pendingPlots.RemoveAt(i);
            for (int i = _pendingStacks.Count - 1; i >= 0; i--)
                if (TryBuildStack(_pendingStacks[i])) _pendingStacks.RemoveAt(i);
            // Critters are made once, as soon as at least one plot has been built, and they are
            // made for every plot in the list, whether built yet or not.
            if (!_crittersMade && _pendingPlots.Count < IsekaiHomeAmbience.Plots().Count)
            {
                _crittersMade = true;
                MakeCritters();
            }
        }

        private bool TryBuildPlot(IsekaiHomeAmbience.Plot plot)
        {
            // Plot bounds are inclusive: X0 = 2 and X1 = 5 make a plot four cells wide.
            int width = plot.X1 - plot.X0 + 1, depth = plot.Z1 - plot.Z0 + 1;
            // A laid-out plot follows the terrace planner's layout: only its planar cells are planted.
            bool laidOut = _laid != null && _laid(plot);
            int[] profile = null;
            (int, int, int, int)[] terraces = null;
            // A layout is asked for only when the plot is laid out; otherwise layout stays null
            // and every cell counts.
            var layout = laidOut ? TerraceFieldPlanner.Layout(width, depth, 5, ref profile, ref terraces) : null;

            // Where the meadow's real ground is, read off the same heightfield the grass came off.
            var heights = new float[width * depth];
            int covered = 0, cells = 0;
            // Cells outside the layout's planar set are marked NaN here and never counted, so they
            // neither help nor hurt the coverage test.
            for (int z = 0; z < depth; z++)
                for (int x = 0; x < width; x++)
                    if (layout != null && layout[z * width + x] != TerraceFieldCell.Planar) heights[z * width + x] = float.NaN;
                    else
                    {
                        cells++;
                        Vector3 c = Column(plot.X0 + x + 0.5f, plot.Z0 + z + 0.5f);
                        float? h = _field?.Invoke(c.x, c.z);
                        heights[z * width + x] = h ?? float.NaN;
                        if (h != null) covered++;
                    }
            // Not enough of the field is known yet: try again later.
            if (covered < cells * 0.9f) return false;

            // Laid-out corn is left bare: no cell of it counts as planted.
            if (laidOut && plot.Crop == IsekaiHomeAmbience.Crop.Corn) layout = new TerraceFieldCell[width * depth];

            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var normals = new List<Vector3>();
            var triangles = new List<int>();
            var topped = new List<bool>();
            // Seeded from the plot's corner, so the same plot gets the same jitter each time it is
            // rebuilt.
            var random = new System.Random(plot.X0 * 7919 + plot.Z0 * 104729);
            // The mesh origin is the plot's corner: vertices use cell coordinates from here, with
            // y measured from the square's height because the host sits at _square.y.
            Vector3 origin = Column(plot.X0, plot.Z0);
            float sum = 0f;
            int taken = 0;
            for (int z = 0; z < depth; z++)
                for (int x = 0; x < width; x++)
                {
                    float h = heights[z * width + x];
                    // Unknown and non-planar cells get no plant; with up to 10% unknown, this can
                    // leave small gaps.
                    if (float.IsNaN(h)) continue;
                    if (layout != null && layout[z * width + x] != TerraceFieldCell.Planar) continue;
                    // A cell standing well above or below both neighbours is a spike, not field: skip it.
                    float west = x > 0 ? heights[z * width + x - 1] : h, east = x < width - 1 ? heights[z * width + x + 1] : h;
                    // An edge cell compares against its own height, so it is never a spike, and a
                    // NaN neighbour turns the test off. For h = 5, neighbours of 3 and 3.2 make it
                    // a spike, but 3 and 4.9 do not. Only neighbours in the same row are compared.
                    if (!float.IsNaN(west) && !float.IsNaN(east) && Mathf.Abs(h - west) > 1.5f && Mathf.Abs(h - east) > 1.5f) continue;
                    // Counted before the crop switch, so cells that a crop skips still count
                    // toward the plot's mean height.
                    sum += h;
                    taken++;
                    // The ground height relative to the host, which stands at the square's height.
                    float bottom = h - _square.y;
                    switch (plot.Crop)
                    {
                        // Corn stalks sit at x + 0.25 and x + 0.75 within the cell, each about 0.7
                        // tall, drawn with atlas column 0.
                        case IsekaiHomeAmbience.Crop.Corn:
                            // two stalks per cell, jittered in place and height
                            for (int row = 0; row < 2; row++)
                                AddCross(vertices, uvs, normals, triangles, topped,
                                    new Vector3(x + 0.25f + 0.5f * row + Jitter(random, 0.08f), bottom, z + 0.5f + Jitter(random, 0.12f)),
                                    0.55f, 0.7f + Jitter(random, 0.08f), 0, (float)random.NextDouble() * 90f);
                            break;
                        case IsekaiHomeAmbience.Crop.Carrot:
                            // one low crown per cell; every other row only when the plot is not laid out
                            if (!laidOut && z % 2 == 1) continue;
                            // Carrot crowns use atlas column 1 and a fixed 45° yaw, so every crown
                            // faces the same way.
                            AddCross(vertices, uvs, normals, triangles, topped,
                                new Vector3(x + 0.5f + Jitter(random, 0.1f), bottom, z + 0.5f), 0.6f, 0.45f, 1,
                                45f);
                            break;
                        default:
                            // The third crop plants only even columns, with tall stalks (about
                            // 1.6) from atlas column 2.
                            if (x % 2 == 1) continue;
                            AddCross(vertices, uvs, normals, triangles, topped,
                                new Vector3(x + 0.5f + Jitter(random, 0.1f), bottom, z + 0.5f + Jitter(random, 0.1f)), 0.8f, 1.6f + Jitter(random, 0.15f),
                                2, (float)random.NextDouble() * 90f);
                            break;
                    }
                }
            var mesh = new Mesh { name = "Plot " + plot.Crop };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetNormals(normals);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            var host = new GameObject($"Plot {plot.Crop} {plot.X0},{plot.Z0}", typeof(MeshFilter), typeof(MeshRenderer));
            host.transform.SetParent(transform, false);
            // Set after SetParent, in world space, at the plot corner and the square's height.
            host.transform.position = new Vector3(origin.x, _square.y, origin.z);
            host.GetComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = host.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = _plantMaterial;
            // Thin crossed quads add nothing to the shadow maps but cost.
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Base and Moved are separate copies, because Sway reads one while writing the other.
            _plots.Add(new PlotView
            {
                Mesh = mesh, Base = vertices.ToArray(), Moved = vertices.ToArray(), Top = topped.ToArray(),
                Center = new Vector3(origin.x + width / 2f, taken > 0 ? sum / taken : _square.y, origin.z + depth / 2f),
                Material = _plantMaterial, Plot = plot, Host = host, Ground = heights, Width = width, Laid = laidOut,
                Bare = layout == null ? null : Array.ConvertAll(layout, c => c != TerraceFieldCell.Planar)
            });
            // A plot of 30 plants has 240 vertices and so adds 30 here.
            PlantsShown += vertices.Count / 8;
            return true;
        }

        // The plots were laid on whatever the meadow's heightfield said when they were built, and that field can
        // change afterwards. A few columns each half second are compared against it, and a plot or haystack whose
        // ground has moved is taken down; plots are queued to be built again.
        private void CheckGround()
        {
            // There is nothing to compare against without a field, and the modulo below needs a
            // non-zero total.
            if (_field == null || _plots.Count + _stacks.Count == 0) return;
            // A plot whose laid-out state changed is rebuilt whole.
            if (_laid != null)
                foreach (var held in _plots)
                    if (held.Laid != _laid(held.Plot))
                    {
                        // Only one change is handled per tick. The return right after the removal
                        // also keeps the foreach from going on over the changed list.
                        Destroy(held.Host);
                        Destroy(held.Mesh);
                        _plots.Remove(held);
                        _pendingPlots.Add(held.Plot);
                        PlantsShown -= held.Base.Length / 8;
                        _retry = 0f;
                        return;
                    }
            // 24 columns per half-second tick: with 96 columns in all, a full sweep takes four
            // ticks, or two seconds.
            const int ColumnsPerTick = 24;
            int columns = 0;
            // The flat order is every cell of the first plot, then the next plot, and so on, then
            // one entry per haystack.
            foreach (var view in _plots) columns += view.Ground.Length;
            columns += _stacks.Count;   // one floor column under each, when the cursor reaches them
            for (int n = 0; n < ColumnsPerTick && n < columns; n++)
            {
                // With plots of 12 and 20 cells and 2 haystacks (34 columns), a cursor of 33 gives
                // index 33, then 21 after the first plot and 1 after the second, so haystack 1 is
                // checked.
                int index = _groundCursor++ % columns;
                bool inPlot = false;
                foreach (var view in _plots)
                {
                    if (index >= view.Ground.Length) { index -= view.Ground.Length; continue; }
                    inPlot = true;
                    int x = index % view.Width, z = index / view.Width;
                    // Cells the layout left bare stay bare whatever the ground does.
                    if (view.Bare != null && view.Bare[index]) break;
                    Vector3 c = Column(view.Plot.X0 + x + 0.5f, view.Plot.Z0 + z + 0.5f);
                    float? now = _field(c.x, c.z);
                    // An unknown height now is not a change; the cell is looked at again on a
                    // later sweep.
                    if (now == null) break;
                    float then = view.Ground[index];
                    // A rebuild is triggered when a cell gains or loses a height (NaN then and a
                    // number now, or the reverse) or moves by more than 0.25.
                    if (float.IsNaN(then) != float.IsNaN(now.Value) ||
                        (!float.IsNaN(then) && Mathf.Abs(then - now.Value) > 0.25f))
                    {
                        Destroy(view.Host);
                        Destroy(view.Mesh);
                        _plots.Remove(view);
                        _pendingPlots.Add(view.Plot);
                        PlantsShown -= view.Base.Length / 8;
                        _retry = 0f;   // built again on the next update
                        return;
                    }
                    break;
                }
                // Reached when the index ran past every plot's cells; what is left is the
                // haystack's position in _stacks.
                if (!inPlot && index < _stacks.Count)
                {
                    var held = _stacks[index];
                    Vector3 c = Column(held.Spot.x, held.Spot.z);
                    float? now = _field(c.x, c.z);
                    // A haystack is taken down when its spot stops being meadow or its ground
                    // moves by more than 0.25; it is not queued again.
                    if (now != null && (float.IsNaN(now.Value) || Mathf.Abs(now.Value - held.Ground) > 0.25f))
                    {
                        Destroy(held.Host);
                        _stacks.RemoveAt(index);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Uniform in [-amount, amount): Jitter(random, 0.1) gives a value from -0.1 to just under
        /// 0.1.
        /// </summary>
        private static float Jitter(System.Random random, float amount) => ((float)random.NextDouble() * 2f - 1f) * amount;

        // Two crossed quads growing up +Y, textured with one 16-pixel-wide column of the atlas.
        private static void AddCross(List<Vector3> v, List<Vector2> uv, List<Vector3> n, List<int> t, List<bool> top,
            Vector3 at, float width, float height, int sprite, float yaw)
        {
            // Sprite 1 gives u from 16/64 = 0.25 to 32/64 = 0.5, over the full height of the
            // atlas.
            float u0 = sprite * 16f / AtlasW, u1 = (sprite + 1) * 16f / AtlasW;
            for (int plane = 0; plane < 2; plane++)
            {
                // Half-width vector along the quad; the second plane is turned 90° further, so the
                // two form a cross when seen from above.
                var side = Quaternion.Euler(0f, yaw + plane * 90f, 0f) * Vector3.right * (width / 2f);
                int start = v.Count;
                v.Add(at - side); v.Add(at + side);
                v.Add(at + side + Vector3.up * height); v.Add(at - side + Vector3.up * height);
                uv.Add(new Vector2(u0, 0f)); uv.Add(new Vector2(u1, 0f)); uv.Add(new Vector2(u1, 1f)); uv.Add(new Vector2(u0, 1f));
                // Normals point up rather than out of each quad, so both planes shade alike
                // whichever way they face.
                for (int i = 0; i < 4; i++) n.Add(Vector3.up);
                // Only the upper pair is marked, so Sway leaves the base of each plant on the
                // ground.
                top.Add(false); top.Add(false); top.Add(true); top.Add(true);
                // Two triangles per quad: (0, 3, 2) and (0, 2, 1) of the four corners just added.
                t.Add(start); t.Add(start + 3); t.Add(start + 2);
                t.Add(start); t.Add(start + 2); t.Add(start + 1);
            }
        }

        private void Sway()
        {
            foreach (var view in _plots)
            {
                for (int i = 0; i < view.Base.Length; i++)
                {
                    if (!view.Top[i]) continue;
                    var b = view.Base[i];
                    // a slow shimmer on the top vertices, so the field moves in the wind
                    float sway = Mathf.Sin(_t * 1.6f + b.x * 0.35f + b.z * 0.22f) * 0.07f +
                                 Mathf.Sin(_t * 3.1f + b.x * 0.9f) * 0.02f;
                    // The height is kept, so the stalks lean rather than bob.
                    view.Moved[i] = new Vector3(b.x + sway, b.y, b.z + sway * 0.5f);
                }
                // Every plot's mesh is re-uploaded whole on each tick.
                view.Mesh.SetVertices(view.Moved);
            }
        }

        private bool TryBuildStack((float x, float z) spot)
        {
            // The spot is in plot-local coordinates and goes through Column like a plot cell.
            Vector3 c = Column(spot.x, spot.z);
            float? field = _field?.Invoke(c.x, c.z);
            if (field == null) return false;   // no meadow yet, or it did not cover this spot: later
            // The spot is no longer meadow: the haystack is dropped.
            if (float.IsNaN(field.Value)) return true;
            var host = new GameObject("Haystack", typeof(MeshFilter), typeof(MeshRenderer));
            host.transform.SetParent(transform, false);
            // Set on the field height under the spot, not on the square's height.
            host.transform.position = new Vector3(c.x, field.Value, c.z);
            // For example, spot (4, 6) gives (148 + 66) % 90 = 34°, and the same spot always gets
            // the same turn.
            host.transform.rotation = Quaternion.Euler(0f, (spot.x * 37f + spot.z * 11f) % 90f, 0f);
            // Recorded before the mesh is filled; CheckGround later compares Ground with the
            // field.
            _stacks.Add(new StackView { Spot = spot, Host = host, Ground = field.Value });
            // Three stacked boxes of straw, turned by a yaw derived from the spot.
            var mesh = new Mesh { name = "Haystack" };
            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var normals = new List<Vector3>();
            var triangles = new List<int>();
            // The three boxes are 1.6, 1.1 and 0.5 wide and reach heights of 1.05, 1.6 and 1.85.
            AddBox(vertices, uvs, normals, triangles, new Vector3(-0.8f, 0f, -0.8f), new Vector3(0.8f, 1.05f, 0.8f), Straw);
            AddBox(vertices, uvs, normals, triangles, new Vector3(-0.55f, 1.05f, -0.55f), new Vector3(0.55f, 1.6f, 0.55f), Straw);
            AddBox(vertices, uvs, normals, triangles, new Vector3(-0.25f, 1.6f, -0.25f), new Vector3(0.25f, 1.85f, 0.25f), Straw);
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetNormals(normals);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            host.GetComponent<MeshFilter>().sharedMesh = mesh;
            host.GetComponent<MeshRenderer>().sharedMaterial = _solidMaterial;
            return true;
        }

        // Flat 4x4 colour swatches in the atlas's top-right corner, four to a row.
        private static Rect Swatch(int index) => new Rect(48 + index % 4 * 4, index / 4 * 4, 4f, 4f);
        /// <summary>
        /// Takes 0xRRGGBB; each byte cast keeps the low eight bits of its shift, and alpha is
        /// always opaque.
        /// </summary>
        private static Color32 Hex(uint rgb) => new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);

        private static Texture2D PaintAtlas()
        {
            // Row-major from the bottom row, as SetPixels32 expects; any pixel left unpainted
            // stays fully transparent.
            var pixels = new Color32[AtlasW * AtlasH];
            // Fixed seed, so the atlas is painted the same way on every run.
            uint seed = 12345;
            // Drops any pixel outside the atlas, so leaning stalks and blade tips can run off the
            // edge safely for the array.
            void Set(int x, int y, Color32 colour) { if (x >= 0 && x < AtlasW && y >= 0 && y < AtlasH) pixels[y * AtlasW + x] = colour; }
            // Keeps the top 24 bits of the 32-bit state, giving a value in [0, 1).
            float Next() { seed = seed * 1664525u + 1013904223u; return (seed >> 8) / 16777216f; }
            var greens = new[] { Hex(0x3E7A2C), Hex(0x4E9234), Hex(0x6AAE3E), Hex(0x96C84E) };
            // Column 0: nine leaning stalks, some with a tassel on top.
            for (int s = 0; s < 9; s++)
            {
                // Centres run from 2 to 14 px and the lean from -0.88 to +0.88, with the middle
                // stalk (s = 4) standing straight.
                float centre = 2f + s * 1.5f, lean = (s - 4) * 0.22f;
                // Between 18 and 29 px tall.
                int height = 18 + (int)(Next() * 12f);
                for (int y = 0; y < height; y++)
                    Set(Mathf.RoundToInt(centre + lean * y * 0.3f), y, greens[Mathf.Min(3, y * 4 / height)]);
                if (Next() > 0.45f)
                {
                    int x = Mathf.RoundToInt(centre + lean * height * 0.3f);
                    Set(x, height, Hex(0xE2C25A));
                    Set(x + 1, height - 1, Hex(0xC8A040));
                }
            }
            // Column 1: one low round leaf, lighter in the middle, with darker veins.
            for (int y = 0; y < 12; y++)
                for (int x = 16; x < 32; x++)
                {
                    // An ellipse centred at (23.5, 4.5) with radii of 7.5 and 6.5 px; r is 1 on
                    // its edge, and the loop cuts it off at row 0.
                    float dx = (x - 23.5f) / 7.5f, dy = (y - 4.5f) / 6.5f, r = dx * dx + dy * dy;
                    if (r > 1f) continue;
                    var colour = r < 0.3f ? Hex(0xB8DA7A) : r < 0.65f ? Hex(0x8CC458) : Hex(0x5E9A3A);
                    // Every fifth diagonal outside the light centre takes the vein colour.
                    if ((x + y) % 5 == 0 && r > 0.3f) colour = Hex(0x497E2E);
                    Set(x, y, colour);
                }
            // Column 2: a stalk with blades to alternate sides and a pale head.
            for (int y = 0; y < 31; y++) { Set(39, y, Hex(0x5E9A3A)); Set(40, y, Hex(0x4E8630)); }
            for (int blade = 0; blade < 5; blade++)
            {
                // Blades start at rows 5, 10, 15, 20 and 25, first to the right and then to
                // alternate sides.
                int y = 5 + blade * 5, side = blade % 2 == 0 ? 1 : -1;
                for (int x = 1; x < 8; x++)
                    Set(39 + side * x, y + x / 2 - (x > 5 ? 1 : 0), x > 5 ? Hex(0x9CC85A) : Hex(0x6EAA42));
            }
            // Rows 27 to 31 zig-zag either side of the stalk to form the head.
            for (int y = 27; y < AtlasH; y++) { Set(38 + y % 2, y, Hex(0xE6CE7A)); Set(41 - y % 2, y, Hex(0xD4B860)); }
            for (int y = 12; y < 17; y++) { Set(41, y, Hex(0xF0C84A)); Set(42, y, Hex(0xE0B23A)); }
            Set(41, 17, Hex(0x9CC85A)); Set(42, 17, Hex(0x9CC85A));
            // The straw tile: diagonal dark stripes over speckled light straw.
            for (int y = 16; y < AtlasH; y++) for (int x = 48; x < AtlasW; x++)
            {
                float dust = Next();
                // Every fourth x, shifted one pixel every three rows, is a dark stripe; the rest
                // is speckled from the random value.
                var colour = ((x + y / 3) % 4 == 0) ? Hex(0xB8923E) :
                             dust < 0.15f ? Hex(0xF0D98C) : dust < 0.3f ? Hex(0xA8823A) : Hex(0xD8BA62);
                Set(x, y, colour);
            }

            // The flat swatches, in the order of the swatch indices.
            var swatches = new uint[] { 0xF4F0E6, 0xD8323C, 0xF2C14E, 0x7A5232, 0x2A2A34, 0xE9D9B4, 0xF08A3A, 0xEFFF9A, 0x3F6FB8, 0x9CC7F0 };
            for (int i = 0; i < swatches.Length; i++)
            {
                var rect = Swatch(i);
                for (int y = (int)rect.y; y < rect.yMax; y++)
                    for (int x = (int)rect.x; x < rect.xMax; x++) Set(x, y, Hex(swatches[i]));
            }
            // Point filtering and no mipmaps keep each swatch's edges sharp; clamping stops edge
            // texels from wrapping to the opposite side.
            var texture = new Texture2D(AtlasW, AtlasH, TextureFormat.RGBA32, false)
            { name = "Home ambience atlas", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            texture.SetPixels32(pixels);
            // Kept readable, so a copy of the pixel data stays in CPU memory as well.
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            return texture;
        }

        // Six axis-aligned sides with the given texture rectangle stamped on all of them.
        private static void AddBox(List<Vector3> v, List<Vector2> uv, List<Vector3> n, List<int> t, Vector3 a, Vector3 b, Rect cell)
        {
            // Each side is a start corner plus two edge vectors spanning it, with one flat normal
            // for all four of its vertices.
            var d = b - a;
            var sides = new[]
            {
                (new Vector3(b.x,a.y,b.z), new Vector3(-d.x,0,0), new Vector3(0,d.y,0), Vector3.forward),
                (new Vector3(a.x,a.y,a.z), new Vector3(d.x,0,0), new Vector3(0,d.y,0), Vector3.back),
                (new Vector3(b.x,a.y,a.z), new Vector3(0,0,d.z), new Vector3(0,d.y,0), Vector3.right),
                (new Vector3(a.x,a.y,b.z), new Vector3(0,0,-d.z), new Vector3(0,d.y,0), Vector3.left),
                (new Vector3(a.x,b.y,a.z), new Vector3(d.x,0,0), new Vector3(0,0,d.z), Vector3.up),
                (new Vector3(a.x,a.y,b.z), new Vector3(d.x,0,0), new Vector3(0,0,-d.z), Vector3.down),
            };
            // Inset by a quarter texel on each side: the Glow swatch at x 60–64 maps to u 60.25/64
            // to 63.75/64, so point sampling never reaches a neighbouring swatch.
            float u0 = (cell.x + 0.25f) / AtlasW, u1 = (cell.xMax - 0.25f) / AtlasW;
            float v0 = (cell.y + 0.25f) / AtlasH, v1 = (cell.yMax - 0.25f) / AtlasH;
            foreach (var s in sides)
            {
                int start = v.Count;
                v.Add(s.Item1); v.Add(s.Item1 + s.Item2); v.Add(s.Item1 + s.Item2 + s.Item3); v.Add(s.Item1 + s.Item3);
                // The whole rectangle is stamped on every side regardless of its size, so a large
                // side stretches the straw tile.
                uv.Add(new Vector2(u0, v0)); uv.Add(new Vector2(u1, v0)); uv.Add(new Vector2(u1, v1)); uv.Add(new Vector2(u0, v1));
                for (int i = 0; i < 4; i++) n.Add(s.Item4);
                t.Add(start); t.Add(start + 3); t.Add(start + 2);
                t.Add(start); t.Add(start + 2); t.Add(start + 1);
            }
        }

        /// <summary>
        /// Builds one child under parent, at pivot, from any number of boxes, each coloured by a
        /// swatch index, as a single mesh on the shared solid material.
        /// </summary>
        private Transform Part(Transform parent, string name, Vector3 pivot, params (Vector3 a, Vector3 b, int s)[] boxes)
        {
            var host = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            host.transform.SetParent(parent, false);
            host.transform.localPosition = pivot;
            var mesh = new Mesh { name = name };
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var n = new List<Vector3>(); var t = new List<int>();
            foreach (var box in boxes) AddBox(v, uv, n, t, box.a, box.b, Swatch(box.s));
            mesh.SetVertices(v); mesh.SetUVs(0, uv); mesh.SetNormals(n); mesh.SetTriangles(t, 0); mesh.RecalculateBounds();
            host.GetComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = host.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = _solidMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return host.transform;
        }

        // The creature prefabs come from Resources; only the "Character" prefab with a "Visual" child is used.
        private static GameObject LoadModel(string name)
        {
            // LoadAll returns every GameObject under that Resources path, so several assets may be
            // looked at before a match is found.
            foreach (var loaded in Resources.LoadAll<GameObject>("IsekaiCreatures/" + name))
                if (loaded.name == "Character" && loaded.transform.Find("Visual") != null) return loaded;
            // Null when nothing matches; MakeCritters then leaves that kind out.
            return null;
        }

        private Transform PlaceModel(GameObject prefab, string name, float scale, float speed)
        {
            // The mount is what Move positions and turns; the model beneath it keeps its own scale
            // and local pose.
            var mount = new GameObject(name).transform;
            mount.SetParent(transform, false);
            var model = Instantiate(prefab, mount, false);
            model.name = "Model";
            model.transform.localScale = Vector3.one * scale;
            foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var animator = model.GetComponentInChildren<Animator>(true);
            if (animator != null)
            {
                // Only the flap animation plays, at a random offset; skipped while off screen.
                animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
                // The animator speed differs per creature, so their flapping runs at different
                // rates.
                animator.speed = speed;
                // A random normalized start time, so creatures of one kind do not flap in step.
                animator.Play(FlapClip, 0, UnityEngine.Random.value);
            }
            return mount;
        }

        private void MakeCritters()
        {
            // Fixed seed, so critter phases and flap speeds repeat on every run.
            var random = new System.Random(4242);
            var swallow = LoadModel("Swallow");
            var butterfly = LoadModel("Butterfly");
            // If either model is missing, a warning is logged and that kind is left out; fireflies
            // need no model.
            if (swallow == null || butterfly == null)
                Debug.LogWarning("IXDEZA_HOME_AMBIENCE missing swallow or butterfly model");
            // six swallows circling high above the square, each wider and faster than the last
            for (int i = 0; swallow != null && i < 6; i++)
            {
                // Swallow i gets radius 14 + 3i, speed 0.32 + 0.04i and height 26, 28.5 or 31: the
                // sixth circles 29 units out and 31 above the square.
                var root = PlaceModel(swallow, "Swallow", 1f, 0.9f + 0.05f * i);
                _critters.Add(new Critter { Kind = Kind.Swallow, Root = root, Home = _square, Radius = 14f + i * 3f, Speed = 0.32f + 0.04f * i, Phase = i * 1.1f, Height = 26f + (i % 3) * 2.5f });
            }
            // each plot gets two butterflies and six fireflies wandering over it
            foreach (var plot in IsekaiHomeAmbience.Plots())
            {
                // Home is the plot's centre: X0 = 2 and X1 = 9 give local x 6, the middle of cells
                // 2 to 9.
                var home = Column((plot.X0 + plot.X1) / 2f + 0.5f, (plot.Z0 + plot.Z1) / 2f + 0.5f);
                // Half the longer side: a plot with X1 - X0 = 7 gets a wander radius of 3.5.
                float wander = Mathf.Max(plot.X1 - plot.X0, plot.Z1 - plot.Z0) * 0.5f;
                for (int i = 0; butterfly != null && i < 2; i++)
                {
                    var root = PlaceModel(butterfly, "Butterfly", 1f, 0.8f + (float)random.NextDouble() * 0.4f);
                    _critters.Add(new Critter { Kind = Kind.Butterfly, Root = root, Home = home, Radius = wander, Speed = 0.9f, Phase = (float)random.NextDouble() * 10f });
                }
                for (int i = 0; i < 6; i++)
                {
                    // a tiny glowing cube with its own material, so each one can pulse on its own
                    var firefly = new GameObject("Firefly").transform;
                    firefly.SetParent(transform, false);
                    var lit = Part(firefly, "Light", Vector3.zero,
                        (new Vector3(-0.03f, -0.03f, -0.03f), new Vector3(0.03f, 0.03f, 0.03f), Glow));
                    var renderer = lit.GetComponent<MeshRenderer>();
                    // A copy per firefly, so the pulse in Move changes only that firefly's glow;
                    // it goes into _materials to be freed.
                    var material = new Material(_solidMaterial) { name = "Firefly" };
                    // fully lit whatever the light around it
                    if (material.HasProperty("_VoxelLight")) material.SetFloat("_VoxelLight", 15f);
                    if (material.HasProperty("_EmissionColor"))
                    {
                        material.EnableKeyword("_EMISSION");
                        // Colour components above 1 make the glow brighter than plain white.
                        material.SetColor("_EmissionColor", new Color(1.4f, 1.6f, 0.5f));
                    }
                    renderer.sharedMaterial = material;
                    _materials.Add(material);
                    // Parts holds the light cube; fireflies roam two units wider than the
                    // butterflies over the same plot.
                    _critters.Add(new Critter { Kind = Kind.Firefly, Root = firefly, Parts = new Transform[] { lit }, Home = home, Radius = wander + 2f, Speed = 0.35f, Phase = (float)random.NextDouble() * 20f, Material = material });
                }
            }
        }

        private void Move(Critter c, float dt)
        {
            switch (c.Kind)
            {
                case Kind.Swallow:
                {
                    // only out while there is enough daylight
                    bool shown = Daylight > 0.3f;
                    // Toggled only on a change, so SetActive is not called on every step.
                    if (c.Root.gameObject.activeSelf != shown) c.Root.gameObject.SetActive(shown);
                    if (!shown) break;
                    // a wavering circle round the square, banked into the turn
                    float angle = _t * c.Speed + c.Phase;
                    // The reach wavers ±4 around the radius, and the height ±2 around Height.
                    float reach = c.Radius + Mathf.Sin(_t * 0.4f + c.Phase) * 4f;
                    var position = _square + new Vector3(
                        Mathf.Cos(angle) * reach,
                        c.Height + Mathf.Sin(_t * 0.9f + c.Phase) * 2f,
                        Mathf.Sin(angle) * reach);
                    // The circle's tangent for a rising angle, so the bird faces along its path;
                    // the extra -18° about the forward axis tilts it.
                    var along = new Vector3(-Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                    c.Root.SetPositionAndRotation(position, Quaternion.LookRotation(along) * Quaternion.Euler(0f, 0f, -18f));
                    break;
                }
                case Kind.Butterfly:
                    // low over the plot, by day only
                    MoveFlier(c, dt, Daylight > 0.5f, 0.4f, 1.4f, 0f, 0f);
                    break;
                case Kind.Firefly:
                    // a little higher, by night only
                    MoveFlier(c, dt, Daylight < 0.35f, 0.5f, 2.2f, 0f, 0f);
                    // pulse the glow, dark for part of each cycle
                    if (c.Material != null && c.Material.HasProperty("_EmissionColor"))
                    {
                        // The sine times 1.4, clamped: zero for half of each cycle and 1 whenever
                        // the sine passes 0.71, so the glow ranges from 0.2 to 1.4 times the base
                        // colour.
                        float pulse = Mathf.Clamp01(Mathf.Sin(_t * 2.3f + c.Phase) * 1.4f);
                        c.Material.SetColor("_EmissionColor", new Color(1.4f, 1.6f, 0.5f) * (0.2f + pulse * 1.2f));
                    }
                    break;
            }
        }

        private void MoveFlier(Critter c, float dt, bool show, float low, float high, float flapSpeed, float flapAngle)
        {
            if (c.Root.gameObject.activeSelf != show) c.Root.gameObject.SetActive(show);
            if (!show) return;
            // The ground under it is probed twice a second, not every frame; the last height found is kept
            // when a probe finds nothing, and a flier with no ground at all is hidden.
            if ((c.GroundClock -= dt) <= 0f || c.Ground == null)
            {
                c.GroundClock = 0.5f;
                // The first probe starts at Home at its own height; later probes start from the
                // current position at the last ground height found.
                var anchor = c.Ground != null ? c.Root.position : c.Home;
                // With no ground probe the result is null, and a flier with no height yet stays
                // hidden.
                float? found = _ground?.Invoke(new Vector3(anchor.x, c.Ground ?? c.Home.y, anchor.z));
                if (found != null) c.Ground = found;
                if (c.Ground == null) { c.Root.gameObject.SetActive(false); return; }
            }
            // The path parameter, growing with _t at the critter's own rate from its own phase.
            float speed = _t * c.Speed + c.Phase;
            // Two offset sines per axis (a Lissajous rather than a plain ellipse) so one flier's path does not
            // repeat the same loop above the same plant forever.
            var target = c.Home + new Vector3(
                Mathf.Sin(speed * 1.3f) * c.Radius * 0.8f + Mathf.Sin(speed * 3.7f) * 0.6f,
                0f,
                Mathf.Cos(speed * 0.9f) * c.Radius * 0.6f + Mathf.Cos(speed * 2.9f) * 0.6f);
            // The height swings between low and high above the last ground height found, once per
            // 2π/1.9 of the path parameter.
            target.y = c.Ground.Value + Mathf.Lerp(low, high, 0.5f + 0.5f * Mathf.Sin(speed * 1.9f));
            var heading = target - c.Root.position;
            heading.y = 0f;
            // Set straight to the target on each step; the heading is taken from the old position,
            // so the facing follows the path.
            c.Root.position = target;
            // A zero heading would give an invalid rotation; keep the last facing instead.
            if (heading.sqrMagnitude > 1e-5f)
                c.Root.rotation = Quaternion.LookRotation(heading);
            // Used only with a positive flapSpeed; Parts must then hold two wing transforms.
            if (flapSpeed > 0f)
            {
                float flap = Mathf.Abs(Mathf.Sin(_t * flapSpeed + c.Phase)) * flapAngle;
                c.Parts[0].localRotation = Quaternion.Euler(0f, 0f, flap);
                c.Parts[1].localRotation = Quaternion.Euler(0f, 0f, -flap);
            }
        }

        private void Relight()
        {
            if (_light == null) return;
            foreach (var view in _plots)
            {
                // Sampled one unit above the plot's mean planted height.
                int ambient = _light(view.Center + Vector3.up);
                if (ambient < 0) continue;
                view.Material.SetFloat("_VoxelLight", ambient);
                break;   // all plots share the one material, so the first plot with a reading sets it
            }
            // the square's own light, for the haystacks and other solid parts
            int porch = _light(_square + Vector3.up * 2f);
            if (porch >= 0) _solidMaterial.SetFloat("_VoxelLight", porch);
        }

        // A synthesized cricket chorus on a loop, faded in as the daylight goes.
        private void StartAudio()
        {
            // No audio in batch mode; _crickets stays null, and Audio returns at once.
            if (Application.isBatchMode) return;
            _cricketClip = SynthesizeCrickets();
            _crickets = MakeSource("Crickets", _cricketClip);
        }

        private AudioSource MakeSource(string name, AudioClip clip)
        {
            var host = new GameObject(name);
            host.transform.SetParent(transform, false);
            var source = host.AddComponent<AudioSource>();
            source.clip = clip;
            source.loop = true;
            source.playOnAwake = false;
            // 2D sound, heard the same wherever the listener stands.
            source.spatialBlend = 0f;
            // Bound at zero gain and started at once; Audio then raises the gain as night falls.
            IxdeZaAudioChannel.Bind(source, IxdeZaAudioGroup.Ambience, 0f);
            source.Play();
            return source;
        }

        private void Audio(float dt)
        {
            if (_crickets == null) return;
            // The gain moves at most 0.1 per second toward 0.26 in full dark, so going from
            // silence to the full chorus takes 2.6 s.
            _nightGain = Mathf.MoveTowards(_nightGain, (1f - Daylight) * 0.26f, dt * 0.1f);
            IxdeZaAudioChannel.Bind(_crickets, IxdeZaAudioGroup.Ambience, _nightGain);
        }

        /// <summary>
        /// Sample rate of the synthesized clip, in samples per second.
        /// </summary>
        private const int Rate = 22050;

        private static AudioClip SynthesizeCrickets()
        {
            // Six seconds: 132,300 mono samples.
            int total = Rate * 6;
            var samples = new float[total];
            for (int voice = 0; voice < 3; voice++)
            {
                // Voices at 4300, 4680 and 5060 Hz, chirping every 0.55, 0.68 and 0.81 s.
                float pitch = 4300f + voice * 380f;
                float period = 0.55f + voice * 0.13f, offset = voice * 0.21f;   // each voice chirps at its own rate
                // Amplitudes of 0.045, 0.035 and 0.025 sum to at most 0.105, well inside [-1, 1].
                float amplitude = 0.045f - voice * 0.01f;
                for (int i = 0; i < total; i++)
                {
                    float time = i / (float)Rate;
                    float local = Mathf.Repeat(time - offset, period);
                    if (local > 0.16f) continue;
                    // each chirp is a 0.16 s burst of short pulses
                    float trill = Mathf.Repeat(local, 0.04f) < 0.022f ? 1f : 0f;
                    float stress = Mathf.Sin(Mathf.PI * Mathf.Repeat(local, 0.04f) / 0.022f);
                    // Voices are added into the same buffer, so overlapping chirps sound together.
                    samples[i] += amplitude * trill * stress * Mathf.Sin(2f * Mathf.PI * pitch * time);
                }
            }
            // Mono and not streamed; the source loops it every six seconds.
            var clip = AudioClip.Create("Home crickets", total, 1, Rate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        void OnDestroy()
        {
            // The materials, plot meshes, atlas and clip were created by this component and are
            // destroyed with it.
            foreach (var material in _materials) if (material != null) Destroy(material);
            foreach (var view in _plots) if (view.Mesh != null) Destroy(view.Mesh);
            if (_atlas != null) Destroy(_atlas);
            if (_cricketClip != null) Destroy(_cricketClip);
        }
    }
}
