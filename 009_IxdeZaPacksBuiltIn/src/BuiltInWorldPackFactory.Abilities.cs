/*
 * Builds the Isekai pack's statuses, ability effects and abilities as typed definitions, and
 * appends a content declaration for each one to the caller's list. Each declaration carries a
 * source hash of a "|"-joined descriptor, and the keys it references. The three arrays come back
 * through out parameters so that CreateIsekai can hand them to the pack definition along with the
 * declarations.
 */
using System.Collections.Generic;
using IxdeZa.Core.Content;

namespace IxdeZa.Packs.BuiltIn;

public static partial class BuiltInWorldPackFactory
{
    /// <summary>
    /// Shared by both parts: Mana is the resource that every Spell cost names, and Health is the
    /// stat that the damage and heal effects change.
    /// </summary>
    private static readonly ContentKey Mana = BuiltInWorldPackIds.Mana;
    private static readonly ContentKey Health = BuiltInWorldPackIds.Health;

    /// <summary>
    /// The six spells and the meditation skill of the Isekai pack, paid in mana, with their
    /// effects and the three statuses the wards and the bind apply. Ticks run at 20 a second; a
    /// projectile's magnitude is its speed and a knockback's its distance, in thousandths of a metre.
    /// </summary>
    private static void AddIsekaiAbilities(List<ContentDeclaration> declarations, out AbilityDefinition[] abilities,
        out AbilityEffectDefinition[] effects, out StatusEffectDefinition[] statuses)
    {
        // Each status is built from key, duration ticks and maximum stacks, then a stacking policy
        // and a persistence mode. At 20 ticks a second, 600 ticks is 30 seconds and the bind's 100
        // ticks is 5 seconds. A permille of 700 is 700/1000 of the normal value.
        statuses = new StatusEffectDefinition[]
        {
            new(BuiltInWorldPackIds.ArcaneWardStatus, 600, 1, StatusStackingPolicy.RefreshDuration, AbilityStatePersistence.SaveAndReconnect, incomingDamagePermille: 700),
            new(BuiltInWorldPackIds.FrostBindStatus, 100, 1, StatusStackingPolicy.RefreshDuration, AbilityStatePersistence.Reconnect, movementSpeedPermille: 400),
            new(BuiltInWorldPackIds.StoneSkinStatus, 600, 1, StatusStackingPolicy.RefreshDuration, AbilityStatePersistence.SaveAndReconnect, incomingDamagePermille: 600),
        };
        // The ember bolt is a chain: the projectile effect lists EmberDamageEffect as a child, so
        // its declaration references that damage effect. The 8_000 is its speed and it lasts 60
        // ticks, which is 3 seconds. Wind step's 6_000 is a 6 m knockback.
        effects = new AbilityEffectDefinition[]
        {
            new(BuiltInWorldPackIds.ApplyArcaneWardEffect, AbilityEffectFamily.ApplyStatus, 1, BuiltInWorldPackIds.ArcaneWardStatus),
            new(BuiltInWorldPackIds.EmberDamageEffect, AbilityEffectFamily.Damage, 12, Health),
            new(BuiltInWorldPackIds.EmberProjectileEffect, AbilityEffectFamily.SpawnProjectile, 8_000, durationTicks: 60, childEffectKeys: new[] { BuiltInWorldPackIds.EmberDamageEffect }),
            new(BuiltInWorldPackIds.ApplyFrostBindEffect, AbilityEffectFamily.ApplyStatus, 1, BuiltInWorldPackIds.FrostBindStatus),
            new(BuiltInWorldPackIds.ApplyStoneSkinEffect, AbilityEffectFamily.ApplyStatus, 1, BuiltInWorldPackIds.StoneSkinStatus),
            new(BuiltInWorldPackIds.HealingLightEffect, AbilityEffectFamily.Heal, 15, Health),
            new(BuiltInWorldPackIds.WindStepEffect, AbilityEffectFamily.Knockback, 6_000),
            new(BuiltInWorldPackIds.MeditationRestoreManaEffect, AbilityEffectFamily.ModifyStat, 20, Mana),
        };
        // Ranges are in millimetres, so 24_000 is 24 m. Self targeting needs no range.
        AbilityTargetingDefinition self = new(AbilityTargetMode.Self, 0, false);
        AbilityTargetingDefinition aimed = new(AbilityTargetMode.Entity, 24_000, true);
        AbilityTargetingDefinition directed = new(AbilityTargetMode.Direction, 24_000, false);
        // Spell arguments are mana cost, targeting, cast ticks and cooldown ticks. For example,
        // ember bolt costs 10 mana, casts in 10 ticks (0.5 s) and cools down in 40 ticks (2 s).
        // Meditation is built directly because it has no cost and a transient cooldown.
        abilities = new AbilityDefinition[]
        {
            Spell(BuiltInWorldPackIds.ArcaneWardAbility, 15, self, 0, 600, BuiltInWorldPackIds.ApplyArcaneWardEffect),
            Spell(BuiltInWorldPackIds.EmberBoltAbility, 10, directed, 10, 40, BuiltInWorldPackIds.EmberProjectileEffect),
            Spell(BuiltInWorldPackIds.FrostBindAbility, 12, aimed, 10, 200, BuiltInWorldPackIds.ApplyFrostBindEffect),
            Spell(BuiltInWorldPackIds.StoneSkinAbility, 15, self, 0, 600, BuiltInWorldPackIds.ApplyStoneSkinEffect),
            Spell(BuiltInWorldPackIds.HealingLightAbility, 12, aimed, 10, 200, BuiltInWorldPackIds.HealingLightEffect),
            Spell(BuiltInWorldPackIds.WindStepAbility, 8, directed, 0, 100, BuiltInWorldPackIds.WindStepEffect),
            new(BuiltInWorldPackIds.MeditationAbility, new AbilityCostDefinition[0], self, new AbilityCastDefinition(60, false),
                new AbilityCooldownDefinition(600, AbilityStatePersistence.Transient), new[] { BuiltInWorldPackIds.MeditationRestoreManaEffect }),
        };
        // The descriptor leaves out the persistence mode, so changing only that keeps the same
        // source hash.
        foreach (StatusEffectDefinition status in statuses)
            declarations.Add(new ContentDeclaration(status.Key, ContentKind.StatusEffect, 1, SourceHash(status.Key.Value + "|" + status.DurationTicks + "|" +
                status.MaximumStacks + "|" + status.Stacking + "|" + status.IncomingDamagePermille + "|" + status.MovementSpeedPermille)));
        foreach (AbilityEffectDefinition effect in effects)
        {
            // An effect references its children first, then its payload key when that key is
            // valid.
            List<ContentKey> references = new(effect.ChildEffectKeys);
            if (effect.PayloadKey.IsValid) references.Add(effect.PayloadKey);
            declarations.Add(new ContentDeclaration(effect.Key, ContentKind.AbilityEffect, 1, SourceHash(effect.Key.Value + "|" + effect.Family + "|" +
                effect.Magnitude + "|" + effect.PayloadKey.Value + "|" + effect.DurationTicks + "|" + string.Join(",", effect.ChildEffectKeys)), references.ToArray()));
        }
        foreach (AbilityDefinition ability in abilities)
        {
            // A spell's references come out as [its effect, Mana]. The same list, in that order,
            // is joined into the hash, so reordering effects or costs changes the hash.
            List<ContentKey> references = new(ability.EffectKeys);
            foreach (AbilityCostDefinition cost in ability.Costs) references.Add(cost.ResourceKey);
            declarations.Add(new ContentDeclaration(ability.Key, ContentKind.Ability, 1, SourceHash(ability.Key.Value + "|" + ability.Targeting.Mode + "|" +
                ability.Targeting.MaximumRangeMillimeters + "|" + ability.Cast.DurationTicks + "|" + ability.Cooldown.DurationTicks + "|" + string.Join(",", references)), references.ToArray()));
        }
    }

    /// <summary>
    /// Every spell costs only mana and keeps its cooldown across a reconnect. The second argument
    /// of AbilityCastDefinition is always true here, unlike meditation's false.
    /// </summary>
    private static AbilityDefinition Spell(ContentKey key, int manaCost, AbilityTargetingDefinition targeting, uint castTicks, uint cooldownTicks, ContentKey effect) =>
        new(key, new[] { new AbilityCostDefinition(Mana, manaCost) }, targeting, new AbilityCastDefinition(castTicks, true),
            new AbilityCooldownDefinition(cooldownTicks, AbilityStatePersistence.Reconnect), new[] { effect });
}
