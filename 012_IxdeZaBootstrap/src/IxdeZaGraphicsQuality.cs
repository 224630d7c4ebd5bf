using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using VoxelPlay;
using IxdeZa.Bootstrap.Vfx;
using IxdeZa.UI;
using IxdeZa.Vfx;

namespace IxdeZa.Bootstrap {
    /// <summary>
    /// Applies the user's graphics settings to the engine. The world, the camera, the sun light
    /// and the post stack are set directly; nothing is saved in the world.
    /// </summary>
    public static class IxdeZaGraphicsQuality {
        public static bool AntiAliasingNeedsPostProcessing { get; private set; }
        /// <summary>Bloom threshold used for the world's glow.</summary>
        public const float WorldGlowThreshold = .95f;
        /// <summary>Effects density per effects detail level.</summary>
        public static readonly float[] EffectsDensity = { .35f, .65f, 1f };
        /// <summary>
        /// Null settings change nothing. Costly engine changes are written only when the value
        /// differs.
        /// </summary>
        public static void Apply(VoxelPlayEnvironment environment, Camera camera, IxdeZaClientSettings settings) {
            if (settings == null) return;
            if (IxdeZaPostProcessing.Enabled != settings.Bloom) IxdeZaPostProcessing.Enabled = settings.Bloom;
            IxdeZaPostProcessing.Threshold = WorldGlowThreshold;
            // Any value of -1 or below turns effects off. Higher values clamp: 0 gives .35, and 2
            // or more gives 1.
            bool effectsOff = settings.EffectsDetail <= -1;
            float effectsDensity = effectsOff ? 0f : EffectsDensity[Mathf.Clamp(settings.EffectsDetail, 0, EffectsDensity.Length - 1)];
            IxdeZaVoxelVfx.Density = effectsDensity;
            IxdeZaVoxelVfx.Enabled = !effectsOff;
            VfxSimulation.Density = effectsDensity;
            ApplyShadowRange(settings.ShadowDistance);
            AntiAliasingNeedsPostProcessing = settings.AntiAliasing > 0;
            if (camera != null) {
                var universal = camera.GetUniversalAdditionalCameraData();
                if (universal != null) {
                    // 0 is none and 1 is FXAA; any value above 1 selects SMAA.
                    universal.antialiasing = settings.AntiAliasing == 0 ? AntialiasingMode.None : settings.AntiAliasing == 1 ? AntialiasingMode.FastApproximateAntialiasing : AntialiasingMode.SubpixelMorphologicalAntiAliasing;
                    universal.antialiasingQuality = AntialiasingQuality.High;
                    universal.renderShadows = settings.ShadowQuality > 0;
                }
            }
            // Off, hard or soft sun shadows.
            var sun = environment != null && environment.sun != null ? environment.sun : RenderSettings.sun;
            // 0 is none, 1 is hard, and any other value is soft. The camera renders shadows only
            // above 0.
            SunShadows = settings.ShadowQuality == 0 ? LightShadows.None : settings.ShadowQuality == 1 ? LightShadows.Hard : LightShadows.Soft;
            if (sun != null) sun.shadows = SunShadows;
            if (environment != null && environment.enableSmoothLighting != settings.SmoothLighting) {
                environment.enableSmoothLighting = settings.SmoothLighting;
                // A redraw happens only once the world is initialized.
                if (environment.initialized) environment.Redraw(false);
            }
            ApplyShaderDetail(environment, settings.ShaderDetail);
            if (environment != null) environment.enableChunkOcclusionCulling = settings.CaveCulling;
        }
        /// <summary>The sun shadow mode last applied.</summary>
        public static LightShadows SunShadows { get; private set; } = LightShadows.Soft;
        /// <summary>(distance, cascades) per shadow distance setting. The middle setting keeps the
        /// project's own values.</summary>
        public static readonly (float Distance, int Cascades)[] ShadowRanges = { (30f, 2), (50f, 4), (90f, 4) };

        // The asset's own shadow values, read once so they can be put back.
        private static UniversalRenderPipelineAsset _shadowAsset;
        private static float _shippedShadowDistance;
        private static int _shippedShadowCascades;

        /// <summary>
        /// The setting is clamped to 0..2. Setting 1 uses the asset's values read on first sight,
        /// not the (50, 4) entry. When the pipeline asset changes, the previous asset is restored
        /// before the new values are read. The quit handler is removed before adding, so it is
        /// registered once.
        /// </summary>
        public static void ApplyShadowRange(int shadowDistance) {
            if (GraphicsSettings.currentRenderPipeline is not UniversalRenderPipelineAsset asset) return;
            if (asset != _shadowAsset) {
                RestoreShadowRange();
                _shadowAsset = asset;
                _shippedShadowDistance = asset.shadowDistance;
                _shippedShadowCascades = asset.shadowCascadeCount;
                UnityEngine.Application.quitting -= RestoreShadowRange;
                UnityEngine.Application.quitting += RestoreShadowRange;
            }
            var range = ShadowRanges[Mathf.Clamp(shadowDistance, 0, ShadowRanges.Length - 1)];
            // Examples: 0 gives (30, 2), 7 gives (90, 4), and 1 gives the asset's own pair.
            if (shadowDistance == 1) range = (_shippedShadowDistance, _shippedShadowCascades);
            if (!Mathf.Approximately(asset.shadowDistance, range.Distance)) asset.shadowDistance = range.Distance;
            if (asset.shadowCascadeCount != range.Cascades) asset.shadowCascadeCount = range.Cascades;
        }

        /// <summary>Puts back the shadow values read off the asset.</summary>
        public static void RestoreShadowRange() {
            // A destroyed asset compares equal to null under Unity's equality. Clearing the field
            // drops the stale reference without writing to it.
            if (_shadowAsset == null) { _shadowAsset = null; return; }
            _shadowAsset.shadowDistance = _shippedShadowDistance;
            _shadowAsset.shadowCascadeCount = _shippedShadowCascades;
            // Cleared so a second restore writes nothing.
            _shadowAsset = null;
        }

        /// <summary>
        /// Material-level detail. Normal and up use HQ filtering, High adds per-pixel lights and
        /// transparent bling. Materials are only updated when something changed.
        /// </summary>
        public static void ApplyShaderDetail(VoxelPlayEnvironment environment, int detail) {
            // Detail 0 or below turns all three off; 2 or above turns all on.
            if (environment == null) return;
            bool hq = detail >= 1, pixelLights = detail >= 2, bling = detail >= 2;
            if (environment.hqFiltering == hq && environment.usePixelLights == pixelLights && environment.transparentBling == bling) return;
            environment.hqFiltering = hq;
            environment.usePixelLights = pixelLights;
            environment.transparentBling = bling;
            // Before initialization only the flags are set.
            if (environment.initialized) environment.UpdateMaterialProperties();
        }
    }
}
