/*
 * Decides whether a stored world save may be loaded against the expected game pack and the loaded
 * frozen content registry. Header mismatches come back as a WorldSaveCompatibilityError code,
 * while caller mistakes such as an invalid expected ID or a null registry throw. Validate accepts
 * schema versions 4 and 6. The two ValidateGenerationAware overloads accept 5 and 7 and also check
 * the save's generation provenance; the image overload only unpacks a WorldSaveImage and defers to
 * the header overload.
 */
using System;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Persistence;

public static class WorldSaveCompatibility
{
    /// <summary>
    /// Checks run in a fixed order and the first failure wins, so a save from another pack whose
    /// content hash also differs reports GamePackMismatch, not ContentMismatch; reordering the
    /// checks changes which error callers see.
    /// </summary>
    public static WorldSaveCompatibilityError Validate(
        WorldSaveHeader header,
        ContentKey expectedGamePackId,
        SemanticVersion expectedGamePackVersion,
        Hash256 expectedPackSetHash,
        FrozenContentRegistry content)
    {
        // Argument problems are thrown before the header is read, so an invalid expected ID never
        // appears as a returned code.
        if (!expectedGamePackId.IsValid)
        {
            throw new ArgumentException(
                "Expected game-pack ID must be valid.", nameof(expectedGamePackId));
        }

        if (content is null)
        {
            throw new ArgumentNullException(nameof(content));
        }

        if (header.SchemaVersion != 4 && header.SchemaVersion != 6)
        {
            return WorldSaveCompatibilityError.UnsupportedSchema;
        }

        if (header.GamePackId != expectedGamePackId)
        {
            return WorldSaveCompatibilityError.GamePackMismatch;
        }

        if (header.GamePackVersion != expectedGamePackVersion)
        {
            return WorldSaveCompatibilityError.GamePackVersionMismatch;
        }

        if (header.PackSetHash != expectedPackSetHash)
        {
            return WorldSaveCompatibilityError.PackSetMismatch;
        }

        // Mapping and content hashes are taken from the registry rather than from the caller, so a
        // save passes only when its recorded hashes equal those of the registry being loaded.
        if (header.MappingHash != content.MappingHash)
        {
            return WorldSaveCompatibilityError.MappingMismatch;
        }

        if (header.ContentHash != content.ContentHash)
        {
            return WorldSaveCompatibilityError.ContentMismatch;
        }

        return WorldSaveCompatibilityError.None;
    }

    public static WorldSaveCompatibilityError ValidateGenerationAware(
        WorldSaveImage image,
        Network.WorldId expectedWorldId,
        ContentKey expectedGamePackId,
        SemanticVersion expectedGamePackVersion,
        Hash256 expectedPackSetHash,
        FrozenContentRegistry content)
    {
        if (image is null)
        {
            throw new ArgumentNullException(nameof(image));
        }

        return ValidateGenerationAware(
            image.Header,
            image.HasGenerationProvenance,
            image.GenerationProvenance,
            expectedWorldId,
            expectedGamePackId,
            expectedGamePackVersion,
            expectedPackSetHash,
            content);
    }

    public static WorldSaveCompatibilityError ValidateGenerationAware(
        WorldSaveHeader header,
        bool hasGenerationProvenance,
        in Generation.WorldGenerationProvenance generationProvenance,
        Network.WorldId expectedWorldId,
        ContentKey expectedGamePackId,
        SemanticVersion expectedGamePackVersion,
        Hash256 expectedPackSetHash,
        FrozenContentRegistry content)
    {
        if (!expectedWorldId.IsValid)
        {
            throw new ArgumentException("Expected world ID must be valid.", nameof(expectedWorldId));
        }

        if (!expectedGamePackId.IsValid)
        {
            throw new ArgumentException(
                "Expected game-pack ID must be valid.", nameof(expectedGamePackId));
        }

        if (content is null)
        {
            throw new ArgumentNullException(nameof(content));
        }

        // A save with schema 4 or 6 fails here with UnsupportedSchema, so a save passed to the
        // wrong method is rejected rather than partly checked.
        if (header.SchemaVersion != 5 &&
            header.SchemaVersion != 7)
        {
            return WorldSaveCompatibilityError.UnsupportedSchema;
        }

        if (header.GamePackId != expectedGamePackId)
        {
            return WorldSaveCompatibilityError.GamePackMismatch;
        }

        if (header.GamePackVersion != expectedGamePackVersion)
        {
            return WorldSaveCompatibilityError.GamePackVersionMismatch;
        }

        if (header.PackSetHash != expectedPackSetHash)
        {
            return WorldSaveCompatibilityError.PackSetMismatch;
        }

        if (header.MappingHash != content.MappingHash)
        {
            return WorldSaveCompatibilityError.MappingMismatch;
        }

        if (header.ContentHash != content.ContentHash)
        {
            return WorldSaveCompatibilityError.ContentMismatch;
        }

        // Provenance is examined only after every header check has passed, so a header mismatch
        // hides missing provenance.
        if (!hasGenerationProvenance)
        {
            return WorldSaveCompatibilityError.GenerationProvenanceMissing;
        }

        if (generationProvenance.WorldId != expectedWorldId)
        {
            return WorldSaveCompatibilityError.GenerationWorldMismatch;
        }

        try
        {
            // The resolved template is discarded; the call exists so that a
            // WorldGenerationContractException becomes GenerationTemplateMismatch. Any other
            // exception type propagates to the caller.
            generationProvenance.ResolveTemplate(content);
        }
        catch (Generation.WorldGenerationContractException)
        {
            return WorldSaveCompatibilityError.GenerationTemplateMismatch;
        }

        return WorldSaveCompatibilityError.None;
    }
}
