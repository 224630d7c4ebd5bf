using UnityEngine.InputSystem;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap;

internal static class IxdeZaNativeInputBindings
{
    internal static VoxelPlay4LocomotionBindings BuildLocomotionBindings(
        IxdeZaGameplayInputBindingProfile? profile)
    {
        // A null profile falls back to the default bindings.
        profile ??= IxdeZaGameplayInputBindingProfile.Default;
        IxdeZaKeyBinding sequenceBinding = profile.GetBinding(
            IxdeZaGameplayInputAction.VoxelSequenceStart);
        IxdeZaKeyBinding forwardBinding = profile.GetBinding(
            IxdeZaGameplayInputAction.MoveForward);
        // The shift sequence is enabled only when a Ctrl key sits in either slot of the
        // sequence-start binding and MoveForward requires LeftShift. Other combinations leave its
        // second step empty.
        var useShiftSequence =
            (sequenceBinding.Primary == Key.LeftCtrl ||
             sequenceBinding.Primary == Key.RightCtrl ||
             sequenceBinding.Secondary == Key.LeftCtrl ||
             sequenceBinding.Secondary == Key.RightCtrl) &&
            forwardBinding.RequiredModifiers.HasFlag(
                IxdeZaKeyModifiers.LeftShift);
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
        VoxelPlay4KeyPair rightHandPair = Pair(
            profile,
            IxdeZaGameplayInputAction.VoxelRightHandUseSpell);
        VoxelPlay4KeyPair leftHandPair = Pair(
            profile,
            IxdeZaGameplayInputAction.VoxelLeftHandStance);
        VoxelPlay4KeyPair usePair = Pair(
            profile,
            IxdeZaGameplayInputAction.RightHandMouseUse);
        // The first step is always converted, even when both second steps are empty.
        VoxelPlay4KeyPair shiftSequenceFirst = Convert(
            sequenceBinding);
        VoxelPlay4KeyPair shiftSequenceSecond =
            sequenceSecondBinding;
        // This is independent of the sequence-start key. Whenever MoveForward requires Control,
        // the forward binding becomes the second step.
        VoxelPlay4KeyPair controlSequenceSecond =
            forwardBinding.RequiredModifiers.HasFlag(
                IxdeZaKeyModifiers.Control)
                ? Convert(forwardBinding)
                : default;
        return new VoxelPlay4LocomotionBindings(
            sprintPair,
            jumpPair,
            duckPair,
            rightHandPair,
            leftHandPair,
            usePair,
            shiftSequenceFirst,
            shiftSequenceSecond,
            controlSequenceSecond);
    }

    private static VoxelPlay4KeyPair Pair(
        IxdeZaGameplayInputBindingProfile profile,
        IxdeZaGameplayInputAction action)
    {
        return Convert(profile.GetBinding(action));
    }

    /// <summary>
    /// Only LeftShift, RightShift and Control carry over. Any other modifier flag is dropped, while
    /// ExactModifiers passes through unchanged.
    /// </summary>
    private static VoxelPlay4KeyPair Convert(
        IxdeZaKeyBinding binding)
    {
        VoxelPlay4KeyModifiers modifiers =
            VoxelPlay4KeyModifiers.None;
        if (binding.RequiredModifiers.HasFlag(
                IxdeZaKeyModifiers.LeftShift))
        {
            modifiers |= VoxelPlay4KeyModifiers.LeftShift;
        }

        if (binding.RequiredModifiers.HasFlag(
                IxdeZaKeyModifiers.RightShift))
        {
            modifiers |= VoxelPlay4KeyModifiers.RightShift;
        }

        if (binding.RequiredModifiers.HasFlag(
                IxdeZaKeyModifiers.Control))
        {
            modifiers |= VoxelPlay4KeyModifiers.Control;
        }

        return new VoxelPlay4KeyPair(
            binding.Primary,
            binding.Secondary,
            modifiers,
            binding.ExactModifiers);
    }
}
