/*
 * Formula opcodes stored as ushort and numbered in bands of ten: 1–3, 10, 20–23, 30–32, 40–41,
 * 50–53, 60 and 70–71.
 */
namespace IxdeZa.Core.Content;

public enum FormulaOpcode : ushort
{
    SelectCaster = 1,
    SelectAimedEntity = 2,
    SelectAimedVoxel = 3,
    ConstantScalar = 10,
    EntityPosition = 20,
    VectorSubtract = 21,
    VectorNormalize = 22,
    ScalarMultiply = 23,
    IsHostile = 30,
    IsAlive = 31,
    HasLineOfSight = 32,
    SpawnProjectile = 40,
    QueryArea = 41,
    ApplyDamage = 50,
    ApplyHeal = 51,
    ApplyStatus = 52,
    ApplyKnockback = 53,
    DomainAction = 60,
    ApplyCost = 70,
    ApplyCooldown = 71,
    /// <summary>
    /// Every name from here on is an alias. For example, TargetRange equals SelectAimedEntity and
    /// Teleport equals ApplyKnockback, so a switch reaches them through the base case.
    /// </summary>
    CasterSelector = SelectCaster,
    AimedEntitySelector = SelectAimedEntity,
    TargetRange = SelectAimedEntity,
    AimedVoxelSelector = SelectAimedVoxel,
    TerrainEffect = SelectAimedVoxel,
    NumberLiteral = ConstantScalar,
    NumberMultiply = ScalarMultiply,
    TargetProjectile = SpawnProjectile,
    TargetsInRadius = QueryArea,
    TargetArea = QueryArea,
    AreaOfEffect = QueryArea,
    DealDamage = ApplyDamage,
    HealActor = ApplyHeal,
    ApplyHealing = ApplyHeal,
    Teleport = ApplyKnockback,
    PackAction = DomainAction,
}
