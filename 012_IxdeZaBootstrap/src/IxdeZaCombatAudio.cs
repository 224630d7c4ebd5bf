using System;
using UnityEngine;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// What a blow sounds like to the two people dealing and taking it, and the
    /// edge of the owner's own screen the taking of one glows at.
    ///
    /// The dealer hears the thud where the hit landed, in the world, and the
    /// taker hears the blow in their head at a flat level and sees the
    /// vignette. It keeps its own <see cref="AudioSource"/> objects.
    /// </summary>
    public sealed class IxdeZaCombatAudio : MonoBehaviour
    {
        /// <summary>The level of a blow dealt, and the base the bow string's
        /// level is scaled from.</summary>
        public const float DealtGain = 0.8f;

        /// <summary>The clip is loud as it stands; this only keeps it in step with
        /// the others and well clear of the music.</summary>
        public const float TakenGain = 0.9f;

        /// <summary>How long the wound shows, in unscaled seconds.</summary>
        public const float FlashSeconds = 0.45f;

        /// <summary>The most the edge turns the screen toward red, at the hit and at
        /// full strength.</summary>
        public const float FlashPeakAlpha = 0.42f;

        /// <summary>
        /// Dealt hits and arrow strikes take these voices in turn. A fourth overlapping sound cuts
        /// off the oldest.
        /// </summary>
        const int DealtVoices = 3;

        AudioClip _dealt;
        AudioClip _fatal;
        AudioClip _taken;
        AudioClip _twang;
        AudioClip _thunk;
        readonly AudioSource[] _dealtVoices = new AudioSource[DealtVoices];
        AudioSource _bowVoice;
        AudioSource _takenVoice;
        int _nextDealt;
        /// <summary>
        /// Infinite age keeps the edge off until the first blow is taken.
        /// </summary>
        float _flashAge = float.PositiveInfinity;
        float _flashStrength;

        /// <summary>The edge's own texture, built once; it clamps rather than
        /// repeats.</summary>
        Texture2D _edge;

        public int DealtCount { get; private set; }
        public int TakenCount { get; private set; }

        /// <summary>What the edge is at this age: none outside its life, and where
        /// it is, full at the hit and falling off quadratically, which reads as one
        /// blow passing rather than a light being switched off.</summary>
        public static float FlashAlpha(float age, float strength)
        {
            if (age < 0f || age >= FlashSeconds)
            {
                return 0f;
            }

            float f = age / FlashSeconds;
            // Example: halfway through, at full strength, the edge is 0.42 · 0.25 = 0.105.
            return FlashPeakAlpha * Mathf.Clamp01(strength) * (1f - f) * (1f - f);
        }

        public void Initialize()
        {
            // Initialize is idempotent, keyed on the taken voice. In batch mode nothing is built,
            // so every Play call returns early.
            if (_takenVoice != null || Application.isBatchMode)
            {
                return;
            }

            _dealt = IxdeZaAudioClips.CreateHit("Blow dealt", IxdeZaAudioClips.HitKind.Dealt);
            _fatal = IxdeZaAudioClips.CreateHit("Blow fells", IxdeZaAudioClips.HitKind.Fatal);
            _taken = IxdeZaAudioClips.CreateHit("Blow taken", IxdeZaAudioClips.HitKind.Taken);
            for (int i = 0; i < DealtVoices; i++)
            {
                var voice = CreateSource("Blow dealt " + i);
                // Mostly 3D with linear rolloff, so a hit is silent beyond 28 m.
                voice.spatialBlend = 0.7f;
                voice.minDistance = 2f;
                voice.maxDistance = 28f;
                voice.rolloffMode = AudioRolloffMode.Linear;
                _dealtVoices[i] = voice;
            }

            _takenVoice = CreateSource("Blow taken");
            _takenVoice.spatialBlend = 0f;

            // The bow's own sounds: the string loosed, heard flat, and the arrow
            // striking, heard where it lands.
            _twang = IxdeZaAudioClips.CreateBowTwang("Bow string loosed");
            _thunk = IxdeZaAudioClips.CreateArrowThunk("Arrow strikes");
            _bowVoice = CreateSource("Bow string");
            _bowVoice.spatialBlend = 0f;
        }

        /// <summary>The string, at how drawn the bow it left was: louder and lower
        /// the further it was drawn.</summary>
        public void PlayLoose(float draw)
        {
            Initialize();
            if (_bowVoice == null || !isActiveAndEnabled)
            {
                return;
            }

            IxdeZaAudioChannel.Bind(
                _bowVoice, IxdeZaAudioGroup.Effect,
                DealtGain * (0.55f + 0.45f * Mathf.Clamp01(draw)));
            _bowVoice.pitch = 1.12f - 0.15f * Mathf.Clamp01(draw);
            _bowVoice.clip = _twang;
            _bowVoice.Play();
        }

        /// <summary>The thud where the arrow struck, in the world.</summary>
        public void PlayArrowStrike(Vector3 at)
        {
            Initialize();
            if (_takenVoice == null || !isActiveAndEnabled)
            {
                return;
            }

            var voice = _dealtVoices[_nextDealt];
            _nextDealt = (_nextDealt + 1) % DealtVoices;
            voice.transform.position = at;
            // 0.56 is 0.7 of the dealt gain.
            IxdeZaAudioChannel.Bind(voice, IxdeZaAudioGroup.Effect, 0.56f);
            voice.pitch = 1f;
            voice.clip = _thunk;
            voice.Play();
        }

        AudioSource CreateSource(string name)
        {
            var child = new GameObject(name);
            child.transform.SetParent(transform, false);
            var voice = child.AddComponent<AudioSource>();
            voice.playOnAwake = false;
            voice.loop = false;
            voice.ignoreListenerVolume = false;
            return voice;
        }

        /// <summary>The thud on whoever was hit, at the point in the world where
        /// the blow landed.</summary>
        public void PlayDealt(Vector3 at, bool fatal)
        {
            Initialize();
            if (_takenVoice == null || !isActiveAndEnabled)
            {
                return;
            }

            var voice = _dealtVoices[_nextDealt];
            _nextDealt = (_nextDealt + 1) % DealtVoices;
            voice.transform.position = at;
            IxdeZaAudioChannel.Bind(voice, IxdeZaAudioGroup.Effect, DealtGain);
            // (count·37) mod 11 steps through 0–10 in a fixed order, giving pitches from 0.95 to
            // 1.05. The second hit, for example, gets 37 mod 11 = 4, which is 0.99.
            voice.pitch = 0.95f + 0.1f * ((DealtCount * 37) % 11) / 10f;
            voice.clip = fatal ? _fatal : _dealt;
            voice.Play();
            DealtCount++;
        }

        /// <summary>The blow taken and the edge shown: the owner's own wound.
        /// Harder hits lower the pitch and turn the edge deeper.</summary>
        public void PlayTaken(float share)
        {
            Initialize();
            if (_takenVoice == null || !isActiveAndEnabled)
            {
                return;
            }

            IxdeZaAudioChannel.Bind(_takenVoice, IxdeZaAudioGroup.Effect, TakenGain);
            // Pitch bottoms out at 0.92 from a quarter share on.
            _takenVoice.pitch = 1f - 0.08f * Mathf.Clamp01(share * 4f);
            _takenVoice.clip = _taken;
            _takenVoice.Play();
            _flashAge = 0f;

            // Even a small share is felt: the edge starts at 0.55 and is full
            // from a 15% share on.
            _flashStrength = Mathf.Clamp01(0.55f + share * 3f);

            TakenCount++;
        }

        void Update()
        {
            if (_flashAge < FlashSeconds)
            {
                // Unscaled time, so a paused or slowed game still lets the edge fade. The age
                // stops counting once the edge is gone.
                _flashAge += Time.unscaledDeltaTime;
            }
        }

        void OnGUI()
        {
            // OnGUI runs for several event types; the texture is drawn only on the repaint.
            if (Event.current.type != EventType.Repaint)
            {
                return;
            }

            float alpha = FlashAlpha(_flashAge, _flashStrength);
            if (alpha <= 0f)
            {
                return;
            }

            if (_edge is null)
            {
                _edge = CreateEdge();
            }

            var before = GUI.color;
            GUI.color = new Color(0.75f, 0.05f, 0.04f, alpha);
            // The texture is white, so GUI.color sets both its red and its strength. The previous
            // color is put back for any GUI drawn afterwards.
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), _edge,
                ScaleMode.StretchToFill, true);
            GUI.color = before;
        }

        /// <summary>
        /// An edge, not a flash: clear through the middle and solid at the sides,
        /// the square and round distances from the center blended so that the
        /// corners are reached without it reading as a ring around the screen.
        /// </summary>
        static Texture2D CreateEdge()
        {
            const int Size = 64;
            var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                name = "Hurt edge",
            };
            var pixels = new Color32[Size * Size];
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    // Distance from the center along each axis, 1 at the sides.
                    float dx = Mathf.Abs(x + 0.5f - Size * 0.5f) / (Size * 0.5f);
                    float dy = Mathf.Abs(y + 0.5f - Size * 0.5f) / (Size * 0.5f);

                    // Shaped continuously: a blend that reaches full before 1.0
                    // draws a visible line between the red band and the empty
                    // middle.
                    float profile = Mathf.Max(dx, dy) * 0.7f
                        + Mathf.Sqrt(dx * dx + dy * dy) * 0.3f;
                    // Profiles at 0.55 or less stay clear. The middle of each side reaches 1, and
                    // the corners (≈1.12) are clamped to full.
                    float mask = Mathf.SmoothStep(0f, 1f,
                        Mathf.InverseLerp(0.55f, 1f, profile));
                    pixels[y * Size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(mask * 255f));
                }
            }
            texture.SetPixels32(pixels);
            // No mipmaps are rebuilt, and the CPU copy of the pixels is released.
            texture.Apply(false, true);
            return texture;
        }

        void OnDisable()
        {
            foreach (var voice in _dealtVoices)
            {
                if (voice != null)
                {
                    voice.Stop();
                }
            }
            if (_takenVoice != null)
            {
                _takenVoice.Stop();
            }

            // An edge left showing across the next enabling is not a wound but
            // a mask.
            _flashAge = float.PositiveInfinity;
        }

        void OnDestroy()
        {
            foreach (var clip in new[] { _dealt, _fatal, _taken })
            {
                if (clip != null)
                {
                    UnityEngine.Object.Destroy(clip);
                }
            }
            if (_edge != null)
            {
                UnityEngine.Object.Destroy(_edge);
            }
        }
    }
}
