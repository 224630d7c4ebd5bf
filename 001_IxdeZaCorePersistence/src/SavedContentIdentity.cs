using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Generation;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Persistence
{
    /// <summary>Identity comparison between a saved world and the active pack set.</summary>
    public static class SavedContentIdentity
    {
        /// <summary>
        /// Checks run from coarsest to finest, and the first mismatch wins. A world whose pack,
        /// mapping and content all differ reports only PackChanged.
        /// </summary>
        public static SavedContentCompatibility Classify(WorldSaveHeader header, ActiveWorldPackSet packs)
        {
            if (packs == null) throw new ArgumentNullException(nameof(packs));
            if (header.GamePackId != packs.RootManifest.Id ||
                header.GamePackVersion != packs.RootManifest.Version ||
                header.PackSetHash != packs.PackSetHash) return SavedContentCompatibility.PackChanged;
            // Mapping is compared before content, so a world differing in both is reported as
            // MappingChanged.
            if (header.MappingHash != packs.Content.MappingHash) return SavedContentCompatibility.MappingChanged;
            if (header.ContentHash != packs.Content.NativeContentHash) return SavedContentCompatibility.ContentChanged;
            return SavedContentCompatibility.Match;
        }

        /// <summary>Read a world's identity without opening its chunk data. Reads the manifest,
        /// falling back to the backup.</summary>
        public static bool TryPeek(string basePath, out WorldSaveHeader header)
        {
            return TryPeek(basePath, out header, out _);
        }

        public static bool TryPeek(string basePath, out WorldSaveHeader header, out WorldGenerationProvenance[] provenances)
        {
            // The backup manifest is read only when the current one cannot be. The second attempt
            // overwrites whatever outputs the first left.
            var reader = new IdentityAwareGenerationCandidateReader(new SystemBoundedAtomicFileSystem());
            return reader.TryPeekWorldIdentity(basePath, IdentityAwareManifestSource.Current, out header, out provenances)
                || reader.TryPeekWorldIdentity(basePath, IdentityAwareManifestSource.Backup, out header, out provenances);
        }

        /// <summary>
        /// Generation templates whose current source hash differs from the one recorded in the
        /// world's provenance, keyed by template and mapped to the recorded hash.
        ///
        /// A template recorded with more than one source hash is left out of the result.
        /// </summary>
        public static Dictionary<ContentKey, Hash256> ChangedTemplateSources(
            IReadOnlyList<WorldGenerationProvenance> provenances, FrozenContentRegistry content)
        {
            if (content == null) throw new ArgumentNullException(nameof(content));
            var recorded = new Dictionary<ContentKey, Hash256>();
            var disputed = new HashSet<ContentKey>();
            // A null provenance list yields an empty result, but content must still be non-null.
            if (provenances == null) return recorded;

            for (int i = 0; i < provenances.Count; i++)
            {
                var p = provenances[i];
                // Invalid entries, keys the registry no longer resolves, and non-template
                // declarations never reach the result.
                if (!p.IsValid || !content.TryResolve(p.TemplateKey, out var handle)) continue;
                if (content.GetDeclaration(handle).Kind != ContentKind.GenerationTemplate) continue;
                // The first recorded hash is kept. Disputed keys are removed only after the loop,
                // so a later entry matching the first hash cannot re-add a key already found to
                // conflict.
                if (recorded.TryGetValue(p.TemplateKey, out var earlier)) { if (earlier != p.TemplateSourceHash) disputed.Add(p.TemplateKey); }
                else recorded.Add(p.TemplateKey, p.TemplateSourceHash);
            }

            foreach (var key in disputed) recorded.Remove(key);

            // Keys are collected first because a Dictionary cannot be modified while it is being
            // enumerated.
            var unchanged = new List<ContentKey>();
            foreach (var pair in recorded)
            {
                // Resolve is used here because every remaining key already resolved against this
                // same registry in the loop above.
                if (content.GetDeclaration(content.Resolve(pair.Key)).SourceHash == pair.Value) unchanged.Add(pair.Key);
            }
            foreach (var key in unchanged) recorded.Remove(key);
            return recorded;
        }

        /// <summary>Classification that also checks the world's recorded content layout.</summary>
        public static SavedContentCompatibility Classify(string basePath, WorldSaveHeader header, ActiveWorldPackSet packs)
            => Evaluate(basePath, header, packs, out _, out _);

        /// <summary>The state of an existing world relative to the packs a player could load it
        /// with: whether the catalogue still holds everything the world's records name, and
        /// whether what it holds is what the world was saved with. A world that cannot be read
        /// returns Unknown.</summary>
        public static SavedContentCompatibility Inspect(string basePath, ActiveWorldPackSet packs)
        {
            if (packs == null) throw new ArgumentNullException(nameof(packs));
            return TryPeek(basePath, out var header) ? Classify(basePath, header, packs) : SavedContentCompatibility.Unknown;
        }

        /// <summary>Classification, plus the layout currently on disk and the keys its world
        /// needs but that are missing, for the places that must act on the answer.</summary>
        private static SavedContentCompatibility Evaluate(string basePath, WorldSaveHeader header,
            ActiveWorldPackSet packs, out WorldContentLayout? layout, out List<ContentKey>? missingKeys)
        {
            layout = null;
            missingKeys = null;
            var headerResult = Classify(header, packs);
            // On PackChanged the layout is never read, so layout and missingKeys stay null.
            if (headerResult == SavedContentCompatibility.PackChanged) return headerResult;

            // Indices are only comparable inside one mapping identity.
            if (!WorldContentLayout.TryRead(basePath, out var current) || current.LineageMappingHash != header.MappingHash)
                return headerResult;
            layout = current;

            // Missing keys outrank every header result except PackChanged.
            missingKeys = current.MissingFrom(packs.Content);
            if (missingKeys.Count > 0) return SavedContentCompatibility.KeysRemoved;
            // The header result here is Match, ContentChanged or MappingChanged. A changed mapping
            // whose recorded keys are all still present becomes KeysAdded.
            if (headerResult is SavedContentCompatibility.Match or SavedContentCompatibility.ContentChanged)
                return headerResult;
            return SavedContentCompatibility.KeysAdded;
        }

        /// <summary>
        /// Record, on a world just created, the content layout every later open of it is checked
        /// against. Only when neither the mapping nor the content identity has been adopted.
        ///
        /// Best effort: without the layout the next open uses the header's identity directly.
        /// </summary>
        public static bool TryRecordNewWorldLayout(string basePath, FrozenContentRegistry content)
        {
            if (content == null) throw new ArgumentNullException(nameof(content));
            if (content.IsMappingIdentityAdopted || content.IsContentIdentityAdopted) return false;
            return TryWrite(basePath, WorldContentLayout.CreateFor(content));
        }

        /// <summary>A failed write leaves the world as it was.</summary>
        private static bool TryWrite(string basePath, WorldContentLayout layout)
        {
            // Only I/O, access and not-supported failures are turned into false. Any other
            // exception propagates.
            try { layout.Write(basePath); return true; }
            catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException or NotSupportedException) { return false; }
        }

        /// <summary>
        /// The packs to activate for loading an existing world, after reconciling them with that
        /// world's identity.
        ///
        /// Added keys are re-arranged so the world's own handles keep meaning what they meant when it
        /// was saved. A removed key cannot be placated by renumbering, because something in the world
        /// still refers to it — it is reported, and the caller gets the unchanged packs.
        /// </summary>
        public static ActiveWorldPackSet PrepareLoadActivation(string basePath, ActiveWorldPackSet packs,
            out SavedContentCompatibility compatibility)
            => PrepareLoadActivation(basePath, packs, out compatibility, out _);

        public static ActiveWorldPackSet PrepareLoadActivation(string basePath, ActiveWorldPackSet packs,
            out SavedContentCompatibility compatibility, out IReadOnlyList<ContentKey> missingKeys)
        {
            if (packs == null) throw new ArgumentNullException(nameof(packs));
            missingKeys = Array.Empty<ContentKey>();

            // A world with no readable header cannot be classified against this pack set.
            if (!TryPeek(basePath, out var header, out var provenances))
            {
                // The packs are returned untouched and missingKeys stays empty.
                compatibility = SavedContentCompatibility.Unknown;
                return packs;
            }

            compatibility = Evaluate(basePath, header, packs, out var layout, out var missing);
            // Evaluate returns KeysRemoved only after assigning missingKeys, so it is non-null
            // here.
            if (compatibility == SavedContentCompatibility.KeysRemoved) { missingKeys = missing!; return packs; }
            if (compatibility == SavedContentCompatibility.KeysAdded)
            {
                // KeysAdded is only returned once layout has been assigned.
                var arranged = packs.ArrangeForSavedLayout(
                    layout!.Keys, header.MappingHash, header.ContentHash,
                    ChangedTemplateSources(provenances, packs.Content));
                // The check runs before anything is written, so a failed arrangement leaves the
                // on-disk layout as it was.
                if (!layout.IsPrefixOf(arranged.Content))
                    throw new InvalidOperationException("The re-arranged content does not keep the world's recorded handles.");
                // Carry the re-arranged mapping onto the on-disk layout before UI/save paths see
                // the changed identity.
                var updated = layout.ExtendedWith(arranged.Content);
                // A new layout is written only when ExtendedWith returned a different instance.
                // Unlike TryWrite, a failure here propagates, so arranged packs are never returned
                // with an unrecorded layout.
                if (!ReferenceEquals(updated, layout)) updated.Write(basePath);
                return arranged;
            }
            if (compatibility is SavedContentCompatibility.Match or SavedContentCompatibility.ContentChanged)
            {
                // A layout that is missing, unreadable or from another mapping lineage is replaced
                // by one built from the active packs. This is best effort, and the result is
                // ignored.
                if (layout is null) TryWrite(basePath, WorldContentLayout.CreateFor(packs.Content));
                // Only ContentChanged adopts the saved hashes, passing the templates whose sources
                // changed since the world recorded them.
                return compatibility == SavedContentCompatibility.ContentChanged
                    ? packs.AdoptSavedContentIdentity(header.MappingHash, header.ContentHash,
                        ChangedTemplateSources(provenances, packs.Content))
                    : packs;
            }
            // PackChanged, and MappingChanged without a usable layout, fall through with the packs
            // unchanged.
            return packs;
        }
    }
}
