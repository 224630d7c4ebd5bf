/*
 * Builds a deterministic JSON snapshot of generated Unity model hierarchies so that two captures
 * can be compared. CaptureJson requires a MeshCollider on every node, while CaptureStaticMeshJson
 * makes it optional. Both validate and copy the inputs, sort them by key, then walk each model's
 * transform tree depth-first, recording transforms, floats as hex bit patterns, SHA-256 hashes of
 * mesh geometry and asset identities from a caller-supplied resolver. One MetadataBudget per
 * capture is charged for every string, node, material slot and property as data is gathered, so
 * oversized input fails early. The finished JSON is then checked against the same 4 MiB bound, and
 * any broken rule raises InvalidDataException instead of returning partial JSON.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Rendering;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Holds no static mutable state; each capture call builds its own budget, sorted copy and node
    /// lists.
    /// </summary>
    public static class IxdeZaGenerationModelReferences
    {
        /// <summary>
        /// Upper bound on inputs per capture, checked before any budget work or resolver call.
        /// </summary>
        private const int MaxInputs = 32;
        /// <summary>
        /// Caps the nodes recorded per model hierarchy; the same value also caps declared shader
        /// properties per material and submeshes per mesh.
        /// </summary>
        private const int MaxNodesPerModel = 128;
        /// <summary>
        /// Checked in HashMesh against mesh.vertexCount before the vertex array is read.
        /// </summary>
        private const int MaxVerticesPerMesh = 100000;
        /// <summary>
        /// Cap on the sum of index counts across all submeshes of one mesh, checked before any
        /// index array is fetched.
        /// </summary>
        private const int MaxIndicesPerMesh = 300000;
        /// <summary>
        /// 4 MiB, i.e. 4,194,304 bytes; applies both to the running metadata estimate and to the
        /// final UTF-8 JSON.
        /// </summary>
        private const int MaximumSnapshotBytes = 4 * 1024 * 1024;
        /// <summary>
        /// Written into every full-collider snapshot so a reader can tell it apart from the
        /// static-mesh format, which carries a different scope string.
        /// </summary>
        private const string SnapshotScope =
            "model-transform-mesh-collider-reference-diagnostic";

        /// <summary>
        /// Caller-filled description of one generated model; only model is walked, while
        /// sourceModel contributes just its resolved identity.
        /// </summary>
        public sealed class Input
        {
            /// <summary>
            /// Sort key and uniqueness key for the capture; compared ordinally and must be
            /// non-empty.
            /// </summary>
            public string key;
            public string sourceKey;
            public string recipe;
            /// <summary>
            /// Recorded as its float bit pattern; NaN or infinity is rejected.
            /// </summary>
            public float yawDegrees;
            /// <summary>
            /// Only resolved to an identity; its hierarchy is never walked.
            /// </summary>
            public GameObject sourceModel;
            /// <summary>
            /// Hierarchy that is walked, hashed and recorded node by node.
            /// </summary>
            public GameObject model;
        }

        /// <summary>
        /// Root object serialized by CaptureJson; schemaVersion and scope come from their
        /// initializers and identify the format.
        /// </summary>
        [Serializable]
        private sealed class Snapshot
        {
            public int schemaVersion = 3;
            public string scope = SnapshotScope;
            public string pack;
            public string presetKey;
            /// <summary>
            /// Ordered by key with ordinal comparison, not in the caller's order.
            /// </summary>
            public InputSnapshot[] inputs;
        }

        [Serializable]
        private sealed class InputSnapshot
        {
            public string key;
            public string sourceKey;
            public string recipe;
            /// <summary>
            /// Eight lowercase hex digits of the float's IEEE bits, produced by FloatBits.
            /// </summary>
            public string yawDegreesBits;
            /// <summary>
            /// The string the resolver returned for the source model.
            /// </summary>
            public string sourceModelIdentity;
            /// <summary>
            /// Depth-first pre-order list of the hierarchy, root first.
            /// </summary>
            public NodeSnapshot[] nodes;
        }

        [Serializable]
        private sealed class NodeSnapshot
        {
            /// <summary>
            /// Child-index path such as root/0/2, so renaming objects does not change it but
            /// reordering siblings does.
            /// </summary>
            public string path;
            public bool activeSelf;
            public int layer;
            /// <summary>
            /// Three bit strings for x, y, z; the rotation array holds four for x, y, z, w.
            /// </summary>
            public string[] localPositionBits;
            public string[] localRotationBits;
            public string[] localScaleBits;
            /// <summary>
            /// Resolver identity of the MeshFilter's shared mesh.
            /// </summary>
            public string meshIdentity;
            /// <summary>
            /// SHA-256 hex of vertex positions, submesh topologies and indices as laid out by
            /// HashMesh.
            /// </summary>
            public string meshGeometrySha256;
            /// <summary>
            /// SHA-256 of UV channel 0 as reported by IxdeZaStaticModelAssets.CaptureUvChannel.
            /// </summary>
            public string meshUv0Sha256;
            public bool rendererEnabled;
            /// <summary>
            /// Parallel to materialSlots; entries stay null where the renderer slot holds no
            /// material.
            /// </summary>
            public string[] materialIdentities;
            public MaterialSlotSnapshot[] materialSlots;
            public bool colliderEnabled;
            public bool colliderIsTrigger;
            public bool colliderConvex;
            /// <summary>
            /// MeshColliderCookingOptions flags stored as their integer value.
            /// </summary>
            public int colliderCookingOptions;
            public string colliderContactOffsetBits;
            public string colliderMeshIdentity;
            /// <summary>
            /// Null when the collider has no physics material.
            /// </summary>
            public string colliderMaterialIdentity;
        }

        /// <summary>
        /// Static-mesh counterpart of Snapshot, distinguished by its own scope string.
        /// </summary>
        [Serializable]
        private sealed class StaticSnapshot
        {
            public int schemaVersion = 3;
            public string scope = "static-mesh-optional-collider-reference-diagnostic";
            public string pack;
            public string presetKey;
            public StaticInputSnapshot[] inputs;
        }

        [Serializable]
        private sealed class StaticInputSnapshot
        {
            public string key;
            public string sourceKey;
            public string recipe;
            public string yawDegreesBits;
            public string sourceModelIdentity;
            public StaticNodeSnapshot[] nodes;
        }

        [Serializable]
        private sealed class StaticNodeSnapshot
        {
            public string path;
            public bool activeSelf;
            public int layer;
            public string[] localPositionBits;
            public string[] localRotationBits;
            public string[] localScaleBits;
            public string meshIdentity;
            public string meshGeometrySha256;
            public string meshUv0Sha256;
            public bool rendererEnabled;
            public string[] materialIdentities;
            public MaterialSlotSnapshot[] materialSlots;
            /// <summary>
            /// Mirrors whether colliderData has an element.
            /// </summary>
            public bool hasCollider;
            /// <summary>
            /// Empty when the node has no MeshCollider, otherwise exactly one element.
            /// </summary>
            public StaticColliderSnapshot[] colliderData;
        }

        [Serializable]
        private sealed class StaticColliderSnapshot
        {
            public bool enabled;
            public bool isTrigger;
            public bool convex;
            public int cookingOptions;
            public string contactOffsetBits;
            public string meshIdentity;
            public string materialIdentity;
        }

        /// <summary>
        /// One renderer material slot; an empty slot keeps present false and an empty property
        /// list, so slot positions stay aligned with the renderer.
        /// </summary>
        [Serializable]
        private sealed class MaterialSlotSnapshot
        {
            public bool present;
            public string materialIdentity;
            public string shaderIdentity;
            public MaterialPropertySnapshot[] properties;
        }

        [Serializable]
        private sealed class MaterialPropertySnapshot
        {
            public string name;
            public string type;
            /// <summary>
            /// Hex bit strings read for the property, each verified finite before it is stored.
            /// </summary>
            public string[] floatBits;
        }

        /// <summary>
        /// Running estimate of the snapshot's serialized size plus counters for material slots and
        /// properties; one instance lives for a single capture call and is threaded through every
        /// node it visits.
        /// </summary>
        private sealed class MetadataBudget
        {
            internal const int MaximumBytes = MaximumSnapshotBytes;
            /// <summary>
            /// Baseline of 512 bytes counted before any content is charged.
            /// </summary>
            private long bytes = 512;
            /// <summary>
            /// Capture-wide total of material slots charged so far, limited to 256.
            /// </summary>
            private int slots;
            /// <summary>
            /// Capture-wide count of charged shader properties, limited to 4096.
            /// </summary>
            private int properties;

            internal void Charge(long count)
            {
                // Comparing against MaximumBytes - bytes instead of adding first means a huge
                // count cannot overflow into a small sum. Example: at bytes 4,194,000 a charge of
                // 305 fails and 304 fits exactly.
                if (count < 0 || count > MaximumBytes - bytes)
                    throw Invalid("Snapshot metadata exceeds the 4 MiB bound.");
                bytes += count;
            }

            internal void String(string value, int maximum = 4096)
            {
                // The length limit counts UTF-16 chars; it defaults to 4096 and is 256 for shader
                // property names and types.
                if (value != null && value.Length > maximum)
                    throw Invalid("Snapshot string exceeds its length bound.");
                // Charges 2 plus 6 bytes per char, or 4 for null; a 10-char key costs 62 bytes and
                // a 4096-char string costs 24,578.
                Charge(value == null ? 4 : 2 + 6L * value.Length);
            }

            internal void InputMetadata(Input input)
            {
                // Flat 512 per input plus its three strings; null strings cost 4 each here because
                // validation has not run yet.
                Charge(512);
                String(input.key);
                String(input.sourceKey);
                String(input.recipe);
            }

            internal void Node(string path)
            {
                // Each node costs a flat 2048 plus its path string, so 128 nodes take at least
                // 262,144 bytes of the budget.
                Charge(2048);
                String(path);
            }

            internal void Slots(int count)
            {
                // At most 16 slots per renderer.
                if (count > 16 || count < 0)
                    throw Invalid("Renderer material slots exceed the per-node limit.");
                // Written as count > 256 - slots so the check itself cannot overflow.
                if (count > 256 - slots)
                    throw Invalid("Capture-wide material slots exceed the limit.");
                slots += count;
                // Example: 3 slots add 128 + 768 = 896 bytes.
                Charge(128L + 256L * count);
            }

            internal void Property(string name, string type)
            {
                // The counter is bumped before the check, so the 4097th property fails before it
                // is stored.
                if (++properties > 4096)
                    throw Invalid("Capture-wide material properties exceed the limit.");
                // Name and type are charged as strings bounded at 256 chars, then a flat 384 for
                // the property.
                String(name, 256);
                String(type, 256);
                Charge(384);
            }
        }

        /// <summary>
        /// Charges pack, presetKey and each non-null input's strings up front; null inputs are
        /// skipped here and rejected by the caller right afterwards.
        /// </summary>
        private static MetadataBudget BeginBudget(
            Input[] inputs,
            string pack,
            string presetKey)
        {
            MetadataBudget budget = new MetadataBudget();
            budget.String(pack);
            budget.String(presetKey);
            foreach (Input input in inputs)
                if (input != null)
                    budget.InputMetadata(input);
            return budget;
        }

        /// <summary>
        /// Wraps the resolver so each identity it returns is length-checked and charged to the
        /// budget, including identities that ResolveRequired later rejects as blank.
        /// </summary>
        private static Func<UnityEngine.Object, string> BoundResolver(
            Func<UnityEngine.Object, string> resolver,
            MetadataBudget budget)
        {
            return delegate (UnityEngine.Object asset)
            {
                string identity = resolver(asset);
                budget.String(identity);
                return identity;
            };
        }

        /// <summary>
        /// Rechecks the real UTF-8 size of the serialized JSON, since the running budget only
        /// estimates it from character counts.
        /// </summary>
        private static string FinishJson(object snapshot)
        {
            string json = JsonUtility.ToJson(snapshot);
            if (System.Text.Encoding.UTF8.GetByteCount(json) > MetadataBudget.MaximumBytes)
                throw Invalid("Serialized snapshot exceeds the 4 MiB bound.");
            return json;
        }

        /// <summary>
        /// Full-collider capture: every node must carry a MeshFilter, MeshRenderer and MeshCollider
        /// sharing one mesh. Inputs are validated, copied, sorted ordinally by key and captured in
        /// that order. Returns the JSON string or throws InvalidDataException at the first rule
        /// broken.
        /// </summary>
        public static string CaptureJson(
            Input[] inputs,
            Func<UnityEngine.Object, string> resolver,
            string pack,
            string presetKey)
        {
            if (inputs == null)
                throw Invalid("Input array is required.");
            if (inputs.Length > MaxInputs)
                throw Invalid("Input count exceeds the snapshot limit.");
            if (resolver == null)
                throw Invalid("Asset identity resolver is required.");
            // Budgeting starts before null entries are rejected; BeginBudget skips them.
            MetadataBudget budget = BeginBudget(
                inputs,
                pack,
                presetKey);
            // From here on, every resolver call, including those inside CaptureModel, charges its
            // result to the budget.
            resolver = BoundResolver(resolver, budget);
            // Sorting a shallow copy leaves the caller's array order unchanged.
            Input[] ordered = (Input[])inputs.Clone();
            // Must come before the sort, because the comparer reads left.key and would throw
            // NullReferenceException on a null entry.
            if (HasNullInput(ordered))
                throw Invalid("Input array contains a null entry.");
            Array.Sort(
                ordered,
                delegate (Input left, Input right)
                {
                    // Ordinal comparison keeps the order independent of the current culture.
                    return StringComparer.Ordinal.Compare(left.key, right.key);
                });
            // Ordinal set, so keys that differ only in case count as distinct.
            HashSet<string> keys = new HashSet<string>(StringComparer.Ordinal);
            InputSnapshot[] snapshots = new InputSnapshot[ordered.Length];
            for (int index = 0; index < ordered.Length; index++)
            {
                Input input = ordered[index];
                // Each input is validated just before it is captured, so an error in a later input
                // surfaces only after earlier models were already walked.
                if (string.IsNullOrEmpty(input.key))
                    throw Invalid("Input key is required.");
                if (string.IsNullOrEmpty(input.sourceKey))
                    throw Invalid("Input source key is required.");
                if (string.IsNullOrEmpty(input.recipe))
                    throw Invalid("Input recipe is required.");
                if (!keys.Add(input.key))
                    throw Invalid("Input keys must be unique.");
                // Unity's overloaded == also treats a destroyed GameObject as null here.
                if (input.model == null)
                    throw Invalid("Input model is required.");
                if (input.sourceModel == null)
                    throw Invalid("Input source model is required.");
                // Gives a yaw-specific message; FloatBits would otherwise reject the value with a
                // generic one.
                RequireFinite(input.yawDegrees, "Input yaw");
                snapshots[index] = new InputSnapshot
                {
                    key = input.key,
                    sourceKey = input.sourceKey,
                    recipe = input.recipe,
                    yawDegreesBits = FloatBits(input.yawDegrees),
                    sourceModelIdentity = ResolveRequired(
                        resolver,
                        input.sourceModel,
                        "Source model"),
                    nodes = CaptureModel(input.model, resolver, budget)
                };
            }
            // pack and presetKey may be null; they were only length-charged, never required.
            return FinishJson(new Snapshot
            {
                pack = pack,
                presetKey = presetKey,
                inputs = snapshots
            });
        }

        /// <summary>
        /// Static-mesh capture: same input rules and ordering as CaptureJson, but a node's
        /// MeshCollider is optional and is stored as a zero- or one-element array.
        /// </summary>
        public static string CaptureStaticMeshJson(
            Input[] inputs,
            Func<UnityEngine.Object, string> resolver,
            string pack,
            string presetKey)
        {
            if (inputs == null)
                throw Invalid("Input array is required.");
            if (inputs.Length > MaxInputs)
                throw Invalid("Input count exceeds the snapshot limit.");
            if (resolver == null)
                throw Invalid("Asset identity resolver is required.");
            MetadataBudget budget = BeginBudget(
                inputs,
                pack,
                presetKey);
            resolver = BoundResolver(resolver, budget);
            // As in CaptureJson, the shallow copy is null-checked before sorting because the
            // comparer dereferences each entry.
            Input[] ordered = (Input[])inputs.Clone();
            if (HasNullInput(ordered))
                throw Invalid("Input array contains a null entry.");
            Array.Sort(
                ordered,
                delegate (Input left, Input right)
                {
                    return StringComparer.Ordinal.Compare(left.key, right.key);
                });
            HashSet<string> keys = new HashSet<string>(StringComparer.Ordinal);
            StaticInputSnapshot[] snapshots =
                new StaticInputSnapshot[ordered.Length];
            // Validation mirrors CaptureJson step for step; keep the two loops in sync when
            // changing either rule set.
            for (int index = 0; index < ordered.Length; index++)
            {
                Input input = ordered[index];
                if (string.IsNullOrEmpty(input.key))
                    throw Invalid("Input key is required.");
                if (string.IsNullOrEmpty(input.sourceKey))
                    throw Invalid("Input source key is required.");
                if (string.IsNullOrEmpty(input.recipe))
                    throw Invalid("Input recipe is required.");
                if (!keys.Add(input.key))
                    throw Invalid("Input keys must be unique.");
                if (input.model == null)
                    throw Invalid("Input model is required.");
                if (input.sourceModel == null)
                    throw Invalid("Input source model is required.");
                RequireFinite(input.yawDegrees, "Input yaw");
                snapshots[index] = new StaticInputSnapshot
                {
                    key = input.key,
                    sourceKey = input.sourceKey,
                    recipe = input.recipe,
                    yawDegreesBits = FloatBits(input.yawDegrees),
                    sourceModelIdentity = ResolveRequired(
                        resolver,
                        input.sourceModel,
                        "Source model"),
                    nodes = CaptureStaticModel(input.model, resolver, budget)
                };
            }
            // Serialized with the static scope string from StaticSnapshot's initializer.
            return FinishJson(new StaticSnapshot
            {
                pack = pack,
                presetKey = presetKey,
                inputs = snapshots
            });
        }

        /// <summary>
        /// Starts the walk at the root with path root; the list fills in depth-first pre-order.
        /// </summary>
        private static NodeSnapshot[] CaptureModel(
            GameObject model,
            Func<UnityEngine.Object, string> resolver,
            MetadataBudget budget)
        {
            List<NodeSnapshot> nodes = new List<NodeSnapshot>();
            CaptureNode(model.transform, "root", resolver, nodes, budget);
            return nodes.ToArray();
        }

        /// <summary>
        /// Static counterpart of CaptureModel, walking with CaptureStaticNode.
        /// </summary>
        private static StaticNodeSnapshot[] CaptureStaticModel(
            GameObject model,
            Func<UnityEngine.Object, string> resolver,
            MetadataBudget budget)
        {
            List<StaticNodeSnapshot> nodes = new List<StaticNodeSnapshot>();
            CaptureStaticNode(
                model.transform,
                "root",
                resolver,
                nodes,
                budget);
            return nodes.ToArray();
        }

        /// <summary>
        /// Records one static node, then recurses into its children. The node limit and budget are
        /// charged before any component is inspected, so an oversized hierarchy fails before its
        /// meshes are hashed.
        /// </summary>
        private static void CaptureStaticNode(
            Transform transform,
            string path,
            Func<UnityEngine.Object, string> resolver,
            List<StaticNodeSnapshot> nodes,
            MetadataBudget budget)
        {
            // Checked before adding, so at most 128 nodes are accepted and the 129th call throws.
            if (nodes.Count >= MaxNodesPerModel)
                throw Invalid("Model hierarchy exceeds the node limit.");
            budget.Node(path);
            GameObject gameObject = transform.gameObject;
            MeshFilter filter = null;
            MeshRenderer renderer = null;
            MeshCollider collider = null;
            // Exact type equality means subclasses of these components count as unsupported, and a
            // second instance of any accepted type falls into the final else.
            foreach (Component component in gameObject.GetComponents<Component>())
            {
                // GetComponents returns a null entry for a component whose script cannot be
                // loaded.
                if (component == null)
                    throw Invalid("Model hierarchy contains a missing component.");
                Type type = component.GetType();
                if (type == typeof(Transform))
                    continue;
                if (type == typeof(MeshFilter) && filter == null)
                    filter = (MeshFilter)component;
                else if (type == typeof(MeshRenderer) && renderer == null)
                    renderer = (MeshRenderer)component;
                else if (type == typeof(MeshCollider) && collider == null)
                    collider = (MeshCollider)component;
                else
                    throw Invalid("Model hierarchy contains an unsupported or duplicate component.");
            }
            // The collider stays optional here; only the filter and renderer are required.
            if (filter == null || renderer == null)
                throw Invalid(
                    "Every static mesh node must contain exactly a Transform, MeshFilter, and MeshRenderer.");
            Mesh mesh = filter.sharedMesh;
            // Resolving first means a null mesh is reported as "MeshFilter mesh is missing."
            // rather than by HashMesh.
            string meshIdentity = ResolveRequired(resolver, mesh, "MeshFilter mesh");
            string meshGeometryHash = HashMesh(mesh);
            string meshUv0Hash = IxdeZaStaticModelAssets.CaptureUvChannel(
                mesh,
                0).Sha256;
            Material[] materials = renderer.sharedMaterials;
            if (materials == null)
                throw Invalid("Renderer material array is unavailable.");
            string[] materialIdentities;
            // Also charges the slot and property budget and fills materialIdentities through the
            // out parameter.
            MaterialSlotSnapshot[] materialSlots = CaptureMaterialSlots(
                materials,
                resolver,
                budget,
                out materialIdentities);
            // Stays empty for nodes without a MeshCollider.
            StaticColliderSnapshot[] colliderData = new StaticColliderSnapshot[0];
            if (collider != null)
            {
                Mesh colliderMesh = collider.sharedMesh;
                // Object comparison first: the collider must reference the very Mesh instance used
                // for rendering, not merely an equal one.
                if (colliderMesh != mesh)
                    throw Invalid(
                        "MeshFilter and MeshCollider must share the same Unity mesh object.");
                string colliderMeshIdentity = ResolveRequired(
                    resolver,
                    colliderMesh,
                    "MeshCollider mesh");
                // Both lookups go through the resolver, so this also fails if it returns different
                // strings for the same mesh on two calls.
                if (!string.Equals(
                    meshIdentity,
                    colliderMeshIdentity,
                    StringComparison.Ordinal))
                    throw Invalid(
                        "MeshFilter and MeshCollider must reference the same stable mesh identity.");
                colliderData = new StaticColliderSnapshot[]
                {
                    new StaticColliderSnapshot
                    {
                        enabled = collider.enabled,
                        isTrigger = collider.isTrigger,
                        convex = collider.convex,
                        cookingOptions = (int)collider.cookingOptions,
                        contactOffsetBits = FloatBits(collider.contactOffset),
                        meshIdentity = colliderMeshIdentity,
                        materialIdentity = ResolveOptional(
                            resolver,
                            collider.sharedMaterial)
                    }
                };
            }
            // Added before recursing, which yields pre-order: every parent precedes its
            // descendants in the array.
            nodes.Add(new StaticNodeSnapshot
            {
                path = path,
                activeSelf = gameObject.activeSelf,
                layer = gameObject.layer,
                localPositionBits = VectorBits(transform.localPosition),
                localRotationBits = QuaternionBits(transform.localRotation),
                localScaleBits = VectorBits(transform.localScale),
                meshIdentity = meshIdentity,
                meshGeometrySha256 = meshGeometryHash,
                meshUv0Sha256 = meshUv0Hash,
                rendererEnabled = renderer.enabled,
                materialIdentities = materialIdentities,
                materialSlots = materialSlots,
                hasCollider = collider != null,
                colliderData = colliderData
            });
            // Child paths use the sibling index in invariant culture; for example, the third child
            // of root/1 becomes root/1/2.
            for (int childIndex = 0; childIndex < transform.childCount; childIndex++)
                CaptureStaticNode(
                    transform.GetChild(childIndex),
                    path + "/" + childIndex.ToString(CultureInfo.InvariantCulture),
                    resolver,
                    nodes,
                    budget);
        }

        /// <summary>
        /// Full-collider node capture: same walk and component rules as CaptureStaticNode, but the
        /// MeshCollider is mandatory and its fields are flattened into the node.
        /// </summary>
        private static void CaptureNode(
            Transform transform,
            string path,
            Func<UnityEngine.Object, string> resolver,
            List<NodeSnapshot> nodes,
            MetadataBudget budget)
        {
            if (nodes.Count >= MaxNodesPerModel)
                throw Invalid("Model hierarchy exceeds the node limit.");
            budget.Node(path);
            GameObject gameObject = transform.gameObject;
            MeshFilter filter = null;
            MeshRenderer renderer = null;
            MeshCollider collider = null;
            foreach (Component component in gameObject.GetComponents<Component>())
            {
                if (component == null)
                    throw Invalid("Model hierarchy contains a missing component.");
                Type type = component.GetType();
                if (type == typeof(Transform))
                    continue;
                if (type == typeof(MeshFilter) && filter == null)
                    filter = (MeshFilter)component;
                else if (type == typeof(MeshRenderer) && renderer == null)
                    renderer = (MeshRenderer)component;
                else if (type == typeof(MeshCollider) && collider == null)
                    collider = (MeshCollider)component;
                else
                    throw Invalid("Model hierarchy contains an unsupported or duplicate component.");
            }
            // Unlike the static walk, a missing collider is an error on every node, including the
            // root.
            if (filter == null || renderer == null || collider == null)
                throw Invalid(
                    "Every model node must contain exactly a Transform, MeshFilter, MeshRenderer, and MeshCollider.");
            Mesh mesh = filter.sharedMesh;
            string meshIdentity = ResolveRequired(resolver, mesh, "MeshFilter mesh");
            string meshGeometryHash = HashMesh(mesh);
            string meshUv0Hash = IxdeZaStaticModelAssets.CaptureUvChannel(
                mesh,
                0).Sha256;
            Material[] materials = renderer.sharedMaterials;
            if (materials == null)
                throw Invalid("Renderer material array is unavailable.");
            string[] materialIdentities;
            MaterialSlotSnapshot[] materialSlots = CaptureMaterialSlots(
                materials,
                resolver,
                budget,
                out materialIdentities);
            Mesh colliderMesh = collider.sharedMesh;
            if (colliderMesh != mesh)
                throw Invalid("MeshFilter and MeshCollider must share the same Unity mesh object.");
            string colliderMeshIdentity = ResolveRequired(resolver, colliderMesh, "MeshCollider mesh");
            if (!string.Equals(meshIdentity, colliderMeshIdentity, StringComparison.Ordinal))
                throw Invalid("MeshFilter and MeshCollider must reference the same stable mesh identity.");
            nodes.Add(new NodeSnapshot
            {
                path = path,
                activeSelf = gameObject.activeSelf,
                layer = gameObject.layer,
                localPositionBits = VectorBits(transform.localPosition),
                localRotationBits = QuaternionBits(transform.localRotation),
                localScaleBits = VectorBits(transform.localScale),
                meshIdentity = meshIdentity,
                meshGeometrySha256 = meshGeometryHash,
                meshUv0Sha256 = meshUv0Hash,
                rendererEnabled = renderer.enabled,
                materialIdentities = materialIdentities,
                materialSlots = materialSlots,
                colliderEnabled = collider.enabled,
                colliderIsTrigger = collider.isTrigger,
                colliderConvex = collider.convex,
                colliderCookingOptions = (int)collider.cookingOptions,
                colliderContactOffsetBits = FloatBits(collider.contactOffset),
                colliderMeshIdentity = colliderMeshIdentity,
                colliderMaterialIdentity = ResolveOptional(resolver, collider.sharedMaterial)
            });
            // Recursion depth follows hierarchy depth and is bounded by the 128-node limit, since
            // each call adds a node before descending.
            for (int childIndex = 0; childIndex < transform.childCount; childIndex++)
                CaptureNode(transform.GetChild(childIndex), path + "/" +
                    childIndex.ToString(CultureInfo.InvariantCulture), resolver, nodes, budget);
        }

        /// <summary>
        /// Builds one snapshot per renderer slot, in slot order, and returns the matching
        /// identities through identities. Only Float, Range and Color properties are recorded;
        /// texture properties are skipped and any other type fails the capture.
        /// </summary>
        private static MaterialSlotSnapshot[] CaptureMaterialSlots(
            Material[] materials,
            Func<UnityEngine.Object, string> resolver,
            MetadataBudget budget,
            out string[] identities)
        {
            // Charged before any material is read, so more than 16 slots fail immediately.
            budget.Slots(materials.Length);
            identities = new string[materials.Length];
            MaterialSlotSnapshot[] snapshots = new MaterialSlotSnapshot[materials.Length];
            for (int index = 0; index < materials.Length; index++)
            {
                Material material = materials[index];
                // Empty slot: its identity stays null and nothing is resolved for it.
                if (material == null)
                {
                    snapshots[index] = new MaterialSlotSnapshot
                    {
                        present = false,
                        properties = Array.Empty<MaterialPropertySnapshot>()
                    };
                    continue;
                }
                string materialIdentity = ResolveRequired(
                    resolver,
                    material,
                    "Renderer material");
                budget.String(materialIdentity);
                identities[index] = materialIdentity;
                Shader shader = material.shader;
                string shaderIdentity = ResolveRequired(resolver, shader, "Material shader");
                // The declared property count is capped at 128 through MaxNodesPerModel.
                int propertyCount = shader.GetPropertyCount();
                if (propertyCount < 0 || propertyCount > MaxNodesPerModel)
                    throw Invalid("Declared shader properties exceed the limit.");
                List<MaterialPropertySnapshot> properties =
                    new List<MaterialPropertySnapshot>();
                HashSet<string> propertyNames = new HashSet<string>(
                    StringComparer.Ordinal);
                for (int propertyIndex = 0; propertyIndex < propertyCount; propertyIndex++)
                {
                    string propertyName = shader.GetPropertyName(propertyIndex);
                    // Names must be non-empty, at most 256 chars and unique within this shader.
                    if (string.IsNullOrEmpty(propertyName) ||
                        propertyName.Length > 256 ||
                        !propertyNames.Add(propertyName))
                        throw Invalid("Shader property name is empty, duplicated or exceeds its length bound.");
                    ShaderPropertyType propertyType =
                        shader.GetPropertyType(propertyIndex);
                    // Textures are skipped after the name check, so their names still count toward
                    // uniqueness but are never charged to the property budget.
                    if (propertyType == ShaderPropertyType.Texture)
                        continue;
                    // Any other declared type, such as Vector, aborts the capture.
                    if (propertyType != ShaderPropertyType.Float &&
                        propertyType != ShaderPropertyType.Range &&
                        propertyType != ShaderPropertyType.Color)
                        throw Invalid(
                            "Declared nontexture shader property type is outside the scalar/color profile.");
                    // The enum name, such as Float or Color, is stored and also passed to the
                    // reader.
                    string propertyTypeName = propertyType.ToString();
                    budget.Property(propertyName, propertyTypeName);
                    string[] floatBits =
                        IxdeZaStaticModelAssets.ReadScalarOrColorMaterialBits(
                            material,
                            propertyName,
                            propertyTypeName);
                    // Values arrive as hex strings; each is parsed back to uint so its exponent
                    // bits can be checked.
                    foreach (string value in floatBits)
                    {
                        uint bits = uint.Parse(
                            value,
                            NumberStyles.AllowHexSpecifier | NumberStyles.AllowLeadingWhite |
                            NumberStyles.AllowTrailingWhite,
                            CultureInfo.InvariantCulture);
                        // All eight exponent bits set means NaN or infinity; for example 7f800000
                        // (+infinity) fails, while 3f800000 (1.0) passes.
                        if ((bits & 0x7f800000U) == 0x7f800000U)
                            throw Invalid("Material scalar/color values must be finite.");
                    }
                    properties.Add(new MaterialPropertySnapshot
                    {
                        name = propertyName,
                        type = propertyTypeName,
                        floatBits = floatBits
                    });
                }
                // Sorted by name so the declaration order in the shader does not affect the JSON.
                properties.Sort(delegate (
                    MaterialPropertySnapshot left,
                    MaterialPropertySnapshot right)
                    {
                        return StringComparer.Ordinal.Compare(left.name, right.name);
                    });
                snapshots[index] = new MaterialSlotSnapshot
                {
                    present = true,
                    materialIdentity = materialIdentity,
                    shaderIdentity = shaderIdentity,
                    properties = properties.ToArray()
                };
            }
            return snapshots;
        }

        /// <summary>
        /// Hashes a little-endian byte stream of the mesh: vertex count, each vertex's x, y, z
        /// bits, submesh count, then for each submesh its topology, index count and indices.
        /// Normals, UVs and other vertex attributes are not included. Returns 64 lowercase hex
        /// characters.
        /// </summary>
        private static string HashMesh(Mesh mesh)
        {
            if (mesh == null)
                throw Invalid("Model mesh is missing.");
            // Vertices and indices can only be read from CPU-readable meshes.
            if (!mesh.isReadable)
                throw Invalid("Non-readable meshes are not supported.");
            // Meshes with blend shapes are rejected outright, and blend shape data never enters
            // the hash.
            if (mesh.blendShapeCount != 0)
                throw Invalid("Meshes with blend shapes are not supported.");
            int vertexCount = mesh.vertexCount;
            if (vertexCount > MaxVerticesPerMesh)
                throw Invalid("Mesh vertex count exceeds the snapshot limit.");
            Vector3[] vertices = mesh.vertices;
            // Fails if the vertex array disagrees with the count that was limit-checked.
            if (vertices == null || vertices.Length != vertexCount)
                throw Invalid("Mesh vertex data is unavailable.");
            using (MemoryStream stream = new MemoryStream())
            {
                WriteInt32LittleEndian(stream, vertices.Length);
                foreach (Vector3 vertex in vertices)
                {
                    RequireFinite(vertex.x, "Mesh vertex");
                    RequireFinite(vertex.y, "Mesh vertex");
                    RequireFinite(vertex.z, "Mesh vertex");
                    // Raw bit patterns are hashed, so 0 and -0 produce different digests.
                    WriteInt32LittleEndian(stream, FloatToIntBits(vertex.x));
                    WriteInt32LittleEndian(stream, FloatToIntBits(vertex.y));
                    WriteInt32LittleEndian(stream, FloatToIntBits(vertex.z));
                }
                int submeshCount = mesh.subMeshCount;
                if (submeshCount > MaxNodesPerModel)
                    throw Invalid("Mesh submesh count exceeds the snapshot limit.");
                // Totalled in a long before any index array is fetched, so an oversized mesh fails
                // without allocating its indices.
                long totalIndices = 0;
                for (int submesh = 0; submesh < submeshCount; submesh++)
                {
                    totalIndices += mesh.GetIndexCount(submesh);
                    if (totalIndices > MaxIndicesPerMesh)
                        throw Invalid("Mesh index count exceeds the snapshot limit.");
                }
                // The submesh count is written only after the total index check has passed.
                WriteInt32LittleEndian(stream, submeshCount);
                for (int submesh = 0; submesh < submeshCount; submesh++)
                {
                    int[] indices = mesh.GetIndices(submesh);
                    // Rechecks each array against the count used for the limit.
                    if (indices.Length != mesh.GetIndexCount(submesh))
                        throw Invalid("Mesh index data changed during capture.");
                    // Topology is part of the hash, so the same indices drawn as lines and as
                    // triangles hash differently.
                    WriteInt32LittleEndian(stream, (int)mesh.GetTopology(submesh));
                    WriteInt32LittleEndian(stream, indices.Length);
                    for (int index = 0; index < indices.Length; index++)
                        WriteInt32LittleEndian(stream, indices[index]);
                }
                using (SHA256 hash = SHA256.Create())
                {
                    // The whole buffer is materialized at once; at the vertex and index limits it
                    // holds roughly 2.4 MB.
                    byte[] bytes = hash.ComputeHash(stream.ToArray());
                    // Each byte becomes two lowercase hex digits, high nibble first; 0xa5 becomes
                    // a5.
                    char[] hex = new char[bytes.Length * 2];
                    for (int index = 0; index < bytes.Length; index++)
                    {
                        hex[index * 2] = "0123456789abcdef"[bytes[index] >> 4];
                        hex[index * 2 + 1] = "0123456789abcdef"[bytes[index] & 15];
                    }
                    return new string(hex);
                }
            }
        }

        /// <summary>
        /// Returns the resolver's identity. It rejects a null or destroyed asset, and it rejects an
        /// identity that is null, empty, whitespace-only or the literal string null.
        /// </summary>
        private static string ResolveRequired(
            Func<UnityEngine.Object, string> resolver,
            UnityEngine.Object asset,
            string description)
        {
            if (asset == null)
                throw Invalid(description + " is missing.");
            string identity = resolver(asset);
            if (string.IsNullOrWhiteSpace(identity) ||
                string.Equals(identity, "null", StringComparison.Ordinal))
                throw Invalid(description + " has no stable asset identity.");
            return identity;
        }

        /// <summary>
        /// A null asset maps to a null identity instead of an error, but a present asset must still
        /// resolve.
        /// </summary>
        private static string ResolveOptional(
            Func<UnityEngine.Object, string> resolver,
            UnityEngine.Object asset)
        {
            return asset == null
                ? null
                : ResolveRequired(resolver, asset, "Referenced asset");
        }

        private static string[] VectorBits(Vector3 value)
        {
            return new[] { FloatBits(value.x), FloatBits(value.y), FloatBits(value.z) };
        }

        private static string[] QuaternionBits(Quaternion value)
        {
            return new[]
            {
                FloatBits(value.x), FloatBits(value.y), FloatBits(value.z), FloatBits(value.w)
            };
        }

        /// <summary>
        /// Eight lowercase hex digits of the IEEE bit pattern; for example, 1.0 becomes 3f800000
        /// and -2.0 becomes c0000000.
        /// </summary>
        private static string FloatBits(float value)
        {
            // Every transform component, the yaw and the contact offset pass through here, so any
            // NaN or infinity aborts the capture.
            RequireFinite(value, "Transform or collider value");
            return FloatToIntBits(value).ToString("x8", CultureInfo.InvariantCulture);
        }

        private static int FloatToIntBits(float value)
        {
            // GetBytes and ToInt32 both use machine byte order, so together they return the
            // float's bit pattern unchanged.
            return BitConverter.ToInt32(BitConverter.GetBytes(value), 0);
        }

        private static void WriteInt32LittleEndian(Stream stream, int value)
        {
            // Least significant byte first regardless of machine byte order, keeping the hash the
            // same across platforms.
            stream.WriteByte((byte)value);
            stream.WriteByte((byte)(value >> 8));
            stream.WriteByte((byte)(value >> 16));
            stream.WriteByte((byte)(value >> 24));
        }

        private static void RequireFinite(float value, string description)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
                throw Invalid(description + " must be finite.");
        }

        private static bool HasNullInput(Input[] inputs)
        {
            for (int index = 0; index < inputs.Length; index++)
                if (inputs[index] == null)
                    return true;
            return false;
        }

        /// <summary>
        /// Single place that makes every validation failure an InvalidDataException.
        /// </summary>
        private static InvalidDataException Invalid(string message)
        {
            return new InvalidDataException(message);
        }
    }
}
