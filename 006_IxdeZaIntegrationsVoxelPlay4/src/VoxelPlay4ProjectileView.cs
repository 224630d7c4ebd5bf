/*
 * Builds a render-only copy of an item's prefab, or of its icon prefab if it has none, under a
 * given parent. The copy can be moved and is destroyed on Dispose. When the item has neither
 * prefab, Visual stays null and SetPosition and Dispose do nothing.
 */
using System;
using UnityEngine;
using VoxelPlay;

namespace IxdeZa.Integrations.VoxelPlay4 {
    /// <summary>Owns one retained projectile prefab copy under an existing visual anchor.</summary>
    public sealed class VoxelPlay4ProjectileView : IDisposable {
        public GameObject Visual { get; private set; }

        public VoxelPlay4ProjectileView(Transform parent, ItemDefinition item) {
            if (item == null) throw new ArgumentNullException(nameof(item));
            GameObject prefab = item.prefab != null ? item.prefab : item.iconPrefab;
            if (prefab == null) return;
            Visual = CopyRendering(prefab.transform, parent);
            Visual.name = "Projectile " + item.name;
        }

        public void SetPosition(Vector3 position) {
            if (Visual != null) Visual.transform.position = position;
        }
        /// <summary>
        /// Copies only mesh renderer components, deliberately excluding prefab behavior/collider
        /// scripts.
        /// </summary>
        static GameObject CopyRendering(Transform source, Transform parent) {
            // Recursion rebuilds the transform tree with each node's local pose and puts every
            // node on layer 2. Mesh and materials are shared, not instanced, and inactive children
            // are skipped with their whole subtrees.
            GameObject copy = new GameObject(source.name);
            copy.layer = 2;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = source.localPosition;
            copy.transform.localRotation = source.localRotation;
            copy.transform.localScale = source.localScale;
            if (source.TryGetComponent(out MeshFilter sourceFilter) &&
                source.TryGetComponent(out MeshRenderer sourceRenderer) &&
                sourceRenderer.enabled && sourceFilter.sharedMesh != null) {
                MeshFilter filter = copy.AddComponent<MeshFilter>();
                filter.sharedMesh = sourceFilter.sharedMesh;
                MeshRenderer renderer = copy.AddComponent<MeshRenderer>();
                renderer.sharedMaterials = sourceRenderer.sharedMaterials;
            }
            foreach (Transform child in source) if (child.gameObject.activeSelf) CopyRendering(child, copy.transform);
            return copy;
        }

        public void Dispose() {
            if (Visual == null) return;
            // Destroy takes effect only at frame end, so deactivating hides the object at once.
            // Outside play mode DestroyImmediate is used instead, and clearing Visual makes
            // repeated calls harmless.
            Visual.SetActive(false);
            if (Application.isPlaying) UnityEngine.Object.Destroy(Visual);
            else UnityEngine.Object.DestroyImmediate(Visual);
            Visual = null;
        }
    }
}
