/*
 * Runs the timed magic-eye sight, polled from ServiceMagicEye. A key press opens it when the
 * story, summoning and hero conditions hold and the rest period is over. Opening lights the camera
 * and shows an overlay whose pooled text marks are repositioned every poll. The eye closes when
 * its time runs out or the conditions stop holding, and closing starts the rest timer.
 * _magicEyeOpenedAt and _magicEyeReadyAt carry all state between calls, and the light and canvas
 * are built once and then toggled.
 */
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot
    {
        /// <summary>
        /// Ma nhãn, awakened with the hero verdict: for MagicEyeSeconds the player sees in the dark
        /// (a light on the camera reaching MagicEyeRange) and through walls (a mark over each creature
        /// and figure within range, at most MagicEyeMarks), then the eye rests MagicEyeRestSeconds.
        /// Like Địa phá it works only once summoned, in the world where mana flows.
        /// </summary>
        private bool MagicEyeAllowed => StoryQuestsApply && HasSummoningOutcome() && IsJudgedHero;

        /// <summary>Display label of the magic-eye key; V when no bindings are available.</summary>
        private string MagicEyeKeyLabel => _playerUi == null || _playerUi.InputBindings == null ? "V" : _playerUi.InputBindings.GetDisplayLabel(IxdeZaGameplayInputAction.MagicEye);

        /// <summary>
        /// Any negative open time means closed; CloseMagicEye stores -1.
        /// </summary>
        private bool MagicEyeOpen => _magicEyeOpenedAt >= 0f;

        private void ServiceMagicEye()
        {
            // While the eye is open, the key is not read at all, so pressing it again neither
            // closes nor restarts it.
            if (MagicEyeOpen)
            {
                // The eye also closes early if any eligibility condition stops holding mid-use,
                // and that early close starts the rest period too.
                if (Time.time - _magicEyeOpenedAt >= MagicEyeSeconds || !MagicEyeAllowed) CloseMagicEye();
                else UpdateMagicEyeMarks();
                return;
            }
            var keyboard = Keyboard.current;
            // With no keyboard, UI or bindings, the call does nothing and no status is set.
            if (keyboard == null || _playerUi == null || _playerUi.InputBindings == null) return;
            if (!_playerUi.InputBindings.WasPressed(IxdeZaGameplayInputAction.MagicEye, keyboard)) return;
            // Suppressed gameplay input or an open dialogue ignores the press silently, without a
            // rejection message.
            if (_playerUi.GameplayInputSuppressed || IsDialogueOpen) return;
            if (!MagicEyeAllowed) { SetRejectedStatus("Ma nhãn chỉ mở được ở nơi có ma tố, sau khi đã được triệu hồi."); return; }
            // The remaining rest is rounded up for display. For example, ready at 100 with
            // Time.time 97.2 leaves 2.8, shown as 3 seconds.
            float readyIn = _magicEyeReadyAt - Time.time;
            if (readyIn > 0f) { SetRejectedStatus("Ma nhãn đang nghỉ: còn " + Mathf.CeilToInt(readyIn) + " giây."); return; }
            OpenMagicEye();
        }

        private void OpenMagicEye()
        {
            // The eye counts as open from here on, even if the camera is missing and no light can
            // be made.
            _magicEyeOpenedAt = Time.time;
            Camera camera = SpellCamera;
            // The light is created only once a camera exists. If SpellCamera is null, later
            // openings try again.
            if (_magicEyeSight == null && camera != null)
            {
                var sight = new GameObject("IxdeZa Magic Eye Sight");
                // Passing false keeps a zero local offset, so the light sits at the camera and
                // moves with it.
                sight.transform.SetParent(camera.transform, false);
                _magicEyeSight = sight.AddComponent<Light>();
                _magicEyeSight.type = LightType.Point;
                _magicEyeSight.range = MagicEyeRange;
                _magicEyeSight.intensity = 1.2f;
                _magicEyeSight.color = new Color(0.75f, 0.85f, 1f);
                _magicEyeSight.shadows = LightShadows.None;
            }
            if (_magicEyeSight != null) _magicEyeSight.enabled = true;
            // The canvas, rim and mark pool are built on the first opening and kept for all later
            // ones.
            if (_magicEyeCanvas == null)
            {
                _magicEyeCanvas = new GameObject("IxdeZa Magic Eye", typeof(Canvas), typeof(CanvasScaler));
                _magicEyeCanvas.transform.SetParent(transform, false);
                var canvas = _magicEyeCanvas.GetComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = 20004;
                if (_magicEyeRimTexture == null)
                {
                    // A single translucent pixel, stretched across the whole screen, tints the
                    // view.
                    _magicEyeRimTexture = new Texture2D(1, 1);
                    _magicEyeRimTexture.SetPixel(0, 0, new Color(0.45f, 0.6f, 1f, 0.18f));
                    _magicEyeRimTexture.Apply();
                }
                var rim = new GameObject("Rim", typeof(RectTransform), typeof(RawImage));
                rim.transform.SetParent(_magicEyeCanvas.transform, false);
                var rimRect = (RectTransform)rim.transform;
                rimRect.anchorMin = Vector2.zero;
                rimRect.anchorMax = Vector2.one;
                rimRect.offsetMin = rimRect.offsetMax = Vector2.zero;
                _magicEyeRim = rim.GetComponent<RawImage>();
                _magicEyeRim.texture = _magicEyeRimTexture;
                // With raycastTarget off, the overlay does not catch clicks meant for UI
                // underneath.
                _magicEyeRim.raycastTarget = false;
                var marks = new GameObject("Marks", typeof(RectTransform));
                marks.transform.SetParent(_magicEyeCanvas.transform, false);
                _magicEyeMarkRoot = (RectTransform)marks.transform;
                // A fixed pool of MagicEyeMarks hidden labels is made, so no more than that many
                // marks can ever show.
                for (int i = 0; i < MagicEyeMarks; i++)
                {
                    var mark = new GameObject("Mark", typeof(RectTransform), typeof(Text));
                    mark.transform.SetParent(_magicEyeMarkRoot, false);
                    var text = mark.GetComponent<Text>();
                    text.font = IxdeZaUiTheme.LoadBodyFont();
                    text.fontSize = 14;
                    text.alignment = TextAnchor.MiddleCenter;
                    text.color = new Color(0.7f, 0.85f, 1f);
                    text.raycastTarget = false;
                    ((RectTransform)mark.transform).sizeDelta = new Vector2(220f, 24f);
                    mark.SetActive(false);
                    _magicEyeMarks.Add(text);
                }
            }
            _magicEyeCanvas.SetActive(true);
            _statusMessage = "Ma nhãn mở: thấy rõ trong đêm và nhìn xuyên vách (" + Mathf.RoundToInt(MagicEyeSeconds) + " giây).";
            // Marks are placed at once, so they appear on the opening frame.
            UpdateMagicEyeMarks();
        }

        private void CloseMagicEye()
        {
            _magicEyeOpenedAt = -1f;
            // The rest period is counted from the moment of closing, not from when the eye opened.
            _magicEyeReadyAt = Time.time + MagicEyeRestSeconds;
            if (_magicEyeSight != null) _magicEyeSight.enabled = false;
            if (_magicEyeCanvas != null) _magicEyeCanvas.SetActive(false);
        }

        /// <summary>Puts a mark over each creature and figure in range, nearest first in the order found; the log line comes once a second.</summary>
        private void UpdateMagicEyeMarks()
        {
            Camera camera = SpellCamera;
            if (camera == null || controller == null || _magicEyeMarkRoot == null) return;
            // Distance is measured from the controller's position, not from the camera.
            Vector3 eye = controller.transform.position;
            int used = 0;
            _magicEyeProbeLog ??= new StringBuilder();
            _magicEyeProbeLog.Clear();
            // Animals fill mark slots before figures, in collection order, so at full capacity the
            // figures are the ones left out.
            if (_wildlife != null)
                foreach (IxdeZaWildlife.Animal animal in _wildlife.Animals)
                {
                    if (used >= MagicEyeMarks) break;
                    if (animal == null || animal.Dead || animal.Root == null) continue;
                    if (PlaceMagicEyeMark(camera, eye, animal.Root.position, animal.Species.Name, used)) used++;
                }
            foreach (IxdeZaFigure figure in _figures)
            {
                if (used >= MagicEyeMarks) break;
                if (figure == null) continue;
                if (PlaceMagicEyeMark(camera, eye, figure.transform.position, CachedTalkTargetName(figure), used)) used++;
            }
            // Slots left over from the previous update are hidden. Only marks that are still
            // active are toggled, which avoids redundant SetActive calls.
            for (int i = used; i < _magicEyeMarks.Count; i++)
                if (_magicEyeMarks[i].gameObject.activeSelf) _magicEyeMarks[i].gameObject.SetActive(false);
            if (Time.time >= _magicEyeLogAt)
            {
                // The log line is throttled to one per second of game time and lists every mark
                // placed on that update.
                _magicEyeLogAt = Time.time + 1f;
                Debug.Log("IXDEZA_MAGIC_EYE marks=" + used + _magicEyeProbeLog);
            }
        }

        private bool PlaceMagicEyeMark(Camera camera, Vector3 eye, Vector3 at, string name, int index)
        {
            // Squared distances avoid a square root. For example, a range of 24 compares against
            // 576.
            if ((at - eye).sqrMagnitude > MagicEyeRange * MagicEyeRange) return false;
            // The label is anchored 2 units above the target, and z at or below zero means the
            // point is behind the camera.
            Vector3 screen = camera.WorldToScreenPoint(at + Vector3.up * 2f);
            if (screen.z <= 0f) return false;
            Text mark = _magicEyeMarks[index];
            mark.text = name;
            ((RectTransform)mark.transform).position = new Vector3(screen.x, screen.y, 0f);
            if (!mark.gameObject.activeSelf) mark.gameObject.SetActive(true);
            _magicEyeProbeLog.Append(' ').Append(name).Append('@').Append(Mathf.RoundToInt(Vector3.Distance(eye, at)));
            return true;
        }
    }
}
