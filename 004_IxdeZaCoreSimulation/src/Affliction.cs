/*
 * Tracks timed and indefinite status effects for each actor. Definitions are registered by key.
 * Apply adds or stacks timed entries, while SetCondition binds entries that never run out by time.
 * Advance moves a shared clock, collects damage pulses into a reused list and removes expired
 * timed entries; when a stun expires, further stuns are resisted for as long as that stun lasted.
 * The query methods derive movement, stun, sprint and regeneration limits from whichever entries
 * an actor currently has.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

public sealed class AfflictionDefinition
{
    /// <summary>
    /// Checks written as !(x &gt; 0) also reject NaN. movementPermille runs from 0 to 1000, where
    /// 1000 matches the unlimited value that MovementPermille returns for an actor with no effects.
    /// </summary>
    public AfflictionDefinition(ContentKey key, int damagePerPulse = 0, float pulseSeconds = 1,
        bool pulseLeavesOneHealth = false, ushort movementPermille = 1000, bool blocksSprint = false,
        bool blocksRegeneration = false, bool stuns = false, int maxStacks = 1, float maxSeconds = 60,
        bool damageScalesWithStacks = true)
    {
        if (!key.IsValid) throw new ArgumentException("An effect key is required.", nameof(key));
        if (damagePerPulse < 0) throw new ArgumentOutOfRangeException(nameof(damagePerPulse));
        if (!(pulseSeconds > 0)) throw new ArgumentOutOfRangeException(nameof(pulseSeconds));
        if (movementPermille > 1000) throw new ArgumentOutOfRangeException(nameof(movementPermille));
        if (maxStacks < 1) throw new ArgumentOutOfRangeException(nameof(maxStacks));
        if (!(maxSeconds > 0)) throw new ArgumentOutOfRangeException(nameof(maxSeconds));
        Key = key; DamagePerPulse = damagePerPulse; PulseSeconds = pulseSeconds;
        PulseLeavesOneHealth = pulseLeavesOneHealth; MovementPermille = movementPermille;
        BlocksSprint = blocksSprint; BlocksRegeneration = blocksRegeneration; Stuns = stuns;
        MaxStacks = maxStacks; MaxSeconds = maxSeconds; DamageScalesWithStacks = damageScalesWithStacks;
    }

    public ContentKey Key { get; }
    public int DamagePerPulse { get; }
    public float PulseSeconds { get; }
    public bool PulseLeavesOneHealth { get; }
    public ushort MovementPermille { get; }
    public bool BlocksSprint { get; }
    public bool BlocksRegeneration { get; }
    public bool Stuns { get; }
    public int MaxStacks { get; }
    public float MaxSeconds { get; }
    public bool DamageScalesWithStacks { get; }
}

/// <summary>
/// A value copy of one entry's state, taken by GetEffects. Key is read through Definition.
/// </summary>
public readonly struct ActiveAffliction
{
    public ActiveAffliction(AfflictionDefinition definition, float remainingSeconds,
        float totalSeconds, int stacks, bool isCondition)
    {
        Definition = definition; RemainingSeconds = remainingSeconds;
        TotalSeconds = totalSeconds; Stacks = stacks; IsCondition = isCondition;
    }
    public AfflictionDefinition Definition { get; }
    public ContentKey Key => Definition.Key;
    public float RemainingSeconds { get; }
    public float TotalSeconds { get; }
    public int Stacks { get; }
    public bool IsCondition { get; }
}

public readonly struct AfflictionPulse
{
    public AfflictionPulse(EntityId actor, ContentKey effect, int damage, bool leavesOneHealth)
    {
        Actor = actor; Effect = effect; Damage = damage; LeavesOneHealth = leavesOneHealth;
    }
    public EntityId Actor { get; }
    public ContentKey Effect { get; }
    public int Damage { get; }
    public bool LeavesOneHealth { get; }
}

/// <summary>Owns timed effects, stuns, movement limits and sprint blocks.</summary>
public sealed class AfflictionAuthority
{
    /// <summary>
    /// One definition per key. Each actor has at most one entry per key, _resistUntil holds the
    /// clock time until which stuns are resisted, and _pulses is the buffer Advance reuses and
    /// returns.
    /// </summary>
    private readonly Dictionary<ContentKey, AfflictionDefinition> _definitions = new();
    private readonly Dictionary<EntityId, List<Entry>> _actors = new();
    private readonly Dictionary<EntityId, float> _resistUntil = new();
    private readonly List<AfflictionPulse> _pulses = new();
    /// <summary>
    /// The sum of all positive deltas passed to Advance; stun resistance is measured against it.
    /// </summary>
    private float _clock;

    public void Register(AfflictionDefinition definition)
    {
        if (definition is null) throw new ArgumentNullException(nameof(definition));
        // Registering a key again replaces the definition for future applications. Existing
        // entries keep a reference to the definition they were created with.
        _definitions[definition.Key] = definition;
    }
    public bool TryGetDefinition(ContentKey key, out AfflictionDefinition definition) => _definitions.TryGetValue(key, out definition!);

    public AfflictionApplyResult Apply(EntityId actor, ContentKey key, float seconds, int stacks = 1)
    {
        if (!actor.IsValid || !_definitions.TryGetValue(key, out var definition)) return AfflictionApplyResult.Unknown;
        if (!(seconds > 0) || stacks < 1) return AfflictionApplyResult.Unknown;
        // Resistance affects only definitions that stun, and only while the clock is before the
        // stored time.
        if (definition.Stuns && _resistUntil.TryGetValue(actor, out float until) && _clock < until)
            return AfflictionApplyResult.Resisted;
        // Requested durations are capped, so asking for 90 s with MaxSeconds 60 gives 60 s.
        seconds = Math.Min(seconds, definition.MaxSeconds);
        var list = ListOf(actor);
        var existing = Find(list, key);
        if (existing is null)
        {
            // The first application caps its stacks too: asking for 5 stacks with MaxStacks 3
            // stores 3.
            list.Add(new Entry { Definition = definition, Remaining = seconds, Total = seconds,
                Stacks = Math.Min(stacks, definition.MaxStacks), PulseClock = 0 });
            return AfflictionApplyResult.Added;
        }
        // An indefinite condition is left untouched by timed applications and only reports
        // Refreshed.
        if (existing.Condition) return AfflictionApplyResult.Refreshed;
        int before = existing.Stacks;
        // Stacks add up to the cap, and the duration only ever lengthens. For example, with 2
        // stacks and 4 s left, applying 1 stack for 3 s with MaxStacks 3 gives 3 stacks, keeps 4
        // s, and returns Stacked. At the cap it returns Refreshed.
        existing.Stacks = Math.Min(definition.MaxStacks, existing.Stacks + stacks);
        if (seconds > existing.Remaining) { existing.Remaining = seconds; existing.Total = seconds; }
        return existing.Stacks > before ? AfflictionApplyResult.Stacked : AfflictionApplyResult.Refreshed;
    }

    /// <summary>Bind or release an indefinite condition.</summary>
    public void SetCondition(EntityId actor, ContentKey key, bool holds)
    {
        // An invalid actor or an unregistered key is silently ignored.
        if (!actor.IsValid || !_definitions.TryGetValue(key, out var definition)) return;
        var list = ListOf(actor); var e = Find(list, key);
        // Releasing removes the entry only if it is a condition, so an ordinary timed effect with
        // the same key stays.
        if (!holds) { if (e is not null && e.Condition) list.Remove(e); return; }
        // Binding onto an existing timed entry turns it into a condition in place, keeping its
        // stacks and pulse progress.
        if (e is null) list.Add(new Entry { Definition = definition, Remaining = float.PositiveInfinity,
            Total = float.PositiveInfinity, Stacks = 1, Condition = true });
        else { e.Condition = true; e.Remaining = e.Total = float.PositiveInfinity; }
    }

    public bool Cure(EntityId actor, ContentKey key)
    {
        // Cure removes the entry whether it is timed or a condition.
        if (!_actors.TryGetValue(actor, out var list)) return false;
        var e = Find(list, key); if (e is null) return false;
        list.Remove(e); return true;
    }

    /// <summary>Reduce one affliction by a single stack; returns true when a stack was removed.</summary>
    public bool Ease(EntityId actor, ContentKey key)
    {
        if (!_actors.TryGetValue(actor, out var list)) return false;
        // Conditions cannot be eased. For a timed entry the stack count drops by one, and the
        // entry is removed when it reaches zero.
        var e = Find(list, key); if (e is null || e.Condition) return false;
        if (--e.Stacks <= 0) list.Remove(e); return true;
    }

    /// <summary>
    /// This also drops any stun resistance, so the actor can be stunned again at once.
    /// </summary>
    public void ClearAll(EntityId actor) { _actors.Remove(actor); _resistUntil.Remove(actor); }
    public bool Has(EntityId actor, ContentKey key) => _actors.TryGetValue(actor, out var list) && Find(list, key) is not null;

    /// <summary>Write active effects without exposing mutable internals.</summary>
    public void GetEffects(EntityId actor, List<ActiveAffliction> into)
    {
        if (into is null) throw new ArgumentNullException(nameof(into));
        // The list is cleared first, so an actor with no entries yields an empty list.
        into.Clear();
        if (!_actors.TryGetValue(actor, out var list)) return;
        for (int i = 0; i < list.Count; i++)
        {
            var e = list[i]; into.Add(new ActiveAffliction(e.Definition, e.Remaining, e.Total, e.Stacks, e.Condition));
        }
    }

    public ushort MovementPermille(EntityId actor)
    {
        if (!_actors.TryGetValue(actor, out var list)) return 1000;
        int result = 1000;
        for (int i = 0; i < list.Count; i++)
        {
            // The most restrictive entry wins, and a stun counts as 0. For example, effects at 600
            // and 800 give 600, and any stun gives 0.
            var d = list[i].Definition; int s = d.Stuns ? 0 : d.MovementPermille;
            if (s < result) result = s;
        }
        return (ushort)result;
    }

    public bool IsStunned(EntityId actor) => Any(actor, d => d.Stuns);
    /// <summary>
    /// Stuns also block sprint, even when their definition does not set BlocksSprint.
    /// </summary>
    public bool BlocksSprint(EntityId actor) => Any(actor, d => d.BlocksSprint || d.Stuns);
    public bool BlocksRegeneration(EntityId actor) => Any(actor, d => d.BlocksRegeneration);

    /// <summary>Advance durations and return discrete damage pulses for this tick.</summary>
    public IReadOnlyList<AfflictionPulse> Advance(float deltaSeconds)
    {
        // The returned list is this shared buffer, so its contents are replaced by the next call.
        _pulses.Clear();
        // A zero, negative or NaN delta returns no pulses and does not move the clock.
        if (!(deltaSeconds > 0)) return _pulses;
        _clock += deltaSeconds;
        foreach (var pair in _actors)
        {
            var list = pair.Value;
            // Walking backwards lets RemoveAt drop expired entries without skipping the next one.
            for (int index = list.Count - 1; index >= 0; index--)
            {
                var entry = list[index]; var d = entry.Definition;
                // Timed entries only earn pulse time up to what they have left, so an expiring
                // effect does not pulse for time past its end. Conditions always get the full
                // delta.
                float applied = entry.Condition ? deltaSeconds : Math.Min(deltaSeconds, entry.Remaining);
                if (d.DamagePerPulse > 0)
                {
                    entry.PulseClock += applied;
                    // Leftover time carries over, and one tick can emit several pulses. For
                    // example, with PulseSeconds 1, PulseClock 0.7 and 0.6 s applied, the clock
                    // reaches 1.3, one pulse fires and 0.3 carries over. With scaling, 4 damage at
                    // 3 stacks makes each pulse 12.
                    while (entry.PulseClock >= d.PulseSeconds)
                    {
                        entry.PulseClock -= d.PulseSeconds;
                        int required = d.DamageScalesWithStacks ? d.DamagePerPulse * entry.Stacks : d.DamagePerPulse;
                        _pulses.Add(new AfflictionPulse(pair.Key, d.Key, required, d.PulseLeavesOneHealth));
                    }
                }
                if (!entry.Condition) entry.Remaining -= deltaSeconds;
                if (!entry.Condition && !(entry.Remaining > 0))
                {
                    list.RemoveAt(index);
                    // Resistance lasts for the stun's full duration after the already advanced
                    // clock. For example, a 2 s stun expiring at clock 10 makes stuns resisted
                    // until 12.
                    if (d.Stuns) _resistUntil[pair.Key] = _clock + entry.Total;
                }
            }
        }
        return _pulses;
    }

    /// <summary>Optional hitpoint floor for pulses. Returns 0 when health is already at or below the minimum.</summary>
    public static int DamageAllowed(AfflictionPulse pulse, int currentHealth, int minimumHealth = 0)
    {
        // When LeavesOneHealth is set, a pulse may take health down to minimumHealth + 1 but no
        // lower. For example, 10 damage against 6 health with a minimum of 0 allows 5. Without the
        // flag the full damage is returned.
        if (pulse.Damage <= 0 || currentHealth <= minimumHealth) return 0;
        if (!pulse.LeavesOneHealth) return pulse.Damage;
        return Math.Max(0, Math.Min(pulse.Damage, currentHealth - minimumHealth - 1));
    }

    private bool Any(EntityId actor, Func<AfflictionDefinition, bool> test)
    {
        if (!_actors.TryGetValue(actor, out var list)) return false;
        for (int i = 0; i < list.Count; i++) if (test(list[i].Definition)) return true;
        return false;
    }
    private List<Entry> ListOf(EntityId actor)
    {
        // The actor's list is created on first use. Cure, Ease, Has and the queries only read it
        // and never create one.
        if (!_actors.TryGetValue(actor, out var list)) _actors[actor] = list = new List<Entry>();
        return list;
    }
    private static Entry? Find(List<Entry> list, ContentKey key)
    {
        // Returns the first entry with the key; Apply and SetCondition keep at most one entry per
        // key.
        for (int i = 0; i < list.Count; i++) if (list[i].Definition.Key == key) return list[i];
        return null;
    }
    private sealed class Entry
    {
        public AfflictionDefinition Definition = null!;
        public float Remaining, Total, PulseClock;
        public int Stacks;
        public bool Condition;
    }
}
