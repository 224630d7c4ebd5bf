/*
 * Hides the mesh renderers of still, placed props in each populated Voxel Play chunk and draws
 * them instead through a few combined meshes per chunk, one mesh per shared material and render
 * state. Each LateUpdate the batcher finds chunks that hold placeholders and compares each chunk's
 * version, rendering frame, placeholder count and position to tell whether it changed recently. It
 * then queues rebuilds under per-frame count and vertex limits. A rebuild passes each qualifying
 * renderer to IxdeZaPropBatchBuilder, which groups submeshes by material, renderer settings and
 * vertex layout and combines each group into a child mesh placed at the chunk's transform. Hidden
 * sources are tracked in a static set so IsBatched can answer for any renderer, and each release
 * path turns their rendering back on.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Runtime batching for placed world props.
    ///
    /// Voxel Play owns when chunk triangles and dedicated placeholder models become active.
    /// This adapter observes those chunk-owned signals instead of patching kernel code. It
    /// batches nearby static placed props behind Voxel Play renderers; dynamic/animated props
    /// that could plausibly move are deliberately excluded.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(10000)]
    public sealed class IxdeZaStaticPropBatcher : MonoBehaviour
    {
        /// <summary>
        /// Stored as an int in PlayerPrefs: any nonzero value means enabled, and a missing key
        /// reads as 1.
        /// </summary>
        public const string PrefKey = "IxdeZa.Graphics.PropBatching";
        /// <summary>
        /// Name shared by each per-chunk root object and by every combined mesh.
        /// </summary>
        public const string BatchObjectName = "IxdeZaPropBatch";

        // A batch stays immediate while its chunk is joining, then drops back to a throttled
        // cadence. Animation changes do not dirty a batch.
        private const int HotFrames = 90;
        /// <summary>
        /// Batches outside their hot window are checked round-robin, at most six per frame; with 30
        /// cold batches, each is revisited about every five frames.
        /// </summary>
        private const int ColdChecksPerFrame = 6;
        /// <summary>
        /// Hard cap on Rebuild calls in one LateUpdate, applied together with the vertex budget.
        /// </summary>
        private const int MaxRebuildsPerFrame = 4;

        // Bounds per-frame mesh-combine work and garbage when many chunks join at once.
        private const int RebuildVertexBudget = 200_000;

        // Spawned props change local hierarchy state, so rediscovery must be much rarer than
        // the per-frame layout.
        private const int DiscoverEveryFrames = 20;

        // Process-wide set of source renderers currently hidden by a batch.
        static readonly HashSet<Renderer> s_owned = new HashSet<Renderer>();

        // Null means "read the preference once". Later changes should arrive through the public
        // Enabled property instead of paying PlayerPrefs every frame.
        static bool? _enabled;
        /// <summary>
        /// Reading caches the preference in _enabled on first use; setting updates the cache and
        /// writes PlayerPrefs, and LateUpdate releases all batches on its next run once this is
        /// false.
        /// </summary>
        public static bool Enabled
        {
            get { return _enabled ?? (bool)(_enabled = PlayerPrefs.GetInt(PrefKey, 1) != 0); }
            set
            {
                _enabled = value;
                PlayerPrefs.SetInt(PrefKey, value ? 1 : 0);
            }
        }

        /// <summary>
        /// Returns the host's existing batcher or adds one, so repeated calls on the same
        /// GameObject hand back the same component.
        /// </summary>
        public static IxdeZaStaticPropBatcher For(GameObject host)
        {
            IxdeZaStaticPropBatcher existing = host.GetComponent<IxdeZaStaticPropBatcher>();
            return existing != null ? existing : host.AddComponent<IxdeZaStaticPropBatcher>();
        }

        /// <summary>
        /// Number of batches that currently have a root object; refreshed by Publish at the end of
        /// each LateUpdate and after ReleaseAll.
        /// </summary>
        public int BatchedChunkCount { get; private set; }
        /// <summary>
        /// Total renderers hidden by this component's batches, also refreshed by Publish.
        /// </summary>
        public int HiddenRendererCount { get; private set; }

        /// <summary>
        /// Set only through Configure; LateUpdate does nothing while it is null or not yet
        /// initialized.
        /// </summary>
        VoxelPlay.VoxelPlayEnvironment _environment;
        /// <summary>
        /// Container under this GameObject that parents every batch root; created on the first
        /// non-empty rebuild and destroyed in OnDestroy.
        /// </summary>
        Transform _batchRoot;
        /// <summary>
        /// Index of the last batch visited by the cold round-robin; it is wrapped by the current
        /// batch count on each step, so removals cannot leave it out of range.
        /// </summary>
        int _coldCursor;
        /// <summary>
        /// True once LateUpdate has run with batching possible; lets the inactive path call
        /// ReleaseAll once rather than every frame.
        /// </summary>
        bool _active;

        // Chunks are cached by kernel object identity. FastHashSet indexing can repeat or
        // reshuffle; this is not an enumerator and it is not a per-frame LINQ allocation path.
        readonly Dictionary<VoxelPlay.VoxelChunk, ChunkBatch> _batches = new Dictionary<VoxelPlay.VoxelChunk, ChunkBatch>();
        /// <summary>
        /// Same batches as _batches in discovery order; LateUpdate walks and indexes this list, and
        /// removals update both collections together.
        /// </summary>
        readonly List<ChunkBatch> _order = new List<ChunkBatch>();
        /// <summary>
        /// Reused buffer filled by GetChunks during Discover.
        /// </summary>
        readonly List<VoxelPlay.VoxelChunk> _chunks = new List<VoxelPlay.VoxelChunk>();
        /// <summary>
        /// Batches selected for rebuild in the current frame; cleared at the start of every active
        /// LateUpdate.
        /// </summary>
        readonly List<ChunkBatch> _dirty = new List<ChunkBatch>();
        /// <summary>
        /// Single builder reused by every Rebuild; its groups and renderers stay valid only until
        /// the next Begin.
        /// </summary>
        readonly IxdeZaPropBatchBuilder _builder = new IxdeZaPropBatchBuilder();

        /// <summary>Binds the environment; switching to another one releases all batches.</summary>
        public void Configure(VoxelPlay.VoxelPlayEnvironment environment)
        {
            // Comparing references means configuring again with the same environment keeps
            // existing batches; any other value, including null, releases them first.
            if (!ReferenceEquals(environment, _environment)) ReleaseAll();
            _environment = environment;
        }

        /// <summary>
        /// A renderer counts as batched only if it is in the shared ownership set and still forced
        /// off, so one whose flag was reset elsewhere reads as not batched.
        /// </summary>
        public static bool IsBatched(Renderer renderer)
        {
            return renderer != null && renderer.forceRenderingOff && s_owned.Contains(renderer);
        }

        void LateUpdate()
        {
            VoxelPlay.VoxelPlayEnvironment environment = _environment;
            // With batching off, no ready environment, or outside play mode, every batch is
            // dropped so hidden props render again; _active keeps this to a single ReleaseAll.
            if (!Enabled || environment == null || !environment.initialized || !Application.isPlaying)
            {
                if (_active) ReleaseAll();
                return;
            }

            _active = true;
            int frame = Time.frameCount;
            // Discovery also runs every frame while no batches exist; otherwise frames 20, 40, 60
            // and so on pick up newly populated chunks.
            if (frame % DiscoverEveryFrames == 0 || _batches.Count == 0) Discover(environment, frame);
            _dirty.Clear();

            // Walks backwards so RemoveAt on a released batch does not skip the next entry.
            for (int i = _order.Count - 1; i >= 0; i--)
            {
                ChunkBatch batch = _order[i];
                VoxelPlay.VoxelChunk chunk = batch.Chunk;
                // An unloaded or unpopulated chunk loses its batch: its sources are shown again
                // and the batch is forgotten, and a later Discover can create a new one.
                if (chunk == null || !chunk.isPopulated)
                {
                    Release(batch);
                    _batches.Remove(chunk);
                    _order.RemoveAt(i);
                    continue;
                }
                int placeholders = chunk.placeholders == null ? 0 : chunk.placeholders.Count;
                // The two rendering frames bracket placeholder activation, hide, and removal;
                // the versions cover CSG and placement edits.
                if (!batch.Built || chunk.contentVersion != batch.ContentVersion || chunk.renderingFrame != batch.RenderingFrame
                    || placeholders != batch.PlaceholderCount || !SamePosition(chunk.position, batch.Position))
                {
                    // Any chunk-side change restarts the hot window: for the next 90 frames
                    // NeedsRebuild is checked every frame instead of waiting for the cold
                    // round-robin. These fields only open that window; the rebuild decision itself
                    // comes from NeedsRebuild.
                    batch.ContentVersion = chunk.contentVersion;
                    batch.RenderingFrame = chunk.renderingFrame;
                    batch.PlaceholderCount = placeholders;
                    batch.Position = chunk.position;
                    batch.HotUntil = frame + HotFrames;
                }
                if (batch.Root != null)
                {
                    // The combined meshes sit outside the chunk hierarchy, so their visibility and
                    // pose are copied from the chunk each frame, written only when they differ.
                    bool active = chunk.gameObject.activeInHierarchy;
                    if (batch.Root.activeSelf != active) batch.Root.SetActive(active);
                    Transform anchor = chunk.transform;
                    Transform root = batch.Root.transform;
                    if (root.position != anchor.position || root.rotation != anchor.rotation)
                        root.SetPositionAndRotation(anchor.position, anchor.rotation);
                }
                // Within the hot window a batch is queued whenever its signature changed or a
                // hidden source became visible again.
                if (frame <= batch.HotUntil && NeedsRebuild(batch)) _dirty.Add(batch);
            }

            for (int i = 0; i < ColdChecksPerFrame && _order.Count > 0; i++)
            {
                // Pre-increment, then wrap: with five batches, one frame's six checks visit
                // indices 1, 2, 3, 4, 0, 1.
                _coldCursor = (_coldCursor + 1) % _order.Count;
                ChunkBatch batch = _order[_coldCursor];
                if (frame > batch.HotUntil && !_dirty.Contains(batch) && NeedsRebuild(batch)) _dirty.Add(batch);
            }
            // Limits are checked before each rebuild, so the batch that crosses 200,000 source
            // vertices still completes; batches left over stay dirty and are found again by a
            // later hot or cold check.
            int rebuilds = 0, vertices = 0;
            foreach (ChunkBatch batch in _dirty)
            {
                if (rebuilds >= MaxRebuildsPerFrame) break;
                if (vertices >= RebuildVertexBudget) break;
                vertices += Rebuild(batch);
                rebuilds++;
            }
            Publish();
        }

        /// <summary>
        /// Disabling the component shows every hidden source and destroys the batch meshes;
        /// discovery starts over on the next active LateUpdate.
        /// </summary>
        void OnDisable() { ReleaseAll(); }

        void OnDestroy()
        {
            ReleaseAll();
            // ReleaseAll only destroys per-chunk roots, so the shared container is removed here.
            if (_batchRoot != null) Object.Destroy(_batchRoot.gameObject);
        }

        /// <summary>
        /// Exact component comparison; any change to the chunk position counts as a move.
        /// </summary>
        static bool SamePosition(VoxelPlay.Vector3d a, VoxelPlay.Vector3d b)
        {
            return a.x == b.x && a.y == b.y && a.z == b.z;
        }

        /// <summary>
        /// Registers a batch for each untracked chunk with at least one placeholder. New batches
        /// start hot and unbuilt, so the same LateUpdate queues them, subject to the rebuild
        /// limits. Chunks already tracked are left alone.
        /// </summary>
        void Discover(VoxelPlay.VoxelPlayEnvironment environment, int frame)
        {
            environment.GetChunks(_chunks);
            foreach (VoxelPlay.VoxelChunk chunk in _chunks)
            {
                if (chunk == null || chunk.placeholders == null || chunk.placeholders.Count == 0
                    || _batches.ContainsKey(chunk))
                    continue;
                ChunkBatch batch = new ChunkBatch { Chunk = chunk, HotUntil = frame + HotFrames, Position = chunk.position };
                _batches.Add(chunk, batch);
                _order.Add(batch);
            }
            // Clearing the buffer drops the chunk references until the next discovery.
            _chunks.Clear();
        }

        bool NeedsRebuild(ChunkBatch batch)
        {
            // An unbuilt batch always rebuilds; otherwise a changed signature or a hidden source
            // found visible triggers one.
            return !batch.Built || IxdeZaPropBatchBuilder.ChunkSignature(batch.Chunk) != batch.Signature
                || HiddenPartShown(batch);
        }

        // A source can disappear without changing the signature when its chunk was not rebuilt
        // after this object first reclaimed the renderer. Ownership is therefore checked too.
        static bool HiddenPartShown(ChunkBatch batch)
        {
            // Returns true on the first destroyed source or the first one whose forceRenderingOff
            // was cleared by other code.
            foreach (MeshRenderer source in batch.Hidden)
                if (source == null || !source.forceRenderingOff) return true;
            return false;
        }

        int Rebuild(ChunkBatch batch)
        {
            VoxelPlay.VoxelChunk chunk = batch.Chunk;
            // Advance before combining: a clean no-op must not retry this frame.
            batch.Signature = IxdeZaPropBatchBuilder.ChunkSignature(chunk);
            // Built stays true even when no group results, so an empty chunk is not rebuilt again
            // until its signature changes.
            batch.Built = true;

            Transform anchor = chunk.transform;
            // Builder matrices are expressed in the chunk's local space, matching the batch root
            // that is placed at the chunk's world pose.
            _builder.Begin(anchor.worldToLocalMatrix);
            if (chunk.placeholders != null)
            {
                VoxelPlay.FastHashSet<VoxelPlay.VoxelPlaceholder>.DictionaryEntry[] entries = chunk.placeholders.entries;
                // Iterate the backing array directly; index order is not a Voxel Play contract.
                for (int row = 0; row < chunk.placeholders.Count; row++)
                {
                    // Entries with a negative key are skipped, the same walk ChunkSignature uses,
                    // so build and signature see the same placeholders.
                    if (entries[row].key < 0) continue;
                    VoxelPlay.VoxelPlaceholder placeholder = entries[row].value;
                    // Only still models contribute; each of their renderers is then filtered again
                    // by the builder's Add.
                    if (!IxdeZaPropBatchBuilder.IsStillModel(placeholder)) continue;
                    foreach (MeshRenderer part in placeholder.modelMeshRenderers) _builder.Add(part);
                }
            }
            // A candidate may be removed by ownership rules or lose a readable mesh. Never leave
            // its source hidden merely because this chunk was not rebuilt in the same pass.
            foreach (MeshRenderer source in batch.Hidden)
            {
                if (source == null) continue;
                // Every previous source leaves the ownership set here; those the builder accepted
                // again are re-added at the end, and the rest are shown.
                s_owned.Remove(source);
                if (!_builder.Contains(source)) source.forceRenderingOff = false;
            }
            batch.Hidden.Clear();
            // No group means no renderer was accepted, so every previous source has just been
            // shown and the root and meshes are destroyed; the vertex count still feeds the
            // budget.
            if (_builder.Groups.Count == 0)
            {
                DestroyParts(batch);
                return _builder.SourceVertices;
            }
            if (batch.Root == null)
            {
                if (_batchRoot == null)
                {
                    GameObject container = new GameObject("IxdeZa Prop Batches");
                    container.transform.SetParent(transform, false);
                    _batchRoot = container.transform;
                }
                batch.Root = new GameObject(BatchObjectName);
                batch.Root.transform.SetParent(_batchRoot, false);
            }
            batch.Root.transform.SetPositionAndRotation(anchor.position, anchor.rotation);
            batch.Root.SetActive(chunk.gameObject.activeInHierarchy);

            // Existing part objects are reused in order, one per group, and a new child with its
            // own dynamic mesh is created only when the pool runs out.
            int used = 0;
            foreach (KeyValuePair<IxdeZaPropBatchBuilder.GroupKey, IxdeZaPropBatchBuilder.Group> pair in _builder.Groups)
            {
                if (used == batch.Parts.Count)
                {
                    GameObject go = new GameObject("IxdeZaPropBatchPart", typeof(MeshFilter), typeof(MeshRenderer));
                    go.transform.SetParent(batch.Root.transform, false);
                    Mesh mesh = new Mesh { name = BatchObjectName };
                    mesh.MarkDynamic();
                    MeshFilter created = go.GetComponent<MeshFilter>();
                    created.sharedMesh = mesh;
                    batch.Parts.Add((created, go.GetComponent<MeshRenderer>()));
                }
                (MeshFilter filter, MeshRenderer renderer) = batch.Parts[used++];
                IxdeZaPropBatchBuilder.Combine(pair.Value.Parts, filter.sharedMesh);
                // ApplyTo leaves the layer alone, so it is copied onto the part's GameObject here.
                pair.Key.ApplyTo(renderer);
                renderer.gameObject.layer = pair.Key.Layer;
                if (!renderer.gameObject.activeSelf) renderer.gameObject.SetActive(true);
            }
            // Parts beyond the current group count are destroyed together with their meshes; going
            // from three groups to one removes the last two.
            for (int i = batch.Parts.Count - 1; i >= used; i--)
            {
                MeshFilter filter = batch.Parts[i].filter;
                if (filter != null)
                {
                    Object.Destroy(filter.sharedMesh);
                    Object.Destroy(filter.gameObject);
                }
                batch.Parts.RemoveAt(i);
            }

            // Sources are forced off only after their combined meshes exist within this call.
            foreach (MeshRenderer source in _builder.Renderers)
            {
                source.forceRenderingOff = true;
                s_owned.Add(source);
                batch.Hidden.Add(source);
            }
            // Total vertex count of the accepted source meshes, which the caller adds to its
            // per-frame budget.
            return _builder.SourceVertices;
        }

        /// <summary>
        /// Removes a batch's drawn output but leaves Hidden and Built untouched; Rebuild calls it
        /// after its sources have already been shown.
        /// </summary>
        void DestroyParts(ChunkBatch batch)
        {
            foreach ((MeshFilter filter, _) in batch.Parts)
                if (filter != null) Object.Destroy(filter.sharedMesh);
            batch.Parts.Clear();
            if (batch.Root != null) Object.Destroy(batch.Root);
            batch.Root = null;
        }

        /// <summary>
        /// Full teardown of one batch: shows and disowns every hidden source, destroys meshes and
        /// root, and clears Built so a batch that is kept is rebuilt.
        /// </summary>
        static void Release(ChunkBatch batch)
        {
            foreach (MeshRenderer renderer in batch.Hidden)
            {
                if (renderer == null) continue;
                renderer.forceRenderingOff = false;
                s_owned.Remove(renderer);
            }
            batch.Hidden.Clear();
            foreach ((MeshFilter filter, _) in batch.Parts)
                if (filter != null) Object.Destroy(filter.sharedMesh);
            batch.Parts.Clear();
            if (batch.Root != null) Object.Destroy(batch.Root);
            batch.Root = null;
            batch.Built = false;
        }

        /// <summary>
        /// Releases every batch and forgets them all; because no batches remain, the next active
        /// LateUpdate runs discovery.
        /// </summary>
        void ReleaseAll()
        {
            foreach (ChunkBatch batch in _order) Release(batch);
            _order.Clear();
            _batches.Clear();
            _active = false;
            Publish();
        }

        /// <summary>
        /// Recounts from the batch list instead of keeping running totals.
        /// </summary>
        void Publish()
        {
            int chunks = 0, hidden = 0;
            foreach (ChunkBatch batch in _order)
            {
                if (batch.Root != null) chunks++;
                hidden += batch.Hidden.Count;
            }
            BatchedChunkCount = chunks;
            HiddenRendererCount = hidden;
        }

        /// <summary>
        /// Per-chunk state: the change-detection snapshot, the end frame of the hot window, the
        /// signature of the last build, the batch root with its part objects, and the sources it
        /// hid.
        /// </summary>
        sealed class ChunkBatch
        {
            public VoxelPlay.VoxelChunk Chunk;
            public VoxelPlay.Vector3d Position;
            public int ContentVersion;
            public int RenderingFrame;
            public int PlaceholderCount;
            public int HotUntil;
            public bool Built;
            public ulong Signature;
            public GameObject Root;
            /// <summary>
            /// Renderers this batch has forced off; each also sits in s_owned.
            /// </summary>
            public readonly List<MeshRenderer> Hidden = new List<MeshRenderer>();
            /// <summary>
            /// Pool of child objects, one per group in the last build, each owning its combined
            /// mesh.
            /// </summary>
            public readonly List<(MeshFilter filter, MeshRenderer renderer)> Parts = new List<(MeshFilter, MeshRenderer)>();
        }
    }

    /// <summary>
    /// Deterministic grouping half, kept free of scene discovery so the common prop shapes are
    /// testable without loading a district.
    /// </summary>
    public sealed class IxdeZaPropBatchBuilder
    {
        /// <summary>
        /// Filled by Add since the last Begin; keys with equal settings share one Group, and each
        /// Group becomes one combined mesh.
        /// </summary>
        public IReadOnlyDictionary<GroupKey, Group> Groups { get { return _groups; } }
        /// <summary>
        /// Accepted renderers in the order Add took them, without duplicates.
        /// </summary>
        public IReadOnlyList<MeshRenderer> Renderers { get { return _renderers; } }

        /// <summary>Vertex count of the source meshes added since Begin.</summary>
        public int SourceVertices { get; private set; }

        /// <summary>
        /// Checks the renderers accepted since Begin through the parallel hash set.
        /// </summary>
        public bool Contains(MeshRenderer renderer) { return _rendererSet.Contains(renderer); }

        /// <summary>
        /// Starts a new pass: old groups are emptied and moved to the spare pool, and later
        /// matrices are mapped into the given anchor space.
        /// </summary>
        public void Begin(Matrix4x4 worldToAnchor)
        {
            foreach (Group group in _groups.Values) { group.Clear(); _spare.Add(group); }
            _groups.Clear();
            _renderers.Clear();
            _rendererSet.Clear();
            SourceVertices = 0;
            _toAnchor = worldToAnchor;
        }

        // Templates with an Animation or Animator anywhere below them are never batched.
        static readonly Dictionary<GameObject, bool> s_animatedTemplates = new Dictionary<GameObject, bool>();

        /// <summary>
        /// A placeholder qualifies only if it is not a dedicated model, has no rigidbody or micro
        /// voxels, and has an active instance with a renderer array. The animation check runs once
        /// per template, including inactive children, and its answer is cached.
        /// </summary>
        public static bool IsStillModel(VoxelPlay.VoxelPlaceholder placeholder)
        {
            if (placeholder == null || placeholder.dedicatedModel || placeholder.rb != null || placeholder.microVoxels != null)
                return false;
            GameObject instance = placeholder.modelInstance;
            if (instance == null || !instance.activeInHierarchy || placeholder.modelMeshRenderers == null)
                return false;
            // Falls back to the instance itself when no template is set.
            GameObject template = placeholder.modelTemplate != null ? placeholder.modelTemplate : instance;
            if (!s_animatedTemplates.TryGetValue(template, out bool animated))
            {
                animated = template.GetComponentInChildren<Animation>(true) != null
                    || template.GetComponentInChildren<Animator>(true) != null;
                s_animatedTemplates[template] = animated;
            }
            return !animated;
        }

        /// <summary>
        /// Cache of the vertex-layout bit mask per mesh, cleared in full once it holds more than
        /// 8192 entries.
        /// </summary>
        static readonly Dictionary<Mesh, int> s_layouts = new Dictionary<Mesh, int>();

        /// <summary>
        /// Shared scratch list for GetSharedMaterials, overwritten on every Add.
        /// </summary>
        static readonly List<Material> s_materials = new List<Material>();

        /// <summary>
        /// Accepts an enabled, active, not yet added renderer with a readable mesh, a
        /// positive-determinant transform and only non-null materials in the geometry range. Each
        /// submesh then joins the group for its material, render settings and layout. Returns false
        /// without touching the groups when any check fails.
        /// </summary>
        public bool Add(MeshRenderer renderer)
        {
            if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy
                || _rendererSet.Contains(renderer))
                return false;
            // MaterialPropertyBlock output contains state that cannot be discovered cheaply.
            if (renderer.HasPropertyBlock()) return false;
            if (!renderer.TryGetComponent(out MeshFilter filter)) return false;
            Mesh mesh = filter.sharedMesh;
            if (mesh == null || !mesh.isReadable || mesh.subMeshCount == 0) return false;
            // Mirrored transforms would produce inside-out triangles, so don't merge them.
            Matrix4x4 anchorMatrix = _toAnchor * renderer.localToWorldMatrix;
            // A zero determinant, as from a zero scale, is rejected by the same check.
            if (anchorMatrix.determinant <= 0f) return false;
            renderer.GetSharedMaterials(s_materials);
            if (s_materials.Count == 0) return false;
            foreach (Material material in s_materials)
            {
                if (material == null) return false;
                // Queues after GeometryLast, such as Transparent, are left unbatched.
                if (material.renderQueue > (int)RenderQueue.GeometryLast) return false;
            }
            int layout = Layout(mesh);
            // Extra material slots inherit the final material; that is the renderer's own
            // fallback and avoids missing one-off decal material entries.
            for (int subMesh = 0; subMesh < mesh.subMeshCount; subMesh++)
            {
                // For example, three submeshes with two materials use materials 0, 1 and 1.
                GroupKey key = new GroupKey(s_materials[Math.Min(subMesh, s_materials.Count - 1)], renderer, layout);
                if (!_groups.TryGetValue(key, out Group group))
                {
                    // Groups come from the spare pool when possible, keeping their lists'
                    // capacity.
                    group = _spare.Count > 0 ? _spare[_spare.Count - 1] : new Group();
                    if (_spare.Count > 0) _spare.RemoveAt(_spare.Count - 1);
                    _groups.Add(key, group);
                }
                // CombineInstance copies the transform, so cached source matrices cannot drift.
                group.Parts.Add(new CombineInstance { mesh = mesh, subMeshIndex = subMesh, transform = anchorMatrix });
                // A renderer with several submeshes appears once per submesh in Sources.
                group.Sources.Add(renderer);
            }
            // The whole mesh vertex count is added once per renderer, whatever its submesh count.
            SourceVertices += mesh.vertexCount;
            _renderers.Add(renderer);
            _rendererSet.Add(renderer);
            return true;
        }

        readonly Dictionary<GroupKey, Group> _groups = new Dictionary<GroupKey, Group>();
        readonly List<Group> _spare = new List<Group>();
        readonly List<MeshRenderer> _renderers = new List<MeshRenderer>();
        readonly HashSet<MeshRenderer> _rendererSet = new HashSet<MeshRenderer>();
        /// <summary>
        /// Set by Begin; identity until the first pass.
        /// </summary>
        Matrix4x4 _toAnchor = Matrix4x4.identity;

        /// <summary>
        /// Builds a bit mask of optional vertex attributes: bit 0 normal, 1 tangent, 2 color, 3 to
        /// 6 texture coordinates 0 to 3. A mesh with normals and TexCoord0 gives 1 + 8 = 9.
        /// </summary>
        static int Layout(Mesh mesh)
        {
            if (s_layouts.TryGetValue(mesh, out int layout)) return layout;
            if (s_layouts.Count > 8192) s_layouts.Clear();
            layout = 0;
            VertexAttribute[] attributes =
            {
                VertexAttribute.Normal, VertexAttribute.Tangent, VertexAttribute.Color,
                VertexAttribute.TexCoord0, VertexAttribute.TexCoord1, VertexAttribute.TexCoord2, VertexAttribute.TexCoord3
            };
            for (int i = 0; i < attributes.Length; i++) if (mesh.HasVertexAttribute(attributes[i])) layout |= 1 << i;
            s_layouts[mesh] = layout;
            return layout;
        }

        // Formats are part of the group key; by the time the caller reaches this method every
        // input in a group has the same vertex layout and can share the output mesh safely.
        public static void Combine(List<CombineInstance> parts, Mesh into)
        {
            // The sum counts whole source meshes, so it can exceed the merged result and only errs
            // toward 32-bit indices; 70,000 vertices exceed 65,535 and select UInt32.
            int vertices = 0;
            foreach (CombineInstance part in parts) vertices += part.mesh.vertexCount;
            into.Clear();
            into.indexFormat = vertices > ushort.MaxValue ? IndexFormat.UInt32 : IndexFormat.UInt16;
            // The arguments merge all parts into one submesh, apply each part's transform, and
            // skip lightmap scale-offset data.
            into.CombineMeshes(parts.ToArray(), true, true, false);
        }

        // FNV-style change signature over placeholder keys, instances and renderer state.
        // It is not a security boundary.
        public static ulong ChunkSignature(VoxelPlay.VoxelChunk chunk)
        {
            // Starts from the 64-bit FNV offset basis; a null chunk or placeholder set returns
            // just that value.
            ulong hash = 1469598103934665603UL;
            if (chunk == null || chunk.placeholders == null) return hash;
            VoxelPlay.FastHashSet<VoxelPlay.VoxelPlaceholder>.DictionaryEntry[] entries = chunk.placeholders.entries;
            // Mixes each live key and then its placeholder in slot order, so adding, removing or
            // moving entries changes the result.
            for (int row = 0; row < chunk.placeholders.Count; row++)
            {
                if (entries[row].key < 0) continue;
                hash = Mix(hash, (uint)entries[row].key);
                hash = PlaceholderSignature(entries[row].value, hash);
            }
            return hash;
        }

        public static ulong PlaceholderSignature(VoxelPlay.VoxelPlaceholder placeholder, ulong hash)
        {
            // Each early return mixes a distinct constant, so a null placeholder, a missing
            // instance and a missing renderer array hash differently.
            if (placeholder == null) return Mix(hash, 0xDEAD);
            hash = Mix(hash, (uint)placeholder.GetHashCode());
            GameObject instance = placeholder.modelInstance;
            if (instance == null) return Mix(hash, 1);
            hash = Mix(hash, (uint)instance.GetHashCode());
            // Activation state is mixed in, so hiding or showing the instance changes the
            // signature.
            hash = Mix(hash, instance.activeInHierarchy ? 3UL : 5UL);
            MeshRenderer[] parts = placeholder.modelMeshRenderers;
            if (parts == null) return Mix(hash, 7);
            foreach (MeshRenderer renderer in parts) hash = RendererSignature(renderer, hash);
            return hash;
        }

        /// <summary>
        /// Covers renderer identity, enabled flag, sharedMaterial and the MeshFilter's mesh, with
        /// separate constants for each missing piece.
        /// </summary>
        public static ulong RendererSignature(MeshRenderer renderer, ulong hash)
        {
            if (renderer == null) return Mix(hash, 11);
            hash = Mix(hash, (uint)renderer.GetHashCode());
            hash = Mix(hash, renderer.enabled ? 13UL : 17UL);
            Material material = renderer.sharedMaterial;
            hash = Mix(hash, material != null ? (uint)material.GetHashCode() : 19u);
            Mesh mesh = renderer.TryGetComponent(out MeshFilter filter) ? filter.sharedMesh : null;
            return Mix(hash, mesh != null ? (uint)mesh.GetHashCode() : 23u);
        }

        /// <summary>
        /// One FNV-1a-style step: XOR the value in, then multiply by the 64-bit FNV prime with
        /// wrapping ulong arithmetic.
        /// </summary>
        static ulong Mix(ulong hash, ulong value) { return (hash ^ value) * 1099511628211UL; }

        /// <summary>
        /// Everything that must match for submeshes to share one combined mesh and renderer:
        /// material, shadow settings, layer, rendering layer mask, probe usage and vertex layout.
        /// </summary>
        public readonly struct GroupKey : IEquatable<GroupKey>
        {
            public readonly Material Material;
            public readonly ShadowCastingMode Shadows;
            public readonly bool ReceiveShadows;
            public readonly int Layer;
            public readonly uint RenderingLayerMask;
            public readonly LightProbeUsage LightProbes;
            public readonly ReflectionProbeUsage ReflectionProbes;
            public readonly int Layout;

            public GroupKey(Material material, MeshRenderer renderer, int layout)
            {
                Material = material;
                Shadows = renderer.shadowCastingMode;
                ReceiveShadows = renderer.receiveShadows;
                Layer = renderer.gameObject.layer;
                RenderingLayerMask = renderer.renderingLayerMask;
                LightProbes = renderer.lightProbeUsage;
                ReflectionProbes = renderer.reflectionProbeUsage;
                Layout = layout;
            }

            /// <summary>
            /// Copies the key's settings onto a batch renderer; the caller sets the layer on the
            /// GameObject.
            /// </summary>
            public void ApplyTo(Renderer renderer)
            {
                renderer.sharedMaterial = Material;
                renderer.shadowCastingMode = Shadows;
                renderer.receiveShadows = ReceiveShadows;
                renderer.renderingLayerMask = RenderingLayerMask;
                renderer.lightProbeUsage = LightProbes;
                renderer.reflectionProbeUsage = ReflectionProbes;
            }

            public bool Equals(GroupKey other)
            {
                // Material is compared by reference, so two distinct material instances never
                // share a group.
                return ReferenceEquals(Material, other.Material) && Shadows == other.Shadows
                    && ReceiveShadows == other.ReceiveShadows && Layer == other.Layer
                    && RenderingLayerMask == other.RenderingLayerMask && LightProbes == other.LightProbes
                    && ReflectionProbes == other.ReflectionProbes && Layout == other.Layout;
            }

            public override bool Equals(object obj) { return obj is GroupKey key && Equals(key); }

            /// <summary>
            /// Hashes a subset of the fields Equals compares, so equal keys always hash equally.
            /// </summary>
            public override int GetHashCode()
            {
                return (((((Material != null ? Material.GetHashCode() : 0) * 31 + (int)Shadows) * 31
                    + (ReceiveShadows ? 1 : 0)) * 31 + Layer) * 31 + (int)RenderingLayerMask) * 31 + Layout;
            }
        }

        /// <summary>
        /// Parts and Sources fill together, one entry per accepted submesh, and Clear keeps list
        /// capacity for reuse from the spare pool.
        /// </summary>
        public sealed class Group
        {
            public readonly List<CombineInstance> Parts = new List<CombineInstance>();
            public readonly List<MeshRenderer> Sources = new List<MeshRenderer>();
            public void Clear() { Parts.Clear(); Sources.Clear(); }
        }

    }
}
