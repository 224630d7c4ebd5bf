/*
 * Converts a timed-projectile checkpoint to BinaryWriter's little-endian byte layout and back. The
 * header holds magic, schema, configuration hash, ticks per second and the next instance id. It is
 * followed by per-owner use records (last sequence, remaining cooldown) and then projectile
 * entries (instance id, owner, UTF-8 item key, position, velocity, fuse ticks, stopped byte).
 * DecodeRange accepts only schema 1, bounds counts and size, requires the slice to be fully
 * consumed, and turns read failures into InvalidDataException.
 */
using System;
using System.IO;
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Persistence
{
    public static class TimedProjectileCheckpointCodec
    {
        private const uint Magic = 0x4a504e57u;
        public const ushort SchemaVersion = 1;
        public const int MaximumEntries = 4096;
        /// <summary>
        /// A use record is 20 bytes and a projectile 73 bytes plus its key. So 4096 projectiles
        /// with 1024-byte keys would need 4,493,312 bytes and hit this cap even within the count
        /// limit.
        /// </summary>
        public const int MaximumPayloadBytes = 2 * 1024 * 1024;
        /// <summary>
        /// Only bytes written after the stream's position at entry are measured, so output can
        /// follow earlier content in the same stream.
        /// </summary>
        internal static void WriteEncoded(MemoryStream stream, BinaryWriter writer, TimedProjectileCheckpoint checkpoint, byte[] hashScratch32, byte[] keyScratch1024) { if (checkpoint == null) throw new ArgumentNullException("checkpoint"); if (checkpoint.Projectiles.Count > MaximumEntries || checkpoint.Uses.Count > MaximumEntries) throw new InvalidDataException("Projectile entry limit exceeded."); long start = stream.Position;
            // Uses and projectiles keep list order, so equal contents in a different order encode
            // differently. The bool goes out as exactly 0 or 1, and Flush precedes the Position
            // read so every byte is counted.
            writer.Write(Magic); writer.Write(SchemaVersion); SaveGenerationCodec.WriteHash(writer, checkpoint.ConfigurationHash, hashScratch32); writer.Write(checkpoint.TicksPerSecond); writer.Write(checkpoint.NextInstanceId); writer.Write(checkpoint.Uses.Count); for (int i = 0; i < checkpoint.Uses.Count; i++) { TimedProjectileUseCheckpoint state = checkpoint.Uses[i]; writer.Write(state.Owner.Value); writer.Write(state.LastSequence); writer.Write(state.RemainingCooldownTicks); } writer.Write(checkpoint.Projectiles.Count); for (int i = 0; i < checkpoint.Projectiles.Count; i++) { TimedProjectileCheckpointEntry entry = checkpoint.Projectiles[i]; writer.Write(entry.InstanceId); writer.Write(entry.Owner.Value); WriteKey(writer, entry.ItemKey.Value, keyScratch1024); WriteVector(writer, entry.Position); WriteVector(writer, entry.Velocity); writer.Write(entry.RemainingFuseTicks); writer.Write(entry.IsStopped ? (byte)1 : (byte)0); } writer.Flush(); if (stream.Position - start > MaximumPayloadBytes) throw new InvalidDataException("Projectile payload limit exceeded."); }
        public static byte[] Encode(TimedProjectileCheckpoint checkpoint)
        {
            if (checkpoint == null) throw new ArgumentNullException("checkpoint");
            using (MemoryStream buffer = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(buffer, Utf8, true))
            { WriteEncoded(buffer, writer, checkpoint, new byte[32], new byte[1024]); return buffer.ToArray(); }
        }

        public static TimedProjectileCheckpoint Decode(byte[] bytes)
        {
            if (bytes == null) throw new ArgumentNullException("bytes");
            return DecodeRange(bytes, 0, bytes.Length);
        }

        internal static TimedProjectileCheckpoint DecodeRange(byte[] bytes, int offset, int count)
        {
            if (bytes == null) throw new ArgumentNullException("bytes");
            if (offset < 0 || offset > bytes.Length) throw new ArgumentOutOfRangeException("offset");
            // The form offset > Length - count keeps offset + count from overflowing int.
            if (count < 0 || offset > bytes.Length - count) throw new ArgumentOutOfRangeException("count");
            if (count > MaximumPayloadBytes) throw new InvalidDataException("Projectile payload limit exceeded.");
            // End of stream maps to a truncation error. ArgumentException, including strict UTF-8
            // decoding failures, maps to an invalid value, and FormatException maps to an invalid
            // content identity.
            try
            {
                byte[] hashScratch32 = new byte[32]; byte[] keyScratch1024 = new byte[1024];
                using (MemoryStream buffer = new MemoryStream(bytes, offset, count, false))
                using (BinaryReader reader = new BinaryReader(buffer, Utf8, true))
                {
                    // Any other schema is refused. If the magic is wrong, the short-circuit stops
                    // before the schema is read.
                    if (reader.ReadUInt32() != Magic || reader.ReadUInt16() != SchemaVersion) throw new InvalidDataException("Unsupported projectile checkpoint format.");
                    Hash256 configuration;
                    if (!SaveGenerationCodec.TryReadHash(reader, hashScratch32, out configuration)) throw new EndOfStreamException();
                    uint ticksPerSecond = reader.ReadUInt32(); ulong nextId = reader.ReadUInt64();
                    // ReadCount caps the array length at 4096 before allocation, so a forged count
                    // cannot request a huge array.
                    TimedProjectileUseCheckpoint[] uses = new TimedProjectileUseCheckpoint[ReadCount(reader)]; for (int i=0;i<uses.Length;i++) uses[i]=new TimedProjectileUseCheckpoint(new EntityId(reader.ReadUInt64()),reader.ReadUInt64(),reader.ReadUInt32());
                    // Stopped bytes above 1 are refused so each accepted payload has one encoding.
                    // The final Position check rejects trailing bytes.
                    TimedProjectileCheckpointEntry[] entries = new TimedProjectileCheckpointEntry[ReadCount(reader)]; for (int i=0;i<entries.Length;i++){ ulong id=reader.ReadUInt64(); EntityId owner=new EntityId(reader.ReadUInt64()); ContentKey key=ReadKey(reader, keyScratch1024); AbilityVector position=ReadVector(reader), velocity=ReadVector(reader); uint fuse=reader.ReadUInt32(); byte stopped=reader.ReadByte(); if(stopped>1) throw new InvalidDataException("Noncanonical stopped flag."); entries[i]=new TimedProjectileCheckpointEntry(id,owner,key,position,velocity,fuse,stopped==1);} if(buffer.Position!=buffer.Length) throw new InvalidDataException("Trailing projectile checkpoint bytes.");
                    // The constructor takes entries before uses, the reverse of the write order.
                    return new TimedProjectileCheckpoint(configuration,ticksPerSecond,nextId,entries,uses);
                }
            }
            catch (EndOfStreamException exception) { throw new InvalidDataException("Truncated projectile checkpoint.", exception); }
            catch (ArgumentException exception) { throw new InvalidDataException("Invalid projectile checkpoint value.", exception); }
            catch (FormatException exception) { throw new InvalidDataException("Invalid projectile content identity.", exception); }
        }

        /// <summary>
        /// More than 1024 chars fails before counting; the UTF-8 byte count, which the prefix
        /// records, must then be 1 to 1024.
        /// </summary>
        private static void WriteKey(BinaryWriter writer, string value, byte[] scratch1024) { if(string.IsNullOrEmpty(value)||value.Length>1024) throw new InvalidDataException("Projectile key length is invalid."); int length=Utf8.GetByteCount(value); if(length<=0||length>1024) throw new InvalidDataException("Projectile key length is invalid."); Utf8.GetBytes(value,0,value.Length,scratch1024,0); writer.Write(length); writer.Write(scratch1024,0,length); }
        private static ContentKey ReadKey(BinaryReader reader, byte[] scratch1024)
        {
            // The loop runs because Read may return a partial count; a zero result means the
            // stream ended.
            int length=reader.ReadInt32(); if(length<=0||length>1024) throw new InvalidDataException("Projectile key length is invalid."); int done=0; while(done<length){ int read=reader.Read(scratch1024,done,length-done); if(read==0) throw new EndOfStreamException(); done+=read; } return ContentKey.Parse(Utf8.GetString(scratch1024,0,length));
        }
        private static int ReadCount(BinaryReader reader) { int count=reader.ReadInt32(); if(count<0||count>MaximumEntries) throw new InvalidDataException("Projectile entry count is invalid."); return count; }
        private static void WriteVector(BinaryWriter writer, AbilityVector value) { writer.Write(value.X); writer.Write(value.Y); writer.Write(value.Z); }
        /// <summary>
        /// Each vector is 24 bytes: X, Y and Z as doubles, in WriteVector's order.
        /// </summary>
        private static AbilityVector ReadVector(BinaryReader reader) { return new AbilityVector(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble()); }
        private static readonly Encoding Utf8 = new UTF8Encoding(false, true);
    }
}
