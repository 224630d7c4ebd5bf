/*
 * Describes and checks progression saves. A header carries the schema, the game-pack identity and
 * the content hashes, and an image holds one snapshot per owner in owner order. Construction
 * rejects malformed data with exceptions, while Validate reports a mismatch with the loaded
 * content as an error code. Callers therefore build an image first and then ask whether it fits
 * the current registry.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Persistence
{
    public readonly struct ProgressionSaveHeader
    {
        /// <summary>
        /// Header construction accepts any non-zero version; only Validate insists on this exact
        /// value, so an image with another header version can be built but is reported as
        /// UnsupportedSchema.
        /// </summary>
        public const ushort CurrentSchemaVersion = 4;
        /// <summary>
        /// Rejects a zero schema, an invalid pack ID and any zero hash; the game-pack version is
        /// not checked here.
        /// </summary>
        public ProgressionSaveHeader(ushort schemaVersion, ContentKey gamePackId, SemanticVersion gamePackVersion, Hash256 packSetHash, Hash256 mappingHash, Hash256 contentHash)
        {
            if (schemaVersion == 0) throw new ArgumentOutOfRangeException(nameof(schemaVersion));
            if (!gamePackId.IsValid) throw new ArgumentException("Game-pack ID must be valid.", nameof(gamePackId));
            if (packSetHash.IsZero) throw new ArgumentException("Pack-set hash must be non-zero.", nameof(packSetHash));
            if (mappingHash.IsZero) throw new ArgumentException("Mapping hash must be non-zero.", nameof(mappingHash));
            if (contentHash.IsZero) throw new ArgumentException("Content hash must be non-zero.", nameof(contentHash));
            SchemaVersion=schemaVersion; GamePackId=gamePackId; GamePackVersion=gamePackVersion; PackSetHash=packSetHash; MappingHash=mappingHash; ContentHash=contentHash;
        }
        public ushort SchemaVersion{get;}
        public ContentKey GamePackId{get;}
        public SemanticVersion GamePackVersion{get;}
        public Hash256 PackSetHash{get;}
        public Hash256 MappingHash{get;}
        public Hash256 ContentHash{get;}
    }

    public sealed class ProgressionSaveImage
    {
        private readonly ProgressionSnapshot[] _progressions;

        /// <summary>
        /// Copies the snapshots, rejects null entries, sorts by Owner and then rejects repeats,
        /// which after sorting can only sit side by side. For example, owners 7, 3, 7 sort to 3, 7,
        /// 7, and the check at index 2 throws. Because duplicates never survive, the unstable
        /// Array.Sort still yields one fixed order.
        /// </summary>
        public ProgressionSaveImage(ProgressionSaveHeader header, IEnumerable<ProgressionSnapshot> progressions)
        {
            Header = header;
            _progressions = AbilityActorSaveState.CopyToArray(progressions);
            for (int i = 0; i < _progressions.Length; i++)
                if (_progressions[i] == null) throw new ArgumentException("Progression snapshots cannot contain null entries.", nameof(progressions));
            if (_progressions.Length > 1) Array.Sort(_progressions, (a,b)=>a.Owner.CompareTo(b.Owner));
            for (int i = 1; i < _progressions.Length; i++)
                if (_progressions[i].Owner == _progressions[i-1].Owner) throw new ArgumentException($"Progression owner {_progressions[i].Owner} appears more than once.", nameof(progressions));
        }

        public ProgressionSaveHeader Header { get; }
        /// <summary>
        /// Returns the sorted array typed as IReadOnlyList, so readers see entries ordered by
        /// Owner.
        /// </summary>
        public IReadOnlyList<ProgressionSnapshot> Progressions => _progressions;
    }

    public static class ProgressionSaveCompatibility
    {
        /// <summary>
        /// A null image or content and an invalid expected pack ID are caller errors and throw;
        /// everything else is reported as a code. Header fields are compared in a fixed order:
        /// schema, pack ID, pack version, pack set, mapping hash, content hash. The first mismatch
        /// wins, so an image wrong on both pack and content reports GamePackMismatch. Snapshot
        /// handles are walked only once the header matches, stopping at the first bad handle.
        /// </summary>
        public static ProgressionSaveCompatibilityError Validate(ProgressionSaveImage image, ContentKey expectedGamePackId, SemanticVersion expectedGamePackVersion, Hash256 expectedPackSetHash, FrozenContentRegistry content)
        {
            if (image == null) throw new ArgumentNullException(nameof(image));
            if (!expectedGamePackId.IsValid) throw new ArgumentException("Expected game-pack ID must be valid.", nameof(expectedGamePackId));
            if (content == null) throw new ArgumentNullException(nameof(content));
            ProgressionSaveHeader h=image.Header;
            if (h.SchemaVersion!=ProgressionSaveHeader.CurrentSchemaVersion) return ProgressionSaveCompatibilityError.UnsupportedSchema;
            if (h.GamePackId!=expectedGamePackId) return ProgressionSaveCompatibilityError.GamePackMismatch;
            if (h.GamePackVersion!=expectedGamePackVersion) return ProgressionSaveCompatibilityError.GamePackVersionMismatch;
            if (h.PackSetHash!=expectedPackSetHash) return ProgressionSaveCompatibilityError.PackSetMismatch;
            if (h.MappingHash!=content.MappingHash) return ProgressionSaveCompatibilityError.MappingMismatch;
            if (h.ContentHash!=content.ContentHash) return ProgressionSaveCompatibilityError.ContentMismatch;
            for (int p=0;p<image.Progressions.Count;p++)
            {
                ProgressionSnapshot progression=image.Progressions[p];
                for (int q=0;q<progression.Quests.Count;q++)
                {
                    QuestProgressEntry entry=progression.Quests[q];
                    // The outcome is only checked for non-active quests. An active quest passes
                    // whatever its outcome holds, while a finished one whose outcome names, say, a
                    // Technique returns InvalidContentHandle.
                    if (!IsKind(content, entry.Quest, ContentKind.Quest) || (entry.Status!=QuestProgressStatus.Active && !IsKind(content, entry.Outcome, ContentKind.QuestOutcome)))
                        return ProgressionSaveCompatibilityError.InvalidContentHandle;
                }
                for (int t=0;t<progression.Techniques.Count;t++)
                    if (!IsKind(content, progression.Techniques[t], ContentKind.Technique))
                        return ProgressionSaveCompatibilityError.InvalidContentHandle;
                for (int r=0;r<progression.Reputations.Count;r++)
                    if (!IsKind(content, progression.Reputations[r].Faction, ContentKind.Faction))
                        return ProgressionSaveCompatibilityError.InvalidContentHandle;
                for (int b=0;b<progression.Bonds.Count;b++)
                    if (!IsKind(content, progression.Bonds[b].Creature, ContentKind.Creature))
                        return ProgressionSaveCompatibilityError.InvalidContentHandle;
                for (int a=0;a<progression.Attributes.Count;a++)
                    if (!IsKind(content, progression.Attributes[a].Attribute, ContentKind.ActorAttribute))
                        return ProgressionSaveCompatibilityError.InvalidContentHandle;
            }
            return ProgressionSaveCompatibilityError.None;
        }

        /// <summary>
        /// A handle counts only if it is valid, its value does not exceed content.Count, and its
        /// declaration has the wanted kind. The bounds test comes first, so GetDeclaration runs
        /// only on values in that range.
        /// </summary>
        private static bool IsKind(FrozenContentRegistry content, ContentHandle handle, ContentKind kind) =>
            handle.IsValid && handle.Value <= content.Count && content.GetDeclaration(handle).Kind==kind;
    }

    /// <summary>
    /// Carries a ProgressionSaveError code alongside the message, so callers can branch on the
    /// failure without parsing text.
    /// </summary>
    public sealed class ProgressionSaveException : Exception
    {
        public ProgressionSaveException(ProgressionSaveError code, string message, Exception innerException=null) : base(message, innerException) { Code=code; }
        public ProgressionSaveError Code{get;}
    }
}
