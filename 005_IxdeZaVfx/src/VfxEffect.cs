/*
 * Defines the serialisable data for a particle effect. An effect holds an id, a duration, a loop
 * flag and up to 12 layers, and each layer carries spawn, emission, motion and look settings. The
 * effect's Validate checks its own fields and then each layer's, throwing ArgumentException at the
 * first broken rule. FromJson parses with JsonUtility and validates before returning the result.
 * Sample maps a point in a particle's life to a palette colour. VfxEffectAsset wraps one effect so
 * it can be saved as a ScriptableObject asset.
 */
using System;
using UnityEngine;

namespace IxdeZa.Vfx
{
    /// <summary>
    /// Data description of one effect layer -- a spawn shape, an emission schedule, life and launch
    /// ranges, motion, and a colour/size fade across each particle's life.
    /// </summary>
    [Serializable]
    public sealed class VfxLayer
    {
        /// <summary>Label used in validation messages and inspector lists.</summary>
        public string name = "layer";

        /// <summary>
        /// Header attributes only group fields in the Unity inspector; they do not change what
        /// JsonUtility serialises.
        /// </summary>
        [Header("Spawn")]
        public VfxSpawnShape shape;
        public float radius;
        public bool even;
        public float coneAngle = 25f;
        public int points = 6;
        public int step = 2;
        public Vector3 offset = Vector3.zero;

        public int burst;
        public float rate = 0f;
        public float ratePerMetre = 0f;
        public float startDelay = 0f;
        public float emitDuration = -1f;
        public bool attached = false;
        public bool localSpace = false;
        public float inheritVelocity = 0f;

        [Header("Motion")]
        public Vector2 life = new Vector2(0.4f, 0.8f);
        public Vector2 speed = new Vector2(0f, 1f);
        public Vector3 velocity = Vector3.zero;
        public float gravity = 0f;
        public float drag;
        public bool collide = false;
        public float bounce = 0.3f;
        public float orbitSpeed = 0f;
        public float spin = 0f;

        [Header("Look")]
        public VfxRenderMode render;
        public Vector2 size = new Vector2(0.08f, 0.12f);
        public Vector3 aspect = Vector3.one;
        public float sizeStart = 1f;
        public float sizeEnd = 0f;
        public float flicker;
        public float intensity = 1f;
        public float emission = 1f;
        public float streakLength = 0.04f;
        public Color[] palette =
        {
            Color.white
        };
        public bool paletteStepped = true;

        public void Validate()
        {
            // Life must be positive, with the minimum in x and the maximum in y. Speed and size
            // ranges also keep x <= y, and size may not go below zero.
            if (life.x <= 0f || life.y < life.x)
                throw new ArgumentException($"{name}: life must be > 0 and min <= max.");
            if (speed.y < speed.x || size.y < size.x || size.x < 0f)
                throw new ArgumentException($"{name}: ranges must be min <= max.");
            if (burst < 0 || rate < 0f || ratePerMetre < 0f)
                throw new ArgumentException($"{name}: emission counts must be >= 0.");
            if (palette == null || palette.Length == 0)
                throw new ArgumentException($"{name}: palette needs at least one colour.");
            // Hard caps: bursts up to 512, rate up to 2000 and per-metre rate up to 200. Zero is
            // allowed for all three.
            if (burst > 512 || rate > 2000f || ratePerMetre > 200f)
                throw new ArgumentException($"{name}: emission is beyond the effect budget.");
            if (shape == VfxSpawnShape.Star)
            {
                // For example, 6 points allows a step from 1 to 5; the check runs only for the
                // Star shape.
                if (points < 3 || points > 24 || step < 1 || step >= points)
                    throw new ArgumentException($"{name}: a star needs 3..24 points and a step of 1..points-1.");
            }
        }

        /// <summary>Colour at 0..1 of the particle's life, blending between the palette's stops, or held flat on each one.</summary>
        public Color Sample(float t)
        {
            // A single colour is returned as is, which also avoids the Length - 2 index below
            // going negative.
            if (palette.Length == 1)
                return palette[0];

            // Scales t into stop space. With 3 colours, t = 0.6 becomes 1.2, low = 1, and smooth
            // mode lerps palette[1] to palette[2] by 0.2. At t = 1 the value is 2, low is capped
            // at 1 and the lerp reaches palette[2] exactly.
            t = Mathf.Clamp01(t) * (palette.Length - 1);
            int low = Mathf.Min(Mathf.FloorToInt(t), palette.Length - 2);
            if (!paletteStepped)
                return Color.Lerp(palette[low], palette[low + 1], t - low);
            // Stepped mode rounds to the nearest stop, so each colour holds for half a segment
            // either side: 1.2 gives palette[1] and 1.6 gives palette[2].
            return palette[Mathf.Min(Mathf.RoundToInt(t), palette.Length - 1)];
        }
    }

    /// <summary>
    /// A spell's (or any impact's) whole look, one-off or looped, made of <see cref="VfxLayer"/>s,
    /// stored and loaded as JSON.
    /// </summary>
    [Serializable]
    public sealed class VfxEffect
    {
        public string id = "effect";
        public float duration = 1f;
        public bool loop;

        /// <summary>The stacked layers, each with its own emission schedule, motion and fade.</summary>
        public VfxLayer[] layers = Array.Empty<VfxLayer>();

        public void Validate()
        {
            if (string.IsNullOrWhiteSpace(id))
                throw new ArgumentException("Effect id is required.");
            // Written as !(duration > 0f) so NaN also fails; infinity is rejected separately.
            if (!(duration > 0f) || float.IsInfinity(duration))
                throw new ArgumentException($"{id}: duration must be > 0.");
            if (layers == null || layers.Length == 0)
                throw new ArgumentException($"{id}: at least one layer is required.");
            if (layers.Length > 12)
                throw new ArgumentException($"{id}: at most 12 layers.");
            // Null layers are checked first so the per-layer Validate is never called on null.
            foreach (var layer in layers)
            {
                if (layer == null)
                    throw new ArgumentException($"{id}: null layer.");
                layer.Validate();
            }
        }

        /// <summary>
        /// JsonUtility writes the public serialisable fields, including every layer; pretty adds
        /// indentation.
        /// </summary>
        public string ToJson(bool pretty = true) => JsonUtility.ToJson(this, pretty);

        public static VfxEffect FromJson(string json)
        {
            var effect = JsonUtility.FromJson<VfxEffect>(json);
            // A null parse result is turned into an ArgumentException, and Validate runs before
            // returning, so a returned effect has passed every rule above.
            if (effect == null)
                throw new ArgumentException("Empty effect JSON.");
            effect.Validate();
            return effect;
        }
    }

    /// <summary>Optional asset wrapper for an effect wired into a prefab or spell slot.</summary>
    [CreateAssetMenu(fileName = "VfxEffect", menuName = "IxdeZa/VFX Effect")]
    public sealed class VfxEffectAsset : ScriptableObject
    {
        /// <summary>
        /// A new asset starts with the default effect: id "effect", duration 1 and no layers. Until
        /// a layer is added, it does not pass Validate.
        /// </summary>
        public VfxEffect effect = new VfxEffect();
    }
}
