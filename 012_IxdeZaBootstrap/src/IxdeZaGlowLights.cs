/*
 * Puts a pool of VoxelPlay virtual lights on glowing blocks near the player. Each frame, Update
 * collects the chunks within the radius and rescans up to three of them into a per-chunk cell
 * cache. It then either regroups all cached cells into ranked clusters through Place, or reuses
 * the last grouping through Shine. Place merges cells that share a 3-block grid cell and a style,
 * and keeps the best-ranked clusters up to the light count. Shine positions, colors and flickers
 * the lights from that list and passes fire cells to the fire dressing. The component is built
 * through Create, which fills the style tables and the light pool.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using VoxelPlay;
using IxdeZa.UI;
using IxdeZa.Bootstrap.Vfx;

namespace IxdeZa.Bootstrap {
    /// <summary>
    /// Visual only. Glowing blocks such as torches and fires get a virtual light. Scans a few
    /// nearby chunks each frame for glowing blocks, caching cells per chunk by content version,
    /// and shines the nearest clusters with a pool of virtual lights. Not part of simulation.
    /// </summary>
    public sealed class IxdeZaGlowLights : MonoBehaviour {
        public struct Style {
            public Color Color;
            public float Intensity, Range, Flicker, Scattering;
            public bool Fire;
            /// <summary>
            /// Place multiplies a cell's squared distance by RankShare squared for ranking only; a
            /// share of 0.5 ranks a cell 4 blocks away like one 2 blocks away.
            /// </summary>
            public float RankShare;
        }
        /// <summary>
        /// This value is static, so it scales every instance's light intensity in Shine.
        /// </summary>
        public static float WeatherScale = 1f;
        public float LastUpdateMilliseconds { get; private set; }
        public int LitCount { get; private set; }
        /// <summary>Lit cells found in scanned range, before clustering and distance selection.</summary>
        public int GlowCellCount { get; private set; }
        public IxdeZaFireDressing Fires => _fireDressing;

        /// <summary>
        /// Maps voxel type index to an index into _styles. A type glows only if it appears here.
        /// </summary>
        private readonly Dictionary<int, int> _styleByType = new();
        /// <summary>
        /// Holds the style used instead when the glowing block sits directly on top of a type in
        /// _postTypes.
        /// </summary>
        private readonly Dictionary<int, int> _postStyleByType = new();
        private readonly HashSet<int> _postTypes = new();
        private readonly List<Style> _styles = new();
        private sealed class ChunkGlow { public int Version = -1; public readonly List<(Vector3 Position, int Style)> Cells = new(); }
        /// <summary>
        /// Glow cells per loaded chunk. Each chunk rescans only when its ContentVersion changes,
        /// so a block edit costs one chunk, not the whole cube.
        /// </summary>
        private readonly Dictionary<VoxelChunk, ChunkGlow> _seen = new();
        private readonly List<VoxelChunk> _near = new();
        private struct Cluster { public Vector3 Sum; public int Count, Style; public float Distance; }
        /// <summary>
        /// Keyed by grid cell and style, so different styles in one cell stay separate clusters;
        /// the value is an index into _clusters.
        /// </summary>
        private readonly Dictionary<(Vector3Int, int), int> _clusterIndex = new();
        private readonly List<Cluster> _clusters = new();
        private readonly List<int> _order = new();
        /// <summary>
        /// Fire cells with their unscaled squared distance, sorted nearest first before being
        /// handed to the fire dressing.
        /// </summary>
        private readonly List<(float Distance, Vector3 Position)> _fires = new();
        private IxdeZaFireDressing _fireDressing;
        private readonly List<VoxelPlayLight> _lights = new();
        private VoxelPlayEnvironment _environment;
        private Func<Vector3> _player;
        private int _cursor;
        private float _radius;
        private int _maxLights;
        /// <summary>
        /// Starts true so the first Update groups before any Shine.
        /// </summary>
        private bool _regroup = true;
        /// <summary>Clusters are regrouped when the player has moved this far or this long has
        /// passed; in between the cached clusters are shone again.</summary>
        private const float RegroupMove = 1f, RegroupSeconds = .5f;
        /// <summary>Default on. Off regroups from scratch each frame.</summary>
        public static bool CacheGrouping = Environment.GetEnvironmentVariable("IXDEZA_GLOW_LIGHT_CACHE") != "0";
        private Vector3 _groupedAt;
        /// <summary>
        /// Negative infinity makes the time check force grouping on the first frame.
        /// </summary>
        private float _groupedTime = float.NegativeInfinity;
        private Comparison<int> _byDistance;
        private Comparison<(float, Vector3)> _fireByDistance;
        /// <summary>Chunks scanned per frame.</summary>
        private const int ChunksPerFrame = 3;
        /// <summary>
        /// Holds center, style index and cell count for the chosen clusters; Shine reads only this
        /// list.
        /// </summary>
        private readonly List<(Vector3 Position, int Style, int Intensity)> _lit = new();

        /// <summary>Spatial cell size for cluster merging, in blocks.</summary>
        private const float ClusterSize = 3f;
        /// <summary>
        /// Styles are appended in order, and a later entry for the same voxel type replaces the
        /// earlier mapping. A post style only takes effect if its type is also in glows, because
        /// Scan consults _postStyleByType only after _styleByType matched. The fire dressing is
        /// created only when a base glow style has Fire set; post styles are not counted.
        /// </summary>
        public static IxdeZaGlowLights Create(Transform parent, VoxelPlayEnvironment environment, Func<Vector3> player, IReadOnlyList<(VoxelDefinition, Style)> glows, float radius, int maxLights,
            IxdeZaFireDressing.Limits fireLimits = default, IReadOnlyList<(VoxelDefinition, Style)> onPostGlows = null, IEnumerable<VoxelDefinition> posts = null) {
            var root = new GameObject("IxdeZaGlowLights");
            root.transform.SetParent(parent, false);
            var self = root.AddComponent<IxdeZaGlowLights>();
            self._environment = environment; self._player = player;
            self._radius = radius; self._maxLights = maxLights;
            bool fire = false;
            foreach (var g in glows) {
                if (g.Item1 == null) continue;
                self._styleByType[g.Item1.index] = self._styles.Count;
                self._styles.Add(g.Item2);
                fire |= g.Item2.Fire;
            }
            if (onPostGlows != null && posts != null) {
                foreach (var post in posts) if (post != null) self._postTypes.Add(post.index);
                foreach (var glow in onPostGlows) {
                    if (glow.Item1 == null) continue;
                    self._postStyleByType[glow.Item1.index] = self._styles.Count;
                    self._styles.Add(glow.Item2);
                }
            }
            // Lights are created inactive; Shine turns on only as many as there are chosen
            // clusters.
            for (int i = 0; i < maxLights; i++) {
                var lightGo = new GameObject("GlowLight" + i);
                lightGo.transform.SetParent(root.transform, false);
                lightGo.SetActive(false);
                var light = lightGo.AddComponent<VoxelPlayLight>();
                light.virtualLight = true;
                light.overrideWorldLighting = true;
                self._lights.Add(light);
            }
            if (fire) self._fireDressing = IxdeZaFireDressing.Create(root.transform, fireLimits);
            return self;
        }
        private void Update() {
            // With no base glow styles the component stays idle.
            if (_environment == null || !_environment.initialized || _styleByType.Count == 0) return;
            var stopwatch = Stopwatch.GetTimestamp();
            var me = _player();
            var worldHalf = new Vector3d(_radius, _radius, _radius);
            // The box spans twice the radius on each axis, centered on the player.
            _environment.GetChunks(new Boundsd(new Vector3d(me.x, me.y, me.z), worldHalf + worldHalf), _near);
            // Scans a few chunks round-robin; each remembers its own cells by content version.
            for (int index = 0; index < ChunksPerFrame && _near.Count > 0; index++) {
                // The cursor advances before use and wraps by the current count, so it stays in
                // range when _near shrinks. With 10 chunks and the cursor at 9, this frame scans
                // 0, 1 and 2.
                _cursor = (_cursor + 1) % _near.Count;
                if (Scan(_near[_cursor])) _regroup = true;
            }
            // Chunks that are no longer near must not accumulate; only the NEAR set decides what
            // is remembered.
            if (_seen.Count > _near.Count * 2 + 64) Forget();
            // Grouping is the expensive half. Redo it only when a chunk changed or the player has
            // moved; a still player just re-places the cached clusters at the new phase.
            var now = Time.time;
            // Regrouping happens when caching is off, a chunk was rescanned, the player moved more
            // than one block (compared squared to avoid a square root), or half a second passed.
            if (!CacheGrouping || _regroup || (me - _groupedAt).sqrMagnitude > RegroupMove * RegroupMove || now - _groupedTime > RegroupSeconds) Place(me);
            else Shine();
            // Converts elapsed Stopwatch ticks to milliseconds.
            LastUpdateMilliseconds = (float)((Stopwatch.GetTimestamp() - stopwatch) * 1000d / Stopwatch.Frequency);
        }
        /// <summary>
        /// Rescans every near chunk at once and groups immediately, instead of waiting for the
        /// three-per-frame rotation. Unlike Update, it does not check for an empty style table.
        /// </summary>
        public void ScanAllNow() {
            if (_environment == null || !_environment.initialized) return;
            var me = _player();
            var worldHalf = new Vector3d(_radius, _radius, _radius);
            _environment.GetChunks(new Boundsd(new Vector3d(me.x, me.y, me.z), worldHalf + worldHalf), _near);
            foreach (var chunk in _near)
                Scan(chunk);
            Place(me);
        }
        /// <summary>
        /// Caches this chunk's lit cells. Returns true when the chunk was rescanned.
        /// </summary>
        private bool Scan(VoxelChunk chunk) {
            if (chunk == null || chunk.voxels == null) return false;
            if (!_seen.TryGetValue(chunk, out var glow)) _seen[chunk] = glow = new ChunkGlow();
            // Version starts at -1, so a newly seen chunk is scanned. An unchanged version keeps
            // its cached cells.
            if (glow.Version == chunk.contentVersion) return false;
            glow.Version = chunk.contentVersion;
            glow.Cells.Clear();
            var voxels = chunk.voxels;
            // The index arithmetic treats 256 voxels as one horizontal layer: i - 256 is the block
            // below. For the bottom layer, i + 3840 (15 × 256) indexes the top layer of the chunk
            // below.
            const int layer = 256, topLayer = 3840;
            for (int i = 0; i < voxels.Length; i++) {
                int index = voxels[i].typeIndex;
                // Type 0 is skipped; only types in the base style table produce cells.
                if (index == 0 || !_styleByType.TryGetValue(index, out int style)) continue;
                if (_postStyleByType.TryGetValue(index, out int posted)) {
                    // For example, i = 300 checks voxels[44] in this chunk, while i = 10 checks
                    // voxels[3850] of chunk.bottom. When no bottom chunk is available, the base
                    // style is kept.
                    var below = i >= layer ? voxels : chunk.bottom != null ? chunk.bottom.voxels : null;
                    int belowIndex = i >= layer ? i - layer : i + topLayer;
                    if (below != null && _postTypes.Contains(below[belowIndex].typeIndex)) style = posted;
                }
                var position = _environment.GetVoxelPosition(chunk, i);
                glow.Cells.Add((new Vector3((float)position.x, (float)position.y, (float)position.z), style));
            }
            return true;
        }
        /// <summary>
        /// Drops cached chunks that are no longer near, so the cache does not grow without bound.
        /// </summary>
        private void Forget() {
            // Stale chunks are collected before removal because a Dictionary cannot be modified
            // while its keys are being enumerated.
            var near = new HashSet<VoxelChunk>(_near);
            var stale = new List<VoxelChunk>();
            foreach (var chunk in _seen.Keys) if (!near.Contains(chunk)) stale.Add(chunk);
            foreach (var chunk in stale) _seen.Remove(chunk);
        }

        private void Place(Vector3 me) {
            _clusterIndex.Clear(); _clusters.Clear(); _fires.Clear();
            float r2 = _radius * _radius;
            int cells = 0;
            // Only chunks in _near with a cache entry contribute, and cells beyond the radius are
            // dropped.
            foreach (var chunk in _near) {
                if (!_seen.TryGetValue(chunk, out var glow)) continue;
                foreach (var (Cell, StyleIndex) in glow.Cells) {
                    float d2 = (Cell - me).sqrMagnitude;
                    if (d2 > r2) continue;
                    float share = _styles[StyleIndex].RankShare;
                    // A RankShare of zero or below leaves ranking by raw squared distance. With
                    // share 0.5 and d2 = 16, the ranked value is 4.
                    float distance = share > 0 ? d2 * share * share : d2;
                    cells++;
                    if (_styles[StyleIndex].Fire) _fires.Add((d2, Cell));
                    // FloorToInt keeps negative coordinates in the right cell: x = -1 maps to cell
                    // -1, and x = 2.9 maps to cell 0.
                    var key = (new Vector3Int(Mathf.FloorToInt(Cell.x / ClusterSize), Mathf.FloorToInt(Cell.y / ClusterSize), Mathf.FloorToInt(Cell.z / ClusterSize)), StyleIndex);
                    if (_clusterIndex.TryGetValue(key, out int clusterIndex)) {
                        // Cluster is a struct, so the copy is changed and written back.
                        var cluster = _clusters[clusterIndex];
                        cluster.Sum += Cell; cluster.Count++;
                        // A cluster ranks by its nearest member, not its center.
                        cluster.Distance = Mathf.Min(cluster.Distance, distance);
                        _clusters[clusterIndex] = cluster;
                    } else {
                        _clusterIndex[key] = _clusters.Count;
                        _clusters.Add(new Cluster { Sum = Cell, Count = 1, Style = StyleIndex, Distance = distance });
                    }
                }
            }
            GlowCellCount = cells;
            _order.Clear();
            for (int i = 0; i < _clusters.Count; i++) _order.Add(i);
            // The comparer is stored in the field, so later calls reuse the same delegate.
            _byDistance ??= (a, b) => _clusters[a].Distance.CompareTo(_clusters[b].Distance);
            _order.Sort(_byDistance);
            int lit = Mathf.Min(_order.Count, _maxLights);
            _lit.Clear();
            for (int k = 0; k < lit; k++) {
                var cluster = _clusters[_order[k]];
                // The light sits at the mean position of the cluster's cells.
                _lit.Add((cluster.Sum / cluster.Count, cluster.Style, cluster.Count));
            }
            if (_fireDressing != null) {
                _fireByDistance ??= (a, b) => a.Item1.CompareTo(b.Item1);
                _fires.Sort(_fireByDistance);
            }
            // The position and time recorded here are what Update compares against to decide the
            // next regroup.
            _regroup = false;
            _groupedAt = me; _groupedTime = Time.time;
            Shine();
        }
        private void Shine() {
            int lit = _lit.Count;
            float now = Time.time;
            for (int i = 0; i < _lights.Count; i++) {
                var light = _lights[i];
                // Surplus lights are switched off only when active, so SetActive is not called
                // every frame.
                if (i >= lit) { if (light.gameObject.activeSelf) light.gameObject.SetActive(false); continue; }
                var (position, styleIndex, count) = _lit[i];
                var style = _styles[styleIndex];
                light.transform.position = position;
                light.lightColor = style.Color;
                light.lightRange = style.Range;
                light.lightScattering = style.Scattering;
                // The phase dims the light by Flicker × 0.5 times the sum of two noises, the
                // second at half weight. With Flicker 0.4 and both noises at 1, the phase is 1 -
                // 0.2 × 1.5 = 0.7. The position terms keep different lights out of step.
                float phase = style.Flicker > 0f ? 1f - style.Flicker * .5f * (Mathf.PerlinNoise(position.x * .37f + now * 3.1f, position.z * .41f) + Mathf.PerlinNoise(position.z * .29f, now * 7.3f) * .5f) : 1f;
                // Intensity grows with the square root of the cluster size, capped at 1.6.
                float massed = Mathf.Min(1.6f, Mathf.Sqrt(count));
                // With Intensity 2, a two-cell cluster, no flicker and WeatherScale 1, the result
                // is 2 × 1.414 ≈ 2.83. Three or more cells hit the 1.6 cap.
                light.lightIntensity = style.Intensity * massed * phase * WeatherScale;
                if (!light.gameObject.activeSelf) light.gameObject.SetActive(true);
            }
            LitCount = lit;
            // The fire list is passed on each Shine; it is sorted nearest first only when Place
            // rebuilt it.
            if (_fireDressing != null) _fireDressing.Present(_fires);
        }
        /// <summary>
        /// The fire dressing is cleared on destroy.
        /// </summary>
        private void OnDestroy() { if (_fireDressing != null) _fireDressing.Clear(); }
    }
}
