/*
 * Maps Unity assets to stable identities of the form guid:localFileId:dependencyHash, held as a
 * list of entries on a ScriptableObject. Resolve answers from the live entries and revalidates
 * them on every call, unless a scope opened by BeginAtomicResolution is active. That scope
 * computes every identity once. When disposed, it checks that the entries array and each entry are
 * still unchanged, then revalidates. Only one scope may be open at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace IxdeZa.Bootstrap
{
    [CreateAssetMenu(menuName = "IxdeZa/Generation Reference Catalog")]
    public sealed class IxdeZaGenerationReferenceCatalog : ScriptableObject
    {
        [Serializable]
        public sealed class Entry
        {
            public UnityEngine.Object asset;
            public string guid;
            public long localFileId;
            public string dependencyHash;
        }

        /// <summary>
        /// Order matters only for the indexes in error messages. Validate requires non-null entries
        /// and assets, 32-digit hex GUIDs and hashes, distinct assets and distinct guid:localFileId
        /// pairs.
        /// </summary>
        [SerializeField]
        private Entry[] entries = Array.Empty<Entry>();
        /// <summary>
        /// Not serialized, so an open scope never survives serialization. While it is set, Resolve
        /// uses it instead of the live entries.
        /// </summary>
        [NonSerialized]
        private AtomicResolution atomicResolution;

        /// <summary>
        /// Validates before storing the scope, so a catalog that fails validation leaves no scope
        /// open. The returned object must be disposed before another scope can begin.
        /// </summary>
        internal IDisposable BeginAtomicResolution()
        {
            if (atomicResolution != null)
            {
                throw new InvalidOperationException("Nested catalog resolution scopes are unsupported.");
            }
            this.Validate();
            return atomicResolution = new AtomicResolution(this);
        }

        /// <summary>
        /// Uniqueness is tested on the lowercased GUID, so an uppercase and a lowercase spelling of
        /// the same GUID with the same localFileId count as duplicates. The dependency hash is
        /// checked for format but is not part of the key.
        /// </summary>
        public void Validate()
        {
            var assets = new HashSet<UnityEngine.Object>();
            var identities = new HashSet<string>(StringComparer.Ordinal); if (entries == null) { throw new InvalidDataException("Generation reference catalog entries are missing."); } for (int i = 0; i < entries.Length; i++) { var entry = entries[i]; if (entry == null) { throw new InvalidDataException("Generation reference catalog contains a null entry at index " + i.ToString(CultureInfo.InvariantCulture) + "."); } if (entry.asset == null) { throw new InvalidDataException("Generation reference catalog contains a null asset at index " + i.ToString(CultureInfo.InvariantCulture) + "."); } var guid = NormalizeHex(entry.guid, "GUID", i); NormalizeHex(entry.dependencyHash, "dependency hash", i); if (!assets.Add(entry.asset)) { throw new InvalidDataException("Generation reference catalog contains a duplicate asset at index " + i.ToString(CultureInfo.InvariantCulture) + "."); } var identity = guid + ":" + entry.localFileId.ToString(CultureInfo.InvariantCulture); if (!identities.Add(identity)) { throw new InvalidDataException("Generation reference catalog contains a duplicate stable asset identity at index " + i.ToString(CultureInfo.InvariantCulture) + "."); } }
        }

        /// <summary>
        /// Outside a scope, each call revalidates the whole catalog and then scans it linearly. A
        /// lookup therefore costs O(n) and fails on any malformed entry, not only the matching one.
        /// A null asset maps to the literal null, and an asset missing from the catalog throws.
        /// </summary>
        public string Resolve(UnityEngine.Object asset)
        {
            if (atomicResolution != null)
            {
                return atomicResolution.Resolve(asset);
            }
            this.Validate();
            if (asset == null)
            {
                return "null";
            }
            if (entries != null)
            {
                for (int i = 0; i < entries.Length; i++)
                {
                    var entry = entries[i];
                    if (entry.asset != asset)
                    {
                        continue;
                    }
                    return NormalizeHex(entry.guid, "GUID", i) + ":" + entry.localFileId.ToString(CultureInfo.InvariantCulture) + ":" + NormalizeHex(entry.dependencyHash, "dependency hash", i);
                }
            }
            throw new InvalidDataException("Unity asset is not present in the generation reference catalog.");
        }

        /// <summary>
        /// Requires exactly 32 characters from 0-9, a-f or A-F and returns them lowercased, so
        /// either case in the asset yields the same identity text.
        /// </summary>
        private static string NormalizeHex(string value, string label, int index)
        {
            if (value == null || value.Length != 32)
            {
                throw new InvalidDataException("Generation reference catalog has a malformed " + label + " at index " + index.ToString(CultureInfo.InvariantCulture) + ".");
            }
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (!(c >= '0' && c <= '9' || c >= 'a' && c <= 'f' || c >= 'A' && c <= 'F'))
                {
                    throw new InvalidDataException("Generation reference catalog has a malformed " + label + " at index " + index.ToString(CultureInfo.InvariantCulture) + ".");
                }
            }
            return value.ToLowerInvariant();
        }

        /// <summary>
        /// A snapshot of the catalog for one capture. It keeps the array reference, a shallow copy
        /// of the rows, each row's asset, GUID, hash and file id, and the identities computed from
        /// them.
        /// </summary>
        private sealed class AtomicResolution : IDisposable
        {
            private IxdeZaGenerationReferenceCatalog owner;
            private readonly Entry[] array;
            private readonly Entry[] rows;
            private readonly UnityEngine.Object[] assets;
            private readonly string[] guids;
            private readonly string[] hashes;
            private readonly long[] ids;
            private readonly Dictionary<UnityEngine.Object, string> identities = new Dictionary<UnityEngine.Object, string>();
            /// <summary>
            /// identities.Add would throw on a repeated asset, but the Validate call in
            /// BeginAtomicResolution has already ruled that out.
            /// </summary>
            internal AtomicResolution(IxdeZaGenerationReferenceCatalog catalog) { owner = catalog; array = catalog.entries; rows = (Entry[])array.Clone(); assets = new UnityEngine.Object[rows.Length]; guids = new string[rows.Length]; hashes = new string[rows.Length]; ids = new long[rows.Length]; for (int i = 0; i < rows.Length; i++) { var entry = rows[i]; assets[i] = entry.asset; guids[i] = entry.guid; hashes[i] = entry.dependencyHash; ids[i] = entry.localFileId; identities.Add(entry.asset, NormalizeHex(entry.guid, "GUID", i) + ":" + entry.localFileId.ToString(CultureInfo.InvariantCulture) + ":" + NormalizeHex(entry.dependencyHash, "dependency hash", i)); } }
            internal string Resolve(UnityEngine.Object asset) { if (asset == null) { return "null"; } string value; if (identities.TryGetValue(asset, out value)) { return value; } throw new InvalidDataException("Unity asset is not present in the generation reference catalog."); }
            /// <summary>
            /// Clears the owner and the catalog's scope before checking, so the scope is released
            /// even when a check throws, and a second Dispose does nothing. It then throws if the
            /// array was replaced or resized, or if any row object or its fields changed, and
            /// finally revalidates the catalog.
            /// </summary>
            public void Dispose() { var catalog = owner; if (catalog == null) { return; } owner = null; catalog.atomicResolution = null; if (!ReferenceEquals(catalog.entries, array) || array.Length != rows.Length) { throw new InvalidDataException("Generation reference catalog array changed during atomic capture."); } for (int i = 0; i < rows.Length; i++) { if (!ReferenceEquals(array[i], rows[i]) || !ReferenceEquals(rows[i].asset, assets[i]) || rows[i].guid != guids[i] || rows[i].dependencyHash != hashes[i] || rows[i].localFileId != ids[i]) { throw new InvalidDataException("Generation reference catalog entry changed during atomic capture."); } } catalog.Validate(); }
        }
    }
}
