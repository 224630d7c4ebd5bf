/*
 * Manages offline world save slots as subdirectories of one root folder. It lists slots with their
 * load status, creates uniquely named slots, resolves a slot for loading, deletes one and stores a
 * per-slot character name. Every slot argument is reduced to a single leaf name, resolved under
 * the root and refused if the path or an ancestor is a reparse point. An entry's status comes from
 * the slot's generation manifest, the active world image read at its exact length and hash, the
 * decoded header's pack and an optional content check. Expected I/O and data failures become
 * disabled entries rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Persistence;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Returned by CreateNew and ResolveLoad. BasePath is the "world" stem inside the slot
    /// directory, and Infinite mirrors whether a "world.infinite" marker file exists there.
    /// </summary>
    internal readonly struct IxdeZaOfflineWorldLocation
    {
        internal IxdeZaOfflineWorldLocation(string worldSlot, string displayName, string basePath,
            IxdeZaBuiltInPack pack, WorldGameplayMode mode, WorldId worldId, bool infinite = true)
        {
            WorldSlot = worldSlot;
            DisplayName = displayName;
            BasePath = basePath;
            Pack = pack;
            Mode = mode;
            WorldId = worldId;
            Infinite = infinite;
        }

        internal string WorldSlot { get; }
        internal string DisplayName { get; }
        internal string BasePath { get; }
        internal IxdeZaBuiltInPack Pack { get; }
        internal WorldGameplayMode Mode { get; }
        internal WorldId WorldId { get; }
        internal bool Infinite { get; }
    }

    /// <summary>Path-contained catalog authority over the public BasicWorld save slots.</summary>
    internal sealed class IxdeZaOfflineWorldCatalog
    {
        internal const string WorldBaseFileName = "world";
        internal const int MaximumDisplayNameLength = 48;
        /// <summary>
        /// Separates the display name from the generated identity suffix. SafeDisplayNameFromSlot
        /// splits on the last occurrence of this separator.
        /// </summary>
        const string GeneratedSlotSeparator = "--";
        const string CharacterNameFileName = "character.name";
        /// <summary>
        /// This is a full path with no trailing separator unless it is a path root, so appending
        /// one separator gives the containment prefix that ResolveContainedDirectory checks.
        /// </summary>
        readonly string _rootPath;
        // On Windows the filesystem is case-insensitive, so paths must be
        // compared case-insensitively; elsewhere they must not be.
        readonly StringComparison _pathComparison =
            Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        /// <summary>
        /// Supplies each new world's identity. The one-argument constructor passes Guid.NewGuid,
        /// and an empty Guid aborts creation.
        /// </summary>
        readonly Func<Guid> _allocateWorldId;
        readonly SystemBoundedAtomicFileSystem _fileSystem = new SystemBoundedAtomicFileSystem();

        internal IxdeZaOfflineWorldCatalog(string rootPath)
            : this(rootPath, Guid.NewGuid) { }

        /// <summary>
        /// These status texts appear on list entries: the first keeps a slot loadable, while the
        /// other two go with CanLoad false.
        /// </summary>
        internal const string OutdatedContentStatus =
            "Nội dung cũ hơn bản game, có thể gặp lỗi khi chơi";
        internal const string ChangedMappingStatus =
            "Tạo trước khi danh sách nội dung thay đổi, không mở được";
        internal const string RemovedContentStatus =
            "Dùng nội dung đã bị gỡ khỏi bản game, không mở được";

        /// <summary>Current-game content compatibility check for a save slot. When it is absent
        /// the catalog simply reports Compatible.</summary>
        internal Func<IxdeZaBuiltInPack, string, WorldSaveHeader, SavedContentCompatibility> ContentCheck { get; set; }

        internal IxdeZaOfflineWorldCatalog(string rootPath, Func<Guid> allocateWorldId)
        {
            _allocateWorldId = allocateWorldId ?? throw new ArgumentNullException(nameof(allocateWorldId));
            if (string.IsNullOrWhiteSpace(rootPath))
                throw new ArgumentException("A world catalog root is required.", nameof(rootPath));
            // A relative root becomes absolute against the current directory once, here, so a
            // later working-directory change does not move the catalog.
            _rootPath = TrimEndingSeparator(Path.GetFullPath(rootPath));
        }

        internal string RootPath => _rootPath;

        internal IReadOnlyList<IxdeZaWorldEntry> ReadEntries()
        {
            var result = new List<IxdeZaWorldEntry>();
            // A missing root lists as empty and is not created here; only CreateNew creates it.
            if (!Directory.Exists(_rootPath)) return Array.Empty<IxdeZaWorldEntry>();
            // An existing ancestor-only redirection is a hostile catalog, never an empty one.
            EnsureNoExistingReparsePoint(_rootPath);
            foreach (string directory in Directory.EnumerateDirectories(_rootPath, "*", SearchOption.TopDirectoryOnly))
            {
                string slot = Path.GetFileName(TrimEndingSeparator(directory));
                // ReadEntry turns most data problems into disabled entries itself. This catch
                // handles what escapes it, such as a slot name that fails validation or a
                // directory that vanished mid-listing.
                try { result.Add(ReadEntry(slot)); }
                catch (Exception exception) when (IsCatalogFailure(exception))
                {
                    Debug.LogWarning("IxdeZa catalog skipped metadata for slot '"
                        + slot + "': " + exception);
                    // The fallback entry cannot load, is attributed to the Basic pack and Explorer
                    // mode, and takes its name from the slot text alone.
                    result.Add(new IxdeZaWorldEntry(
                        slot, SafeDisplayNameFromSlot(slot), IxdeZaBuiltInPack.Basic,
                        false, "Không thể đọc dữ liệu thế giới này.",
                        WorldGameplayMode.Explorer));
                }
            }
            if (result.Count == 0) return Array.Empty<IxdeZaWorldEntry>();
            result.Sort(CompareEntries);
            return result.ToArray();
        }

        static int CompareEntries(IxdeZaWorldEntry left, IxdeZaWorldEntry right)
        {
            // Entries sort by display name ignoring case, then by exact slot text, so worlds
            // sharing a name still get a stable order.
            int byName = StringComparer.OrdinalIgnoreCase.Compare(left.DisplayName, right.DisplayName);
            if (byName != 0) return byName;
            return StringComparer.Ordinal.Compare(left.WorldSlot, right.WorldSlot);
        }

        internal IxdeZaOfflineWorldLocation CreateNew(string displayName, IxdeZaBuiltInPack pack,
            WorldGameplayMode mode = WorldGameplayMode.Explorer, bool infinite = true)
        {
            string name = ValidateDisplayName(displayName);
            if (!Enum.IsDefined(typeof(IxdeZaBuiltInPack), pack)) throw new ArgumentOutOfRangeException(nameof(pack));
            ValidateMode(mode);
            EnsureSafeRootForCreation();

            // The slot carries a collision-resistant suffix after the display name.
            for (int attempt = 0; attempt < 8; ++attempt)
            {
                Guid identity = _allocateWorldId();
                if (identity == Guid.Empty)
                    throw new InvalidOperationException("World identity allocation returned an invalid ID.");
                string slot = name + GeneratedSlotSeparator + identity.ToString("N");
                string directory = ResolveContainedDirectory(slot, false);
                if (!Directory.Exists(directory))
                {
                    // The new directory is checked for redirection after creation. The marker file
                    // is written only for infinite worlds, and ResolveLoad reads it back.
                    Directory.CreateDirectory(directory);
                    EnsureNoExistingReparsePoint(directory);
                    if (infinite) File.WriteAllText(Path.Combine(directory, "world.infinite"), "true");
                    // Nothing in this method writes save data; the location only names the "world"
                    // stem inside the new directory.
                    return new IxdeZaOfflineWorldLocation(slot, name, Path.Combine(directory, WorldBaseFileName), pack, mode, new WorldId(identity), infinite);
                }
            }
            throw new IOException("Could not allocate a unique local world slot.");
        }

        internal IxdeZaOfflineWorldLocation ResolveLoad(string worldSlot)
        {
            // Loading goes through ReadEntry, so the same manifest, hash and content checks gate
            // it; read failures are rethrown as InvalidOperationException with the cause attached.
            string slot = ValidateWorldSlot(worldSlot);
            IxdeZaWorldEntry entry;
            try { entry = ReadEntry(slot); }
            catch (Exception exception) when (IsCatalogFailure(exception))
            { throw new InvalidOperationException("Không thể đọc dữ liệu thế giới này.", exception); }
            // A refused entry surfaces its own status message, or a generic one when it has none.
            if (!entry.CanLoad) throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(entry.StatusMessage)
                    ? "The selected world cannot be loaded." : entry.StatusMessage);
            string directory = ResolveContainedDirectory(slot, true);
            string loadBase = Path.Combine(directory, WorldBaseFileName);
            // The catalog entry has already validated this exact manifest's active image hash and header.
            bool infinite = File.Exists(Path.Combine(directory, "world.infinite"));
            // The manifest is read again here to obtain the WorldId for the returned location.
            IdentityAwareGenerationManifest manifest = new IdentityAwareWorldFamilyIntent(_fileSystem)
                .ReadExistingManifestHint(loadBase);
            return new IxdeZaOfflineWorldLocation(slot, entry.DisplayName, loadBase,
                entry.Pack, entry.Mode, manifest.WorldId, infinite);
        }

        internal void Delete(string worldSlot)
        {
            string slot = ValidateWorldSlot(worldSlot);
            // Only the exact stored slot is accepted. Surrounding spaces, a trailing dot or a "~"
            // name short enough to be an 8.3 short name are refused, because Windows can resolve
            // such names to a different directory.
            if (!string.Equals(slot, worldSlot, StringComparison.Ordinal) ||
                slot.EndsWith(".", StringComparison.Ordinal) || (slot.Contains("~") && slot.Length <= 12))
                throw new ArgumentException("Deletion requires an exact, unaliased catalog slot.", nameof(worldSlot));
            // The first listing validates the directory before any lock file can be created.
            string directory = ResolveContainedDirectory(slot, true);
            ReadDeletableFiles(directory);
            // A world held by a live load keeps its base lock; deletion never destroys it.
            string targetLock = Path.Combine(directory, WorldBaseFileName) + ".lock";
            // Remembered so that a lock file created only by this attempt is removed again if
            // deletion does not commit.
            bool targetLockWasPresent = File.Exists(targetLock);
            // Only delete sharing is granted. While this handle is open, no other handle can read
            // or write the lock, and the open itself fails if an existing handle does not permit
            // this access.
            using (var targetLockHandle = new FileStream(targetLock, FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.Delete))
            {
                var exclusiveHandles = new List<FileStream>();
                bool committedDeletion = false;
                try
                {
                    // Containment and redirection are checked again after the lock is held,
                    // because the directory could have changed in between.
                    ResolveContainedDirectory(slot, true);
                    string[] files = ReadDeletableFiles(directory);
                    foreach (string file in files)
                        if (!string.Equals(file, targetLock, _pathComparison))
                            exclusiveHandles.Add(new FileStream(file, FileMode.Open,
                                FileAccess.ReadWrite, FileShare.Delete));
                    // Handles are held through removal.
                    string[] second = ReadDeletableFiles(directory);
                    // The second sorted listing must match the first item by item, so any file
                    // added or removed between listing and locking aborts the deletion.
                    if (!AreFileListsEqual(files, second))
                        throw new IOException("The selected world changed while preparing deletion.");
                    // Set before the first delete, so after a partial failure the finally block no
                    // longer removes a lock that this attempt created.
                    committedDeletion = true;
                    foreach (string file in files)
                        if (!string.Equals(file, targetLock, _pathComparison)) File.Delete(file);
                    // The lock is deleted last, while its own handle is still open, which delete
                    // sharing permits.
                    File.Delete(targetLock);
                }
                finally
                {
                    foreach (FileStream handle in exclusiveHandles) handle.Dispose();
                    if (!targetLockWasPresent && !committedDeletion) File.Delete(targetLock);
                }
            }
            // The delete is non-recursive, so it throws if anything appeared in the directory
            // after the files were removed.
            Directory.Delete(directory, false);
        }

        /// <summary>
        /// Returns the slot's entries sorted ordinally so two listings can be compared item by
        /// item. It throws if there are more than 256 entries or any entry is a directory, a
        /// reparse point or read-only.
        /// </summary>
        static string[] ReadDeletableFiles(string directory)
        {
            EnsureNoExistingReparsePoint(directory);
            string[] entries = Directory.GetFileSystemEntries(directory);
            // The catalog has a bounded file window. Any unexpected entry refuses rather
            // than opening or deleting it.
            if (entries.Length > 256) throw new IOException(
                "The selected world contains too many files for bounded deletion.");
            foreach (string entry in entries)
                if ((File.GetAttributes(entry) & (FileAttributes.Directory | FileAttributes.ReparsePoint | FileAttributes.ReadOnly)) != 0)
                    throw new IOException(
                        "World deletion requires ordinary writable files without redirected or nested directories.");
            Array.Sort(entries, StringComparer.Ordinal);
            return entries;
        }

        /// <summary>
        /// Builds the list entry for one slot. Manifest, hash and decode problems return a disabled
        /// entry with a specific status, while slot validation and path containment failures
        /// propagate to the caller.
        /// </summary>
        IxdeZaWorldEntry ReadEntry(string worldSlot)
        {
            string slot = ValidateWorldSlot(worldSlot);
            string basePath = Path.Combine(ResolveContainedDirectory(slot, true), WorldBaseFileName);
            IdentityAwareGenerationManifest manifest;
            string activeWorld;
            byte[] worldBytes;
            try
            {
                manifest = new IdentityAwareWorldFamilyIntent(_fileSystem).ReadExistingManifestHint(basePath);
                // The manifest's declared world length is checked against read limits before any
                // bytes are read.
                IdentityAwareGenerationReadLimits.ValidateEncodedLength(IdentityAwareBundleKind.World, manifest.World.EncodedLength);
            }
            catch (WorldFamilyIntentException) { return Disabled(slot, "Thế giới chưa được lưu hoàn chỉnh hoặc dữ liệu định danh bị hỏng."); }
            catch (Exception exception) when (exception is IdentityAwareGenerationException or IdentityAwareGenerationCandidateReadException)
            { return Disabled(slot, "Dữ liệu thế giới bị hỏng hoặc không tương thích."); }

            if (manifest.Mode != WorldGameplayMode.Explorer && manifest.Mode != WorldGameplayMode.Survival)
                return Disabled(slot, "Chế độ chơi của thế giới không được hỗ trợ.");
            activeWorld = WorldSaveGenerationCoordinator.GetWorldSlotPath(basePath, manifest.Slot);
            try
            {
                // The minimum and maximum are both the declared length, so a file of any other
                // length fails. The checked casts throw for lengths beyond the int range.
                worldBytes = _fileSystem.ReadBounded(activeWorld, checked((int)manifest.World.EncodedLength), checked((int)manifest.World.EncodedLength));
                if (Hash256.Compute(worldBytes) != manifest.World.Hash) return Disabled(slot, "Dữ liệu thế giới không khớp manifest.");
            }
            catch (Exception exception) when (IsCatalogFailure(exception))
            { return Disabled(slot, "Dữ liệu thế giới bị thiếu hoặc không đọc được."); }
            try
            {
                WorldSaveImage image = IdentityAwareWorldBundle.DecodeActiveWorld(manifest, worldBytes);
            // Only the three built-in pack ids resolve; any other id disables the slot.
            if (!TryResolvePack(image.Header.GamePackId, out IxdeZaBuiltInPack pack))
                return Disabled(slot, "Gói nội dung của thế giới không được hỗ trợ.");
            bool canLoad = true;
            string status = null;
            SavedContentCompatibility compatibility =
                CheckContent(pack, basePath, image.Header);
            // Newer addressable or same-version structural content stays loadable with a warning.
            // Changed addresses or missing content blocks loading. Any other result, including
            // Compatible, leaves the status null.
            if (compatibility == SavedContentCompatibility.NewerAddressable
                || compatibility == SavedContentCompatibility.SameVersionStructural)
                status = OutdatedContentStatus;
            else if (compatibility == SavedContentCompatibility.SameVersionChangedAddresses)
            { canLoad = false; status = ChangedMappingStatus; }
            else if (compatibility == SavedContentCompatibility.CurrentMissingOrUnsupported)
            { canLoad = false; status = RemovedContentStatus; }
            // The shown name is derived from the slot text, not from the save header.
            return new IxdeZaWorldEntry(slot, SafeDisplayNameFromSlot(slot), pack,
                canLoad, status, manifest.Mode);
            }
            catch (Exception exception) when (IsCatalogFailure(exception))
            { return Disabled(slot, "Dữ liệu thế giới bị hỏng hoặc không tương thích."); }
        }

        /// <summary>
        /// Without a check, or when the check throws, the result is Compatible; the throwing case
        /// also logs a warning.
        /// </summary>
        SavedContentCompatibility CheckContent(IxdeZaBuiltInPack pack,
            string basePath, WorldSaveHeader header)
        {
            if (ContentCheck == null) return SavedContentCompatibility.Compatible;
            try { return ContentCheck(pack, basePath, header); }
            catch (Exception exception)
            {
                Debug.LogWarning("IxdeZa catalog content check failed: " + exception.Message);
                return SavedContentCompatibility.Compatible;
            }
        }

        IxdeZaWorldEntry Disabled(string slot, string message) =>
            new(slot, SafeDisplayNameFromSlot(slot), IxdeZaBuiltInPack.Basic, false, message, WorldGameplayMode.Explorer);

        /// <summary>
        /// Maps a slot to its full directory and refuses any result not strictly inside the root.
        /// For example, root "C:\Saves" requires the prefix "C:\Saves\", which the root itself does
        /// not match.
        /// </summary>
        string ResolveContainedDirectory(string worldSlot, bool requireExisting)
        {
            string slot = ValidateWorldSlot(worldSlot);
            EnsureNoExistingReparsePoint(_rootPath);
            string candidate = TrimEndingSeparator(Path.GetFullPath(Path.Combine(_rootPath, slot)));
            string expectedParent = _rootPath + Path.DirectorySeparatorChar;
            if (!candidate.StartsWith(expectedParent, _pathComparison))
                throw new ArgumentException("The world slot escapes the local catalog.", nameof(worldSlot));
            if (requireExisting && !Directory.Exists(candidate))
                throw new DirectoryNotFoundException("The selected world slot no longer exists.");
            // The slot directory itself is also checked for redirection when it exists.
            if (Directory.Exists(candidate)) EnsureNoExistingReparsePoint(candidate);
            return candidate;
        }

        /// <summary>
        /// Walks up to the nearest existing ancestor and checks it and its parents before creating
        /// the root. It checks again once the root exists.
        /// </summary>
        void EnsureSafeRootForCreation()
        {
            string existingAncestor = _rootPath;
            while (!Directory.Exists(existingAncestor) &&
                   Directory.GetParent(existingAncestor) is DirectoryInfo parent)
                existingAncestor = parent.FullName;
            EnsureNoExistingReparsePoint(existingAncestor);
            Directory.CreateDirectory(_rootPath);
            EnsureNoExistingReparsePoint(_rootPath);
        }

        /// <summary>
        /// Starts at the path itself when it is an existing directory, otherwise at its parent, and
        /// examines each level up to the top for the reparse-point attribute.
        /// </summary>
        static void EnsureNoExistingReparsePoint(string path)
        {
            string full = Path.GetFullPath(path);
            var cursor = Directory.Exists(full) ? new DirectoryInfo(full) : Directory.GetParent(full);
            while (cursor != null)
            {
                if ((cursor.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("World catalog paths cannot cross redirected directories.");
                cursor = cursor.Parent;
            }
        }

        static bool TryResolvePack(ContentKey rootPackId, out IxdeZaBuiltInPack pack)
        {
            if (rootPackId == BuiltInWorldPackIds.Basic) { pack = IxdeZaBuiltInPack.Basic; return true; }
            if (rootPackId == BuiltInWorldPackIds.Survival) { pack = IxdeZaBuiltInPack.Survival; return true; }
            if (rootPackId == BuiltInWorldPackIds.Isekai) { pack = IxdeZaBuiltInPack.Isekai; return true; }
            pack = IxdeZaBuiltInPack.Basic; return false;
        }

        /// <summary>
        /// Trims surrounding whitespace, then refuses names longer than 48 characters and names
        /// with control characters, invalid filename characters or a trailing dot.
        /// </summary>
        static string ValidateDisplayName(string displayName)
        {
            if (string.IsNullOrWhiteSpace(displayName)) throw new ArgumentException("A world name is required.", nameof(displayName));
            string trimmed = displayName.Trim();
            if (trimmed.Length > MaximumDisplayNameLength) throw new ArgumentException("A world name cannot exceed 48 characters.", nameof(displayName));
            if (ContainsControlCharacter(trimmed)) throw new ArgumentException("A world name contains unsupported characters.", nameof(displayName));
            if (trimmed.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                trimmed.EndsWith(".", StringComparison.Ordinal) || trimmed.EndsWith(" ", StringComparison.Ordinal))
                throw new ArgumentException("A world name contains unsupported filename characters.", nameof(displayName));
            return trimmed;
        }

        /// <summary>
        /// Trims the input and accepts only a single leaf name: not "." or "..", not rooted, with
        /// neither separator and no invalid filename characters.
        /// </summary>
        static string ValidateWorldSlot(string worldSlot)
        {
            if (string.IsNullOrWhiteSpace(worldSlot)) throw new ArgumentException("A world slot is required.", nameof(worldSlot));
            // Because of this trim, " slot " resolves to "slot"; Delete compares against the
            // untrimmed input to refuse such names.
            string slot = worldSlot.Trim();
            if (slot == "." || slot == ".." || Path.IsPathRooted(slot) ||
                slot.IndexOf(Path.DirectorySeparatorChar) >= 0 || slot.IndexOf(Path.AltDirectorySeparatorChar) >= 0 ||
                !string.Equals(Path.GetFileName(slot), slot, StringComparison.Ordinal) ||
                slot.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new ArgumentException("The world slot must be a safe catalog leaf token.", nameof(worldSlot));
            return slot;
        }

        static void ValidateMode(WorldGameplayMode mode)
        {
            if (mode != WorldGameplayMode.Explorer && mode != WorldGameplayMode.Survival)
                throw new ArgumentOutOfRangeException(nameof(mode));
        }

        /// <summary>
        /// Writes the normalized name next to the base file. It does nothing for an empty name, a
        /// blank path or a missing directory, and write errors propagate.
        /// </summary>
        internal static void WriteCharacterName(string basePath, string characterName)
        {
            string normalized = IxdeZaOfflineWorldRequest.NormalizeCharacterName(characterName);
            if (normalized.Length == 0 || string.IsNullOrWhiteSpace(basePath)) return;
            string directory = Path.GetDirectoryName(Path.GetFullPath(basePath));
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory)) return;
            File.WriteAllText(Path.Combine(directory, CharacterNameFileName), normalized);
        }

        /// <summary>
        /// Returns an empty string instead of throwing when the path is blank or the file is
        /// missing, larger than 1024 bytes or unreadable.
        /// </summary>
        internal static string ReadCharacterName(string basePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(basePath)) return string.Empty;
                string directory = Path.GetDirectoryName(Path.GetFullPath(basePath));
                if (string.IsNullOrEmpty(directory)) return string.Empty;
                string file = Path.Combine(directory, CharacterNameFileName);
                if (!File.Exists(file) || new FileInfo(file).Length > 1024) return string.Empty;
                return IxdeZaOfflineWorldRequest.NormalizeCharacterName(File.ReadAllText(file));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
            { return string.Empty; }
        }

        /// <summary>
        /// Strips a generated suffix only when exactly 32 characters follow the last separator and
        /// some text precedes it. For example, "Home--" plus 32 hex digits gives "Home", while
        /// "a--b" stays whole; the result is capped at 48 characters.
        /// </summary>
        static string SafeDisplayNameFromSlot(string slot)
        {
            int separator = slot.LastIndexOf(GeneratedSlotSeparator, StringComparison.Ordinal);
            string visible = separator > 0 && slot.Length - separator - GeneratedSlotSeparator.Length == 32
                ? slot.Substring(0, separator) : slot;
            if (string.IsNullOrWhiteSpace(visible)) return "Thế giới không đọc được";
            visible = visible.Trim();
            return visible.Length <= MaximumDisplayNameLength ? visible : visible.Substring(0, MaximumDisplayNameLength);
        }

        /// <summary>
        /// A path that is its own root, such as a drive root, keeps its separator; any other path
        /// loses trailing separators.
        /// </summary>
        static string TrimEndingSeparator(string path)
        {
            string root = Path.GetPathRoot(path);
            if (string.Equals(path, root, StringComparison.OrdinalIgnoreCase)) return path;
            return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// The comparison is order-sensitive, which is why ReadDeletableFiles returns sorted
        /// arrays.
        /// </summary>
        static bool AreFileListsEqual(string[] left, string[] right)
        {
            if (left.Length != right.Length) return false;
            for (int index = 0; index < left.Length; ++index)
                if (!string.Equals(left[index], right[index], StringComparison.Ordinal)) return false;
            return true;
        }

        static bool ContainsControlCharacter(string value)
        {
            for (int index = 0; index < value.Length; ++index)
                if (char.IsControl(value[index])) return true;
            return false;
        }

        /// <summary>
        /// These failures become disabled entries or a wrapped load error; other exception types
        /// propagate. A bounded read of a file shorter than its exact length is InvalidDataException.
        /// </summary>
        static bool IsCatalogFailure(Exception exception) =>
            exception is WorldFamilyIntentException or IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or InvalidOperationException;
    }
}
