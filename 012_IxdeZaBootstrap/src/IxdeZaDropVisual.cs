/*
 * Builds the scene objects that show dropped items in the world and moves them each frame.
 * CreateDropView turns a content handle into a VoxelPlay voxel or item definition through
 * TryResolveVisual, then tries a voxel mesh view, then an item prefab or icon quad, and finally an
 * amber cube. FinalizeDropView then places the view, moves it to the Ignore Raycast layer, turns
 * its colliders into triggers and adds a stack label. Per frame, the caller passes the view's
 * transform and its own grounded, velocity and rest-height values by ref to UpdateDropPhysics, and
 * may call FaceCamera to turn the label toward a camera. Static caches share meshes and materials
 * across all drops until ClearCache empties the voxel part.
 */
using System.Collections.Generic;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.UI;
using UnityEngine;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Keeps no per-drop state: everything a drop needs over time lives in its GameObject or in the
    /// ref values the caller owns, and only the static mesh and material caches are shared.
    /// </summary>
    internal static class IxdeZaDropVisual
    {
        /// <summary>
        /// Keyed by VoxelDefinition reference, so every drop of one voxel type renders the same
        /// Mesh and Material objects, and changing them changes all such drops at once.
        /// </summary>
        private static readonly Dictionary<VoxelDefinition, (Mesh Mesh, Material[] Materials)> _voxelMeshCache = new Dictionary<VoxelDefinition, (Mesh Mesh, Material[] Materials)>();
        /// <summary>
        /// Built on first use by GetOrCreateCubeMesh and then reused by every fallback drop.
        /// </summary>
        private static Mesh _proceduralCubeMesh;
        private static Mesh _proceduralQuadMesh;
        private static Material _proceduralFallbackMaterial;

        /// <summary>
        /// One uniform size for drops: it is passed to voxel generation and set as localScale on
        /// prefab, icon and fallback views.
        /// </summary>
        private const float DropScale = 0.28f;
        /// <summary>
        /// Units per second squared; with the step capped at 0.05 s, one call adds at most -0.75 to
        /// the fall speed, and TerminalVelocity is reached after about 1.33 s of falling.
        /// </summary>
        private const float Gravity = -15f;
        private const float TerminalVelocity = -20f;
        // Small hold so the drop doesn't visibly sink into surfaces.
        private const float RestHeightOffset = 0.18f;
        /// <summary>
        /// Unity's built-in Ignore Raycast layer. Drops are moved onto it and the scene raycast in
        /// UpdateDropPhysics masks it out, so a drop's ground probe never lands on itself or on
        /// another drop.
        /// </summary>
        private const int IgnoreRaycastLayer = 2;

        /// <summary>Wipes the per-voxel mesh cache.</summary>
        internal static void ClearCache()
        {
            // Only the voxel cache is emptied; the cube mesh, quad mesh and fallback material
            // stay, and drops already built keep their references to the old meshes.
            _voxelMeshCache.Clear();
        }

        /// <summary>
        /// Adds a child label named StackQuantity, which UpdateQuantity and FaceCamera look up by
        /// that name. It does not check for an existing label, so UpdateQuantity checks before
        /// calling it; a quantity of 0 or 1 adds nothing.
        /// </summary>
        internal static void AddQuantity(GameObject view, ushort quantity)
        {
            if (view == null || quantity <= 1) return;
            // Copying the parent's layer keeps the label on layer 2 when it is created after
            // FinalizeDropView has relayered the view.
            GameObject textObject = new GameObject("StackQuantity")
            {
                layer = view.layer
            };
            textObject.transform.SetParent(view.transform, false);
            // Local offset, so it scales with the view: under a localScale of 0.28 the label sits
            // about 0.31 world units above the drop's centre.
            textObject.transform.localPosition = Vector3.up * 1.1f;
            TextMesh text = textObject.AddComponent<TextMesh>();
            text.font = IxdeZaUiTheme.LoadBodyFont();
            // A TextMesh draws through its MeshRenderer, which needs the font's material to sample
            // the glyph atlas of the font just assigned.
            textObject.GetComponent<MeshRenderer>().sharedMaterial = text.font.material;
            text.text = "×" + quantity;
            text.fontSize = 48;
            text.characterSize = 0.15f;
            text.anchor = TextAnchor.MiddleCenter;
            text.color = Color.white;
        }

        /// <summary>
        /// Brings the label in line with the current stack size: removes it at 1 or less, rewrites
        /// its text if it exists, and otherwise creates it.
        /// </summary>
        internal static void UpdateQuantity(GameObject view, ushort quantity)
        {
            if (view == null)
            {
                return;
            }

            // Transform.Find with a plain name searches only direct children, which is where
            // AddQuantity puts the label.
            Transform existingLabel = view.transform.Find("StackQuantity");
            if (quantity <= 1)
            {
                if (existingLabel != null)
                {
                    // Object.Destroy takes effect at the end of the frame, so a Find later in the
                    // same frame can still return this label.
                    Object.Destroy(existingLabel.gameObject);
                }

                return;
            }

            if (existingLabel != null)
            {
                TextMesh text = existingLabel.GetComponent<TextMesh>();
                if (text != null)
                {
                    text.text = "×" + quantity;
                }

                return;
            }

            AddQuantity(view, quantity);
        }

        /// <summary>
        /// Turns the stack label toward a camera; a view without a label is left alone.
        /// </summary>
        internal static void FaceCamera(GameObject view, Camera camera)
        {
            if (view == null)
            {
                return;
            }

            Transform quantity = view.transform.Find("StackQuantity");
            if (quantity == null)
            {
                return;
            }

            // A camera that is null or disabled is replaced by Camera.main; if that is also null
            // the label keeps its rotation.
            if (camera == null || !camera.isActiveAndEnabled)
            {
                camera = Camera.main;
            }

            if (camera == null)
            {
                return;
            }

            Vector3 direction = quantity.position - camera.transform.position;
            // Points the label's forward axis from the camera through the label. When the two
            // positions are practically the same (squared distance at most 1e-6), the direction is
            // near zero and LookRotation has nothing to aim at, so the label copies the camera's
            // rotation instead.
            quantity.rotation = direction.sqrMagnitude > 0.000001f
                ? Quaternion.LookRotation(direction, camera.transform.up)
                : camera.transform.rotation;

            Vector3 parentScale = view.transform.lossyScale;
            // An odd number of negative axes in the parent's world scale mirrors everything under
            // it. For example, lossyScale (-0.28, 0.28, 0.28) has a negative product, so
            // parentSign is -1 and a label with x scale 1 is set to -1, which cancels the
            // mirroring; only the sign of x changes, never its size.
            float parentSign = parentScale.x * parentScale.y * parentScale.z < 0f ? -1f : 1f;
            Vector3 labelScale = quantity.localScale;
            if (!Mathf.Approximately(Mathf.Sign(labelScale.x), parentSign))
            {
                quantity.localScale = new Vector3(Mathf.Abs(labelScale.x) * parentSign, labelScale.y, labelScale.z);
            }
        }

        /// <summary>
        /// Always returns a new object, because the fallback cube cannot fail. The item view is
        /// tried when no voxel was resolved and also when voxel generation returned null.
        /// </summary>
        internal static GameObject CreateDropView(
            EntityId dropEntity,
            Vector3 position,
            ContentHandle itemHandle,
            ushort quantity,
            FrozenContentRegistry content,
            IxdeZaPackRuntimeBindings packBindings,
            FrozenItemBlockCatalog itemBlockCatalog,
            VoxelPlayEnvironment environment)
        {
            // The bool result is not needed here, because the two out values already show which
            // definitions were found.
            TryResolveVisual(itemHandle, content, packBindings, itemBlockCatalog, environment, out VoxelDefinition voxelDef, out ItemDefinition itemDef);

            GameObject dropRoot = null;
            if (voxelDef != null)
            {
                dropRoot = CreateVoxelDropView(dropEntity, voxelDef);
            }
            if (dropRoot == null && itemDef != null)
            {
                dropRoot = CreateItemDropView(dropEntity, itemDef);
            }
            if (dropRoot == null)
            {
                dropRoot = CreateFallbackDropView(dropEntity);
            }

            FinalizeDropView(dropRoot, position, quantity);
            return dropRoot;
        }

        /// <summary>Builds a drop view directly from a VoxelDefinition without going through a content registry.</summary>
        internal static GameObject CreateDropView(EntityId dropEntity, Vector3 position, VoxelDefinition voxelDef, ushort quantity = 1)
        {
            GameObject dropRoot = null;
            if (voxelDef != null)
            {
                dropRoot = CreateVoxelDropView(dropEntity, voxelDef);
            }
            if (dropRoot == null)
            {
                dropRoot = CreateFallbackDropView(dropEntity);
            }
            FinalizeDropView(dropRoot, position, quantity);
            return dropRoot;
        }

        /// <summary>Builds a drop view directly from an ItemDefinition.</summary>
        internal static GameObject CreateDropView(EntityId dropEntity, Vector3 position, ItemDefinition itemDef, ushort quantity = 1)
        {
            GameObject dropRoot = null;
            if (itemDef != null)
            {
                dropRoot = CreateItemDropView(dropEntity, itemDef);
            }
            if (dropRoot == null)
            {
                dropRoot = CreateFallbackDropView(dropEntity);
            }
            FinalizeDropView(dropRoot, position, quantity);
            return dropRoot;
        }

        /// <summary>
        /// Returns null when the definition is null, when generation yields no usable mesh, or when
        /// generation throws, so the caller moves on to the next kind of view.
        /// </summary>
        private static GameObject CreateVoxelDropView(EntityId dropEntity, VoxelDefinition voxelDef)
        {
            if (voxelDef == null)
            {
                return null;
            }

            // Fast path: reuse a cached mesh + materials for this voxel type. Each drop
            // gets its own MeshFilter / MeshRenderer pointing at the shared mesh
            // and material array.
            if (_voxelMeshCache.TryGetValue(voxelDef, out var cached)
                && cached.Mesh != null
                && cached.Materials != null)
            {
                // The new object gets its own MeshFilter and MeshRenderer, but the mesh and
                // material array they point at are the shared cached ones.
                GameObject cachedRoot = new GameObject("IxdeZa Drop " + dropEntity.Value, typeof(MeshFilter), typeof(MeshRenderer), typeof(BoxCollider));
                cachedRoot.GetComponent<MeshFilter>().sharedMesh = cached.Mesh;
                cachedRoot.GetComponent<MeshRenderer>().sharedMaterials = cached.Materials;
                return cachedRoot;
            }

            try
            {
                // Builds a temporary prototype through VoxelPlay; only its mesh and materials are
                // kept and the prototype object is destroyed below.
                GameObject generated = VoxelPlayConverter.GenerateVoxelObject(voxelDef, Vector3.zero, Vector3.one * DropScale, true, false, false, null, true);
                if (generated == null)
                {
                    return null;
                }
                MeshFilter generatedFilter = generated.GetComponent<MeshFilter>();
                MeshRenderer generatedRenderer = generated.GetComponent<MeshRenderer>();
                // An incomplete prototype is discarded right away, and nothing is cached for this
                // voxel, so the next drop of the same type tries generation again.
                if (generatedFilter == null || generatedRenderer == null || generatedFilter.sharedMesh == null || generatedRenderer.sharedMaterials == null)
                {
                    Object.Destroy(generated);
                    return null;
                }

                // Voxel cube faces are intentionally non-metallic.
                Material[] materials = generatedRenderer.sharedMaterials;
                // sharedMaterials returns a new array, but the Material objects in it are the real
                // ones, so these changes reach every renderer that uses them. The property names
                // differ between shader families (_Smoothness in URP, _Glossiness in the built-in
                // Standard shader), hence each one is checked before it is set.
                for (int i = 0; i < materials.Length; i++)
                {
                    Material mat = materials[i];
                    if (mat == null)
                    {
                        continue;
                    }
                    if (mat.HasProperty("_Metallic"))
                    {
                        mat.SetFloat("_Metallic", 0f);
                    }
                    if (mat.HasProperty("_Smoothness"))
                    {
                        mat.SetFloat("_Smoothness", 0f);
                    }
                    if (mat.HasProperty("_Glossiness"))
                    {
                        mat.SetFloat("_Glossiness", 0f);
                    }
                }

                // Cache the mesh + materials so the next drop of the same voxel type
                // does not generate again.
                _voxelMeshCache[voxelDef] = (generatedFilter.sharedMesh, materials);

                GameObject root = new GameObject("IxdeZa Drop " + dropEntity.Value, typeof(MeshFilter), typeof(MeshRenderer), typeof(BoxCollider));
                root.GetComponent<MeshFilter>().sharedMesh = _voxelMeshCache[voxelDef].Mesh;
                root.GetComponent<MeshRenderer>().sharedMaterials = _voxelMeshCache[voxelDef].Materials;
                // Destroy the prototype GameObject that was generated - its mesh and
                // materials are already cached.
                Object.Destroy(generated);
                return root;
            }
            catch (System.Exception ex)
            {
                // The exception is logged and swallowed, and the method falls through to return
                // null.
                Debug.LogWarning("[IxdeZaDropVisual] Failed to generate drop mesh for '" + voxelDef.name + "': " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Prefers an instance of the item's prefab, then a flat icon quad, and returns null when
        /// the item has neither.
        /// </summary>
        private static GameObject CreateItemDropView(EntityId dropEntity, ItemDefinition itemDef)
        {
            if (itemDef == null)
            {
                return null;
            }

            if (itemDef.prefab != null)
            {
                GameObject prefab = Object.Instantiate(itemDef.prefab);
                prefab.name = "IxdeZa Drop " + dropEntity.Value;
                // Overrides whatever root scale the prefab had. The prefab keeps its own
                // colliders, and FinalizeDropView adds one only if it has none.
                prefab.transform.localScale = Vector3.one * DropScale;
                return prefab;
            }

            if (itemDef.icon != null)
            {
                GameObject iconRoot = new GameObject("IxdeZa Drop " + dropEntity.Value, typeof(MeshFilter), typeof(MeshRenderer), typeof(BoxCollider));
                iconRoot.GetComponent<MeshFilter>().sharedMesh = GetOrCreateQuadMesh();
                // Each icon drop gets its own new Material from CreateQuadMaterial, while the quad
                // mesh itself is shared.
                iconRoot.GetComponent<MeshRenderer>().sharedMaterial = CreateQuadMaterial(itemDef.icon, itemDef.color);
                iconRoot.transform.localScale = Vector3.one * DropScale;
                BoxCollider collider = iconRoot.GetComponent<BoxCollider>();
                collider.isTrigger = true;
                // A thin box matching the quad: 1 × 1 × 0.1 in local units, which is 0.28 × 0.28 ×
                // 0.028 in the world at DropScale.
                collider.size = new Vector3(1f, 1f, 0.1f);
                return iconRoot;
            }

            return null;
        }

        /// <summary>
        /// Unit cube scaled to DropScale with the shared amber material; nothing here can return
        /// null.
        /// </summary>
        private static GameObject CreateFallbackDropView(EntityId dropEntity)
        {
            GameObject cube = new GameObject("IxdeZa Drop " + dropEntity.Value, typeof(MeshFilter), typeof(MeshRenderer), typeof(BoxCollider));
            cube.GetComponent<MeshFilter>().sharedMesh = GetOrCreateCubeMesh();
            cube.GetComponent<MeshRenderer>().sharedMaterial = GetOrCreateFallbackMaterial();
            cube.transform.localScale = Vector3.one * DropScale;
            BoxCollider fcollider = cube.GetComponent<BoxCollider>();
            fcollider.isTrigger = true;
            fcollider.size = Vector3.one;
            return cube;
        }

        /// <summary>
        /// Order matters here: the layer is set before AddQuantity runs, so the label copies layer
        /// 2 from the view.
        /// </summary>
        private static void FinalizeDropView(GameObject view, Vector3 position, ushort quantity)
        {
            if (view == null)
            {
                return;
            }

            view.transform.position = position;
            // The true argument includes inactive children, so parts of a prefab that become
            // active later are already on the ignored layer.
            foreach (Transform child in view.GetComponentsInChildren<Transform>(true))
            {
                child.gameObject.layer = IgnoreRaycastLayer;
            }

            Collider[] colliders = view.GetComponentsInChildren<Collider>(true);
            if (colliders.Length == 0)
            {
                // Only a prefab view can reach this branch, since the other builders add a
                // BoxCollider. On such a view, scaled to DropScale, this box is 0.28 × 0.28 ≈
                // 0.078 world units per side.
                BoxCollider collider = view.AddComponent<BoxCollider>();
                collider.isTrigger = true;
                collider.size = Vector3.one * DropScale;
            }
            else
            {
                for (int i = 0; i < colliders.Length; i++)
                {
                    // Trigger colliders give no collision response, and the scene raycast below
                    // ignores triggers, so drops neither block movement nor act as ground for each
                    // other.
                    colliders[i].isTrigger = true;
                }
            }

            if (quantity > 1)
            {
                AddQuantity(view, quantity);
            }
        }

        /// <summary>
        /// Advances one drop by one frame. The caller owns isGrounded, velocityY and baseY and must
        /// pass the same variables every frame; spawnTime sets the phase of the idle bob. Ground is
        /// the higher of a VoxelPlay voxel ray and a Unity physics ray, each cast 60 units straight
        /// down from the drop's current position.
        /// </summary>
        internal static void UpdateDropPhysics(Transform transform, ref bool isGrounded, ref float velocityY, ref float baseY, float spawnTime, VoxelPlayEnvironment environment, float deltaTime)
        {
            if (transform == null)
            {
                return;
            }

            // Keeps the step between 0 and 0.05 s, so a long frame hitch moves the drop as if only
            // 0.05 s had passed; for example a 0.2 s frame is treated as 0.05 s, and a negative
            // delta as 0.
            float dt = Mathf.Clamp(deltaTime, 0f, 0.05f);
            Vector3 position = transform.position;

            bool voxelGround = false;
            float voxelGroundY = float.MinValue;
            if (environment != null && environment.initialized)
            {
                Vector3 raySrc = position;
                if (environment.RayCast(raySrc, Vector3.down, out VoxelHitInfo voxelHit, 60f, 0, ColliderTypes.OnlyVoxels))
                {
                    // A hit counts as ground only if the surface faces up (normal.y > 0.5, meaning
                    // less than 60° from horizontal) and lies no more than 0.001 above the ray
                    // start.
                    voxelGround = voxelHit.normal.y > 0.5f && voxelHit.point.y <= raySrc.y + 0.001f;
                    if (voxelGround)
                    {
                        voxelGroundY = (float)voxelHit.point.y;
                    }
                }
            }

            bool scenePhysicsGround = false;
            float scenePhysicsGroundY = float.MinValue;
            // Every layer except Ignore Raycast.
            int scenePhysicsLayerMask = ~(1 << IgnoreRaycastLayer);
            if (Physics.Raycast(position, Vector3.down, out RaycastHit sceneHit, 60f, scenePhysicsLayerMask, QueryTriggerInteraction.Ignore)
                && sceneHit.normal.y > 0.5f
                && sceneHit.point.y <= position.y + 0.001f)
            {
                scenePhysicsGround = true;
                scenePhysicsGroundY = sceneHit.point.y;
            }

            bool groundHit = voxelGround || scenePhysicsGround;
            // A probe that missed leaves its value at float.MinValue, so Max picks the other
            // probe's height. If both missed, groundHit is false and restY is never used.
            float groundY = Mathf.Max(voxelGroundY, scenePhysicsGroundY);
            // Example: ground at 64 gives a rest height of 64.18.
            float restY = groundY + RestHeightOffset;

            if (!isGrounded)
            {
                // Example from rest with dt = 0.05: velocity becomes -0.75, so the drop moves down
                // by 0.0375 this call. Once newY would reach restY or go below it, the drop snaps
                // to restY instead of passing through.
                velocityY += Gravity * dt;
                if (velocityY < TerminalVelocity) velocityY = TerminalVelocity;

                float newY = position.y + velocityY * dt;
                if (groundHit && newY <= restY)
                {
                    isGrounded = true;
                    velocityY = 0f;
                    baseY = restY;
                    position.y = restY;
                }
                else
                {
                    position.y = newY;
                }
            }
            else if (!groundHit || restY < baseY - 0.3f)
            {
                // Ground gone or dropped meaningfully - resume falling.
                isGrounded = false;
                // The drop starts falling from zero speed, and its position is left unchanged this
                // call. Example: at baseY 64.18, if the ground drops to 63 the new rest height is
                // 63.18, which is below 63.88, so the drop falls; a drop of 0.3 or less is handled
                // by the snap below instead.
                velocityY = 0f;
            }
            else
            {
                // The rest height follows the ground, so raised ground or a small step down moves
                // the drop there immediately, without a fall.
                baseY = restY;
                // Tiny idle bob so the player can see the drop sitting there.
                position.y = baseY + Mathf.Sin((Time.time - spawnTime) * 3f) * 0.04f;
            }

            transform.position = position;
            // Spins 60° per second around world up (one full turn every 6 s), using the clamped
            // step.
            transform.Rotate(0f, 60f * dt, 0f, Space.World);
        }

        /// <summary>
        /// For a Voxel handle, it looks up the pack's voxel bindings by handle, then the
        /// environment by full key and then by short name. For an ItemBlock handle, it resolves the
        /// voxel through the catalog binding in the same way, finds the item among the pack's
        /// native items or in the environment, and finally borrows the item's own voxelType. Any
        /// other kind, an invalid handle, a null registry or a throwing lookup gives two nulls and
        /// false.
        /// </summary>
        private static bool TryResolveVisual(ContentHandle itemHandle, FrozenContentRegistry content, IxdeZaPackRuntimeBindings packBindings, FrozenItemBlockCatalog itemBlockCatalog, VoxelPlayEnvironment environment, out VoxelDefinition voxelDef, out ItemDefinition itemDef)
        {
            voxelDef = null;
            itemDef = null;
            if (!itemHandle.IsValid || content == null)
            {
                return false;
            }

            ContentDeclaration itemDecl;
            try
            {
                // A declaration lookup that throws is treated as "nothing to show".
                itemDecl = content.GetDeclaration(itemHandle);
            }
            catch
            {
                return false;
            }

            ContentKey itemKey = itemDecl.Key;
            if (itemDecl.Kind == ContentKind.Voxel)
            {
                if (packBindings != null)
                {
                    for (int i = 0; i < packBindings.VoxelBindings.Count; i++)
                    {
                        if (packBindings.VoxelBindings[i].Content == itemHandle)
                        {
                            voxelDef = packBindings.VoxelBindings[i].Definition;
                            break;
                        }
                    }
                }

                if (voxelDef == null && environment != null)
                {
                    // Example: key "pack:blocks/stone" is tried as written, then as "stone".
                    voxelDef = environment.GetVoxelDefinition(itemKey.Value) ?? environment.GetVoxelDefinition(GetShortName(itemKey.Value));
                }
            }
            else if (itemDecl.Kind == ContentKind.ItemBlock)
            {
                if (itemBlockCatalog != null && itemBlockCatalog.TryGetByItem(itemHandle, out ItemBlockBinding binding))
                {
                    if (packBindings != null)
                    {
                        for (int i = 0; i < packBindings.VoxelBindings.Count; i++)
                        {
                            if (packBindings.VoxelBindings[i].Content == binding.Voxel)
                            {
                                voxelDef = packBindings.VoxelBindings[i].Definition;
                                break;
                            }
                        }
                    }

                    if (voxelDef == null && environment != null)
                    {
                        try
                        {
                            // A failure here is swallowed; voxelDef stays null and the item lookup
                            // below still runs.
                            ContentKey voxelKey = content.GetDeclaration(binding.Voxel).Key;
                            voxelDef = environment.GetVoxelDefinition(voxelKey.Value) ?? environment.GetVoxelDefinition(GetShortName(voxelKey.Value));
                        }
                        catch
                        {
                        }
                    }
                }

                if (packBindings != null)
                {
                    for (int i = 0; i < packBindings.NativeItems.Count; i++)
                    {
                        ItemDefinition item = packBindings.NativeItems[i];
                        if (item == null)
                        {
                            continue;
                        }
                        string ixdeZaKey = item.GetPropertyValue<string>("ixdeza.contentKey", null);
                        // An item matches when its ixdeza.contentKey property equals the full key,
                        // or when its asset name equals the full or the short key; the first match
                        // in list order wins.
                        if (ixdeZaKey == itemKey.Value || item.name == itemKey.Value || item.name == GetShortName(itemKey.Value))
                        {
                            itemDef = item;
                            break;
                        }
                    }
                }

                if (itemDef == null && environment != null)
                {
                    itemDef = environment.GetItemDefinition(itemKey.Value) ?? environment.GetItemDefinition(GetShortName(itemKey.Value));
                }

                // The item's voxel is used only when the catalog route found none, so a catalog
                // binding takes precedence.
                if (voxelDef == null && itemDef != null && itemDef.voxelType != null)
                {
                    voxelDef = itemDef.voxelType;
                }
            }

            return voxelDef != null || itemDef != null;
        }

        /// <summary>
        /// Drops everything up to the first colon, then everything up to the last slash. Examples:
        /// "ns:a/b/c" gives "c", "a:b:c" gives "b:c", "stone" stays "stone", and null or empty
        /// gives an empty string.
        /// </summary>
        private static string GetShortName(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return string.Empty;
            }

            int colon = key.IndexOf(':');
            string path = colon >= 0 ? key.Substring(colon + 1) : key;
            int slash = path.LastIndexOf('/');
            return slash >= 0 ? path.Substring(slash + 1) : path;
        }

        /// <summary>
        /// Each face has its own four vertices (24 in total) rather than sharing the 8 corners, so
        /// RecalculateNormals gives flat normals per face instead of smoothing them across edges.
        /// </summary>
        private static Mesh GetOrCreateCubeMesh()
        {
            if (_proceduralCubeMesh != null)
            {
                return _proceduralCubeMesh;
            }

            _proceduralCubeMesh = new Mesh();
            _proceduralCubeMesh.name = "IxdeZaDropCube";

            // Local centered cube so SetParent() doesn't shift visuals outside BoxCollider bounds.
            Vector3[] v =
            {
                new Vector3(-0.5f, -0.5f, -0.5f),
                new Vector3( 0.5f, -0.5f, -0.5f),
                new Vector3( 0.5f,  0.5f, -0.5f),
                new Vector3(-0.5f,  0.5f, -0.5f),
                new Vector3(-0.5f, -0.5f,  0.5f),
                new Vector3( 0.5f, -0.5f,  0.5f),
                new Vector3( 0.5f,  0.5f,  0.5f),
                new Vector3(-0.5f,  0.5f,  0.5f)
            };

            _proceduralCubeMesh.vertices = new Vector3[]
            {
                v[0], v[1], v[2], v[3],
                v[5], v[4], v[7], v[6],
                v[4], v[0], v[3], v[7],
                v[1], v[5], v[6], v[2],
                v[3], v[2], v[6], v[7],
                v[4], v[5], v[1], v[0]
            };

            // Every face uses the same index pattern on its block of four vertices: (a, a+2, a+1)
            // and (a, a+3, a+2).
            _proceduralCubeMesh.triangles = new int[]
            {
                0, 2, 1, 0, 3, 2,
                4, 6, 5, 4, 7, 6,
                8, 10, 9, 8, 11, 10,
                12, 14, 13, 12, 15, 14,
                16, 18, 17, 16, 19, 18,
                20, 22, 21, 20, 23, 22
            };

            // Each face maps the whole 0..1 texture range.
            Vector2[] uv = new Vector2[24];
            for (int i = 0; i < 6; i++)
            {
                uv[i * 4] = new Vector2(0f, 0f);
                uv[i * 4 + 1] = new Vector2(1f, 0f);
                uv[i * 4 + 2] = new Vector2(1f, 1f);
                uv[i * 4 + 3] = new Vector2(0f, 1f);
            }
            _proceduralCubeMesh.uv = uv;
            _proceduralCubeMesh.RecalculateNormals();
            return _proceduralCubeMesh;
        }

        /// <summary>
        /// Builds two back-to-back quads that list the same corners in opposite winding, so one
        /// copy faces each way and RecalculateNormals gives each copy the opposite normal; each
        /// corner position has the same UV in both copies.
        /// </summary>
        private static Mesh GetOrCreateQuadMesh()
        {
            if (_proceduralQuadMesh != null)
            {
                return _proceduralQuadMesh;
            }

            _proceduralQuadMesh = new Mesh();
            _proceduralQuadMesh.name = "IxdeZaDropQuadDoubleSided";
            _proceduralQuadMesh.vertices = new Vector3[]
            {
                new Vector3(-0.5f, -0.5f, 0f),
                new Vector3( 0.5f, -0.5f, 0f),
                new Vector3(-0.5f,  0.5f, 0f),
                new Vector3( 0.5f,  0.5f, 0f),
                new Vector3( 0.5f, -0.5f, 0f),
                new Vector3(-0.5f, -0.5f, 0f),
                new Vector3( 0.5f,  0.5f, 0f),
                new Vector3(-0.5f,  0.5f, 0f)
            };
            _proceduralQuadMesh.uv = new Vector2[]
            {
                new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f),
                new Vector2(1f, 0f), new Vector2(0f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f)
            };
            _proceduralQuadMesh.triangles = new int[]
            {
                0, 2, 1, 2, 3, 1,
                4, 6, 5, 6, 7, 5
            };
            _proceduralQuadMesh.RecalculateNormals();
            return _proceduralQuadMesh;
        }

        /// <summary>
        /// Created once and shared by every fallback cube. It starts from a copy of the VoxelPlay
        /// vertex-lit model material when that resource exists, and otherwise uses the first shader
        /// found among URP Unlit, URP Lit and Sprites/Default.
        /// </summary>
        private static Material GetOrCreateFallbackMaterial()
        {
            if (_proceduralFallbackMaterial != null)
            {
                return _proceduralFallbackMaterial;
            }

            Material source = UnityEngine.Resources.Load<Material>("VoxelPlay/Materials/VP Model VertexLit");
            if (source != null)
            {
                _proceduralFallbackMaterial = new Material(source);
                _proceduralFallbackMaterial.name = "IxdeZaDropFallbackLit";
            }
            else
            {
                Shader shader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Sprites/Default");
                _proceduralFallbackMaterial = new Material(shader);
                _proceduralFallbackMaterial.name = "IxdeZaDropFallbackURP";
            }

            // Amber tint so it's clearly a drop (not a player, not terrain). Explicit tint in URP.
            Color amber = new Color(0.85f, 0.65f, 0.25f, 1f);
            if (_proceduralFallbackMaterial.HasProperty("_Color")) _proceduralFallbackMaterial.SetColor("_Color", amber);
            if (_proceduralFallbackMaterial.HasProperty("_BaseColor")) _proceduralFallbackMaterial.SetColor("_BaseColor", amber);
            if (_proceduralFallbackMaterial.HasProperty("_Metallic")) _proceduralFallbackMaterial.SetFloat("_Metallic", 0f);
            if (_proceduralFallbackMaterial.HasProperty("_Smoothness")) _proceduralFallbackMaterial.SetFloat("_Smoothness", 0f);
            if (_proceduralFallbackMaterial.HasProperty("_Glossiness")) _proceduralFallbackMaterial.SetFloat("_Glossiness", 0f);

            return _proceduralFallbackMaterial;
        }

        /// <summary>
        /// Returns a new material on every call, starting from the double-sided cutout resource,
        /// then the single-sided one, then a URP shader.
        /// </summary>
        private static Material CreateQuadMaterial(Texture2D texture, Color tintColor)
        {
            Material source = UnityEngine.Resources.Load<Material>("VoxelPlay/Materials/VP Model Texture Cutout Double Sided")
                         ?? UnityEngine.Resources.Load<Material>("VoxelPlay/Materials/VP Model Texture Cutout");
            Material material = source != null ? new Material(source) : new Material(Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Universal Render Pipeline/Unlit"));
            material.mainTexture = texture;
            // The texture is set both as mainTexture and as _BaseMap, because URP shaders read
            // _BaseMap; the tint is set on whichever color property the shader has.
            if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", texture);
            if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", tintColor);
            if (material.HasProperty("_Color")) material.SetColor("_Color", tintColor);
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", tintColor);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0f);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0f);
            return material;
        }
    }
}
