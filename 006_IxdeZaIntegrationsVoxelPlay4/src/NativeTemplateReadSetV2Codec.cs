/*
 * Encodes a read set into a fixed body and decodes such a body back into a new budget-charged set.
 * Write emits a header (magic, schema, a reserved zero and the two registry hashes), then the
 * count, then for each row its chunk coordinate, local index, optional key string, flag byte and
 * revision. Decode reads the same layout in that order and rejects any deviation. It then passes
 * the rows to NativeTemplateReadSetV2.Create, which repeats the registry and chunk checks and
 * takes the retained charge. Both directions hold a growing reservation while they work, and their
 * finally blocks clear the byte buffers they built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Integrations.VoxelPlay4;

/// <summary>Fixed little-endian read-set body.</summary>
internal static class NativeTemplateReadSetV2Codec
{
    /// <summary>
    /// The strict UTF-8 decoder throws on invalid bytes. That exception derives from
    /// ArgumentException, so Decode reports it as an invalid value.
    /// </summary>
    private const uint Magic=0x32524E57;private const ushort Schema=2;private static readonly UTF8Encoding Utf8=new(false,true);
    internal static void Write(NativeProcessCanonical.Writer writer,NativeTemplateReadSetV2 value)
    {
        writer.UInt32(Magic);writer.UInt16(Schema);writer.UInt16(0);writer.Hash(value.ContentMappingHash);writer.Hash(value.ContentHash);
        var rows=value.Facts;writer.Int32(rows.Count);
        for(int i=0;i<rows.Count;i++)
        {
            var row=rows[i];writer.Coord(row.Address.Chunk);writer.Int32(row.Address.LocalIndex);
            writer.Bool(row.ContentKey.IsValid);if(row.ContentKey.IsValid)writer.String(row.ContentKey.Value);
            // Bit 1 is Reserved, bit 2 SupportsUpperFace and bit 4 CanReplaceForFoundation; a
            // reserved, replaceable cell writes 5. Decode rejects any other bit.
            writer.Byte((byte)((row.Reserved?1:0)|(row.SupportsUpperFace?2:0)|(row.CanReplaceForFoundation?4:0)));
            writer.UInt32(row.ChunkRevision);
        }
    }
    internal static NativeTemplateV2Encoding Encode(NativeTemplateReadSetV2 value,NativeStorageBudget budget)
    {
        if(value is null||budget is null)throw new ArgumentNullException();
        if(!value.IsBoundToBudget(budget))
            throw new ArgumentException("Read-set encoding requires its exact admitted budget.");
        var peak=budget.ReserveGrowing(8192);
        byte[]? result=null;
        try
        {
            // Write is run twice, once to measure and once to fill, so the result array has
            // exactly the measured length.
            int length=NativeProcessCanonical.Measure(writer=>Write(writer,value));
            peak.Add(length);
            result=NativeProcessCanonical.BuildExact(length,writer=>Write(writer,value));
            Hash256 sha=Hash256.Compute(result);
            // Shrinks the working reservation by 7680 of its initial 8192 after hashing, before
            // the reservation passes to the encoding along with the body.
            peak.Remove(7680);
            var encoded=new NativeTemplateV2Encoding(result,sha,peak);
            // Nulling hands the array and the reservation to the encoding, so finally neither
            // clears nor releases them.
            result=null;peak=null;return encoded;
        }
        finally
        {
            // Clear a built body that was not handed over.
            if(result is not null)Array.Clear(result,0,result.Length);peak?.Dispose();
        }
    }
    /// <summary>
    /// A short read raises InvalidDataException here rather than EndOfStreamException.
    /// </summary>
    private static Hash256 ReadHash(BinaryReader reader){var bytes=reader.ReadBytes(32);if(bytes.Length!=32)throw new InvalidDataException("Truncated read-set registry hash.");return Hash256.FromBytes(bytes);}
    internal static NativeTemplateReadSetV2 Decode(byte[] body,FrozenContentRegistry content,NativeStorageBudget budget)
    {
        if(body is null||content is null||budget is null)throw new ArgumentNullException();
        // Bodies shorter than 98 bytes or longer than 64 MiB are rejected before anything is
        // reserved or copied.
        if(body.Length<98||body.Length>67_108_864)throw new InvalidDataException("Invalid read-set body length.");
        // The decoder's transient owned copy is admitted before Clone. The
        // exact retained metadata budget is acquired only when the finished
        // value is created.
        var transient=budget.ReserveGrowing(8192+(long)body.Length);
        byte[]? copy=null;NativeTemplateReadV2[]? rows=null;
        try
        {
            // This immutable copy was admitted above.
            copy=(byte[])body.Clone();
            using var memory=new MemoryStream(copy,false);
            // leaveOpen is true; the MemoryStream is disposed by its own using.
            using var reader=new BinaryReader(memory,Utf8,true);
            if(reader.ReadUInt32()!=Magic||reader.ReadUInt16()!=Schema||reader.ReadUInt16()!=0)throw new InvalidDataException("Unsupported read-set domain/schema/reserved bits.");
            // A body written against a different registry fails here, before any cell is read.
            if(ReadHash(reader)!=content.MappingHash||ReadHash(reader)!=content.ContentHash)throw new InvalidDataException("Read-set registry differs from the supplied frozen content.");
            int count=reader.ReadInt32();
            // Every cell occupies at least 22 bytes after its count; reject a
            // forged prefix before allocating the ordinal value/contract set.
             if(count<=0||count>NativeTemplateReadSetV2.MaximumReadCells||count>(memory.Length-memory.Position)/22)throw new InvalidDataException("Read-set count exceeds bounds or remaining bytes.");
            // Charged per cell before allocation; checked arithmetic turns overflow into an
            // exception.
            transient.Add(checked((long)count*256));
            rows=new NativeTemplateReadV2[count];
            for(int i=0;i<count;i++)
            {
                var address=new VoxelAddress(new ChunkCoord(reader.ReadInt32(),reader.ReadInt32(),reader.ReadInt32()),reader.ReadInt32());
                // Addresses must strictly increase, which also rules out duplicates and matches
                // the sorted order Write emits.
                if(i>0&&NativeApplyWritesBody.CompareAddresses(rows[i-1].Address,address)>=0)throw new InvalidDataException("Read-set cells must be strictly ordered.");
                byte present=reader.ReadByte();
                if(present>1)throw new InvalidDataException("Read-set presence must be zero or one.");
                ContentKey key=default;
                if(present==1)
                {
                    int length=reader.ReadInt32();
                    // Bound the key length and its remaining bytes before
                    // byte[], string, or closed-schema parsing.
                    if(length<=0||length>512||length>memory.Length-memory.Position-5)
                        throw new InvalidDataException("Invalid read-set key length.");
                    // Reserve the key bytes and its .NET string before allocation.
                    transient.Add(64+(long)length*4);
                    var keyBytes=reader.ReadBytes(length);
                    if(keyBytes.Length!=length)throw new InvalidDataException("Truncated read-set key.");
                    string text=Utf8.GetString(keyBytes);
                    // The key must parse and must also round-trip to exactly the same text, so
                    // noncanonical spellings are rejected.
                    if(!ContentKey.TryParse(text,out key)||!string.Equals(key.Value,text,StringComparison.Ordinal))throw new InvalidDataException("Invalid/noncanonical read-set key.");
                    NativeProcessCanonical.ValidateKey(text,"body");
                }
                byte flags=reader.ReadByte();if((flags&~7)!=0)throw new InvalidDataException("Unknown read-set flag bits.");
                // The revision is read after the flags, the same order Write uses.
                rows[i]=new NativeTemplateReadV2(address,key,(flags&1)!=0,(flags&2)!=0,reader.ReadUInt32(),(flags&4)!=0);
            }
            if(memory.Position!=memory.Length)throw new InvalidDataException("Trailing read-set bytes.");
            // Create rebuilds its own row array and takes its own reservation. Any
            // ArgumentException it throws is reported as InvalidDataException below.
            return NativeTemplateReadSetV2.Create(content,rows,budget);
        }
        catch(EndOfStreamException error){throw new InvalidDataException("Truncated read-set body.",error);}
        catch(ArgumentException error){throw new InvalidDataException("Invalid read-set value.",error);}
        catch(FormatException error){throw new InvalidDataException("Invalid read-set key.",error);}
        finally
        {
            // The byte copy contains the complete body. Erase on every
            // rejection/completion path rather than leaving it to the GC.
            if(copy is not null)Array.Clear(copy,0,copy.Length);
            // This clears only the decoder's array, even on success, because Create stored the
            // rows in a new array.
            if(rows is not null)Array.Clear(rows,0,rows.Length);
            // The transient charge is always returned; only the set from Create keeps a charge on
            // the budget.
            transient.Dispose();
        }
    }
}
