using System;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Content
{
    /// <summary>Immutable data-driven quest objective definition.</summary>
    public sealed class QuestObjectiveDefinition
    {
        /// <summary>Constructs an objective definition.</summary>
        public QuestObjectiveDefinition(
            ContentKey key,
            QuestObjectiveKind kind,
            ContentKey targetContentKey = default,
            int targetCount = 1,
            ContentKey regionKey = default,
            float requiredRadius = 0f,
            VoxelAddress targetLocation = default,
            bool requiresReservation = false,
            uint timeLimitTicks = 0)
        {
            // Only key, count and radius are checked. Target, region, location and kind are stored
            // as given and may remain at their defaults.
            if (!key.IsValid)
                throw new ArgumentException("Quest objective key must be valid.", nameof(key));
            // Applies to every kind, so objectives that do not count anything still need 1 or
            // more. The default is 1.
            if (targetCount <= 0)
                throw new ArgumentOutOfRangeException(nameof(targetCount), "Target count must be greater than zero.");
            // A radius of 0 is accepted and is the default.
            if (requiredRadius < 0)
                throw new ArgumentOutOfRangeException(nameof(requiredRadius), "Required radius cannot be negative.");

            Key = key;
            Kind = kind;
            TargetContentKey = targetContentKey;
            TargetCount = targetCount;
            RegionKey = regionKey;
            RequiredRadius = requiredRadius;
            TargetLocation = targetLocation;
            RequiresReservation = requiresReservation;
            // TimeLimitTicks defaults to 0.
            TimeLimitTicks = timeLimitTicks;
        }

        /// <summary>Gets stable objective key.</summary>
        public ContentKey Key { get; }

        /// <summary>Gets objective kind.</summary>
        public QuestObjectiveKind Kind { get; }

        /// <summary>Gets the target content key.</summary>
        public ContentKey TargetContentKey { get; }

        /// <summary>Gets count required for delivery, kill, or discovery objectives.</summary>
        public int TargetCount { get; }

        /// <summary>Gets the target region key.</summary>
        public ContentKey RegionKey { get; }

        /// <summary>Gets location-intent radius.</summary>
        public float RequiredRadius { get; }

        /// <summary>Gets logical target location.</summary>
        public VoxelAddress TargetLocation { get; }

        /// <summary>Gets whether player action should acquire a reservation for target content.</summary>
        public bool RequiresReservation { get; }

        /// <summary>Gets optional objective deadline in simulation ticks.</summary>
        public uint TimeLimitTicks { get; }
    }
}
