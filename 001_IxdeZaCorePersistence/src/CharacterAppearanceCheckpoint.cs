/*
 * Holds the appearance records of a set of actors, validated on construction and sorted by actor
 * ID so the stored order does not depend on the order they were supplied in. Lookups scan that
 * sorted list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Persistence
{
    /// <summary>
    /// Saved looks of up to 64 actors, each at most once, sorted by actor ID.
    /// </summary>
    public sealed class CharacterAppearanceCheckpoint
    {
        public const int MaximumActors = 64;

        public CharacterAppearanceCheckpoint(IEnumerable<CharacterAppearanceSaveState> actors)
        {
            if (actors == null) throw new ArgumentNullException(nameof(actors));
            var values = new List<CharacterAppearanceSaveState>();
            var ids = new HashSet<EntityId>();
            foreach (var value in actors)
            {
                // The count is checked before adding, so the 65th entry throws. A null entry or an
                // actor already seen throws the same ArgumentException.
                if (values.Count == MaximumActors || value == null || !ids.Add(value.Actor))
                    throw new ArgumentException("Invalid, duplicate or excessive actor appearances.", nameof(actors));
                values.Add(value);
            }
            values.Sort((a, b) => a.Actor.CompareTo(b.Actor));
            Actors = new ReadOnlyCollection<CharacterAppearanceSaveState>(values);
        }

        public IReadOnlyList<CharacterAppearanceSaveState> Actors { get; }

        /// <summary>
        /// A linear scan, bounded by the 64-actor limit. On a miss, dna is left at its default and
        /// false is returned.
        /// </summary>
        public bool TryGet(EntityId actor, out CharacterDna dna)
        {
            for (int i = 0; i < Actors.Count; i++)
                if (Actors[i].Actor == actor) { dna = Actors[i].Dna; return true; }
            dna = default;
            return false;
        }
    }
}
