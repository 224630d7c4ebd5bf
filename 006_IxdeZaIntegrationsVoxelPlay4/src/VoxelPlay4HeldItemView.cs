/*
 * Builds and animates a first-person view of the held Voxel Play item on an anchor parented to a
 * camera. Present swaps the visual when the item reference changes, choosing a flat stacked-quad
 * icon, a copied prefab hierarchy, a generated voxel cube or a model, then normalizes its size
 * around the anchor. PlayUseAttempt starts a short swing, recoil or throw with the item's use
 * sound. The caller must keep calling AdvanceUse each frame to move the anchor through that motion
 * and back to rest. Generated meshes, materials and texture arrays are tracked and destroyed with
 * the visual by ClearVisual and Dispose.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using VoxelPlay;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// Disposable camera-parented visual sample of a VoxelPlay-owned item.
    /// It reads the item definition and never mutates it.
    /// </summary>
    public sealed class VoxelPlay4HeldItemView : IDisposable
    {
        /// <summary>
        /// Mine and Aim are aliases with the same values as Swing and Recoil, so they share those
        /// durations and poses.
        /// </summary>
        public enum UseMotion
        {
            Swing,
            Recoil,
            Throw,
            // The held-item presenter's names: mining swings, a drawn bow recoils.
            Mine = Swing,
            Aim = Recoil
        }

        private readonly Transform _anchor;
        private VoxelPlay.ItemDefinition _item;
        private GameObject _visual;
        private AudioSource _useAudio;
        private readonly Vector3 _restPosition;
        private readonly Quaternion _restRotation;
        /// <summary>
        /// Holds resources this view created or took over, and ClearVisual destroys each of them.
        /// Meshes and materials referenced by copied prefab hierarchies are never added.
        /// </summary>
        private readonly List<UnityEngine.Object> _ownedResources =
            new List<UnityEngine.Object>();
        private UseMotion _useMotion;
        /// <summary>
        /// Starting at the full duration keeps IsUsing false until the first PlayUseAttempt.
        /// </summary>
        private float _useElapsed = UseDuration;
        private const float UseDuration = 0.24f;
        /// <summary>
        /// Recoil lasts 0.16 s, Throw 0.28 s and Swing 0.24 s, chosen by whichever motion was last
        /// played.
        /// </summary>
        private float CurrentUseDuration
        {
            get
            {
                switch (_useMotion)
                {
                    case UseMotion.Recoil:
                        return 0.16f;
                    case UseMotion.Throw:
                        return 0.28f;
                    default:
                        return UseDuration;
                }
            }
        }
        private const string IconVisualName = "Held icon";
        public const float IconThickness = 0.06f;
        /// <summary>Number of stacked quads that form a flat icon.</summary>
        public const int IconSheets = 8;

        /// <summary>Currently visible clone, including any bounds normalization.</summary>
        public GameObject Visual => _visual;

        /// <summary>True while the authored use pose is being played.</summary>
        public bool IsUsing => _useElapsed < CurrentUseDuration;

        public Transform Anchor => _anchor;

        public Vector3 RestPosition => _restPosition;

        public Quaternion RestRotation => _restRotation;

        public bool VisualIsFlat { get; private set; }

        public VoxelPlay4HeldItemView(UnityEngine.Camera camera)
        {
            if (camera == null)
                throw new ArgumentNullException(nameof(camera));

            var anchor = new GameObject("IxdeZa Held Item");
            anchor.layer = 2; // Ignore Raycast layer.
            _anchor = anchor.transform;
            _anchor.SetParent(camera.transform, false);
            // Keep the visual in front of the near clipping plane as it changes.
            var viewportDepth = Mathf.Max(0.65f, camera.nearClipPlane + 0.4f);
            // Viewport x 0.78 and y 0.24 place the anchor toward the lower right. A near plane of
            // 0.3 gives depth 0.7, while 0.1 keeps the 0.65 floor.
            _anchor.position = camera.ViewportToWorldPoint(new Vector3(
                0.78f,
                UseDuration,
                viewportDepth));
            _anchor.localRotation = Quaternion.Euler(15f, -30f, -8f);
            // The rest pose is stored in camera-local space, so use motions offset from it and
            // ResetUse returns to it.
            _restPosition = _anchor.localPosition;
            _restRotation = _anchor.localRotation;
        }

        public void Present(VoxelPlay.ItemDefinition item, bool visible)
        {
            // Only a new item reference rebuilds the visual; presenting the same item again only
            // toggles visibility.
            if (_item != item)
            {
                ResetUse();
                ClearVisual();
                _item = item;
                if (item != null)
                    CreateVisual(item);
            }
            // Hiding cancels any use motion and its sound, so the item reappears at rest.
            if (!visible)
                ResetUse();
            if (_visual != null)
                _visual.SetActive(visible);
        }

        public void PlayUseAttempt(UseMotion motion = UseMotion.Swing)
        {
            // Ignored while nothing is shown or the visual is hidden.
            if (_visual == null || !_visual.activeSelf)
                return;
            _useMotion = motion;
            // Restarts from zero even in the middle of a motion.
            _useElapsed = 0f;
            if (_item != null && _item.useSound != null)
            {
                // The audio source is added once to the anchor and reused; a spatial blend of 0
                // plays it as 2D sound.
                if (_useAudio == null)
                {
                    _useAudio = _anchor.gameObject.AddComponent<AudioSource>();
                    _useAudio.playOnAwake = false;
                    _useAudio.loop = false;
                    _useAudio.spatialBlend = 0f;
                    _useAudio.ignoreListenerVolume = false;
                }
                // Stopping first lets a rapid repeat restart the clip from its beginning.
                _useAudio.Stop();
                _useAudio.clip = _item.useSound;
                _useAudio.Play();
            }
        }

        public void AdvanceUse(float deltaSeconds)
        {
            if (_anchor == null || !IsUsing)
                return;
            var duration = CurrentUseDuration;
            // Negative deltas are ignored, and elapsed time is clamped so it lands exactly on the
            // duration.
            _useElapsed = Mathf.Min(
                duration,
                _useElapsed + Mathf.Max(0f, deltaSeconds));
            // play follows sin(pi * t / duration), rising from 0 to 1 and back. A swing at 0.12 of
            // 0.24 s gives 1, the full offset (-0.08,-0.06,0.03) and tilt (45,0,-18). The final
            // step forces 0 so the pose ends exactly at rest.
            var play = _useElapsed >= duration
                ? 0f
                : Mathf.Sin(_useElapsed / duration * Mathf.PI);
            if (_useMotion == UseMotion.Recoil)
            {
                _anchor.localPosition = _restPosition +
                    new Vector3(0f, 0.015f, -0.1f) * play;
                _anchor.localRotation = _restRotation *
                    Quaternion.Euler(-10f * play, 0f, 0f);
            }
            else if (_useMotion == UseMotion.Throw)
            {
                _anchor.localPosition = _restPosition +
                    new Vector3(-0.03f, 0.09f, 0.1f) * play;
                _anchor.localRotation = _restRotation *
                    Quaternion.Euler(-55f * play, 12f * play, -10f * play);
            }
            else
            {
                _anchor.localPosition = _restPosition +
                    new Vector3(-0.08f, -0.06f, 0.03f) * play;
                _anchor.localRotation = _restRotation *
                    Quaternion.Euler(45f * play, 0f, -18f * play);
            }
        }

        private void ResetUse()
        {
            if (_useAudio != null)
            {
                _useAudio.Stop();
                _useAudio.clip = null;
            }
            // Setting elapsed to the current motion's duration makes IsUsing false.
            _useElapsed = CurrentUseDuration;
            // Once Dispose has destroyed the anchor, Unity's null check reports it as null and the
            // pose reset is skipped.
            if (_anchor == null)
                return;
            _anchor.localPosition = _restPosition;
            _anchor.localRotation = _restRotation;
        }

        private void CreateVisual(VoxelPlay.ItemDefinition item)
        {
            // Sources are tried in order: a flat icon for cross-shaped cutout blocks without
            // prefabs, then an icon prefab, the prefab of a non-voxel item, or a custom voxel
            // prefab or model. After that come a generated cube for other voxel types, then the
            // item model.
            VisualIsFlat = false;
            if (item.category == ItemCategory.Voxel && item.voxelType != null &&
                item.prefab == null && item.iconPrefab == null &&
                item.voxelType.renderType == RenderType.CutoutCross)
            {
                // The icon is taken from the item icon, then the voxel icon, then the voxel
                // texture sample.
                var icon = item.icon != null
                    ? item.icon
                    : item.voxelType.icon != null
                        ? item.voxelType.icon
                        : item.voxelType.textureSample;
                if (icon != null)
                    CreateIconVisual(icon);
            }

            // For a block, an authored icon/model wins over its generic textured cube.
            var source = _visual != null
                ? null
                : item.iconPrefab;
            // A voxel item's own prefab is never used here, only its icon prefab or its voxel
            // type's custom prefab or model.
            if (source == null && item.category != ItemCategory.Voxel)
                source = item.prefab;
            if (source == null && item.voxelType != null)
            {
                if (item.voxelType.renderType == RenderType.Custom)
                {
                    source = item.voxelType.prefab != null
                        ? item.voxelType.prefab
                        : item.voxelType.model;
                }
            }

            if (_visual == null)
            {
                if (source != null)
                {
                    // The copy carries only transforms and enabled mesh renderers from the source,
                    // not other components.
                    _visual = CopyVisualHierarchy(source.transform, _anchor);
                }
                else if (item.category == ItemCategory.Voxel &&
                         item.voxelType != null &&
                         item.voxelType.renderType != RenderType.Custom)
                {
                    // Cutout and Empty render types get an alpha cutoff of 0.5 on the switched
                    // texture-array material, and other types get 0.
                    _visual = VoxelPlayConverter.GenerateVoxelObject(
                        item.voxelType, Vector3.zero, Vector3.one,
                        true, false, false, null, true);
                    TrackGeneratedResources(
                        item.voxelType.renderType == RenderType.Cutout ||
                        item.voxelType.renderType == RenderType.Empty);
                }
                else if (item.model != null)
                {
                    _visual = VoxelPlayEnvironment.ModelCreateGameObject(
                        item.model, Vector3.zero, Vector3.one,
                        true, false, null);
                    TrackGeneratedResources();
                }
            }
            // A flat icon has a MeshRenderer and passes this check. Copied hierarchies without any
            // enabled mesh renderer are discarded here.
            if (_visual == null || _visual.GetComponentsInChildren<MeshRenderer>(true).Length == 0)
            {
                // Without any mesh renderer, fall back to the item's icon.
                ClearVisual();
                if (item.icon != null)
                    CreateIconVisual(item.icon);
            }
            // Flatness is read from the icon's name here, before the rename below replaces it.
            VisualIsFlat = _visual != null && _visual.name == IconVisualName;
            if (_visual == null)
                return;

            _visual.name = "Held " + item.name;
            // Transforms are reset first so the bounds below are measured at unit scale in anchor
            // space.
            _visual.transform.SetParent(_anchor, false);
            _visual.transform.localPosition = Vector3.zero;
            _visual.transform.localRotation = Quaternion.identity;
            _visual.transform.localScale = Vector3.one;
            var bounds = default(Bounds);
            var hasBounds = false;
            foreach (var filter in _visual.GetComponentsInChildren<MeshFilter>(true))
            {
                // Every mesh object moves to layer 2, Ignore Raycast, like the anchor.
                filter.gameObject.layer = 2;
                if (filter.sharedMesh == null)
                    continue;
                var localBounds = filter.sharedMesh.bounds;
                var meshToAnchor = _anchor.worldToLocalMatrix *
                    filter.transform.localToWorldMatrix;
                // Bits 1, 2 and 4 of corner pick the min or max side on x, y and z, so corner 5 is
                // (+x,-y,+z). Each corner is carried into anchor space so rotated sub-meshes still
                // fit the box.
                for (var corner = 0; corner < 8; corner++)
                {
                    var point = localBounds.center + Vector3.Scale(
                        localBounds.extents,
                        new Vector3(
                            (corner & 1) == 0 ? -1f : 1f,
                            (corner & 2) == 0 ? -1f : 1f,
                            (corner & 4) == 0 ? -1f : 1f));
                    point = meshToAnchor.MultiplyPoint3x4(point);
                    if (!hasBounds)
                    {
                        bounds = new Bounds(point, Vector3.zero);
                        hasBounds = true;
                    }
                    else
                    {
                        bounds.Encapsulate(point);
                    }
                }
            }
            foreach (var renderer in _visual.GetComponentsInChildren<Renderer>(true))
            {
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
            if (hasBounds)
            {
                // The largest side is scaled to 0.24 units and the center is moved onto the
                // anchor. Bounds of size (1,2,0.5) centered at (0,1,0) give scale 0.12 and local
                // position (0,-0.12,0). The 0.001 floor avoids dividing by zero for flat or empty
                // bounds.
                var scale = UseDuration / Mathf.Max(
                    0.001f,
                    Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z));
                _visual.transform.localScale = Vector3.one * scale;
                _visual.transform.localPosition = -bounds.center * scale;
            }
        }

        private static GameObject CopyVisualHierarchy(Transform source, Transform parent)
        {
            // Every copy goes to layer 2 and keeps the source's local transform.
            var copy = new GameObject(source.name);
            copy.layer = 2;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = source.localPosition;
            copy.transform.localRotation = source.localRotation;
            copy.transform.localScale = source.localScale;
            if (source.TryGetComponent<MeshFilter>(out var filter) &&
                source.TryGetComponent<MeshRenderer>(out var renderer) &&
                filter.sharedMesh != null && renderer.enabled)
            {
                // The mesh and materials are assigned as shared references and are not tracked as
                // owned, so clearing the visual never destroys the source assets.
                var copyFilter = copy.AddComponent<MeshFilter>();
                copyFilter.sharedMesh = filter.sharedMesh;
                var copyRenderer = copy.AddComponent<MeshRenderer>();
                copyRenderer.sharedMaterials = renderer.sharedMaterials;
            }
            // Preserve the authored sub-mesh hierarchy.
            foreach (Transform child in source)
            {
                // Inactive children and their whole subtrees are skipped.
                if (child.gameObject.activeSelf)
                    CopyVisualHierarchy(child, copy.transform);
            }
            return copy;
        }

        private void CreateIconVisual(Texture2D texture)
        {
            // Prefer the bundled icon shader and fall back to UI/Default.
            var shader = Resources.Load<Shader>("IxdeZa/HeldItemIcon");
            if (shader == null)
                shader = Shader.Find("UI/Default");
            // Without either shader no visual is made, and CreateVisual may end with nothing to
            // show.
            if (shader == null)
                return;

            _visual = new GameObject(IconVisualName, typeof(MeshFilter), typeof(MeshRenderer));
            // Width over height keeps the icon's proportions at a fixed height of 1, so a 64 by 32
            // texture gives a quad 2 wide.
            var aspect = (float)texture.width / Mathf.Max(1, texture.height);
            // Stacked slices give the flat icon a visible thickness.
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uv = new List<Vector2>();
            var triangles = new List<int>();
            for (var sheet = 0; sheet < IconSheets; sheet++)
            {
                // The eight sheets are spread evenly over z from -0.03 to 0.03, about 0.0086
                // apart.
                var z = Mathf.Lerp(
                    -IconThickness * 0.5f,
                    IconThickness * 0.5f,
                    sheet / (float)(IconSheets - 1));
                var first = vertices.Count;
                vertices.Add(new Vector3(-aspect * 0.5f, -0.5f, z));
                vertices.Add(new Vector3(aspect * 0.5f, -0.5f, z));
                vertices.Add(new Vector3(aspect * 0.5f, 0.5f, z));
                vertices.Add(new Vector3(-aspect * 0.5f, 0.5f, z));
                // Only the last sheet has a +z normal; the others use -z.
                var normal = sheet == IconSheets - 1
                    ? Vector3.forward
                    : Vector3.back;
                normals.Add(normal); normals.Add(normal); normals.Add(normal); normals.Add(normal);
                uv.Add(Vector2.zero); uv.Add(Vector2.right);
                uv.Add(Vector2.one); uv.Add(Vector2.up);
                triangles.AddRange(new[]
                {
                    first, first + 2, first + 1,
                    first, first + 3, first + 2
                });
            }
            var mesh = new Mesh { name = "Held icon mesh" };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            var material = new Material(shader)
            {
                mainTexture = texture,
                name = "Held icon material"
            };
            _visual.GetComponent<MeshFilter>().sharedMesh = mesh;
            _visual.GetComponent<MeshRenderer>().sharedMaterial = material;
            // The mesh and material belong to this view and are destroyed in ClearVisual.
            _ownedResources.Add(mesh);
            _ownedResources.Add(material);
        }

        /// <summary>
        /// Takes ownership of the meshes VoxelPlay generated for this disposable
        /// copy. Texture-array materials are owned too and switched to a shader
        /// that can sample the item's material layer.
        /// </summary>
        private void TrackGeneratedResources(bool cutout = false)
        {
            if (_visual == null)
                return;
            foreach (var filter in _visual.GetComponentsInChildren<MeshFilter>(true))
            {
                // The Contains checks keep each shared mesh, texture or material listed once, so
                // each is destroyed once.
                if (filter.sharedMesh != null && !_ownedResources.Contains(filter.sharedMesh))
                    _ownedResources.Add(filter.sharedMesh);
            }
            foreach (var renderer in _visual.GetComponentsInChildren<Renderer>(true))
            {
                foreach (var material in renderer.sharedMaterials)
                {
                    // Only materials sampling a Texture2DArray are taken over; the others are left
                    // untouched and not owned.
                    if (material == null || material.mainTexture is not Texture2DArray)
                        continue;
                    if (!_ownedResources.Contains(material.mainTexture))
                        _ownedResources.Add(material.mainTexture);
                    if (!_ownedResources.Contains(material))
                        _ownedResources.Add(material);
                    var shader = Resources.Load<Shader>(
                        "IxdeZa/HeldItemTextureArray");
                    // A missing shader resource throws here, and the exception propagates out of
                    // Present.
                    if (shader == null)
                        throw new InvalidOperationException(
                            "Held-item texture-array shader is missing.");
                    // The texture is reassigned after the shader swap so it stays bound as the
                    // main texture under the new shader.
                    var texture = material.mainTexture;
                    material.shader = shader;
                    material.mainTexture = texture;
                    material.SetFloat("_Cutoff", cutout ? 0.5f : 0f);
                }
            }
        }

        private void ClearVisual()
        {
            VisualIsFlat = false;
            if (_visual != null)
            {
                // The visual is deactivated first because Destroy in play mode takes effect only
                // at the end of the frame, and it would otherwise stay drawn until then.
                _visual.SetActive(false);
                DestroyOwned(_visual);
            }
            _visual = null;
            foreach (var resource in _ownedResources)
                DestroyOwned(resource);
            _ownedResources.Clear();
        }

        public void Dispose()
        {
            ResetUse();
            ClearVisual();
            _item = null;
            // Destroying the anchor also removes the audio source that was added to it.
            if (_anchor != null)
                DestroyOwned(_anchor.gameObject);
        }

        private static void DestroyOwned(UnityEngine.Object resource)
        {
            if (resource == null)
                return;
            // Destroy is deferred and meant for play mode, so edit-mode cleanup uses
            // DestroyImmediate.
            if (Application.isPlaying)
                UnityEngine.Object.Destroy(resource);
            else
                UnityEngine.Object.DestroyImmediate(resource);
        }
    }
}
