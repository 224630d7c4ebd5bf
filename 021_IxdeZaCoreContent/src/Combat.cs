namespace IxdeZa.Core.Content;

using System;
using System.IO;
using System.Text;
using IxdeZa.Core.Kernel;

/// <summary>
/// A combat profile: which stat is fought over, which actors it engages, and what a
/// defeat does.
/// </summary>
public sealed class WorldCombatProfile
{
    public WorldCombatProfile(
        ContentKey key,
        ContentKey healthStat,
        CombatTargetPolicy targets = CombatTargetPolicy.HostileOnly,
        CombatDefeatPolicy defeat = CombatDefeatPolicy.RetainDefeatedActor)
    {
        if (!key.IsValid) throw new ArgumentException("Profile key is required.", nameof(key));
        if (!healthStat.IsValid) throw new ArgumentException("Health stat is required.", nameof(healthStat));
        // IsDefined rejects numbers that are cast into the enum but name no member.
        if (!Enum.IsDefined(typeof(CombatTargetPolicy), targets)) throw new ArgumentOutOfRangeException(nameof(targets));
        if (!Enum.IsDefined(typeof(CombatDefeatPolicy), defeat)) throw new ArgumentOutOfRangeException(nameof(defeat));
        Key = key;
        HealthStat = healthStat;
        Targets = targets;
        Defeat = defeat;
        using var stream = new MemoryStream();
        // leaveOpen keeps the stream usable after the writer is disposed. The hash is taken inside
        // the block, after Flush.
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            // The tag leads the hashed bytes. Changing it, the order of the writes, or any written
            // field changes every profile's SourceHash.
            writer.Write("ixdeza.combat-profile.v1");
            // BinaryWriter length-prefixes each string, so the two keys cannot run together: "ab"
            // then "c" hashes apart from "a" then "bc".
            writer.Write(key.Value);
            writer.Write(healthStat.Value);
            // The policies are hashed by number, so renumbering either enum changes the hash even
            // when the content is the same.
            writer.Write((int)targets);
            writer.Write((int)defeat);
            // Flush runs before the bytes are read, so nothing the writer still buffers is left
            // out.
            writer.Flush();
            SourceHash = Hash256.Compute(stream.ToArray());
        }
    }

    public ContentKey Key { get; }
    public ContentKey HealthStat { get; }
    public CombatTargetPolicy Targets { get; }
    public CombatDefeatPolicy Defeat { get; }
    public Hash256 SourceHash { get; }

    /// <summary>What the compiler carries: the profile and the stat it points at.</summary>
    public ContentDeclaration CreateDeclaration()
        => new(Key, ContentKind.CombatProfile, 1, SourceHash, new[] { HealthStat });
}

/// <summary>
/// A combat profile with its two keys resolved to fixed indices, and where it ends:
/// once a combatant's health falls to <see cref="DefeatedAt"/>.
/// </summary>
public sealed class ResolvedCombatProfile
{
    internal ResolvedCombatProfile(WorldCombatProfile definition, FrozenContentRegistry content, WorldStatDefinition health)
    {
        Definition = definition;
        Handle = content.Resolve(definition.Key);
        Health = content.Resolve(definition.HealthStat);
        // health is taken to be the definition of the stat named by definition.HealthStat. Its
        // Minimum is where defeat falls.
        DefeatedAt = health.Minimum;
    }

    public WorldCombatProfile Definition { get; }
    public ContentHandle Handle { get; }
    /// <summary>The index of the stat being fought over.</summary>
    public ContentHandle Health { get; }
    /// <summary>The floor of the health range, at which a combat is decided.</summary>
    public int DefeatedAt { get; }
}

/// <summary>
/// How a corrupted creature is worked: the actions that purify and seal it, the
/// corruption it starts with, how much one purification removes, the corruption at or
/// below which it can be sealed, and whether it can be bonded.
/// </summary>
public sealed class WorldCreatureInteractionDefinition
{
    public WorldCreatureInteractionDefinition(
        ContentKey creatureKey,
        ContentKey purifyActionKey,
        ContentKey sealActionKey,
        int initialCorruption,
        int purifyPower,
        int sealThreshold,
        bool bondEligible)
    {
        if (!creatureKey.IsValid) throw new ArgumentException("Creature key must be valid.", nameof(creatureKey));
        if (!purifyActionKey.IsValid) throw new ArgumentException("Purify action key must be valid.", nameof(purifyActionKey));
        if (!sealActionKey.IsValid) throw new ArgumentException("Seal action key must be valid.", nameof(sealActionKey));
        // The two actions must differ, so a purify and a seal can be told apart by their action
        // key.
        if (purifyActionKey == sealActionKey) throw new ArgumentException("Purify and seal actions must be different.");
        if (initialCorruption <= 0) throw new ArgumentOutOfRangeException(nameof(initialCorruption));
        if (purifyPower <= 0) throw new ArgumentOutOfRangeException(nameof(purifyPower));
        // The threshold lies in [0, initialCorruption). Example: start 10, threshold 3, power 4.
        // Purifying gives 6, then 2, so two purifications reach sealing.
        if (sealThreshold < 0 || sealThreshold >= initialCorruption)
            throw new ArgumentOutOfRangeException(nameof(sealThreshold));
        CreatureKey = creatureKey;
        PurifyActionKey = purifyActionKey;
        SealActionKey = sealActionKey;
        InitialCorruption = initialCorruption;
        PurifyPower = purifyPower;
        SealThreshold = sealThreshold;
        BondEligible = bondEligible;
    }

    public ContentKey CreatureKey { get; }
    public ContentKey PurifyActionKey { get; }
    public ContentKey SealActionKey { get; }
    public int InitialCorruption { get; }
    public int PurifyPower { get; }
    public int SealThreshold { get; }
    public bool BondEligible { get; }
}

/// <summary>A named bounded value inside the content-defined gameplay vocabulary.</summary>
public sealed class WorldStatDefinition
{
    public WorldStatDefinition(ContentKey key, int minimum, int maximum, int initialValue)
    {
        if (!key.IsValid) throw new ArgumentException("Stat key must be valid.", nameof(key));
        // The maximum must be strictly greater, so every stat spans at least two values. Both
        // bounds are inclusive.
        if (maximum <= minimum) throw new ArgumentException("Stat maximum must be greater than minimum.", nameof(maximum));
        if (initialValue < minimum || initialValue > maximum)
            throw new ArgumentOutOfRangeException(nameof(initialValue));
        Key = key;
        Minimum = minimum;
        Maximum = maximum;
        InitialValue = initialValue;
    }

    public ContentKey Key { get; }
    public int Minimum { get; }
    public int Maximum { get; }
    public int InitialValue { get; }
}

/// <summary>A named ranked ability.</summary>
public sealed class WorldAttributeDefinition
{
    public WorldAttributeDefinition(ContentKey key, int maximumRank)
    {
        if (!key.IsValid) throw new ArgumentException("Attribute key must be valid.", nameof(key));
        // Every attribute allows at least rank 1.
        if (maximumRank <= 0) throw new ArgumentOutOfRangeException(nameof(maximumRank));
        Key = key;
        MaximumRank = maximumRank;
    }

    public ContentKey Key { get; }
    public int MaximumRank { get; }
}

/// <summary>A mechanical intent that moves one stat by a fixed amount.</summary>
public sealed class WorldActionDefinition
{
    public WorldActionDefinition(ContentKey key, ContentKey statKey, int statDelta, int requiredMinimum)
    {
        if (!key.IsValid) throw new ArgumentException("Action key must be valid.", nameof(key));
        if (!statKey.IsValid) throw new ArgumentException("Action stat key must be valid.", nameof(statKey));
        // A zero delta is rejected because the action would move nothing.
        if (statDelta == 0) throw new ArgumentOutOfRangeException(nameof(statDelta));
        Key = key;
        StatKey = statKey;
        StatDelta = statDelta;
        RequiredMinimum = requiredMinimum;
    }

    public ContentKey Key { get; }
    public ContentKey StatKey { get; }
    public int StatDelta { get; }
    public int RequiredMinimum { get; }
}
