/*
 * Validates descriptions of authored designs and collects them into an immutable catalog whose
 * rows are sorted by key. Each Row constructor checks every argument before it assigns anything,
 * so a Row that exists has passed every check. Rows are added to a Builder, which rejects a key it
 * already holds; one call to Freeze then creates the catalog. After that call the builder throws
 * on any further Add or Freeze. The catalog constructor is private, so the only way to get a
 * catalog is through Builder.Freeze.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using IxdeZa.Core.Content;

namespace IxdeZa.Packs.BuiltIn
{
    public sealed class BuiltInAuthoredDesignCatalog
    {
        public enum FoundationPolicy { Surface, Absolute }
        public enum EmptyPolicy { Preserve, Carve }
        public enum OverlapPolicy { Reject }

        public sealed class Row
        {
            /// <summary>
            /// These wrap arrays built in the constructor from the caller's sequences, so later
            /// changes to those sequences do not reach the row.
            /// </summary>
            private readonly ReadOnlyCollection<ContentKey> _biomeKeys;
            private readonly ReadOnlyCollection<int> _allowedQuarterTurns;

            public Row(ContentKey key, string sourceSha256, string assetResourcePath,
                IEnumerable<ContentKey> biomeKeys, float density,
                IEnumerable<int> allowedQuarterTurns, FoundationPolicy foundation,
                EmptyPolicy empty, OverlapPolicy overlap = OverlapPolicy.Reject)
            {
                if (!key.IsValid) throw new ArgumentException("A valid stable design content key is required.", nameof(key));
                if (!IsSha256(sourceSha256))
                    throw new ArgumentException("Source digest must be 64 hexadecimal SHA256 characters.", nameof(sourceSha256));
                if (!IsCanonicalResourcePath(assetResourcePath))
                    throw new ArgumentException("Resource path must be canonical, relative to a Resources folder, and omit the asset extension.", nameof(assetResourcePath));
                if (biomeKeys == null) throw new ArgumentNullException(nameof(biomeKeys));
                // Copying into an array means the caller's sequence is enumerated only once, and
                // the checks run on the same items that are stored.
                var keyList = new List<ContentKey>();
                foreach (ContentKey biome in biomeKeys) keyList.Add(biome);
                ContentKey[] keyArray = keyList.ToArray();
                var identities = new HashSet<ContentKey>();
                // Starting from the length test makes an empty list fail. The loop stops at the
                // first key that is invalid, or that HashSet.Add reports as a duplicate.
                bool keysValid = keyArray.Length > 0;
                for (int i = 0; i < keyArray.Length && keysValid; i++)
                    if (!keyArray[i].IsValid || !identities.Add(keyArray[i])) keysValid = false;
                if (!keysValid) throw new ArgumentException("At least one unique, valid stable biome key is required.", nameof(biomeKeys));
                // The NaN test must come first because every comparison with NaN is false, so NaN
                // would otherwise pass the range test.
                if (float.IsNaN(density) || float.IsInfinity(density) || density < 0f || density > 1f)
                    throw new ArgumentOutOfRangeException(nameof(density), "Density must be finite and in [0, 1].");
                if (allowedQuarterTurns == null) throw new ArgumentNullException(nameof(allowedQuarterTurns));
                var orientationList = new List<int>();
                foreach (int turn in allowedQuarterTurns) orientationList.Add(turn);
                int[] orientationArray = orientationList.ToArray();
                if (orientationArray.Length == 0)
                    throw new ArgumentException("At least one quarter-turn orientation is required.", nameof(allowedQuarterTurns));
                // Range is checked before uniqueness, so [0, 4] throws out-of-range while [1, 1]
                // throws the duplicate error.
                for (int i = 0; i < orientationArray.Length; i++)
                    if (orientationArray[i] < 0 || orientationArray[i] > 3)
                        throw new ArgumentOutOfRangeException(nameof(allowedQuarterTurns), "Quarter turns must be in [0, 3].");
                var uniqueTurns = new HashSet<int>();
                for (int i = 0; i < orientationArray.Length; i++)
                    if (!uniqueTurns.Add(orientationArray[i]))
                        throw new ArgumentException("Quarter-turn orientations must be unique.", nameof(allowedQuarterTurns));
                // Enum.IsDefined catches integers cast to the enum that match no member, such as
                // (FoundationPolicy)5.
                if (!Enum.IsDefined(typeof(FoundationPolicy), foundation)) throw new ArgumentOutOfRangeException(nameof(foundation));
                if (!Enum.IsDefined(typeof(EmptyPolicy), empty)) throw new ArgumentOutOfRangeException(nameof(empty));
                // Reject is the only member of OverlapPolicy, so this refuses any other value cast
                // into the type.
                if (overlap != OverlapPolicy.Reject)
                    throw new ArgumentOutOfRangeException(nameof(overlap), "Authored design overlap must be rejected.");
                Key = key;
                SourceSha256 = sourceSha256.ToLowerInvariant();
                AssetResourcePath = assetResourcePath;
                _biomeKeys = new ReadOnlyCollection<ContentKey>(keyArray);
                Density = density;
                _allowedQuarterTurns = new ReadOnlyCollection<int>(orientationArray);
                Foundation = foundation;
                Empty = empty;
                Overlap = overlap;
            }

            public ContentKey Key { get; }
            public string SourceSha256 { get; }
            public string AssetResourcePath { get; }
            public IReadOnlyList<ContentKey> BiomeKeys => _biomeKeys;
            public float Density { get; }
            public IReadOnlyList<int> AllowedQuarterTurns => _allowedQuarterTurns;
            public FoundationPolicy Foundation { get; }
            public EmptyPolicy Empty { get; }
            public OverlapPolicy Overlap { get; }
        }

        public sealed class Builder
        {
            /// <summary>
            /// Keying by Row.Key lets Add find an existing key with one lookup.
            /// </summary>
            private readonly Dictionary<ContentKey, Row> _rows = new Dictionary<ContentKey, Row>();
            /// <summary>
            /// Once set, both Add and Freeze throw, so a builder produces at most one catalog.
            /// </summary>
            private bool _frozen;

            public Builder Add(Row row)
            {
                if (_frozen) throw new InvalidOperationException("The authored design catalog builder is frozen.");
                if (row == null) throw new ArgumentNullException(nameof(row));
                if (_rows.ContainsKey(row.Key))
                    throw new ArgumentException("A design with this stable key is already registered.", nameof(row));
                _rows.Add(row.Key, row);
                return this;
            }

            public BuiltInAuthoredDesignCatalog Freeze()
            {
                if (_frozen) throw new InvalidOperationException("The authored design catalog builder is frozen.");
                _frozen = true;
                // The dictionary's value order depends on how entries were added; the catalog
                // constructor copies and sorts these values.
                return new BuiltInAuthoredDesignCatalog(_rows.Values);
            }
        }

        public IReadOnlyList<Row> Designs => _designs;

        private readonly ReadOnlyCollection<Row> _designs;
        private BuiltInAuthoredDesignCatalog(IEnumerable<Row> designs)
        {
            var ordered = new List<Row>(designs);
            // Sorting by key makes Designs independent of the order of Add calls; keys are unique,
            // so the unstable sort never has to order equal keys.
            ordered.Sort((a, b) => a.Key.CompareTo(b.Key));
            _designs = Array.AsReadOnly(ordered.ToArray());
        }

        private static bool IsSha256(string value)
        {
            // Requires exactly 64 characters, each a digit or a letter a–f in either case.
            if (value == null || value.Length != 64) return false;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c < '0' || c > '9') { if (c < 'a' || c > 'f') { if (c < 'A' || c > 'F') return false; } }
            }
            return true;
        }

        private static bool IsCanonicalResourcePath(string path)
        {
            // Rejects an empty path, a leading slash, any backslash, and any colon.
            if (string.IsNullOrEmpty(path) || path[0] == '/' || path.IndexOf('\\') >= 0 || path.IndexOf(':') >= 0)
                return false;
            string[] segments = path.Split('/');
            if (!Array.TrueForAll(segments, segment => segment.Length > 0 && segment != "." && segment != ".." &&
                !ContainsControlCharacter(segment))) return false;
            // The last segment may contain no dot, so "Designs/tower" passes and
            // "Designs/tower.asset" fails.
            return segments[segments.Length - 1].IndexOf('.') < 0;
        }

        private static bool ContainsControlCharacter(string value)
        {
            for (int i = 0; i < value.Length; i++) if (char.IsControl(value[i])) return true;
            return false;
        }
    }
}
