/*
 * Scales every AudioSource by shared player settings. Apply stores the settings, sets the global
 * listener volume from MasterVolume and refreshes every channel, active or inactive, so sources
 * already in the scene pick up the change. Bind adds or reuses a channel on a source. Each
 * channel's volume is its own gain times the volume of its group.
 */
using UnityEngine;

namespace IxdeZa.UI
{
    [RequireComponent(typeof(AudioSource))]
    public sealed class IxdeZaAudioChannel : MonoBehaviour
    {
        static IxdeZaClientSettings _settings = IxdeZaClientSettings.Default;
        public static IxdeZaClientSettings Applied { get { return _settings; } }

        public static void Apply(IxdeZaClientSettings settings)
        {
            // A null argument falls back to fresh defaults, so _settings is never null when Volume
            // reads it.
            _settings = settings ?? IxdeZaClientSettings.Default;
            AudioListener.volume = _settings.MasterVolume;
            foreach (IxdeZaAudioChannel channel in Object.FindObjectsByType<IxdeZaAudioChannel>(FindObjectsInactive.Include))
            {
                channel.Refresh();
            }
        }

        public static float Volume(IxdeZaAudioGroup group)
        {
            switch (group) {
                case IxdeZaAudioGroup.Effects: return _settings.EffectsVolume;
                case IxdeZaAudioGroup.Environment: return _settings.EnvironmentVolume;
                case IxdeZaAudioGroup.Music: return _settings.MusicVolume;
                // Any group without its own case, including UI, uses UiVolume.
                default: return _settings.UiVolume;
            }
        }

        public static void Bind(AudioSource source, IxdeZaAudioGroup group, float gain = 1.0F)
        {
            IxdeZaAudioChannel channel = source.GetComponent<IxdeZaAudioChannel>();
            if (channel == null) channel = source.gameObject.AddComponent<IxdeZaAudioChannel>();
            channel._source = source;
            channel._group = group;
            channel._gain = Mathf.Clamp01(gain);
            // Adding the component can already have run OnEnable before the group and gain were
            // set, so Refresh runs again with the final values.
            channel.Refresh();
        }
        float _gain = 1.0F;
        AudioSource _source;
        IxdeZaAudioGroup _group;

        void OnEnable() { Refresh(); }

        void Refresh()
        {
            if (_source == null) _source = GetComponent<AudioSource>();
            if (_source != null)
            {
                // Kept false so the listener's master volume still scales this source. For
                // example, gain 0.5 in the Music group at 0.40 gives 0.2, which is then heard at
                // 0.2 times master.
                _source.ignoreListenerVolume = false;
                _source.volume = _gain * Volume(_group);
            }
        }
    }
}
