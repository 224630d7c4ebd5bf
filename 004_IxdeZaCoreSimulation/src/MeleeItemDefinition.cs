using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

/// <summary>Immutable authored melee weapon: damage per swing, reach and cooldown in ticks.</summary>
public sealed class MeleeItemDefinition
{
    public MeleeItemDefinition(ContentHandle item, int damage, double range, uint cooldownTicks)
    {
        if (!item.IsValid) throw new ArgumentException("Melee requires a valid weapon handle.", nameof(item));
        if (damage <= 0) throw new ArgumentOutOfRangeException(nameof(damage));
        // The authority compares squared distances, so the squared range must stay finite.
        if (range <= 0 || double.IsNaN(range) || double.IsInfinity(range * range)) throw new ArgumentOutOfRangeException(nameof(range));
        if (cooldownTicks == 0) throw new ArgumentOutOfRangeException(nameof(cooldownTicks));
        Item = item; Damage = damage; Range = range; CooldownTicks = cooldownTicks;
    }

    public ContentHandle Item { get; }
    public int Damage { get; }
    public double Range { get; }
    public uint CooldownTicks { get; }
}
