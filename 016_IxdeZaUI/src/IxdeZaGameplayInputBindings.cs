using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace IxdeZa.UI
{
    /// <summary>
    /// Input actions supported by Enhanced Character Mode gameplay bindings.
    /// </summary>
    public enum IxdeZaGameplayInputAction
    {
        /// <summary>
        /// Close or toggle the focused gameplay window.
        /// </summary>
        Escape = 0,

        /// <summary>
        /// Return to UI pointer mode or toggle gameplay pointer mode.
        /// </summary>
        PointerMode = 1,

        /// <summary>
        /// Cycle to the next available ability page.
        /// </summary>
        CycleAbilityPage = 2,

        /// <summary>
        /// Open or close the inventory window.
        /// </summary>
        Inventory = 3,

        /// <summary>
        /// Open or close the quest journal window.
        /// </summary>
        Quests = 4,

        /// <summary>
        /// Open or close the spell book window.
        /// </summary>
        Spells = 5,

        /// <summary>
        /// Open or close the help window.
        /// </summary>
        Help = 6,

        /// <summary>
        /// Open or close the character and skill window.
        /// </summary>
        Character = 7,

        /// <summary>
        /// Open or close the world map or merchant market.
        /// </summary>
        MapOrMarket = 8,

        /// <summary>
        /// Use the first ability slot on the active ability page.
        /// </summary>
        AbilitySlot0 = 9,

        /// <summary>
        /// Use the second ability slot on the active ability page.
        /// </summary>
        AbilitySlot1 = 10,

        /// <summary>
        /// Use the third ability slot on the active ability page.
        /// </summary>
        AbilitySlot2 = 11,

        /// <summary>
        /// Move the local player forward.
        /// </summary>
        MoveForward = 12,

        /// <summary>
        /// Move the local player backward.
        /// </summary>
        MoveBackward = 13,

        /// <summary>
        /// Move the local player left.
        /// </summary>
        MoveLeft = 14,

        /// <summary>
        /// Move the local player right.
        /// </summary>
        MoveRight = 15,

        /// <summary>
        /// Make the local player jump; in creative flight this also ascends.
        /// </summary>
        Jump = 16,

        /// <summary>
        /// Make the local player sprint.
        /// </summary>
        Sprint = 17,

        /// <summary>
        /// Make the local player crouch.
        /// </summary>
        Crouch = 18,

        /// <summary>
        /// Request a local-session quick save from a genuine gameplay context.
        /// </summary>
        QuickSave = 19,

        /// <summary>
        /// Request the same confirmed local-session leave as the pause menu.
        /// </summary>
        ExitSession = 20,

        /// <summary>
        /// Open or close the local Guild crafting window.
        /// </summary>
        GuildCraft = 21,

        /// <summary>
        /// Open or close the focused guild's bounty turn-in window; only the commander has this right.
        /// </summary>
        GuildTurnIn = 22,

        /// <summary>
        /// Open or close the local Guild identity and membership window.
        /// </summary>
        GuildBond = 23,

        /// <summary>
        /// Select inventory hotbar slot 1 and make it the local build primary block.
        /// </summary>
        HotbarSlot1 = 24,

        /// <summary>
        /// Select inventory hotbar slot 2 and make it the local build primary block.
        /// </summary>
        HotbarSlot2 = 25,

        /// <summary>
        /// Select inventory hotbar slot 3 and make it the local build primary block.
        /// </summary>
        HotbarSlot3 = 26,

        /// <summary>
        /// Select inventory hotbar slot 4 and make it the local build primary block.
        /// </summary>
        HotbarSlot4 = 27,

        /// <summary>
        /// Select inventory hotbar slot 5 and make it the local build primary block.
        /// </summary>
        HotbarSlot5 = 28,

        /// <summary>
        /// Select inventory hotbar slot 6 and make it the local build primary block.
        /// </summary>
        HotbarSlot6 = 29,

        /// <summary>
        /// Select inventory hotbar slot 7 and make it the local build primary block.
        /// </summary>
        HotbarSlot7 = 30,

        /// <summary>
        /// Select inventory hotbar slot 8 and make it the local build primary block.
        /// </summary>
        HotbarSlot8 = 31,

        /// <summary>
        /// Select inventory hotbar slot 9 and make it the local build primary block.
        /// </summary>
        HotbarSlot9 = 32,

        /// <summary>
        /// Toggle local creative flight while ECM is focused and menus are closed.
        /// </summary>
        CreativeFlight = 33,

        /// <summary>
        /// Toggle Wayfinder for the existing local session.
        /// </summary>
        MagicEye = 34,

        /// <summary>
        /// Toggle the harmless local-only Earthrend instrumentation mode.
        /// </summary>
        EarthRend = 35,

        // Other names callers use for the same actions. None names no rebindable action: the settings
        // reader skips it together with PointerMode, so it shares PointerMode's value.
        None = PointerMode,
        Item1 = HotbarSlot1,
        OpenMap = MapOrMarket,
        OpenQuests = Quests,
        OpenCreativeInventory = Inventory,
        OpenCharacter = Character,
        CastPrimarySpell = AbilitySlot0,
        CastSecondarySpell = AbilitySlot1,
        CastTertiarySpell = AbilitySlot2,
        GuildWardCraft = GuildCraft,
        CraftGuildWard = GuildCraft,
        GuildCommissionTurnIn = GuildTurnIn,
        TurnInGuildCommission = GuildTurnIn,
        GuildSpiritBond = GuildBond,
        MakeForestSpriteFriend = GuildBond,
        Save = QuickSave,
        Quit = ExitSession,
        LeaveSession = ExitSession,
        MoveBack = MoveBackward,
        SprintHold = Sprint,
        VoxelDuckDismount = Crouch,
        VoxelSequenceStart = Crouch,
        ToggleFlight = CreativeFlight,
        SkillSlot3 = EarthRend
    }

    /// <summary>
    /// Keyboard modifiers required by a gameplay UI action.
    /// </summary>
    [Flags]
    public enum IxdeZaInputModifiers : byte
    {
        /// <summary>
        /// No modifier key is required.
        /// </summary>
        None = 0,

        /// <summary>
        /// Control or command must be held.
        /// </summary>
        Control = 1 << 0,

        /// <summary>
        /// Alt or option must be held.
        /// </summary>
        Alt = 1 << 1,

        /// <summary>
        /// Shift must be held.
        /// </summary>
        Shift = 1 << 2,

        // The names the Bootstrap's native input bindings use for either Shift key.
        LeftShift = Shift,
        RightShift = Shift
    }

    /// <summary>
    /// A primary keyboard key and optional modifier requirement for one gameplay action.
    /// </summary>
    public readonly struct IxdeZaKeyBinding
    {
        /// <summary>
        /// Creates a validated key binding.
        /// </summary>
        public IxdeZaKeyBinding(
            Key primary,
            Key secondary = Key.None,
            IxdeZaInputModifiers requiredModifiers = IxdeZaInputModifiers.None,
            bool exactModifiers = false)
        {
            if (primary == Key.None)
            {
                throw new ArgumentException("Primary key cannot be None.", "primary");
            }

            // Enum.IsDefined accepts only the named values None, Control, Alt and Shift, so a
            // combined value such as Control | Alt (3) throws here.
            if (!System.Enum.IsDefined(typeof(IxdeZaInputModifiers), requiredModifiers))
            {
                throw new ArgumentOutOfRangeException("requiredModifiers");
            }

            // Secondary may be Key.None. The press and hold checks and the conflict search all
            // treat None as "no alternate key".
            Primary = primary;
            Secondary = secondary;
            RequiredModifiers = requiredModifiers;
            ExactModifiers = exactModifiers;
        }

        /// <summary>
        /// Primary keyboard key.
        /// </summary>
        public Key Primary { get; }

        /// <summary>
        /// Alternate keyboard key, or <see cref="Key.None"/>.
        /// </summary>
        public Key Secondary { get; }

        /// <summary>
        /// Modifiers that must be held by the action.
        /// </summary>
        public IxdeZaInputModifiers RequiredModifiers { get; }

        /// <summary>
        /// Whether the active modifiers must match exactly instead of containing the required modifiers.
        /// </summary>
        public bool ExactModifiers { get; }

        /// <summary>
        /// Whether the binding was pressed during the current keyboard update.
        /// </summary>
        public bool WasPressed(Keyboard keyboard)
        {
            if (keyboard == null)
            {
                throw new ArgumentNullException("keyboard");
            }

            // Modifiers are checked first, then either key. A Key.None secondary never counts as
            // pressed.
            return ModifiersMatch(keyboard) && (WasPressed(keyboard, Primary) || WasPressed(keyboard, Secondary));
        }

        /// <summary>
        /// Whether the primary or secondary binding key is currently held.
        /// </summary>
        public bool IsHeld(Keyboard keyboard)
        {
            if (keyboard == null)
            {
                throw new ArgumentNullException("keyboard");
            }

            return ModifiersMatch(keyboard) && (IsPressed(keyboard, Primary) || IsPressed(keyboard, Secondary));
        }

        /// <summary>
        /// In exact mode the held modifiers must equal the required set. Otherwise they only have
        /// to contain it. Example: with Control required and Control | Shift held (5), containment
        /// passes (5 &amp; 1 == 1) but exact fails.
        /// </summary>
        private bool ModifiersMatch(Keyboard keyboard)
        {
            // Left and right variants of each modifier count as the same flag.
            IxdeZaInputModifiers activeModifiers = IxdeZaGameplayInputBindingProfile.CurrentModifiers(keyboard);
            if (ExactModifiers)
            {
                return activeModifiers == RequiredModifiers;
            }

            // With None required and not exact, any modifier state passes. Sprint (Shift) and
            // Crouch (Ctrl) keys set their own modifier flag while held, so they depend on this.
            return (activeModifiers & RequiredModifiers) == RequiredModifiers;
        }

        private static bool WasPressed(Keyboard keyboard, Key key)
        {
            // The Key.None guard keeps an unset key from ever reading as pressed, and the keyboard
            // is never indexed with Key.None.
            return key != Key.None && keyboard[key].wasPressedThisFrame;
        }

        private static bool IsPressed(Keyboard keyboard, Key key)
        {
            return key != Key.None && keyboard[key].isPressed;
        }
    }

    /// <summary>
    /// Versioned immutable mapping of ECM selector actions to keyboard bindings.
    /// </summary>
    public sealed class IxdeZaGameplayInputBindingProfile
    {
        /// <summary>
        /// Both dictionaries are filled once in the constructor and never changed afterwards;
        /// WithBinding builds a new profile instead.
        /// </summary>
        private readonly Dictionary<IxdeZaGameplayInputAction, IxdeZaKeyBinding> _bindings;
        private readonly Dictionary<IxdeZaGameplayInputAction, string> _displayLabels;

        /// <summary>
        /// Creates a profile with validated bindings for every required action.
        /// </summary>
        public IxdeZaGameplayInputBindingProfile(
            IReadOnlyDictionary<IxdeZaGameplayInputAction, IxdeZaKeyBinding> bindings)
        {
            if (bindings == null)
            {
                throw new ArgumentNullException("bindings");
            }

            _bindings = new Dictionary<IxdeZaGameplayInputAction, IxdeZaKeyBinding>();
            _displayLabels = new Dictionary<IxdeZaGameplayInputAction, string>();
            // Every defined action must have a binding, or construction throws. Entries for keys
            // outside the enum are ignored. No conflict or reserved-key check happens here.
            foreach (IxdeZaGameplayInputAction action in Enum.GetValues(typeof(IxdeZaGameplayInputAction)))
            {
                // An alias name repeats its action's value; the action is bound once.
                if (_bindings.ContainsKey(action)) continue;
                IxdeZaKeyBinding binding;
                if (!bindings.TryGetValue(action, out binding))
                {
                    throw new ArgumentException("Missing input binding for " + action + ".", "bindings");
                }

                _bindings.Add(action, binding);
                // Labels are built once per binding so GetDisplayLabel does no work per call.
                _displayLabels.Add(action, BuildDisplayLabel(binding));
            }
        }

        /// <summary>
        /// Default ECM input profile.
        /// </summary>
        public static IxdeZaGameplayInputBindingProfile Default { get; } = CreateDefault();

        /// <summary>
        /// The one physical ECM key reserved for the runtime view perspective.
        /// </summary>
        public const Key ViewToggleKey = Key.F5;

        /// <summary>
        /// Creates the default IxdeZa ECM input profile.
        /// </summary>
        public static IxdeZaGameplayInputBindingProfile CreateDefault()
        {
            // Window, hotbar and ability keys use exact None, so the same letter with Ctrl, Alt or
            // Shift held does not trigger them; for example, E while sprinting with Shift does not
            // open Inventory. Movement, Jump, Sprint and Crouch use non-exact None, so they keep
            // working while Shift or Ctrl is held. F5 is left unbound because it is ViewToggleKey.
            return new IxdeZaGameplayInputBindingProfile(
                new Dictionary<IxdeZaGameplayInputAction, IxdeZaKeyBinding>
                {
                    { IxdeZaGameplayInputAction.Escape, new IxdeZaKeyBinding(Key.Escape, Key.None) },
                    { IxdeZaGameplayInputAction.PointerMode, new IxdeZaKeyBinding(Key.LeftAlt, Key.RightAlt) },
                    {
                        IxdeZaGameplayInputAction.CycleAbilityPage,
                        new IxdeZaKeyBinding(Key.Tab, Key.None, IxdeZaInputModifiers.Control, true)
                    },
                    { IxdeZaGameplayInputAction.Inventory, new IxdeZaKeyBinding(Key.E, Key.None, IxdeZaInputModifiers.None, true) },
                    { IxdeZaGameplayInputAction.Quests, new IxdeZaKeyBinding(Key.J, Key.None, IxdeZaInputModifiers.None, true) },
                    { IxdeZaGameplayInputAction.Spells, new IxdeZaKeyBinding(Key.K, Key.None, IxdeZaInputModifiers.None, true) },
                    { IxdeZaGameplayInputAction.Help, new IxdeZaKeyBinding(Key.F1, Key.None, IxdeZaInputModifiers.None, true) },
                    { IxdeZaGameplayInputAction.Character, new IxdeZaKeyBinding(Key.P, Key.None, IxdeZaInputModifiers.None, true) },
                    { IxdeZaGameplayInputAction.MapOrMarket, new IxdeZaKeyBinding(Key.M, Key.None, IxdeZaInputModifiers.None, true) },
                    { IxdeZaGameplayInputAction.AbilitySlot0, new IxdeZaKeyBinding(Key.Z, Key.None, IxdeZaInputModifiers.None, true) },
                    { IxdeZaGameplayInputAction.AbilitySlot1, new IxdeZaKeyBinding(Key.X, Key.None, IxdeZaInputModifiers.None, true) },
                    { IxdeZaGameplayInputAction.AbilitySlot2, new IxdeZaKeyBinding(Key.C, Key.None, IxdeZaInputModifiers.None, true) },
                    { IxdeZaGameplayInputAction.MoveForward, new IxdeZaKeyBinding(Key.W, Key.UpArrow) },
                    { IxdeZaGameplayInputAction.MoveBackward, new IxdeZaKeyBinding(Key.S, Key.DownArrow) },
                    { IxdeZaGameplayInputAction.MoveLeft, new IxdeZaKeyBinding(Key.A, Key.LeftArrow) },
                    { IxdeZaGameplayInputAction.MoveRight, new IxdeZaKeyBinding(Key.D, Key.RightArrow) },
                    { IxdeZaGameplayInputAction.Jump, new IxdeZaKeyBinding(Key.Space, Key.None) },
                    { IxdeZaGameplayInputAction.Sprint, new IxdeZaKeyBinding(Key.LeftShift, Key.RightShift) },
                    { IxdeZaGameplayInputAction.Crouch, new IxdeZaKeyBinding(Key.LeftCtrl, Key.RightCtrl) },
                    { IxdeZaGameplayInputAction.QuickSave, new IxdeZaKeyBinding(Key.F4, Key.None, IxdeZaInputModifiers.None, true) },
                    { IxdeZaGameplayInputAction.ExitSession, new IxdeZaKeyBinding(Key.F6, Key.None, IxdeZaInputModifiers.None, true) },
                    { IxdeZaGameplayInputAction.GuildCraft, new IxdeZaKeyBinding(Key.R, Key.None, IxdeZaInputModifiers.None, true) },
                    { IxdeZaGameplayInputAction.GuildTurnIn, new IxdeZaKeyBinding(Key.T, Key.None, IxdeZaInputModifiers.None, true) },
                    { IxdeZaGameplayInputAction.GuildBond, new IxdeZaKeyBinding(Key.B, Key.None, IxdeZaInputModifiers.None, true) },
                    { IxdeZaGameplayInputAction.HotbarSlot1, new IxdeZaKeyBinding(Key.Digit1, Key.None, IxdeZaInputModifiers.None, true) },
                    { IxdeZaGameplayInputAction.HotbarSlot2, new IxdeZaKeyBinding(Key.Digit2, Key.None, IxdeZaInputModifiers.None, true) },
                    { IxdeZaGameplayInputAction.HotbarSlot3, new IxdeZaKeyBinding(Key.Digit3, Key.None, IxdeZaInputModifiers.None, true) },
                    { IxdeZaGameplayInputAction.HotbarSlot4, new IxdeZaKeyBinding(Key.Digit4, Key.None, IxdeZaInputModifiers.None, true) },
                    { IxdeZaGameplayInputAction.HotbarSlot5, new IxdeZaKeyBinding(Key.Digit5, Key.None, IxdeZaInputModifiers.None, true) },
                    { IxdeZaGameplayInputAction.HotbarSlot6, new IxdeZaKeyBinding(Key.Digit6, Key.None, IxdeZaInputModifiers.None, true) },
                    { IxdeZaGameplayInputAction.HotbarSlot7, new IxdeZaKeyBinding(Key.Digit7, Key.None, IxdeZaInputModifiers.None, true) },
                    { IxdeZaGameplayInputAction.HotbarSlot8, new IxdeZaKeyBinding(Key.Digit8, Key.None, IxdeZaInputModifiers.None, true) },
                    { IxdeZaGameplayInputAction.HotbarSlot9, new IxdeZaKeyBinding(Key.Digit9, Key.None, IxdeZaInputModifiers.None, true) },
                    { IxdeZaGameplayInputAction.CreativeFlight, new IxdeZaKeyBinding(Key.F, Key.None, IxdeZaInputModifiers.None, true) },
                    { IxdeZaGameplayInputAction.MagicEye, new IxdeZaKeyBinding(Key.V, Key.None, IxdeZaInputModifiers.None, true) },
                    { IxdeZaGameplayInputAction.EarthRend, new IxdeZaKeyBinding(Key.N, Key.None, IxdeZaInputModifiers.None, true) }
                });
        }

        /// <summary>
        /// Whether a key is reserved for a security-critical runtime transition.
        /// </summary>
        public static bool IsReservedKey(Key key)
        {
            // Only ViewToggleKey is reserved.
            return key == ViewToggleKey;
        }

        /// <summary>
        /// Whether a complete binding uses a reserved runtime transition key.
        /// </summary>
        public static bool UsesReservedKey(IxdeZaKeyBinding binding)
        {
            // Both keys are checked, because an alternate key alone on F5 also counts. An unset
            // secondary is never treated as reserved.
            return IsReservedKey(binding.Primary) ||
                (binding.Secondary != Key.None && IsReservedKey(binding.Secondary));
        }

        /// <summary>
        /// Returns the binding configured for <paramref name="action"/>.
        /// </summary>
        public IxdeZaKeyBinding GetBinding(IxdeZaGameplayInputAction action)
        {
            // Every defined action is present after construction. An undefined action value throws
            // KeyNotFoundException.
            return _bindings[action];
        }

        /// <summary>
        /// Human-readable key label used by prompts and tooltips.
        /// </summary>
        public string GetDisplayLabel(IxdeZaGameplayInputAction action)
        {
            return _displayLabels[action];
        }

        /// <summary>
        /// Derives a concise binding label from the required modifiers and the primary key.
        /// </summary>
        private static string BuildDisplayLabel(IxdeZaKeyBinding binding)
        {
            // Capacity 4 covers up to three modifiers plus the key. Modifiers always appear in
            // Ctrl, Alt, Shift order, for example "Ctrl + Tab". The secondary key is never shown.
            List<string> components = new List<string>(4);
            if ((binding.RequiredModifiers & IxdeZaInputModifiers.Control) != 0)
            {
                components.Add("Ctrl");
            }

            if ((binding.RequiredModifiers & IxdeZaInputModifiers.Alt) != 0)
            {
                components.Add("Alt");
            }

            if ((binding.RequiredModifiers & IxdeZaInputModifiers.Shift) != 0)
            {
                components.Add("Shift");
            }

            components.Add(KeyDisplayName(binding.Primary));
            return string.Join(" + ", components);
        }

        /// <summary>
        /// Finds another action whose key pair and modifier pair could be active at the same time.
        /// </summary>
        public bool TryFindConflict(
            IxdeZaGameplayInputAction action,
            IxdeZaKeyBinding candidate,
            out IxdeZaGameplayInputAction conflict)
        {
            // The action being rebound is skipped, so keeping its own key is not a conflict. When
            // several actions clash, the one returned depends on dictionary enumeration order.
            foreach (KeyValuePair<IxdeZaGameplayInputAction, IxdeZaKeyBinding> pair in _bindings)
            {
                if (pair.Key == action)
                {
                    continue;
                }

                IxdeZaKeyBinding existing = pair.Value;
                // A conflict needs both a shared key and at least one modifier state that both
                // bindings accept.
                if (KeysOverlap(existing, candidate) && ModifiersOverlap(existing, candidate))
                {
                    conflict = pair.Key;
                    return true;
                }
            }

            // Escape is only a placeholder for the out value. It has no meaning when the method
            // returns false.
            conflict = IxdeZaGameplayInputAction.Escape;
            return false;
        }

        private static bool ModifiersOverlap(IxdeZaKeyBinding left, IxdeZaKeyBinding right)
        {
            // The bound is 1 + 2 + 4 + 1 = 8, so values 0 to 7 cover every modifier combination.
            // Example: Tab with exact Control and Tab with non-exact None both accept state 1, so
            // they overlap. Tab with exact None accepts only state 0, so it does not overlap.
            for (int value = 0; value < (int)IxdeZaInputModifiers.Control + (int)IxdeZaInputModifiers.Alt + (int)IxdeZaInputModifiers.Shift + 1; value++)
            {
                IxdeZaInputModifiers active = (IxdeZaInputModifiers)(byte)value;
                bool leftAccepts = left.ExactModifiers
                    ? active == left.RequiredModifiers
                    : (active & left.RequiredModifiers) == left.RequiredModifiers;
                bool rightAccepts = right.ExactModifiers
                    ? active == right.RequiredModifiers
                    : (active & right.RequiredModifiers) == right.RequiredModifiers;
                if (leftAccepts && rightAccepts)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool KeysOverlap(IxdeZaKeyBinding left, IxdeZaKeyBinding right)
        {
            // All four primary/secondary pairings are compared, so two bindings that share only an
            // alternate key still clash.
            return KeysMatch(left.Primary, right.Primary) ||
                KeysMatch(left.Primary, right.Secondary) ||
                KeysMatch(left.Secondary, right.Primary) ||
                KeysMatch(left.Secondary, right.Secondary);
        }

        private static bool KeysMatch(Key left, Key right)
        {
            // Two unset keys are never treated as equal.
            return left != Key.None && right != Key.None && left == right;
        }

        /// <summary>
        /// Produces display names, collapsing left and right variants of the same modifier key.
        /// </summary>
        private static string KeyDisplayName(Key key)
        {
            // Left/right modifier keys collapse to one name. Digit keys show their number. Any
            // other key shows its enum name, for example "Tab" or "F1".
            switch (key)
            {
                case Key.LeftCtrl:
                case Key.RightCtrl:
                    return "Ctrl";
                case Key.LeftAlt:
                case Key.RightAlt:
                    return "Alt";
                case Key.LeftShift:
                case Key.RightShift:
                    return "Shift";
                case Key.Digit0:
                    return "0";
                case Key.Digit1:
                    return "1";
                case Key.Digit2:
                    return "2";
                case Key.Digit3:
                    return "3";
                case Key.Digit4:
                    return "4";
                case Key.Digit5:
                    return "5";
                case Key.Digit6:
                    return "6";
                case Key.Digit7:
                    return "7";
                case Key.Digit8:
                    return "8";
                case Key.Digit9:
                    return "9";
                default:
                    return key.ToString();
            }
        }

        /// <summary>
        /// Returns a copy containing one replaced action binding.
        /// </summary>
        public IxdeZaGameplayInputBindingProfile WithBinding(
            IxdeZaGameplayInputAction action,
            IxdeZaKeyBinding binding)
        {
            // The existing map is copied and the new binding is validated by the constructor. This
            // profile is left unchanged. Callers check TryFindConflict and UsesReservedKey
            // themselves.
            Dictionary<IxdeZaGameplayInputAction, IxdeZaKeyBinding> bindings =
                new Dictionary<IxdeZaGameplayInputAction, IxdeZaKeyBinding>(_bindings);
            bindings[action] = binding;
            return new IxdeZaGameplayInputBindingProfile(bindings);
        }

        /// <summary>
        /// Whether an action was pressed during the current update.
        /// </summary>
        public bool WasPressed(IxdeZaGameplayInputAction action, Keyboard keyboard)
        {
            return _bindings[action].WasPressed(keyboard);
        }

        /// <summary>
        /// Whether an action is currently held.
        /// </summary>
        public bool IsHeld(IxdeZaGameplayInputAction action, Keyboard keyboard)
        {
            return _bindings[action].IsHeld(keyboard);
        }

        /// <summary>
        /// Returns the first pressed hotbar slot bounded by the current available slots.
        /// </summary>
        public bool TryGetPressedHotbarSlot(Keyboard keyboard, int availableSlots, out int slot)
        {
            // Slot stays -1 whenever false is returned.
            slot = -1;
            if (keyboard == null || availableSlots <= 0)
            {
                return false;
            }

            // Only nine hotbar actions exist, so the limit is capped at 9. Example: with
            // availableSlots 5, the keys 6 to 9 are ignored.
            int limit = Math.Min(9, availableSlots);
            for (int candidate = 0; candidate < limit; candidate++)
            {
                // Slots are scanned upward, so if several digits are pressed in the same frame the
                // lowest slot wins.
                if (WasPressed(HotbarAction(candidate), keyboard))
                {
                    slot = candidate;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Whether an action participates in continuous local movement intent.
        /// </summary>
        public static bool IsLocomotionAction(IxdeZaGameplayInputAction action)
        {
            // These seven are the actions bound with non-exact None in the default profile.
            return action == IxdeZaGameplayInputAction.MoveForward ||
                action == IxdeZaGameplayInputAction.MoveBackward ||
                action == IxdeZaGameplayInputAction.MoveLeft ||
                action == IxdeZaGameplayInputAction.MoveRight ||
                action == IxdeZaGameplayInputAction.Jump ||
                action == IxdeZaGameplayInputAction.Sprint ||
                action == IxdeZaGameplayInputAction.Crouch;
        }

        /// <summary>
        /// Returns the inventory-hotbar action for a zero-based slot.
        /// </summary>
        public static IxdeZaGameplayInputAction HotbarAction(int zeroBasedSlot)
        {
            // Slot 0 maps to HotbarSlot1, so the digit on the key is the slot plus one. Anything
            // outside 0 to 8 throws.
            switch (zeroBasedSlot)
            {
            case 0: return IxdeZaGameplayInputAction.HotbarSlot1;
            case 1: return IxdeZaGameplayInputAction.HotbarSlot2;
            case 2: return IxdeZaGameplayInputAction.HotbarSlot3;
            case 3: return IxdeZaGameplayInputAction.HotbarSlot4;
            case 4: return IxdeZaGameplayInputAction.HotbarSlot5;
            case 5: return IxdeZaGameplayInputAction.HotbarSlot6;
            case 6: return IxdeZaGameplayInputAction.HotbarSlot7;
            case 7: return IxdeZaGameplayInputAction.HotbarSlot8;
            case 8: return IxdeZaGameplayInputAction.HotbarSlot9;
            default:
                throw new ArgumentOutOfRangeException("zeroBasedSlot");
            }
        }

        /// <summary>
        /// There is no null check here. Both callers check the keyboard before this runs.
        /// </summary>
        internal static IxdeZaInputModifiers CurrentModifiers(Keyboard keyboard)
        {
            IxdeZaInputModifiers modifiers = IxdeZaInputModifiers.None;
            if (keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed)
            {
                modifiers |= IxdeZaInputModifiers.Control;
            }

            if (keyboard.leftAltKey.isPressed || keyboard.rightAltKey.isPressed)
            {
                modifiers |= IxdeZaInputModifiers.Alt;
            }

            if (keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed)
            {
                modifiers |= IxdeZaInputModifiers.Shift;
            }

            return modifiers;
        }
    }
}
