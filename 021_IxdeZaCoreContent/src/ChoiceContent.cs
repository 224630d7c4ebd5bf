/*
 * Describes choice events, in which each named option turns a seed from the caller into one of its
 * weighted outcome keys. WorldChoiceOption checks and copies its outcomes once and sums their
 * weights into TotalWeight. Its Resolve scrambles the seed with Mix, takes the result modulo that
 * total and walks the weights cumulatively. WorldChoiceEventDefinition holds two or more options
 * with distinct keys, and TryResolve finds an option through TryGetOption and passes the seed to
 * that option's Resolve. Nothing changes after construction, so the same seed and option give the
 * same outcome every time.
 */
namespace IxdeZa.Core.Content;

using System;
using System.Collections.Generic;

/// <summary>One named action, with the weighted outcomes it can become.</summary>
public sealed class WorldChoiceOption
{
    private readonly WorldChoiceOutcome[] _outcomes;

    public WorldChoiceOption(ContentKey key, IEnumerable<WorldChoiceOutcome> outcomes)
    {
        if (!key.IsValid) throw new ArgumentException("Choice option key must be valid.", nameof(key));
        if (outcomes is null) throw new ArgumentNullException(nameof(outcomes));
        var collected = new List<WorldChoiceOutcome>();
        ulong total = 0;
        foreach (var outcome in outcomes)
        {
            if (!outcome.Outcome.IsValid) throw new ArgumentException("Choice outcomes must be initialized.", nameof(outcomes));
            // A linear scan against the outcomes already kept; a repeated outcome key throws
            // instead of merging weights.
            for (var i = 0; i < collected.Count; i++)
                if (collected[i].Outcome == outcome.Outcome) throw new ArgumentException($"Choice outcome {outcome.Outcome} is listed twice.", nameof(outcomes));
            collected.Add(outcome);
            total += outcome.Weight;
        }
        if (collected.Count == 0) throw new ArgumentException("A choice option needs at least one outcome.", nameof(outcomes));
        Key = key;
        // Copied into a private array, so later changes to the caller's sequence do not affect
        // resolution.
        _outcomes = collected.ToArray();
        TotalWeight = total;
    }

    public ContentKey Key { get; }
    public ulong TotalWeight { get; }
    public IReadOnlyList<WorldChoiceOutcome> Outcomes => _outcomes;
    /// <summary>True when the option cannot turn out two different ways.</summary>
    public bool IsCertain => _outcomes.Length == 1;

    public ContentKey Resolve(ulong seed)
    {
        // A single outcome is returned without a draw, so its weight, even zero, is never used as
        // a divisor.
        if (_outcomes.Length == 1) return _outcomes[0].Outcome;
        // Example: weights 3 and 1 give TotalWeight 4. A draw of 3 is not below 3, so it drops to
        // 0, and 0 < 1 picks the second outcome; draws 0 to 2 pick the first.
        var draw = Mix(seed) % TotalWeight;
        for (var index = 0; index < _outcomes.Length; index++)
        {
            if (draw < _outcomes[index].Weight) return _outcomes[index].Outcome;
            draw -= _outcomes[index].Weight;
        }
        // Not reached while draw is below TotalWeight, which equals the sum of the weights; it
        // gives the path after the loop a value.
        return _outcomes[_outcomes.Length - 1].Outcome;
    }

    /// <summary>
    /// Mixes all 64 bits with shifts, xors and multiplications that wrap modulo 2^64, so
    /// neighbouring seeds give unrelated draws.
    /// </summary>
    private static ulong Mix(ulong value)
    {
        value += 0x9e3779b97f4a7c15UL;
        value = (value ^ (value >> 30)) * 0xbf58476d1ce4e5b9UL;
        value = (value ^ (value >> 27)) * 0x94d049bb133111ebUL;
        return value ^ (value >> 31);
    }
}

/// <summary>A general event with immutable named options and typed weighted outcomes.</summary>
public sealed class WorldChoiceEventDefinition
{
    private readonly WorldChoiceOption[] _options;

    public WorldChoiceEventDefinition(ContentKey key, IEnumerable<WorldChoiceOption> options)
    {
        if (!key.IsValid) throw new ArgumentException("Choice event key must be valid.", nameof(key));
        if (options is null) throw new ArgumentNullException(nameof(options));
        var collected = new List<WorldChoiceOption>();
        foreach (var option in options)
        {
            if (option is null) throw new ArgumentException("Choice options must not be null.", nameof(options));
            for (var i = 0; i < collected.Count; i++)
                if (collected[i].Key == option.Key) throw new ArgumentException($"Choice option {option.Key} is listed twice.", nameof(options));
            collected.Add(option);
        }
        if (collected.Count < 2) throw new ArgumentException("A choice event needs at least two options.", nameof(options));
        Key = key;
        _options = collected.ToArray();
    }

    public ContentKey Key { get; }
    public IReadOnlyList<WorldChoiceOption> Options => _options;

    public bool TryGetOption(ContentKey option, out WorldChoiceOption definition)
    {
        for (var index = 0; index < _options.Length; index++)
        {
            if (_options[index].Key != option) continue;
            definition = _options[index];
            return true;
        }
        // On a miss the out value is null despite its non-nullable type, so read it only when true
        // is returned.
        definition = null!;
        return false;
    }

    /// <summary>
    /// True if any option lists the outcome, whatever its weight.
    /// </summary>
    public bool CanResolveTo(ContentKey outcome)
    {
        for (var option = 0; option < _options.Length; option++)
        {
            var outcomes = _options[option].Outcomes;
            for (var index = 0; index < outcomes.Count; index++)
                if (outcomes[index].Outcome == outcome) return true;
        }
        return false;
    }

    public bool TryResolve(ContentKey option, ulong seed, out ContentKey outcome)
    {
        if (TryGetOption(option, out var definition))
        {
            outcome = definition.Resolve(seed);
            return true;
        }
        // An unknown option key gives the default key and false.
        outcome = default;
        return false;
    }
}
