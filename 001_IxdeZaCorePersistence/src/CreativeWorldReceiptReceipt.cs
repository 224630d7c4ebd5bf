/*
 * Stores a player's creative-mode receipt stream as a checksummed binary bundle and rebuilds it,
 * keeping inventory and block receipts in one ordered list. The codec sizes every row first. It
 * then writes a little-endian header, the rows, and a trailing 32-byte Hash256 of the body. On
 * decode it checks size, magic, schema and checksum before parsing, and passes schema-1 input to
 * the older inventory-only codec to be rewrapped. CreativeWorldReceipt holds one receipt with
 * exactly one kind of result, checked on construction. CreativeWorldReceiptBundle requires the
 * receipts to be the contiguous suffix ending at the committed high-water, and every bundle,
 * whether built by callers or by Decode, passes through its constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Persistence;

namespace IxdeZa.Core.Persistence {
    /// <summary>
    /// The layout is fixed-width and little-endian, as BinaryWriter writes it. Each length constant
    /// below is the sum of the field sizes actually written, so changing a field means changing
    /// these constants in step.
    /// </summary>
    public static class CreativeWorldReceiptCodec {
        public const ushort CurrentSchemaVersion = 2;
        /// <summary>
        /// 145 is the 113-byte header plus the 32-byte checksum with zero rows. 84881 is 145 plus
        /// 256 rows of the largest size, 331 bytes each (145 + 256 × 331).
        /// </summary>
        public const int EmptyEncodedLength = 145; public const int MaximumEncodedLength = 84881;
        /// <summary>
        /// The header is 4 magic + 2 schema + 64 owner + 8 lineage + 8 generation + 16 stream ID +
        /// 1 state + 8 high-water + 2 count = 113 bytes.
        /// </summary>
        private const uint BundleMagic = 0x43524E57; private const int HeaderLength = 113; private const int ChecksumLength = 32;
        private const int HashLength = 32; private const int GuidLength = 16;
        /// <summary>
        /// A row starts with 8 sequence + 2 operation + 32 payload hash + 8 resulting generation +
        /// 1 kind + 2 payload length = 53 bytes. An inventory payload is 4 revision + 4 slot + 2
        /// quantity = 10 bytes.
        /// </summary>
        private const int CommonRowLength = 53; private const int InventoryPayloadLength = 10;
        /// <summary>
        /// A block payload is 16 address bytes + 4 chunk revision + 2 key length, then up to 256
        /// key bytes. Rows therefore run from 53 + 10 = 63 to 53 + 22 + 256 = 331 bytes.
        /// </summary>
        private const int BlockFixedPayloadLength = 22; private const int MinimumRowLength = 63; private const int MaximumRowLength = 331;
        /// <summary>
        /// This is the only stream state byte written, and Decode rejects any other value.
        /// </summary>
        private const byte ActiveStreamState = 1;
        /// <summary>
        /// The first pass validates each receipt and sums exact row sizes. It encodes place-block
        /// keys once into block so the second pass reuses them; break-block rows carry an empty
        /// key. Example: one inventory row and one place row with a 5-byte key give 113 + 63 + (53
        /// + 27) = 256 body bytes and 288 in total. The writer then emits the header and rows, and
        /// the stream length must equal the precomputed body length before the body's hash is
        /// appended.
        /// </summary>
        public static byte[] Encode(CreativeWorldReceiptBundle bundle) { if (bundle==null) throw new ArgumentNullException("bundle"); int count=bundle.Receipts.Count; if(count>CreativeWorldReceiptBundle.MaximumRetainedReceipts) throw Failure(CreativeOperationReceiptError.SizeLimitExceeded,"The receipt count exceeds 256."); var block=new byte[count][]; int length=HeaderLength; for(int i=0;i<count;i++){var r=bundle.Receipts[i]; if(r==null) throw Failure(CreativeOperationReceiptError.InvalidData,"A receipt bundle cannot contain null receipts."); int payload; switch(r.ResultKind){case CreativeReceiptResultKind.Inventory: if(!CreativeInventoryMutation.IsSupported(r.Operation)) throw Failure(CreativeOperationReceiptError.UnsupportedOperation,"An inventory receipt contains an unsupported operation."); payload=InventoryPayloadLength; break; case CreativeReceiptResultKind.Block: if(!CreativeBlockMutation.IsSupported(r.Operation)) throw Failure(CreativeOperationReceiptError.UnsupportedOperation,"A block receipt contains an unsupported operation."); block[i]=r.Operation==CreativeOperation.PlaceBlock?EncodeContentKey(r.BlockResult.ResultingVoxelKey):Array.Empty<byte>(); payload=checked(BlockFixedPayloadLength+block[i].Length); break; default: throw Failure(CreativeOperationReceiptError.InvalidData,"A receipt contains an invalid result tag.");} length=checked(length+CommonRowLength+payload);} int total=checked(length+ChecksumLength); if(total<EmptyEncodedLength||total>MaximumEncodedLength) throw Failure(CreativeOperationReceiptError.SizeLimitExceeded,"A mixed receipt bundle must contain 145 through 84881 bytes."); using(var stream=new System.IO.MemoryStream(length)){using(var writer=new System.IO.BinaryWriter(stream,Encoding.UTF8,true)){writer.Write(BundleMagic); writer.Write(CurrentSchemaVersion); WriteOwner(writer,bundle.Owner); writer.Write(bundle.DurableLineage); writer.Write(bundle.Generation); writer.Write(bundle.StreamId.Value.ToByteArray()); writer.Write(ActiveStreamState); writer.Write(bundle.CommittedHighWater); writer.Write(checked((ushort)count)); for(int i=0;i<count;i++) WriteReceipt(writer,bundle.Receipts[i],block[i]); writer.Flush(); if(stream.Length!=length) throw Failure(CreativeOperationReceiptError.InvalidData,"The mixed receipt bundle body length is invalid."); var body=stream.ToArray(); var checksum=Hash256.Compute(body).ToByteArray(); var encoded=new byte[total]; Buffer.BlockCopy(body,0,encoded,0,length); Buffer.BlockCopy(checksum,0,encoded,length,ChecksumLength); return encoded;}}}
        /// <summary>
        /// Size and magic are checked on the raw array first. The schema field at offset 4 picks
        /// the path: schema 1 is capped at 15505 bytes and handed whole to the legacy decoder. For
        /// schema 2 the input is cloned, so the checksum check and the parse see the same bytes
        /// even if the caller changes its array. The last 32 bytes must equal the Hash256 of
        /// everything before them.
        /// </summary>
        public static CreativeWorldReceiptBundle Decode(byte[] encoded) { if(encoded==null) throw new ArgumentNullException("encoded"); if(encoded.Length<EmptyEncodedLength||encoded.Length>MaximumEncodedLength) throw Failure(CreativeOperationReceiptError.SizeLimitExceeded,"A receipt bundle must contain 145 through 84881 bytes."); if(ReadUInt32(encoded,0)!=BundleMagic) throw Failure(CreativeOperationReceiptError.InvalidData,"The receipt bundle magic is invalid."); ushort schema=ReadUInt16(encoded,4); if(schema==1){ if(encoded.Length>15505) throw Failure(CreativeOperationReceiptError.SizeLimitExceeded,"A schema-1 receipt bundle cannot exceed 15505 bytes."); return ConvertLegacy(CreativeOperationReceiptCodec.DecodeBundle(encoded)); } if(schema!=CurrentSchemaVersion) throw Failure(CreativeOperationReceiptError.UnsupportedSchema,$"Receipt schema {schema} is unsupported."); var bytes=(byte[])encoded.Clone(); int bodyLength=bytes.Length-ChecksumLength; var expected=ComputeHash(bytes,0,bodyLength); if(!FixedTimeEquals(bytes,bodyLength,expected)) throw Failure(CreativeOperationReceiptError.ChecksumMismatch,"The receipt bundle checksum does not match.");
            // The stream covers only the body, so reads never reach the checksum. After the
            // header, the count bounds the total length: for count 2 the array must hold 145 + 2 ×
            // 63 = 271 through 145 + 2 × 331 = 807 bytes. Rows must consume the body exactly, and
            // then the bundle constructor applies its ordering rules. Receipt exceptions pass
            // through unchanged; stream, argument and overflow errors, including the
            // constructor's, become InvalidData with the cause kept as the inner exception.
            try { using(var stream=new System.IO.MemoryStream(bytes,0,bodyLength,false,true)){using(var reader=new System.IO.BinaryReader(stream,Encoding.UTF8,true)){ if(reader.ReadUInt32()!=BundleMagic) throw Failure(CreativeOperationReceiptError.InvalidData,"The receipt bundle magic is invalid."); if(reader.ReadUInt16()!=CurrentSchemaVersion) throw Failure(CreativeOperationReceiptError.UnsupportedSchema,"The receipt bundle schema changed while decoding."); var owner=ReadOwner(reader); ulong lineage=reader.ReadUInt64(), generation=reader.ReadUInt64(); var streamId=new OperationStreamId(ReadGuid(reader)); if(reader.ReadByte()!=ActiveStreamState) throw Failure(CreativeOperationReceiptError.InvalidData,"Only active operation stream state 1 is supported."); ulong high=reader.ReadUInt64(); int count=reader.ReadUInt16(); if(count>CreativeWorldReceiptBundle.MaximumRetainedReceipts) throw Failure(CreativeOperationReceiptError.SizeLimitExceeded,"The receipt count exceeds 256."); int minimum=checked(EmptyEncodedLength+MinimumRowLength*count), maximum=checked(EmptyEncodedLength+MaximumRowLength*count); if(bytes.Length<minimum||bytes.Length>maximum) throw Failure(CreativeOperationReceiptError.InvalidData,"The receipt count cannot match the encoded bundle length."); var decoded=new List<CreativeWorldReceipt>(count); for(int i=0;i<count;i++) decoded.Add(ReadReceipt(reader,bodyLength)); if(stream.Position!=bodyLength) throw Failure(CreativeOperationReceiptError.InvalidData,"The receipt bundle contains trailing bytes."); return CreativeWorldReceiptBundle.FromDecoded(owner,lineage,generation,streamId,high,decoded,CurrentSchemaVersion);}} }
            catch(CreativeOperationReceiptException) { throw; } catch(Exception exception) when(exception is System.IO.EndOfStreamException||exception is System.IO.IOException||exception is ArgumentException||exception is OverflowException) { throw Failure(CreativeOperationReceiptError.InvalidData,"The mixed receipt bundle could not be decoded.",exception); } }
        /// <summary>
        /// Each legacy receipt becomes an inventory receipt. Passing source schema 1 makes the
        /// bundle constructor refuse any other kind.
        /// </summary>
        private static CreativeWorldReceiptBundle ConvertLegacy(CreativeOperationReceiptBundle legacy) { var converted=new List<CreativeWorldReceipt>(legacy.Receipts.Count); for(int i=0;i<legacy.Receipts.Count;i++) converted.Add(CreativeWorldReceipt.FromInventory(legacy.Receipts[i])); return CreativeWorldReceiptBundle.FromDecoded(legacy.Owner,legacy.DurableLineage,legacy.Generation,legacy.StreamId,legacy.CommittedHighWater,converted,1); }
        /// <summary>
        /// Writes the 53-byte common part, then the payload length field and the payload. blockKey
        /// holds the bytes sized during Encode, empty for a break, so the length field always
        /// equals what follows it.
        /// </summary>
        private static void WriteReceipt(System.IO.BinaryWriter writer, CreativeWorldReceipt receipt, byte[] blockKey) { writer.Write(receipt.Sequence); writer.Write((ushort)receipt.Operation); writer.Write(receipt.PayloadHash.ToByteArray()); writer.Write(receipt.ResultingGeneration); writer.Write((byte)receipt.ResultKind); if(receipt.ResultKind==CreativeReceiptResultKind.Inventory){writer.Write((ushort)InventoryPayloadLength); var r=receipt.InventoryResult; writer.Write(r.InventoryRevision); writer.Write(r.Slot); writer.Write(r.Quantity);} else { var r=receipt.BlockResult; writer.Write(checked((ushort)(BlockFixedPayloadLength+blockKey.Length))); WriteAddress(writer,r.Address); writer.Write(r.ResultingChunkRevision); writer.Write(checked((ushort)blockKey.Length)); writer.Write(blockKey); } }
        /// <summary>
        /// Checks that 53 bytes remain, reads the common fields, and requires the operation to be
        /// known to one of the mutation types and to agree with the kind tag. Inventory payloads
        /// must be exactly 10 bytes. A block length must be 22 through 278, and at least 25 for a
        /// place, since its key needs 3 or more bytes. The key length field must make the payload
        /// exactly 22 plus key length. A break must carry a zero-length key and gets the default
        /// key; a place parses its key.
        /// </summary>
        private static CreativeWorldReceipt ReadReceipt(System.IO.BinaryReader reader,int bodyLength) { EnsureRemaining(reader.BaseStream,bodyLength,CommonRowLength); ulong sequence=reader.ReadUInt64(); var operation=(CreativeOperation)reader.ReadUInt16(); var payload=ReadHash(reader); ulong resulting=reader.ReadUInt64(); var kind=(CreativeReceiptResultKind)reader.ReadByte(); int length=reader.ReadUInt16(); if(!CreativeInventoryMutation.IsSupported(operation)&&!CreativeBlockMutation.IsSupported(operation)) throw Failure(CreativeOperationReceiptError.UnsupportedOperation,"A receipt contains an unsupported Creative operation."); switch(kind){case CreativeReceiptResultKind.Inventory: if(!CreativeInventoryMutation.IsSupported(operation)) throw Failure(CreativeOperationReceiptError.UnsupportedOperation,"An inventory result tag requires operation 1, 2, or 3."); if(length!=InventoryPayloadLength) throw Failure(CreativeOperationReceiptError.InvalidData,"An inventory result payload must contain exactly 10 bytes."); EnsureRemaining(reader.BaseStream,bodyLength,length); var inventory=new CreativeInventoryReceiptResult(reader.ReadUInt32(),reader.ReadInt32(),reader.ReadUInt16()); return CreativeWorldReceipt.FromInventory(new CreativeOperationReceipt(sequence,operation,payload,resulting,inventory)); case CreativeReceiptResultKind.Block: if(!CreativeBlockMutation.IsSupported(operation)) throw Failure(CreativeOperationReceiptError.UnsupportedOperation,"A block result tag requires operation 4 or 5."); int minimum=operation==CreativeOperation.PlaceBlock?BlockFixedPayloadLength+3:BlockFixedPayloadLength; if(length<minimum||length>BlockFixedPayloadLength+256) throw Failure(length>BlockFixedPayloadLength+256?CreativeOperationReceiptError.SizeLimitExceeded:CreativeOperationReceiptError.InvalidData,"The block result payload length is invalid."); EnsureRemaining(reader.BaseStream,bodyLength,length); var address=ReadAddress(reader); uint revision=reader.ReadUInt32(); int keyLength=reader.ReadUInt16(); if(keyLength>256) throw Failure(CreativeOperationReceiptError.SizeLimitExceeded,"A voxel content key cannot exceed 256 ASCII bytes."); if(length!=BlockFixedPayloadLength+keyLength) throw Failure(CreativeOperationReceiptError.InvalidData,"The voxel key length does not match the exact block result payload."); ContentKey key; if(operation==CreativeOperation.BreakBlock){ if(keyLength!=0) throw Failure(CreativeOperationReceiptError.InvalidData,"A break result must contain a zero-length voxel key."); key=default(ContentKey); } else { if(keyLength<3) throw Failure(CreativeOperationReceiptError.InvalidData,"A place result requires a valid voxel content key."); key=ReadContentKey(reader,keyLength);} return CreativeWorldReceipt.FromBlock(sequence,new CreativeBlockMutationResult(operation,payload,resulting,address,revision,key)); default: throw Failure(CreativeOperationReceiptError.InvalidData,"A receipt contains an invalid result tag."); } }
        /// <summary>
        /// The end is measured from the body length, not the stream length. A negative required
        /// size also counts as truncated.
        /// </summary>
        private static void EnsureRemaining(System.IO.Stream stream,int bodyLength,int required) { if(required<0||bodyLength-stream.Position<required) throw Failure(CreativeOperationReceiptError.InvalidData,"The receipt row is truncated."); }
        /// <summary>
        /// Turns a valid key into one byte per character. It accepts 1 through 256 characters, each
        /// 127 or below, so the byte count equals the character count written into the row's key
        /// length field.
        /// </summary>
        private static byte[] EncodeContentKey(ContentKey key) { if(!key.IsValid) throw Failure(CreativeOperationReceiptError.InvalidData,"A stable voxel content key is required."); string value=key.Value; if(value.Length==0||value.Length>256) throw Failure(CreativeOperationReceiptError.SizeLimitExceeded,"A voxel content key must contain 1 through 256 ASCII bytes."); var bytes=new byte[value.Length]; for(int i=0;i<value.Length;i++){ char c=value[i]; if(c>127) throw Failure(CreativeOperationReceiptError.InvalidData,"A canonical voxel content key must contain ASCII only."); bytes[i]=(byte)c;} return bytes; }
        /// <summary>
        /// Bytes above 127 are rejected before decoding, because Encoding.ASCII would replace them
        /// with '?' instead of failing. The string must then parse as a ContentKey. A short read
        /// raises EndOfStreamException, which Decode reports as InvalidData.
        /// </summary>
        private static ContentKey ReadContentKey(System.IO.BinaryReader reader,int keyLength) { var bytes=reader.ReadBytes(keyLength); if(bytes.Length!=keyLength) throw new System.IO.EndOfStreamException(); ContentKey key=default(ContentKey); for(int i=0;i<bytes.Length;i++) if(bytes[i]>127) throw Failure(CreativeOperationReceiptError.InvalidData,"A canonical voxel content key must contain ASCII only."); if(!ContentKey.TryParse(Encoding.ASCII.GetString(bytes),out key)) throw Failure(CreativeOperationReceiptError.InvalidData,"The canonical voxel content key is invalid."); return key; }
        /// <summary>
        /// Writes the 64 owner bytes: three 16-byte GUIDs, the 8-byte actor ID and the 8-byte
        /// creation revision, in the order ReadOwner reads them.
        /// </summary>
        private static void WriteOwner(System.IO.BinaryWriter writer,ActorReservationReference owner) { writer.Write(owner.WorldId.Value.ToByteArray()); writer.Write(owner.PlayerId.Value.ToByteArray()); writer.Write(owner.ActorId.Value); writer.Write(owner.ReservationId.Value.ToByteArray()); writer.Write(owner.CreationRevision); }
        /// <summary>
        /// C# evaluates arguments left to right, so the reads follow the field order WriteOwner
        /// uses.
        /// </summary>
        private static ActorReservationReference ReadOwner(System.IO.BinaryReader reader) { return new ActorReservationReference(new WorldId(ReadGuid(reader)),new PlayerId(ReadGuid(reader)),new EntityId(reader.ReadUInt64()),new ReservationId(ReadGuid(reader)),reader.ReadUInt64()); }
        /// <summary>
        /// The bytes use the Guid.ToByteArray layout that the writer side produces for every ID.
        /// </summary>
        private static Guid ReadGuid(System.IO.BinaryReader reader) { var bytes=reader.ReadBytes(GuidLength); if(bytes.Length!=GuidLength) throw new System.IO.EndOfStreamException(); return new Guid(bytes); }
        /// <summary>
        /// A short read throws EndOfStreamException, so truncation is reported by Decode as
        /// InvalidData.
        /// </summary>
        private static Hash256 ReadHash(System.IO.BinaryReader reader) { var bytes=reader.ReadBytes(HashLength); if(bytes.Length!=HashLength) throw new System.IO.EndOfStreamException(); return Hash256.FromBytes(bytes); }
        /// <summary>
        /// Writes 16 bytes, chunk X, Y, Z and then the local index, which ReadAddress reads back as
        /// four Int32 values in the same order.
        /// </summary>
        private static void WriteAddress(System.IO.BinaryWriter writer,VoxelAddress address) { writer.Write(address.Chunk.X); writer.Write(address.Chunk.Y); writer.Write(address.Chunk.Z); writer.Write(address.LocalIndex); }
        private static VoxelAddress ReadAddress(System.IO.BinaryReader reader) { return new VoxelAddress(new ChunkCoord(reader.ReadInt32(),reader.ReadInt32(),reader.ReadInt32()),reader.ReadInt32()); }
        /// <summary>
        /// These read little-endian, like BinaryWriter, so Decode can inspect header fields on the
        /// raw array before the checksum is verified.
        /// </summary>
        private static ushort ReadUInt16(byte[] bytes,int offset) => (ushort)(bytes[offset]|bytes[offset+1]<<8);
        private static uint ReadUInt32(byte[] bytes,int offset) => bytes[offset]|(uint)bytes[offset+1]<<8|(uint)bytes[offset+2]<<16|(uint)bytes[offset+3]<<24;
        /// <summary>
        /// Copies the range into its own array first, because Hash256.Compute is given a whole
        /// array here.
        /// </summary>
        private static byte[] ComputeHash(byte[] bytes,int offset,int count) { var body=new byte[count]; Buffer.BlockCopy(bytes,offset,body,0,count); return Hash256.Compute(body).ToByteArray(); }
        /// <summary>
        /// ORs the XOR of every byte pair into one value, so all 32 bytes are examined wherever the
        /// first difference lies. The caller ensures encoded holds 32 bytes past offset.
        /// </summary>
        private static bool FixedTimeEquals(byte[] encoded,int offset,byte[] expected) { int difference=0; for(int i=0;i<expected.Length;i++) difference|=encoded[offset+i]^expected[i]; return difference==0; }
        /// <summary>
        /// Every format failure is raised as CreativeOperationReceiptException, which Decode
        /// rethrows without wrapping.
        /// </summary>
        private static CreativeOperationReceiptException Failure(CreativeOperationReceiptError error,string message,Exception innerException=null) { return new CreativeOperationReceiptException(error,message,innerException); }
    }
    /// <summary>
    /// One retained receipt holding either an inventory result or a block result, chosen by
    /// ResultKind. The unused field stays default or null.
    /// </summary>
    public sealed class CreativeWorldReceipt : IEquatable<CreativeWorldReceipt> {
        private readonly CreativeInventoryReceiptResult _inventoryResult;
        private readonly CreativeBlockMutationResult _blockResult;
        /// <summary>
        /// Every receipt needs a non-zero sequence and payload hash, and a resulting generation of
        /// at least 2 that is above the sequence; for example, sequence 5 needs generation 6 or
        /// more. A block result must repeat the receipt's operation, hash and generation, which
        /// lets the codec write those once in the common row part.
        /// </summary>
        private CreativeWorldReceipt(ulong sequence,CreativeOperation operation,Hash256 payloadHash,ulong resultingGeneration,CreativeReceiptResultKind resultKind,CreativeInventoryReceiptResult inventoryResult,CreativeBlockMutationResult blockResult) { if(sequence==0UL) throw new ArgumentOutOfRangeException(nameof(sequence)); if(payloadHash.IsZero) throw new ArgumentException("A non-zero canonical payload hash is required.",nameof(payloadHash)); if(resultingGeneration<2UL||sequence>=resultingGeneration) throw new ArgumentOutOfRangeException(nameof(resultingGeneration)); switch(resultKind){ case CreativeReceiptResultKind.Inventory: ValidateInventory(operation,inventoryResult); if(blockResult!=null) throw new ArgumentException("An inventory receipt cannot contain a block result.",nameof(blockResult)); break; case CreativeReceiptResultKind.Block: if(!CreativeBlockMutation.IsSupported(operation)) throw new ArgumentOutOfRangeException(nameof(operation)); if(blockResult==null) throw new ArgumentNullException(nameof(blockResult)); if(blockResult.Operation!=operation||blockResult.PayloadHash!=payloadHash||blockResult.ResultingGeneration!=resultingGeneration) throw new ArgumentException("The block result must match the receipt operation, payload hash, and generation.",nameof(blockResult)); break; default: throw new ArgumentOutOfRangeException(nameof(resultKind)); } Sequence=sequence; Operation=operation; PayloadHash=payloadHash; ResultingGeneration=resultingGeneration; ResultKind=resultKind; _inventoryResult=inventoryResult; _blockResult=blockResult; }
        public ulong Sequence { get; } public CreativeOperation Operation { get; } public Hash256 PayloadHash { get; } public ulong ResultingGeneration { get; } public CreativeReceiptResultKind ResultKind { get; }
        /// <summary>
        /// Reading the result of the wrong kind throws instead of returning the default value.
        /// </summary>
        public CreativeInventoryReceiptResult InventoryResult { get { if(ResultKind!=CreativeReceiptResultKind.Inventory) throw new InvalidOperationException("This receipt contains a block result."); return _inventoryResult; } }
        public CreativeBlockMutationResult BlockResult { get { if(ResultKind!=CreativeReceiptResultKind.Block) throw new InvalidOperationException("This receipt contains an inventory result."); return _blockResult; } }
        /// <summary>
        /// The constructor revalidates the inventory receipt's fields and result under this type's
        /// rules.
        /// </summary>
        public static CreativeWorldReceipt FromInventory(CreativeOperationReceipt receipt) { return new CreativeWorldReceipt(receipt.Sequence,receipt.Operation,receipt.PayloadHash,receipt.ResultingGeneration,CreativeReceiptResultKind.Inventory,receipt.Result,null); }
        /// <summary>
        /// Operation, hash and generation are taken from the result itself, so they always match
        /// it.
        /// </summary>
        public static CreativeWorldReceipt FromBlock(ulong sequence,CreativeBlockMutationResult result) { if(result==null) throw new ArgumentNullException(nameof(result)); return new CreativeWorldReceipt(sequence,result.Operation,result.PayloadHash,result.ResultingGeneration,CreativeReceiptResultKind.Block,default(CreativeInventoryReceiptResult),result); }
        /// <summary>
        /// Compares the shared fields, then only the result of the stored kind. Block results are
        /// compared field by field, not by reference.
        /// </summary>
        public bool Equals(CreativeWorldReceipt other) { if(other==null||Sequence!=other.Sequence||Operation!=other.Operation||PayloadHash!=other.PayloadHash||ResultingGeneration!=other.ResultingGeneration||ResultKind!=other.ResultKind) return false; return ResultKind==CreativeReceiptResultKind.Inventory?_inventoryResult==other._inventoryResult:BlockResultsEqual(_blockResult,other._blockResult); }
        public override bool Equals(object obj) { return Equals(obj as CreativeWorldReceipt); }
        /// <summary>
        /// Mixes the fields with multiplier 397. For block receipts only the address, chunk
        /// revision and key are added, because operation, hash and generation are already included
        /// and equal the block result's.
        /// </summary>
        public override int GetHashCode() { int hash=Sequence.GetHashCode(); hash=hash*397^(int)Operation; hash=hash*397^PayloadHash.GetHashCode(); hash=hash*397^ResultingGeneration.GetHashCode(); hash=hash*397^(byte)ResultKind; if(ResultKind==CreativeReceiptResultKind.Inventory) return hash*397^_inventoryResult.GetHashCode(); hash=hash*397^_blockResult.Address.GetHashCode(); hash=hash*397^_blockResult.ResultingChunkRevision.GetHashCode(); return hash*397^_blockResult.ResultingVoxelKey.GetHashCode(); }
        /// <summary>
        /// Casting to object avoids calling this operator recursively; two nulls are equal.
        /// </summary>
        public static bool operator==(CreativeWorldReceipt left,CreativeWorldReceipt right) { if((object)left!=null) return left.Equals(right); return (object)right==null; }
        public static bool operator!=(CreativeWorldReceipt left,CreativeWorldReceipt right) { return !(left==right); }
        /// <summary>
        /// A give needs slot -1 and a non-zero quantity, a remove needs slot 0 through 1023, and a
        /// clear needs slot -1 and quantity 0. Every result needs a non-zero inventory revision,
        /// and other operations are refused.
        /// </summary>
        private static void ValidateInventory(CreativeOperation operation,CreativeInventoryReceiptResult result) { if(result.InventoryRevision==0U) throw new ArgumentException("A committed inventory result requires a non-zero revision.",nameof(result)); switch(operation){ case CreativeOperation.GiveItem: if(result.Slot!=-1||result.Quantity==0) throw new ArgumentException("A grant result requires slot -1 and a positive accepted quantity.",nameof(result)); break; case CreativeOperation.RemoveItem: if(result.Slot<0||result.Slot>1023) throw new ArgumentException("A remove result requires an offline inventory slot from 0 through 1023.",nameof(result)); break; case CreativeOperation.ClearInventory: if(result.Slot!=-1||result.Quantity!=0) throw new ArgumentException("A clear result requires slot -1 and quantity zero.",nameof(result)); break; default: throw new ArgumentOutOfRangeException(nameof(operation)); } }
        /// <summary>
        /// Null on either side gives false. The factories never build a block receipt with a null
        /// result.
        /// </summary>
        private static bool BlockResultsEqual(CreativeBlockMutationResult left,CreativeBlockMutationResult right) { return left!=null&&right!=null&&left.Operation==right.Operation&&left.PayloadHash==right.PayloadHash&&left.ResultingGeneration==right.ResultingGeneration&&left.Address==right.Address&&left.ResultingChunkRevision==right.ResultingChunkRevision&&left.ResultingVoxelKey==right.ResultingVoxelKey; }
    }
    /// <summary>
    /// A snapshot of one owner's operation stream: identity, lineage, generation, the committed
    /// high-water and at most the last 256 receipts.
    /// </summary>
    public sealed class CreativeWorldReceiptBundle {
        public const int MaximumRetainedReceipts = 256;
        /// <summary>
        /// Receipts are copied into an array and exposed only through a read-only wrapper, so a
        /// built bundle cannot change.
        /// </summary>
        private readonly CreativeWorldReceipt[] _receipts; private readonly ReadOnlyCollection<CreativeWorldReceipt> _readOnlyReceipts;
        /// <summary>
        /// Public construction always records the current schema as the source.
        /// </summary>
        public CreativeWorldReceiptBundle(ActorReservationReference owner,ulong durableLineage,ulong generation,OperationStreamId streamId,ulong committedHighWater,IEnumerable<CreativeWorldReceipt> receipts):this(owner,durableLineage,generation,streamId,committedHighWater,receipts,CreativeWorldReceiptCodec.CurrentSchemaVersion) {}
        /// <summary>
        /// Checks the owner, non-zero lineage and generation, a valid stream ID and source schema 1
        /// or 2, then collects receipts, failing at the 257th or on a null. The count must be
        /// min(high-water, 256), and sequences must run up to the high-water without gaps;
        /// high-water 300 needs 256 receipts numbered 45 through 300. Resulting generations must
        /// rise strictly without exceeding the bundle generation, and generation 1 must be empty
        /// with high-water 0.
        /// </summary>
        private CreativeWorldReceiptBundle(ActorReservationReference owner,ulong durableLineage,ulong generation,OperationStreamId streamId,ulong committedHighWater,IEnumerable<CreativeWorldReceipt> receipts,ushort sourceSchemaVersion) { if(!owner.IsValid) throw new ArgumentException("A complete owner reservation is required.",nameof(owner)); if(durableLineage==0UL) throw new ArgumentOutOfRangeException(nameof(durableLineage)); if(generation==0UL) throw new ArgumentOutOfRangeException(nameof(generation)); if(!streamId.IsValid) throw new ArgumentException("A valid active operation stream ID is required.",nameof(streamId)); if(receipts==null) throw new ArgumentNullException(nameof(receipts)); if(sourceSchemaVersion!=1&&sourceSchemaVersion!=2) throw new ArgumentOutOfRangeException(nameof(sourceSchemaVersion)); int expectedCount=(int)Math.Min(committedHighWater,(ulong)MaximumRetainedReceipts); var retained=new List<CreativeWorldReceipt>(expectedCount); foreach(var receipt in receipts){ if(retained.Count==MaximumRetainedReceipts) throw new ArgumentException("A receipt bundle cannot enumerate more than 256 receipts.",nameof(receipts)); if(receipt==null) throw new ArgumentException("A receipt bundle cannot contain null receipts.",nameof(receipts)); if(sourceSchemaVersion==1&&receipt.ResultKind!=CreativeReceiptResultKind.Inventory) throw new ArgumentException("A schema-1 source bundle can contain only inventory receipts.",nameof(receipts)); retained.Add(receipt);} if(retained.Count!=expectedCount) throw new ArgumentException("The receipt count must equal min(committed high-water, 256).",nameof(receipts)); if(generation==1UL&&(committedHighWater!=0UL||retained.Count!=0)) throw new ArgumentException("Generation one must contain a real empty receipt stream.",nameof(receipts)); ulong expected=committedHighWater==0UL?0UL:committedHighWater-(ulong)retained.Count+1UL; ulong previousGeneration=0UL; for(int i=0;i<retained.Count;i++){ var receipt=retained[i]; if(receipt.Sequence!=expected) throw new ArgumentException("Receipts must be the exact ascending contiguous suffix ending at high-water.",nameof(receipts)); if(receipt.ResultingGeneration>generation) throw new ArgumentException("A receipt result cannot be newer than its containing bundle.",nameof(receipts)); if(i!=0&&receipt.ResultingGeneration<=previousGeneration) throw new ArgumentException("Receipt result generations must increase strictly through the retained suffix.",nameof(receipts)); expected++; previousGeneration=receipt.ResultingGeneration;} Owner=owner; DurableLineage=durableLineage; Generation=generation; StreamId=streamId; CommittedHighWater=committedHighWater; SourceSchemaVersion=sourceSchemaVersion; _receipts=retained.ToArray(); _readOnlyReceipts=Array.AsReadOnly(_receipts); }
        public ActorReservationReference Owner { get; } public ulong DurableLineage { get; } public ulong Generation { get; } public OperationStreamId StreamId { get; } public ulong CommittedHighWater { get; } public ushort SourceSchemaVersion { get; }
        public IReadOnlyList<CreativeWorldReceipt> Receipts { get { return _readOnlyReceipts; } }
        /// <summary>
        /// Generation 1 with high-water 0 and no receipts is the only shape the constructor allows
        /// at generation 1.
        /// </summary>
        public static CreativeWorldReceiptBundle CreateInitial(ActorReservationReference owner,ulong durableLineage,OperationStreamId streamId) { return new CreativeWorldReceiptBundle(owner,durableLineage,1UL,streamId,0UL,Array.Empty<CreativeWorldReceipt>()); }
        /// <summary>
        /// Lets Decode keep the schema the bytes came from, which a public caller cannot set.
        /// </summary>
        internal static CreativeWorldReceiptBundle FromDecoded(ActorReservationReference owner,ulong durableLineage,ulong generation,OperationStreamId streamId,ulong committedHighWater,IEnumerable<CreativeWorldReceipt> receipts,ushort sourceSchemaVersion) { return new CreativeWorldReceiptBundle(owner,durableLineage,generation,streamId,committedHighWater,receipts,sourceSchemaVersion); }
    }
}
