/*
 * Keeps story flag keys as an immutable set stored as a sorted array without duplicates. The
 * public constructor runs Normalize, which checks, sorts and deduplicates the keys; the private
 * constructor takes that array as is. With and Without use binary search to find the spot, then
 * copy into a new array, leaving the original set unchanged.
 */
using System;
using System.Collections.Generic;

namespace IxdeZa.Core.Content
{
    /// <summary>
    /// Immutable, deterministically ordered collection of story flag content keys.
    /// </summary>
    public sealed class WorldStoryFlagSet
    {
        /// <summary>
        /// Sorted ascending with no duplicates, as every BinarySearch here requires; it is never
        /// written after construction.
        /// </summary>
        private readonly ContentKey[] _flags;

        public WorldStoryFlagSet(IEnumerable<ContentKey>? flags)
            : this(Normalize(flags, nameof(flags)), trusted: true)
        {
        }

        /// <summary>
        /// The array is used as given, so it must already be sorted and deduplicated.
        /// </summary>
        private WorldStoryFlagSet(ContentKey[] sortedFlags, bool trusted)
        {
            _flags = sortedFlags;
            Flags = System.Array.AsReadOnly(_flags);
        }

        public IReadOnlyList<ContentKey> Flags { get; }

        public int Count => _flags.Length;

        /// <summary>
        /// An invalid key returns false without a search.
        /// </summary>
        public bool Contains(ContentKey flag)
            => flag.IsValid && System.Array.BinarySearch(_flags, flag) >= 0;

        public WorldStoryFlagSet With(ContentKey flag)
        {
            if (!flag.IsValid)
                throw new ArgumentException("Story flag key must be valid.", nameof(flag));

            int index = System.Array.BinarySearch(_flags, flag);
            if (index >= 0)
                return this;

            // A miss returns the complement of the insertion point: adding B to [A, C] gives ~1,
            // so A is copied, B goes at 1, and C shifts to 2.
            int insertAt = ~index;
            var updated = new ContentKey[_flags.Length + 1];
            System.Array.Copy(_flags, 0, updated, 0, insertAt);
            updated[insertAt] = flag;
            System.Array.Copy(_flags, insertAt, updated, insertAt + 1, _flags.Length - insertAt);
            return new WorldStoryFlagSet(updated, trusted: true);
        }

        public WorldStoryFlagSet Without(ContentKey flag)
        {
            if (!flag.IsValid)
                throw new ArgumentException("Story flag key must be valid.", nameof(flag));

            int index = System.Array.BinarySearch(_flags, flag);
            if (index < 0)
                return this;
            // Removing the only flag returns the shared Empty set.
            if (_flags.Length == 1)
                return Empty;

            var updated = new ContentKey[_flags.Length - 1];
            System.Array.Copy(_flags, 0, updated, 0, index);
            System.Array.Copy(_flags, index + 1, updated, index, _flags.Length - index - 1);
            return new WorldStoryFlagSet(updated, trusted: true);
        }

        internal static ContentKey[] Normalize(IEnumerable<ContentKey>? keys, string parameterName)
        {
            if (keys is null)
                return System.Array.Empty<ContentKey>();

            var values = new List<ContentKey>();
            foreach (var key in keys)
            {
                if (!key.IsValid)
                    throw new ArgumentException("Story flag keys must be valid.", parameterName);
                values.Add(key);
            }

            values.Sort();
            // Sorting makes equal keys adjacent, and walking backward keeps RemoveAt from shifting
            // keys not yet checked: [A, A, B] becomes [A, B].
            for (int i = values.Count - 1; i > 0; i--)
            {
                if (values[i] == values[i - 1])
                    values.RemoveAt(i);
            }

            return values.ToArray();
        }

        public static readonly WorldStoryFlagSet Empty = new(System.Array.Empty<ContentKey>(), trusted: true);
    }
}
