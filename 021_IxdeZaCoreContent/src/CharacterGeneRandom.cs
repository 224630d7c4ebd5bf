using System;
using System.Collections.Generic;
using System.Text;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Content;

/// <summary>
/// The deterministic draw one character birth makes from: splitmix64 over the seed – small,
/// dependency-free and identical wherever the same seed lands. Every kind of draw takes a salt
/// of its own, so adding a kind of draw later changes no existing draw of any other kind.
/// </summary>
public struct CharacterGeneRandom
{
    private ulong _state;

    public CharacterGeneRandom(ulong seed, string salt)
    {
        if (salt == null)
        {
            throw new ArgumentNullException(nameof(salt));
        }

        // Mix the salt into the seed with FNV-1a, so every kind of draw gets its own stream.
        var offset = 14695981039346656037ul;
        foreach (var octet in Encoding.UTF8.GetBytes(salt))
        {
            offset = (offset ^ octet) * 1099511628211ul;
        }

        _state = seed ^ offset;
    }

    public ulong Next()
    {
        // Ulong arithmetic wraps, which the mixing relies on.
        _state += 0x9E3779B97F4A7C15;
        var value = _state;
        value = (value ^ (value >> 30)) * 0xBF58476D1CE4E5B9;
        value = (value ^ (value >> 27)) * 0x94D049BB133111EB;
        return value ^ (value >> 31);
    }

    public int Below(int count)
    {
        if (count <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }

        return (int)(Next() % (ulong)count);
    }

    /// <summary>Which index a weighted table picks – weights are relative, never percentages.</summary>
    public int Pick(IReadOnlyList<int> weights)
    {
        // For example, weights {3, 1, 6} give a total of 10. Tickets 0 to 2 pick index 0, ticket 3
        // picks index 1, and 4 to 9 pick index 2. A zero weight is never picked.
        var total = 0;
        for (var index = 0; index < weights.Count; index += 1)
        {
            total += weights[index];
        }

        // An empty or all-zero table makes the total 0, and Below throws.
        var ticket = Below(total);
        for (var index = 0; index < weights.Count; index += 1)
        {
            if (ticket < weights[index])
            {
                return index;
            }

            ticket -= weights[index];
        }

        throw new InvalidOperationException("Weights changed while drawing.");
    }
}
