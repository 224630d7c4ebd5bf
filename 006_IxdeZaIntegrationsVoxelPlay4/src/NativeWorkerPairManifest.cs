/*
 * Builds, encodes, decodes and checks a package manifest: a sorted list of relative file paths
 * with their lengths and SHA-256 digests, four role executables, and pinned version and digest
 * metadata. The constructor validates every field, sorts and de-duplicates entries and
 * executables, then produces a little-endian, length-prefixed byte encoding and a lowercase hex
 * SHA-256 Digest over it. TryDecode parses that encoding, rebuilds the manifest through the
 * constructor and accepts it only if re-encoding reproduces the input byte for byte. VerifyFiles
 * walks a package directory and requires its files to match the entries exactly, checking a
 * deadline and cancellation token between steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// Canonical digest inventory for one validated native root/worker/server
    /// package. SHA-256 is a content identity, not a production authenticator.
    /// </summary>
    public sealed class NativeWorkerPairManifest
    {
        /// <summary>
        /// Upper bound on file entries, enforced both while materializing constructor input and on
        /// the count read by TryDecode.
        /// </summary>
        public const int MaximumEntries = 100000;
        /// <summary>
        /// Hard cap of 67,108,864 bytes on the whole canonical encoding, checked before allocation,
        /// after each write and on decode input.
        /// </summary>
        public const int MaximumCanonicalBytes = 64 * 1024 * 1024;
        /// <summary>
        /// Per-string cap measured in strict UTF-8 bytes, not characters, so a 4096-character
        /// string of multibyte characters fails.
        /// </summary>
        public const int MaximumStringBytes = 4096;
        /// <summary>
        /// The manifest and report file names are only recognised at the package root and are
        /// excluded from hashed entries and from the directory walk.
        /// </summary>
        public const string ManifestFileName = "NativeWorkerPair.manifest";
        public const string ReportMetadataFileName = "NativeWorkerPairReport.json";

        /// <summary>
        /// First four bytes of every canonical encoding; TryDecode rejects input whose leading
        /// bytes differ.
        /// </summary>
        private static readonly byte[] Magic = { (byte)'N', (byte)'W', (byte)'P', (byte)'M' };
        /// <summary>
        /// No byte-order mark and throwOnInvalidBytes set, so invalid UTF-8 on decode or lone
        /// surrogates on encode raise exceptions instead of being replaced silently.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Set once in the constructor; exposed only through CanonicalBytes, which clones it so
        /// callers cannot alter the bytes that Digest was computed from.
        /// </summary>
        private readonly byte[] _canonicalBytes;

        public NativeWorkerPairBuildKind BuildKind { get; }
        public string PinnedUnityVersion { get; }
        public string VoxelPlayVersion { get; }
        public string SourceDigest { get; }
        public string ContentDigest { get; }
        public string PatchLockDigest { get; }
        public string Ni1DescriptorDigest { get; }
        public IReadOnlyList<NativeWorkerPairFileEntry> Entries { get; }
        public IReadOnlyList<NativeWorkerPairExecutable> Executables { get; }
        /// <summary>
        /// Returns a fresh copy on every call; repeated reads in a loop allocate each time.
        /// </summary>
        public byte[] CanonicalBytes { get { return (byte[])_canonicalBytes.Clone(); } }
        /// <summary>
        /// Lowercase hex SHA-256 of the canonical bytes, so two manifests with equal fields in any
        /// input order share one Digest.
        /// </summary>
        public string Digest { get; }

        public NativeWorkerPairManifest(
            NativeWorkerPairBuildKind buildKind,
            string pinnedUnityVersion,
            string voxelPlayVersion,
            string sourceDigest,
            string contentDigest,
            string patchLockDigest,
            string ni1DescriptorDigest,
            IEnumerable<NativeWorkerPairFileEntry> entries,
            IEnumerable<NativeWorkerPairExecutable> executables)
        {
            // Only the two named kinds are accepted; TryDecode casts a raw byte to this enum, so
            // any other byte value is rejected here.
            if (buildKind != NativeWorkerPairBuildKind.Development &&
                buildKind != NativeWorkerPairBuildKind.Release) {
                throw new ArgumentOutOfRangeException("buildKind");
            }
            ValidateMetadataString(pinnedUnityVersion, "pinnedUnityVersion");
            // The VoxelPlay version must be exactly the ordinal string 52.0; this runs before the
            // general metadata check, so a wrong value reports this message.
            if (!string.Equals(voxelPlayVersion, "52.0", StringComparison.Ordinal)) {
                throw new ArgumentException("The paired build must pin VoxelPlay 52.0.", "voxelPlayVersion");
            }
            ValidateMetadataString(voxelPlayVersion, "voxelPlayVersion");
            // All four metadata digests must be 64 lowercase hex characters and not all zero.
            ValidateDigest(sourceDigest, "sourceDigest", false);
            ValidateDigest(contentDigest, "contentDigest", false);
            ValidateDigest(patchLockDigest, "patchLockDigest", false);
            ValidateDigest(ni1DescriptorDigest, "ni1DescriptorDigest", false);
            // The NI1 digest must equal the string form of the current NativeExecutionContractV1
            // digest, so a manifest produced for another contract fails construction and therefore
            // decoding.
            if (!string.Equals(ni1DescriptorDigest,
                    NativeExecutionContractV1.Instance.Digest.ToString(), StringComparison.Ordinal)) {
                throw new ArgumentException("The NI1 descriptor digest is not the current native execution contract.", "ni1DescriptorDigest");
            }

            // Entries are materialized first because executable validation needs the final entry
            // paths to confirm each executable is listed.
            NativeWorkerPairFileEntry[] materializedEntries = MaterializeEntries(entries);
            NativeWorkerPairExecutable[] materializedExecutables = MaterializeExecutables(
                executables, materializedEntries);

            BuildKind = buildKind;
            PinnedUnityVersion = pinnedUnityVersion;
            VoxelPlayVersion = voxelPlayVersion;
            SourceDigest = sourceDigest;
            ContentDigest = contentDigest;
            PatchLockDigest = patchLockDigest;
            Ni1DescriptorDigest = ni1DescriptorDigest;
            Entries = Array.AsReadOnly(materializedEntries);
            Executables = Array.AsReadOnly(materializedExecutables);
            // EncodeCanonical is an instance method that reads the metadata properties, so the
            // assignments above must happen before this call or empty values would be encoded.
            _canonicalBytes = EncodeCanonical(materializedEntries, materializedExecutables);
            Digest = ComputeDigest(_canonicalBytes);
        }

        /// <summary>
        /// Decodes and verifies the canonical byte form only. Callers must make
        /// the semantic digest verdict authoritative before using the fields.
        /// </summary>
        public static bool TryDecode(byte[] bytes,
                                     out NativeWorkerPairManifest manifest,
                                     out string failure)
        {
            // Set before any check so every failing path leaves the out parameter null.
            manifest = null;
            if (bytes == null) {
                return Fail("Manifest bytes are required.", out failure);
            }
            // Ten bytes is the smallest prefix that can hold magic, version and entry count; the
            // upper limit matches the encoder's cap.
            if (bytes.Length < Magic.Length + 6 ||
                bytes.Length > MaximumCanonicalBytes) {
                return Fail("Manifest length is outside the supported bound.", out failure);
            }

            try {
                ManifestReader reader = new ManifestReader(bytes);
                for (int index = 0; index < Magic.Length; index += 1) {
                    if (reader.ReadByte() != Magic[index]) {
                        return Fail("Manifest magic is invalid.", out failure);
                    }
                }
                // Version is read little-endian, so version 1 appears as bytes 01 00.
                if (reader.ReadUInt16() != 1) {
                    return Fail("Manifest version is unsupported.", out failure);
                }

                uint entryCount = reader.ReadUInt32();
                // Checked before allocating the entries array so a forged count cannot force a
                // huge allocation.
                if (entryCount > (uint)MaximumEntries) {
                    return Fail("Manifest entry count exceeds the supported bound.", out failure);
                }
                // Cast without range checking; an unknown value is rejected by the constructor
                // with an ArgumentOutOfRangeException, which the ArgumentException handler below
                // catches.
                NativeWorkerPairBuildKind buildKind = (NativeWorkerPairBuildKind)reader.ReadByte();
                string pinnedUnityVersion = reader.ReadString(MaximumStringBytes);
                string voxelPlayVersion = reader.ReadString(MaximumStringBytes);
                // Digest metadata is stored as length-prefixed hex text limited to 64 bytes,
                // unlike entry digests, which are stored as 32 raw bytes.
                string sourceDigest = reader.ReadString(64);
                string contentDigest = reader.ReadString(64);
                string patchLockDigest = reader.ReadString(64);
                string ni1DescriptorDigest = reader.ReadString(64);
                NativeWorkerPairFileEntry[] entries = new NativeWorkerPairFileEntry[(int)entryCount];
                for (int index = 0; index < entries.Length; index += 1) {
                    string relativePath = reader.ReadString(MaximumStringBytes);
                    long length = reader.ReadInt64();
                    // Converts 32 raw bytes back to lowercase hex, so decoded entry digests are
                    // always in the form the encoder expects.
                    string sha256 = reader.ReadDigest();
                    entries[index] = new NativeWorkerPairFileEntry(relativePath, length, sha256);
                }

                byte executableCount = reader.ReadByte();
                // Any count other than four fails here, before reading roles; the constructor also
                // enforces four distinct known roles.
                if (executableCount != 4) {
                    return Fail("Manifest must name exactly four executable roles.", out failure);
                }
                NativeWorkerPairExecutable[] executables
                    = new NativeWorkerPairExecutable[(int)executableCount];
                for (int index = 0; index < executables.Length; index += 1) {
                    executables[index] = new NativeWorkerPairExecutable(
                        (NativeWorkerPairRole)reader.ReadByte(),
                        reader.ReadString(MaximumStringBytes));
                }
                // Input that parses fully but has extra bytes after the last executable is
                // rejected.
                if (!reader.AtEnd) {
                    return Fail("Manifest has trailing bytes.", out failure);
                }

                // Rebuilding through the constructor applies every semantic rule: pinned versions,
                // contract digest, uniqueness, metadata exclusion and executable membership.
                NativeWorkerPairManifest decoded = new NativeWorkerPairManifest(buildKind,
                    pinnedUnityVersion, voxelPlayVersion, sourceDigest, contentDigest,
                    patchLockDigest, ni1DescriptorDigest, entries, executables);
                // The constructor sorts entries by ordinal path and executables by role, so input
                // with those in another order, or any other encoding variation, re-encodes
                // differently and fails here.
                if (!BytesEqual(decoded._canonicalBytes, bytes)) {
                    return Fail("Manifest encoding is not canonical.", out failure);
                }
                manifest = decoded;
                failure = null;
                return true;
            }
            catch (DecoderFallbackException) {
                return Fail("Manifest encoding or metadata is invalid.", out failure);
            }
            catch (ArgumentException) {
                return Fail("Manifest encoding or metadata is invalid.", out failure);
            }
            catch (EndOfStreamException) {
                return Fail("Manifest encoding or metadata is invalid.", out failure);
            }
            catch (OverflowException) {
                return Fail("Manifest encoding or metadata is invalid.", out failure);
            }
        }

        public bool VerifyFiles(string absoluteRoot, out string failure)
        {
            // Convenience overload with a fresh 120-second deadline and no cancellation.
            return VerifyFiles(absoluteRoot,
                new NativeDeadline(TimeSpan.FromSeconds(120d)),
                CancellationToken.None, out failure);
        }

        /// <summary>
        /// Verifies exact files against one inherited fail-closed deadline and
        /// the caller's cancellation token.
        /// </summary>
        public bool VerifyFiles(string absoluteRoot,
                                NativeDeadline inheritedDeadline,
                                CancellationToken cancellationToken,
                                out string failure)
        {
            failure = null;
            // A null deadline is a programming error and throws rather than returning a failure
            // message.
            if (inheritedDeadline == null) {
                throw new ArgumentNullException("inheritedDeadline");
            }
            if (!CheckVerificationActive(inheritedDeadline, cancellationToken, out failure)) {
                return false;
            }
            // Relative roots are refused so the result cannot depend on the current directory.
            if (string.IsNullOrEmpty(absoluteRoot) || !Path.IsPathRooted(absoluteRoot)) {
                return Fail("An absolute package root is required.", out failure);
            }
            string root;
            string rootPrefix;
            try {
                string absoluteTargetRoot = Path.GetFullPath(absoluteRoot);
                string pathRoot = Path.GetPathRoot(absoluteTargetRoot);
                // Trailing separators are trimmed except when the path is a volume root; for
                // example /pkg/ becomes /pkg while / stays /, since trimming it would leave an
                // empty string.
                root = string.Equals(absoluteTargetRoot, pathRoot, PathComparison)
                    ? absoluteTargetRoot
                    : absoluteTargetRoot.TrimEnd(Path.DirectorySeparatorChar,
                        Path.AltDirectorySeparatorChar);
            }
            catch (ArgumentException) {
                return Fail("Package root path is invalid.", out failure);
            }
            catch (IOException) {
                return Fail("Package root path is invalid.", out failure);
            }
            catch (NotSupportedException) {
                return Fail("Package root path is invalid.", out failure);
            }
            // Falls back to the volume root if trimming produced an empty string.
            if (root.Length == 0) {
                root = Path.GetPathRoot(Path.GetFullPath(absoluteRoot));
            }
            if (!Directory.Exists(root)) {
                return Fail("Package root does not exist.", out failure);
            }
            // Every directory from the root up to its volume root is checked, so a package reached
            // through a linked ancestor is refused.
            if (!HasNoReparsePointInPath(root)) {
                return Fail("Package root resolves through a reparse point.", out failure);
            }
            // Adding a trailing separator makes the prefix test exact; /pkg becomes /pkg/, so a
            // sibling such as /pkg2/file does not pass as inside the root.
            rootPrefix = root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                ? root : root + Path.DirectorySeparatorChar;
            if (!CheckVerificationActive(inheritedDeadline, cancellationToken, out failure)) {
                return false;
            }

            // Keys are unique because the constructor rejected duplicate paths, so Add cannot
            // throw here.
            Dictionary<string, NativeWorkerPairFileEntry> expected
                = new Dictionary<string, NativeWorkerPairFileEntry>(StringComparer.Ordinal);
            foreach (NativeWorkerPairFileEntry entry in Entries) {
                expected.Add(entry.RelativePath, entry);
            }
            // Case-insensitive on every platform, so two files differing only in case are refused
            // even on case-sensitive file systems.
            HashSet<string> actualPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Explicit depth-first stack instead of recursion, so deep trees cannot exhaust the
            // call stack.
            Stack<string> directories = new Stack<string>();
            directories.Push(root);
            int entryCount = 0;
            try {
                while (directories.Count > 0) {
                    if (!CheckVerificationActive(inheritedDeadline, cancellationToken, out failure)) {
                        return false;
                    }
                    string directory = directories.Pop();
                    foreach (string child in Directory.EnumerateFileSystemEntries(directory)) {
                        if (!CheckVerificationActive(inheritedDeadline, cancellationToken, out failure)) {
                            return false;
                        }
                        entryCount += 1;
                        // The 300,000 cap counts directories as well as files and bounds total
                        // walk work apart from the deadline.
                        if (entryCount > 300000) {
                            return Fail("Package contains too many filesystem entries.", out failure);
                        }
                        FileAttributes attributes = File.GetAttributes(child);
                        // Any symbolic link or junction, file or directory, fails the whole check,
                        // so the walk never follows a link out of the package.
                        if ((attributes & FileAttributes.ReparsePoint) != 0) {
                            return Fail("Package contains a reparse point.", out failure);
                        }
                        // Directories are only queued, never matched against entries, so empty
                        // directories are allowed.
                        if ((attributes & FileAttributes.Directory) != 0) {
                            directories.Push(child);
                            continue;
                        }
                        string childFull = Path.GetFullPath(child);
                        // Defensive containment check on the resolved path, compared with the
                        // platform's path case rules.
                        if (!childFull.StartsWith(rootPrefix, PathComparison)) {
                            return Fail("Package file resolves outside its root.", out failure);
                        }
                        // Relative paths use forward slashes on every platform to match the form
                        // stored in the entries.
                        string relativePath = childFull.Substring(rootPrefix.Length)
                            .Replace(Path.DirectorySeparatorChar, '/');
                        // Only exact root-level names are skipped; a file with the same name in a
                        // subdirectory must appear as an entry.
                        if (IsRootMetadataFile(relativePath)) {
                            continue;
                        }
                        try {
                            NativeWorkerPairFileEntry.ValidateRelativePath(relativePath, "absoluteRoot");
                        }
                        catch (ArgumentException) {
                            return Fail("Package contains a noncanonical file path.", out failure);
                        }
                        // A failed Add means a path differing only in case was already seen in
                        // this walk.
                        if (!actualPaths.Add(relativePath)) {
                            return Fail("Package contains case-insensitive path aliases.", out failure);
                        }
                        NativeWorkerPairFileEntry expectedEntry;
                        // Lookup is ordinal, so a file whose case differs from its entry counts as
                        // unpaired.
                        if (!expected.TryGetValue(relativePath, out expectedEntry)) {
                            return Fail("Package contains an unpaired runtime file.", out failure);
                        }
                        if (!VerifySingleFile(child, expectedEntry, inheritedDeadline,
                                              cancellationToken, out failure)) {
                            // VerifySingleFile returns false with a null failure on content or
                            // attribute mismatches, so a generic message is supplied here;
                            // deadline and cancellation failures keep their own messages.
                            if (failure == null) {
                                failure = "A paired runtime file is missing, changed, or unreadable.";
                            }
                            return false;
                        }
                    }
                    if (!CheckVerificationActive(inheritedDeadline, cancellationToken, out failure)) {
                        return false;
                    }
                }
            }
            catch (IOException) {
                return Fail("Package files could not be enumerated safely.", out failure);
            }
            catch (UnauthorizedAccessException) {
                return Fail("Package files could not be enumerated safely.", out failure);
            }
            catch (ArgumentException) {
                return Fail("Package files could not be enumerated safely.", out failure);
            }
            catch (NotSupportedException) {
                return Fail("Package files could not be enumerated safely.", out failure);
            }
            if (!CheckVerificationActive(inheritedDeadline, cancellationToken, out failure)) {
                return false;
            }
            // Each recorded path was found in the expected set and recorded once, so equal counts
            // prove every expected entry was seen; a smaller count means missing files.
            if (actualPaths.Count != expected.Count) {
                return Fail("One or more paired runtime files are missing.", out failure);
            }
            if (!CheckVerificationActive(inheritedDeadline, cancellationToken, out failure)) {
                return false;
            }
            failure = null;
            return true;
        }

        /// <summary>
        /// Exactly four roles are recognised, which is why the executable list must hold exactly
        /// four items.
        /// </summary>
        internal static bool IsKnownRole(NativeWorkerPairRole role)
        {
            return role == NativeWorkerPairRole.Root || role == NativeWorkerPairRole.Worker ||
                   role == NativeWorkerPairRole.Server || role == NativeWorkerPairRole.WorkerServer;
        }

        private static NativeWorkerPairFileEntry[] MaterializeEntries(IEnumerable<NativeWorkerPairFileEntry> entries)
        {
            // Null input throws; an empty sequence is accepted here, but later checks fail it
            // because four executables must each match an entry.
            if (entries == null) {
                throw new ArgumentNullException("entries");
            }
            // Cap enumerator consumption before any LINQ material copy.
            List<NativeWorkerPairFileEntry> materialized
                = new List<NativeWorkerPairFileEntry>(Math.Min(MaximumEntries, 256));
            foreach (NativeWorkerPairFileEntry entry in entries) {
                if (entry == null) {
                    throw new ArgumentException("Manifest entries cannot contain null.", "entries");
                }
                // Checked before each Add, so the input enumerator is read at most one item past
                // the limit and an endless sequence still terminates.
                if (materialized.Count == MaximumEntries) {
                    throw new ArgumentException("Manifest entry count exceeds the supported bound.", "entries");
                }
                materialized.Add(entry);
            }
            // Ordinal sort fixes a single byte order for encoding, making the canonical bytes
            // independent of input order.
            materialized.Sort(delegate(NativeWorkerPairFileEntry left, NativeWorkerPairFileEntry right) {
                return StringComparer.Ordinal.Compare(left.RelativePath, right.RelativePath);
            });
            HashSet<string> caseInsensitivePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string previous = null;
            for (int index = 0; index < materialized.Count; index += 1) {
                string current = materialized[index].RelativePath;
                // After sorting, exact duplicates are adjacent, so comparing with the previous
                // path finds them; the case-insensitive set also catches aliases such as A.dll and
                // a.dll, which are not adjacent in ordinal order.
                if (string.Equals(previous, current, StringComparison.Ordinal) ||
                    !caseInsensitivePaths.Add(current)) {
                    throw new ArgumentException("Manifest paths must be unique without case-insensitive aliases.", "entries");
                }
                // Root manifest and report names cannot be entries, because VerifyFiles skips
                // those files during its walk.
                if (IsRootMetadataFile(current)) {
                    throw new ArgumentException("Manifest and report metadata cannot be included in the hashed entries.", "entries");
                }
                previous = current;
            }
            return materialized.ToArray();
        }

        private static NativeWorkerPairExecutable[] MaterializeExecutables(
            IEnumerable<NativeWorkerPairExecutable> executables,
            NativeWorkerPairFileEntry[] entries)
        {
            if (executables == null) {
                throw new ArgumentNullException("executables");
            }
            // Exactly four roles bound enumerator consumption before LINQ copy.
            List<NativeWorkerPairExecutable> materialized
                = new List<NativeWorkerPairExecutable>(4);
            HashSet<NativeWorkerPairRole> roles = new HashSet<NativeWorkerPairRole>();
            HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (NativeWorkerPairExecutable executable in executables) {
                // Null items, unknown roles and repeated roles all fail with one message; role
                // uniqueness is checked before the count limit.
                if (executable == null || !IsKnownRole(executable.Role) ||
                    !roles.Add(executable.Role)) {
                    throw new ArgumentException("Exactly one executable path per known role is required.", "executables");
                }
                if (materialized.Count == 4) {
                    throw new ArgumentException("Exactly four executable roles are required.", "executables");
                }
                // Paths are compared case-insensitively, so two roles cannot share a file through
                // a case alias.
                if (!paths.Add(executable.RelativePath)) {
                    throw new ArgumentException("Each executable role must use a distinct canonical path.", "executables");
                }
                materialized.Add(executable);
            }
            // Catches input with fewer than four items, since the loop only rejects surplus.
            if (materialized.Count != 4 ||
                roles.Count != 4) {
                throw new ArgumentException("Exactly four executable roles are required.", "executables");
            }
            // Membership is ordinal, so an executable path must match an entry path with identical
            // case.
            HashSet<string> entryPaths = new HashSet<string>(entries.Select(delegate(NativeWorkerPairFileEntry entry) {
                return entry.RelativePath;
            }), StringComparer.Ordinal);
            for (int index = 0; index < materialized.Count; index += 1) {
                if (!entryPaths.Contains(materialized[index].RelativePath)) {
                    throw new ArgumentException("Every role executable must be present in the paired file entries.", "executables");
                }
            }
            // Sorted by the role's byte value so executables encode in a fixed order regardless of
            // input order.
            materialized.Sort(delegate(NativeWorkerPairExecutable left, NativeWorkerPairExecutable right) {
                return ((byte)left.Role).CompareTo((byte)right.Role);
            });
            return materialized.ToArray();
        }

        private byte[] EncodeCanonical(NativeWorkerPairFileEntry[] entries,
                                       NativeWorkerPairExecutable[] executables)
        {
            // Size is computed in checked long arithmetic before allocating: fixed header of 4
            // magic, 2 version, 4 count and 1 kind bytes, six length-prefixed metadata strings,
            // and 1 byte for the executable count.
            long capacity = checked(Magic.Length + 2 + sizeof(uint) + 1 +
                EncodedStringLength(PinnedUnityVersion) + EncodedStringLength(VoxelPlayVersion) +
                EncodedStringLength(SourceDigest) + EncodedStringLength(ContentDigest) +
                EncodedStringLength(PatchLockDigest) + EncodedStringLength(Ni1DescriptorDigest) + 1);
            // Each entry adds a 4-byte length prefix, its UTF-8 path, 8 bytes of length and 32 raw
            // digest bytes; for example path bin/a.dll (9 bytes) adds 4 + 9 + 8 + 32 = 53 bytes.
            for (int index = 0; index < entries.Length; index += 1) {
                capacity = checked(capacity + EncodedStringLength(entries[index].RelativePath) +
                                   sizeof(long) + 32);
            }
            // Each executable adds a role byte plus a length-prefixed path.
            for (int index = 0; index < executables.Length; index += 1) {
                capacity = checked(capacity + 1 +
                                   EncodedStringLength(executables[index].RelativePath));
            }
            if (capacity > MaximumCanonicalBytes) {
                throw new ArgumentException("Canonical manifest exceeds the 64 MiB bound.");
            }

            // The exact computed capacity is passed in, so the stream does not grow while writing.
            using (MemoryStream output = new MemoryStream((int)capacity)) {
                output.Write(Magic, 0, Magic.Length);
                WriteUInt16(output, 1);
                WriteUInt32(output, checked((uint)entries.Length));
                output.WriteByte((byte)BuildKind);
                WriteString(output, PinnedUnityVersion);
                WriteString(output, VoxelPlayVersion);
                WriteString(output, SourceDigest);
                WriteString(output, ContentDigest);
                WriteString(output, PatchLockDigest);
                WriteString(output, Ni1DescriptorDigest);
                for (int index = 0; index < entries.Length; index += 1) {
                    NativeWorkerPairFileEntry entry = entries[index];
                    WriteString(output, entry.RelativePath);
                    WriteInt64(output, entry.Length);
                    // Entry digests are written as 32 raw bytes rather than 64 hex characters,
                    // halving their size.
                    byte[] digest = ParseDigest(entry.Sha256);
                    output.Write(digest, 0, digest.Length);
                    // Checked per entry as well as at the end, so oversized output stops early.
                    CheckCanonicalLength(output);
                }
                // The executable count fits in one byte because the constructor allows exactly
                // four.
                output.WriteByte((byte)executables.Length);
                for (int index = 0; index < executables.Length; index += 1) {
                    output.WriteByte((byte)executables[index].Role);
                    WriteString(output, executables[index].RelativePath);
                }
                CheckCanonicalLength(output);
                return output.ToArray();
            }
        }

        private static void WriteString(Stream stream, string value)
        {
            // Strict encoding throws on lone surrogates; the byte length, not the character
            // length, is what gets bounded and prefixed.
            byte[] bytes = StrictUtf8.GetBytes(value);
            if (bytes.Length > MaximumStringBytes) {
                throw new ArgumentException("Manifest string exceeds the supported bound.");
            }
            // Strings are written as a little-endian 4-byte byte count followed by the UTF-8
            // bytes.
            WriteUInt32(stream, checked((uint)bytes.Length));
            stream.Write(bytes, 0, bytes.Length);
            CheckCanonicalLength(stream);
        }

        private static void WriteUInt16(Stream stream, ushort value)
        {
            // Low byte first; for example 1 is written as 01 00.
            stream.WriteByte((byte)value);
            stream.WriteByte((byte)(value >> 8));
        }

        private static void WriteUInt32(Stream stream, uint value)
        {
            // Little-endian; for example 0x01020304 is written as 04 03 02 01.
            stream.WriteByte((byte)value);
            stream.WriteByte((byte)(value >> 8));
            stream.WriteByte((byte)(value >> 16));
            stream.WriteByte((byte)(value >> 24));
        }

        private static void WriteInt64(Stream stream, long value)
        {
            unchecked {
                // Negative values are written as their two's-complement bits, and ReadInt64
                // reverses this exactly.
                ulong bits = (ulong)value;
                for (int shift = 0; shift < 64; shift += 8) {
                    stream.WriteByte((byte)(bits >> shift));
                }
            }
        }

        private static void CheckCanonicalLength(Stream stream)
        {
            if (stream.Length > MaximumCanonicalBytes) {
                throw new ArgumentException("Canonical manifest exceeds the 64 MiB bound.");
            }
        }

        /// <summary>
        /// Converts the strict encoder's failure into an ArgumentException with a metadata message,
        /// so callers handle one exception type.
        /// </summary>
        internal static int StrictByteCount(string value)
        {
            try {
                return StrictUtf8.GetByteCount(value);
            }
            catch (EncoderFallbackException exception) {
                throw new ArgumentException("Metadata contains invalid Unicode.", exception);
            }
        }

        private static long EncodedStringLength(string value)
        {
            // Length prefix plus strict UTF-8 byte count; for example the string 52.0 contributes
            // 4 + 4 = 8 bytes.
            return checked(sizeof(uint) + StrictByteCount(value));
        }

        private static void ValidateMetadataString(string value, string parameterName)
        {
            // Null and empty strings are both rejected, as are strings above 4096 UTF-8 bytes.
            if (string.IsNullOrEmpty(value) ||
                StrictByteCount(value) > MaximumStringBytes) {
                throw new ArgumentException("A nonempty bounded UTF-8 metadata value is required.", parameterName);
            }
        }

        internal static void ValidateDigest(string value, string parameterName, bool allowZero)
        {
            // Requires exactly 64 characters, each 0-9 or a-f; uppercase hex is rejected, so only
            // one textual form of a digest is accepted.
            if (value == null || value.Length != 64) {
                throw new ArgumentException("A canonical lowercase SHA-256 digest is required.", parameterName);
            }
            bool nonzero = false;
            for (int index = 0; index < value.Length; index += 1) {
                char c = value[index];
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) {
                    throw new ArgumentException("A canonical lowercase SHA-256 digest is required.", parameterName);
                }
                if (c != '0') {
                    nonzero = true;
                }
            }
            // Unless allowZero is set, a digest made entirely of the character 0 is refused.
            if (!allowZero && !nonzero) {
                throw new ArgumentException("Zero digests are not valid manifest identities.", parameterName);
            }
        }

        private static byte[] ParseDigest(string value)
        {
            // Input must already be 64 lowercase hex characters; each pair of characters becomes
            // one byte.
            byte[] bytes = new byte[32];
            for (int index = 0; index < bytes.Length; index += 1) {
                bytes[index] = (byte)((HexNibble(value[index * 2]) << 4)
                                    | HexNibble(value[index * 2 + 1]));
            }
            return bytes;
        }

        private static int HexNibble(char value)
        {
            // Handles only 0-9 and a-f; for example the pair a7 gives (10 << 4) | 7 = 167.
            return value <= '9' ? value - '0' : value - 'a' + 10;
        }

        private static string ToDigestHex(byte[] bytes)
        {
            char[] chars = new char[bytes.Length * 2];
            for (int index = 0; index < bytes.Length; index += 1) {
                // High nibble first, always lowercase; byte 167 becomes the characters a and 7.
                chars[index * 2] = "0123456789abcdef"[bytes[index] >> 4];
                chars[index * 2 + 1] = "0123456789abcdef"[bytes[index] & 15];
            }
            return new string(chars);
        }

        private static string ComputeDigest(byte[] bytes)
        {
            // Hashes the whole canonical encoding, so any change in field order, content or length
            // changes Digest.
            using (SHA256 sha = SHA256.Create()) {
                return ToDigestHex(sha.ComputeHash(bytes));
            }
        }

        private static bool VerifySingleFile(string path,
                                             NativeWorkerPairFileEntry entry,
                                             NativeDeadline deadline,
                                             CancellationToken cancellationToken,
                                             out string failure)
        {
            failure = null;
            try {
                // Returns false with a null failure for attribute, size or digest mismatches; the
                // caller fills in a generic message.
                if (!CheckVerificationActive(deadline, cancellationToken, out failure)) {
                    return false;
                }
                FileAttributes attributes = File.GetAttributes(path);
                if ((attributes & FileAttributes.ReparsePoint) != 0 ||
                    (attributes & FileAttributes.Directory) != 0) {
                    return false;
                }
                // Cheap size check before opening the file avoids hashing files that cannot match.
                if (new FileInfo(path).Length != entry.Length) {
                    return false;
                }
                if (!CheckVerificationActive(deadline, cancellationToken, out failure)) {
                    return false;
                }
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read, 65536, FileOptions.SequentialScan))
                using (SHA256 hash = Environment.OSVersion.Platform == PlatformID.Win32NT
                    ? new WindowsNativeSha256() : SHA256.Create()) {
                    byte[] buffer = new byte[65536];
                    long observed = 0;
                    for (;;) {
                        if (!CheckVerificationActive(deadline, cancellationToken, out failure)) {
                            return false;
                        }
                        int read = stream.Read(buffer, 0, buffer.Length);
                        if (read == 0) {
                            break;
                        }
                        if (!CheckVerificationActive(deadline, cancellationToken, out failure)) {
                            return false;
                        }
                        // Stops as soon as more bytes than expected are read, so a file that grows
                        // during hashing is rejected without reading it all.
                        observed = checked(observed + read);
                        if (observed > entry.Length) {
                            return false;
                        }
                        // Output goes back into the same buffer, which TransformBlock allows; only
                        // the running hash state matters.
                        hash.TransformBlock(buffer, 0, read, buffer, 0);
                    }
                    if (!CheckVerificationActive(deadline, cancellationToken, out failure)) {
                        return false;
                    }
                    hash.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                    if (!CheckVerificationActive(deadline, cancellationToken, out failure)) {
                        return false;
                    }
                    string actualDigest = ToDigestHex(hash.Hash);
                    // The byte count is compared again because a file truncated after the size
                    // check would otherwise hash fewer bytes.
                    if (observed != entry.Length ||
                        !string.Equals(actualDigest, entry.Sha256, StringComparison.Ordinal)) {
                        return false;
                    }
                }
                // Attributes are read again after hashing, so a file replaced by a link or
                // directory during the read is rejected.
                attributes = File.GetAttributes(path);
                if ((attributes & FileAttributes.ReparsePoint) != 0 ||
                    (attributes & FileAttributes.Directory) != 0) {
                    return false;
                }
                return CheckVerificationActive(deadline, cancellationToken, out failure);
            }
            catch (IOException) {
                failure = "A paired runtime file is missing, changed, or unreadable.";
                return false;
            }
            catch (UnauthorizedAccessException) {
                failure = "A paired runtime file is missing, changed, or unreadable.";
                return false;
            }
            catch (ArgumentException) {
                failure = "A paired runtime file is missing, changed, or unreadable.";
                return false;
            }
            catch (NotSupportedException) {
                failure = "A paired runtime file is missing, changed, or unreadable.";
                return false;
            }
            catch (OverflowException) {
                failure = "A paired runtime file is missing, changed, or unreadable.";
                return false;
            }
            catch (CryptographicException) {
                failure = "A paired runtime file is missing, changed, or unreadable.";
                return false;
            }
            catch (DllNotFoundException) {
                failure = "A paired runtime file is missing, changed, or unreadable.";
                return false;
            }
            catch (EntryPointNotFoundException) {
                failure = "A paired runtime file is missing, changed, or unreadable.";
                return false;
            }
        }

        private static bool CheckVerificationActive(NativeDeadline deadline,
                                                    CancellationToken cancellationToken,
                                                    out string failure)
        {
            // Cancellation is checked before the deadline, so when both apply the cancellation
            // message is reported.
            if (cancellationToken.IsCancellationRequested) {
                return Fail("Package verification was canceled.", out failure);
            }
            if (deadline.IsExpired) {
                return Fail("Package verification deadline expired.", out failure);
            }
            failure = null;
            return true;
        }

        private static bool HasNoReparsePointInPath(string path)
        {
            // Walks from the given directory up through each parent to the volume root; a reparse
            // point at any level, or failure to read attributes, returns false.
            for (DirectoryInfo directory = new DirectoryInfo(path); directory != null; directory = directory.Parent) {
                try {
                    if ((directory.Attributes & FileAttributes.ReparsePoint) != 0) {
                        return false;
                    }
                }
                catch (IOException) {
                    return false;
                }
                catch (UnauthorizedAccessException) {
                    return false;
                }
                catch (ArgumentException) {
                    return false;
                }
            }
            return true;
        }

        private static bool IsRootMetadataFile(string relativePath)
        {
            // Exact ordinal comparison against the whole relative path, so only files directly in
            // the root match.
            return string.Equals(relativePath, ManifestFileName, StringComparison.Ordinal) ||
                   string.Equals(relativePath, ReportMetadataFileName, StringComparison.Ordinal);
        }

        private static StringComparison PathComparison {
            get {
                // Case-insensitive when the separator is a backslash, as on Windows; ordinal
                // otherwise.
                return Path.DirectorySeparatorChar == '\\'
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal;
            }
        }

        private static bool BytesEqual(byte[] left, byte[] right)
        {
            // Different lengths fail at once; otherwise bytes are compared one by one in order.
            if (left.Length != right.Length) {
                return false;
            }
            for (int index = 0; index < left.Length; index += 1) {
                if (left[index] != right[index]) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Sets the message and returns false so callers can write return Fail(...) in a single
        /// statement.
        /// </summary>
        private static bool Fail(string message, out string failure)
        {
            failure = message;
            return false;
        }

        /// <summary>
        /// A mutable struct: TryDecode keeps it in one local variable, so each Read call advances
        /// that local's offset; a copy would track its own position.
        /// </summary>
        private struct ManifestReader
        {
            private readonly byte[] _bytes;
            private int _offset;

            /// <summary>
            /// True only once every byte has been consumed; TryDecode uses it to reject trailing
            /// data.
            /// </summary>
            public bool AtEnd { get { return _offset == _bytes.Length; } }

            public ManifestReader(byte[] bytes)
            {
                _bytes = bytes;
                _offset = 0;
            }

            public byte ReadByte()
            {
                Require(1);
                return _bytes[_offset++];
            }

            public ushort ReadUInt16()
            {
                // C# evaluates operands left to right, so the first byte read becomes the low
                // byte, matching WriteUInt16.
                return (ushort)(ReadByte() | (ReadByte() << 8));
            }

            public uint ReadUInt32()
            {
                return (uint)(ReadByte() | (ReadByte() << 8) | (ReadByte() << 16) |
                              (ReadByte() << 24));
            }

            public long ReadInt64()
            {
                unchecked {
                    ulong value = 0;
                    for (int shift = 0; shift < 64; shift += 8) {
                        // Assembles eight bytes low to high, mirroring WriteInt64.
                        value |= (ulong)ReadByte() << shift;
                    }
                    return (long)value;
                }
            }

            public string ReadString(int maximumBytes)
            {
                uint length = ReadUInt32();
                // Length is bounded before Require, so a huge prefix fails with ArgumentException
                // instead of reaching the buffer check.
                if (length > (uint)maximumBytes || length > int.MaxValue) {
                    throw new ArgumentException("Manifest string length is invalid.");
                }
                Require((int)length);
                // Strict decoding throws DecoderFallbackException on invalid UTF-8, which
                // TryDecode reports as invalid encoding.
                string value = StrictUtf8.GetString(_bytes, _offset, (int)length);
                _offset += (int)length;
                return value;
            }

            public string ReadDigest()
            {
                // Entry digests are a fixed 32 raw bytes with no length prefix.
                Require(32);
                byte[] raw = new byte[32];
                Buffer.BlockCopy(_bytes, _offset, raw, 0, raw.Length);
                _offset += raw.Length;
                return ToDigestHex(raw);
            }

            private void Require(int count)
            {
                // Written as an offset-against-remaining comparison so _offset + count is never
                // computed and cannot overflow; reading past the end throws EndOfStreamException.
                if (count < 0 || _offset > _bytes.Length - count) {
                    throw new EndOfStreamException();
                }
            }
        }
    }
}
