/*
 * Declares input modifier flags, two four-direction connection bit sets for walls and fences,
 * stair shapes and native quiescence states. It also declares a pair of interfaces for draining
 * native work. A driver offers TryBeginDrain, and a true result hands back a drain whose
 * IsQuiescent can be polled and whose Resume ends it.
 */
using System;
using IxdeZa.Core.Authoring;
using IxdeZa.Core.Content;

namespace IxdeZa.Integrations.VoxelPlay4
{
    [Flags]
    public enum VoxelPlay4KeyModifiers : byte
    {
        None = 0,
        /// <summary>
        /// Each modifier is its own bit, so Control plus Shift is 5.
        /// </summary>
        Control = 1 << 0,
        Alt = 1 << 1,
        Shift = 1 << 2,
        // The names the Bootstrap's native input bindings use for either Shift key.
        LeftShift = Shift,
        RightShift = Shift
    }

    [Flags]
    public enum VoxelPlay4WallConnections
    {
        None = 0,
        /// <summary>
        /// The wall and fence enums use the same bits, so NegativeX plus PositiveZ is 9 in both.
        /// </summary>
        NegativeX = 1 << 0,
        PositiveX = 1 << 1,
        NegativeZ = 1 << 2,
        PositiveZ = 1 << 3
    }

    [Flags]
    public enum VoxelPlay4FenceConnections
    {
        None = 0,
        NegativeX = 1 << 0,
        PositiveX = 1 << 1,
        NegativeZ = 1 << 2,
        PositiveZ = 1 << 3
    }

    public enum VoxelPlay4StairShape : byte
    {
        Straight = 0,
        InnerLeft = 1,
        InnerRight = 2,
        OuterLeft = 3,
        OuterRight = 4
    }

    public enum VoxelPlay4NativeQuiescenceState
    {
        Running = 0,
        Draining = 1,
        Reserved = 2,
        Resuming = 3,
        RecoveryRequired = 4
    }

    public interface IVoxelPlay4NativeDrain
    {
        bool IsQuiescent { get; }

        void Resume();
    }

    public interface IVoxelPlay4NativeQuiescenceDriver
    {
        /// <summary>
        /// A false result gives no usable drain.
        /// </summary>
        bool TryBeginDrain(out IVoxelPlay4NativeDrain drain);
    }
}
