/*
 * Decides whether travel between two dimensions is permitted and where the traveller lands. The
 * constructor validates keys, flag lists and the optional daily time window, then freezes them
 * into read-only collections. Evaluate and EvaluateAnchor both run SelectArrival, which applies
 * the checks in a fixed order and picks the first applicable arrival. Evaluate then chooses an
 * anchor from a seed, while EvaluateAnchor looks one up by key. Apart from a null flag set,
 * refusals come back as denial decisions rather than exceptions.
 */
using System;
using System.Collections.Generic;

namespace IxdeZa.Core.Content;

public sealed class WorldTravelRule
{
    public WorldTravelRule(
        ContentKey key,
        ContentKey sourceDimension,
        ContentKey destinationDimension,
        IEnumerable<WorldTravelArrival> arrivals,
        IEnumerable<ContentKey>? requiredFlags = null,
        IEnumerable<ContentKey>? blockedFlags = null,
        double? windowStartDayFraction = null,
        double? windowEndDayFraction = null)
    {
        if (!key.IsValid)
        {
            throw new ArgumentException("Travel rule key must be valid.", nameof(key));
        }

        if (!sourceDimension.IsValid)
        {
            throw new ArgumentException("Source dimension key must be valid.", nameof(sourceDimension));
        }

        if (!destinationDimension.IsValid)
        {
            throw new ArgumentException(
                "Destination dimension key must be valid.",
                nameof(destinationDimension));
        }

        // Travel within a single dimension is rejected, so a rule always changes dimension.
        if (sourceDimension == destinationDimension)
        {
            throw new ArgumentException(
                "Travel rule source and destination dimensions must differ.");
        }

        ArgumentNullException.ThrowIfNull(arrivals);

        // A window is all or nothing: supplying only one end throws.
        if (windowStartDayFraction.HasValue != windowEndDayFraction.HasValue)
        {
            throw new ArgumentException("A time window needs both a start and an end.");
        }

        if (windowStartDayFraction.HasValue)
        {
            // Both ends must lie in [0, 1). The end may be below the start, which IsInsideWindow
            // reads as a window that wraps past the end of the day.
            if (!IsDayFraction(windowStartDayFraction.Value) ||
                !IsDayFraction(windowEndDayFraction!.Value))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(windowStartDayFraction),
                    "Day fractions must be in [0, 1).");
            }
        }

        // Arrivals keep their given order, which matters because SelectArrival takes the first one
        // whose flag condition holds.
        var arrivalList = new List<WorldTravelArrival>();

        foreach (var arrival in arrivals)
        {
            if (arrival is null)
            {
                throw new ArgumentException("Travel arrivals must not be null.", nameof(arrivals));
            }

            arrivalList.Add(arrival);
        }

        if (arrivalList.Count == 0)
        {
            throw new ArgumentException(
                "A travel rule needs at least one arrival.",
                nameof(arrivals));
        }

        // The BinarySearch below only gives correct answers if blocked is sorted by the ordering
        // Array.BinarySearch uses for ContentKey.
        var required = WorldStoryFlagSet.Normalize(requiredFlags, nameof(requiredFlags));
        var blocked = WorldStoryFlagSet.Normalize(blockedFlags, nameof(blockedFlags));

        // A key in both lists would make the rule impossible to pass, since either the required
        // check or the blocked check would always deny.
        for (var index = 0; index < required.Length; index++)
        {
            if (Array.BinarySearch(blocked, required[index]) >= 0)
            {
                throw new ArgumentException(
                    "A flag cannot be both required and blocked.");
            }
        }

        Key = key;
        SourceDimension = sourceDimension;
        DestinationDimension = destinationDimension;
        Arrivals = arrivalList.AsReadOnly();
        RequiredFlags = Array.AsReadOnly(required);
        BlockedFlags = Array.AsReadOnly(blocked);
        WindowStartDayFraction = windowStartDayFraction;
        WindowEndDayFraction = windowEndDayFraction;
    }

    public ContentKey Key { get; }

    public ContentKey SourceDimension { get; }

    public ContentKey DestinationDimension { get; }

    public IReadOnlyList<WorldTravelArrival> Arrivals { get; }

    public IReadOnlyList<ContentKey> RequiredFlags { get; }

    public IReadOnlyList<ContentKey> BlockedFlags { get; }

    public double? WindowStartDayFraction { get; }

    public double? WindowEndDayFraction { get; }

    /// <summary>
    /// Picks an anchor deterministically from the seed. For example, with seed 7 and three anchors,
    /// 7 % 3 = 1 selects the second anchor, and the same seed always gives the same anchor for that
    /// arrival.
    /// </summary>
    public WorldTravelDecision Evaluate(
        ContentKey activeDimension,
        WorldStoryFlagSet flags,
        double dayFraction,
        ulong selectionSeed)
    {
        var decision = SelectArrival(activeDimension, flags, dayFraction, out var arrival);

        if (arrival is null)
        {
            return decision;
        }

        // The modulo runs in ulong, and its result is below Count, so the int cast loses nothing.
        // Count is never zero, because WorldTravelArrival rejects empty anchor lists.
        var index = (int)(selectionSeed % (ulong)arrival.Anchors.Count);

        return WorldTravelDecision.Allow(arrival.Anchors[index]);
    }

    /// <summary>
    /// Only the anchors of the first applicable arrival are searched. A key that exists only in a
    /// later arrival still yields NoApplicableArrival.
    /// </summary>
    public WorldTravelDecision EvaluateAnchor(
        ContentKey activeDimension,
        WorldStoryFlagSet flags,
        double dayFraction,
        ContentKey anchorKey)
    {
        var decision = SelectArrival(activeDimension, flags, dayFraction, out var arrival);

        if (arrival is null)
        {
            return decision;
        }

        for (var index = 0; index < arrival.Anchors.Count; index++)
        {
            if (arrival.Anchors[index].Key == anchorKey)
            {
                return WorldTravelDecision.Allow(arrival.Anchors[index]);
            }
        }

        return WorldTravelDecision.Deny(
            WorldTravelDenialReason.NoApplicableArrival);
    }

    /// <summary>
    /// Checks run in this order: dimension, required flags, blocked flags, time window, arrival
    /// flags. The first failing step sets the denial reason. On success it sets arrival and returns
    /// default, which callers ignore because they branch on arrival.
    /// </summary>
    private WorldTravelDecision SelectArrival(
        ContentKey activeDimension,
        WorldStoryFlagSet flags,
        double dayFraction,
        out WorldTravelArrival? arrival)
    {
        arrival = null;

        ArgumentNullException.ThrowIfNull(flags);

        if (activeDimension != SourceDimension)
        {
            return WorldTravelDecision.Deny(WorldTravelDenialReason.WrongSourceDimension);
        }

        // Only the first missing flag in RequiredFlags order is reported, even when several are
        // missing.
        for (var index = 0; index < RequiredFlags.Count; index++)
        {
            if (!flags.Contains(RequiredFlags[index]))
            {
                return WorldTravelDecision.Deny(
                    WorldTravelDenialReason.MissingRequiredFlag,
                    RequiredFlags[index]);
            }
        }

        for (var index = 0; index < BlockedFlags.Count; index++)
        {
            if (flags.Contains(BlockedFlags[index]))
            {
                return WorldTravelDecision.Deny(
                    WorldTravelDenialReason.BlockedByFlag,
                    BlockedFlags[index]);
            }
        }

        // A rule without a window skips the time check, whatever dayFraction is passed.
        if (WindowStartDayFraction.HasValue && !IsInsideWindow(dayFraction))
        {
            return WorldTravelDecision.Deny(WorldTravelDenialReason.OutsideTimeWindow);
        }

        for (var index = 0; index < Arrivals.Count; index++)
        {
            var candidate = Arrivals[index];

            // An arrival whose RequiredFlag is invalid is unconditional. Placed last, it acts as a
            // fallback after the flag-gated arrivals before it.
            if (!candidate.RequiredFlag.IsValid ||
                flags.Contains(candidate.RequiredFlag))
            {
                arrival = candidate;

                return default;
            }
        }

        return WorldTravelDecision.Deny(WorldTravelDenialReason.NoApplicableArrival);
    }

    /// <summary>
    /// Start is inclusive and end is exclusive. With start 0.9 and end 0.1, both 0.95 and 0.05 are
    /// inside and 0.5 is outside. With start 0.25 and end 0.75, 0.25 is inside and 0.75 is outside.
    /// </summary>
    private bool IsInsideWindow(double dayFraction)
    {
        // A NaN or out-of-range fraction never matches, so SelectArrival reports
        // OutsideTimeWindow.
        if (!IsDayFraction(dayFraction))
        {
            return false;
        }

        var start = WindowStartDayFraction!.Value;
        var end = WindowEndDayFraction!.Value;

        // Equal ends mean the window covers the whole day.
        if (start == end)
        {
            return true;
        }

        if (start < end)
        {
            return dayFraction >= start && dayFraction < end;
        }

        return dayFraction >= start || dayFraction < end;
    }

    /// <summary>
    /// Accepts 0.0 up to but not including 1.0, so the end of the day must be written as 0.0.
    /// </summary>
    private static bool IsDayFraction(double value) =>
        !double.IsNaN(value) && value >= 0.0d && value < 1.0d;
}
