/*
 * One arrival option of a travel rule. It holds an optional gating flag and a non-empty, read-only
 * list of anchors whose keys are unique, all fixed at construction.
 */
using System;
using System.Collections.Generic;

namespace IxdeZa.Core.Content;

public sealed class WorldTravelArrival
{
    public WorldTravelArrival(
        ContentKey requiredFlag,
        IEnumerable<WorldTravelAnchor> anchors)
    {
        ArgumentNullException.ThrowIfNull(anchors);

        // The input is enumerated once into a private list, so later changes to the caller's
        // collection are not seen. The HashSet catches repeated anchor keys by ContentKey
        // equality.
        var list = new List<WorldTravelAnchor>();
        var keys = new HashSet<ContentKey>();

        foreach (var anchor in anchors)
        {
            if (anchor is null)
            {
                throw new ArgumentException(
                    "Travel arrival anchors must not be null.",
                    nameof(anchors));
            }

            if (!keys.Add(anchor.Key))
            {
                throw new ArgumentException(
                    "Travel arrival anchor keys must be unique.",
                    nameof(anchors));
            }

            list.Add(anchor);
        }

        if (list.Count == 0)
        {
            throw new ArgumentException(
                "A travel arrival needs at least one anchor.",
                nameof(anchors));
        }

        // RequiredFlag is stored unchecked. WorldTravelRule treats an invalid key as no condition
        // and a valid key as a flag that must be set.
        RequiredFlag = requiredFlag;
        Anchors = list.AsReadOnly();
    }

    public ContentKey RequiredFlag { get; }

    public IReadOnlyList<WorldTravelAnchor> Anchors { get; }
}
