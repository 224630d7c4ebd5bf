/*
 * Translates a gameplay key-binding profile into the locomotion key set for the VoxelPlay4
 * integration. BuildLocomotionBindings reads each action's binding from the profile and turns it
 * into a key pair through Pair and Convert. It also derives two chord pairs from how the sequence,
 * forward and ability-page bindings use Ctrl and Shift. It keeps no state and reads only the
 * profile it is given, or the default one.
 */
using UnityEngine.InputSystem;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap;

internal static class IxdeZaNativeInputBindings
{
    internal static VoxelPlay4LocomotionBindings BuildLocomotionBindings(
        IxdeZaGameplayInputBindingProfile? profile)
    {
        // A null profile falls back to the default profile, so every later GetBinding call has a
        // profile to read.
        profile ??= IxdeZaGameplayInputBindingProfile.Default;
        IxdeZaKeyBinding sequenceBinding = profile.GetBinding(
            IxdeZaGameplayInputAction.VoxelSequenceStart);
        IxdeZaKeyBinding forwardBinding = profile.GetBinding(
            IxdeZaGameplayInputAction.MoveForward);
        // True only when the sequence-start binding has a Ctrl key in either slot and moving
        // forward requires Left Shift; sequence on LeftCtrl with forward needing only Control
        // gives false.
        var useShiftSequence =
            (sequenceBinding.Primary == Key.LeftCtrl ||
             sequenceBinding.Primary == Key.RightCtrl ||
             sequenceBinding.Secondary == Key.LeftCtrl ||
             sequenceBinding.Secondary == Key.RightCtrl) &&
            forwardBinding.RequiredModifiers.HasFlag(
                IxdeZaInputModifiers.LeftShift);
        // When that holds, the forward binding, with its modifiers, becomes the sequence's second
        // step; otherwise the pair keeps its default value.
        VoxelPlay4KeyPair sequenceSecondBinding =
            useShiftSequence
                ? Convert(forwardBinding)
                : default;
        VoxelPlay4KeyPair sprintPair = Pair(
            profile,
            IxdeZaGameplayInputAction.SprintHold);
        VoxelPlay4KeyPair jumpPair = Pair(
            profile,
            IxdeZaGameplayInputAction.Jump);
        VoxelPlay4KeyPair duckPair = Pair(
            profile,
            IxdeZaGameplayInputAction.VoxelDuckDismount);
        VoxelPlay4KeyPair shiftSequenceFirst = Convert(
            sequenceBinding);
        VoxelPlay4KeyPair shiftSequenceSecond =
            sequenceSecondBinding;
        // Filled only when moving forward requires Control.
        VoxelPlay4KeyPair controlSequenceSecond =
            forwardBinding.RequiredModifiers.HasFlag(
                IxdeZaInputModifiers.Control)
                ? Convert(forwardBinding)
                : default;
        // Ctrl held for a chord must not crouch: Ctrl with the forward keys when MoveForward
        // requires Control, else the Ctrl chord that cycles the ability page (Ctrl+Tab by default).
        IxdeZaKeyBinding cycleBinding = profile.GetBinding(
            IxdeZaGameplayInputAction.CycleAbilityPage);
        // The ability-page fallback builds its pair from the two keys alone, without the modifiers
        // that Convert would add.
        VoxelPlay4KeyPair crouchChordBlocker =
            forwardBinding.RequiredModifiers.HasFlag(IxdeZaInputModifiers.Control)
                ? controlSequenceSecond
                : cycleBinding.RequiredModifiers.HasFlag(IxdeZaInputModifiers.Control)
                    ? new VoxelPlay4KeyPair(cycleBinding.Primary, cycleBinding.Secondary)
                    : default;
        // Arguments are positional, so passing them in another order would bind pairs to other
        // parameters.
        return new VoxelPlay4LocomotionBindings(
            Pair(profile, IxdeZaGameplayInputAction.MoveForward),
            Pair(profile, IxdeZaGameplayInputAction.MoveBackward),
            Pair(profile, IxdeZaGameplayInputAction.MoveLeft),
            Pair(profile, IxdeZaGameplayInputAction.MoveRight),
            jumpPair,
            sprintPair,
            duckPair,
            crouchChordBlocker,
            shiftSequenceSecond);
    }

    private static VoxelPlay4KeyPair Pair(
        IxdeZaGameplayInputBindingProfile profile,
        IxdeZaGameplayInputAction action)
    {
        return Convert(profile.GetBinding(action));
    }

    private static VoxelPlay4KeyPair Convert(
        IxdeZaKeyBinding binding)
    {
        // Starts from None and adds one flag per required modifier; only LeftShift, RightShift and
        // Control are carried across.
        VoxelPlay4KeyModifiers modifiers =
            VoxelPlay4KeyModifiers.None;
        if (binding.RequiredModifiers.HasFlag(
                IxdeZaInputModifiers.LeftShift))
        {
            modifiers |= VoxelPlay4KeyModifiers.LeftShift;
        }

        if (binding.RequiredModifiers.HasFlag(
                IxdeZaInputModifiers.RightShift))
        {
            modifiers |= VoxelPlay4KeyModifiers.RightShift;
        }

        if (binding.RequiredModifiers.HasFlag(
                IxdeZaInputModifiers.Control))
        {
            modifiers |= VoxelPlay4KeyModifiers.Control;
        }

        // Primary, Secondary and ExactModifiers pass through unchanged.
        return new VoxelPlay4KeyPair(
            binding.Primary,
            binding.Secondary,
            modifiers,
            binding.ExactModifiers);
    }
}
