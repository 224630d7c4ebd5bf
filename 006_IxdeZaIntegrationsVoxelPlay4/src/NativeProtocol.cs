/*
 * Defines the immutable messages exchanged with the native process: a live chunk observation,
 * typed request and reply bodies, and the NativeRequest and NativeReply envelopes that carry them.
 * Each constructor validates its inputs and throws before storing anything, so any instance that
 * exists already meets its rules. Envelopes check through NativeProcessBodies that kind and body
 * belong together. Collections are bounded to 256 entries and put in coordinate order, so the same
 * content always yields the same order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Integrations.VoxelPlay4;

/// <summary>
/// Snapshot of a chunk's live state that travels with a captured image; NativeChunkImage requires
/// LastLight and LastTorch to equal the values in its decoded last cell.
/// </summary>
public sealed class NativeLiveChunkObservation {
    public NativeLiveChunkObservation(bool populated, bool isAboveSurface,
        bool isExterior, bool lightmapIsClear, byte lastLight, byte lastTorch,
        bool needsLightmapRebuild, bool needsMeshRebuild, bool inQueue,
        byte renderState, bool ignoreFrustum, int renderingFrame,
        bool visibleInFrustum, int frustumCheckIteration,
        uint requestedGeometryRevision, uint appliedGeometryRevision,
        bool userEditPending, bool userEditAwaitingUpload) {
        // Light and torch levels must be 0 to 15 and renderState 0 to 2; the remaining flags,
        // frame counters and revisions are stored as given.
        if (lastLight > 15) throw new ArgumentOutOfRangeException(nameof(lastLight));
        if (lastTorch > 15) throw new ArgumentOutOfRangeException(nameof(lastTorch));
        if (renderState > 2) throw new ArgumentOutOfRangeException(nameof(renderState));
        Populated = populated; IsAboveSurface = isAboveSurface; IsExterior = isExterior;
        LightmapIsClear = lightmapIsClear; LastLight = lastLight; LastTorch = lastTorch;
        NeedsLightmapRebuild = needsLightmapRebuild; NeedsMeshRebuild = needsMeshRebuild;
        InQueue = inQueue; RenderState = renderState; IgnoreFrustum = ignoreFrustum;
        RenderingFrame = renderingFrame; VisibleInFrustum = visibleInFrustum;
        FrustumCheckIteration = frustumCheckIteration;
        RequestedGeometryRevision = requestedGeometryRevision;
        AppliedGeometryRevision = appliedGeometryRevision;
        UserEditPending = userEditPending; UserEditAwaitingUpload = userEditAwaitingUpload;
    }
    public bool Populated { get; }
    public bool IsAboveSurface { get; }
    public bool IsExterior { get; }
    public bool LightmapIsClear { get; }
    public byte LastLight { get; }
    public byte LastTorch { get; }
    public bool NeedsLightmapRebuild { get; }
    public bool NeedsMeshRebuild { get; }
    public bool InQueue { get; }
    public byte RenderState { get; }
    public bool IgnoreFrustum { get; }
    public int RenderingFrame { get; }
    public bool VisibleInFrustum { get; }
    public int FrustumCheckIteration { get; }
    public uint RequestedGeometryRevision { get; }
    public uint AppliedGeometryRevision { get; }
    public bool UserEditPending { get; }
    public bool UserEditAwaitingUpload { get; }
}

/// <summary>
/// Base for typed request bodies; NativeProcessBodies.MatchesRequest decides which body type goes
/// with which request kind.
/// </summary>
public abstract class NativeRequestBody {
    protected NativeRequestBody() { }
}
public sealed class NativeHelloBody : NativeRequestBody {
    public NativeHelloBody(NativeSessionIdentity identity) {
        // The identity's session digest and epoch must later match the enclosing NativeRequest.
        Identity = identity ?? throw new ArgumentNullException(nameof(identity));
    }
    public NativeSessionIdentity Identity { get; }
}
public sealed class NativeCaptureBody : NativeRequestBody {
    /// <summary>
    /// Coordinates are limited to 1 to 256 entries, each inside chunk range, and then sorted so the
    /// same set given in any order yields the same list; uniqueness is checked on the sorted array.
    /// </summary>
    public NativeCaptureBody(IEnumerable<ChunkCoord> coordinates) {
        ChunkCoord[] values = NativeProcessCanonical.CopyBounded(coordinates, 256, nameof(coordinates));
        if (values.Length == 0) throw new ArgumentException("Capture requires 1 to 256 coordinates.", nameof(coordinates));
        foreach (ChunkCoord value in values) NativeChunkTopology.ValidateCoordinateBounds(value);
        Array.Sort(values);
        NativeProcessCanonical.EnsureUnique(values, nameof(coordinates));
        Coordinates = new ReadOnlyCollection<ChunkCoord>(values);
    }
    public IReadOnlyList<ChunkCoord> Coordinates { get; }
}
public sealed class NativeShutdownBody : NativeRequestBody {
    public NativeShutdownBody(NativeShutdownReason reason) {
        // Enum.IsDefined rejects integers cast to NativeShutdownReason that name no member.
        if (!Enum.IsDefined(typeof(NativeShutdownReason), reason)) throw new ArgumentOutOfRangeException(nameof(reason));
        Reason = reason;
    }
    public NativeShutdownReason Reason { get; }
}

public sealed class NativeRequest {
    /// <summary>
    /// Every request reports this value through Version; it is not a constructor argument.
    /// </summary>
    public const ushort CurrentVersion = 3;
    public NativeRequest(NativeRequestKind kind, Hash256 sessionDigest,
        ulong epoch, ulong requestSequence, ulong transactionSequence,
        NativeRequestBody body) {
        if (!Enum.IsDefined(typeof(NativeRequestKind), kind)) throw new ArgumentOutOfRangeException(nameof(kind));
        if (sessionDigest.IsZero) throw new ArgumentException("Session digest is required.", nameof(sessionDigest));
        // Epoch and requestSequence must be nonzero; transactionSequence follows the phase rule
        // below.
        if (epoch == 0) throw new ArgumentOutOfRangeException(nameof(epoch));
        if (requestSequence == 0) throw new ArgumentOutOfRangeException(nameof(requestSequence));
        if (body == null) throw new ArgumentNullException(nameof(body));
        if (!NativeProcessBodies.MatchesRequest(kind, body))
            throw new ArgumentException("Request kind and typed body do not match.", nameof(body));
        // The mutation steps listed here are the phased kinds. Example: Apply with
        // transactionSequence 0 throws, and any kind outside this list with a nonzero
        // transactionSequence also throws.
        bool phased = kind is NativeRequestKind.BeginMutation or NativeRequestKind.BeginPreparedMutation or NativeRequestKind.Apply or NativeRequestKind.ApplyWrites or NativeRequestKind.Seal or NativeRequestKind.Accept or NativeRequestKind.Rollback or NativeRequestKind.Quarantine;
        if (phased != (transactionSequence != 0))
            throw new ArgumentException("Transaction sequence must be nonzero exactly for mutation phases.", nameof(transactionSequence));
        // A hello request cannot carry one identity in its body and a different one in the
        // envelope.
        if (body is NativeHelloBody hello && (hello.Identity.SessionDigest != sessionDigest || hello.Identity.Epoch != epoch))
            throw new ArgumentException("Hello body identity must match request session digest and epoch.", nameof(body));
        Kind = kind; SessionDigest = sessionDigest; Epoch = epoch;
        RequestSequence = requestSequence; TransactionSequence = transactionSequence; Body = body;
    }
    public ushort Version => CurrentVersion;
    public NativeRequestKind Kind { get; }
    public Hash256 SessionDigest { get; }
    public ulong Epoch { get; }
    public ulong RequestSequence { get; }
    public ulong TransactionSequence { get; }
    public NativeRequestBody Body { get; }
}

public abstract class NativeReplyBody {
    protected NativeReplyBody() { }
}
public sealed class NativeHelloReplyBody : NativeReplyBody {
    public NativeHelloReplyBody(Hash256 descriptorDigest,
        Hash256 buildManifestDigest, ContentKey runtimeProfile) {
        if (descriptorDigest.IsZero || buildManifestDigest.IsZero)
            throw new ArgumentException("Hello reply digests are required.");
        if (!runtimeProfile.IsValid) throw new ArgumentException("Stable runtime profile is required.");
        DescriptorDigest = descriptorDigest;
        BuildManifestDigest = buildManifestDigest;
        RuntimeProfile = runtimeProfile;
    }
    public Hash256 DescriptorDigest { get; }
    public Hash256 BuildManifestDigest { get; }
    public ContentKey RuntimeProfile { get; }
}
public sealed class NativeCapturedReplyBody : NativeReplyBody {
    public NativeCapturedReplyBody(IEnumerable<NativeChunkImage> images) {
        // Images are copied with a bound of 256, must be non-empty and non-null, and are ordered
        // by coordinate so the reply's order does not depend on capture order before the
        // coordinates are passed to EnsureUnique.
        NativeChunkImage[] values = NativeProcessCanonical.CopyBounded(images, 256, nameof(images));
        if (values.Length == 0 || values.Any(x => x == null))
            throw new ArgumentException("Capture requires 1 to 256 non-null images.", nameof(images));
        values = values.OrderBy(x => x.Coordinate).ToArray();
        NativeProcessCanonical.EnsureUnique(values.Select(x => x.Coordinate), nameof(images));
        NativeProcessCanonical.RequireImageBytes(values, nameof(images));
        Images = new ReadOnlyCollection<NativeChunkImage>(values);
    }
    public IReadOnlyList<NativeChunkImage> Images { get; }
}
public sealed class NativeStatusReplyBody : NativeReplyBody {
    /// <summary>
    /// Any byte value is accepted; its meaning is not checked here.
    /// </summary>
    public NativeStatusReplyBody(byte status) { Status = status; }
    public byte Status { get; }
}

/// <summary>
/// Checked like NativeRequest, but without a version, the mutation-phase rule or the hello identity
/// check, so any transactionSequence, including zero, is accepted.
/// </summary>
public sealed class NativeReply {
    public NativeReply(NativeReplyKind kind, Hash256 sessionDigest, ulong epoch,
        ulong requestSequence, ulong transactionSequence, NativeReplyBody body) {
        if (!Enum.IsDefined(typeof(NativeReplyKind), kind)) throw new ArgumentOutOfRangeException(nameof(kind));
        if (sessionDigest.IsZero) throw new ArgumentException("Session digest is required.", nameof(sessionDigest));
        if (epoch == 0) throw new ArgumentOutOfRangeException(nameof(epoch));
        if (requestSequence == 0) throw new ArgumentOutOfRangeException(nameof(requestSequence));
        if (body == null) throw new ArgumentNullException(nameof(body));
        if (!NativeProcessBodies.MatchesReply(kind, body))
            throw new ArgumentException("Reply kind and typed body do not match.", nameof(body));
        Kind = kind; SessionDigest = sessionDigest; Epoch = epoch;
        RequestSequence = requestSequence; TransactionSequence = transactionSequence; Body = body;
    }
    public NativeReplyKind Kind { get; }
    public Hash256 SessionDigest { get; }
    public ulong Epoch { get; }
    public ulong RequestSequence { get; }
    public ulong TransactionSequence { get; }
    public NativeReplyBody Body { get; }
}
