/*
 * Writes an inventory image in three steps: it encodes the image, durably writes a temp file
 * beside the target, and decodes that file back as a check. Only after that check passes does it
 * commit the temp file over the target, keeping the previous file as the backup. Loading reads the
 * target first and falls back to the backup, reporting which one it used. Both paths go through
 * the injected atomic file system, and file-access failures surface as InventorySaveException.
 */
using System;
using System.IO;

namespace IxdeZa.Core.Persistence
{
    /// <summary>
    /// Saves inventory images through the atomic file system, as AtomicWorldSaveStore does for
    /// worlds: a verified temp file committed over the current one, which is kept as the backup
    /// that Load falls back to.
    /// </summary>
    public sealed class AtomicInventorySaveStore
    {
        private readonly IAtomicFileSystem _fileSystem;

        public AtomicInventorySaveStore(IAtomicFileSystem fileSystem)
        {
            _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        }

        public void Save(string path, InventorySaveImage image)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Save path is required.", nameof(path));
            if (image == null) throw new ArgumentNullException(nameof(image));
            byte[] bytes = InventorySaveCodec.Encode(image);
            string temporary = path + ".tmp";
            try
            {
                _fileSystem.WriteDurable(temporary, bytes);
                // Decoding the temp file before the commit means a write that lands corrupt never
                // replaces the current save: a decode failure ends Save before CommitTemp, so the
                // target and backup stay as they were.
                InventorySaveCodec.Decode(_fileSystem.ReadAllBytes(temporary));
                _fileSystem.CommitTemp(temporary, path, path + ".bak");
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                throw new InventorySaveException(InventorySaveError.IoFailure, "The inventory save could not be written.", exception);
            }
        }

        public InventoryRestorePackage Load(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Save path is required.", nameof(path));
            Exception? failure = null;
            // Current is tried before the backup, so the backup is used only when the current file
            // is absent or unreadable.
            foreach (var (candidate, source) in new[] { (path, WorldSaveRecoverySource.Current), (path + ".bak", WorldSaveRecoverySource.Backup) })
            {
                if (!_fileSystem.Exists(candidate)) continue;
                try { return new InventoryRestorePackage(InventorySaveCodec.Decode(_fileSystem.ReadAllBytes(candidate)), source); }
                catch (Exception exception) when (exception is InventorySaveException || exception is IOException || exception is UnauthorizedAccessException)
                {
                    // Only the first failure is kept as the inner exception. When neither file
                    // exists it stays null.
                    failure ??= exception;
                }
            }
            throw new InventorySaveException(InventorySaveError.NoRecoverableSave, "Neither the inventory save nor its backup could be read.", failure);
        }
    }
}
