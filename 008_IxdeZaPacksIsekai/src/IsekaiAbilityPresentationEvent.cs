/*
 * Describes one ability effect for presentation: which effect fired, its family, the caster, the
 * target, magnitude, duration in ticks, the server tick and an optional affected entity. The
 * constructor rejects an invalid handle, an undefined or None family, an invalid caster and an
 * invalid target. Magnitude, duration and the affected entity are not checked here; the
 * presentation controller judges them later against each recipe.
 */
using System;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Packs.Isekai
{
    public readonly struct IsekaiAbilityPresentationEvent
    {
        public IsekaiAbilityPresentationEvent(
            ContentHandle effect,
            AbilityEffectFamily family,
            EntityId sourceActor,
            AbilityTarget target,
            int magnitude,
            uint durationTicks,
            ulong serverTick,
            EntityId affectedEntity = default)
        {
            if (!effect.IsValid)
            {
                throw new ArgumentException("Presentation effect handle must be valid.", nameof(effect));
            }

            if (!Enum.IsDefined(typeof(AbilityEffectFamily), family) || family == AbilityEffectFamily.None)
            {
                throw new ArgumentOutOfRangeException(nameof(family));
            }

            if (!sourceActor.IsValid)
            {
                throw new ArgumentException("Presentation source actor must be valid.", nameof(sourceActor));
            }

            if (!target.IsValid)
            {
                throw new ArgumentException("Presentation target must be valid.", nameof(target));
            }

            Effect = effect;
            Family = family;
            SourceActor = sourceActor;
            Target = target;
            Magnitude = magnitude;
            DurationTicks = durationTicks;
            ServerTick = serverTick;
            // When no affected entity is passed it stays at its default value, and the controller
            // then places heal-type visuals at the caster instead.
            AffectedEntity = affectedEntity;
        }

        public ContentHandle Effect { get; }
        public AbilityEffectFamily Family { get; }
        public EntityId SourceActor { get; }
        public AbilityTarget Target { get; }
        public int Magnitude { get; }
        public uint DurationTicks { get; }
        public ulong ServerTick { get; }
        public EntityId AffectedEntity { get; }
    }
}
