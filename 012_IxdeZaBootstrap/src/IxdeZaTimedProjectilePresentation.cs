/*
 * Keeps one visible projectile body per projectile instance id in step with each batch of snapshot
 * rows, and plays detonation bursts on request. Every public present pass clears _seen, sends each
 * row through the private Present(id, key, position), which creates, replaces or moves a view, and
 * then calls RemoveMissing to dispose views whose ids did not appear in that pass. Detonation
 * sounds are cached per item key, and the burst pool object is created lazily under the parent on
 * the first detonation. After Dispose, every entry point returns early and all cached state has
 * been emptied, which IsRetired reports.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Integrations.FishNet;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Vfx;
using UnityEngine;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// The single bootstrap authority for visible projectile bodies. Both the
    /// authoritative host and its non-host clients consume the typed item-owned
    /// capture path; standalone snapshot dictionaries remain only an observer
    /// compatibility adapter and are never passed to the producer for mutation.
    /// </summary>
    public sealed class IxdeZaTimedProjectilePresentation : IDisposable
    {
        /// <summary>
        /// Stores the key next to the view so that a changed item for an existing instance id can
        /// be detected and the view rebuilt.
        /// </summary>
        private sealed class Entry
        {
            public ContentKey Key;
            public VoxelPlay4ProjectileView View;
        }

        private readonly Transform _parent;
        private readonly FrozenContentRegistry _content;
        private readonly Dictionary<ulong, Entry> _views = new();
        /// <summary>
        /// Ids reported in the current pass only; it is cleared at the start of each pass and read
        /// by RemoveMissing.
        /// </summary>
        private readonly HashSet<ulong> _seen = new();
        /// <summary>
        /// Reused scratch list, so ids can be collected first and removed from _views afterwards
        /// rather than during its enumeration.
        /// </summary>
        private readonly List<ulong> _removed = new();
        /// <summary>
        /// Whatever Resources.Load returns is cached, including null when no clip exists at the
        /// path, so each key's path is looked up at most once.
        /// </summary>
        private readonly Dictionary<ContentKey, AudioClip> _sounds = new();
        private IxdeZaProjectileBurstPool _burstPool;
        private bool _disposed;

        public int PlayedDetonationCount => _burstPool != null ? _burstPool.PlayedCount : 0;
        /// <summary>
        /// True only after Dispose has run and every collection is empty and the pool has been
        /// released.
        /// </summary>
        public bool IsRetired => _disposed && _views.Count == 0 && _seen.Count == 0 && _removed.Count == 0 && _sounds.Count == 0 && _burstPool == null;

        public IxdeZaTimedProjectilePresentation(Transform parent, FrozenContentRegistry content)
        {
            _parent = parent;
            _content = content ?? throw new ArgumentNullException(nameof(content));
        }

        public int Count => _views.Count;
        public GameObject GetVisual(ulong instanceId)
        {
            return _views.TryGetValue(instanceId, out var entry) ? entry.View.Visual : null;
        }

        public bool PresentDetonation(ContentKey itemKey, Vector3 position)
        {
            // Returns false without loading or creating anything when disposed, when the registry
            // cannot resolve the key, or when the item has no detonation sound.
            if (_disposed || !_content.TryResolve(itemKey, out _) ||
                !BuiltInProjectilePresentationAssets.TryGetDetonationSound(itemKey, out string soundPath))
            {
                return false;
            }
            if (!_sounds.TryGetValue(itemKey, out AudioClip sound))
            {
                sound = Resources.Load<AudioClip>(soundPath);
                _sounds.Add(itemKey, sound);
            }

            if (_burstPool == null)
            {
                var root = new GameObject("IxdeZa projectile effects");
                root.transform.SetParent(_parent, false);
                _burstPool = root.AddComponent<IxdeZaProjectileBurstPool>();
            }
            bool played = _burstPool.TryPlay(position, sound);
            // The shared particle effect plays only when the pool accepted the burst and the
            // process is not running headless.
            if (played && !Application.isBatchMode)
            {
                VfxSystem.Shared.Play("explosion", position, Quaternion.identity);
            }
            return played;
        }

        /// <summary>Host-side adapter from native core's read-only projectile
        /// projection to item-owned captured rows.</summary>
        public void Present(IReadOnlyList<TimedProjectileSnapshot> snapshots)
        {
            if (_disposed) return;
            _seen.Clear();
            foreach (var snapshot in snapshots)
            {
                // Each double coordinate is narrowed to float separately to build the Unity
                // position.
                var key = _content.GetDeclaration(snapshot.Item).Key;
                Present(snapshot.InstanceId, key,
                    new Vector3((float)snapshot.Position.X, (float)snapshot.Position.Y, (float)snapshot.Position.Z));
            }
            RemoveMissing();
        }

        /// <summary>Non-host typed capture path. A rejected capture never clears
        /// existing visuals or imports a generic row as native combat truth.</summary>
        public bool TryPresent(TimedProjectileItemAuthority producer, ProjectileCaptureView capture)
        {
            if (_disposed || !capture.IsFor(producer, _content) ||
                capture.TryGetCount(out int count) != CoreMemoryStatus.Ok)
            {
                return false;
            }
            _seen.Clear();
            for (int i = 0; i < count; i++)
            {
                // A failed read mid-loop returns after _seen was cleared and earlier rows were
                // applied, and skips RemoveMissing, so views for ids not yet read remain in place.
                if (capture.TryRead(i, out ProjectileCaptureRow row) != CoreMemoryStatus.Ok) return false;
                Present(row.InstanceId, _content.GetDeclaration(row.Item).Key,
                    new Vector3((float)row.Position.X, (float)row.Position.Y, (float)row.Position.Z));
            }
            RemoveMissing();
            return true;
        }

        public void Present(IReadOnlyDictionary<ulong, IxdeZaTimedProjectileObserverWire> snapshots)
        {
            if (_disposed) return;
            _seen.Clear();
            // Enumerating the concrete type uses the dictionary's struct enumerator, avoiding the
            // boxed enumerator produced through the interface.
            if (snapshots is Dictionary<ulong, IxdeZaTimedProjectileObserverWire> concrete)
            {
                foreach (var pair in concrete) Present(pair.Value);
            }
            else
            {
                foreach (var pair in snapshots) Present(pair.Value);
            }
            RemoveMissing();
        }

        private void Present(IxdeZaTimedProjectileObserverWire row)
        {
            Present(row.InstanceId, ContentKey.Parse(row.ItemKey),
                new Vector3((float)row.PositionX, (float)row.PositionY, (float)row.PositionZ));
        }

        private void Present(ulong instanceId, ContentKey key, Vector3 position)
        {
            // An unresolvable key is not marked seen, so any existing view for that id is disposed
            // by RemoveMissing at the end of the pass.
            if (!_content.TryResolve(key, out _)) return;
            _seen.Add(instanceId);
            // For example, if id 7 was shown as one item and now arrives with another key, the old
            // view is disposed and a fresh view is built for the new item.
            if (_views.TryGetValue(instanceId, out var entry) && entry.Key != key)
            {
                entry.View.Dispose();
                _views.Remove(instanceId);
                entry = null;
            }
            if (entry == null)
            {
                // Native core remains authoritative even if an unlucky spawn has
                // no visible model; avoid creating an invisible proxy by mistake.
                var item = IxdeZaItemPalette.LoadNativeItem(_content, key);
                // No view is stored, but the id stays in _seen, so nothing is removed and creation
                // is attempted again on the next pass.
                if (item == null) return;
                entry = new Entry { Key = key, View = new VoxelPlay4ProjectileView(_parent, item) };
                _views.Add(instanceId, entry);
            }
            entry.View.SetPosition(position);
        }

        private void RemoveMissing()
        {
            _removed.Clear();
            foreach (var pair in _views)
            {
                if (!_seen.Contains(pair.Key)) _removed.Add(pair.Key);
            }
            foreach (var id in _removed)
            {
                _views[id].View.Dispose();
                _views.Remove(id);
            }
        }

        public void Dispose()
        {
            // The flag is set first, so every present call made after this point returns early.
            _disposed = true;
            if (_burstPool != null)
            {
                _burstPool.gameObject.SetActive(false);
                // Destroy is deferred to the end of the frame in play mode, which is why the
                // object is deactivated first; DestroyImmediate is used outside play mode.
                if (Application.isPlaying) UnityEngine.Object.Destroy(_burstPool.gameObject);
                else UnityEngine.Object.DestroyImmediate(_burstPool.gameObject);
                _burstPool = null;
            }
            _sounds.Clear();
            foreach (var pair in _views) pair.Value.View.Dispose();
            _views.Clear();
            _seen.Clear();
            _removed.Clear();
        }
    }
}
