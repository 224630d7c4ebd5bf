using UnityEngine;

namespace IxdeZa.Bootstrap
{
    /// <summary>The Nexus's own Voxel Light path, reused rather than duplicated — the same fixed,
    /// depth-clamped lights that make a campfire read in the dark. We give the Nexus's four lights
    /// a short life here: a spell flash is four fast pops, never a pool of lingering lamps.</summary>
    public sealed class IxdeZaSpellLights : MonoBehaviour
    {
        /// <summary>
        /// A flash holds its peak for HoldSeconds, then falls quadratically to exactly zero at
        /// FlashSeconds.
        /// </summary>
        public const float FlashSeconds = 0.9f;
        public const float HoldSeconds = 0.3f;

        /// <summary>
        /// Only four lights exist. A fifth flash reuses the oldest slot and cuts its fade short.
        /// </summary>
        private const int Count = 4;
        private readonly Light[] _lights = new Light[Count];
        private readonly float[] _age = new float[Count];
        private readonly float[] _peak = new float[Count];
        private int _next;

        /// <summary>
        /// Arcane and Physical both fall to the violet default.
        /// </summary>
        public static Color ColourOf(IxdeZaSpellSound.Element element)
        {
            return element switch
            {
                IxdeZaSpellSound.Element.Fire => new Color(1f, 0.55f, 0.18f),
                IxdeZaSpellSound.Element.Frost => new Color(0.55f, 0.85f, 1f),
                IxdeZaSpellSound.Element.Light => new Color(1f, 0.92f, 0.55f),
                IxdeZaSpellSound.Element.Lightning => new Color(0.7f, 0.85f, 1f),
                IxdeZaSpellSound.Element.Ward => new Color(0.4f, 0.8f, 1f),
                IxdeZaSpellSound.Element.Wind => new Color(0.75f, 1f, 0.85f),
                IxdeZaSpellSound.Element.Stone => new Color(0.9f, 0.8f, 0.6f),
                _ => new Color(0.7f, 0.45f, 1f)
            };
        }

        /// <summary>A flash fades quickly at first and then lingers — the way a glow leaves an after-image.
        /// Pure, so the feel of it is testable.</summary>
        public static float Intensity(float age, float peak)
        {
            // Ages outside the flash return zero, which Update takes as the signal to switch the
            // light off.
            if (age < 0f || age >= FlashSeconds)
            {
                return 0f;
            }
            if (age < HoldSeconds)
            {
                return peak;
            }
            // At age 0.6 s the fall is 0.5, so intensity is peak × 0.25.
            float fall = (age - HoldSeconds) / (FlashSeconds - HoldSeconds);
            return peak * (1f - fall) * (1f - fall);
        }

        public void Flash(Vector3 at, Color colour, float strength)
        {
            int slot = _next;
            _next = (_next + 1) % Count;
            var light = _lights[slot];
            // Each slot's light is created on its first flash and reused after that.
            if (light == null)
            {
                var host = new GameObject($"Spell flash {slot}");
                host.transform.SetParent(transform, false);
                light = host.AddComponent<Light>();
                light.type = LightType.Point;
                light.shadows = LightShadows.None;
                light.range = 10f;
                // The Nexus proves its own quality: any of its lights fails the audit, so
                // the player's flash is depth-clamped like every pack's path lamps.
                IxdeZaOfflineCompositionRoot.AttachVoxelLight(host);
                _lights[slot] = light;
            }
            light.transform.position = at;
            light.color = colour;
            _age[slot] = 0f;
            // Strength is clamped to 0.2–2, so peak intensity ranges from 1.4 to 14.
            _peak[slot] = Mathf.Clamp(strength, 0.2f, 2f) * 7f;
            light.intensity = _peak[slot];
            light.enabled = true;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            for (int i = 0; i < Count; i++)
            {
                var light = _lights[i];
                if (light == null || !light.enabled)
                {
                    continue;
                }
                _age[i] += dt;
                float now = Intensity(_age[i], _peak[i]);
                // Once disabled, the light is skipped until the next Flash re-enables it.
                if (now <= 0f)
                {
                    light.enabled = false;
                }
                else
                {
                    light.intensity = now;
                }
            }
        }
    }
}
