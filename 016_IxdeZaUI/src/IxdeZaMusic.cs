/*
 * Plays menu and world music through one lazily created host object with two looping audio
 * sources. Request maps a cue to track names via Tracks, loads one with LoadTrack from Resources,
 * and starts it on the idle source, which then becomes the active one. Update fades the active
 * source toward full gain and the other toward silence over FadeSeconds of unscaled time. It also
 * stops and clears a source once it has fully faded out. IxdeZaAudioChannel.Bind applies each gain
 * under the Music group.
 */
using System;
using UnityEngine;

namespace IxdeZa.UI
{
    /// <summary>
    /// Shared background-music player. It owns two looping sources and
    /// cross-fades to the other one whenever the requested cue changes;
    /// combat cues alternate between their takes.
    /// </summary>
    public sealed class IxdeZaMusic : MonoBehaviour
    {
        public const string ResourceFolder = "IxdeZa/Music/";
        public const float FadeSeconds = 2.5f;

        /// <summary>
        /// The single instance is created by Request and cleared in OnDestroy; while it is absent
        /// the static accessors report None or null.
        /// </summary>
        private static IxdeZaMusic _shared;

        private readonly AudioSource[] _sources = new AudioSource[2];
        /// <summary>
        /// Per-source fade gain from 0 to 1, parallel to _sources; _active indexes the source that
        /// should be audible.
        /// </summary>
        private readonly float[] _gains = new float[2];
        private int _active;
        /// <summary>
        /// Counter for alternating combat takes: successive switches into Combat pick combat_a,
        /// then combat_b, then combat_a again.
        /// </summary>
        private int _combatTake;
        private IxdeZaMusicCue _cue;

        public static IxdeZaMusicCue Current =>
            _shared != null ? _shared._cue : IxdeZaMusicCue.None;

        public static AudioClip PlayingClip =>
            _shared != null ? _shared._sources[_shared._active].clip : null;

        public static string[] Tracks(IxdeZaMusicCue cue)
        {
            switch (cue)
            {
                case IxdeZaMusicCue.Menu:
                    return new[] { "menu" };

                case IxdeZaMusicCue.Home:
                    return new[] { "home_morning" };

                case IxdeZaMusicCue.Summoning:
                    return new[] { "summoning" };

                case IxdeZaMusicCue.Kingdom:
                    return new[] { "kingdom" };

                case IxdeZaMusicCue.Combat:
                    return new[] { "combat_a", "combat_b" };

                case IxdeZaMusicCue.Abyss:
                    return new[] { "abyss" };

                case IxdeZaMusicCue.ThroneVision:
                    return new[] { "throne_vision" };

                default:
                    return Array.Empty<string>();
            }
        }

        public static AudioClip LoadTrack(string name)
        {
            return Resources.Load<AudioClip>(ResourceFolder + name);
        }

        public static void Request(IxdeZaMusicCue cue)
        {
            if (Application.isBatchMode)
            {
                return;
            }

            // A None request with no player yet creates nothing. Any other cue creates the host,
            // which is kept across scene loads only in play mode.
            if (_shared == null)
            {
                if (cue == IxdeZaMusicCue.None)
                {
                    return;
                }

                GameObject host = new GameObject("IxdeZa music");

                if (Application.isPlaying)
                {
                    DontDestroyOnLoad(host);
                }

                _shared = host.AddComponent<IxdeZaMusic>();
            }

            _shared.Switch(cue);
        }

        private void Awake()
        {
            for (int index = 0; index < _sources.Length; index++)
            {
                GameObject child = new GameObject("Music " + index);
                child.transform.SetParent(transform, false);

                AudioSource source = child.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.loop = true;
                source.spatialBlend = 0f;
                source.priority = 0;
                IxdeZaAudioChannel.Bind(
                    source,
                    IxdeZaAudioGroup.Music,
                    0f);
                _sources[index] = source;
            }
        }

        private void Switch(IxdeZaMusicCue cue)
        {
            // Repeating the current cue is ignored, so a Combat request while already in Combat
            // neither restarts the music nor advances the take.
            if (cue == _cue)
            {
                return;
            }

            _cue = cue;

            string[] tracks = Tracks(cue);
            AudioClip clip = null;

            if (tracks.Length != 0)
            {
                int take = cue == IxdeZaMusicCue.Combat
                    ? _combatTake++ % tracks.Length
                    : 0;
                clip = LoadTrack(tracks[take]);
            }

            AudioSource current = _sources[_active];

            // If the chosen clip is already playing on the active source, the sources are not
            // swapped and playback continues without interruption.
            if (clip != null && current.clip == clip && current.isPlaying)
            {
                return;
            }

            // Flips between sources 0 and 1. A null clip, from None or a missing resource, leaves
            // the new active source silent, so both sources fade out.
            _active = 1 - _active;

            AudioSource next = _sources[_active];
            next.Stop();
            next.clip = clip;

            if (clip != null)
            {
                next.Play();
            }
        }

        private void Update()
        {
            // Unscaled time keeps fades running while time is paused. At 60 frames per second each
            // step is about 0.0167 / 2.5 ≈ 0.0067, so a full fade takes 2.5 seconds.
            float step = Time.unscaledDeltaTime / FadeSeconds;

            for (int index = 0; index < _sources.Length; index++)
            {
                AudioSource source = _sources[index];
                float target = index == _active && source.clip != null
                    ? 1f
                    : 0f;

                // Sources already at their target are skipped, so Bind is called only while a fade
                // is in progress.
                if (Mathf.Approximately(_gains[index], target))
                {
                    continue;
                }

                _gains[index] = Mathf.MoveTowards(_gains[index], target, step);
                IxdeZaAudioChannel.Bind(
                    source,
                    IxdeZaAudioGroup.Music,
                    _gains[index]);

                // A source is stopped and cleared only once it has fully faded and is no longer
                // the active one.
                if (_gains[index] == 0f && index != _active)
                {
                    source.Stop();
                    source.clip = null;
                }
            }
        }

        private void OnDestroy()
        {
            if (_shared == this)
            {
                _shared = null;
            }
        }
    }
}
