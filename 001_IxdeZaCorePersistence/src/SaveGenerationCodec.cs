/*
 * Reads and writes the binary save-generation manifest and provides small binary helpers for other
 * save formats. A manifest is a fixed little-endian body followed by a 32-byte hash of that body.
 * The body holds magic, schema, generation and slot, then length and hash pairs for world,
 * inventory, progression and, from schema 3, ability. Encoding writes only the current schema;
 * decoding accepts schema 2 or 3 and verifies the trailer before reading any field. Decoded values
 * pass through the manifest constructor, which enforces the field rules.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Persistence
{
    public static class SaveGenerationCodec
    {
        private const uint Magic=0x474E5357u;
        private const int HashLength=32;
        /// <summary>
        /// The legacy body is 4+2+8+1 plus three length-and-hash pairs of 4+32, giving 123 bytes;
        /// the current body adds the ability pair for 159. With the 32-byte trailer, the encoded
        /// sizes are 155 and 191.
        /// </summary>
        private const int LegacyBodyLength=4+2+8+1+4+HashLength+4+HashLength+4+HashLength;
        private const int CurrentBodyLength=LegacyBodyLength+4+HashLength;
        internal const int LegacyV2EncodedLength=LegacyBodyLength+HashLength;
        internal const int CurrentEncodedLength=CurrentBodyLength+HashLength;

        /// <summary>
        /// Allocates exactly CurrentEncodedLength bytes, so the buffer-size check in EncodeInto
        /// passes here.
        /// </summary>
        public static byte[] Encode(SaveGenerationManifest manifest)
        {
            byte[] destination=new byte[CurrentEncodedLength];
            EncodeInto(manifest, destination, 0);
            return destination;
        }

        internal static int EncodeInto(
            SaveGenerationManifest manifest,
            byte[] destination,
            int offset,
            SHA256Managed reusableHasher=null)
        {
            // Only the current schema can be written, so a manifest decoded from a schema 2 file
            // must be rebuilt at schema 3 before it can be saved again.
            if (manifest.SchemaVersion != SaveGenerationManifest.CurrentSchemaVersion)
                throw new SaveGenerationException(SaveGenerationError.UnsupportedSchema, $"Save generation schema v{manifest.SchemaVersion} cannot be encoded.");
            if (destination==null) throw new ArgumentNullException(nameof(destination));
            // The test is written as offset > Length - size rather than offset + size > Length, so
            // it cannot overflow. A buffer under 191 bytes makes the right side negative, and
            // every offset fails.
            if (offset<0 || offset>destination.Length-CurrentEncodedLength)
                throw new ArgumentOutOfRangeException(nameof(offset), "Destination buffer is too small for an encoded generation manifest.");

            int position=offset;
            WriteU32LE(destination, ref position, Magic);
            WriteU16LE(destination, ref position, manifest.SchemaVersion);
            WriteU64LE(destination, ref position, manifest.Generation);
            destination[position++]=manifest.Slot;
            WriteI32LE(destination, ref position, manifest.WorldLength);
            manifest.WorldHash.CopyTo(destination, position); position+=HashLength;
            WriteI32LE(destination, ref position, manifest.InventoryLength);
            manifest.InventoryHash.CopyTo(destination, position); position+=HashLength;
            WriteI32LE(destination, ref position, manifest.ProgressionLength);
            manifest.ProgressionHash.CopyTo(destination, position); position+=HashLength;
            WriteI32LE(destination, ref position, manifest.AbilityLength);
            manifest.AbilityHash.CopyTo(destination, position); position+=HashLength;
            // The checksum covers every body byte from offset, magic included, and is written
            // straight after them.
            Hash256 checksum=ComputeRangeHash(destination, offset, CurrentBodyLength, reusableHasher);
            checksum.CopyTo(destination, position);
            return CurrentEncodedLength;
        }

        public static SaveGenerationManifest Decode(byte[] bytes)
        {
            if (bytes==null) throw new ArgumentNullException(nameof(bytes));
            return DecodeRange(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Verifies the trailer first, then the magic, then the schema, and only then checks that
        /// the length matches that schema. A corrupted file therefore reports ChecksumMismatch
        /// rather than a misleading format error.
        /// </summary>
        internal static SaveGenerationManifest DecodeRange(
            byte[] bytes, int offset, int count, SHA256Managed reusableHasher=null)
        {
            if (bytes==null) throw new ArgumentNullException(nameof(bytes));
            if (offset<0 || offset>bytes.Length) throw new ArgumentOutOfRangeException(nameof(offset));
            if (count<0 || offset>bytes.Length-count) throw new ArgumentOutOfRangeException(nameof(count));
            // 38 bytes is the least that holds magic, schema and trailer, so once the checksum
            // passes, the magic and version reads stay inside the body.
            if (count<4+2+HashLength)
                throw new SaveGenerationException(SaveGenerationError.InvalidFormat, "Save generation manifest is truncated.");

            // The last 32 bytes of the range are taken as the checksum: a 191-byte range gives a
            // 159-byte body and a checksum at offset+159.
            int bodyLength=count-HashLength;
            int checksumOffset=offset+bodyLength;
            Hash256 checksum=ComputeRangeHash(bytes, offset, bodyLength, reusableHasher);
            Hash256 stored=Hash256.FromBytes(bytes, checksumOffset);
            if (checksum!=stored) throw new SaveGenerationException(SaveGenerationError.ChecksumMismatch, "Save generation manifest checksum does not match.");

            int position=offset;
            if (ReadU32LE(bytes, ref position)!=Magic) throw new SaveGenerationException(SaveGenerationError.InvalidFormat, "Save generation manifest magic is invalid.");
            ushort version=ReadU16LE(bytes, ref position);
            if (version!=SaveGenerationManifest.LegacySchemaVersion && version!=SaveGenerationManifest.CurrentSchemaVersion)
                throw new SaveGenerationException(SaveGenerationError.UnsupportedSchema, $"Save generation schema v{version} is not supported.");
            // Schema 2 needs bodyLength 123, or 155 bytes in all. A schema 2 header in a 191-byte
            // range fails here even though its checksum matched.
            int expectedBodyLength=version==SaveGenerationManifest.LegacySchemaVersion ? LegacyBodyLength : CurrentBodyLength;
            if (bodyLength!=expectedBodyLength)
                throw new SaveGenerationException(SaveGenerationError.InvalidFormat, "Save generation manifest length is invalid.");

            ulong generation=ReadU64LE(bytes, ref position);
            byte slot=bytes[position++];
            int worldLength=ReadI32LE(bytes, ref position);
            Hash256 worldHash=Hash256.FromBytes(bytes, position); position+=HashLength;
            int inventoryLength=ReadI32LE(bytes, ref position);
            Hash256 inventoryHash=Hash256.FromBytes(bytes, position); position+=HashLength;
            int progressionLength=ReadI32LE(bytes, ref position);
            Hash256 progressionHash=Hash256.FromBytes(bytes, position); position+=HashLength;
            // Schema 2 manifests have no ability pair, so they get length 0 and a default hash,
            // which is what the constructor requires below schema 3.
            int abilityLength=version==SaveGenerationManifest.LegacySchemaVersion ? 0 : ReadI32LE(bytes, ref position);
            Hash256 abilityHash=version==SaveGenerationManifest.LegacySchemaVersion ? default(Hash256) : Hash256.FromBytes(bytes, position);
            if (version!=SaveGenerationManifest.LegacySchemaVersion) position+=HashLength;
            if (position!=checksumOffset)
                throw new SaveGenerationException(SaveGenerationError.InvalidFormat, "Save generation manifest contains trailing bytes.");
            // Field values that break the manifest's rules, such as slot 2 or generation 0,
            // surface as the constructor's argument exceptions rather than
            // SaveGenerationException.
            return new SaveGenerationManifest(version, generation, slot, worldLength, worldHash, inventoryLength, inventoryHash, progressionLength, progressionHash, abilityLength, abilityHash);
        }

        /// <summary>
        /// Without a hasher, this defers to Hash256.Compute. With one, it checks the range itself
        /// and resets the hasher so earlier use cannot affect the result. It then hashes the range
        /// and finishes with an empty final block before reading Hash. The caller supplies the
        /// hasher, and since every call resets it, one instance can serve many calls in sequence.
        /// </summary>
        internal static Hash256 ComputeRangeHash(byte[] data, int offset, int count, SHA256Managed reusableHasher)
        {
            if (reusableHasher==null) return Hash256.Compute(data, offset, count);
            if (data==null) throw new ArgumentNullException(nameof(data));
            if (offset<0 || offset>data.Length) throw new ArgumentOutOfRangeException(nameof(offset));
            if (count<0 || offset>data.Length-count) throw new ArgumentOutOfRangeException(nameof(count));

            reusableHasher.Initialize();
            reusableHasher.TransformBlock(data, offset, count, null, 0);
            reusableHasher.TransformFinalBlock(data, offset, 0);
            return Hash256.FromBytes(reusableHasher.Hash, 0);
        }

        /// <summary>
        /// scratch32 must hold at least 32 bytes; the hash is staged there so the writer gets a
        /// plain byte range.
        /// </summary>
        internal static void WriteHash(BinaryWriter writer, Hash256 hash, byte[] scratch32)
        {
            hash.CopyTo(scratch32, 0);
            writer.Write(scratch32, 0, HashLength);
        }

        /// <summary>
        /// Loops because Read may return fewer bytes than asked. A zero read means the stream ended
        /// before 32 bytes, so it returns false with a default hash, and scratch32 may hold a
        /// partial copy.
        /// </summary>
        internal static bool TryReadHash(BinaryReader reader, byte[] scratch32, out Hash256 hash)
        {
            int count=0;
            while (count<HashLength)
            {
                int read=reader.Read(scratch32, count, HashLength-count);
                if (read==0) { hash=default(Hash256); return false; }
                count+=read;
            }
            hash=Hash256.FromBytes(scratch32, 0);
            return true;
        }

        internal static void WriteGuid(BinaryWriter writer, Guid value, byte[] scratch16)
        {
            // TryWriteBytes and ToByteArray produce the same 16-byte layout, which TryReadGuid's
            // span constructor reads back.
            if (!value.TryWriteBytes(scratch16))
                Buffer.BlockCopy(value.ToByteArray(), 0, scratch16, 0, 16);
            writer.Write(scratch16, 0, 16);
        }

        /// <summary>
        /// Uses the same short-read loop as TryReadHash; if the stream ends before 16 bytes, it
        /// yields false and Guid.Empty.
        /// </summary>
        internal static bool TryReadGuid(BinaryReader reader, byte[] scratch16, out Guid value)
        {
            int count=0;
            while (count<16)
            {
                int read=reader.Read(scratch16, count, 16-count);
                if (read==0) { value=Guid.Empty; return false; }
                count+=read;
            }
            value=new Guid(new ReadOnlySpan<byte>(scratch16, 0, 16));
            return true;
        }

        /// <summary>
        /// Builds body plus trailer in one array. The body bytes come straight from the stream's
        /// exposed buffer when TryGetBuffer allows, starting at the segment offset; otherwise they
        /// are read after rewinding to position 0. The checked cast throws OverflowException for
        /// bodies over int.MaxValue. The result has the same body-then-32-byte-hash shape that
        /// DecodeRange checks for manifests.
        /// </summary>
        internal static byte[] FinalizeBodyWithSha256Trailer(MemoryStream body)
        {
            int bodyLength=checked((int)body.Length);
            byte[] result=new byte[bodyLength+HashLength];
            if (body.TryGetBuffer(out ArraySegment<byte> segment))
                Buffer.BlockCopy(segment.Array, segment.Offset, result, 0, bodyLength);
            else
            {
                body.Position=0;
                int read=0;
                while (read<bodyLength)
                {
                    int chunk=body.Read(result,read,bodyLength-read);
                    if (chunk==0) break;
                    read+=chunk;
                }
            }
            Hash256.Compute(result, 0, bodyLength).CopyTo(result, bodyLength);
            return result;
        }

        /// <summary>
        /// Little-endian helpers write the lowest byte first, so 0x0102 is written as 02 01, and
        /// each advances pos by the field width.
        /// </summary>
        private static void WriteU16LE(byte[] dst, ref int pos, ushort value) { dst[pos++]=(byte)value; dst[pos++]=(byte)(value>>8); }
        private static void WriteU32LE(byte[] dst, ref int pos, uint value) { dst[pos++]=(byte)value; dst[pos++]=(byte)(value>>8); dst[pos++]=(byte)(value>>16); dst[pos++]=(byte)(value>>24); }
        private static void WriteI32LE(byte[] dst, ref int pos, int value) { WriteU32LE(dst, ref pos, unchecked((uint)value)); }
        private static void WriteU64LE(byte[] dst, ref int pos, ulong value) { dst[pos++]=(byte)value; dst[pos++]=(byte)(value>>8); dst[pos++]=(byte)(value>>16); dst[pos++]=(byte)(value>>24); dst[pos++]=(byte)(value>>32); dst[pos++]=(byte)(value>>40); dst[pos++]=(byte)(value>>48); dst[pos++]=(byte)(value>>56); }
        private static ushort ReadU16LE(byte[] src, ref int pos) { ushort r=(ushort)(src[pos] | (src[pos+1]<<8)); pos+=2; return r; }
        private static uint ReadU32LE(byte[] src, ref int pos) { uint r=unchecked((uint)(src[pos] | (src[pos+1]<<8) | (src[pos+2]<<16) | (src[pos+3]<<24))); pos+=4; return r; }
        private static int ReadI32LE(byte[] src, ref int pos) { return unchecked((int)ReadU32LE(src, ref pos)); }
        /// <summary>
        /// Reads the low four bytes and then the high four, and joins them, matching WriteU64LE's
        /// lowest-byte-first order.
        /// </summary>
        private static ulong ReadU64LE(byte[] src, ref int pos) { ulong lower=ReadU32LE(src, ref pos); ulong upper=ReadU32LE(src, ref pos); return lower | (upper<<32); }
    }

    /// <summary>
    /// Being an IOException, it is also caught by handlers that filter on IOException, which is why
    /// SaveFamilyGuard rethrows it before its filtered catch.
    /// </summary>
    public sealed class SaveGenerationException : IOException
    {
        public SaveGenerationException(SaveGenerationError code, string message, Exception innerException=null) : base(message, innerException) { Code=code; }
        public SaveGenerationError Code{get;}
    }

    public readonly struct SaveGenerationManifest
    {
        public const ushort CurrentSchemaVersion=3;
        internal const ushort LegacySchemaVersion=2;

        /// <summary>
        /// Every manifest needs a non-zero schema and generation, slot 0 or 1, and positive world,
        /// inventory and progression lengths with non-zero hashes. From schema 3 an ability pair is
        /// required too. Below schema 3, length and hash must both be empty, so a schema 2 manifest
        /// with ability length 5 throws.
        /// </summary>
        public SaveGenerationManifest(ushort schemaVersion, ulong generation, byte slot, int worldLength, Hash256 worldHash, int inventoryLength, Hash256 inventoryHash, int progressionLength, Hash256 progressionHash, int abilityLength, Hash256 abilityHash)
        {
            if (schemaVersion==0) throw new ArgumentOutOfRangeException("schemaVersion");
            if (generation==0UL) throw new ArgumentOutOfRangeException("generation");
            if (slot>1) throw new ArgumentOutOfRangeException("slot");
            if (worldLength<=0) throw new ArgumentOutOfRangeException("worldLength");
            if (worldHash.IsZero) throw new ArgumentException("World hash must be non-zero.", "worldHash");
            if (inventoryLength<=0) throw new ArgumentOutOfRangeException("inventoryLength");
            if (inventoryHash.IsZero) throw new ArgumentException("Inventory hash must be non-zero.", "inventoryHash");
            if (progressionLength<=0) throw new ArgumentOutOfRangeException("progressionLength");
            if (progressionHash.IsZero) throw new ArgumentException("Progression hash must be non-zero.", "progressionHash");
            if (schemaVersion>=CurrentSchemaVersion)
            {
                if (abilityLength<=0) throw new ArgumentOutOfRangeException("abilityLength");
                if (abilityHash.IsZero) throw new ArgumentException("Ability hash must be non-zero.", "abilityHash");
            }
            else if (abilityLength!=0 || !abilityHash.IsZero)
                throw new ArgumentException("Legacy save manifests cannot declare an ability bundle.", "abilityLength");
            SchemaVersion=schemaVersion; Generation=generation; Slot=slot; WorldLength=worldLength; WorldHash=worldHash;
            InventoryLength=inventoryLength; InventoryHash=inventoryHash; ProgressionLength=progressionLength; ProgressionHash=progressionHash;
            AbilityLength=abilityLength; AbilityHash=abilityHash;
        }
        public ushort SchemaVersion{get;}
        public ulong Generation{get;}
        public byte Slot{get;}
        public int WorldLength{get;}
        public Hash256 WorldHash{get;}
        public int InventoryLength{get;}
        public Hash256 InventoryHash{get;}
        public int ProgressionLength{get;}
        public Hash256 ProgressionHash{get;}
        public int AbilityLength{get;}
        public Hash256 AbilityHash{get;}
        /// <summary>
        /// True only for schema 3 or later, since the constructor forces the length to 0 below
        /// that.
        /// </summary>
        public bool HasAbilityBundle{get{return AbilityLength>0;}}
    }
}
