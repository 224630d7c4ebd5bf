using System.Collections.Generic;
using UnityEngine;

namespace IxdeZa.Bootstrap
{
    // IxdeZaDetailCulling.Group - distance culling for per-block visuals in the
    // simulation region. Renderers that are far from the camera are switched off with
    // Renderer.forceRenderingOff, which skips their draw but keeps the hierarchy active,
    // so component updates are unaffected.
    //
    // The hysteresis band prevents oscillation at the boundary: a renderer hides once it
    // is beyond Distance and returns only once it is within Distance - Hysteresis, so
    // crossing the boundary while walking does not toggle every frame.
    public static class IxdeZaDetailCulling
    {
        public const float Hysteresis = 4f;

        public static readonly float[] Distances = new[] { 64f, 96f, 160f };

        public static float Distance = 160f;

        public static void Configure(int detailDistance)
        {
            // Out-of-range settings clamp to the ends: -1 selects 64 and 7 selects 160.
            Distance = Distances[Mathf.Clamp(detailDistance, 0, Distances.Length - 1)];
        }

        public static bool ShouldHide(float distance, bool hiddenNow)
        {
            // A zero or negative Distance turns culling off, so nothing is ever hidden.
            if (Distance <= 0f)
            {
                return false;
            }

            // With Distance 160, a shown group hides beyond 160 and, once hidden, shows again only
            // at 156 or closer.
            return hiddenNow ? distance > Distance - Hysteresis : distance > Distance;
        }

        // Group of renderers under one root, sharing one distance decision. Renderers are
        // listed only when hiding starts with an empty list or when the periodic rescan
        // comes around, so steady-state updates do no allocation.
        public sealed class Group
        {
            private const int RescanInterval = 120;

            private readonly List<Renderer> _renderers = new List<Renderer>();
            private readonly List<Renderer> _hiddenByUs = new List<Renderer>();
            private int _listedFrame = int.MinValue;

            public bool Hidden { get; private set; }

            public void Apply(GameObject root, Vector3 position)
            {
                if (root == null)
                {
                    return;
                }

                var simulation = IxdeZaSimulationChunks.Current;
                // Without a current simulation region the group is always shown.
                bool shouldHide = simulation != null && ShouldHide(
                    Vector3.Distance(position, simulation.CameraPosition), Hidden);
                int frame = Time.frameCount;
                bool due = frame - _listedFrame >= RescanInterval;
                // Nothing to do when the state is unchanged. The exception is a hidden group,
                // which relists its renderers every RescanInterval frames to catch children added
                // since.
                if (shouldHide == Hidden && (!shouldHide || !due))
                {
                    return;
                }

                if (shouldHide)
                {
                    if (due || _renderers.Count == 0)
                    {
                        _listedFrame = frame;
                        root.GetComponentsInChildren(true, _renderers);
                    }

                    Hidden = true;
                    foreach (Renderer renderer in _renderers)
                    {
                        // Renderers already off are skipped. Ones turned off elsewhere stay off
                        // after Show, and ones this group hid on an earlier pass are not recorded
                        // twice.
                        if (renderer == null || renderer.forceRenderingOff)
                        {
                            continue;
                        }

                        renderer.forceRenderingOff = true;
                        // Show re-enables only the renderers recorded here.
                        _hiddenByUs.Add(renderer);
                    }
                }
                else
                {
                    Show();
                }
            }

            public void Show()
            {
                foreach (var renderer in _hiddenByUs)
                {
                    if (renderer != null)
                    {
                        renderer.forceRenderingOff = false;
                    }
                }

                _hiddenByUs.Clear();
                Hidden = false;
            }
        }
    }
}
