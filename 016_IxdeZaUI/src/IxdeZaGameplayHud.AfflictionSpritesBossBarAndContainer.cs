/*
 * Drives the gameplay HUD's status visuals and some of its screens. It animates a fading combat
 * callout and a full-screen affliction veil, dim layer and stun banner. It lazily builds and
 * caches pixel sprites and a vignette texture for afflictions. It builds a boss health bar with a
 * lagging trail, phase ticks and a poise strip, then updates it on each call. It wires the storage
 * screen, whose intents go to the session when the session implements the container interface,
 * followed by a fresh render. AnimateAfflictions calls AnimateCombatCallout first, and ShowBossBar
 * keeps trail state between calls, so both rely on being called repeatedly; most layers hide while
 * InputCaptured is true.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using IxdeZa.Core.Content;

namespace IxdeZa.UI
{
    public sealed partial class IxdeZaGameplayHud : MonoBehaviour
    {
        /// <summary>Fades the combat callout out while it drifts up over the body.</summary>
        private void AnimateCombatCallout()
        {
            // Returns early when the callout was never built or is already hidden, so a hidden
            // callout is not recoloured or moved.
            if (_combatCallout == null || !_combatCallout.gameObject.activeSelf)
                return;
            // Remaining lifetime is measured in unscaled seconds, so the fade keeps running while
            // game time is paused or slowed.
            float left = _combatCalloutUntil - Time.unscaledTime;
            if (left <= 0f)
            {
                // On expiry the callout deactivates itself; showing it again needs reactivation
                // and a new end time.
                _combatCallout.gameObject.SetActive(false);
                return;
            }
            // share falls from 1 when the callout is shown to 0 at expiry; with half the duration
            // left it is 0.5.
            float share = left / CombatCalloutSeconds;
            // Alpha is share doubled and clamped, so the callout stays fully opaque for the first
            // half of its life and fades linearly over the second half; at share 0.25 alpha is
            // 0.5. The ink's RGB is kept unchanged.
            _combatCallout.color = new Color(_combatCalloutInk.r, _combatCalloutInk.g, _combatCalloutInk.b, Mathf.Clamp01(share * 2f));
            // Rises from y 35 at share 1 to y 45 at share 0, a 10-unit drift upward over the
            // lifetime.
            _combatCallout.rectTransform.anchoredPosition = new Vector2(0f, 35f + (1f - share) * 10f);
        }

        /// <summary>
        /// Checks activeSelf only, so a meter that is active under a hidden parent still counts as
        /// visible.
        /// </summary>
        public bool PoiseMeterVisible => _poiseMeter != null && _poiseMeter.gameObject.activeSelf;

        /// <summary>Stretches a fill image to <paramref name="share"/> of its parent's width and
        /// hides it when the share is (almost) empty.</summary>
        private static void SetAnchoredFill(Image image, float share, float insetX, float insetY)
        {
            // The share is expressed through anchorMax.x alone; anchorMin and the y anchors stay
            // as the caller built them.
            RectTransform rect = image.rectTransform;
            // A negative share gives an empty, disabled fill, and anything above 1 gives a full
            // one.
            float clamped = Mathf.Clamp01(share);
            rect.anchorMax = new Vector2(clamped, rect.anchorMax.y);
            // The right inset scales with the share and shrinks toward 0 as the fill empties: with
            // insetX 2 and share 0.5 the right edge sits 1 unit inside its anchor. The y offset is
            // preserved.
            rect.offsetMax = new Vector2(clamped > 0f ? -insetX * clamped : 0f, rect.offsetMax.y);
            // At a share of 0.001 or less the image is disabled instead of drawing a sliver.
            image.enabled = clamped > 0.001f;
        }

        /// <summary>
        /// Reads back the anchor that SetAnchoredFill writes, so it reports the clamped share
        /// actually on screen, or 0 when there is no fill image.
        /// </summary>
        public float SwingMeterFill => _swingFill == null ? 0f : _swingFill.rectTransform.anchorMax.x;

        public bool SwingMeterVisible => _swingMeter != null && _swingMeter.gameObject.activeSelf;

        /// <summary>
        /// Fills one slot of four parallel arrays (cells, icons, timers, texts); index must be
        /// valid in all of them.
        /// </summary>
        private void ShowAfflictionCell(int index, Sprite sprite, string label, float fraction, Color ink)
        {
            _afflictionCells[index].SetActive(true);
            _afflictionIcons[index].sprite = sprite;
            // The timer bar shows the remaining fraction, with a 2-unit right inset scaled by that
            // fraction.
            SetAnchoredFill(_afflictionTimers[index], fraction, 2f, 1f);
            // The timer takes the ink's RGB at a fixed 0.7 alpha, while the label uses the ink
            // unchanged.
            _afflictionTimers[index].color = new Color(ink.r, ink.g, ink.b, 0.7f);
            _afflictionTexts[index].text = label;
            _afflictionTexts[index].color = ink;
        }

        /// <summary>
        /// Ink for the label and timer of each look; any other look value falls back to the theme
        /// warning colour.
        /// </summary>
        private static Color AfflictionInk(IxdeZaAfflictionLook look)
        {
            switch (look)
            {
                case IxdeZaAfflictionLook.Poison:
                    return new Color32(140, 226, 96, 255);
                case IxdeZaAfflictionLook.Bleeding:
                    return new Color32(255, 96, 88, 255);
                case IxdeZaAfflictionLook.Stun:
                    return new Color32(255, 222, 96, 255);
                case IxdeZaAfflictionLook.Nausea:
                    return new Color32(196, 210, 90, 255);
                case IxdeZaAfflictionLook.Drowning:
                    return new Color32(110, 180, 255, 255);
                default:
                    return IxdeZaUiTheme.Warning;
            }
        }

        /// <summary>Tints the screen for the strongest standing condition, dims it while stunned
        /// and shakes the stun banner. All of it stays hidden while a screen captures input.</summary>
        private void AnimateAfflictions()
        {
            // The callout animates before the veil check, so it still runs when no veil was built.
            AnimateCombatCallout();
            if (_afflictionVeil == null)
                return;
            // Every timing below uses unscaled time, so the pulses keep their pace while the game
            // is paused.
            float now = Time.unscaledTime;
            // Each affliction proposes a tint and the most opaque one wins, so only one colour
            // shows even with several conditions.
            Color veil = Color.clear;
            // Only a stun raises dim, and the largest value seen is kept.
            float dim = 0f;
            bool stunned = false;
            // Read once so every layer set below agrees within this frame.
            bool captured = InputCaptured;
            for (int i = 0; i < _afflictions.Count; i++)
            {
                Color tint;
                switch (_afflictions[i].Look)
                {
                    case IxdeZaAfflictionLook.Bleeding:
                    {
                        // Stacks are clamped to 1..3, shortening the beat period: one stack gives
                        // 1.25 - 0.15 = 1.10 s and three give 0.80 s. More than three stacks beat
                        // no faster.
                        float period = 1.25f - 0.15f * Mathf.Clamp(_afflictions[i].Stacks, 1, 3);
                        // phase runs from 0 to 1 over each period.
                        float phase = Mathf.Repeat(now, period) / period;
                        // Two Gaussian pulses per cycle, at phase 0.05 and at 0.22 with 70%
                        // height, make a double beat; taking the max rather than the sum keeps
                        // beat within 0..1.
                        float beat = Mathf.Max(Pulse(phase, 0.05f), 0.7f * Pulse(phase, 0.22f));
                        // Alpha swings between 0.25 and 0.70 with the beat.
                        tint = new Color(0.62f, 0.02f, 0.02f, 0.25f + 0.45f * beat);
                        break;
                    }
                    case IxdeZaAfflictionLook.Poison:
                        // Alpha swings slowly between 0.09 and 0.23.
                        tint = new Color(0.22f, 0.62f, 0.12f, 0.16f + 0.07f * Mathf.Sin(now * 2.1f));
                        break;
                    case IxdeZaAfflictionLook.Nausea:
                        // Alpha swings between 0.07 and 0.19.
                        tint = new Color(0.55f, 0.6f, 0.15f, 0.13f + 0.06f * Mathf.Sin(now * 1.3f));
                        break;
                    case IxdeZaAfflictionLook.Drowning:
                        // Its alpha range of 0.5 to 0.7 beats the poison, nausea and default tints
                        // in every frame.
                        tint = new Color(0.05f, 0.18f, 0.5f, 0.6f + 0.1f * Mathf.Sin(now * 4f));
                        break;
                    case IxdeZaAfflictionLook.Stun:
                        stunned = true;
                        // Dim flickers between 0.26 and 0.50 at 9 rad/s; a second stun entry
                        // cannot lower it.
                        dim = Mathf.Max(dim, 0.38f + 0.12f * Mathf.Sin(now * 9f));
                        tint = new Color(0.1f, 0.08f, 0.02f, 0.55f);
                        break;
                    default:
                        // Any other look gets a fixed brown at 0.28 alpha.
                        tint = new Color(0.3f, 0.24f, 0.16f, 0.28f);
                        break;
                }
                // The comparison is strict, so on a tie the earlier affliction in the list keeps
                // the veil.
                if (tint.a > veil.a)
                    veil = tint;
            }
            // Breath below 0.35 adds a blue veil that deepens as breath runs out: alpha is 0.25
            // near 0.35 and 0.25 + 0.49 = 0.74 at 0. A negative _breath skips this step.
            if (_breath >= 0f && _breath < 0.35f)
            {
                float alpha = 0.25f + (0.35f - _breath) * 1.4f;
                // It competes with the affliction tints by alpha like any other entry.
                if (alpha > veil.a)
                    veil = new Color(0.04f, 0.14f, 0.42f, alpha);
            }
            // A nearly transparent veil is deactivated instead of drawn; input capture hides all
            // three layers.
            bool showVeil = !captured && veil.a > 0.01f;
            _afflictionVeil.gameObject.SetActive(showVeil);
            // Colour is written only while the layer is shown; a hidden layer keeps its last
            // colour.
            if (showVeil)
                _afflictionVeil.color = veil;
            bool showDim = !captured && dim > 0.01f;
            _afflictionDim.gameObject.SetActive(showDim);
            if (showDim)
                _afflictionDim.color = new Color(0f, 0f, 0f, dim);
            // The banner follows the stun flag but hides during input capture; its text and wobble
            // are set whenever stunned, shown or not.
            _afflictionBanner.gameObject.SetActive(!captured && stunned);
            if (stunned)
            {
                _afflictionBanner.text = "✦ Choáng ✦";
                // Wobbles up to 4 degrees either way around Z, at 11 rad/s.
                _afflictionBanner.rectTransform.localRotation = Quaternion.Euler(0f, 0f, 4f * Mathf.Sin(now * 11f));
            }
        }

        /// <summary>
        /// A Gaussian bump that is 1 at phase == at, about 0.37 at 0.09 away, and close to 0 beyond
        /// 0.25.
        /// </summary>
        private static float Pulse(float phase, float at)
        {
            float x = (phase - at) / 0.09f;
            return Mathf.Exp(-x * x);
        }

        /// <summary>
        /// Lazily builds one static 128x128 mask, shared by every HUD instance: white, with alpha
        /// rising toward the edges. HideAndDontSave keeps it out of the hierarchy and out of saved
        /// scenes.
        /// </summary>
        private static Texture2D VignetteTexture
        {
            get
            {
                if (_vignetteTexture != null)
                    return _vignetteTexture;
                var texture = new Texture2D(128, 128, TextureFormat.RGBA32, false)
                {
                    name = "Affliction vignette",
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear,
                    hideFlags = HideFlags.HideAndDontSave
                };
                // The texture is cached before its pixels are written; the fill below completes
                // within this same call.
                _vignetteTexture = texture;
                var pixels = new Color32[128 * 128];
                for (int y = 0; y < 128; y++)
                {
                    for (int x = 0; x < 128; x++)
                    {
                        // u and v map pixel centres onto -1..1.
                        float u = (x + 0.5f) / 128f * 2f - 1f;
                        float v = (y + 0.5f) / 128f * 2f - 1f;
                        // Weights of 0.8 on u and 1.1 on v make the falloff elliptical: the
                        // top-centre pixel has a radius near sqrt(1.1) ≈ 1.05, the side-centre
                        // pixel near sqrt(0.8) ≈ 0.89.
                        float radius = Mathf.Sqrt(u * u * 0.8f + v * v * 1.1f);
                        // Alpha is 0 inside radius 0.45, rises smoothly, and is full only past
                        // 1.25, which only the corners reach (about sqrt(1.87) ≈ 1.37).
                        float edge = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.45f, 1.25f, radius));
                        // Index y * 128 + x fills rows in order, and SetPixels32 reads them from
                        // the bottom row up.
                        pixels[y * 128 + x] = new Color32(255, 255, 255, (byte)(edge * 255f));
                    }
                }
                _vignetteTexture.SetPixels32(pixels);
                // Uploads without mipmaps and with makeNoLongerReadable set, so the CPU copy is
                // released after the upload.
                _vignetteTexture.Apply(false, true);
                return _vignetteTexture;
            }
        }

        /// <summary>
        /// Returns the sprite cached in AfflictionSprites and builds it on first use; a cached
        /// sprite that was destroyed compares equal to null in Unity, so it is rebuilt.
        /// </summary>
        private static Sprite AfflictionSprite(IxdeZaAfflictionLook look)
        {
            if (AfflictionSprites.TryGetValue(look, out Sprite sprite) && sprite != null)
                return sprite;
            switch (look)
            {
                case IxdeZaAfflictionLook.Poison:
                    sprite = PixelSprite("Affliction Poison", PoisonRows, PoisonColour);
                    break;
                case IxdeZaAfflictionLook.Bleeding:
                    sprite = PixelSprite("Affliction Bleeding", BleedingRows, BleedingColour);
                    break;
                case IxdeZaAfflictionLook.Stun:
                    sprite = PixelSprite("Affliction Stun", StunRows, StunColour);
                    break;
                case IxdeZaAfflictionLook.Nausea:
                    sprite = PixelSprite("Affliction Nausea", NauseaRows, NauseaColour);
                    break;
                case IxdeZaAfflictionLook.Drowning:
                    // Drowning reuses the breath sprite instead of its own pixel rows.
                    sprite = BreathSprite;
                    break;
                default:
                    // Any look not listed above, not only hunger, gets the hunger sprite.
                    sprite = PixelSprite("Affliction Hunger", HungerRows, HungerColour);
                    break;
            }
            // Indexer assignment overwrites a stale entry instead of throwing on the existing key.
            AfflictionSprites[look] = sprite;
            return sprite;
        }

        /// <summary>
        /// Cached in its own static field; built from 16 rows of 16 characters, each mapped to a
        /// colour by the lambda below.
        /// </summary>
        private static Sprite BreathSprite
        {
            get
            {
                if (_breathSprite != null)
                    return _breathSprite;
                return _breathSprite = PixelSprite("Affliction Breath", new[]
                {
                    "................",
                    "..........oo....",
                    ".........ohbo...",
                    ".........obbo...",
                    "..........oo....",
                    "...oooo.........",
                    "..ohhbbo........",
                    ".ohbbbbbo.......",
                    ".obbbbbbo...oo..",
                    ".obbbbbbo..ohbo.",
                    ".obbbbbdo..obdo.",
                    "..obbbdo....oo..",
                    "...oooo.........",
                    "......oo........",
                    ".....ohbo.......",
                    "......oo........"
                }, c =>
                {
                    // '.' and any other unlisted character fall through to fully transparent.
                    switch (c)
                    {
                        case 'o':
                            return new Color32(18, 50, 96, 255);
                        case 'h':
                            return new Color32(230, 248, 255, 255);
                        case 'b':
                            return new Color32(110, 190, 245, 255);
                        case 'd':
                            return new Color32(60, 130, 210, 255);
                        default:
                            return new Color32(0, 0, 0, 0);
                    }
                });
            }
        }

        /// <summary>
        /// Maps each listed character to an opaque colour and anything else to fully transparent;
        /// the palettes below follow the same pattern.
        /// </summary>
        private static Color32 HungerColour(char c)
        {
            switch (c)
            {
                case 'o':
                    return new Color32(48, 30, 20, 255);
                case 'w':
                    return new Color32(214, 170, 110, 255);
                case 'b':
                    return new Color32(196, 92, 58, 255);
                case 'r':
                    return new Color32(236, 150, 100, 255);
                case 'd':
                    return new Color32(130, 54, 34, 255);
                default:
                    return new Color32(0, 0, 0, 0);
            }
        }

        private static Color32 PoisonColour(char c)
        {
            switch (c)
            {
                case 'h':
                    return new Color32(210, 255, 170, 255);
                case 'g':
                    return new Color32(96, 196, 64, 255);
                case 'd':
                    return new Color32(48, 120, 36, 255);
                case 'k':
                    return new Color32(26, 40, 22, 255);
                case 'o':
                    return new Color32(20, 52, 18, 255);
                default:
                    return new Color32(0, 0, 0, 0);
            }
        }

        private static Color32 BleedingColour(char c)
        {
            switch (c)
            {
                case 'o':
                    return new Color32(70, 8, 10, 255);
                case 'r':
                    return new Color32(214, 30, 36, 255);
                case 'h':
                    return new Color32(255, 150, 140, 255);
                case 'd':
                    return new Color32(140, 14, 20, 255);
                default:
                    return new Color32(0, 0, 0, 0);
            }
        }

        private static Color32 StunColour(char c)
        {
            switch (c)
            {
                case 'o':
                    return new Color32(255, 246, 200, 255);
                case 'y':
                    return new Color32(255, 220, 80, 255);
                default:
                    return new Color32(0, 0, 0, 0);
            }
        }

        private static Color32 NauseaColour(char c)
        {
            switch (c)
            {
                case 'o':
                    return new Color32(56, 62, 18, 255);
                case 's':
                    return new Color32(196, 214, 84, 255);
                default:
                    return new Color32(0, 0, 0, 0);
            }
        }

        public bool BossBarVisible => _bossBar != null && _bossBar.gameObject.activeSelf;

        /// <summary>
        /// Reports the fill's anchorMax.x, which is the clamped health share last drawn; 0 before
        /// the bar is built.
        /// </summary>
        public float BossBarShare => _bossFill == null ? 0f : _bossFill.rectTransform.anchorMax.x;

        /// <summary>Builds the boss bar up top: a framed track with a lagging trail, the health
        /// fill, phase ticks, a poise strip under it, and the name over / title under the bar.</summary>
        private void BuildBossBar(RectTransform root)
        {
            // A top-centre group 78 units below the top edge, BossBarWidth wide and 14 high, with
            // its pivot at its top centre.
            _bossBar = Group("Boss Bar", root, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -78f), new Vector2(BossBarWidth, 14f), new Vector2(0.5f, 1f));
            // The frame reaches 2 units past the bar on every side, so its border shows around the
            // track.
            RectTransform frame = AddAnchoredImage(_bossBar, "Frame", new Color(0.05f, 0.04f, 0.04f, 0.82f), Vector2.zero, Vector2.one, new Vector2(-2f, -2f), new Vector2(2f, 2f));
            AddOutline(frame.gameObject, IxdeZaUiTheme.HudBorder, new Vector2(1f, -1f));
            AddShadow(frame.gameObject, new Color32(0, 0, 0, 170), new Vector2(3f, -3f));
            RectTransform track = AddAnchoredImage(_bossBar, "Track", new Color(0.18f, 0.06f, 0.06f, 0.9f), Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            // The trail is added before the fill, so it renders underneath and shows only where it
            // reaches past the fill's right edge.
            _bossTrail = AddAnchoredImage(track, "Trail", new Color(1f, 0.92f, 0.8f, 0.85f), Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero).GetComponent<Image>();
            _bossFill = AddAnchoredImage(track, "Fill", BossInk, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero).GetComponent<Image>();
            // Shine is a child of the fill covering its top 38%, so it stretches and hides along
            // with the fill.
            AddAnchoredImage(_bossFill.rectTransform, "Shine", new Color(1f, 1f, 1f, 0.18f), new Vector2(0f, 0.62f), Vector2.one, Vector2.zero, Vector2.zero);
            // Four tick slots are created hidden, so _bossTicks must hold at least four entries;
            // ShowBossBar uses no more than these.
            for (int i = 0; i < 4; i++)
            {
                // Each tick is placed by setting both anchors' x; its offsets make it 2 units wide
                // and 3 units taller than the track at top and bottom.
                _bossTicks[i] = AddAnchoredImage(track, "Phase " + i, new Color(1f, 0.9f, 0.7f, 0.9f), Vector2.zero, new Vector2(0f, 1f), new Vector2(-1f, -3f), new Vector2(1f, 3f));
                _bossTicks[i].gameObject.SetActive(false);
            }
            // The poise strip hangs from 7 to 4 units under the bar's bottom edge.
            RectTransform poiseTrack = AddAnchoredImage(_bossBar, "Poise Track", new Color(0f, 0f, 0f, 0.6f), new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, -7f), new Vector2(0f, -4f));
            _bossPoise = AddAnchoredImage(poiseTrack, "Poise", PoiseInk, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero).GetComponent<Image>();
            // The name sits 4 to 32 units above the bar's top edge and overflows instead of
            // wrapping.
            _bossName = AddAnchoredText(_bossBar, "Name", 20, FontStyle.Bold, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, 4f), new Vector2(0f, 32f), TextAnchor.LowerCenter, IxdeZaUiTheme.HudGold, VerticalWrapMode.Overflow, HorizontalWrapMode.Overflow);
            AddShadow(_bossName.gameObject, new Color32(0, 0, 0, 230), new Vector2(2f, -2f));
            // The title sits 9 to 28 units under the bar, below the poise strip.
            _bossTitle = AddAnchoredText(_bossBar, "Title", 13, FontStyle.Normal, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, -28f), new Vector2(0f, -9f), TextAnchor.UpperCenter, new Color(0.92f, 0.88f, 0.8f, 0.95f), VerticalWrapMode.Overflow, HorizontalWrapMode.Overflow);
            AddShadow(_bossTitle.gameObject, new Color32(0, 0, 0, 220), new Vector2(1f, -1f));
            _bossBar.gameObject.SetActive(false);
        }

        /// <summary>Shows the boss bar with the given health share (hidden for a negative share,
        /// an empty name or while a screen captures input). A drop holds the trail briefly before
        /// it catches up; a negative poise hides the poise strip.</summary>
        public void ShowBossBar(string name, string title, float share, float[] phaseMarks, float poise, bool staggered, bool enraged)
        {
            // Does nothing until BuildBossBar has created the bar.
            if (_bossBar == null)
                return;
            bool show = share >= 0f && !string.IsNullOrEmpty(name) && !InputCaptured;
            // SetActive is called only when the state changes.
            if (_bossBar.gameObject.activeSelf != show)
                _bossBar.gameObject.SetActive(show);
            if (!show)
            {
                // -1 marks the next show as fresh, so the trail snaps to the new share instead of
                // animating from an old value.
                _bossShownShare = -1f;
                return;
            }
            if (_bossName.text != name)
                _bossName.text = name;
            if (_bossTitle.text != title)
                _bossTitle.text = title ?? string.Empty;
            // Clamped after the visibility test, so a share above 1 still shows a full bar.
            share = Mathf.Clamp01(share);
            // On a fresh show or a heal the trail jumps straight to the share; on damage it stays
            // behind and a 0.45 s hold starts, renewed by every later drop.
            if (_bossShownShare < 0f || share > _bossShownShare)
                _bossTrailShare = share;
            else if (share < _bossShownShare)
                _bossTrailHoldUntil = Time.unscaledTime + 0.45f;
            _bossShownShare = share;
            // After the hold the trail closes in at 0.6 of the bar width per second: a drop from
            // 0.8 to 0.5 holds for 0.45 s, then meets the fill 0.5 s later.
            if (Time.unscaledTime > _bossTrailHoldUntil)
                _bossTrailShare = Mathf.MoveTowards(_bossTrailShare, share, Time.unscaledDeltaTime * 0.6f);
            SetAnchoredFill(_bossFill, share, 0f, 0f);
            // The trail is never drawn shorter than the fill.
            SetAnchoredFill(_bossTrail, Mathf.Max(share, _bossTrailShare), 0f, 0f);
            float pulse = 0.75f + 0.25f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 6f));
            // pulse runs from 0.75 to 1, so the Lerp factor runs from 0.25 to 0.5, and an enraged
            // fill swings between a 25% and a 50% blend from rage ink toward normal ink.
            _bossFill.color = enraged ? Color.Lerp(BossRageInk, BossInk, pulse - 0.5f) : BossInk;
            for (int i = 0; i < 4; i++)
            {
                // Marks past the fourth are ignored, and a null array hides every tick.
                bool hasMark = phaseMarks != null && i < phaseMarks.Length;
                _bossTicks[i].gameObject.SetActive(hasMark);
                if (hasMark)
                {
                    // A mark is a share of the bar width; only the anchors move, so the tick keeps
                    // its built offsets.
                    float mark = Mathf.Clamp01(phaseMarks[i]);
                    _bossTicks[i].anchorMin = new Vector2(mark, 0f);
                    _bossTicks[i].anchorMax = new Vector2(mark, 1f);
                }
            }
            // A negative poise hides the whole strip, track included.
            bool hasPoise = poise >= 0f;
            // The parent is the poise track that BuildBossBar created.
            _bossPoise.transform.parent.gameObject.SetActive(hasPoise);
            if (hasPoise)
            {
                // The 0.001 floor still fails SetAnchoredFill's strict test, so a zero poise shows
                // only the dark track.
                SetAnchoredFill(_bossPoise, Mathf.Max(0.001f, poise), 0f, 0f);
                Color gold = IxdeZaUiTheme.HudGold;
                // While staggered, the strip blinks in HUD gold with alpha 0.6 to 1.0; otherwise
                // it uses the normal poise ink.
                _bossPoise.color = staggered
                    ? new Color(gold.r, gold.g, gold.b, 0.6f + 0.4f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 10f)))
                    : PoiseInk;
            }
        }

        public IxdeZaContainerPanel ContainerScreen => _containerScreen;

        public bool IsContainerShown => _activePanel == IxdeZaGameplayPanel.Container;

        public IxdeZaScreenFade ScreenFade => _screenFade;

        /// <summary>
        /// Opens the storage screen if it is not already up, otherwise refreshes the open one.
        /// </summary>
        public void OpenContainer()
        {
            // When the container is not the active panel, TogglePanel switches to it; when it
            // already is, only its contents are refreshed.
            if (_activePanel != IxdeZaGameplayPanel.Container)
                TogglePanel(IxdeZaGameplayPanel.Container);
            else
                RefreshPanel();
        }
        /// <summary>
        /// Plays the sleep fade with <paramref name="caption"/>. When there is no fade layer,
        /// <paramref name="atDark"/> is invoked at once.
        /// </summary>
        public void PlaySleepFade(string caption, System.Action atDark)
        {
            // With no fade layer, atDark runs synchronously before returning.
            if (_screenFade == null)
            {
                atDark?.Invoke();
                return;
            }
            _screenFade.Play(caption, atDark);
        }
        /// <summary>Builds the screen under the shared backdrop and wires its intent events.</summary>
        private void BuildContainerScreen(Transform backdrop)
        {
            // The screen gets its own layer under the shared backdrop.
            _containerScreenRoot = CreateStationLayer("Container Screen", backdrop);
            _containerScreen = _containerScreenRoot.AddComponent<IxdeZaContainerPanel>();
            _containerScreen.CloseRequested += ClosePanel;
            // Every intent goes to the container session, then the screen is re-rendered
            // from a fresh snapshot.
            _containerScreen.TransferRequested += (fromContainer, slot, toContainer, target, whole) =>
            {
                // Without a container-capable session the request is dropped, but the screen is
                // still re-rendered.
                if (_session is IIxdeZaContainerUiSession container)
                    container.ContainerTransfer(fromContainer, slot, toContainer, target, whole);
                RenderFreshSnapshot();
            };
            _containerScreen.StoreAllRequested += () =>
            {
                if (_session is IIxdeZaContainerUiSession container) container.ContainerStoreAll();
                RenderFreshSnapshot();
            };
            _containerScreen.TakeAllRequested += () =>
            {
                if (_session is IIxdeZaContainerUiSession container) container.ContainerTakeAll();
                RenderFreshSnapshot();
            };
            _containerScreen.SortRequested += () =>
            {
                if (_session is IIxdeZaContainerUiSession container) container.ContainerSort();
                RenderFreshSnapshot();
            };
            // Gear clicks on the screen's gear half.
            _containerScreen.WearRequested += slot =>
            {
                if (_session is IIxdeZaContainerUiSession container) container.ContainerWear(slot);
                RenderFreshSnapshot();
            };
            _containerScreen.UndressRequested += () =>
            {
                if (_session is IIxdeZaContainerUiSession container) container.ContainerUndress();
                RenderFreshSnapshot();
            };
            // Stays inactive until RefreshContainerScreen binds a snapshot.
            _containerScreenRoot.SetActive(false);
            // The fade layer hangs off the backdrop's parent when it has one, so it covers the
            // screens as well as the backdrop.
            Transform fadeParent = backdrop.parent != null ? backdrop.parent : backdrop;
            GameObject veil = CreateObject("Sleep Veil", fadeParent, new[] { typeof(Image) });
            _screenFade = veil.AddComponent<IxdeZaScreenFade>();
            veil.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
            // With raycastTarget off, the veil does not intercept clicks.
            veil.GetComponent<Image>().raycastTarget = false;
            veil.SetActive(false); // idle until a fade plays
        }

        /// <summary>RefreshPanel's container branch: rebuild the bag model from the latest
        /// snapshot and bind the session's container snapshot onto the screen.</summary>
        private void RefreshContainerScreen(bool vietnamese)
        {
            // Needs both a container-capable session and a container it can describe; otherwise
            // the panel closes.
            if (!(_session is IIxdeZaContainerUiSession container) || !container.TryDescribeContainer(out IxdeZaContainerUiSnapshot snapshot))
            {
                // No container to describe — close the screen.
                ClosePanel();
                return;
            }
            _panelTitle.text = string.Empty; // the screen's own header tab carries the prop name
            // _containerBag is reused: cleared, then refilled in slot order from the latest HUD
            // snapshot's inventory on each refresh.
            _containerBag.Clear();
            for (int i = 0; i < _latestSnapshot.InventorySlots.Count; i++)
            {
                IxdeZaInventorySlotUiSnapshot slot = _latestSnapshot.InventorySlots[i];
                // Empty slots get an empty display name instead of a looked-up one.
                _containerBag.Add(new IxdeZaBenchBagSlotView(
                    slot.Slot, slot.ItemKey, slot.IsEmpty ? string.Empty : ItemDisplayName(slot.ItemKey), slot.Quantity));
            }
            if (!_containerScreenRoot.activeSelf)
                _containerScreenRoot.SetActive(true);
            // Passes the rebuilt bag with the container snapshot, plus the icon resolver and note
            // builder for the screen's own lookups.
            _containerScreen.Bind(snapshot, _containerBag, _itemIconResolver, BuildItemNotes, vietnamese);
        }

        /// <summary>The controls screen's content height, derived from the shown binding count
        /// plus the hint.</summary>
        private float ControlsContentHeight
        {
            get
            {
                // Rows round up for two columns: 5 actions give 3 rows, so the height is
                // ControlsHintHeight + 84.
                int rows = (ShownRebindableActions.Length + 1) / 2; // two columns
                return ControlsHintHeight + rows * 28f;
            }
        }

        /// <summary>Number of rebinding rows shown on the controls screen right now (0 when the
        /// screen is closed).</summary>
        public int ControlsListCount => _controlsListRoot != null && _controlsListRoot.activeSelf
            ? ShownRebindableActions.Length
            : 0;

        /// <summary>Starts capturing a new key for the binding row at
        /// <paramref name="index"/>. No-op off the controls screen, while a prior capture runs,
        /// or for an index outside the list.
        /// </summary>
        public void BeginRebindFromList(int index)
        {
            // Ignored off the controls screen or while a capture is already running.
            if (_activePanel != IxdeZaGameplayPanel.Controls || _rebindCaptureActive)
                return;
            if (index < 0 || index >= ShownRebindableActions.Length)
                return;
            // The index maps into ShownRebindableActions, the same list whose length
            // ControlsListCount reports.
            BeginRebind(ShownRebindableActions[index]);
            // Refreshes after starting the capture, so the screen is redrawn with the new state.
            RefreshPanel();
        }
    }
}
