using System.Collections.Generic;
using UnityEngine;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Plays the synthesised spell sounds (<see cref="IxdeZaSpellSynth"/>): each element and phase is
    /// rendered once and kept; a sound with a place is heard there, one without is heard flat.
    /// </summary>
    public sealed class IxdeZaSpellAudio : MonoBehaviour
    {
        /// <summary>
        /// Spell sounds take these voices in turn; a further overlapping sound cuts off the oldest.
        /// </summary>
        const int Voices = 4;

        readonly Dictionary<int, AudioClip> _clips = new Dictionary<int, AudioClip>();
        readonly AudioSource[] _voices = new AudioSource[Voices];
        int _next;

        public void Play(IxdeZaSpellSound.Element element, IxdeZaSpellSound.Phase phase, Vector3? at)
        {
            if (!isActiveAndEnabled) return;
            AudioSource voice = NextVoice();
            if (at.HasValue)
            {
                voice.transform.position = at.Value;
                voice.spatialBlend = 0.7f;
            }
            else
            {
                voice.transform.localPosition = Vector3.zero;
                voice.spatialBlend = 0f;
            }
            IxdeZaAudioChannel.Bind(voice, IxdeZaAudioGroup.Effect, 0.8f);
            voice.clip = Clip(element, phase);
            voice.Play();
        }

        AudioClip Clip(IxdeZaSpellSound.Element element, IxdeZaSpellSound.Phase phase)
        {
            int key = (int)element * 16 + (int)phase;
            if (_clips.TryGetValue(key, out AudioClip clip)) return clip;
            float[] samples = IxdeZaSpellSynth.Render(element, phase);
            clip = AudioClip.Create("Spell " + element + " " + phase, samples.Length, 1, IxdeZaSpellSynth.SampleRate, false);
            clip.SetData(samples, 0);
            _clips[key] = clip;
            return clip;
        }

        AudioSource NextVoice()
        {
            AudioSource voice = _voices[_next];
            if (voice == null)
            {
                var child = new GameObject("Spell voice " + _next);
                child.transform.SetParent(transform, false);
                voice = child.AddComponent<AudioSource>();
                voice.playOnAwake = false;
                voice.loop = false;
                voice.minDistance = 2f;
                voice.maxDistance = 40f;
                voice.rolloffMode = AudioRolloffMode.Linear;
                _voices[_next] = voice;
            }
            _next = (_next + 1) % Voices;
            return voice;
        }
    }
}
