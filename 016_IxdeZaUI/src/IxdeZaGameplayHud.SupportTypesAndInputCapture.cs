/*
 * Holds the gameplay HUD's shared constants and small helper types, plus its keyboard rebinding
 * capture, cursor and event-system handling, and teardown. While a rebind is armed,
 * CaptureRebindInput scans this frame's key presses. It rejects operating-system, reserved and
 * conflicting keys with localized feedback, and otherwise passes the new profile to
 * ApplyInputBindingProfile, which sends it through ApplySettings alongside the current locale,
 * scale, volume, sensitivity and onboarding values. ApplyInputCaptureTransition compares
 * InputCaptured with the caller's earlier value, saving the cursor state when capture begins and
 * restoring it when capture ends. OnDestroy closes open panels, releases capture, unsubscribes
 * panel events and destroys the EventSystem only if EnsureGameplayEventSystem created it.
 * IxdeZaDisplaySettings applies vsync, frame-rate and fullscreen choices, and
 * IxdeZaAfflictionHudEntry carries one status icon's data.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Unity.Profiling;
using IxdeZa.Vfx;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;

#pragma warning disable CS0618
namespace IxdeZa.UI
{
    public sealed partial class IxdeZaGameplayHud : MonoBehaviour
    {
        // Status icons (affliction markings): 16x16 pixel-art drawn in code. One sprite per look, cached.
        private static readonly Dictionary<IxdeZaAfflictionLook, Sprite> AfflictionSprites =
            new Dictionary<IxdeZaAfflictionLook, Sprite>();
        private static readonly Color PoiseInk = new Color32(255, 150, 60, 235);

        /// <summary>
        /// This array and the four after it each hold sixteen strings of sixteen characters, giving
        /// a 16 by 16 grid that matches the icon size noted above.
        /// </summary>
        private static readonly string[] HungerRows =
        {
            "................", "...........o....", "..........ow....", ".........ow..o..", "........ow..ow..",
            ".......ow..ow...", "......ow..ow....", ".oooooooooooooo.", ".obbbbbbbbbbbbo.", ".obrrrrrrrrrrbo.",
            "..obbbbbbbbbbo..", "..obbbbbbbbbdo..", "...obbbbbbbdo...", "....oddddddo....", ".....oooooo.....", "................",
        };

        private static readonly string[] PoisonRows =
        {
            "................", ".......oo.......", "......oggo......", "......oggo......", ".....ohgggo.....",
            "....ohgggggo....", "....ohgkkkgo....", "...ohgkgkgkgo...", "...ohgkkkkkgo...", "...oggkkkkggo...",
            "...ogggkgkggo...", "...ogggggggdo...", "....oggggddo....", ".....oddddo.....", "......oooo......", "................",
        };

        private static readonly string[] BleedingRows =
        {
            "................", "....o.......o...", "...oro.....oro..", "...oro.....oro..", "..orhro...orhro.",
            "..orrro...orrro.", "..orrdo...orrdo.", "...odo.....odo..", "................", ".......o........",
            "......oro.......", ".....orhro......", ".....orrro......", ".....orrdo......", "......odo.......", "................",
        };

        private static readonly string[] StunRows =
        {
            "................", "....y...........", "...yyy......y...", "....y......yyy..", "............y...",
            "..oooooooooooo..", ".o............o.", "o..............o", ".o............o.", "..oooooooooooo..",
            "................", "......y.........", ".....yyy....y...", "......y....yyy..", "............y...", "................",
        };

        private static readonly string[] NauseaRows =
        {
            "................", ".....oooooo.....", "...oossssssoo...", "..osso....osso..", "..oso..oo..oso..",
            ".oso..osso..so..", ".oso.oso.so.so..", ".oso.os..so.so..", ".oso.oso....so..", ".oso..osssoso...",
            "..oso..oooso....", "..osso....o.....", "...oossssoo.....", ".....oooo.......", "................", "................",
        };

        /// <summary>
        /// Builds one bar whose text is "Current / Maximum" and whose fill is Normalized; for
        /// example Current 45 and Maximum 100 give the text "45 / 100". The builder is a struct
        /// passed by ref, but its bars field is a List reference, so every call appends to the same
        /// list the caller owns.
        /// </summary>
        private static void AddResourceBar(string label, IxdeZaResourceUiSnapshot value, Color colour, ref StatusBarBuilder builder)
        {
            builder.bars.Add(new IxdeZaStatusBarView(label, value.Current + " / " + value.Maximum, value.Normalized, colour));
        }

        private static readonly Color BossInk = new Color32(200, 44, 36, 255);
        private static readonly Color BossRageInk = new Color32(150, 16, 20, 255);
        private static readonly Vector2 ControlsCell = new Vector2(376f, 26f);

        /// <summary>
        /// References to the root object and the UI components of one crafting detail row.
        /// </summary>
        private sealed class CraftingDetailRow
        {
            public GameObject Root;
            public RawImage Icon;
            public Text Fallback;
            public Text Label;
        }

        /// <summary>
        /// A hint label with the key names shown for it; params lets a hint take any number of
        /// keys, and the Keys array reference is kept as passed, not copied.
        /// </summary>
        internal readonly struct KeyHintEntry
        {
            public readonly string Label;
            public readonly string[] Keys;
            public KeyHintEntry(string label, params string[] keys)
            {
                Label = label;
                Keys = keys;
            }
        }

        // Fires when a UI surface's rect transform dimensions change.
        private sealed class PanelResponsiveTracker : MonoBehaviour
        {
            /// <summary>
            /// Assigned by whoever adds the tracker; while it is null, dimension changes are
            /// ignored.
            /// </summary>
            public Action OnDimensionsChanged;
            /// <summary>
            /// Unity calls this whenever the RectTransform's size changes, so the callback runs on
            /// resizes and layout changes of this surface.
            /// </summary>
            private void OnRectTransformDimensionsChange() { OnDimensionsChanged?.Invoke(); }
        }

        private static readonly Color PauseDim = new Color(0.01f, 0.03f, 0.07f, 0.66f);
        private static readonly Color SkillCard = new Color32(22, 46, 84, 255);
        private static readonly Color SkillCardDim = new Color32(16, 28, 48, 255);
        private static readonly Color SkillAccent = new Color32(132, 214, 255, 255);
        private static readonly Color SkillReady = new Color32(122, 222, 166, 255);
        private static readonly Color SkillOwnMade = new Color32(255, 214, 120, 255);
        /// <summary>
        /// Each marker gets its own name, so every HUD section shows up separately in Unity
        /// profiler captures.
        /// </summary>
        private static readonly ProfilerMarker CaptureMarker = new ProfilerMarker("IxdeZa.Hud.Capture");
        private static readonly ProfilerMarker VitalsMarker = new ProfilerMarker("IxdeZa.Hud.Vitals");
        private static readonly ProfilerMarker StatusesMarker = new ProfilerMarker("IxdeZa.Hud.Statuses");
        private static readonly ProfilerMarker ObjectiveMarker = new ProfilerMarker("IxdeZa.Hud.Objective");
        private static readonly ProfilerMarker WaypointMarker = new ProfilerMarker("IxdeZa.Hud.Waypoint");
        private static readonly ProfilerMarker CommissionMarker = new ProfilerMarker("IxdeZa.Hud.Commission");
        private static readonly ProfilerMarker TargetMarker = new ProfilerMarker("IxdeZa.Hud.Target");
        private static readonly ProfilerMarker AbilitiesMarker = new ProfilerMarker("IxdeZa.Hud.Abilities");
        private static readonly ProfilerMarker ItemsMarker = new ProfilerMarker("IxdeZa.Hud.Items");
        private static readonly ProfilerMarker NotificationMarker = new ProfilerMarker("IxdeZa.Hud.Notification");
        private static readonly ProfilerMarker SurfacesMarker = new ProfilerMarker("IxdeZa.Hud.Surfaces");

        /// <summary>
        /// Index 0, 1 and 2 map to AbilitySlot0, AbilitySlot1 and AbilitySlot2, so a slot index
        /// becomes its input action by array lookup.
        /// </summary>
        private static readonly IxdeZaGameplayInputAction[] AbilityInputActions =
        {
            IxdeZaGameplayInputAction.AbilitySlot0,
            IxdeZaGameplayInputAction.AbilitySlot1,
            IxdeZaGameplayInputAction.AbilitySlot2,
        };

        private static readonly Color32 PlacementHintBackgroundColor = new Color32(14, 20, 26, 220);
        private static readonly Color32 PlacementHintValidBorderColor = new Color32(58, 196, 126, 220);
        private static readonly Color32 PlacementHintInvalidBorderColor = new Color32(228, 88, 72, 230);
        private static readonly Color32 PlacementHintInvalidTextColor = new Color32(255, 198, 186, 255);

        private void CaptureRebindInput(Keyboard keyboard)
        {
            // Does nothing unless a rebind is armed and a keyboard exists.
            if (!_rebindCaptureActive || keyboard == null) return;
            // Escape is checked before any other key and ends the capture, so Escape itself can
            // never be bound here.
            if (keyboard.escapeKey.wasPressedThisFrame)
            {
                _rebindCaptureActive = false;
                _rebindFeedback = IsVietnameseHud ? "Đã hủy đổi phím." : "Binding change cancelled.";
                RefreshPanel();
                return;
            }

            // Modifiers are read once for the frame and become the chord for non-locomotion
            // actions.
            IxdeZaInputModifiers modifiers = IxdeZaGameplayInputBindingProfile.CurrentModifiers(keyboard);
            bool locomotion = IxdeZaGameplayInputBindingProfile.IsLocomotionAction(_rebindAction);
            // Scans keys in allKeys order, and the first pressed key that passes the filters ends
            // the method, so at most one binding or message is produced per frame.
            for (int i = 0; i < keyboard.allKeys.Count; i++)
            {
                KeyControl key = keyboard.allKeys[i];
                if (!key.wasPressedThisFrame) continue;
                Key candidate = key.keyCode;
                // Pressing a modifier by itself arms a chord binding
                // (for example Alt then 2 arms Alt+2); it must not end the capture.
                if (IsModifierKey(candidate) && !locomotion) continue;
                // Meta keys are skipped for every action, so they can never be bound alone.
                if (candidate == Key.LeftMeta || candidate == Key.RightMeta) continue;
                // The Alt+Tab check applies only to chord actions, because locomotion bindings
                // ignore modifiers.
                if (!locomotion && candidate == Key.Tab && (modifiers & IxdeZaInputModifiers.Alt) != 0)
                {
                    _rebindFeedback = IsVietnameseHud
                        ? "Alt + Tab thuộc hệ điều hành. Hãy chọn tổ hợp khác."
                        : "Alt + Tab belongs to the operating system. Choose another chord.";
                    RefreshPanel();
                    return;
                }
                // Rejection keeps the capture active, so the player can press another key.
                if (IxdeZaGameplayInputBindingProfile.IsReservedKey(candidate))
                {
                    _rebindFeedback = IsVietnameseHud
                        ? "F5 dùng để đổi góc nhìn. Hãy chọn phím khác."
                        : "F5 turns the view. Choose another key.";
                    RefreshPanel();
                    return;
                }

                // Locomotion gets no required modifiers and exactModifiers false; other actions
                // require exactly the held modifiers. For example, holding Alt and pressing 2
                // yields Key.Digit2 with Alt required and exact matching.
                IxdeZaKeyBinding candidateBinding = locomotion
                    ? new IxdeZaKeyBinding(candidate, requiredModifiers: IxdeZaInputModifiers.None, exactModifiers: false)
                    : new IxdeZaKeyBinding(candidate, requiredModifiers: modifiers, exactModifiers: true);
                // On a conflict the capture stays active, and the feedback names the conflicting
                // action and its current key label.
                if (_inputBindings.TryFindConflict(_rebindAction, candidateBinding, out IxdeZaGameplayInputAction conflict))
                {
                    _rebindFeedback = (IsVietnameseHud ? "Trùng với " : "Conflicts with ")
                        + BindingActionLabel(conflict) + " (" + _inputBindings.GetDisplayLabel(conflict) + ").";
                    RefreshPanel();
                    return;
                }

                // WithBinding returns a new profile and _inputBindings is not assigned here; the
                // new profile takes effect only through ApplyInputBindingProfile.
                IxdeZaGameplayInputBindingProfile updated = _inputBindings.WithBinding(_rebindAction, candidateBinding);
                _rebindCaptureActive = false;
                // The label comes from the updated profile, so the feedback shows the new key
                // rather than the old one.
                _rebindFeedback = (IsVietnameseHud ? "Đã gán " : "Bound ") + BindingActionLabel(_rebindAction)
                    + " → " + updated.GetDisplayLabel(_rebindAction) + ".";
                ApplyInputBindingProfile(updated);
                return;
            }
        }

        /// <summary>
        /// The thirty-four actions the player may rebind, covering panels, ability and hotbar
        /// slots, movement and the guild actions.
        /// </summary>
        private static readonly IxdeZaGameplayInputAction[] RebindableActions =
        {
            IxdeZaGameplayInputAction.Inventory,
            IxdeZaGameplayInputAction.Quests,
            IxdeZaGameplayInputAction.Spells,
            IxdeZaGameplayInputAction.Character,
            IxdeZaGameplayInputAction.MapOrMarket,
            IxdeZaGameplayInputAction.AbilitySlot0,
            IxdeZaGameplayInputAction.AbilitySlot1,
            IxdeZaGameplayInputAction.AbilitySlot2,
            IxdeZaGameplayInputAction.CycleAbilityPage,
            IxdeZaGameplayInputAction.Help,
            IxdeZaGameplayInputAction.HotbarSlot1,
            IxdeZaGameplayInputAction.HotbarSlot2,
            IxdeZaGameplayInputAction.HotbarSlot3,
            IxdeZaGameplayInputAction.HotbarSlot4,
            IxdeZaGameplayInputAction.HotbarSlot5,
            IxdeZaGameplayInputAction.HotbarSlot6,
            IxdeZaGameplayInputAction.HotbarSlot7,
            IxdeZaGameplayInputAction.HotbarSlot8,
            IxdeZaGameplayInputAction.HotbarSlot9,
            IxdeZaGameplayInputAction.MoveForward,
            IxdeZaGameplayInputAction.MoveBackward,
            IxdeZaGameplayInputAction.MoveLeft,
            IxdeZaGameplayInputAction.MoveRight,
            IxdeZaGameplayInputAction.Jump,
            IxdeZaGameplayInputAction.Sprint,
            IxdeZaGameplayInputAction.Crouch,
            IxdeZaGameplayInputAction.CreativeFlight,
            IxdeZaGameplayInputAction.MagicEye,
            IxdeZaGameplayInputAction.EarthRend,
            IxdeZaGameplayInputAction.QuickSave,
            IxdeZaGameplayInputAction.ExitSession,
            IxdeZaGameplayInputAction.GuildCraft,
            IxdeZaGameplayInputAction.GuildTurnIn,
            IxdeZaGameplayInputAction.GuildBond,
        };

        /// <summary>
        /// Looks up the handle's declaration in the active pack's content and passes its Key on to
        /// ResolveCharacterContentName.
        /// </summary>
        private string ResolveContentDisplayName(ContentHandle handle)
        {
            return ResolveCharacterContentName(_playerUiActivePack.Content.GetDeclaration(handle).Key);
        }

        /// <summary>
        /// Covers both left and right variants of Shift, Ctrl, Alt and Meta.
        /// </summary>
        private static bool IsModifierKey(Key key)
        {
            return key == Key.LeftShift
                || key == Key.RightShift
                || key == Key.LeftCtrl
                || key == Key.RightCtrl
                || key == Key.LeftAlt
                || key == Key.RightAlt
                || key == Key.LeftMeta
                || key == Key.RightMeta;
        }

        /// <summary>
        /// Passes the current settings values back with the new profile, so binding changes go
        /// through the same ApplySettings path as every other setting change.
        /// </summary>
        private void ApplyInputBindingProfile(IxdeZaGameplayInputBindingProfile profile)
        {
            if (profile == null) throw new ArgumentNullException(nameof(profile));
            ApplySettings(_playerUiSettings.Locale, _playerUiSettings.UiScale, _playerUiSettings.MasterVolume, _playerUiSettings.MouseSensitivity, _playerUiSettings.OnboardingEnabled, profile);
        }
        private static readonly Color LightDim = new Color(0f, 0f, 0f, 0.28f);

        /// <summary>
        /// Reuses any EventSystem already in the scene and does not take ownership of it; only one
        /// created here is marked owned.
        /// </summary>
        private void EnsureGameplayEventSystem()
        {
            _eventSystem = FindAnyObjectByType<EventSystem>();
            if (_eventSystem != null) return;
            // The created object carries an InputSystemUIInputModule, so UI pointer and navigation
            // input come from the Input System package.
            GameObject go = new GameObject("IxdeZa Gameplay EventSystem", typeof(EventSystem), typeof(InputSystemUIInputModule));
            _eventSystem = go.GetComponent<EventSystem>();
            // If assigning default actions throws InvalidOperationException, the exception is
            // swallowed and the event system is still kept and marked owned.
            try
            {
                // Explicitly wire the default pointer/button actions to the module.
                go.GetComponent<InputSystemUIInputModule>().AssignDefaultActions();
            }
            catch (InvalidOperationException)
            {
                // The module can be created outside the normal MonoBehaviour lifecycle.
            }
            // OnDestroy reads this flag so it destroys only an EventSystem this HUD created.
            _ownsEventSystem = true;
        }

        /// <summary>
        /// wasCaptured is the caller's InputCaptured value from before its change;
        /// ApplyPanelSurroundings runs even when nothing changed.
        /// </summary>
        private void ApplyInputCaptureTransition(bool wasCaptured)
        {
            ApplyPanelSurroundings();
            bool captured = InputCaptured;
            if (captured == wasCaptured) return;
            // Records the frame on which capture ended and leaves the value untouched when capture
            // begins.
            _inputReleasedFrame = captured ? _inputReleasedFrame : Time.frameCount;
            // Cursor state is changed only in play mode.
            if (Application.isPlaying)
            {
                if (captured)
                {
                    // Saves the earlier cursor state so that release restores it, for example a
                    // locked, hidden cursor, instead of forcing a default.
                    _previousCursorLock = Cursor.lockState;
                    _previousCursorVisible = Cursor.visible;
                    Cursor.lockState = CursorLockMode.None;
                    Cursor.visible = true;
                }
                else
                {
                    Cursor.lockState = _previousCursorLock;
                    Cursor.visible = _previousCursorVisible;
                }
            }
            // Fires only on a real change, with the new captured state.
            InputCaptureChanged?.Invoke(captured);
        }

        // The concatenated visible text of a HUD surface: its own Text plus every active child Text.
        private static string VisibleText(GameObject root)
        {
            // Passing false skips inactive children, and empty texts are skipped below; for
            // example texts "HP", "" and "10" join to "HP\n10", and no text at all gives an empty
            // string.
            Text[] texts = root.GetComponentsInChildren<Text>(false);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < texts.Length; i++)
            {
                if (string.IsNullOrEmpty(texts[i].text)) continue;
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(texts[i].text);
            }
            return sb.ToString();
        }

        private void OnDestroy()
        {
            if (InputCaptured)
            {
                // Passing true as the earlier state means that, once the panels are closed and
                // capture is off, the transition restores the cursor and fires
                // InputCaptureChanged(false).
                bool releasedDuringDestroy = true;
                if (_formulaModalOpen)
                {
                    // Any exception while closing the formula editor is ignored, so the rest of
                    // the teardown still runs.
                    try { ((IIxdeZaPlayerUiSession)_formulaSession)?.Execute(IxdeZaPlayerUiAction.CloseFormulaEditor()); }
                    catch (Exception) { }
                    _formulaModalOpen = false;
                    if (_formulaModalRoot != null) _formulaModalRoot.SetActive(false);
                }
                DeactivateCharacterPanel();
                DeactivateMarketPanel();
                DeactivateQuestJournal();
                DeactivateCommissionBoardPanel();
                DeactivateRegionalMapPanel();
                _activePanel = IxdeZaGameplayPanel.None;
                _pointerModeActive = false;
                ApplyInputCaptureTransition(releasedDuringDestroy);
            }
            // Unsubscribes each handler from panels that may outlive the HUD, so they stop calling
            // into the destroyed component.
            if (_characterPanel != null) _characterPanel.SubmissionCompleted -= HandleCharacterProgressionSubmission;
            if (_marketPanel != null)
            {
                _marketPanel.TradeCompleted -= HandleMarketTradeCompleted;
                _marketPanel.CloseRequested -= ClosePanel;
            }
            if (_commissionPanel != null)
            {
                _commissionPanel.AcceptCompleted -= HandleCommissionAcceptCompleted;
                _commissionPanel.CompleteCompleted -= HandleCommissionCompleteCompleted;
                _commissionPanel.AbandonCompleted -= HandleCommissionAbandonCompleted;
                _commissionPanel.CloseRequested -= ClosePanel;
            }
            if (_regionalMapPanel != null)
            {
                _regionalMapPanel.CloseRequested -= ClosePanel;
            }
            // Destroys only an EventSystem this HUD created; DestroyImmediate is used outside play
            // mode, where Unity does not allow Destroy.
            if (_ownsEventSystem && _eventSystem != null)
            {
                if (Application.isPlaying) Destroy(_eventSystem.gameObject);
                else DestroyImmediate(_eventSystem.gameObject);
            }
        }

        [StructLayout(LayoutKind.Auto)]
        private struct StatusBarBuilder { public List<IxdeZaStatusBarView> bars; }

        /// <summary>
        /// Pairs an item handle with an amount.
        /// </summary>
        private struct CraftingIngredientBucket
        {
            public ContentHandle Item;
            public int Amount;
        }

        /// <summary>
        /// Explicit values keep each command's number fixed. Bindings and CloseOrMenu are aliases
        /// sharing the values 19 and 1, so a switch handles each alias and its target with the same
        /// case label.
        /// </summary>
        private enum PanelCommand
        {
            None = 0,
            Close = 1,
            Craft = 2,
            CraftRecipe = 3,
            PreviousRecipes = 4,
            NextRecipes = 5,
            TurnIn = 6,
            Meditate = 7,
            Save = 8,
            SaveAndQuit = 9,
            SaveAndReturnToMenu = 10,
            ResetProfile = 11,
            Help = 12,
            Settings = 13,
            ToggleLocale = 14,
            CycleScale = 15,
            CycleVolume = 16,
            CycleSensitivity = 17,
            ToggleOnboarding = 18,
            Controls = 19,
            BeginRebind = 20,
            NextBindingPage = 21,
            ResetBindings = 22,
            OpenFormulaEditor = 23,
            EquipMeditationVisibleSlot0 = 24,
            EquipMeditationVisibleSlot1 = 25,
            EquipMeditationVisibleSlot2 = 26,
            CycleAbilityPage = 27,
            Map = 28,
            Creative = 29,
            Quests = 30,
            Bindings = Controls,
            CloseOrMenu = Close,
        }
    }

    public static class IxdeZaDisplaySettings
    {
        public static void Apply(IxdeZaClientSettings settings)
        {
            // A null settings object changes nothing.
            if (settings == null) return;
            // Edit mode outside play leaves the display untouched.
            if (Application.isEditor && !Application.isPlaying) return;
            // Vsync uses one vertical blank per frame when on and none when off.
            QualitySettings.vSyncCount = settings.VerticalSync ? 1 : 0;
            // -1 leaves the frame rate to the platform; for example vsync off with a limit of 144
            // gives 144, and vsync off with a limit of 0 gives -1.
            Application.targetFrameRate = settings.VerticalSync || settings.FrameRateLimit <= 0 ? -1 : settings.FrameRateLimit;
            // The editor and batch mode keep vsync and frame-rate changes but never touch the
            // screen mode.
            if (Application.isEditor || Application.isBatchMode)
            {
                return;
            }

            // Only borderless fullscreen window or windowed can be chosen, and the mode is
            // assigned only when it differs from the current one.
            FullScreenMode requestedMode = settings.Fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
            if (Screen.fullScreenMode != requestedMode)
            {
                Screen.fullScreenMode = requestedMode;
            }
        }
    }

    public readonly struct IxdeZaAfflictionHudEntry
    {
        /// <summary>
        /// A null name is stored as empty. The remaining time, fraction and stacks are stored
        /// exactly as given, with no clamping.
        /// </summary>
        public IxdeZaAfflictionHudEntry(IxdeZaAfflictionLook look, string name, float remainingSeconds, float fraction, int stacks)
        {
            Look = look;
            Name = name ?? string.Empty;
            RemainingSeconds = remainingSeconds;
            Fraction = fraction;
            Stacks = stacks;
        }

        public IxdeZaAfflictionLook Look { get; }
        public string Name { get; }
        public float RemainingSeconds { get; }
        public float Fraction { get; }
        public int Stacks { get; }
    }
}
