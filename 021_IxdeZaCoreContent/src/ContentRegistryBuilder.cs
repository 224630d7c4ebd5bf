/*
 * Collects content declarations keyed by ContentKey and, in one BuildAndFreeze call, turns them
 * into a FrozenContentRegistry in which every declaration has a one-based ContentHandle. Declare
 * rejects null and duplicate keys, and both Declare and BuildAndFreeze refuse to run once the
 * builder is frozen. Freezing puts an optional leading layout first and the other keys in ordinal
 * order, assigns handles by position, and resolves every reference key to a handle. It computes
 * two hashes: one over the handle-to-key layout and one that also covers each declaration's kind,
 * schema version, source hash and references. IsFrozen is set only after all of this succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Content
{
    /// <summary>
    /// The only mutable phase of the registry lifecycle: content declarations are collected
    /// here and then atomically frozen into an immutable, handle-addressed snapshot.
    /// </summary>
    public sealed class ContentRegistryBuilder
    {
        /// <summary>
        /// Format tags written at the start of each hashed stream, so the mapping and content
        /// streams for the same keys differ from their first bytes.
        /// </summary>
        private const string MappingFormat = "ixdeza.registry.mapping.v1";
        private const string ContentFormat = "ixdeza.registry.content.v1";

        /// <summary>
        /// Keyed by declaration key, which is how a duplicate declaration is detected.
        /// </summary>
        private readonly Dictionary<ContentKey, ContentDeclaration> _declarations =
            new Dictionary<ContentKey, ContentDeclaration>();

        public bool IsFrozen { get; private set; }
        public int Count => _declarations.Count;

        public void Declare(ContentDeclaration declaration)
        {
            if (IsFrozen)
            {
                throw new ContentRegistryException(
                    ContentRegistryError.Frozen,
                    "The content registry is frozen and cannot accept new declarations.");
            }
            if (declaration == null)
            {
                throw new ContentRegistryException(
                    ContentRegistryError.InvalidDeclaration, "A content declaration cannot be null.");
            }
            // A second declaration with an existing key throws rather than replacing the first
            // one.
            if (_declarations.ContainsKey(declaration.Key))
            {
                throw new ContentRegistryException(
                    ContentRegistryError.DuplicateKey,
                    $"Content key '{declaration.Key}' was declared more than once.");
            }
            _declarations.Add(declaration.Key, declaration);
        }

        public FrozenContentRegistry BuildAndFreeze() => BuildAndFreeze(null);

        /// <summary>
        /// Freezes the registry, optionally assigning handles 1..N to <paramref name="leadingKeys"/>
        /// in the given order before the deterministic ordinal ordering of all remaining keys. This
        /// allows a historical key-to-handle layout to be preserved.
        /// </summary>
        public FrozenContentRegistry BuildAndFreeze(IReadOnlyList<ContentKey> leadingKeys)
        {
            if (IsFrozen)
            {
                throw new ContentRegistryException(
                    ContentRegistryError.Frozen, "The content registry was already frozen.");
            }

            var ordered = new ContentDeclaration[_declarations.Count];
            // A null layout behaves like an empty one.
            int leadingCount = leadingKeys == null ? 0 : leadingKeys.Count;
            if (leadingCount > ordered.Length)
            {
                throw new ContentRegistryException(
                    ContentRegistryError.InvalidDeclaration,
                    "The key layout names more keys than were declared.");
            }
            // Tracks the layout keys already placed, both to reject a repeat and to skip those
            // keys when the rest are appended.
            var usedLeadingKeys = leadingCount == 0 ? null : new HashSet<ContentKey>();
            for (int i = 0; i < leadingCount; i++)
            {
                ContentKey key = leadingKeys[i];
                if (!_declarations.TryGetValue(key, out ContentDeclaration declaration))
                {
                    throw new ContentRegistryException(
                        ContentRegistryError.InvalidDeclaration,
                        $"The key layout names undeclared content '{key}'.");
                }
                if (!usedLeadingKeys.Add(key))
                {
                    throw new ContentRegistryException(
                        ContentRegistryError.DuplicateKey,
                        $"The key layout names content '{key}' more than once.");
                }
                ordered[i] = declaration;
            }
            int ordinalStart = leadingCount;
            // Dictionary enumeration order does not matter here, because this tail is sorted right
            // after.
            foreach (ContentDeclaration declaration in _declarations.Values)
            {
                if (usedLeadingKeys == null || !usedLeadingKeys.Contains(declaration.Key))
                {
                    ordered[ordinalStart++] = declaration;
                }
            }
            // Sorts only the part after the leading keys, by ordinal comparison of key strings, so
            // the layout prefix keeps its given order. Example: declared keys b, a, c with layout
            // [c] give c=1, a=2, b=3.
            if (ordered.Length - leadingCount > 1)
            {
                Array.Sort(
                    ordered,
                    leadingCount,
                    ordered.Length - leadingCount,
                    Comparer<ContentDeclaration>.Create(
                        (left, right) => string.CompareOrdinal(left.Key.Value, right.Key.Value)));
            }

            var handleByKey = new Dictionary<ContentKey, ContentHandle>(ordered.Length);
            for (int i = 0; i < ordered.Length; i++)
            {
                // The handle value is the position plus one, so the first declaration gets handle
                // 1 and no declaration gets 0.
                handleByKey.Add(ordered[i].Key, new ContentHandle((uint)(i + 1)));
            }

            var resolved = new ResolvedContentDeclaration[ordered.Length];
            for (int i = 0; i < ordered.Length; i++)
            {
                IReadOnlyList<ContentKey> references = ordered[i].References;
                var referenceHandles = new ContentHandle[references.Count];
                for (int j = 0; j < references.Count; j++)
                {
                    // Every reference must name a declared key; a dangling one aborts the whole
                    // build before anything is frozen.
                    if (!handleByKey.TryGetValue(references[j], out ContentHandle referenceHandle))
                    {
                        throw new ContentRegistryException(
                            ContentRegistryError.MissingReference,
                            $"Content '{ordered[i].Key}' references missing content '{references[j]}'.");
                    }
                    referenceHandles[j] = referenceHandle;
                }
                // Resolved references are stored sorted by handle, so the order a declaration
                // lists them in does not matter; duplicate references are kept.
                Array.Sort(referenceHandles);

                ContentHandle handle = handleByKey[ordered[i].Key];
                resolved[i] = new ResolvedContentDeclaration(handle, ordered[i], referenceHandles);
            }

            // Both hashes follow the final handle order, so a different layout changes them even
            // when the declarations are identical.
            Hash256 mappingHash = ComputeHash(MappingFormat, ordered, includeDefinitions: false);
            Hash256 registryHash = ComputeHash(ContentFormat, ordered, includeDefinitions: true);
            // Set last: any exception above leaves the builder unfrozen, so it can take more
            // declarations and be built again.
            IsFrozen = true;
            return new FrozenContentRegistry(ordered, resolved, handleByKey, mappingHash, registryHash);
        }

        /// <summary>
        /// The immutable handle-to-key layout hash.
        /// Handle value is the one-based index in this sequence.
        /// </summary>
        public static Hash256 ComputeMappingHash(IReadOnlyList<ContentKey> keysInHandleOrder)
        {
            // Writes the same bytes as ComputeHash with includeDefinitions false, so passing the
            // frozen registry's keys in handle order reproduces its mapping hash.
            if (keysInHandleOrder == null) throw new ArgumentNullException(nameof(keysInHandleOrder));
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
            {
                WriteString(writer, MappingFormat);
                writer.Write(keysInHandleOrder.Count);
                for (int i = 0; i < keysInHandleOrder.Count; i++)
                {
                    writer.Write((uint)(i + 1));
                    WriteString(writer, keysInHandleOrder[i].Value);
                }
                writer.Flush();
                return Hash256.Compute(stream.ToArray());
            }
        }

        private static Hash256 ComputeHash(
            string format,
            ContentDeclaration[] ordered,
            bool includeDefinitions)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
            {
                WriteString(writer, format);
                writer.Write(ordered.Length);
                for (int i = 0; i < ordered.Length; i++)
                {
                    ContentDeclaration declaration = ordered[i];
                    // Each entry starts with its handle as a 4-byte little-endian uint, followed
                    // by the length-prefixed key string.
                    writer.Write((uint)(i + 1));
                    WriteString(writer, declaration.Key.Value);
                    if (includeDefinitions)
                    {
                        writer.Write((ushort)declaration.Kind);
                        writer.Write(declaration.SchemaVersion);
                        // The source hash goes in as raw bytes with no length prefix.
                        writer.Write(declaration.SourceHash.ToByteArray());
                        // References are copied and sorted by ordinal key string, not by handle,
                        // before writing, so the content hash does not depend on the order they
                        // were declared in.
                        ContentKey[] references = CopyToArray(declaration.References);
                        if (references.Length > 1)
                        {
                            Array.Sort(references, (left, right) =>
                                string.CompareOrdinal(left.Value, right.Value));
                        }
                        writer.Write(references.Length);
                        for (int r = 0; r < references.Length; r++)
                        {
                            WriteString(writer, references[r].Value);
                        }
                    }
                }
                writer.Flush();
                return Hash256.Compute(stream.ToArray());
            }
        }

        /// <summary>
        /// Returns a new array, except that null or empty input gets the shared Array.Empty
        /// instance. An ICollection is copied with CopyTo, an IReadOnlyCollection fills an array of
        /// its size, and anything else is buffered through a list.
        /// </summary>
        internal static T[] CopyToArray<T>(IEnumerable<T> values)
        {
            if (values == null) return Array.Empty<T>();
            if (values is ICollection<T> collection)
            {
                if (collection.Count == 0) return Array.Empty<T>();
                var collectionResult = new T[collection.Count];
                collection.CopyTo(collectionResult, 0);
                return collectionResult;
            }
            if (values is IReadOnlyCollection<T> readOnlyCollection)
            {
                if (readOnlyCollection.Count == 0) return Array.Empty<T>();
                var result = new T[readOnlyCollection.Count];
                int index = 0;
                foreach (T item in readOnlyCollection) result[index++] = item;
                return result;
            }

            var list = new List<T>();
            foreach (T item in values) list.Add(item);
            return list.ToArray();
        }

        /// <summary>
        /// A linear scan using ContentKey's == operator, so its cost grows with the list length.
        /// </summary>
        internal static bool ContainsKey(IReadOnlyList<ContentKey> keys, ContentKey key)
        {
            for (int i = 0; i < keys.Count; i++)
            {
                if (keys[i] == key) return true;
            }
            return false;
        }

        /// <summary>
        /// Prefixes the UTF-8 byte count as a 4-byte int rather than using BinaryWriter's own 7-bit
        /// length, so joined strings stay unambiguous, e.g. "ab"+"c" and "a"+"bc" produce different
        /// bytes.
        /// </summary>
        private static void WriteString(BinaryWriter writer, string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }
    }
}
