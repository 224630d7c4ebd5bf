using System;
using UnityEngine;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Publishes a global point-light cutoff so that attenuation fades to exact zero
    /// once a light's influence drops below EndShare of its strength. Setting the
    /// environment switch to "0" disables the cutoff.
    /// </summary>
    public static class IxdeZaPointLightReach
    {
        public const float EndShare = 0.02f;
        public static bool Enabled { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Install()
        {
            // Any value other than "0", including an unset variable, turns the cutoff on.
            Apply(Environment.GetEnvironmentVariable("IXDEZA_LIGHT_REACH") != "0");
        }

        public static void Apply(bool enabled)
        {
            Enabled = enabled;
            Shader.SetGlobalVector(CutoffId, Cutoff(enabled ? EndShare : 0f));
        }

        public static Vector4 Cutoff(float share)
        {
            // Shares outside (0, 1) publish the zero vector, the same value Apply(false) sends.
            if (share <= 0f || share >= 1f) return Vector4.zero;
            // With share 0.02, x and z both equal 0.02 / 0.98, about 0.0204, and y is 0.02.
            return new Vector4(1f / (1f / share - 1f), share, 1f / (1f - share) - 1f, 0f);
        }

        public static float ReachOf(float shaderRange, float share = EndShare)
        {
            // The reach grows as share shrinks: range 4 and share 0.02 give sqrt(4 * 49) = 14. A
            // share of zero or below means no cutoff, so the reach is infinite.
            return share <= 0f ? float.PositiveInfinity
                : Mathf.Sqrt(shaderRange * (1f / share - 1f));
        }

        private static readonly int CutoffId = Shader.PropertyToID("_VPPointLightCutoff");
    }
}
