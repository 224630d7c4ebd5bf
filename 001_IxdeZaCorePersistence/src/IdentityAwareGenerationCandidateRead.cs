/*
 * Loads a candidate save generation made of a fixed-length manifest and six bundles (world,
 * inventory, progression, ability, bindings, receipts), either from caller-supplied arrays through
 * the factory or from slot files through the reader. Both routes decode the manifest, bound each
 * bundle length by the per-kind limits, and require each bundle's length and hash to equal its
 * manifest descriptor. They then derive the bindings proof before building a candidate that hands
 * out only copies of its bytes. The reader also matches the manifest against the expected world,
 * mode, owner and lineage before reading any bundle, and reports failures as a read exception
 * carrying an error category.
 */
using System;
using System.IO;
using System.Security;
using IxdeZa.Core.Generation;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;

namespace IxdeZa.Core.Persistence
{
    /// <summary>
    /// Derives from IOException, so a caller catching IOException also sees these; Error holds the
    /// category that the factory and reader assign, and Read rethrows this type unwrapped.
    /// </summary>
    public sealed class IdentityAwareGenerationCandidateReadException : IOException
    {
        public IdentityAwareGenerationCandidateReadException(
            IdentityAwareGenerationCandidateReadError error,
            string? message,
            Exception? innerException = null)
            : base(message, innerException)
        {
            Error = error;
        }

        public IdentityAwareGenerationCandidateReadError Error { get; }
    }

    /// <summary>
    /// Upper bounds per bundle kind in bytes: for example 64 MiB = 67,108,864 for the world bundle
    /// and 8 MiB = 8,388,608 for inventory and progression. The bindings bound is a literal, and
    /// bindings also need at least 66 bytes.
    /// </summary>
    public static class IdentityAwareGenerationReadLimits
    {
        public const uint WorldMaximumEncodedLength = 64U * 1024U * 1024U;
        public const uint InventoryMaximumEncodedLength = 8U * 1024U * 1024U;
        public const uint ProgressionMaximumEncodedLength = 8U * 1024U * 1024U;
        public const uint AbilityMaximumEncodedLength = 16U * 1024U * 1024U;
        public const uint BindingsMaximumEncodedLength = 196674U;
        public const uint ReceiptsMaximumEncodedLength = 4U * 1024U * 1024U;
        /// <summary>
        /// Ties the manifest read size to the codec's fixed encoded length, so the reader requests
        /// exactly that many bytes.
        /// </summary>
        public const int ManifestEncodedLength = IdentityAwareGenerationCodec.EncodedLength;

        private const IdentityAwareGenerationCandidateReadError SizeError =
            IdentityAwareGenerationCandidateReadError.SizeLimitExceeded;

        /// <summary>
        /// Applies three checks in order, all reported as SizeLimitExceeded even when the length is
        /// too small: zero is rejected, anything above the kind's maximum is rejected, and a
        /// bindings length under 66 is rejected. For example an inventory length of 8,388,609 fails
        /// the second check.
        /// </summary>
        public static void ValidateEncodedLength(
            IdentityAwareBundleKind kind,
            uint encodedLength)
        {
            // Resolved first, so an unknown kind throws ArgumentOutOfRangeException before any
            // size rule applies, even for a zero length.
            uint maximum = GetMaximumEncodedLength(kind);
            if (encodedLength == 0U)
            {
                throw Failure(
                    SizeError,
                    $"The {kind} bundle must contain at least one byte.");
            }
            if (encodedLength > maximum)
            {
                throw Failure(
                    SizeError,
                    $"The {kind} bundle exceeds the offline candidate byte limit.");
            }
            if (
                kind == IdentityAwareBundleKind.Bindings
                && encodedLength < 66U
            )
            {
                throw Failure(
                    SizeError,
                    "The bindings bundle is shorter than the minimum encoded bindings length.");
            }
        }

        /// <summary>
        /// Maps each of the six kinds to its limit constant; ValidateEncodedLength uses it, while
        /// the factory reads the constants directly.
        /// </summary>
        public static uint GetMaximumEncodedLength(IdentityAwareBundleKind kind)
        {
            return kind switch
            {
                IdentityAwareBundleKind.World => WorldMaximumEncodedLength,
                IdentityAwareBundleKind.Inventory => InventoryMaximumEncodedLength,
                IdentityAwareBundleKind.Progression =>
                    ProgressionMaximumEncodedLength,
                IdentityAwareBundleKind.Ability => AbilityMaximumEncodedLength,
                IdentityAwareBundleKind.Bindings => BindingsMaximumEncodedLength,
                IdentityAwareBundleKind.Receipts => ReceiptsMaximumEncodedLength,
                _ => throw new ArgumentOutOfRangeException(nameof(kind))
            };
        }

        /// <summary>
        /// Only builds the exception, with no inner exception; callers write throw Failure(...) so
        /// the throw stays visible at the call site.
        /// </summary>
        private static IdentityAwareGenerationCandidateReadException Failure(
            IdentityAwareGenerationCandidateReadError error,
            string message)
        {
            return new IdentityAwareGenerationCandidateReadException(
                error,
                message);
        }
    }

    /// <summary>
    /// Result of a successful load: the decoded manifest, a hash over the full encoded manifest,
    /// the bindings proof and the raw bytes of all six bundles, which leave only as copies.
    /// </summary>
    public sealed class IdentityAwareGenerationCandidate
    {
        private readonly byte[] _manifest;
        private readonly byte[] _world;
        private readonly byte[] _inventory;
        private readonly byte[] _progression;
        private readonly byte[] _ability;
        private readonly byte[] _bindings;
        private readonly byte[] _receipts;

        internal IdentityAwareGenerationCandidate(
            IdentityAwareGenerationManifest manifest,
            Hash256 manifestHash,
            WorldActorBindings bindings,
            byte[] encodedManifest,
            byte[] world,
            byte[] inventory,
            byte[] progression,
            byte[] ability,
            byte[] encodedBindings,
            byte[] receipts)
        {
            Manifest = manifest;
            ManifestHash = manifestHash;
            Bindings = bindings ?? throw new ArgumentNullException(nameof(bindings));
            // The encoded manifest is cloned again here while the bundle arrays are stored as
            // given; both callers in this file pass arrays they cloned themselves.
            _manifest = encodedManifest?.Clone() as byte[]
                ?? throw new ArgumentNullException(nameof(encodedManifest));
            _world = world ?? throw new ArgumentNullException(nameof(world));
            _inventory = inventory
                ?? throw new ArgumentNullException(nameof(inventory));
            _progression = progression
                ?? throw new ArgumentNullException(nameof(progression));
            _ability = ability ?? throw new ArgumentNullException(nameof(ability));
            _bindings = encodedBindings
                ?? throw new ArgumentNullException(nameof(encodedBindings));
            _receipts = receipts ?? throw new ArgumentNullException(nameof(receipts));
        }

        public IdentityAwareGenerationManifest Manifest { get; }

        public Hash256 ManifestHash { get; }

        public WorldActorBindings Bindings { get; }

        /// <summary>
        /// Returns a new array on every call, so changes by the caller cannot reach the stored
        /// manifest.
        /// </summary>
        public byte[] CopyManifest()
        {
            return (byte[])_manifest.Clone();
        }

        /// <summary>
        /// Selects the stored array for the kind and clones it, so the caller gets an independent
        /// copy; an unknown kind throws ArgumentOutOfRangeException.
        /// </summary>
        public byte[] CopyBundle(IdentityAwareBundleKind kind)
        {
            return (byte[])(
                kind switch
                {
                    IdentityAwareBundleKind.World => _world,
                    IdentityAwareBundleKind.Inventory => _inventory,
                    IdentityAwareBundleKind.Progression => _progression,
                    IdentityAwareBundleKind.Ability => _ability,
                    IdentityAwareBundleKind.Bindings => _bindings,
                    IdentityAwareBundleKind.Receipts => _receipts,
                    _ => throw new ArgumentOutOfRangeException(nameof(kind))
                }
            ).Clone();
        }
    }

    /// <summary>
    /// Builds a candidate from arrays already in memory, applying the same length and hash rules as
    /// the reader but with no expected-identity check and no mapping of codec exceptions.
    /// </summary>
    public static class IdentityAwareGenerationCandidateFactory
    {
        /// <summary>
        /// The order matters. Arguments are null-checked and raw lengths are bounded before
        /// anything is copied or hashed. The arrays are then cloned and the manifest is decoded.
        /// Finally each bundle is checked against its descriptor and the bindings are verified.
        /// </summary>
        public static IdentityAwareGenerationCandidate Create(
            byte[] encodedManifest,
            byte[] world,
            byte[] inventory,
            byte[] progression,
            byte[] ability,
            byte[] bindings,
            byte[] receipts)
        {
            if (encodedManifest == null) throw new ArgumentNullException(nameof(encodedManifest));
            if (world == null) throw new ArgumentNullException(nameof(world));
            if (inventory == null) throw new ArgumentNullException(nameof(inventory));
            if (progression == null) throw new ArgumentNullException(nameof(progression));
            if (ability == null) throw new ArgumentNullException(nameof(ability));
            if (bindings == null) throw new ArgumentNullException(nameof(bindings));
            if (receipts == null) throw new ArgumentNullException(nameof(receipts));

            // The manifest array must be exactly the codec length, since minimum and maximum are
            // both EncodedLength.
            ValidateRawLength(
                encodedManifest,
                IdentityAwareGenerationCodec.EncodedLength,
                IdentityAwareGenerationCodec.EncodedLength,
                nameof(encodedManifest));
            // The checked casts cannot overflow here, because the largest limit, 67,108,864, is
            // far below int.MaxValue.
            ValidateRawLength(
                world,
                1,
                checked((int)IdentityAwareGenerationReadLimits.WorldMaximumEncodedLength),
                nameof(world));
            ValidateRawLength(
                inventory,
                1,
                checked((int)IdentityAwareGenerationReadLimits.InventoryMaximumEncodedLength),
                nameof(inventory));
            ValidateRawLength(
                progression,
                1,
                checked((int)IdentityAwareGenerationReadLimits.ProgressionMaximumEncodedLength),
                nameof(progression));
            ValidateRawLength(
                ability,
                1,
                checked((int)IdentityAwareGenerationReadLimits.AbilityMaximumEncodedLength),
                nameof(ability));
            // Bindings use 66 as the lower bound, matching ValidateEncodedLength, so a 65-byte
            // array fails here before any hashing.
            ValidateRawLength(
                bindings,
                66,
                checked((int)IdentityAwareGenerationReadLimits.BindingsMaximumEncodedLength),
                nameof(bindings));
            ValidateRawLength(
                receipts,
                1,
                checked((int)IdentityAwareGenerationReadLimits.ReceiptsMaximumEncodedLength),
                nameof(receipts));

            // Copies are taken before decoding and hashing, so the bytes that pass the checks are
            // the same bytes stored in the candidate even if the caller later changes its arrays.
            byte[] manifestBytes = (byte[])encodedManifest.Clone();
            byte[] worldBytes = (byte[])world.Clone();
            byte[] inventoryBytes = (byte[])inventory.Clone();
            byte[] progressionBytes = (byte[])progression.Clone();
            byte[] abilityBytes = (byte[])ability.Clone();
            byte[] bindingBytes = (byte[])bindings.Clone();
            byte[] receiptBytes = (byte[])receipts.Clone();

            // Decode checks the manifest's own checksum and layout; its
            // IdentityAwareGenerationException reaches the caller of Create unchanged.
            IdentityAwareGenerationManifest manifest =
                IdentityAwareGenerationCodec.Decode(manifestBytes);
            // The descriptor supplies both the expected length and the hash; a bundle of the right
            // size but different content fails with ChecksumMismatch.
            ValidateBundle(
                worldBytes,
                manifest.World,
                IdentityAwareBundleKind.World);
            ValidateBundle(
                inventoryBytes,
                manifest.Inventory,
                IdentityAwareBundleKind.Inventory);
            ValidateBundle(
                progressionBytes,
                manifest.Progression,
                IdentityAwareBundleKind.Progression);
            ValidateBundle(
                abilityBytes,
                manifest.Ability,
                IdentityAwareBundleKind.Ability);
            ValidateBundle(
                bindingBytes,
                manifest.Bindings,
                IdentityAwareBundleKind.Bindings);
            ValidateBundle(
                receiptBytes,
                manifest.Receipts,
                IdentityAwareBundleKind.Receipts);

            // Runs only after all six bundles matched their descriptors, so the proof is derived
            // from bytes the manifest vouches for.
            WorldActorBindings proof =
                IdentityAwareGenerationVerifier
                    .VerifyOfflineBindings(manifest, bindingBytes);

            // The hash covers all encoded manifest bytes, the trailing checksum included.
            return new IdentityAwareGenerationCandidate(
                manifest,
                Hash256.Compute(manifestBytes),
                proof,
                manifestBytes,
                worldBytes,
                inventoryBytes,
                progressionBytes,
                abilityBytes,
                bindingBytes,
                receiptBytes);
        }

        /// <summary>
        /// Both bounds are inclusive; a length outside them, too short as well as too long, is
        /// reported as SizeLimitExceeded.
        /// </summary>
        private static void ValidateRawLength(
            byte[] bytes,
            int minimum,
            int maximum,
            string name)
        {
            if (bytes.Length < minimum || bytes.Length > maximum)
            {
                throw new IdentityAwareGenerationCandidateReadException(
                    IdentityAwareGenerationCandidateReadError.SizeLimitExceeded,
                    "The in-memory " + name
                        + " length is outside its bounded candidate limits.");
            }
        }

        /// <summary>
        /// The declared descriptor length is checked against the kind's limits first, so an
        /// out-of-range claim surfaces as SizeLimitExceeded. Only after that does a wrong actual
        /// length or hash yield ChecksumMismatch.
        /// </summary>
        private static void ValidateBundle(
            byte[] bytes,
            IdentityAwareBundleDescriptor descriptor,
            IdentityAwareBundleKind kind)
        {
            IdentityAwareGenerationReadLimits.ValidateEncodedLength(
                kind,
                descriptor.EncodedLength);
            if (bytes.Length != descriptor.EncodedLength
                || Hash256.Compute(bytes) != descriptor.Hash)
            {
                throw new IdentityAwareGenerationCandidateReadException(
                    IdentityAwareGenerationCandidateReadError.ChecksumMismatch,
                    $"The in-memory {kind} bundle does not match its manifest descriptor.");
            }
        }
    }

    /// <summary>
    /// Loads a candidate from slot files through a bounded file system, starting from either the
    /// current manifest or its .bak copy.
    /// </summary>
    public sealed class IdentityAwareGenerationCandidateReader
    {
        /// <summary>
        /// Used for existence checks and exact-length reads; set once in the constructor and never
        /// null.
        /// </summary>
        private readonly IBoundedAtomicFileSystem _fileSystem;

        public IdentityAwareGenerationCandidateReader(
            IBoundedAtomicFileSystem fileSystem)
        {
            _fileSystem = fileSystem
                ?? throw new ArgumentNullException(nameof(fileSystem));
        }

        /// <summary>
        /// Arguments are validated before the try block, so their ArgumentException-family errors
        /// escape unwrapped, while later failures are mapped to a read exception. The manifest is
        /// decoded and matched against the expected identity, and all six descriptor lengths are
        /// bounded, before any bundle file is opened.
        /// </summary>
        public IdentityAwareGenerationCandidate Read(
            string basePath,
            IdentityAwareManifestSource source,
            WorldId expectedWorld,
            WorldGameplayMode expectedMode,
            ActorReservationReference expectedOwner,
            ulong expectedLineage)
        {
            ValidateArguments(
                basePath,
                source,
                expectedWorld,
                expectedMode,
                expectedOwner,
                expectedLineage);

            try
            {
                // The backup manifest is the current manifest path with .bak appended; bundle
                // files are then chosen by the slot stored in whichever manifest was read.
                string manifestPath = source
                    == IdentityAwareManifestSource.Current
                    ? WorldSaveGenerationCoordinator.GetManifestPath(basePath)
                    : WorldSaveGenerationCoordinator.GetManifestPath(basePath)
                        + ".bak";
                // The read asks for exactly the codec length, and ReadSnapshot rejects any other
                // returned length.
                byte[] encodedManifest = ReadSnapshot(
                    manifestPath,
                    IdentityAwareGenerationReadLimits.ManifestEncodedLength,
                    "manifest");
                IdentityAwareGenerationManifest manifest =
                    IdentityAwareGenerationCodec.Decode(encodedManifest);
                ValidateExpectedIdentity(
                    manifest,
                    expectedWorld,
                    expectedMode,
                    expectedOwner,
                    expectedLineage);
                ValidateAllDescriptorLengths(manifest);

                // Bindings and receipts paths are built inline; with slot 2 the bindings file is
                // basePath followed by .slot2.wnbindings.
                byte slot = manifest.Slot;
                byte[] world = ReadBundle(
                    WorldSaveGenerationCoordinator.GetWorldSlotPath(
                        basePath,
                        slot),
                    IdentityAwareBundleKind.World,
                    manifest.World);
                byte[] inventory = ReadBundle(
                    WorldSaveGenerationCoordinator.GetInventorySlotPath(
                        basePath,
                        slot),
                    IdentityAwareBundleKind.Inventory,
                    manifest.Inventory);
                byte[] progression = ReadBundle(
                    WorldSaveGenerationCoordinator.GetProgressionSlotPath(
                        basePath,
                        slot),
                    IdentityAwareBundleKind.Progression,
                    manifest.Progression);
                byte[] ability = ReadBundle(
                    WorldSaveGenerationCoordinator.GetAbilitySlotPath(
                        basePath,
                        slot),
                    IdentityAwareBundleKind.Ability,
                    manifest.Ability);
                byte[] bindings = ReadBundle(
                    basePath
                        + ".slot"
                        + slot.ToString()
                        + ".wnbindings",
                    IdentityAwareBundleKind.Bindings,
                    manifest.Bindings);
                byte[] receipts = ReadBundle(
                    basePath
                        + ".slot"
                        + slot.ToString()
                        + ".wnreceipts",
                    IdentityAwareBundleKind.Receipts,
                    manifest.Receipts);
                // Bindings are verified last, after every bundle has matched its descriptor hash.
                WorldActorBindings proof =
                    IdentityAwareGenerationVerifier.VerifyOfflineBindings(
                        manifest,
                        bindings);

                return new IdentityAwareGenerationCandidate(
                    manifest,
                    Hash256.Compute(encodedManifest),
                    proof,
                    encodedManifest,
                    world,
                    inventory,
                    progression,
                    ability,
                    bindings,
                    receipts);
            }
            catch (IdentityAwareGenerationCandidateReadException)
            {
                // Must precede the IOException clause: this type derives from IOException and
                // would otherwise be wrapped a second time as IoFailure.
                throw;
            }
            catch (IdentityAwareGenerationException exception)
            {
                // Codec failures are translated by MapCodecFailure into the matching read
                // category.
                throw MapCodecFailure(exception);
            }
            catch (BoundedFileSizeException exception)
            {
                // The original exception is kept as the inner exception here and in the clauses
                // below.
                throw new IdentityAwareGenerationCandidateReadException(
                    IdentityAwareGenerationCandidateReadError.SizeLimitExceeded,
                    "A candidate file exceeds its bounded read limit.",
                    exception);
            }
            catch (InvalidDataException exception)
            {
                throw new IdentityAwareGenerationCandidateReadException(
                    IdentityAwareGenerationCandidateReadError.InvalidData,
                    "A candidate file does not satisfy its exact bounded length.",
                    exception);
            }
            catch (UnauthorizedAccessException exception)
            {
                throw new IdentityAwareGenerationCandidateReadException(
                    IdentityAwareGenerationCandidateReadError.IoFailure,
                    "Access to an identity-aware generation candidate file was denied.",
                    exception);
            }
            catch (SecurityException exception)
            {
                throw new IdentityAwareGenerationCandidateReadException(
                    IdentityAwareGenerationCandidateReadError.IoFailure,
                    "Access to an identity-aware generation candidate file failed a security check.",
                    exception);
            }
            catch (IOException exception)
            {
                // Catch-all for remaining IOException types, placed after the more specific
                // clauses.
                throw new IdentityAwareGenerationCandidateReadException(
                    IdentityAwareGenerationCandidateReadError.IoFailure,
                    "The identity-aware generation candidate could not be read.",
                    exception);
            }
        }

        /// <summary>
        /// Reads only the world save header and optional generation
        /// provenance from the manifest and its world bundle.  It does not
        /// read inventory, progression, abilities, bindings, or receipts.
        /// </summary>
        public bool TryPeekWorldIdentity(
            string basePath,
            IdentityAwareManifestSource source,
            out WorldSaveHeader header,
            out WorldGenerationProvenance[] provenances)
        {
            // Outputs are set before any check, so every false return leaves the default header
            // and an empty provenance array.
            header = default;
            provenances = Array.Empty<WorldGenerationProvenance>();
            // Unlike Read, invalid input yields false instead of an exception, and no expected
            // world, owner or lineage is compared.
            if (string.IsNullOrWhiteSpace(basePath)
                || source != IdentityAwareManifestSource.Current
                    && source != IdentityAwareManifestSource.Backup)
            {
                return false;
            }

            try
            {
                string manifestPath = source
                    == IdentityAwareManifestSource.Current
                        ? WorldSaveGenerationCoordinator.GetManifestPath(basePath)
                        : WorldSaveGenerationCoordinator.GetManifestPath(basePath)
                            + ".bak";
                // A missing manifest gives a plain false rather than an error.
                if (!_fileSystem.Exists(manifestPath))
                {
                    return false;
                }
                IdentityAwareGenerationManifest manifest =
                    IdentityAwareGenerationCodec.Decode(ReadSnapshot(
                        manifestPath,
                        IdentityAwareGenerationReadLimits.ManifestEncodedLength,
                        "manifest"));
                // Only the world descriptor is bounded; the other five descriptors are not
                // consulted.
                IdentityAwareGenerationReadLimits.ValidateEncodedLength(
                    IdentityAwareBundleKind.World,
                    manifest.World.EncodedLength);
                byte[] world = ReadBundle(
                    WorldSaveGenerationCoordinator.GetWorldSlotPath(
                        basePath,
                        manifest.Slot),
                    IdentityAwareBundleKind.World,
                    manifest.World);
                // A null result means the world bundle is not a multi-dimension image, so it is
                // then decoded as a single world save.
                WorldDimensionSaveImage? image =
                    IdentityAwareWorldBundle.DecodeDimensions(manifest, world);
                if (image == null)
                {
                    WorldSaveImage singleImage = WorldSaveCodec.Decode(world);
                    header = singleImage.Header;
                    // The single provenance is included only when the image reports one; otherwise
                    // the array stays empty.
                    if (singleImage.HasGenerationProvenance)
                    {
                        provenances = new[]
                        {
                            singleImage.GenerationProvenance
                        };
                    }
                    return true;
                }
                System.Collections.Generic.List<WorldGenerationProvenance>
                    persistedProvenances =
                        new System.Collections.Generic.List<
                            WorldGenerationProvenance
                        >();
                bool foundActive = false;
                // The header comes from the snapshot whose dimension equals the active point's; if
                // several match, the last one wins. Provenances are gathered from every dimension,
                // not only the active one, and invalid ones are skipped.
                foreach (WorldDimensionSnapshot snapshot in image.Dimensions)
                {
                    if (snapshot.Dimension == image.ActivePoint.Dimension)
                    {
                        header = snapshot.Header;
                        foundActive = true;
                    }
                    if (snapshot.GenerationProvenance.IsValid)
                    {
                        persistedProvenances.Add(
                            snapshot.GenerationProvenance
                        );
                    }
                }
                // With no snapshot for the active dimension the header was never assigned, so the
                // method returns false with the defaults still in place.
                if (!foundActive)
                {
                    return false;
                }
                provenances = persistedProvenances.ToArray();
                return true;
            }
            catch (Exception exception) when (
                !(exception is OutOfMemoryException))
            {
                header = default;
                provenances = Array.Empty<WorldGenerationProvenance>();
                return false;
            }
        }

        /// <summary>
        /// Reads exactly the descriptor's length and compares the bundle hash; both callers bound
        /// the descriptor length first, so the checked cast to int cannot overflow.
        /// </summary>
        private byte[] ReadBundle(
            string path,
            IdentityAwareBundleKind kind,
            IdentityAwareBundleDescriptor descriptor)
        {
            int exactLength = checked((int)descriptor.EncodedLength);
            byte[] encoded = ReadSnapshot(path, exactLength, kind.ToString());
            if (Hash256.Compute(encoded) != descriptor.Hash)
            {
                throw new IdentityAwareGenerationCandidateReadException(
                    IdentityAwareGenerationCandidateReadError.ChecksumMismatch,
                    $"The {kind} bundle hash does not match its manifest descriptor.");
            }
            return encoded;
        }

        private byte[] ReadSnapshot(
            string path,
            int exactLength,
            string description)
        {
            // Passes exactLength as both minimum and maximum, then rechecks the result, so a null
            // or wrongly sized return becomes IoFailure; the caller receives a fresh copy.
            byte[] bytes = _fileSystem.ReadBounded(path, exactLength, exactLength);
            if (bytes == null || bytes.Length != exactLength)
            {
                throw new IdentityAwareGenerationCandidateReadException(
                    IdentityAwareGenerationCandidateReadError.IoFailure,
                    $"The bounded filesystem returned an invalid {description} length.");
            }
            return (byte[])bytes.Clone();
        }

        /// <summary>
        /// Bounds every descriptor before any bundle is read, so an oversized claim fails without
        /// opening the bundle files. The error reported is for the first kind that fails, in
        /// world-to-receipts order.
        /// </summary>
        private static void ValidateAllDescriptorLengths(
            IdentityAwareGenerationManifest manifest)
        {
            IdentityAwareGenerationReadLimits.ValidateEncodedLength(
                IdentityAwareBundleKind.World,
                manifest.World.EncodedLength);
            IdentityAwareGenerationReadLimits.ValidateEncodedLength(
                IdentityAwareBundleKind.Inventory,
                manifest.Inventory.EncodedLength);
            IdentityAwareGenerationReadLimits.ValidateEncodedLength(
                IdentityAwareBundleKind.Progression,
                manifest.Progression.EncodedLength);
            IdentityAwareGenerationReadLimits.ValidateEncodedLength(
                IdentityAwareBundleKind.Ability,
                manifest.Ability.EncodedLength);
            IdentityAwareGenerationReadLimits.ValidateEncodedLength(
                IdentityAwareBundleKind.Bindings,
                manifest.Bindings.EncodedLength);
            IdentityAwareGenerationReadLimits.ValidateEncodedLength(
                IdentityAwareBundleKind.Receipts,
                manifest.Receipts.EncodedLength);
        }

        /// <summary>
        /// All four values must match exactly; any mismatch raises one IdentityMismatch error that
        /// does not say which field differed.
        /// </summary>
        private static void ValidateExpectedIdentity(
            IdentityAwareGenerationManifest manifest,
            WorldId expectedWorld,
            WorldGameplayMode expectedMode,
            ActorReservationReference expectedOwner,
            ulong expectedLineage)
        {
            if (
                manifest.WorldId != expectedWorld
                || manifest.Mode != expectedMode
                || manifest.Owner != expectedOwner
                || manifest.DurableSecurityLineage != expectedLineage
            )
            {
                throw new IdentityAwareGenerationCandidateReadException(
                    IdentityAwareGenerationCandidateReadError.IdentityMismatch,
                    "The manifest does not match the expected world, mode, owner reservation, or security lineage.");
            }
        }

        /// <summary>
        /// Rejects, in order: a null or blank base path, a source other than Current or Backup, an
        /// invalid world, a mode other than SinglePlayer or Hosted, an incomplete owner, an owner
        /// from another world, and a zero lineage.
        /// </summary>
        private static void ValidateArguments(
            string basePath,
            IdentityAwareManifestSource source,
            WorldId expectedWorld,
            WorldGameplayMode expectedMode,
            ActorReservationReference expectedOwner,
            ulong expectedLineage)
        {
            if (basePath == null)
            {
                throw new ArgumentNullException(nameof(basePath));
            }
            if (string.IsNullOrWhiteSpace(basePath))
            {
                throw new ArgumentException(
                    "A base path is required.",
                    nameof(basePath));
            }
            if (
                source != IdentityAwareManifestSource.Current
                && source != IdentityAwareManifestSource.Backup
            )
            {
                throw new ArgumentOutOfRangeException(nameof(source));
            }
            if (!expectedWorld.IsValid)
            {
                throw new ArgumentException(
                    "A valid expected world is required.",
                    nameof(expectedWorld));
            }
            if (
                expectedMode != WorldGameplayMode.SinglePlayer
                && expectedMode != WorldGameplayMode.Hosted
            )
            {
                throw new ArgumentOutOfRangeException(nameof(expectedMode));
            }
            if (!expectedOwner.IsValid)
            {
                throw new ArgumentException(
                    "A complete expected owner reservation is required.",
                    nameof(expectedOwner));
            }
            if (expectedOwner.WorldId != expectedWorld)
            {
                throw new ArgumentException(
                    "The expected owner reservation must belong to the expected world.",
                    nameof(expectedOwner));
            }
            if (expectedLineage == 0UL)
            {
                throw new ArgumentOutOfRangeException(nameof(expectedLineage));
            }
        }

        /// <summary>
        /// Checksum and size codes keep their meaning, BindingMismatch becomes IdentityMismatch,
        /// and every other code, such as UnsupportedSchema, becomes InvalidData. The codec
        /// exception is kept as the inner exception.
        /// </summary>
        private static IdentityAwareGenerationCandidateReadException MapCodecFailure(
            IdentityAwareGenerationException exception)
        {
            IdentityAwareGenerationCandidateReadError error = exception.Error switch
            {
                IdentityAwareGenerationError.ChecksumMismatch =>
                    IdentityAwareGenerationCandidateReadError.ChecksumMismatch,
                IdentityAwareGenerationError.SizeLimitExceeded =>
                    IdentityAwareGenerationCandidateReadError.SizeLimitExceeded,
                IdentityAwareGenerationError.BindingMismatch =>
                    IdentityAwareGenerationCandidateReadError.IdentityMismatch,
                _ => IdentityAwareGenerationCandidateReadError.InvalidData
            };
            return new IdentityAwareGenerationCandidateReadException(
                error,
                "The identity-aware generation candidate contains invalid encoded data.",
                exception);
        }
    }
}
