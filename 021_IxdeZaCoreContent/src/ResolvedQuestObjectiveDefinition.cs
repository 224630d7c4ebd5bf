using System;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Content
{
    /// <summary>Validated quest objective with references resolved to content handles.</summary>
    public sealed class ResolvedQuestObjectiveDefinition
    {
        /// <summary>Constructs a resolved objective definition.</summary>
        public ResolvedQuestObjectiveDefinition(
            ContentHandle objective,
            QuestObjectiveKind kind,
            ContentHandle targetContent,
            int targetCount,
            ContentHandle region,
            float requiredRadius,
            VoxelAddress targetLocation,
            bool requiresReservation,
            uint timeLimitTicks)
        {
            // Only the objective handle must be valid. targetContent and region may be default
            // handles, matching the optional keys in QuestObjectiveDefinition.
            if (!objective.IsValid)
                throw new ArgumentException("Objective handle must be valid.", nameof(objective));
            // Same lower bound of 1 as QuestObjectiveDefinition.TargetCount.
            if (targetCount <= 0)
                throw new ArgumentOutOfRangeException(nameof(targetCount));

            Objective = objective;
            Kind = kind;
            TargetContent = targetContent;
            TargetCount = targetCount;
            Region = region;
            // Radius, location, reservation flag and time limit are stored as given.
            RequiredRadius = requiredRadius;
            TargetLocation = targetLocation;
            RequiresReservation = requiresReservation;
            TimeLimitTicks = timeLimitTicks;
        }

        /// <summary>Objective handle.</summary>
        public ContentHandle Objective { get; }

        /// <summary>Objective kind.</summary>
        public QuestObjectiveKind Kind { get; }

        /// <summary>Optional resolved target content.</summary>
        public ContentHandle TargetContent { get; }

        /// <summary>Target count required by the objective.</summary>
        public int TargetCount { get; }

        /// <summary>Optional resolved target region.</summary>
        public ContentHandle Region { get; }

        /// <summary>Location-intent radius.</summary>
        public float RequiredRadius { get; }

        /// <summary>Optional logical target location.</summary>
        public VoxelAddress TargetLocation { get; }

        /// <summary>Whether player action should acquire a reservation for target content.</summary>
        public bool RequiresReservation { get; }

        /// <summary>Optional objective deadline in simulation ticks.</summary>
        public uint TimeLimitTicks { get; }
    }
}
