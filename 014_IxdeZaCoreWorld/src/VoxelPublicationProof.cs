/*
 * Holds copies of chunk payloads for restore and for proposed edits, and fences a batch of
 * proposals against revision changes. Each payload class clones its bytes on the way in and on
 * every read, so no caller shares the stored buffer. The fence records each chunk's revision when
 * built. Validate fails the batch if any revision has moved since then, and otherwise hands the
 * proposals to the backend.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Kernel;
namespace IxdeZa.Core.World
{
/// <summary>
/// Payloads must be 1 byte to 64 MiB. CopyPayloadTo needs a destination of exactly the stored
/// length and copies into it without allocating.
/// </summary>
public sealed class ChunkSnapshotRestoreData{readonly byte[] _payload;public ChunkSnapshotRestoreData(ChunkCoord chunk,byte[] payload){if(payload==null)throw new ArgumentNullException(nameof(payload));if(payload.Length==0||payload.Length>64*1024*1024)throw new ArgumentOutOfRangeException(nameof(payload));Chunk=chunk;_payload=(byte[])payload.Clone();}public ChunkCoord Chunk{get;}public int PayloadLength=>_payload.Length;public byte[] CopyPayload()=>(byte[])_payload.Clone();public void CopyPayloadTo(byte[] destination){if(destination==null)throw new ArgumentNullException(nameof(destination));if(destination.Length!=_payload.Length)throw new ArgumentException("An exact payload-sized destination is required.",nameof(destination));Buffer.BlockCopy(_payload,0,destination,0,_payload.Length);}}

public sealed class VoxelChunkPayloadProposal
{
    readonly byte[] _baselinePayload;
    readonly byte[] _payload;

    public VoxelChunkPayloadProposal(
        ChunkCoord chunk,
        byte[] baselinePayload,
        byte[] payload,
        ulong chunkInstanceToken,
        int baselineVersion)
    {
        if (baselinePayload == null || baselinePayload.Length == 0)
            throw new ArgumentException("A baseline chunk payload is required.", nameof(baselinePayload));
        if (payload == null || payload.Length == 0)
            throw new ArgumentException("A proposed chunk payload is required.", nameof(payload));
        // Zero is refused as an instance token. The baseline version is stored with no range
        // check.
        if (chunkInstanceToken == 0)
            throw new ArgumentException("A chunk instance token is required.", nameof(chunkInstanceToken));

        Chunk=chunk;
        ChunkInstanceToken=chunkInstanceToken;
        BaselineVersion=baselineVersion;
        _baselinePayload=(byte[])baselinePayload.Clone();
        _payload=(byte[])payload.Clone();
    }

    public ChunkCoord Chunk{get;}
    public ulong ChunkInstanceToken{get;}
    public int BaselineVersion{get;}

    public byte[] CopyBaselinePayload()=>(byte[])_baselinePayload.Clone();

    public byte[] CopyPayload()=>(byte[])_payload.Clone();
}

public sealed class VoxelPayloadProposalFence
{
    readonly IReadOnlyList<VoxelChunkPayloadProposal> _chunks;
    readonly Dictionary<ChunkCoord,uint> _revisions;

    public VoxelPayloadProposalFence(IReadOnlyList<VoxelChunkPayloadProposal> chunks,ChunkRevisionStore revisions)
    {
        if (chunks==null||chunks.Count==0)throw new ArgumentException("A proposal fence requires at least one chunk.",nameof(chunks));
        if (revisions==null)throw new ArgumentNullException(nameof(revisions));
        var stable=new VoxelChunkPayloadProposal[chunks.Count];
        _revisions=new Dictionary<ChunkCoord,uint>(chunks.Count);
        for(int i=0;i<chunks.Count;i++){
            var chunk=chunks[i];
            // The revision map is keyed by coordinate, so null entries and repeated chunks are
            // refused.
            if(chunk==null||_revisions.ContainsKey(chunk.Chunk))throw new ArgumentException("Proposal chunks must be non-null and unique.",nameof(chunks));
            uint revision=revisions.GetRevision(chunk.Chunk);
            // A chunk already at uint.MaxValue has no next revision, so the fence refuses it up
            // front.
            if(revision==uint.MaxValue)throw new OverflowException($"Chunk revision space is exhausted at {chunk.Chunk}.");
            stable[i]=chunk;
            _revisions.Add(chunk.Chunk,revision);
        }
        // The proposals sit in a fresh read-only array, so later edits to the caller's list do not
        // change the fence.
        _chunks=Array.AsReadOnly(stable);
    }

    public IReadOnlyList<VoxelChunkPayloadProposal> Chunks=>_chunks;

    public VoxelBackendResult Validate(
        IVoxelPayloadProposalBackend backend,
        ChunkRevisionStore revisions)
    {
        if(backend==null)throw new ArgumentNullException(nameof(backend));
        if(revisions==null)throw new ArgumentNullException(nameof(revisions));
        // A single chunk whose revision differs from its captured value fails the whole batch
        // before the backend is consulted.
        foreach(var pair in _revisions){
            if(revisions.GetRevision(pair.Key)!=pair.Value)
                return VoxelBackendResult.Reject(VoxelBackendResultCode.Failure,$"Chunk {pair.Key} changed authority revision after proposal capture.");
        }
        return backend.ValidateProposed(_chunks);
    }
}
}
