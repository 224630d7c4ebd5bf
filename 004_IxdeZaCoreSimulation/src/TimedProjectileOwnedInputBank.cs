/*
 * Holds the value types for one requested launch and for a launch waiting in the input bank with
 * its actor and server tick.
 */
using System;
using System.Runtime.CompilerServices;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

public readonly struct TimedProjectileLaunchInput
{
    public TimedProjectileLaunchInput(
        AbilityVector direction,
        uint expectedInventoryRevision,
        int selectedSlot,
        ulong sequence)
    {
        // Negative slots and a zero sequence throw. The inventory revision is stored without any
        // check.
        if (selectedSlot < 0) throw new ArgumentOutOfRangeException(nameof(selectedSlot));
        if (sequence == 0) throw new ArgumentOutOfRangeException(nameof(sequence));
        Direction = direction;
        Sequence = sequence;
        ExpectedInventoryRevision = expectedInventoryRevision;
        SelectedSlot = selectedSlot;
    }

    public AbilityVector Direction { get; }
    public ulong Sequence { get; }
    public uint ExpectedInventoryRevision { get; }
    public int SelectedSlot { get; }
    /// <summary>
    /// The constructor cannot produce false here. Only a default value, with sequence 0, reports
    /// invalid.
    /// </summary>
    public bool IsValid => SelectedSlot >= 0 && Sequence != 0;
}

/// <summary>
/// Pairs the requesting actor and the server tick with the launch input, unchanged.
/// </summary>
internal readonly struct TimedProjectileBufferedLaunch
{
    internal TimedProjectileBufferedLaunch(
        EntityId actor,
        ulong serverTick,
        in TimedProjectileLaunchInput input)
    {
        Actor = actor;
        ServerTick = serverTick;
        Input = input;
    }

    internal EntityId Actor { get; }
    internal ulong ServerTick { get; }
    internal TimedProjectileLaunchInput Input { get; }
}
