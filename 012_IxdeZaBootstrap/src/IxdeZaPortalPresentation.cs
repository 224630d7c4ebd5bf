/*
 * Builds and tears down the scene objects for the portals of one dimension at a time, keeping them
 * in a dictionary keyed by portal key. SynchronizePortals clears the previous set and scans the
 * active packs' portals. It builds an object for each portal that starts in the dimension, and for
 * each bidirectional portal that ends there when nothing leads back. Each object gets a trigger
 * sphere, an IxdeZaPortalTriggerView carrying the portal's data, a cylinder vortex that shares one
 * static material, and an optional looping hum. Clear destroys the tracked objects and forgets the
 * dimension. Dispose clears once and turns later synchronizations into no-ops.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using UnityEngine;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Creates and removes the presentation objects of the portals of the active
    /// dimension: a trigger collider, a trigger view, a vortex visual and an
    /// optional looping hum.
    /// </summary>
    public sealed class IxdeZaPortalPresentation : IDisposable
    {
        private readonly Transform _parent;
        /// <summary>
        /// One entry per portal key. Only objects listed here are destroyed by Clear and counted by
        /// ActivePortalCount.
        /// </summary>
        private readonly Dictionary<ContentKey, GameObject> _portalObjects = new Dictionary<ContentKey, GameObject>();
        private readonly ActiveWorldPackSet _activePacks;
        private readonly AudioClip _hum;
        /// <summary>
        /// Together with the dictionary count, this decides whether SynchronizePortals can skip a
        /// rebuild. Clear resets it to default.
        /// </summary>
        private ContentKey _currentDimension;
        private bool _disposed;

        public IxdeZaPortalPresentation(
            Transform parent,
            ActiveWorldPackSet activePacks,
            AudioClip hum = null)
        {
            _parent = parent ?? throw new ArgumentNullException(nameof(parent));
            _activePacks = activePacks ?? throw new ArgumentNullException(nameof(activePacks));
            // Null means portals are built without an AudioSource.
            _hum = hum;
        }

        public int ActivePortalCount => _portalObjects.Count;

        public GameObject GetPortalObject(ContentKey portalKey)
        {
            return _portalObjects.TryGetValue(portalKey, out var g) ? g : null;
        }

        /// <summary>
        /// Creates a presentation object for every active-pack portal whose source
        /// lies in activeDimension, plus bidirectional return points that have no
        /// route of their own. Calling again with the same dimension while portals
        /// are present does nothing.
        /// </summary>
        public void SynchronizePortals(ContentKey activeDimension)
        {
            if (_disposed) return;

            // The skip also needs at least one portal object, so a dimension with no matching
            // portals is cleared and rescanned on every call.
            if (_currentDimension == activeDimension && _portalObjects.Count > 0) return;

            // Clear resets _currentDimension, so the new dimension must be stored after it.
            Clear();
            _currentDimension = activeDimension;
            if (!activeDimension.IsValid) return;

            foreach (var portal in _activePacks.Portals)
            {
                bool sourceMatches = portal.SourceDimension == activeDimension;
                // A return point appears only when no portal already leads from this dimension
                // back to the portal's source. Example: a bidirectional A→B portal gets a return
                // point in B unless some portal runs B→A.
                bool returnOnlyMatches = portal.IsBidirectional
                                                 && portal.DestinationDimension == activeDimension
                                                 && !HasPortalRoute(
                                                     _activePacks.Portals,
                                                     activeDimension,
                                                     portal.SourceDimension);
                if (!sourceMatches && !returnOnlyMatches) continue;

                // Forward portals sit at their source position. Return points sit where travellers
                // arrive, at TargetSpawnPosition.
                var focus = sourceMatches ? portal.SourcePosition : portal.TargetSpawnPosition;
                
                // Example: a key "pack:gate/north" gives the object name "Portal_pack_gate_north".
                string safeName = portal.Key.Value.Replace(':', '_').Replace('/', '_');
                var go = new GameObject("Portal_" + safeName);
                // The parent is attached without keeping world position, and then the world
                // position is set directly.
                go.transform.SetParent(_parent, false);
                go.transform.position = new Vector3((float)focus.X, (float)focus.Y, (float)focus.Z);

                var trig = go.AddComponent<SphereCollider>();
                trig.isTrigger = true;
                trig.radius = (float)portal.ActivationRadius;

                var view = go.AddComponent<IxdeZaPortalTriggerView>();
                // A return point still gets the portal's own source and destination, so its
                // SourceDimension is not the active dimension.
                view.Initialize(
                    portal.Key,
                    portal.SourceDimension,
                    portal.DestinationDimension,
                    portal.ActivationRadius);

                CreatePortalVisual(go.transform, (float)portal.ActivationRadius);

                // Audio is skipped when there is no clip or when running in batch mode.
                if (_hum != null && !UnityEngine.Application.isBatchMode)
                {
                    var source = go.AddComponent<AudioSource>();
                    source.playOnAwake = false;
                    source.loop = true;
                    // The hum is fully 3D and fades linearly from full volume at 2 units to
                    // silence at 18 units.
                    source.spatialBlend = 1f;
                    source.minDistance = 2f;
                    source.maxDistance = 18f;
                    source.rolloffMode = AudioRolloffMode.Linear;
                    source.clip = _hum;
                    IxdeZa.UI.IxdeZaAudioChannel.Bind(
                        source,
                        IxdeZa.UI.IxdeZaAudioGroup.Environment,
                        0.6f);
                    source.Play();
                }

                _portalObjects[portal.Key] = go;
            }
        }

        /// <summary>
        /// Returns true when any portal runs from sourceDimension to destinationDimension. It
        /// indexes directly when the sequence is already a read-only list and otherwise enumerates
        /// it, with the same result either way. Because it is called for every bidirectional
        /// candidate, the scan grows quadratically with the number of portals.
        /// </summary>
        private static bool HasPortalRoute(
            IEnumerable<WorldPortalDefinition> portals,
            ContentKey sourceDimension,
            ContentKey destinationDimension)
        {
            if (portals is IReadOnlyList<WorldPortalDefinition> materialized)
            {
                for (int index = 0; index < materialized.Count; index++)
                {
                    var portal = materialized[index];
                    if (portal.SourceDimension == sourceDimension
                        && portal.DestinationDimension == destinationDimension)
                    {
                        return true;
                    }
                }

                return false;
            }

            foreach (var portal in portals)
            {
                if (portal.SourceDimension == sourceDimension
                    && portal.DestinationDimension == destinationDimension)
                {
                    return true;
                }
            }

            return false;
        }

        private static void CreatePortalVisual(Transform parent, float radius)
        {
            // CreatePrimitive adds a collider. Removing it leaves the sphere trigger as the
            // portal's only collider.
            var vortex = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            vortex.name = "PortalVortexVisual";
            vortex.transform.SetParent(parent, false);
            vortex.transform.localPosition = new Vector3(0f, 1.5f, 0f);
            // Unity's cylinder is 1 unit wide and 2 tall, so the vortex is 3.6 units tall and 0.75
            // × radius wide. A radius of 4 gives a 3-unit-wide column.
            vortex.transform.localScale = new Vector3(radius * 0.75f, 1.8f, radius * 0.75f);
            var c = vortex.GetComponent<Collider>();
            if (c != null) DestroyObject(c);
            var r = vortex.GetComponent<Renderer>();
            if (r != null)
            {
                r.sharedMaterial = VeilMaterial();
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
            }
        }

        /// <summary>
        /// The material is created once and shared by all vortexes of all instances. Clear does not
        /// destroy it.
        /// </summary>
        private static Material _veilMaterial;
        private static Material VeilMaterial()
        {
            if (_veilMaterial != null) return _veilMaterial;
            // Falls back to the URP unlit shader when Sprites/Default is not found.
            var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Universal Render Pipeline/Unlit");
            _veilMaterial = new Material(shader) { name = "PortalVeil", color = new Color(0.62f, 0.45f, 1f, 0.28f) };
            return _veilMaterial;
        }

        /// <summary>
        /// Destroys all portal presentation objects and forgets the current dimension.
        /// </summary>
        public void Clear()
        {
            foreach (var go in _portalObjects.Values)
            {
                // The null check uses Unity's overloaded equality, so objects already destroyed
                // elsewhere are skipped.
                if (go != null) DestroyObject(go);
            }
            _portalObjects.Clear();
            _currentDimension = default;
        }

        private static void DestroyObject(UnityEngine.Object obj)
        {
            if (obj == null) return;
            // In play mode, destruction is deferred to the end of the frame. Outside play mode,
            // the object is destroyed immediately.
            if (UnityEngine.Application.isPlaying) UnityEngine.Object.Destroy(obj);
            else UnityEngine.Object.DestroyImmediate(obj);
        }

        public void Dispose()
        {
            // Repeated calls do nothing. After the first call, SynchronizePortals returns early.
            if (_disposed) return;
            Clear();
            _disposed = true;
        }
    }
    /// <summary>
    /// A plain holder of the portal's identity and radius, attached to each portal object. Its
    /// properties are written only by Initialize.
    /// </summary>
    public sealed class IxdeZaPortalTriggerView : MonoBehaviour
    {
        public ContentKey PortalKey { get; private set; }
        public ContentKey SourceDimension { get; private set; }
        public ContentKey DestinationDimension { get; private set; }
        public double ActivationRadius { get; private set; }

        public void Initialize(
            ContentKey portalKey,
            ContentKey sourceDimension,
            ContentKey destinationDimension,
            double activationRadius)
        {
            PortalKey = portalKey;
            SourceDimension = sourceDimension;
            DestinationDimension = destinationDimension;
            ActivationRadius = activationRadius;
        }
    }
}
