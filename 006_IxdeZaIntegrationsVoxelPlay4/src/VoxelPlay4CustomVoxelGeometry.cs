/*
 * Builds a fixed set of collision parts from the colliders of a voxel definition's prefab and
 * answers swept-sphere queries against one placed voxel. Each part is a box given by a center,
 * half extents, three axes and a rounding radius. A part is either exact, or a conservative
 * envelope that may also carry a captured mesh recipe. The paid capture path walks the hierarchy
 * twice, once to count and once to fill, charging a storage budget before each allocation. A
 * NativeIdentityStamp can record what each walk saw so a later walk can confirm the prefab is
 * unchanged. Animated prefabs get padded envelopes from sampled legacy clips, cached per prefab.
 */
using System;
using System.Collections.Generic;
using VoxelPlay;
using UnityEngine;
using Object = UnityEngine.Object;
using Vector3d = VoxelPlay.Vector3d;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Integrations.VoxelPlay4 {
  /// <summary>A deterministic, upstream-independent authority derived at initialization from cooked collider resources.</summary>
  public sealed partial class VoxelPlay4CustomVoxelGeometry {
    public const double MaximumSupportedReach = 128d;

    /// <summary>
    /// Parts in hierarchy order. TrySweep visits every one of them on each query.
    /// </summary>
    private readonly Part[] _parts;
    /// <summary>
    /// Placement settings are copied out of the definition at construction. TrySweep reads these
    /// copies, not the definition.
    /// </summary>
    private readonly Vector3 _offset, _offsetRange, _rotation;
    private readonly bool _randomOffset, _randomRotation;

    public double MaximumReach { get; }
    public int PartCount => _parts.Length;
    /// <summary>
    /// Both counters rescan the parts on every access.
    /// </summary>
    public int ExactPartCount { get { int n = 0; foreach (Part part in _parts) if (part.Exact) n++; return n; } }
    public int NativeMeshPartCount { get { int n = 0; foreach (Part part in _parts) if (part.Mesh != null) n++; return n; } }
    /// <summary>
    /// Reach is stored as given. The placement fields are value copies, so later edits to the
    /// definition do not reach this instance.
    /// </summary>
    private VoxelPlay4CustomVoxelGeometry(VoxelDefinition definition, Part[] parts, double reach) {
      _parts = parts; MaximumReach = reach;
      _offset = definition.offset; _offsetRange = definition.offsetRandomRange; _rotation = definition.rotation;
      _randomOffset = definition.offsetRandom; _randomRotation = definition.rotationRandomY;
    }

    /// <summary>
    /// Unpaid capture: passes no storage reservation and no identity stamp.
    /// </summary>
    public static bool TryCapture(VoxelDefinition definition, out VoxelPlay4CustomVoxelGeometry geometry) => TryCaptureCore(definition, null, out geometry, null);

    /// <summary>
    /// The paid overloads reject a null reservation before any capture work begins, so allocations
    /// are always charged.
    /// </summary>
    internal static bool TryCapturePaid(VoxelDefinition definition, NativeStorageBudget.GrowingReservation storage, out VoxelPlay4CustomVoxelGeometry geometry)
      => TryCaptureCore(definition, storage ?? throw new ArgumentNullException(nameof(storage)), out geometry, null);

    internal static bool TryCapturePaid(VoxelDefinition definition, NativeStorageBudget.GrowingReservation storage, NativeIdentityStamp stamp, out VoxelPlay4CustomVoxelGeometry geometry)
      => TryCaptureCore(definition, storage ?? throw new ArgumentNullException(nameof(storage)), out geometry, stamp);

    /// <summary>
    /// Appends an axis-aligned envelope for every collider and every MeshFilter under root, in
    /// traversal order. With bothPoses, each source adds two parts. The swept pass relies on this
    /// fixed order to pair entries across samples. Any collider type not listed makes the whole
    /// capture fail.
    /// </summary>
    private static bool AddPoseEnvelopes(VoxelDefinition definition, Transform root, bool bothPoses, List<Part> parts) {
      foreach (Collider source in root.GetComponentsInChildren<Collider>(true)) {
        Bounds local;
        if (source is BoxCollider box) local = new Bounds(box.center, box.size);
        else if (source is SphereCollider sphere) local = new Bounds(sphere.center, Vector3.one * (2f * sphere.radius));
        else if (source is CapsuleCollider capsule) {
          // A capsule is boxed by a cube wide enough for its longer reach. For example, height 2
          // and radius 0.3 give round = max(1, 0.3) = 1, so the cube is 2 units on each side.
          float round = Mathf.Max(capsule.height * .5f, capsule.radius);
          local = new Bounds(capsule.center, Vector3.one * (2f * round));
        } else if (source is CharacterController controller) {
          // The skin width is added on top, so the cube also covers the controller's contact
          // margin.
          float round = Mathf.Max(controller.height * .5f, controller.radius) + Mathf.Max(0f, controller.skinWidth);
          local = new Bounds(controller.center, Vector3.one * (2f * round));
        } else if (source is MeshCollider mesh) {
          if (mesh.sharedMesh == null) continue;
          // A MeshCollider without a mesh adds nothing. A convex one grows by the sweep pad
          // relative to its size, plus a tiny absolute margin.
          local = mesh.sharedMesh.bounds; if (mesh.convex) local.Expand(2f * (SweepPad * local.size.magnitude + 1e-5f));
        } else return false;
        // Collider shapes are not yet carried by their transform's scale (false). MeshFilter
        // bounds below are (true), so they always take the axis-aligned corner envelope.
        if (!AddEnvelope(definition, root, source.transform, local, false, bothPoses, parts)) return false;
      }
      // Rendered meshes also widen the envelope, so visible geometry outside the colliders is
      // still covered.
      foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(true)) {
        if (filter.sharedMesh != null && !AddEnvelope(definition, root, filter.transform, filter.sharedMesh.bounds, true, bothPoses, parts)) return false;
      }
      return true;
    }
    /// <summary>
    /// Produces padded, non-exact boxes that cover every sampled pose of the prefab's legacy
    /// animation clips. It fails when there are no clips or nothing moves, so a static prefab gets
    /// no parts from here.
    /// </summary>
    private static bool TrySweptEnvelope(VoxelDefinition definition, bool bothPoses, out List<Part> parts) {
      parts = null; GameObject source = definition.prefab;
      // A cache hit needs the same prefab, scale and pose mode. The cached array is copied into a
      // new list, so callers never share it.
      if (Swept.TryGetValue(source, out SweptBounds stored) && stored.Scale == definition.scale && stored.BothPoses == bothPoses) { parts = new List<Part>(stored.Parts); return true; }
      // The holder starts inactive, so the clone is created inactive in the hierarchy. It stays
      // that way during the first pass.
      GameObject holder = new GameObject("IxdeZa swept bounds") { hideFlags = HideFlags.HideAndDontSave };
      holder.SetActive(false);
      try {
        // The clone is parented without keeping world position, so its root local transform
        // matches the prefab's own values.
        GameObject clone = UnityEngine.Object.Instantiate(source, holder.transform, false);
        clone.hideFlags = HideFlags.HideAndDontSave;
        Transform root = clone.transform;
        // The rest pose of every node is recorded so each sample can start from the same state.
        Transform[] nodes = root.GetComponentsInChildren<Transform>(true);
        Vector3[] pos = new Vector3[nodes.Length]; Quaternion[] rot = new Quaternion[nodes.Length]; Vector3[] scale = new Vector3[nodes.Length];
        for (int i = 0; i < nodes.Length; i++) { pos[i] = nodes[i].localPosition; rot[i] = nodes[i].localRotation; scale[i] = nodes[i].localScale; }
        List<Part> envelope = new List<Part>();
        // The rest-pose envelope seeds the per-part minimum and maximum.
        if (!AddPoseEnvelopes(definition, root, bothPoses, envelope)) return false;
        Vector3[] minimum = new Vector3[envelope.Count], maximum = new Vector3[envelope.Count];
        for (int i = 0; i < envelope.Count; i++) { minimum[i] = envelope[i].Center - envelope[i].Half; maximum[i] = envelope[i].Center + envelope[i].Half; }
        bool moved = false; int clips = 0; var current = new List<Part>(envelope.Count);
        // Any script anywhere in the clone blocks the active second pass.
        bool excluded = root.GetComponentsInChildren<MonoBehaviour>(true).Length != 0;
        // The second pass runs only when the inactive pass saw no motion.
        for (int pass = 0; pass < 2 && !moved; pass++) {
          if (pass == 1) {
            if (excluded) break; // If scripts need the hierarchy to be active, animated-pose sweeping is not permitted.
            holder.SetActive(true); clone.SetActive(true);
          }
          clips = 0;
          // Clips are gathered per Animation component: the default clip plus every state clip,
          // each counted once.
          foreach (Animation animation in root.GetComponentsInChildren<Animation>(true)) {
            var unique = new List<AnimationClip>();
            if (animation.clip != null) unique.Add(animation.clip);
            foreach (AnimationState state in animation) if (state != null && state.clip != null && !unique.Contains(state.clip)) unique.Add(state.clip);
            foreach (AnimationClip clip in unique) {
              // Only legacy clips with a finite, non-negative length can be sampled here. Any
              // other clip aborts the capture.
              if (!clip.legacy || !Finite(clip.length) || clip.length < 0f) return false;
              clips++;
              // The loop is inclusive of SweepSamplesPerClip, so each clip is sampled 65 times,
              // from time 0 through the full length.
              for (int sample = 0; sample <= SweepSamplesPerClip; sample++) {
                for (int i = 0; i < nodes.Length; i++) {
                  // Every node is reset to rest first, so channels left by one sample never leak
                  // into the next sample or the next clip.
                  nodes[i].localPosition = pos[i]; nodes[i].localRotation = rot[i]; nodes[i].localScale = scale[i];
                }
                clip.SampleAnimation(animation.gameObject, clip.length * sample / (float)SweepSamplesPerClip);
                // Motion means any node moved more than 1e-4 in position or scale, or turned more
                // than 0.01 degrees. Once seen, it stays set.
                for (int i = 0; i < nodes.Length && !moved; i++) moved = (nodes[i].localPosition - pos[i]).sqrMagnitude > 1e-8f || Quaternion.Angle(nodes[i].localRotation, rot[i]) > .01f || (nodes[i].localScale - scale[i]).sqrMagnitude > 1e-8f;
                current.Clear();
                // A sample must give exactly as many envelopes as the rest pose, so index i names
                // the same source in every pose.
                if (!AddPoseEnvelopes(definition, root, bothPoses, current) || current.Count != envelope.Count) return false;
                for (int i = 0; i < current.Count; i++) {
                  minimum[i] = Vector3.Min(minimum[i], current[i].Center - current[i].Half);
                  maximum[i] = Vector3.Max(maximum[i], current[i].Center + current[i].Half);
                }
              }
            }
          }
        }
        // Without a sampled clip that really moves something, the caller gets no swept result.
        if (clips == 0 || !moved) return false;
        Part[] exact = new Part[envelope.Count];
        for (int i = 0; i < exact.Length; i++) {
          // Each union box gets SweepPad added on every axis. For example, a sampled range from 0
          // to 1 on x gives center 0.5 and half 0.5 + 0.05 = 0.55.
          Vector3 half = (maximum[i] - minimum[i]) * .5f + Vector3.one * SweepPad, center = (minimum[i] + maximum[i]) * .5f;
          if (!Finite(center) || !Finite(half)) return false;
          exact[i] = new Part(center, half, Vector3.right, Vector3.up, Vector3.forward, 0, false);
        }
        // ConditionalWeakTable.Add throws on an existing key, so any stale entry is removed first.
        Swept.Remove(source); Swept.Add(source, new SweptBounds { Scale = definition.scale, BothPoses = bothPoses, Parts = exact });
        parts = new List<Part>(exact); return true;
      } finally { UnityEngine.Object.DestroyImmediate(holder); }
    }
    /// <summary>
    /// Sample intervals per clip and the padding in local units used by the swept and convex-mesh
    /// envelopes.
    /// </summary>
    private const int SweepSamplesPerClip = 64;
    private const float SweepPad = 0.05f;

    /// <summary>
    /// Keyed weakly by prefab, so an entry does not keep a destroyed or collected prefab alive.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<GameObject, SweptBounds> Swept = new System.Runtime.CompilerServices.ConditionalWeakTable<GameObject, SweptBounds>();
    private sealed class SweptBounds { public Vector3 Scale; public bool BothPoses; public Part[] Parts; }

    /// <summary>
    /// Converts one source's local bounds into a box in the root's parent space. The chain from
    /// node up to root is multiplied out first; it fails if root is not an ancestor. Pose 0 keeps
    /// the root's local position, and pose 1 drops it.
    /// </summary>
    private static bool AddEnvelope(VoxelDefinition definition, Transform root, Transform node, Bounds local, bool followsTransform, bool bothPoses, List<Part> parts) {
      if (!Finite(local.center) || !Nonnegative(local.extents)) return false;
      Matrix4x4 inherited = Matrix4x4.identity;
      // Matrices are prepended while climbing, so the result maps node-local points into
      // root-local space.
      for (Transform parent = node; parent != root; parent = parent.parent) {
        if (parent == null) return false;
        inherited = Matrix4x4.TRS(parent.localPosition, parent.localRotation, parent.localScale) * inherited;
      }
      for (int pose = 0; pose < (bothPoses ? 2 : 1); pose++) {
        // The root's own scale is replaced by the definition's scale. Only its position and
        // rotation are kept.
        Matrix4x4 matrix = Matrix4x4.TRS(pose == 0 ? root.localPosition : Vector3.zero, root.localRotation, definition.scale) * inherited;
        Vector3 xColumn = matrix.GetColumn(0), yColumn = matrix.GetColumn(1), zColumn = matrix.GetColumn(2);
        float sx = xColumn.magnitude, sy = yColumn.magnitude, sz = zColumn.magnitude;
        float largest = Mathf.Max(sx, Mathf.Max(sy, sz));
        // Orthogonal here means three column lengths equal within 0.01% and pairwise dot products
        // near zero: a uniform scale times a rotation.
        bool orthogonal = largest > 0 && Mathf.Abs(sx - sy) <= largest * .0001f && Mathf.Abs(sx - sz) <= largest * .0001f
          && Mathf.Abs(Vector3.Dot(xColumn, yColumn)) <= largest * largest * .0001f
          && Mathf.Abs(Vector3.Dot(xColumn, zColumn)) <= largest * largest * .0001f
          && Mathf.Abs(Vector3.Dot(yColumn, zColumn)) <= largest * largest * .0001f;
        // Sheared or non-uniformly scaled colliders fall back to the bounding cube, unless the
        // source follows its transform (a MeshFilter).
        if (!(followsTransform || orthogonal ? Envelope(matrix, local, out Part part) : ConservativeEnvelope(matrix, local, out part))) return false;
        parts.Add(part);
      }
      return true;
    }

    /// <summary>
    /// Collects all colliders under root with two identical walks. The first only counts, so the
    /// array and stamp can be charged and sized. The second fills them and must reproduce every
    /// count, or nothing is returned.
    /// </summary>
    private static bool TryPaidColliders(Transform root, NativeStorageBudget.GrowingReservation storage, out Collider[] colliders, NativeIdentityStamp stamp = null) {
      colliders = null;
      // Identity collection is turned on whenever a stamp is supplied, so the counted totals match
      // what the stamp will need.
      if (!WalkPaidColliders(root, null, null, stamp != null, out int count, out int identities, out int meshes, out int nodes)) return false;
      // About 40 bytes of array overhead plus 8 per reference, the same charge used for each
      // pointer array here.
      storage.Add(checked(40L + (8L * count)));
      Collider[] found = new Collider[count];
      // Prepare must run before the second walk, because that walk writes into the stamp's arrays.
      stamp?.Prepare(identities, nodes, count, meshes, storage);
      // Any difference between the walks means the hierarchy changed in between.
      if (!WalkPaidColliders(root, found, stamp, stamp != null, out int againCount, out int againIdentities, out int againMeshes, out int againNodes) || againCount != count || againIdentities != identities || againMeshes != meshes || againNodes != nodes) return false;
      colliders = found;
      return true;
    }
    /// <summary>
    /// Depth-first walk from root, which visits root first and then its descendants, but not root's
    /// siblings. Caps: 4096 nodes, 16384 components and 256 colliders. In compare mode it checks
    /// each recorded fact instead of writing it.
    /// </summary>
    private static bool WalkPaidColliders(Transform root, Collider[] output, NativeIdentityStamp stamp, bool collectIdentity, out int count, out int identities, out int meshes, out int nodes, bool compare = false, Vector3 rootScale = default, NativeMeshValidationWorkspace workspace = null) {
      count = 0; identities = 0; meshes = 0; nodes = 0; int components = 0;
      for (Transform node = root; node != null; ) {
        // The pre-increment makes nodes both the running count and, minus one, the current node's
        // slot.
        if (++nodes > 4096) return false;
        GameObject gameObject = node.gameObject; int nodeComponents = gameObject.GetComponentCount();
        // Three identity slots per node: transform, parent and GameObject. A root with no parent
        // stores a null slot.
        if (collectIdentity && (!StampIdentity(stamp, ref identities, node, compare) || !StampIdentity(stamp, ref identities, node.parent, compare) || !StampIdentity(stamp, ref identities, gameObject, compare))) return false;
        if (stamp != null && !stamp.Node(nodes - 1, node, nodeComponents, compare)) return false;
        // The remaining allowance is compared by subtraction, so adding to the total cannot
        // overflow.
        if (nodeComponents > 16384 - components) return false;
        components += nodeComponents;
        for (int i = 0; i < nodeComponents; i++) {
          Component component = gameObject.GetComponentAtIndex(i);
          if (component == null) return false;
          if (collectIdentity && !StampIdentity(stamp, ref identities, component, compare)) return false;
          if (component is MeshCollider declaredMesh) {
            meshes++;
            if (collectIdentity && !StampIdentity(stamp, ref identities, declaredMesh.sharedMesh, compare)) return false;
          }
          // Any script, physics body or animation component anywhere in the hierarchy rejects the
          // whole prefab.
          if (component is MonoBehaviour || component is Rigidbody || component is ArticulationBody || component is Animator || component is Animation) return false;
          if (!(component is Collider collider)) continue;
          if (stamp != null && !stamp.Collider(count, collider, compare, root, rootScale, workspace)) return false;
          // The 256 cap and the output length are checked before writing, so the 257th collider
          // fails instead of overflowing.
          if (count == 256 || (output != null && count == output.Length)) return false;
          if (output != null) output[count] = collider;
          count++;
        }
        // Descend to the first child. Otherwise climb until a parent has a next sibling, or until
        // the climb reaches root.
        if (node.childCount != 0) node = node.GetChild(0);
        else while (node != root) {
          Transform parent = node.parent;
          if (parent == null) return false;
          int next = node.GetSiblingIndex() + 1;
          if (next < parent.childCount) { node = parent.GetChild(next); break; }
          node = parent;
        }
        if (node == root) break;
      }
      return true;
    }
    /// <summary>
    /// With no stamp it only advances the index, which is how the counting walk sizes the identity
    /// array.
    /// </summary>
    private static bool StampIdentity(NativeIdentityStamp stamp, ref int index, Object source, bool compare = false) {
      if (stamp != null && (compare ? !stamp.Matches(index, source) : !stamp.Put(index, source))) return false;
      index++;
      return true;
    }
    internal sealed partial class NativeIdentityStamp {
      /// <summary>
      /// One slot per object seen by the walk, in walk order. This is 3 per node, plus one per
      /// component, plus one per MeshCollider mesh.
      /// </summary>
      private Object[] _sources;
      private VoxelPlay4MeshGeometry[] _meshRecipes;
      private int _meshRecipeCount;
      private NodeFact[] _nodes;
      private ColliderFact[] _colliders;
      /// <summary>
      /// Starts at -1, so AdvancePartCollider must run once before the first RecordMesh, to target
      /// collider slot 0.
      /// </summary>
      private int _partColliderIndex = -1;
      /// <summary>
      /// Sizes all four arrays and charges storage for each. Pointer arrays cost 8 bytes per entry
      /// and fact arrays 64, plus 40 bytes each.
      /// </summary>
      internal void Prepare(int count, int nodes, int colliders, int meshes, NativeStorageBudget.GrowingReservation storage) {
        // 28928 = 3×4096 + 16384 + 256, the most identity slots the capped walk can produce.
        if (count < 0 || count > 28928 || meshes < 0 || meshes > 256) throw new InvalidOperationException("Geometry identity inventory exceeds its traversal bound.");
        storage.Add(checked(40L + (8L * count))); _sources = new Object[count];
        storage.Add(checked(40L + (8L * meshes))); _meshRecipes = new VoxelPlay4MeshGeometry[meshes];
        storage.Add(checked(40L + (64L * nodes))); _nodes = new NodeFact[nodes];
        storage.Add(checked(40L + (64L * colliders))); _colliders = new ColliderFact[colliders];
      }
      internal void AdvancePartCollider() => _partColliderIndex++;
      /// <summary>
      /// Links the current part collider to the next recipe slot, so a compare walk can revalidate
      /// that collider's mesh.
      /// </summary>
      internal bool RecordMesh(VoxelPlay4MeshGeometry recipe) {
        if (recipe == null || _meshRecipeCount >= _meshRecipes.Length) return false;
        if ((uint)_partColliderIndex >= (uint)_colliders.Length) return false;
        _colliders[_partColliderIndex].RecipeIndex = _meshRecipeCount;
        _meshRecipes[_meshRecipeCount++] = recipe; return true;
      }
      /// <summary>
      /// The unsigned casts also send negative indices to the out-of-range branch.
      /// </summary>
      internal bool Put(int index, Object value) { if ((uint)index >= (uint)_sources.Length) return false; _sources[index] = value; return true; }
      internal bool Matches(int index, Object value) => (uint)index < (uint)_sources.Length && ReferenceEquals(_sources[index], value);
      /// <summary>
      /// Records the node facts on the first walk and compares them on later walks, at the same
      /// slot.
      /// </summary>
      internal bool Node(int index, Transform node, int components, bool compare) {
        if ((uint)index >= (uint)_nodes.Length) return false;
        if (compare) return _nodes[index].Matches(node, components);
        _nodes[index] = new NodeFact(node, components); return true;
      }
      /// <summary>
      /// In compare mode, a mesh collider with a recorded recipe must also match that recipe
      /// against the live mesh, at the given root scale.
      /// </summary>
      internal bool Collider(int index, Collider collider, bool compare, Transform root, Vector3 rootScale, NativeMeshValidationWorkspace workspace) {
        if ((uint)index >= (uint)_colliders.Length) return false;
        if (!compare) { _colliders[index] = new ColliderFact(collider); return true; }
        if (!_colliders[index].Matches(collider)) return false;
        int recipe = _colliders[index].RecipeIndex;
        // A negative recipe index means no mesh was recorded for this collider, so the basic facts
        // alone decide the match.
        return recipe < 0 || (collider is MeshCollider source && _meshRecipes[recipe].MatchesLiveSource(source, root, rootScale, workspace));
      }
      /// <summary>
      /// Widens the given capacities to the largest any recorded recipe needs, so one workspace can
      /// validate them all.
      /// </summary>
      internal void AccumulateWorkspace(ref int vertices, ref int indices) { for (int i = 0; i < _meshRecipeCount; i++) { vertices = Math.Max(vertices, _meshRecipes[i].ValidationVertexCapacity); indices = Math.Max(indices, _meshRecipes[i].ValidationIndexCapacity); } }
      /// <summary>
      /// Re-walks the prefab in compare mode. Every count must equal the recorded array lengths, so
      /// extra or missing objects fail too.
      /// </summary>
      internal bool MatchesLiveSource(VoxelDefinition definition, NativeMeshValidationWorkspace workspace) {
        // A stamp that was never prepared matches only if it holds no facts and no recipes either.
        if (_sources == null) return _nodes == null && _colliders == null && _meshRecipeCount == 0;
        if (definition.prefab == null) return false;
        return WalkPaidColliders(definition.prefab.transform, null, this, true, out int colliders, out int identities, out int meshes, out int nodes, true, definition.scale, workspace) && colliders == _colliders.Length && identities == _sources.Length && meshes == _meshRecipes.Length && nodes == _nodes.Length;
      }
      /// <summary>
      /// Sources match by reference, in order, and mesh recipes by their own captured-recipe
      /// comparison.
      /// </summary>
      internal bool SameSources(NativeIdentityStamp other) {
        if (_sources == null || other._sources == null) return _sources == null && other._sources == null;
        if (_sources.Length != other._sources.Length) return false;
        for (int i = 0; i < _sources.Length; i++) if (!ReferenceEquals(_sources[i], other._sources[i])) return false;
        if (_meshRecipeCount != other._meshRecipeCount) return false;
        for (int i = 0; i < _meshRecipeCount; i++) if (!_meshRecipes[i].SameCapturedRecipe(other._meshRecipes[i])) return false;
        return true;
      }
      private readonly partial struct NodeFact {
        /// <summary>
        /// Local TRS, active flag, child count and component count at capture time.
        /// </summary>
        private readonly Vector3 _position, _scale; private readonly Quaternion _rotation;
        private readonly bool _active; private readonly int _children, _components;
        internal NodeFact(Transform node, int components) { _position = node.localPosition; _rotation = node.localRotation; _scale = node.localScale; _active = node.gameObject.activeSelf; _children = node.childCount; _components = components; }
      }
      /// <summary>
      /// Kind codes are 1 box, 2 sphere, 3 capsule, 4 mesh and 0 any other collider. For kind 0,
      /// only the enabled and trigger flags are compared.
      /// </summary>
      private struct ColliderFact {
        private int _kind, _direction;
        private Vector3 _center, _size;
        private float _radius, _height;
        private bool _enabled, _trigger, _convex;
        private MeshColliderCookingOptions _cooking;
        internal int RecipeIndex;
        internal ColliderFact(Collider source) {
          // Starting from default zeroes the fields a kind does not set, so those fields compare
          // equal.
          this = default; RecipeIndex = -1; _enabled = source.enabled; _trigger = source.isTrigger;
          if (source is BoxCollider box) { _kind = 1; _center = box.center; _size = box.size; }
          else if (source is SphereCollider sphere) { _kind = 2; _center = sphere.center; _radius = sphere.radius; }
          else if (source is CapsuleCollider capsule) { _kind = 3; _center = capsule.center; _radius = capsule.radius; _height = capsule.height; _direction = capsule.direction; }
          else if (source is MeshCollider mesh) { _kind = 4; _convex = mesh.convex; _cooking = mesh.cookingOptions; }
        }
        /// <summary>
        /// The live collider is rebuilt into a fact and compared field by field, with exact
        /// Vector3.Equals. RecipeIndex is not compared.
        /// </summary>
        internal bool Matches(Collider source) {
          ColliderFact other = new ColliderFact(source);
          return _kind == other._kind && _direction == other._direction
            && _center.Equals(other._center) && _size.Equals(other._size)
            && _radius == other._radius && _height == other._height
            && _enabled == other._enabled && _trigger == other._trigger
            && _convex == other._convex && _cooking == other._cooking;
        }
      }
    }

    /// <summary>
    /// Sweeps a sphere of the given radius from start to end against this voxel placed at
    /// cellCenter, turned by quarterTurn × 90° about Y. It returns false when the answer is
    /// uncertain: a conservative part is hit no later than the earliest exact hit. Otherwise result
    /// holds the hit flag and the earliest exact fraction, which is 1 when nothing exact is hit.
    /// </summary>
    public bool TrySweep(AbilityVector cellCenter, int quarterTurn, AbilityVector start, AbilityVector end, double radius, out TimedProjectileSweep result, VoxelPlay4MeshQuerySession meshes = null) {
      result = default;
      if (!Position(cellCenter) || !Position(start) || !Position(end) || quarterTurn < 0 || quarterTurn > 3
        || double.IsNaN(radius) || radius < 0 || radius > 1) return false;
      double dx = end.X - start.X, dy = end.Y - start.Y, dz = end.Z - start.Z;
      // The segment may be at most 64 units long (squared length 4096).
      if (dx * dx + dy * dy + dz * dz > 4096) return false;
      Vector3d block = new Vector3d(cellCenter.X, cellCenter.Y, cellCenter.Z);
      Vector3 rotation = _rotation, offset = _offset;
      // The random yaw and offset are keyed by the cell position, with seeds 0 to 2 for the offset
      // axes. A stored value of 0.5 gives no shift on that axis.
      if (_randomRotation) rotation.y += WorldRand.GetValueNoState(block) * 360f;
      if (_randomOffset) offset += new Vector3((WorldRand.GetValueNoState(block, 0) - 0.5f) * _offsetRange.x, (WorldRand.GetValueNoState(block, 1) - 0.5f) * _offsetRange.y, (WorldRand.GetValueNoState(block, 2) - 0.5f) * _offsetRange.z);
      Quaternion world = Quaternion.Euler(0, quarterTurn * 90, 0);
      // The inverse of quarter turn times definition rotation maps world offsets back into the
      // prefab frame, where the parts are stored.
      Quaternion inverse = Quaternion.Inverse(world * Quaternion.Euler(rotation));
      Vector3 localStart = inverse * (Relative(start, cellCenter) - world * offset), localEnd = inverse * (Relative(end, cellCenter) - world * offset);
      if (!Finite(localStart) || !Finite(localEnd)) return false;
      // exact starts at 1, so an exact hit must fall within the segment. round starts at infinity,
      // meaning no conservative hit yet.
      bool hit = false; double exact = 1, round = double.PositiveInfinity;
      foreach (Part var in _parts) {
        // Mesh parts go to the native session in world space, using the full voxel pose. A failed
        // session sweep sets round to 0, which makes the final check reject the query unless an
        // exact hit already lies at fraction 0.
        if (var.Mesh != null && meshes != null) {
          Pose pose = new Pose((Vector3)block + world * offset, world * Quaternion.Euler(rotation));
          if (!meshes.TrySweep(var.Mesh, new Vector3((float)start.X, (float)start.Y, (float)start.Z), new Vector3((float)end.X, (float)end.Y, (float)end.Z), radius, out TimedProjectileSweep meshResult, pose)) round = 0;
          else if (meshResult.Collided && meshResult.Fraction <= exact) { hit = true; exact = meshResult.Fraction; }
          continue;
        }
        // A part without a session, including a mesh part, is tested as its own box inflated by
        // the sphere radius plus the part's rounding.
        AbilityVector small = new AbilityVector(-var.Half.x, -var.Half.y, -var.Half.z), large = new AbilityVector(var.Half.x, var.Half.y, var.Half.z);
        if (VoxelPlay4SphereSweep.TryHit(var.Project(localStart), var.Project(localEnd), radius + var.Round, small, large, out double fraction))
          if (!var.Exact) round = Math.Min(round, fraction);
          else if (fraction <= exact) { hit = true; exact = fraction; }
      }
      // For example, a conservative hit at 0.3 with an exact hit at 0.5 is rejected. A tie at 0.5
      // with an exact hit is accepted.
      if (round <= exact && (!hit || round < exact)) return false;
      result = new TimedProjectileSweep(hit, exact);
      return true;
    }

    /// <summary>
    /// Converts one collider into a part in the matrix's output space. A box, sphere, capsule or
    /// convex box-shaped mesh gives an exact oriented part when the matrix has no shear. Other
    /// meshes give a non-exact envelope that may carry a mesh recipe.
    /// </summary>
    private static bool TryPart(Collider collider, Matrix4x4 matrix, Transform root, Vector3 rootScale, out Part part, NativeStorageBudget.GrowingReservation storage = null, NativeIdentityStamp stamp = null) {
      part = default; Vector3 x = matrix.GetColumn(0), y = matrix.GetColumn(1), z = matrix.GetColumn(2);
      // The column lengths are the per-axis scale. Axes scaled to near zero are rejected before
      // normalizing.
      Vector3 lossy = new Vector3(x.magnitude, y.magnitude, z.magnitude);
      if (!Finite(lossy) || lossy.x < 1e-6f || lossy.y < 1e-6f || lossy.z < 1e-6f) return false;
      x /= lossy.x; y /= lossy.y; z /= lossy.z;
      // After normalizing, mutually perpendicular axes mean rotation plus per-axis scale, with no
      // shear.
      bool rotationOnly = Math.Abs(Vector3.Dot(x, y)) <= 1e-5 && Math.Abs(Vector3.Dot(x, z)) <= 1e-5 && Math.Abs(Vector3.Dot(y, z)) <= 1e-5;
      Vector3 localCenter = default, localHalf = default; double localRound = 0;
      if (collider is BoxCollider box) {
        localCenter = box.center; localHalf = box.size * .5f;
        if (!Finite(localCenter) || !Nonnegative(localHalf)) return false;
        if (!rotationOnly) return ConservativeEnvelope(matrix, new Bounds(localCenter, localHalf * 2f), out part);
        localHalf = Vector3.Scale(localHalf, lossy);
      } else if (collider is SphereCollider sphere) {
        if (!Finite(sphere.center) || !Finite(sphere.radius) || sphere.radius < 0 || !rotationOnly) return false;
        // A sphere becomes a zero-size box rounded by radius times the largest scale, which covers
        // non-uniform scaling.
        localCenter = sphere.center; localHalf = Vector3.zero; localRound = sphere.radius * Mathf.Max(lossy.x, Mathf.Max(lossy.y, lossy.z));
      } else if (collider is CapsuleCollider capsule) {
        if (!Finite(capsule.center) || !Finite(capsule.radius) || !Finite(capsule.height) || capsule.radius < 0 || capsule.height < 0 || capsule.direction < 0 || capsule.direction > 2 || !rotationOnly) return false;
        localCenter = capsule.center; localHalf = Vector3.zero; int axis = capsule.direction;
        // The capsule's rounding uses the larger of the two scales across its axis.
        localRound = capsule.radius * Mathf.Max(lossy[(axis + 1) % 3], lossy[(axis + 2) % 3]);
        // For example, height 2, radius 0.5 and unit scale give round 0.5 and a half length of 0.5
        // along the axis. This is clamped at 0 when the caps overlap.
        localHalf[axis] = (float)Math.Max(0, capsule.height * lossy[axis] * .5 - localRound);
      } else if (collider is MeshCollider mesh && mesh.sharedMesh != null) {
        VoxelPlay4MeshGeometry captured = null;
        // With a stamp, every mesh collider must yield a paid recipe linked to the current
        // collider slot, whether or not it ends up as a box.
        if (stamp != null && (!VoxelPlay4MeshGeometry.TryCapturePaid(mesh, root, rootScale, storage, out captured, true) || !stamp.RecordMesh(captured))) return false;
        if (storage != null && mesh.sharedMesh.subMeshCount > 256) return false;
        // A convex mesh becomes an exact box only without shear and only if it really is a box.
        bool convex = rotationOnly && mesh.convex && TryConvexBox(mesh.sharedMesh, out localCenter, out localHalf, storage);
        if (convex) {
          localHalf = Vector3.Scale(localHalf, lossy);
          float small = Mathf.Min(localHalf.x, Mathf.Min(localHalf.y, localHalf.z)), large = Mathf.Max(localHalf.x, Mathf.Max(localHalf.y, localHalf.z));
          if (large > 0 && small < large * 0.1f) convex = false; // A flat collider has no exact stable overlap after rotation.
        }
        if (!convex) {
          VoxelPlay4MeshGeometry recipe = captured;
          // A recipe already captured for the stamp is reused. Otherwise a paid or unpaid capture
          // is tried, and failure falls back to the mesh's own bounds.
          bool exactMesh = captured != null || (storage == null ? VoxelPlay4MeshGeometry.TryCapture(mesh, root, rootScale, out recipe) : VoxelPlay4MeshGeometry.TryCapturePaid(mesh, root, rootScale, storage, out recipe, false));
          Bounds source = exactMesh ? recipe.SourceBounds : mesh.sharedMesh.bounds;
          // The same convex padding as the swept envelope, since a convex collider can extend
          // beyond the raw mesh bounds.
          if (mesh.convex) source.Expand(2f * (SweepPad * source.size.magnitude + 1e-5f));
          bool ok = rotationOnly ? Envelope(matrix, source, out part) : ConservativeEnvelope(matrix, source, out part);
          // The recipe is attached only to a non-exact part, so TrySweep can hand it to a mesh
          // session.
          if (ok && exactMesh) part = new Part(part.Center, part.Half, part.X, part.Y, part.Z, part.Round, false, recipe);
          return ok;
        }
      } else return false;
      // Only the center is transformed. The half extents are already scaled, and the normalized
      // columns become the part's axes.
      localCenter = matrix.MultiplyPoint3x4(localCenter);
      if (!Finite(localCenter) || !Finite(localHalf) || double.IsNaN(localRound) || double.IsInfinity(localRound)) return false;
      part = new Part(localCenter, localHalf, x, y, z, localRound, true);
      return true;
    }

    /// <summary>
    /// Accepts a readable mesh only if its vertices sit exactly on the eight corners of their
    /// bounding box, and its triangles tile the six faces with two triangles each.
    /// </summary>
    private static bool TryConvexBox(Mesh mesh, out Vector3 center, out Vector3 half, NativeStorageBudget.GrowingReservation storage = null) {
      center = half = default;
      // 8 to 256 vertices. The vertex array copy is charged at 12 bytes each.
      if (!mesh.isReadable || mesh.vertexCount < 8 || mesh.vertexCount > 256) return false;
      if (storage != null) {
        if (mesh.subMeshCount > 256) return false;
        storage.Add(checked(40L + (12L * mesh.vertexCount)));
      }
      Vector3[] vertices = mesh.vertices;
      Vector3 lower = Vector3.one * float.PositiveInfinity, upper = -lower;
      foreach (Vector3 vertex in vertices) { if (!Finite(vertex)) return false; lower = Vector3.Min(lower, vertex); upper = Vector3.Max(upper, vertex); }
      Vector3 extent = upper - lower; float small = Mathf.Min(extent.x, Mathf.Min(extent.y, extent.z));
      // Conservatively require an actual volume and eight distinct corners before accepting a ConvexMesh.
      if (small < 1e-4f || small < extent.magnitude * 1e-4f) return false;
      // Corner identity is the unique coordinate-extreme triple; extra, missing, inward, and off-face vertices all fail the exact checks below.
      storage?.Add(checked(40L + (4L * vertices.Length)));
      // Each vertex gets a 3-bit corner code, with one bit per axis set for the upper side. For
      // example, (lower.x, upper.y, lower.z) gives 0b010 = 2.
      int[] signature = new int[vertices.Length];
      for (int i = 0; i < vertices.Length; i++) {
        int bits = 0;
        for (int axis = 0; axis < 3; axis++) {
          if (vertices[i][axis] == upper[axis]) bits |= 1 << axis;
          else if (vertices[i][axis] != lower[axis]) return false;
        }
        signature[i] = bits;
      }
      int valid = 0; long index = 0;
      storage?.Add(128);
      int[] counts = new int[6], opposite = new int[6];
      for (int submesh = 0; submesh < mesh.subMeshCount; submesh++) {
        index += mesh.GetIndexCount(submesh);
        // The running index total may never pass 36, which is 12 triangles.
        if (index > 36 || mesh.GetTopology(submesh) != MeshTopology.Triangles) return false;
        storage?.Add(checked(40L + (4L * unchecked((long)mesh.GetIndexCount(submesh)))));
        int[] faceIndices = mesh.GetIndices(submesh);
        if (faceIndices.Length % 3 != 0) return false;
        for (int i = 0; i < faceIndices.Length; i += 3) {
          // Corner codes of the triangle. Two equal codes mean a degenerate triangle.
          int a = signature[faceIndices[i]], b = signature[faceIndices[i + 1]], c = signature[faceIndices[i + 2]];
          if (a == b || b == c || a == c) return false;
          // These are the axis bits the three corners share, either all on the upper side or all
          // on the lower side. Exactly one shared bit means the triangle lies on a single face.
          int common = (a & b & c) | ((~(a | b | c)) & 7);
          if (common == 0 || (common & (common - 1)) != 0) return false;
          // The face id is axis times 2 plus side, giving 0 to 5. For example, corners 2, 3 and 6
          // share bit 2, which gives axis 1, upper side, face 3, with missing corner 7.
          int axis = common == 1 ? 0 : common == 2 ? 1 : 2, expectedBit = (axis << 1) | (a >> axis & 1), oppositeBit = -1;
          // This finds the face's fourth corner, the one the triangle leaves out.
          for (int candidate = 0; candidate < 8; candidate++) if ((candidate & common) == (a & common) && candidate != a && candidate != b && candidate != c) oppositeBit = candidate;
          if (++counts[expectedBit] > 2) return false;
          if (counts[expectedBit] == 1) opposite[expectedBit] = oppositeBit;
          else {
            // The two triangles of a face must leave out diagonal corners (codes differing in two
            // bits). Otherwise they overlap rather than cover the face.
            int difference = oppositeBit ^ opposite[expectedBit];
            if (difference == 0 || (difference & (difference - 1)) == 0) return false;
          }
          valid |= (1 << a) | (1 << b) | (1 << c);
        }
      }
      // All eight corners must be used and exactly 36 indices seen.
      if (valid != 255 || index != 36) return false;
      foreach (int count in counts) if (count != 2) return false;
      center = (lower + upper) * .5f; half = extent * .5f;
      return true;
    }

    /// <summary>
    /// Transforms all eight corners and returns their axis-aligned bounds in the output space. The
    /// result is world-aligned and non-exact.
    /// </summary>
    private static bool Envelope(Matrix4x4 matrix, Bounds bounds, out Part part) {
      part = default;
      if (!Finite(bounds.center) || !Nonnegative(bounds.extents)) return false;
      Vector3 minimum = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity), maximum = -minimum;
      for (int i = 0; i < 8; i++) {
        Vector3 local = bounds.center + Vector3.Scale(bounds.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
        Vector3 world = matrix.MultiplyPoint3x4(local);
        if (!Finite(world)) return false;
        minimum = Vector3.Min(minimum, world); maximum = Vector3.Max(maximum, world);
      }
      // A world-aligned box with no rounding, marked non-exact, so it can only make TrySweep
      // report uncertainty.
      part = new Part((minimum + maximum) * .5f, (maximum - minimum) * .5f, Vector3.right, Vector3.up, Vector3.forward, 0, false);
      return true;
    }

    /// <summary>
    /// Bounds the transformed box with a cube around the transformed origin. The half size is
    /// (|center| + |extents|) times the Frobenius norm of the linear part, which covers any shear
    /// or scale.
    /// </summary>
    private static bool ConservativeEnvelope(Matrix4x4 matrix, Bounds bounds, out Part part) {
      part = default;
      if (!Finite(bounds.center) || !Nonnegative(bounds.extents)) return false;
      // Root of the summed squared column lengths, which is never less than the largest stretch
      // the matrix applies.
      float largest = Mathf.Sqrt(((Vector3)matrix.GetColumn(0)).sqrMagnitude + ((Vector3)matrix.GetColumn(1)).sqrMagnitude + ((Vector3)matrix.GetColumn(2)).sqrMagnitude);
      // Every local point p has |p| ≤ |center| + |extents|, so |M·p| stays within this radius of
      // the transformed origin.
      float round = (bounds.center.magnitude + bounds.extents.magnitude) * largest;
      Vector3 center = matrix.MultiplyPoint3x4(Vector3.zero);
      if (!Finite(round) || !Finite(center)) return false;
      part = new Part(center, Vector3.one * round, Vector3.right, Vector3.up, Vector3.forward, 0, false);
      return true;
    }
    /// <summary>
    /// A box centered at Center, spanning ±Half along the axes X, Y, Z and inflated by Round. Exact
    /// parts decide hits; the others can only trigger rejection.
    /// </summary>
    private readonly struct Part {
      public readonly Vector3 Center, Half, X, Y, Z; public readonly double Round; public readonly bool Exact;
      public readonly VoxelPlay4MeshGeometry Mesh;
      public Part(Vector3 center, Vector3 half, Vector3 x, Vector3 y, Vector3 z, double round, bool exact, VoxelPlay4MeshGeometry mesh = null) { Center = center; Half = half; X = x; Y = y; Z = z; Round = round; Exact = exact; Mesh = mesh; }
      /// <summary>
      /// Expresses a point in the part's axes, relative to its center, so the box test becomes
      /// axis-aligned.
      /// </summary>
      public AbilityVector Project(Vector3 point) {
        Vector3 d = point - Center;
        return new AbilityVector(Vector3.Dot(d, X), Vector3.Dot(d, Y), Vector3.Dot(d, Z));
      }
    }

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    private static bool Finite(Vector3 value) => Finite(value.x) && Finite(value.y) && Finite(value.z);
    private static bool Nonnegative(Vector3 value) => Finite(value) && value.x >= 0 && value.y >= 0 && value.z >= 0;
    /// <summary>
    /// Query coordinates must be finite and within ±32768 on each axis.
    /// </summary>
    private static bool Position(AbilityVector p) => p.IsFinite && Math.Abs(p.X) < 32768 && Math.Abs(p.Y) < 32768 && Math.Abs(p.Z) < 32768;
    /// <summary>
    /// The difference is taken in double before narrowing, so float precision applies only to the
    /// small offset from the cell.
    /// </summary>
    private static Vector3 Relative(AbilityVector p, AbilityVector center) => new Vector3((float)(p.X - center.X), (float)(p.Y - center.Y), (float)(p.Z - center.Z));
  }
}
