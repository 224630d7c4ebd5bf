/*
 * Guards the on-disk marker that tags a save base path as an identity-aware world family. For a
 * new world, ThrowIfNewDestinationIsNotUnused probes every fixed artifact name.
 * PublishAndVerifyNew then rechecks only the marker and its .tmp and .bak companions, writes the
 * marker durably and reads it back. For an existing world, ReadExistingManifestHint verifies the
 * marker without rewriting it, then reconciles manifest hints from CURRENT and its .bak copy.
 * Every failure surfaces as WorldFamilyIntentException with a WorldFamilyIntentError code, so
 * callers can tell occupied, unreadable and mismatched states apart.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace IxdeZa.Core.Persistence;

/// <summary>
/// Carries a machine-readable error code next to the message; the inner exception, when present, is
/// the file-system or decode failure that was wrapped.
/// </summary>
public sealed class WorldFamilyIntentException : Exception
{
    public WorldFamilyIntentException(WorldFamilyIntentError error, string message, Exception? innerException = null)
        : base(message, innerException) { Error = error; }

    public WorldFamilyIntentError Error { get; }
}

/// <summary>
/// Durable identity marker for the new identity-aware world family. A never-existed destination is proven clean
/// first; the marker is then published and read back. Opening an existing family verifies the marker without
/// republishing it and reads a bounded manifest identity hint from CURRENT or backup.
/// </summary>
public sealed class IdentityAwareWorldFamilyIntent
{
    /// <summary>
    /// Passed as both size bounds to ReadBounded, so a marker file of any other length fails to
    /// read rather than being compared.
    /// </summary>
    public const int MarkerEncodedLength = 6;
    /// <summary>
    /// Never handed out or written directly; EncodeMarker and the write path pass clones, so no
    /// caller or file system can alter this shared static array.
    /// </summary>
    private static readonly byte[] MarkerBytes = { 87, 78, 70, 73, 1, 0 };
    private readonly IBoundedAtomicFileSystem _fileSystem;

    public IdentityAwareWorldFamilyIntent(IBoundedAtomicFileSystem fileSystem)
        => _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));

    /// <summary>
    /// Any one existing name among the fixed artifact paths rejects the destination. The first
    /// catch lets that rejection pass through unchanged, while any other probe exception becomes
    /// ProbeFailed.
    /// </summary>
    public void ThrowIfNewDestinationIsNotUnused(string basePath)
    {
        IReadOnlyList<string> paths = IdentityAwareWorldStoragePaths.GetNewDestinationArtifactPaths(basePath);
        try
        {
            for (int i = 0; i < paths.Count; i++)
                if (_fileSystem.Exists(paths[i]))
                    throw Failure(WorldFamilyIntentError.DestinationNotUnused,
                        "The identity-aware world destination already contains state or recovery remnants.");
        }
        catch (WorldFamilyIntentException) { throw; }
        catch (Exception ex) { throw Failure(WorldFamilyIntentError.ProbeFailed,
            "The identity-aware world destination could not be proven unused.", ex); }
    }

    public void PublishAndVerifyNew(string basePath)
    {
        string markerPath = IdentityAwareWorldStoragePaths.GetFamilyMarkerPath(basePath);
        // Refuses to write over a marker, a temporary copy or a backup, because any of them means
        // an earlier publication needs explicit recovery.
        EnsureMarkerFamilyIsAbsent(markerPath);
        try { _fileSystem.WriteDurable(markerPath, (byte[])MarkerBytes.Clone()); }
        catch (Exception ex) { throw Failure(WorldFamilyIntentError.WriteFailed,
            "Publishing the identity-aware family intent failed; any marker state is retained for recovery.", ex); }

        byte[] readback;
        try { readback = _fileSystem.ReadBounded(markerPath, MarkerEncodedLength, MarkerEncodedLength); }
        catch (Exception ex) { throw Failure(WorldFamilyIntentError.ReadbackFailed,
            "Reading back the identity-aware family intent failed; marker state is retained for recovery.", ex); }
        // A failed or mismatched readback leaves the written marker on disk, so a retry of
        // PublishAndVerifyNew then stops at EnsureMarkerFamilyIsAbsent.
        if (!BytesEqual(readback, MarkerBytes)) throw Failure(WorldFamilyIntentError.ReadbackMismatch,
            "The identity-aware family intent readback differs from the published marker; marker state is retained for recovery.");
    }

    public IdentityAwareGenerationManifest ReadExistingManifestHint(string basePath)
    {
        VerifyExistingMarker(basePath);
        string manifestPath = WorldSaveGenerationCoordinator.GetManifestPath(basePath);
        // Either hint may be missing or undecodable. For example, if CURRENT is corrupt and the
        // backup decodes, the backup is returned.
        bool haveCurrent = TryReadManifestHint(manifestPath, out IdentityAwareGenerationManifest current);
        bool haveBackup = TryReadManifestHint(manifestPath + ".bak", out IdentityAwareGenerationManifest backup);
        if (!haveCurrent && !haveBackup) throw Failure(WorldFamilyIntentError.MissingManifestHint,
            "Neither CURRENT nor backup contains a bounded identity-aware manifest hint.");
        // When both copies decode they must agree on identity; CURRENT is preferred only after
        // that check.
        if (haveCurrent && haveBackup && !SameIdentity(current, backup))
            throw Failure(WorldFamilyIntentError.AmbiguousIdentityHint,
                "CURRENT and backup manifest hints disagree on immutable world identity.");
        return haveCurrent ? current : backup;
    }

    /// <summary>
    /// Exact one-way identity proof for a reopened family. It deliberately republishes nothing and rejects any
    /// temporary or backup companion of the marker.
    /// </summary>
    public void VerifyExistingMarker(string basePath)
    {
        string markerPath = IdentityAwareWorldStoragePaths.GetFamilyMarkerPath(basePath);
        try
        {
            // Any .tmp or .bak companion makes the marker ambiguous, even if the main marker bytes
            // are correct.
            if (_fileSystem.Exists(markerPath + ".tmp") || _fileSystem.Exists(markerPath + ".bak"))
                throw Failure(WorldFamilyIntentError.ExistingMarkerInvalid, "The identity-aware family marker has ambiguous companion state.");
            if (!BytesEqual(_fileSystem.ReadBounded(markerPath, MarkerEncodedLength, MarkerEncodedLength), MarkerBytes))
                throw Failure(WorldFamilyIntentError.ExistingMarkerInvalid, "The identity-aware family marker is invalid.");
        }
        catch (WorldFamilyIntentException) { throw; }
        catch (Exception ex) { throw Failure(WorldFamilyIntentError.ExistingMarkerInvalid,
            "The identity-aware family marker could not be verified.", ex); }
    }

    public static byte[] EncodeMarker() => (byte[])MarkerBytes.Clone();

    private bool TryReadManifestHint(string path, out IdentityAwareGenerationManifest manifest)
    {
        manifest = default;
        try
        {
            if (!_fileSystem.Exists(path)) return false;
            // Size, decode and invalid-data failures turn into false, so a damaged copy reads as
            // absent. Other exceptions, including any from Exists, propagate unwrapped.
            byte[] bytes = _fileSystem.ReadBounded(path, 337, 337);
            manifest = IdentityAwareGenerationCodec.Decode(bytes);
            return true;
        }
        catch (IdentityAwareGenerationException) { return false; }
        catch (InvalidDataException) { return false; }
        catch (BoundedFileSizeException) { return false; }
    }

    /// <summary>
    /// Only these four fields decide agreement; the two copies may differ in every other manifest
    /// field.
    /// </summary>
    private static bool SameIdentity(IdentityAwareGenerationManifest left, IdentityAwareGenerationManifest right)
        => left.WorldId == right.WorldId && left.Mode == right.Mode && left.Owner == right.Owner
           && left.DurableSecurityLineage == right.DurableSecurityLineage;

    private void EnsureMarkerFamilyIsAbsent(string markerPath)
    {
        try
        {
            if (_fileSystem.Exists(markerPath) || _fileSystem.Exists(markerPath + ".tmp") || _fileSystem.Exists(markerPath + ".bak"))
                throw Failure(WorldFamilyIntentError.DestinationNotUnused, "Identity-aware family intent state already exists or requires explicit recovery.");
        }
        catch (WorldFamilyIntentException) { throw; }
        catch (Exception ex) { throw Failure(WorldFamilyIntentError.ProbeFailed,
            "Identity-aware family intent state could not be proven absent.", ex); }
    }

    private static bool BytesEqual(byte[]? left, byte[]? right)
    {
        if (ReferenceEquals(left, right)) return true;
        if (left is null || right is null || left.Length != right.Length) return false;
        // ORs together the XOR of every byte pair and has no early exit. For example, {1,0}
        // against {1,2} gives 0|2 = 2, which is not equal. Two null arrays are equal through
        // ReferenceEquals.
        int accumulated = 0;
        for (int i = 0; i < left.Length; i++) accumulated |= left[i] ^ right[i];
        return accumulated == 0;
    }

    private static WorldFamilyIntentException Failure(WorldFamilyIntentError error, string message, Exception? innerException = null)
        => new(error, message, innerException);
}
