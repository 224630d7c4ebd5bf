/*
 * Builds an immutable quest definition after checking every argument. The checks run in order: the
 * key, the outcome list, the two reward keys, then the two numeric rewards, and the first failure
 * throws.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace IxdeZa.Core.Content;

/// <summary>
/// A declaratively authored quest: an objective the player must achieve, and the techniques
/// that achieve it. Completing a quest grants its reward; so does any of its outcomes, which
/// is why a quest can name several ways to finish it.
/// </summary>
public sealed class WorldQuestDefinition
{
    /// <summary>
    /// Holds the outcomes in the order they were supplied, behind a read-only wrapper.
    /// </summary>
    private readonly ReadOnlyCollection<ContentKey> _outcomes;

    public WorldQuestDefinition(
        ContentKey key,
        IEnumerable<ContentKey> outcomes,
        ContentKey rewardTechniqueKey,
        ContentKey reputationFactionKey,
        int reputationReward,
        int attributePointReward = 0)
    {
        if (!key.IsValid)
        {
            throw new ArgumentException("Quest key must be valid.", nameof(key));
        }

        if (outcomes is null)
        {
            throw new ArgumentNullException(nameof(outcomes));
        }

        var ownedOutcomes = ContentRegistryBuilder.CopyToArray(outcomes);
        // An empty outcome list is refused, so every quest can be completed some way.
        if (ownedOutcomes.Length == 0)
        {
            throw new ArgumentException("A quest requires at least one outcome.", nameof(outcomes));
        }

        // Every outcome must be a valid key and appear only once. A repeated key is reported by
        // name.
        var seenOutcomes = new HashSet<ContentKey>();
        for (var i = 0; i < ownedOutcomes.Length; i++)
        {
            if (!ownedOutcomes[i].IsValid)
            {
                throw new ArgumentException("Every quest outcome key must be valid.", nameof(outcomes));
            }

            if (!seenOutcomes.Add(ownedOutcomes[i]))
            {
                throw new ArgumentException(
                    $"Quest outcome '{ownedOutcomes[i]}' is duplicated.", nameof(outcomes));
            }
        }

        if (!rewardTechniqueKey.IsValid)
        {
            throw new ArgumentException("Reward technique key must be valid.", nameof(rewardTechniqueKey));
        }

        if (!reputationFactionKey.IsValid)
        {
            throw new ArgumentException("Reputation faction key must be valid.", nameof(reputationFactionKey));
        }

        // The reputation reward must be at least 1. Zero is rejected even though the attribute
        // reward may be zero.
        if (reputationReward <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(reputationReward));
        }

        // The attribute point reward defaults to zero and may stay there, but it may not be
        // negative.
        if (attributePointReward < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(attributePointReward));
        }

        Key = key;
        _outcomes = Array.AsReadOnly(ownedOutcomes);
        RewardTechniqueKey = rewardTechniqueKey;
        ReputationFactionKey = reputationFactionKey;
        ReputationReward = reputationReward;
        AttributePointReward = attributePointReward;
    }

    public ContentKey Key { get; }

    /// <summary>Every technique that completes the quest, each granting the full reward.</summary>
    public IReadOnlyList<ContentKey> Outcomes => _outcomes;

    public ContentKey RewardTechniqueKey { get; }

    public ContentKey ReputationFactionKey { get; }

    public int ReputationReward { get; }

    public int AttributePointReward { get; }
}
