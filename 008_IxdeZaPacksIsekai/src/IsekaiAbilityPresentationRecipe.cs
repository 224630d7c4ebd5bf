/*
 * Holds the authoring data for one ability visual as a Unity asset: the effect key it applies to,
 * the expected effect family, the visual kind, and its colour, scale, lifetime, spawn offset and
 * trail settings. Configure checks every value and stores them only when all of them pass.
 * Validate feeds the serialized fields back through Configure, so assets edited in the inspector
 * get the same checks. LoadAll returns every recipe found under ResourcePath.
 */
using System;
using UnityEngine;
using IxdeZa.Core.Content;

namespace IxdeZa.Packs.Isekai
{
    [CreateAssetMenu(fileName = "AbilityPresentationRecipe", menuName = "IxdeZa/Isekai/Ability Presentation Recipe")]
    public sealed class IsekaiAbilityPresentationRecipe : ScriptableObject
    {
        /// <summary>
        /// Folder, relative to Resources, that LoadAll searches.
        /// </summary>
        public const string ResourcePath = "Worlds/Isekai/Abilities/Presentation";

        [SerializeField] private string effectKey;
        [SerializeField] private AbilityEffectFamily expectedFamily;
        [SerializeField] private IsekaiAbilityVisualKind visualKind;
        [SerializeField] private Color color = Color.white;
        /// <summary>
        /// The Min attributes only clamp values in the inspector; Configure enforces the stricter
        /// runtime rules, such as a start scale and minimum lifetime above zero.
        /// </summary>
        [SerializeField, Min(0.01f)] private float startScale = 0.25f;
        [SerializeField, Min(0f)] private float endScale = 0.25f;
        [SerializeField, Min(0.01f)] private float minimumLifetimeSeconds = 0.2f;
        [SerializeField, Min(0f)] private float authoredLifetimeScale = 1f;
        [SerializeField, Min(0f)] private float spawnOffset = 0.4f;
        [SerializeField] private bool useTrail;
        [SerializeField, Min(0f)] private float trailTime = 0.2f;

        /// <summary>
        /// Parsed from the stored string on every access rather than cached.
        /// </summary>
        public ContentKey EffectKey => ContentKey.Parse(effectKey);
        public AbilityEffectFamily ExpectedFamily => expectedFamily;
        public IsekaiAbilityVisualKind VisualKind => visualKind;
        public Color Color => color;
        public float StartScale => startScale;
        public float EndScale => endScale;
        public float MinimumLifetimeSeconds => minimumLifetimeSeconds;
        public float AuthoredLifetimeScale => authoredLifetimeScale;
        public float SpawnOffset => spawnOffset;
        public bool UseTrail => useTrail;
        public float TrailTime => trailTime;

        public void Configure(
            ContentKey effect,
            AbilityEffectFamily family,
            IsekaiAbilityVisualKind kind,
            Color visualColor,
            float visualStartScale,
            float visualEndScale,
            float minimumLifetime,
            float lifetimeScale,
            float visualSpawnOffset,
            bool trail,
            float visualTrailTime)
        {
            if (!effect.IsValid)
            {
                throw new ArgumentException("Presentation effect key must be valid.", nameof(effect));
            }

            if (!Enum.IsDefined(typeof(AbilityEffectFamily), family) || family == AbilityEffectFamily.None)
            {
                throw new ArgumentOutOfRangeException(nameof(family));
            }

            if (!Enum.IsDefined(typeof(IsekaiAbilityVisualKind), kind))
            {
                throw new ArgumentOutOfRangeException(nameof(kind));
            }

            // Every colour channel must be finite, but channels outside 0 to 1 are still allowed.
            if (!IsFinite(visualColor.r) || !IsFinite(visualColor.g) ||
                !IsFinite(visualColor.b) || !IsFinite(visualColor.a))
            {
                throw new ArgumentOutOfRangeException(nameof(visualColor));
            }

            // The start scale must be positive, while the end scale may be zero so that a visual
            // can shrink to nothing.
            if (!IsFinite(visualStartScale) || visualStartScale <= 0f)
            {
                throw new ArgumentOutOfRangeException(nameof(visualStartScale));
            }

            if (!IsFinite(visualEndScale) || visualEndScale < 0f)
            {
                throw new ArgumentOutOfRangeException(nameof(visualEndScale));
            }

            // A positive minimum lifetime ensures the controller never computes progress against a
            // zero lifetime.
            if (!IsFinite(minimumLifetime) || minimumLifetime <= 0f)
            {
                throw new ArgumentOutOfRangeException(nameof(minimumLifetime));
            }

            if (!IsFinite(lifetimeScale) || lifetimeScale < 0f)
            {
                throw new ArgumentOutOfRangeException(nameof(lifetimeScale));
            }

            if (!IsFinite(visualSpawnOffset) || visualSpawnOffset < 0f)
            {
                throw new ArgumentOutOfRangeException(nameof(visualSpawnOffset));
            }

            if (!IsFinite(visualTrailTime) || visualTrailTime < 0f)
            {
                throw new ArgumentOutOfRangeException(nameof(visualTrailTime));
            }

            // Fields are assigned only after every check passes, so a rejected call leaves the
            // recipe unchanged; the key is stored as its Value string, which EffectKey parses
            // back.
            effectKey = effect.Value;
            expectedFamily = family;
            visualKind = kind;
            color = visualColor;
            startScale = visualStartScale;
            endScale = visualEndScale;
            minimumLifetimeSeconds = minimumLifetime;
            authoredLifetimeScale = lifetimeScale;
            spawnOffset = visualSpawnOffset;
            useTrail = trail;
            trailTime = visualTrailTime;
        }

        /// <summary>
        /// Round-trips the current fields through Configure: when they are valid it rewrites the
        /// same values, and otherwise it throws, naming the offending parameter.
        /// </summary>
        public void Validate()
        {
            Configure(
                EffectKey,
                expectedFamily,
                visualKind,
                color,
                startScale,
                endScale,
                minimumLifetimeSeconds,
                authoredLifetimeScale,
                spawnOffset,
                useTrail,
                trailTime);
        }

        /// <summary>
        /// May return an empty array when no assets exist at the path; the controller's Initialize
        /// rejects an empty recipe set.
        /// </summary>
        public static IsekaiAbilityPresentationRecipe[] LoadAll()
        {
            return Resources.LoadAll<IsekaiAbilityPresentationRecipe>(ResourcePath);
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
