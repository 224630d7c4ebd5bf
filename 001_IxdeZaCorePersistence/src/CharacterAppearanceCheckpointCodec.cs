/*
 * Converts an appearance checkpoint to and from a fixed-width binary record: a header, one 27-byte
 * block per actor in the checkpoint's sorted order, and a SHA-256 over the rest. Decoding checks
 * the size bounds and the hash before parsing, then demands that the actor count fill the body
 * exactly. It rebuilds the checkpoint through its constructor, which reapplies the limit,
 * duplicate and validity rules. Every read or validation failure is reported as
 * InvalidDataException.
 */
using System;
using System.IO;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Persistence
{
    /// <summary>
    /// Binary appearance checkpoint. Layout (little-endian): magic, schema, a UInt16 actor count,
    /// then 27 bytes an actor (entity ID, seed, sex, age, archetype, height, skin, face, iris,
    /// hair style, hair colour, beauty) and a trailing SHA-256 over every preceding byte. 64
    /// actors give the largest payload, 8 + 64 * 27 + 32 = 1768 bytes.
    /// </summary>
    public static class CharacterAppearanceCheckpointCodec
    {
        private const uint Magic = 0x5041_4843; // CHAP
        public const ushort SchemaVersion = 1;
        /// <summary>
        /// HeaderBytes is 4 magic + 2 schema + 2 count. ActorBytes is 8 entity + 8 seed + 1 sex + 1
        /// age + 1 archetype + 2 height + six 1-byte traits = 27, matching the reads in
        /// DecodeRange.
        /// </summary>
        private const int HeaderBytes = 8, ActorBytes = 27, HashLength = 32;
        public const int MaximumPayloadBytes = HeaderBytes + CharacterAppearanceCheckpoint.MaximumActors * ActorBytes + HashLength;

        public static byte[] Encode(CharacterAppearanceCheckpoint checkpoint)
        {
            if (checkpoint == null) throw new ArgumentNullException(nameof(checkpoint));
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(Magic);
                writer.Write(SchemaVersion);
                // The checkpoint caps its actors at 64, so the count fits a UInt16 and the payload
                // stays within MaximumPayloadBytes.
                writer.Write((ushort)checkpoint.Actors.Count);
                foreach (var actor in checkpoint.Actors)
                {
                    CharacterDna dna = actor.Dna;
                    writer.Write(actor.Actor.Value);
                    writer.Write(dna.Seed);
                    writer.Write((byte)dna.Sex);
                    writer.Write((byte)dna.Age);
                    writer.Write(dna.Archetype);
                    writer.Write(dna.HeightMillimeters);
                    writer.Write(dna.Skin);
                    writer.Write(dna.Face);
                    writer.Write(dna.Iris);
                    writer.Write(dna.HairStyle);
                    writer.Write(dna.HairColour);
                    writer.Write(dna.Beauty);
                }
                // The writer is flushed before hashing so stream.ToArray holds every body byte;
                // the hash is then appended after them.
                writer.Flush();
                writer.Write(Hash256.Compute(stream.ToArray()).ToByteArray());
                writer.Flush();
                return stream.ToArray();
            }
        }

        public static CharacterAppearanceCheckpoint Decode(byte[] payload)
        {
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            return DecodeRange(payload, 0, payload.Length);
        }

        internal static CharacterAppearanceCheckpoint DecodeRange(byte[] payload, int offset, int count)
        {
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            if (offset < 0 || offset > payload.Length) throw new ArgumentOutOfRangeException(nameof(offset));
            // Comparing offset with payload.Length - count instead of adding offset and count
            // avoids int overflow. Both values were bounded first, so the subtraction cannot
            // overflow either.
            if (count < 0 || offset > payload.Length - count) throw new ArgumentOutOfRangeException(nameof(count));
            // The smallest payload is an empty checkpoint: 8 header bytes plus the 32-byte hash,
            // 40 in all.
            if (count < HeaderBytes + HashLength || count > MaximumPayloadBytes)
                throw new InvalidDataException("Invalid appearance payload size.");
            int body = count - HashLength;
            // The hash is verified before any field is parsed, so a corrupted payload is rejected
            // as a whole.
            if (Hash256.Compute(payload, offset, body) != Hash256.FromBytes(payload, offset + body))
                throw new InvalidDataException("Appearance checksum mismatch.");
            try
            {
                using (var stream = new MemoryStream(payload, offset, body, false))
                using (var reader = new BinaryReader(stream))
                {
                    if (reader.ReadUInt32() != Magic || reader.ReadUInt16() != SchemaVersion)
                        throw new InvalidDataException("Unsupported appearance header.");
                    // For 2 actors the body must be 8 + 2 * 27 = 62 bytes, so the whole payload is
                    // 94.
                    int actors = reader.ReadUInt16();
                    // The count must account for the body exactly, so no trailing bytes remain.
                    if (actors > CharacterAppearanceCheckpoint.MaximumActors || body != HeaderBytes + actors * ActorBytes)
                        throw new InvalidDataException("Invalid appearance actor count.");
                    var values = new CharacterAppearanceSaveState[actors];
                    for (int i = 0; i < actors; i++)
                    {
                        var actor = new EntityId(reader.ReadUInt64());
                        var dna = new CharacterDna(reader.ReadUInt64(), (CharacterSex)reader.ReadByte(), (CharacterAge)reader.ReadByte(),
                            reader.ReadByte(), reader.ReadUInt16(), reader.ReadByte(), reader.ReadByte(), reader.ReadByte(),
                            reader.ReadByte(), reader.ReadByte(), reader.ReadByte());
                        values[i] = new CharacterAppearanceSaveState(actor, dna);
                    }
                    // The constructor sorts the actors and rejects duplicates. Its
                    // ArgumentException, like those from the state constructors for an invalid
                    // actor or DNA, is converted below.
                    return new CharacterAppearanceCheckpoint(values);
                }
            }
            catch (EndOfStreamException ex) { throw new InvalidDataException("Truncated appearance payload.", ex); }
            catch (ArgumentException ex) { throw new InvalidDataException("Invalid appearance data.", ex); }
        }
    }
}
