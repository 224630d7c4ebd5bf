using System;
using System.IO;

namespace IxdeZa.Core.Persistence
{
    /// <summary>
    /// Saves world images through the atomic file system: the encoded image is written durably to
    /// path + ".tmp", decoded back from disk, then committed over the current file, which is kept
    /// as path + ".bak". Load reads the current file and falls back to the backup only when the
    /// current file is missing or unreadable. Owned captures write prepaid encoded buffers and
    /// need the system file system itself.
    /// </summary>
    public sealed class AtomicWorldSaveStore
    {
        private readonly IAtomicFileSystem _fileSystem;

        public AtomicWorldSaveStore(IAtomicFileSystem fileSystem)
        {
            _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        }

        public void Save(string path, WorldSaveImage image)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Save path is required.", nameof(path));
            if (image == null) throw new ArgumentNullException(nameof(image));
            // Encoding finishes before any file is touched, so an image that cannot be encoded
            // writes nothing.
            byte[] bytes = WorldSaveCodec.Encode(image);
            string temporary = path + ".tmp";
            try
            {
                _fileSystem.WriteDurable(temporary, bytes);
                WorldSaveCodec.Decode(_fileSystem.ReadAllBytes(temporary));
                _fileSystem.CommitTemp(temporary, path, path + ".bak");
            }
            catch (WorldSaveException) { throw; }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                throw new WorldSaveException(WorldSaveError.IoFailure, "The world save could not be written.", exception);
            }
        }

        public WorldRestorePackage Load(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Save path is required.", nameof(path));
            Exception? currentFailure = null;
            if (_fileSystem.Exists(path))
            {
                try { return new WorldRestorePackage(WorldSaveCodec.Decode(_fileSystem.ReadAllBytes(path)), WorldSaveRecoverySource.Current); }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                {
                    currentFailure = exception;
                }
            }
            string backup = path + ".bak";
            if (_fileSystem.Exists(backup))
            {
                try { return new WorldRestorePackage(WorldSaveCodec.Decode(_fileSystem.ReadAllBytes(backup)), WorldSaveRecoverySource.Backup); }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                {
                    currentFailure ??= exception;
                }
            }
            throw new WorldSaveException(WorldSaveError.NoRecoverableSave, "Neither the world save nor its backup could be read.", currentFailure);
        }

        /// <summary>
        /// Owned captures stream prepaid buffers straight to the disk, which only the system file
        /// system can do.
        /// </summary>
        internal void RequireOwnedEncodedSink()
        {
            if (!(_fileSystem is SystemAtomicFileSystem))
                throw new NotSupportedException("Owned encoded saves require the synchronous system atomic file system.");
        }

        internal bool SharesFileSystem(IAtomicFileSystem fileSystem) => ReferenceEquals(_fileSystem, fileSystem);

        /// <summary>
        /// Writes the first length bytes to path + ".tmp", compares them back from disk and commits
        /// them over the current file. writeStarted becomes true just before the commit, the first
        /// step that may touch the current file. With requireVerifiedWrite the committed file is
        /// compared once more.
        /// </summary>
        internal void SaveOwnedEncoded(string path, byte[] encoded, int length, byte[] verification,
            ref bool writeStarted, bool requireVerifiedWrite = false)
        {
            RequireOwnedEncodedSink();
            string temporary = path + ".tmp";
            try
            {
                ((SystemAtomicFileSystem)_fileSystem).WriteDurable(temporary, encoded, length);
                VerifyOwned(temporary, encoded, length, verification);
                writeStarted = true;
                _fileSystem.CommitTemp(temporary, path, path + ".bak");
                if (requireVerifiedWrite) VerifyOwned(path, encoded, length, verification);
            }
            catch (WorldSaveException) { throw; }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                throw new WorldSaveException(WorldSaveError.IoFailure, "The owned world save could not be written.", exception);
            }
        }

        /// <summary>
        /// Writes a generation slot in place (the manifest names it only after this returns) and
        /// compares it back from disk.
        /// </summary>
        internal void WriteAndVerifyOwnedSlot(string path, byte[] encoded, int length, byte[] verification)
        {
            RequireOwnedEncodedSink();
            try
            {
                ((SystemAtomicFileSystem)_fileSystem).WriteDurable(path, encoded, length);
                VerifyOwned(path, encoded, length, verification);
            }
            catch (WorldSaveException) { throw; }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                throw new WorldSaveException(WorldSaveError.IoFailure, "The owned save slot could not be written.", exception);
            }
        }

        /// <summary>
        /// Streams the file through the verification buffer, so no copy of the image is allocated.
        /// </summary>
        private static void VerifyOwned(string path, byte[] encoded, int length, byte[] verification)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1))
            {
                if (stream.Length != length)
                    throw new WorldSaveException(WorldSaveError.ChecksumMismatch, "The written world save has the wrong length.");
                int offset = 0;
                while (offset < length)
                {
                    int read = stream.Read(verification, 0, Math.Min(verification.Length, length - offset));
                    if (read == 0)
                        throw new WorldSaveException(WorldSaveError.ChecksumMismatch, "The written world save is truncated.");
                    for (int i = 0; i < read; i++)
                        if (verification[i] != encoded[offset + i])
                            throw new WorldSaveException(WorldSaveError.ChecksumMismatch, "The written world save differs from its image.");
                    offset += read;
                }
            }
        }
    }
}
