/*
 * Persists an ordered list of content keys in a checksummed binary file beside a save. CreateFor
 * builds a layout from a registry in its own handle order and records that registry's native
 * mapping hash and key count as the lineage. ExtendedWith appends keys a later registry adds,
 * leaving the earlier keys and the lineage untouched. Encode writes a header, length-prefixed
 * UTF-8 keys and a trailing hash of everything before it; Decode verifies that trailer first and
 * then recomputes the lineage hash from the first LineageCount keys. Write stages the image in a
 * temp file and reads it back before committing, while TryRead turns any read or decode failure
 * into false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Persistence
{
    /// <summary>
    /// Durable, checksummed content lineage, kept in a file beside the save.
    /// </summary>
    public sealed class WorldContentLayout
    {
        public const string FileSuffix = ".wnlayout";
        /// <summary>
        /// Upper bound on the file size TryRead will read before decoding.
        /// </summary>
        public const int MaximumEncodedLength = 16 * 1024 * 1024;

        const uint FormatVersion = 1U;
        /// <summary>
        /// Cap on one key's UTF-8 byte length, enforced only when decoding.
        /// </summary>
        const int MaximumKeyBytes = 1024;
        static readonly byte[] Magic = Encoding.ASCII.GetBytes("WNLAYOUT");
        /// <summary>
        /// Keys in handle order: the key at index i corresponds to handle value i + 1, which
        /// IsPrefixOf relies on.
        /// </summary>
        readonly ContentKey[] _keys;

        /// <summary>
        /// Stores the array as given; every caller passes an array it has just built and does not
        /// keep.
        /// </summary>
        WorldContentLayout(Hash256 lineageMappingHash, int lineageCount, ContentKey[] keys)
        {
            LineageMappingHash = lineageMappingHash;
            LineageCount = lineageCount;
            _keys = keys;
        }

        public Hash256 LineageMappingHash { get; }
        public int LineageCount { get; }
        public IReadOnlyList<ContentKey> Keys => _keys;
        public int Count => _keys.Length;

        public static string PathFor(string basePath)
        {
            if (string.IsNullOrWhiteSpace(basePath)) throw new ArgumentException("Save path is required.", "basePath");
            return basePath + FileSuffix;
        }

        public static WorldContentLayout CreateFor(FrozenContentRegistry content)
        {
            if (content == null) throw new ArgumentNullException("content");
            // The layout records NativeMappingHash and the keys from CopyKeysInHandleOrder as its
            // lineage, so a registry flagged as adopting a mapping identity is refused.
            if (content.IsMappingIdentityAdopted)
                throw new ArgumentException("A new layout needs a registry in its own handle order.", "content");

            var keys = content.CopyKeysInHandleOrder();
            return new WorldContentLayout(content.NativeMappingHash, keys.Length, keys);
        }

        /// <summary>Appends missing packages without rewriting the authored prefix.</summary>
        public WorldContentLayout ExtendedWith(FrozenContentRegistry content)
        {
            if (content == null) throw new ArgumentNullException("content");

            // present.Add returns false for keys already held, so each incoming key is appended
            // once, in the registry's handle order; e.g. layout [a, b] with incoming [b, c, a, d]
            // becomes [a, b, c, d].
            var present = new HashSet<ContentKey>(_keys);
            var keys = new List<ContentKey>(_keys);
            var incoming = content.CopyKeysInHandleOrder();
            for (int i = 0; i < incoming.Length; i++)
                if (present.Add(incoming[i])) keys.Add(incoming[i]);

            // Returns this instance when nothing was added; otherwise the lineage hash and count
            // are carried over unchanged, so only the appended tail differs.
            return keys.Count == _keys.Length
                ? this
                : new WorldContentLayout(LineageMappingHash, LineageCount, keys.ToArray());
        }

        public List<ContentKey> MissingFrom(FrozenContentRegistry content)
        {
            if (content == null) throw new ArgumentNullException("content");
            var missing = new List<ContentKey>();
            ContentHandle handle;
            // Collects keys the registry cannot resolve, in layout order; an empty list means
            // every key resolves.
            for (int i = 0; i < _keys.Length; i++) if (!content.TryResolve(_keys[i], out handle)) missing.Add(_keys[i]);
            return missing;
        }

        public bool IsPrefixOf(FrozenContentRegistry content)
        {
            if (content == null) throw new ArgumentNullException("content");
            // A layout longer than the registry cannot be its prefix, so this returns early
            // without resolving keys.
            if (_keys.Length > content.Count) return false;

            ContentHandle handle;
            for (int i = 0; i < _keys.Length; i++)
                if (!content.TryResolve(_keys[i], out handle) || (int)handle.Value != i + 1) return false;
            return true;
        }

        public byte[] Encode()
        {
            using (var memory = new MemoryStream())
            using (var writer = new BinaryWriter(memory, Encoding.UTF8, true))
            {
                // Image order: 8 magic bytes, uint version, 32-byte lineage hash, int lineage
                // count, int key count, then an int length and UTF-8 bytes per key, then a 32-byte
                // hash of all preceding bytes.
                writer.Write(Magic);
                writer.Write(FormatVersion);
                writer.Write(LineageMappingHash.ToByteArray());
                writer.Write(LineageCount);
                writer.Write(_keys.Length);
                for (int i = 0; i < _keys.Length; i++)
                {
                    byte[] key = Encoding.UTF8.GetBytes(_keys[i].Value);
                    writer.Write(key.Length);
                    writer.Write(key);
                }
                // Flushing before ToArray makes the hashed body include every buffered byte; the
                // trailer is then written after it and the whole stream is returned.
                writer.Flush();

                byte[] body = memory.ToArray();
                writer.Write(Hash256.Compute(body).ToByteArray());
                writer.Flush();
                return memory.ToArray();
            }
        }

        public static WorldContentLayout Decode(byte[] bytes)
        {
            if (bytes == null) throw new ArgumentNullException("bytes");
            // The smallest image has no keys: magic, version, lineage hash, two int counts and the
            // 32-byte trailer.
            if (bytes.Length < Magic.Length + 4 + 32 + 8 + 32) throw Invalid("too short");

            // The last 32 bytes are the trailer; the checksum is checked before any field is
            // parsed.
            int bodyLength = bytes.Length - 32;
            Hash256 digest = Hash256.Compute(bytes, 0, bodyLength);
            if (digest != Hash256.FromBytes(bytes, bodyLength)) throw Invalid("checksum mismatch");

            using (var memory = new MemoryStream(bytes, 0, bodyLength, false))
            using (var reader = new BinaryReader(memory, Encoding.UTF8))
            {
                for (int i = 0; i < Magic.Length; i++)
                    if (reader.ReadByte() != Magic[i]) throw Invalid("bad magic");
                if (reader.ReadUInt32() != FormatVersion) throw Invalid("unsupported version");

                Hash256 lineageHash = Hash256.FromBytes(reader.ReadBytes(32));
                int lineageCount = reader.ReadInt32();
                int keyCount = reader.ReadInt32();
                // Each key needs at least a 4-byte length and one byte, so more than bodyLength /
                // 5 keys cannot fit; e.g. a 100-byte body allows at most 20. This also bounds the
                // array allocated next.
                if (lineageHash.IsZero || keyCount < 0 || lineageCount < 0 || lineageCount > keyCount ||
                    keyCount > bodyLength / 5)
                    throw Invalid("bad header");

                var keys = new ContentKey[keyCount];
                var seen = new HashSet<ContentKey>();
                for (int i = 0; i < keyCount; i++)
                {
                    int length = reader.ReadInt32();
                    // The length is checked against the remaining body before ReadBytes, so a
                    // short read cannot slip through.
                    if (length <= 0 || length > MaximumKeyBytes || length > bodyLength - memory.Position)
                        throw Invalid("bad key length");
                    ContentKey key;
                    // The seen set rejects a key that appears twice, the same rule ExtendedWith
                    // keeps when appending.
                    if (!ContentKey.TryParse(Encoding.UTF8.GetString(reader.ReadBytes(length)), out key) || !seen.Add(key))
                        throw Invalid("bad or duplicate key");
                    keys[i] = key;
                }
                // Bytes left between the last key and the trailer are rejected.
                if (memory.Position != bodyLength) throw Invalid("trailing bytes");

                // Only the first lineageCount keys form the lineage; their recomputed mapping hash
                // must equal the stored one.
                var lineage = new ContentKey[lineageCount];
                Array.Copy(keys, lineage, lineageCount);
                if (ContentRegistryBuilder.ComputeMappingHash(lineage) != lineageHash)
                    throw Invalid("lineage hash mismatch");
                return new WorldContentLayout(lineageHash, lineageCount, keys);
            }
        }

        public static bool TryRead(string basePath, out WorldContentLayout layout)
        {
            layout = null;
            // PathFor runs outside the try, so a blank base path still throws instead of returning
            // false.
            string path = PathFor(basePath);
            try
            {
                var fs = new SystemBoundedAtomicFileSystem();
                if (!fs.Exists(path)) return false;
                // Reads with bounds of 1 and MaximumEncodedLength; any failure in reading or
                // decoding lands in the catch below.
                layout = Decode(fs.ReadBounded(path, 1, MaximumEncodedLength));
                return true;
            }
            catch (Exception)
            {
                layout = null;
                return false;
            }
        }

        public void Write(string basePath)
        {
            string path = PathFor(basePath);
            string temp = path + ".tmp";
            byte[] image = Encode();
            var fs = new SystemAtomicFileSystem();
            // The image goes to a temp file first, so the committed file is not touched until the
            // copy is verified.
            fs.WriteDurable(temp, image);

            // A length or byte mismatch on readback throws IOException before CommitTemp, leaving
            // the committed file as it was.
            var written = fs.ReadAllBytes(temp);
            if (written.Length != image.Length) throw new IOException("The written content layout differs from the encoded one.");
            for (int i = 0; i < image.Length; i++)
                if (written[i] != image[i]) throw new IOException("The written content layout differs from the encoded one.");
            // Promotes the verified temp file to the layout path, passing path + ".bak" as the
            // backup name.
            fs.CommitTemp(temp, path, path + ".bak");
        }

        /// <summary>
        /// Builds the InvalidDataException that Decode throws, with a short reason in its message.
        /// </summary>
        static InvalidDataException Invalid(string reason)
        {
            return new InvalidDataException("The world content layout is invalid: " + reason + ".");
        }
    }
}
