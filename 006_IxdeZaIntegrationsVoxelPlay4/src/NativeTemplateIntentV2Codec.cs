/*
 * Serializes a template intent into a canonical byte body with a digest, and parses such bodies
 * back. Write lays out a fixed header, the sorted read chunks with their hashes, then each write's
 * address, optional key, yaw and colour. Encode runs Write twice, once to measure and once into an
 * exact buffer. Decode reverses the layout with strict checks, then rebuilds the intent through
 * Create so the same validation applies. Both directions charge memory to a NativeStorageBudget,
 * and the encoding keeps its share until disposed.
 */
using System;
using System.IO;
using System.Threading;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
namespace IxdeZa.Integrations.VoxelPlay4
{
 internal static class NativeTemplateIntentV2Codec
 {
  const uint Magic=0x32544E57u;static readonly System.Text.UTF8Encoding Utf8=new(false,true);
  /// <summary>
  /// The header is the magic, the schema version and a zero reserved field, eight bytes that Decode
  /// checks exactly.
  /// </summary>
  internal static void Write(NativeProcessCanonical.Writer writer,NativeTemplateIntentV2 intent)
  {writer.UInt32(Magic);writer.UInt16(NativeTemplateIntentV2.SchemaVersion);writer.UInt16(0);var reads=intent.ReadTargets;writer.Int32(reads.Count);for(int i=0;i<reads.Count;i++){writer.Coord(reads[i].Coordinate);writer.Hash(reads[i].PayloadHash);}
   var writes=intent.Writes;writer.Int32(writes.Count);for(int i=0;i<writes.Count;i++){var write=writes[i];writer.Coord(write.Address.Chunk);writer.Int32(write.Address.LocalIndex);writer.Bool(write.ContentKey.IsValid);if(write.ContentKey.IsValid)writer.String(write.ContentKey.Value);writer.Byte(write.YawQuarterTurns);writer.UInt32(write.Rgba);}}
  internal static NativeTemplateV2Encoding Encode(NativeTemplateIntentV2 intent,NativeStorageBudget budget)
  {if(intent is null||budget is null)throw new ArgumentNullException();if(!intent.IsBoundToBudget(budget))throw new ArgumentException("Intent encoding requires its exact admitted budget.");
   // The reservation starts at 8 KiB, grows by the body size, then drops 7680, leaving count plus
   // 512 bytes held; a 1000-byte body keeps 1512. The bytes and reservation pass to the encoding,
   // and the locals are nulled so the finally does not release them.
   var extra=budget.ReserveGrowing(8L*1024L);byte[]? bytes=null;
   try{int count=NativeProcessCanonical.Measure(writer=>Write(writer,intent));extra.Add(count);bytes=NativeProcessCanonical.BuildExact(count,writer=>Write(writer,intent));var digest=Hash256.Compute(bytes);extra.Remove(7680);var encoding=new NativeTemplateV2Encoding(bytes,digest,extra);bytes=null;extra=null;return encoding;}
   finally{if(bytes!=null)Array.Clear(bytes,0,bytes.Length);extra?.Dispose();}
  }
  /// <summary>
  /// minimumBytes is the smallest encoded size of one entry, so a count larger than the remaining
  /// bytes allow is rejected before any array is allocated.
  /// </summary>
  static int Count(BinaryReader reader,int maximum,int minimumBytes){int count=reader.ReadInt32();if(count<=0||count>maximum||count>(reader.BaseStream.Length-reader.BaseStream.Position)/minimumBytes)throw new InvalidDataException("V2 count exceeds bounds or remaining bytes.");return count;}
  static ChunkCoord Coord(BinaryReader reader)=>new(reader.ReadInt32(),reader.ReadInt32(),reader.ReadInt32());
  internal static NativeTemplateIntentV2 Decode(byte[] body,NativeStorageBudget budget)
  {if(body is null||budget is null)throw new ArgumentNullException();if(body.Length<16||body.Length>64*1024*1024)throw new InvalidDataException("Invalid V2 body length.");
   var metadata=budget.ReserveGrowing(8L*1024L+body.Length);byte[]? owned=null;NativeChunkHash[]? reads=null;NativeTemplateWriteV2[]? writes=null;
   // Parsing runs on a private clone that is cleared afterwards, so changes to the caller's array
   // cannot affect the result.
   try{owned=(byte[])body.Clone();using var buffer=new MemoryStream(owned,false);using var reader=new BinaryReader(buffer,Utf8,true);
    if(reader.ReadUInt32()!=Magic||reader.ReadUInt16()!=NativeTemplateIntentV2.SchemaVersion||reader.ReadUInt16()!=0)throw new InvalidDataException("Unsupported V2 domain, version or reserved bits.");
    // Each read takes at least 44 bytes: three Int32 coordinates and a 32-byte hash.
    int readCount=Count(reader,NativeTemplateIntentV2.MaximumReadChunks,44);metadata.Add(checked(readCount*128L));reads=new NativeChunkHash[readCount];
    // Requiring strictly increasing coordinates accepts only the order Create produces, so each
    // intent has exactly one valid body.
    for(int i=0;i<readCount;i++){var coord=Coord(reader);if(i>0&&reads[i-1].Coordinate.CompareTo(coord)>=0)throw new InvalidDataException("V2 read targets must be strictly ordered.");var hash=reader.ReadBytes(32);if(hash.Length!=32)throw new InvalidDataException("Truncated V2 hash.");reads[i]=new NativeChunkHash(coord,Hash256.FromBytes(hash));}
    // Each write takes at least 22 bytes: coordinate 12, local index 4, presence flag 1, yaw 1,
    // colour 4.
    int writeCount=Count(reader,NativeTemplateIntentV2.MaximumWrites,22);metadata.Add(checked(writeCount*256L));writes=new NativeTemplateWriteV2[writeCount];
    // The key length must fit in what remains after the five bytes of yaw and colour that follow
    // it. A key must parse and read back identically, so only one spelling of each key is
    // accepted. Invalid UTF-8 throws from the strict encoding and is reported as an invalid value.
    for(int i=0;i<writeCount;i++){var address=new VoxelAddress(Coord(reader),reader.ReadInt32());if(i>0&&NativeApplyWritesBody.CompareAddresses(writes[i-1].Address,address)>=0)throw new InvalidDataException("V2 writes must be strictly ordered.");byte present=reader.ReadByte();if(present>1)throw new InvalidDataException("V2 boolean must be zero or one.");ContentKey key=default;if(present==1){int length=reader.ReadInt32();if(length<=0||length>512||length>buffer.Length-buffer.Position-5L)throw new InvalidDataException("Invalid V2 key length.");metadata.Add(checked(64L+length*4L));byte[] bytes=reader.ReadBytes(length);if(bytes.Length!=length)throw new InvalidDataException("Truncated V2 key.");string text=Utf8.GetString(bytes);if(!ContentKey.TryParse(text,out key)||!string.Equals(key.Value,text,StringComparison.Ordinal))throw new InvalidDataException("Invalid or noncanonical V2 key.");NativeProcessCanonical.ValidateKey(text,nameof(body));}
     writes[i]=new NativeTemplateWriteV2(address,key,reader.ReadByte(),reader.ReadUInt32());}
    // Trailing bytes are rejected. Create then reserves its own metadata, while this method's
    // reservation is released in the finally.
    if(buffer.Position!=buffer.Length)throw new InvalidDataException("Trailing V2 bytes.");return NativeTemplateIntentV2.Create(reads,writes,budget);}
   catch(EndOfStreamException exception){throw new InvalidDataException("Truncated V2 body.",exception);}catch(ArgumentException exception){throw new InvalidDataException("Invalid V2 value.",exception);}catch(FormatException exception){throw new InvalidDataException("Invalid V2 key.",exception);}
   finally{if(owned!=null)Array.Clear(owned,0,owned.Length);if(reads!=null)Array.Clear(reads,0,reads.Length);if(writes!=null)Array.Clear(writes,0,writes.Length);metadata.Dispose();}
  }
 }
 /// <summary>
 /// Owns the canonical bytes, their digest and the remaining reservation. Only the creating thread
 /// may use it, and access ends at Dispose.
 /// </summary>
 internal sealed class NativeTemplateV2Encoding:IDisposable
 {byte[]? _bytes;readonly Hash256 _digest;NativeStorageBudget.GrowingReservation? _storage;readonly int _thread=System.Threading.Thread.CurrentThread.ManagedThreadId;
  internal NativeTemplateV2Encoding(byte[] bytes,Hash256 digest,NativeStorageBudget.GrowingReservation storage){_bytes=bytes;_digest=digest;_storage=storage;}void RequireLive(){if(Thread.CurrentThread.ManagedThreadId!=_thread)throw new InvalidOperationException("V2 encoding belongs to its root thread.");if(_bytes is null)throw new ObjectDisposedException(nameof(NativeTemplateV2Encoding));}
  public int Length{get{RequireLive();return _bytes!.Length;}}public Hash256 Digest{get{RequireLive();return _digest;}}
  /// <summary>
  /// Comparing offset against destination.Length minus the body length keeps the copy inside
  /// destination without integer overflow.
  /// </summary>
  public void CopyTo(byte[] destination,int offset){RequireLive();if(destination is null)throw new ArgumentNullException(nameof(destination));if(offset<0||offset>destination.Length-_bytes!.Length)throw new ArgumentException("V2 destination is too small.");Buffer.BlockCopy(_bytes!,0,destination,offset,_bytes!.Length);}
  /// <summary>
  /// Clears the bytes before releasing the reservation; repeated calls return early.
  /// </summary>
  public void Dispose(){if(Thread.CurrentThread.ManagedThreadId!=_thread)throw new InvalidOperationException("V2 encoding disposal belongs to its root thread.");if(_bytes is null)return;Array.Clear(_bytes,0,_bytes.Length);_bytes=null;var storage=_storage;_storage=null;storage!.Dispose();}
 }
}
