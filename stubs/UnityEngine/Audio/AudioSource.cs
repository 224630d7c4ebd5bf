// Stand-in for UnityEngine.AudioSource: plays clips silently; isPlaying and time follow the frame clock.
namespace UnityEngine
{
    public partial class AudioSource : Behaviour
    {
        double m_StartedAt = -1d;
        double m_PausedTime;
        bool m_Paused;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float panStereo { get; set; }
        public int priority { get; set; } = 128;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        /// <summary>Clips handed to PlayOneShot (stand-in diagnostics).</summary>
        public int oneShotCount { get; private set; }

        float Elapsed => m_Paused ? (float)m_PausedTime : m_StartedAt < 0d ? 0f : (float)(Time.unscaledTimeAsDouble - m_StartedAt) * Mathf.Abs(pitch);

        public bool isPlaying
        {
            get
            {
                if (m_StartedAt < 0d || m_Paused || clip == null) return false;
                return loop || Elapsed < clip.length;
            }
        }

        public float time
        {
            get
            {
                if (clip == null || m_StartedAt < 0d) return 0f;
                float t = Elapsed;
                return loop && clip.length > 0f ? t % clip.length : Mathf.Min(t, clip.length);
            }
            set
            {
                // Setting time on a stopped source starts its clock here, so isPlaying can turn
                // true; in Unity it only moves the playback position.
                m_StartedAt = Time.unscaledTimeAsDouble - value / Mathf.Max(0.01f, Mathf.Abs(pitch));
            }
        }

        public int timeSamples
        {
            get => clip == null ? 0 : (int)(time * clip.frequency);
            set => time = clip == null ? 0f : (float)value / clip.frequency;
        }

        public void Play()
        {
            m_Paused = false;
            m_StartedAt = Time.unscaledTimeAsDouble;
        }

        /// <summary>
        /// The delay and schedule arguments are ignored here and playback starts at once; Unity
        /// waits for them.
        /// </summary>
        public void Play(ulong delay) => Play();
        public void PlayDelayed(float delay) => m_StartedAt = Time.unscaledTimeAsDouble + delay;
        public void PlayScheduled(double time) => Play();

        public void Stop()
        {
            m_Paused = false;
            m_StartedAt = -1d;
        }

        public void Pause()
        {
            if (m_StartedAt < 0d || m_Paused) return;
            m_PausedTime = Elapsed;
            m_Paused = true;
        }

        public void UnPause()
        {
            if (!m_Paused) return;
            m_Paused = false;
            m_StartedAt = Time.unscaledTimeAsDouble - m_PausedTime / Mathf.Max(0.01f, Mathf.Abs(pitch));
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip != null) oneShotCount++;
        }

        /// <summary>
        /// Empty here; Unity plays the clip from a temporary object at the position.
        /// </summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) { }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) { }
    }
}
