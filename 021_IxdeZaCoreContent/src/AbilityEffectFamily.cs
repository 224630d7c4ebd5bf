/*
 * Byte codes for the kind of effect an ability has. There are seven base values, Unknown (0)
 * through Knockback (7), and extra names that reuse those values.
 */
namespace IxdeZa.Core.Content;

public enum AbilityEffectFamily : byte
{
    Unknown = 0,
    None = Unknown,
    Damage = 1,
    Heal = 2,
    ModifyStat = 3,
    ApplyStatus = 4,
    SpawnProjectile = 5,
    AreaQuery = 6,
    Knockback = 7,
    /// <summary>
    /// Every name from here on equals an earlier value, for example Ward == ModifyStat. A switch
    /// therefore cannot list both names as separate cases.
    /// </summary>
    ApplyDamage = Damage,
    HealHealth = Heal,
    Restoration = Heal,
    HealMana = ModifyStat,
    RestoreStamina = ModifyStat,
    ResourceDelta = ModifyStat,
    ResourceAmount = ModifyStat,
    Transform = ModifyStat,
    Ward = ModifyStat,
    Status = ApplyStatus,
    Buff = ApplyStatus,
    Projectile = SpawnProjectile,
    PlanarProjectileApplyCondition = SpawnProjectile,
    AreaOfEffect = AreaQuery,
    Area = AreaQuery,
    Teleport = Knockback,
    Movement = Knockback,
    Displacement = Knockback,
}
