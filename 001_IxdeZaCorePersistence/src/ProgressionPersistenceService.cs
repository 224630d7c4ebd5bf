/*
 * Captures every progression into a save image, under a header that joins the game pack identity
 * and pack-set hash with the registry's mapping and content hashes. Restore replaces the whole
 * store with a package's progressions.
 */
using System;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Persistence;

public sealed class ProgressionPersistenceService
{
    public ProgressionSaveImage Capture(ContentKey gamePackId, SemanticVersion gamePackVersion, Hash256 packSetHash, FrozenContentRegistry content, ProgressionStore progressions)
    {
        if (content is null)
        {
            throw new ArgumentNullException(nameof(content));
        }

        if (progressions is null)
        {
            throw new ArgumentNullException(nameof(progressions));
        }

        return new ProgressionSaveImage(
            new ProgressionSaveHeader(
                4,
                gamePackId,
                gamePackVersion,
                packSetHash,
                content.MappingHash,
                content.ContentHash),
            progressions.CaptureAll());
    }

    public void CommitRestore(ProgressionRestorePackage package, ProgressionStore progressions)
    {
        if (package is null)
        {
            throw new ArgumentNullException(nameof(package));
        }

        if (progressions is null)
        {
            throw new ArgumentNullException(nameof(progressions));
        }

        // Nothing is checked against current content here; the package's progressions replace all
        // stored ones.
        progressions.ReplaceAll(package.Image.Progressions);
    }
}
