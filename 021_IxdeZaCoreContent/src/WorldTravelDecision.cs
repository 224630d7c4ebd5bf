/*
 * Immutable result of a travel check. It is either an allowance carrying the chosen anchor, or a
 * denial carrying a reason and optionally the flag involved.
 */
using System;

namespace IxdeZa.Core.Content;

public readonly struct WorldTravelDecision
{
    private WorldTravelDecision(
        WorldTravelDenialReason reason,
        ContentKey flag,
        WorldTravelAnchor? anchor)
    {
        Reason = reason;
        Flag = flag;
        Anchor = anchor;
    }

    /// <summary>
    /// Both conditions are needed because default(WorldTravelDecision) has Reason None but no
    /// anchor. WorldTravelRule.SelectArrival returns that default as a not-denied placeholder, and
    /// it must not count as allowed.
    /// </summary>
    public bool IsAllowed => Reason == WorldTravelDenialReason.None && Anchor is not null;

    public WorldTravelDenialReason Reason { get; }

    public ContentKey Flag { get; }

    public WorldTravelAnchor? Anchor { get; }

    public static WorldTravelDecision Allow(WorldTravelAnchor anchor) =>
        new(
            WorldTravelDenialReason.None,
            default,
            anchor ?? throw new ArgumentNullException(nameof(anchor)));

    public static WorldTravelDecision Deny(
        WorldTravelDenialReason reason,
        ContentKey flag = default)
    {
        if (reason == WorldTravelDenialReason.None)
        {
            throw new ArgumentException("A denial needs a reason.", nameof(reason));
        }

        return new WorldTravelDecision(reason, flag, null);
    }
}
