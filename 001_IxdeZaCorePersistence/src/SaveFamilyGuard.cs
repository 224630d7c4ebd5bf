/*
 * Blocks the legacy save path from touching a world that already has identity-aware save state. It
 * probes the coordinator manifest and a family marker file, each with its .bak and .tmp siblings.
 * If any probe shows that state, it throws SaveGenerationException with IncompatibleFamily. Probe
 * failures are turned into the same error, so a probe that cannot be completed blocks access
 * rather than allowing it.
 */
using System;
using System.IO;
using System.Security;

namespace IxdeZa.Core.Persistence
{
    public sealed class SaveFamilyGuard
    {
        private static readonly byte[] IdentityAwareMagic = { (byte)'W', (byte)'N', (byte)'I', (byte)'G' };
        private readonly IAtomicFileSystem _fileSystem;
        private readonly IAtomicFilePrefixReader _prefixReader;

        public SaveFamilyGuard(IAtomicFileSystem fileSystem)
        {
            _fileSystem=fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
            // When the file system also implements IAtomicFilePrefixReader, probes read only the
            // leading bytes instead of whole files.
            _prefixReader=fileSystem as IAtomicFilePrefixReader;
        }

        public void ThrowIfLegacyAccessIsUnsafe(string basePath)
        {
            if (string.IsNullOrWhiteSpace(basePath)) throw new ArgumentException("Save base path is required.", nameof(basePath));
            // SaveGenerationException derives from IOException, so the first catch rethrows it
            // untouched. Without that catch, the filtered catch would wrap a deliberate rejection
            // in a second IncompatibleFamily error.
            try
            {
                string coordinatorManifest=WorldSaveGenerationCoordinator.GetManifestPath(basePath);
                RejectIdentityAwareManifest(coordinatorManifest);
                RejectIdentityAwareManifest(coordinatorManifest + ".bak");
                RejectIdentityAwareManifest(coordinatorManifest + ".tmp");

                string familyMarker=basePath + ".wnfamily";
                RejectFamilyMarker(familyMarker);
                RejectFamilyMarker(familyMarker + ".bak");
                RejectFamilyMarker(familyMarker + ".tmp");
            }
            catch (SaveGenerationException) { throw; }
            catch (Exception exception) when (
                exception is IOException || exception is InvalidDataException || exception is UnauthorizedAccessException || exception is SecurityException)
            {
                throw new SaveGenerationException(SaveGenerationError.IncompatibleFamily,
                    "The save family could not be established safely. Legacy access is blocked.", exception);
            }
        }

        /// <summary>
        /// A manifest blocks access only if it exists, holds at least as many bytes as
        /// IdentityAwareMagic, and starts with exactly those bytes. A missing, shorter or
        /// differently headed file lets the legacy coordinator proceed.
        /// </summary>
        private void RejectIdentityAwareManifest(string path)
        {
            if (!TryReadPrefix(path, IdentityAwareMagic.Length, out byte[] prefix)) return;
            if (prefix.Length < IdentityAwareMagic.Length) return;
            for (int i=0;i<IdentityAwareMagic.Length;i++) if (prefix[i]!=IdentityAwareMagic[i]) return;
            throw new SaveGenerationException(SaveGenerationError.IncompatibleFamily,
                "An identity-aware save manifest is present. The legacy save coordinator cannot access this world.");
        }

        private void RejectFamilyMarker(string path)
        {
            // Asking for zero bytes turns the probe into an existence check: any marker file at
            // all blocks access, whatever it contains.
            if (!TryReadPrefix(path, 0, out _)) return;
            throw new SaveGenerationException(SaveGenerationError.IncompatibleFamily,
                "Identity-aware save-family state is present. The legacy save coordinator cannot access this world.");
        }

        /// <summary>
        /// Checks the prefix reader's answer against its contract: not found must come with a null
        /// prefix, and found with a non-null one no longer than requested. A breach becomes
        /// InvalidDataException, which the caller maps to IncompatibleFamily. The fallback reads
        /// the whole file and keeps at most maximumBytes, so a 2-byte file asked for 4 yields a
        /// 2-byte prefix.
        /// </summary>
        private bool TryReadPrefix(string path, int maximumBytes, out byte[] prefix)
        {
            if (_prefixReader != null)
            {
                bool found=_prefixReader.TryReadPrefix(path, maximumBytes, out prefix);
                if ((!found && prefix!=null) || (found && (prefix==null || prefix.Length>maximumBytes)))
                    throw new InvalidDataException("The atomic file prefix reader returned an invalid probe result.");
                return found;
            }
            if (!_fileSystem.Exists(path)) { prefix=null; return false; }
            if (maximumBytes==0) { prefix=Array.Empty<byte>(); return true; }
            byte[] all=_fileSystem.ReadAllBytes(path);
            int count=Math.Min(maximumBytes, all.Length);
            prefix=new byte[count];
            if (count>0) Buffer.BlockCopy(all, 0, prefix, 0, count);
            return true;
        }
    }
}
