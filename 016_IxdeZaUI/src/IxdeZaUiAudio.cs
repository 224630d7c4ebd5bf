/*
 * Plays a short UI click on a given object. On first use it attaches this component and an
 * AudioSource to that object and generates the click clip once per owner. Nothing plays in batch
 * mode. Disabling the component stops playback, and destroying it frees the generated clip.
 */
using UnityEngine;

namespace IxdeZa.UI
{
    public sealed class IxdeZaUiAudio : MonoBehaviour
    {
        private AudioSource _source;
        private AudioClip _click;

        public static void Click(GameObject owner)
        {
            if (Application.isBatchMode) return;
            var audio = owner.GetComponent<IxdeZaUiAudio>();
            if (audio == null) audio = owner.AddComponent<IxdeZaUiAudio>();
            if (audio._source == null)
            {
                audio._source = owner.AddComponent<AudioSource>();
                audio._source.playOnAwake = false;
                audio._click = IxdeZaAudioClips.Create("UI selection", 0.055f, 640f, 0.1f, false);
                IxdeZaAudioChannel.Bind(audio._source, IxdeZaAudioGroup.Ui, 1f);
            }

            audio._source.clip = audio._click;
            audio._source.Play();
        }

        private void OnDisable()
        {
            if (_source != null) _source.Stop();
        }

        private void OnDestroy()
        {
            if (_click == null) return;
            // Destroy is used in play mode and DestroyImmediate otherwise, because Destroy cannot
            // run in edit mode.
            if (Application.isPlaying) Destroy(_click);
            else DestroyImmediate(_click);
        }
    }
}
