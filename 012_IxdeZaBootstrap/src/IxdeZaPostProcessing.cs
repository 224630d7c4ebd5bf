using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Post processing owned at runtime rather than authored as scene content.
    ///
    /// <para>The profiles are built in code and hang on global volumes created under this
    /// component, so there is no asset and no component reference to keep in step.</para>
    ///
    /// <para>The main volume drives Bloom and sets tonemapping to none; a second volume
    /// carries the abyss grade.</para>
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class IxdeZaPostProcessing : MonoBehaviour
    {
        /// <summary>
        /// Stored as an int, 1 for on and 0 for off. A missing key reads as on.
        /// </summary>
        public const string PrefKey = "IxdeZa.Graphics.Bloom";

        /// <summary>
        /// Default luminance threshold for bloom.
        /// </summary>
        public const float BloomThreshold = 1.05f;
        public const float BloomIntensity = 1.4f;

        /// <summary>
        /// Static, so it is shared by every instance and survives this component. It stays null
        /// until the getter first reads PlayerPrefs.
        /// </summary>
        static bool? _enabled;

        Bloom _bloom;
        Volume _volume;
        VolumeProfile _profile;
        Camera _camera;
        bool _cameraWasHdr;
        bool _cameraHadPost;

        public static bool Enabled
        {
            get
            {
                if (!_enabled.HasValue)
                {
                    _enabled = PlayerPrefs.GetInt(PrefKey, 1) != 0;
                }

                return _enabled.Value;
            }
            set
            {
                _enabled = value;
                PlayerPrefs.SetInt(PrefKey, value ? 1 : 0);
            }
        }

        /// <summary>
        /// True while this component has taken over the current camera's HDR and post-processing
        /// flags.
        /// </summary>
        public bool Active { get; private set; }

        /// <summary>
        /// Returns the host's component, adding it if missing.
        /// </summary>
        public static IxdeZaPostProcessing For(GameObject host)
        {
            // DisallowMultipleComponent keeps this to one per host.
            var existing = host.GetComponent<IxdeZaPostProcessing>();
            return existing != null ? existing : host.AddComponent<IxdeZaPostProcessing>();
        }

        void LateUpdate()
        {
            // Runs first and without regard to camera, so the abyss values are current when the
            // wanted check reads AbyssWanted.
            ServiceAbyssGrade();

            // Keep the bloom threshold in step with the static setting.
            if (_bloom != null && !Mathf.Approximately(_bloom.threshold.value, Threshold))
            {
                _bloom.threshold.Override(Threshold);
            }

            // Post stays on the camera for anti-aliasing or the abyss grade even with bloom off.
            // In that case only the bloom volume is disabled. Batch mode never takes over.
            var wanted = (Enabled || IxdeZaGraphicsQuality.AntiAliasingNeedsPostProcessing || AbyssWanted)
                         && !Application.isBatchMode;
            var camera = Camera.main;

            // A different camera needs its flags taken from the one it replaces, so that is a
            // restore followed by a fresh apply rather than two flags quietly crossing over.
            if (camera != _camera)
            {
                Restore();
                _camera = null;
                Active = false;
            }

            if (wanted == Active && camera == _camera)
            {
                // When already active, only the bloom volume follows Enabled, so toggling bloom
                // does not hand the camera back while something else still needs post.
                if (Active && _volume != null && _volume.enabled != Enabled)
                {
                    _volume.enabled = Enabled;
                    Publish();
                }

                return;
            }

            // A null Camera.main, for example when no camera is tagged MainCamera, restores and
            // stays inactive.
            if (!wanted || camera == null)
            {
                Restore();
                Active = false;
                Publish();
                return;
            }

            _camera = camera;
            // Captured before the overwrite below so that Restore can put them back.
            _cameraWasHdr = camera.allowHDR;
            var data = camera.GetUniversalAdditionalCameraData();
            _cameraHadPost = data != null && data.renderPostProcessing;

            camera.allowHDR = true;
            if (data != null)
            {
                data.renderPostProcessing = true;
            }

            _volume = EnsureVolume();
            _volume.enabled = Enabled;
            Active = true;
            Publish();
        }

        void Publish()
        {
            // Tell the shared VFX system whether HDR output is live.
            if (IxdeZa.Vfx.VfxSystem.Shared != null)
            {
                // HDR is reported only when bloom itself is on, not when post runs only for
                // anti-aliasing or the abyss grade.
                IxdeZa.Vfx.VfxSystem.Shared.HdrOutput = Active && Enabled;
            }
        }

        /// <summary>
        /// Builds the bloom volume once: Bloom plus a tonemapping override set to none.
        /// </summary>
        Volume EnsureVolume()
        {
            if (_volume != null)
            {
                return _volume;
            }

            _profile = ScriptableObject.CreateInstance<VolumeProfile>();
            _profile.name = "IxdeZa Runtime Bloom";

            var bloom = _profile.Add<Bloom>(true);
            _bloom = bloom;
            bloom.threshold.Override(Threshold);
            bloom.intensity.Override(BloomIntensity);
            bloom.scatter.Override(0.7f);
            bloom.highQualityFiltering.Override(false);
            _profile.Add<Tonemapping>(true).mode.Override(TonemappingMode.None);

            var host = new GameObject("IxdeZa Post Processing");
            host.transform.SetParent(transform, false);
            var volume = host.AddComponent<Volume>();
            volume.isGlobal = true;
            // Below the abyss volume's 60. Where volumes override the same setting, the higher
            // priority wins.
            volume.priority = 50f;
            volume.sharedProfile = _profile;
            _volume = volume;
            return volume;
        }

        /// <summary>
        /// The 0.001 cut-off lets tiny leftover values turn the grade fully off.
        /// </summary>
        static bool AbyssWanted => AbyssGrade > 0.001f || AbyssPulse > 0.001f;

        /// <summary>
        /// Mutable at runtime. LateUpdate copies a change into the bloom, and Approximately avoids
        /// re-overriding it every frame.
        /// </summary>
        public static float Threshold = BloomThreshold;

        // ------------------------------------------------------------------
        // The abyss grade.
        //
        // Desaturation, contrast, exposure, tint, vignette and chromatic split driven
        // by AbyssGrade and AbyssPulse. It rides its own volume rather than the bloom
        // one, at a higher priority.
        // ------------------------------------------------------------------

        public static float AbyssGrade;
        public static float AbyssPulse;

        Volume _abyssVolume;
        VolumeProfile _abyssProfile;
        ColorAdjustments _abyssColour;
        Vignette _abyssEdge;
        ChromaticAberration _abyssSplit;

        void ServiceAbyssGrade()
        {
            if (!AbyssWanted)
            {
                if (_abyssVolume != null && _abyssVolume.enabled)
                {
                    _abyssVolume.enabled = false;
                }

                return;
            }

            if (_abyssVolume == null)
            {
                _abyssProfile = ScriptableObject.CreateInstance<VolumeProfile>();
                _abyssProfile.name = "IxdeZa Abyss Grade";
                _abyssColour = _abyssProfile.Add<ColorAdjustments>(true);
                _abyssEdge = _abyssProfile.Add<Vignette>(true);
                _abyssSplit = _abyssProfile.Add<ChromaticAberration>(true);

                var host = new GameObject("IxdeZa Abyss Grade");
                host.transform.SetParent(transform, false);
                _abyssVolume = host.AddComponent<Volume>();
                _abyssVolume.isGlobal = true;

                // Above the bloom volume.
                _abyssVolume.priority = 60f;
                _abyssVolume.sharedProfile = _abyssProfile;
            }

            // Examples: grade 1 with pulse 0 gives saturation -38, contrast 16 and exposure -0.2.
            // Both at 1 give -58, 30 and -0.55.
            var grade = Mathf.Clamp01(AbyssGrade);
            var pulse = Mathf.Clamp01(AbyssPulse);

            _abyssVolume.enabled = true;
            _abyssVolume.weight = 1f;

            _abyssColour.saturation.Override(-38f * grade - 20f * pulse);
            _abyssColour.contrast.Override(16f * grade + 14f * pulse);
            _abyssColour.postExposure.Override(-0.2f * grade - 0.35f * pulse);
            // Max rather than sum, so the tint never goes past its full value.
            _abyssColour.colorFilter.Override(Color.Lerp(Color.white, new Color(1f, 0.74f, 0.78f, 1f), Mathf.Max(grade, pulse)));

            _abyssEdge.color.Override(new Color(0.22f, 0f, 0.03f, 1f));
            // With clamped inputs this is at most 0.28 + 0.32 = 0.6.
            _abyssEdge.intensity.Override(Mathf.Clamp01(0.28f * grade + 0.32f * pulse));
            _abyssEdge.smoothness.Override(0.5f);

            // Driven by pulse only, so a steady grade has no split.
            _abyssSplit.intensity.Override(0.7f * pulse);
        }

        void Restore()
        {
            // The bloom volume is disabled even when no camera was taken. Camera flags are put
            // back only if one was.
            if (_volume != null)
            {
                _volume.enabled = false;
            }

            if (_camera == null)
            {
                return;
            }

            _camera.allowHDR = _cameraWasHdr;
            var data = _camera.GetUniversalAdditionalCameraData();
            if (data != null)
            {
                data.renderPostProcessing = _cameraHadPost;
            }
        }

        void OnDisable()
        {
            Restore();
            Active = false;
            _camera = null;
            Publish();
        }

        /// <summary>
        /// Profiles made with CreateInstance are not assets and need an explicit Destroy. OnDisable
        /// runs before this, so the camera flags are already restored.
        /// </summary>
        void OnDestroy()
        {
            if (_volume != null)
            {
                Destroy(_volume.gameObject);
            }

            if (_profile != null)
            {
                Destroy(_profile);
            }

            if (_abyssVolume != null)
            {
                Destroy(_abyssVolume.gameObject);
            }

            if (_abyssProfile != null)
            {
                Destroy(_abyssProfile);
            }
        }
    }
}
