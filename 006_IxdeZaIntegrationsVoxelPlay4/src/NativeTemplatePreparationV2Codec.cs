/*
 * Encodes a template preparation into one buffer and decodes it back. Encode asks each part's
 * codec for its body, writes a 16-byte header before them, and hashes the whole buffer. Decode
 * validates the header, splits the rest by the recorded lengths, decodes both parts and rebuilds
 * the preparation through Create.
 */
using System;
using System.IO;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Integrations.VoxelPlay4
{
 /// <summary>
 /// A preparation body: a small header, then the intent body and the read-set body, each with its
 /// length before it. Both parts keep their own codecs and checks.
 /// </summary>
 internal static class NativeTemplatePreparationV2Codec
 {
  const uint Magic=0x32504E57u;const ushort Schema=2;
  internal static NativeTemplateV2Encoding Encode(NativeTemplatePreparationV2 preparation,NativeStorageBudget budget)
  {if(preparation is null||budget is null)throw new ArgumentNullException();if(!preparation.IsBoundToBudget(budget))throw new ArgumentException("Preparation encoding requires its exact admitted budget.");
   // The reservation starts at 8192 bytes and grows by the buffer length while both encoded parts
   // are alive.
   NativeTemplateV2Encoding? intent=null,reads=null;var peak=budget.ReserveGrowing(8192);byte[]? bytes=null;
   try{intent=NativeTemplateIntentV2Codec.Encode(preparation.Intent,budget);reads=NativeTemplateReadSetV2Codec.Encode(preparation.ReadFacts,budget);
    // The header is 4 magic, 2 schema, 2 reserved zero, 4 intent length and 4 read-set length
    // bytes, 16 in total.
    int length=checked(16+intent.Length+reads.Length);peak.Add(length);bytes=new byte[length];
    using(var stream=new MemoryStream(bytes,true))using(var writer=new BinaryWriter(stream)){writer.Write(Magic);writer.Write(Schema);writer.Write((ushort)0);writer.Write(intent.Length);writer.Write(reads.Length);}
    intent.CopyTo(bytes,16);reads.CopyTo(bytes,16+intent.Length);
    // Removing 7680 leaves 512 of the initial 8192 plus the buffer length charged. The encoding
    // takes over this reservation, and the finally block disposes it only on failure.
    var digest=Hash256.Compute(bytes);peak.Remove(7680);var encoding=new NativeTemplateV2Encoding(bytes,digest,peak);bytes=null;peak=null;return encoding;}
   finally{if(bytes!=null)Array.Clear(bytes,0,bytes.Length);peak?.Dispose();reads?.Dispose();intent?.Dispose();}}
  internal static NativeTemplatePreparationV2 Decode(byte[] body,FrozenContentRegistry content,NativeStorageBudget budget)
  {if(body is null||content is null||budget is null)throw new ArgumentNullException();if(body.Length<16||body.Length>64*1024*1024)throw new InvalidDataException("Invalid V2 preparation body length.");
   int intentLength,readsLength;
   using(var stream=new MemoryStream(body,false))using(var reader=new BinaryReader(stream)){if(reader.ReadUInt32()!=Magic||reader.ReadUInt16()!=Schema||reader.ReadUInt16()!=0)throw new InvalidDataException("Unsupported V2 preparation domain, version or reserved bits.");intentLength=reader.ReadInt32();readsLength=reader.ReadInt32();}
   // The two lengths must be positive and fill the body exactly; a 116-byte body, for example,
   // needs lengths summing to 100. The long sum keeps two large lengths from overflowing.
   if(intentLength<=0||readsLength<=0||(long)intentLength+readsLength!=body.Length-16L)throw new InvalidDataException("V2 preparation part lengths do not cover the body.");
   byte[] intentBody=new byte[intentLength],readsBody=new byte[readsLength];NativeTemplateIntentV2? intent=null;NativeTemplateReadSetV2? reads=null;
   try{Buffer.BlockCopy(body,16,intentBody,0,intentLength);Buffer.BlockCopy(body,16+intentLength,readsBody,0,readsLength);
    intent=NativeTemplateIntentV2Codec.Decode(intentBody,budget);reads=NativeTemplateReadSetV2Codec.Decode(readsBody,content,budget);
    // Pairing errors from Create are reported as InvalidDataException, the same type as malformed
    // bytes.
    NativeTemplatePreparationV2 result;try{result=NativeTemplatePreparationV2.Create(intent,reads,budget);}catch(ArgumentException exception){throw new InvalidDataException("Invalid V2 preparation.",exception);}catch(InvalidOperationException exception){throw new InvalidDataException("Invalid V2 preparation.",exception);}
    intent=null;reads=null;return result;}
   finally{Array.Clear(intentBody,0,intentBody.Length);Array.Clear(readsBody,0,readsBody.Length);reads?.Dispose();intent?.Dispose();}}
 }
}
