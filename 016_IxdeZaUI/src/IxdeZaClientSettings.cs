/*
 * Holds the player's client options as an immutable settings object whose constructor forces every
 * value into its allowed range, and a mutable draft that a settings screen edits field by field. A
 * draft is filled from settings with Load, edited freely, and turned into a new clamped settings
 * object with ToSettings. Default builds a new object on every access. The draft can apply or
 * detect one of three graphics preset rows. IxdeZaAudioChannel.Apply reads the volume fields.
 */
using IxdeZa.Core.Content;

namespace IxdeZa.UI
{
    public sealed class IxdeZaClientSettings
    {
        /// <summary>
        /// The constructor always stamps this version, whatever the values came from.
        /// </summary>
        public const int CurrentSchemaVersion = 8;
        public const int MinimumViewDistance = 4;
        public const int MaximumViewDistance = 16;
        public const int DefaultViewDistance = 8;
        public const int MaximumShadowQuality = 2;
        public const int MaximumAntiAliasing = 2;
        public const int MaximumEffectsDetail = 2;
        /// <summary>
        /// Lower bound of the EffectsDetail clamp, so effects detail runs from -1 to
        /// MaximumEffectsDetail while the other levels start at 0.
        /// </summary>
        public const int EffectsOff = -1;
        public const int MaximumShadowDistance = 2;
        public const int DefaultShadowDistance = 1;
        public const int MaximumShaderDetail = 2;
        public const int MaximumSimulationDistance = 2;
        public const int DefaultSimulationDistance = 1;
        public const int MaximumDetailDistance = 2;
        public const int MaximumDistantTerrain = 2;
        public const int DefaultDistantTerrain = 1;
        public const float MinimumUiScale = 0.75F;
        public const float MaximumUiScale = 1.50F;
        public const float MinimumMouseSensitivity = 0.10F;
        public const float MaximumMouseSensitivity = 5.00F;

        /// <summary>
        /// Only an invalid locale is rejected. Every other argument is clamped, replaced or
        /// defaulted, so construction never fails for out-of-range numbers.
        /// </summary>
        public IxdeZaClientSettings(
            LocaleId locale,
            float uiScale,
            float masterVolume,
            float mouseSensitivity,
            bool onboardingEnabled,
            float effectsVolume = 1.0F,
            float environmentVolume = 0.70F,
            float musicVolume = 0.40F,
            float uiVolume = 0.60F,
            IxdeZaGameplayInputBindingProfile inputBindings = null,
            int viewDistanceChunks = DefaultViewDistance,
            bool fullscreen = true,
            bool verticalSync = true,
            int frameRateLimit = 0,
            int shadowQuality = 2,
            int antiAliasing = 2,
            bool smoothLighting = true,
            bool bloom = true,
            int effectsDetail = 2,
            int distantTerrain = 1,
            int shadowDistance = DefaultShadowDistance,
            int shaderDetail = 2,
            int simulationDistance = DefaultSimulationDistance,
            int detailDistance = 2,
            bool caveCulling = false)
        {
            if (!locale.IsValid) {
                throw new System.ArgumentException("Client locale must be valid.", "locale");
            }
            SchemaVersion = CurrentSchemaVersion;
            Locale = locale;
            // NaN and infinities go to the minimum rather than the nearest bound. For example,
            // +Infinity for master volume gives 0, not 1.
            UiScale = Clamp(uiScale, MinimumUiScale, MaximumUiScale);
            MasterVolume = Clamp(masterVolume, 0.0F, 1.0F);
            MouseSensitivity = Clamp(
                mouseSensitivity, MinimumMouseSensitivity, MaximumMouseSensitivity);
            OnboardingEnabled = onboardingEnabled;
            EffectsVolume = Clamp(effectsVolume, 0.0F, 1.0F);
            EnvironmentVolume = Clamp(environmentVolume, 0.0F, 1.0F);
            MusicVolume = Clamp(musicVolume, 0.0F, 1.0F);
            UiVolume = Clamp(uiVolume, 0.0F, 1.0F);
            // Null bindings are replaced by a new default profile.
            InputBindings = inputBindings ?? IxdeZaGameplayInputBindingProfile.CreateDefault();
            // Integer levels are clamped without a NaN check; for example, view distance 40
            // becomes 16 and 1 becomes 4.
            ViewDistanceChunks = System.Math.Max(
                MinimumViewDistance, System.Math.Min(MaximumViewDistance, viewDistanceChunks));
            Fullscreen = fullscreen;
            VerticalSync = verticalSync;
            // The limit must equal one of FrameRateLimits exactly; any other value, such as 75,
            // becomes 0.
            FrameRateLimit = System.Array.IndexOf(FrameRateLimits, frameRateLimit) >= 0
                ? frameRateLimit
                : 0;
            ShadowQuality = System.Math.Max(0, System.Math.Min(MaximumShadowQuality, shadowQuality));
            AntiAliasing = System.Math.Max(0, System.Math.Min(MaximumAntiAliasing, antiAliasing));
            SmoothLighting = smoothLighting;
            Bloom = bloom;
            EffectsDetail = System.Math.Max(
                EffectsOff, System.Math.Min(MaximumEffectsDetail, effectsDetail));
            DistantTerrain = System.Math.Max(0, System.Math.Min(MaximumDistantTerrain, distantTerrain));
            ShadowDistance = System.Math.Max(0, System.Math.Min(MaximumShadowDistance, shadowDistance));
            ShaderDetail = System.Math.Max(0, System.Math.Min(MaximumShaderDetail, shaderDetail));
            SimulationDistance = System.Math.Max(
                0, System.Math.Min(MaximumSimulationDistance, simulationDistance));
            DetailDistance = System.Math.Max(0, System.Math.Min(MaximumDetailDistance, detailDistance));
            CaveCulling = caveCulling;
        }

        public int SchemaVersion { get; }
        public LocaleId Locale { get; }
        public float UiScale { get; }
        public float MasterVolume { get; }
        public float MouseSensitivity { get; }
        public bool OnboardingEnabled { get; }
        public float EffectsVolume { get; }
        public float EnvironmentVolume { get; }
        public float MusicVolume { get; }
        public float UiVolume { get; }
        public IxdeZaGameplayInputBindingProfile InputBindings { get; }
        public int ViewDistanceChunks { get; }
        public bool Fullscreen { get; }
        public bool VerticalSync { get; }
        public int FrameRateLimit { get; }
        public int ShadowQuality { get; }
        public int AntiAliasing { get; }
        public bool SmoothLighting { get; }
        public bool Bloom { get; }
        public int EffectsDetail { get; }
        public int DistantTerrain { get; }
        public int ShadowDistance { get; }
        public int ShaderDetail { get; }
        public int SimulationDistance { get; }
        public int DetailDistance { get; }
        public bool CaveCulling { get; }

        /// <summary>
        /// Zero is a valid entry, and it is also the value used for any unlisted limit.
        /// </summary>
        public static readonly int[] FrameRateLimits = { 30, 60, 120, 144, 0 };

        /// <summary>
        /// Each access builds a new instance, so changing one copy's bindings cannot touch another
        /// caller's defaults.
        /// </summary>
        public static IxdeZaClientSettings Default
        {
            get
            {
                return new IxdeZaClientSettings(LocaleId.Parse("vi-VN"), 1.0F, 1.0F, 1.0F, true,
                    1.0F, 0.70F, 0.40F, 0.60F,
                    IxdeZaGameplayInputBindingProfile.CreateDefault(),
                    DefaultViewDistance, true, true, 0,
                    MaximumShadowQuality,
                    MaximumAntiAliasing, true, true,
                    MaximumEffectsDetail,
                    DefaultDistantTerrain,
                    DefaultShadowDistance,
                    MaximumShaderDetail,
                    DefaultSimulationDistance,
                    MaximumDetailDistance,
                    false);
            }
        }

        static float Clamp(float value, float minimum, float maximum)
        {
            // Shared by the float fields so that NaN or infinite input never leaks into the
            // settings.
            if (float.IsNaN(value) || float.IsInfinity(value)) return minimum;
            return System.Math.Max(minimum, System.Math.Min(maximum, value));
        }
    }

    /// <summary>
    /// Fields are public and unchecked here; ranges are enforced only when ToSettings builds the
    /// constructor call.
    /// </summary>
    public sealed class IxdeZaClientSettingsDraft
    {
        public LocaleId Locale;
        public float UiScale, MasterVolume, MouseSensitivity;
        public float EffectsVolume, EnvironmentVolume, MusicVolume, UiVolume;
        public bool OnboardingEnabled;
        public bool Fullscreen, VerticalSync;
        public int ViewDistanceChunks, FrameRateLimit;
        public int ShadowQuality, AntiAliasing, EffectsDetail, DistantTerrain;
        public int ShadowDistance, ShaderDetail, SimulationDistance, DetailDistance;
        public bool SmoothLighting, Bloom, CaveCulling;
        public IxdeZaGameplayInputBindingProfile InputBindings;

        // The first preset row whose fields all match the settings, or -1 when
        // the player has customized a single value.
        public int GraphicsPreset
        {
            get {
                // Only the eight preset fields are compared, so DistantTerrain,
                // SimulationDistance, CaveCulling and view distance never change the result. The
                // default settings match row 2.
                for (int index = 0; index < GraphicsPresets.Length; ++index) {
                    var p = GraphicsPresets[index];
                    if (p.ShadowQuality == ShadowQuality && p.Antialiasing == AntiAliasing
                        && p.Lighting == SmoothLighting && p.Bloom == Bloom
                        && p.Effects == EffectsDetail && p.ShadowDistance == ShadowDistance
                        && p.Shader == ShaderDetail && p.Detail == DetailDistance) {
                        return index;
                    }
                }
                return -1;
            }
        }

        public void ApplyGraphicsPreset(int index)
        {
            // Out-of-range indexes are ignored, so passing back -1 from GraphicsPreset leaves the
            // draft as it is.
            if (index < 0 || index >= GraphicsPresets.Length) return;
            // Only the eight preset fields are overwritten; every other field keeps its value.
            var p = GraphicsPresets[index];
            ShadowQuality = p.ShadowQuality; AntiAliasing = p.Antialiasing;
            SmoothLighting = p.Lighting; Bloom = p.Bloom;
            EffectsDetail = p.Effects; ShadowDistance = p.ShadowDistance;
            ShaderDetail = p.Shader; DetailDistance = p.Detail;
        }

        /// <summary>
        /// Rows run from lowest to highest quality; no row uses EffectsOff.
        /// </summary>
        public static readonly (int ShadowQuality, int Antialiasing, bool Lighting,
            bool Bloom, int Effects, int ShadowDistance, int Shader, int Detail)[]
            GraphicsPresets =
        {
            (0, 0, false, false, 0, 0, 0, 0),
            (1, 0, true, false, 1, 0, 1, 1),
            (2, 2, true, true, 2, 1, 2, 2),
        };

        public IxdeZaClientSettingsDraft(IxdeZaClientSettings source)
        {
            // A null source loads the defaults instead.
            Load(source ?? IxdeZaClientSettings.Default);
        }

        /// <summary>
        /// Requires a non-null source; every field is overwritten, so earlier edits are lost.
        /// </summary>
        public void Load(IxdeZaClientSettings s)
        {
            Locale = s.Locale;
            UiScale = s.UiScale;
            MasterVolume = s.MasterVolume;
            MouseSensitivity = s.MouseSensitivity;
            EffectsVolume = s.EffectsVolume;
            EnvironmentVolume = s.EnvironmentVolume;
            MusicVolume = s.MusicVolume;
            UiVolume = s.UiVolume;
            OnboardingEnabled = s.OnboardingEnabled;
            Fullscreen = s.Fullscreen;
            VerticalSync = s.VerticalSync;
            ViewDistanceChunks = s.ViewDistanceChunks;
            FrameRateLimit = s.FrameRateLimit;
            InputBindings = s.InputBindings;
            ShadowQuality = s.ShadowQuality;
            AntiAliasing = s.AntiAliasing;
            SmoothLighting = s.SmoothLighting;
            Bloom = s.Bloom;
            EffectsDetail = s.EffectsDetail;
            DistantTerrain = s.DistantTerrain;
            ShadowDistance = s.ShadowDistance;
            ShaderDetail = s.ShaderDetail;
            SimulationDistance = s.SimulationDistance;
            DetailDistance = s.DetailDistance;
            CaveCulling = s.CaveCulling;
        }

        /// <summary>
        /// Locale and input bindings survive the reset; all other fields take the default values.
        /// </summary>
        public void ResetToDefaults()
        {
            LocaleId locale = Locale;
            IxdeZaGameplayInputBindingProfile input = InputBindings;
            Load(IxdeZaClientSettings.Default);
            Locale = locale;
            InputBindings = input;
        }

        /// <summary>
        /// The constructor clamps again, so the result can differ from the draft. For example,
        /// UiScale 2.0 comes back as 1.50, and an invalid Locale throws ArgumentException.
        /// </summary>
        public IxdeZaClientSettings ToSettings()
        {
            return new IxdeZaClientSettings(
                Locale,
                UiScale,
                MasterVolume,
                MouseSensitivity,
                OnboardingEnabled,
                EffectsVolume,
                EnvironmentVolume,
                MusicVolume,
                UiVolume,
                InputBindings,
                ViewDistanceChunks,
                Fullscreen,
                VerticalSync,
                FrameRateLimit,
                ShadowQuality,
                AntiAliasing,
                SmoothLighting,
                Bloom,
                EffectsDetail,
                DistantTerrain,
                ShadowDistance,
                ShaderDetail,
                SimulationDistance,
                DetailDistance,
                CaveCulling);
        }
    }
}
