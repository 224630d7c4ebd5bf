/*
 * Writes and reads the ability persistence blob. The blob holds a magic number, a header tying it
 * to one game pack and content registry, one section per ability actor, presence-flagged
 * length-prefixed embedded checkpoints, and a 32-byte hash trailer over the body. Encode writes a
 * prepared image, EncodeFromAuthorities captures and checks live authorities first, and
 * EncodeEmpty writes a header with no actors. Reading starts in
 * ValidateMetaAndCompatibilityRangeCore, which verifies the trailer, scans each actor section into
 * ActorStreamSlice offsets and checks content. DecodeIntoAuthorities then revisits those offsets
 * to restore authorities, while DecodeRange builds a full image instead. The schema number decides
 * which fields and sections exist.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Core.Persistence
{
    /// <summary>
    /// Holds no mutable state: every stream, buffer and scratch list is created inside one call, so
    /// concurrent calls on different inputs share nothing but the constants below.
    /// </summary>
    public static class AbilitySaveCodec
    {
        /// <summary>
        /// Written first and compared first by ReadHeader; a mismatch is reported as InvalidFormat
        /// before the schema number is even read.
        /// </summary>
        private const uint Magic = 1111576151U;
        /// <summary>
        /// Byte length of every hash field and of the trailer. The count - HashLength body length
        /// and the 2 + 32 skip in ValidateFormulaGraphAndTicksFromStream both depend on this value.
        /// </summary>
        private const int HashLength = 32;
        /// <summary>
        /// Upper bound, in UTF-8 bytes, for every length-prefixed string; WriteString and
        /// ReadString apply the same bound and both also refuse a zero length.
        /// </summary>
        private const int MaximumIdentityStringBytes = 256;
        /// <summary>
        /// Cap on actor sections, checked on encode before any actor is written and by ReadCount
        /// when ReadHeader reads the actor count.
        /// </summary>
        private const int MaximumActorCount = 100000;
        /// <summary>
        /// Cap on each per-actor list: EnsureLimit applies it on encode and ReadCount on decode.
        /// Loadouts (6) and formula cells (24) use tighter caps at read time.
        /// </summary>
        private const int MaximumEntryCount = 100000;

        /// <summary>
        /// Writes an already-built image without consulting any authority, registry or definition
        /// set; only the schema, the counts and the string lengths are checked. Reconnect-scope
        /// images are written as schema 8 and every other scope as schema 15, which decides whether
        /// owner poses and the schema-9-and-later checkpoint sections appear.
        /// </summary>
        public static byte[] Encode(AbilitySaveImage image)
        {
            if (image == null) throw new ArgumentNullException("image");
            // Only images that claim schema 15 are accepted, even though a Reconnect image is then
            // written as schema 8 below.
            if (image.Header.SchemaVersion != 15)
                throw new AbilitySaveException(AbilitySaveError.UnsupportedSchema,
                    string.Format(CultureInfo.InvariantCulture, "Ability schema v{0} cannot be encoded by the v{1} codec.",
                        image.Header.SchemaVersion, (ushort)15));
            // Checked before any byte is written, so an oversize image fails without building a
            // partial stream.
            if (image.Actors.Count > MaximumActorCount) throw Limit("Ability actor count exceeds the encode limit.");
            // Scratch buffer that SaveGenerationCodec.WriteHash uses for every hash written below;
            // it is also passed on to the checkpoint codecs.
            var hash = new byte[HashLength];
            // leaveOpen on the writer keeps the MemoryStream usable after the writer is disposed;
            // the finished body is handed to FinalizeBodyWithSha256Trailer while both are still in
            // scope.
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                // Header order is magic, schema, scope byte, pack ID, pack version, three hashes,
                // then the actor count. Because Reconnect maps to schema 8, a reconnect blob
                // carries 8 on disk and leaves out the schema-10 owner pose and every section
                // gated on schema 9 or later.
                writer.Write(Magic); ushort encodedSchema = image.Header.Scope == AbilityPersistenceScope.Reconnect ? (ushort)8 : (ushort)15; WriteHeader(writer, encodedSchema, image.Header.Scope, image.Header.GamePackId, image.Header.GamePackVersion, image.Header.PackSetHash, image.Header.MappingHash, image.Header.ContentHash, hash); writer.Write(image.Actors.Count);
                for (int actorIndex = 0; actorIndex < image.Actors.Count; actorIndex++)
                {
                    AbilityActorSaveState actor = image.Actors[actorIndex];
                    // The four ability lists are bounded by EnsureLimit before anything for this
                    // actor reaches the stream.
                    EnsureLimit(actor.Resources.Count, "resource"); EnsureLimit(actor.UnlockedAbilities.Count, "unlock"); EnsureLimit(actor.Cooldowns.Count, "cooldown"); EnsureLimit(actor.Statuses.Count, "status");
                    // On the read side BodyOffset points just after these two fields, at the
                    // resource count.
                    writer.Write(actor.Actor.Value); writer.Write(actor.Revision); writer.Write(actor.Resources.Count);
                    for (int resourceIndex = 0; resourceIndex < actor.Resources.Count; resourceIndex++)
                    {
                        // Each resource occupies 8 bytes (uint handle, int value);
                        // ValidateFormulaGraphAndTicksFromStream skips resources as 8 * count, so
                        // this pair layout must stay fixed.
                        writer.Write(actor.Resources[resourceIndex].Resource.Value);
                        writer.Write(actor.Resources[resourceIndex].Value);
                    }

                    writer.Write(actor.UnlockedAbilities.Count);
                    for (int unlockIndex = 0; unlockIndex < actor.UnlockedAbilities.Count; unlockIndex++)
                        writer.Write(actor.UnlockedAbilities[unlockIndex].Value);

                    writer.Write(actor.Cooldowns.Count);
                    for (int cooldownIndex = 0; cooldownIndex < actor.Cooldowns.Count; cooldownIndex++)
                    {
                        // Image cooldowns already hold remaining ticks relative to the capture, so
                        // they are written as they are, with no tick arithmetic.
                        writer.Write(actor.Cooldowns[cooldownIndex].Ability.Value);
                        writer.Write(actor.Cooldowns[cooldownIndex].RemainingTicks);
                    }

                    writer.Write(actor.Statuses.Count);
                    for (int statusIndex = 0; statusIndex < actor.Statuses.Count; statusIndex++)
                    {
                        AbilityStatusSaveState status = actor.Statuses[statusIndex];
                        // Status layout: handle, authored flag, authored handle, formula ID,
                        // formula revision, source actor, stacks, remaining ticks, persistence
                        // byte. All four invocation fields are written whatever the invocation
                        // kind, because ReadInvocation always consumes all four.
                        writer.Write(status.Status.Value);
                        writer.Write(status.SourceInvocation.IsAuthored);
                        writer.Write(status.SourceInvocation.AuthoredAbility.Value);
                        writer.Write(status.SourceInvocation.FormulaId.Value);
                        writer.Write(status.SourceInvocation.FormulaRevision);
                        writer.Write(status.SourceActor.Value);
                        writer.Write(status.Stacks);
                        writer.Write(status.RemainingTicks);
                        writer.Write((byte)status.Persistence);
                    }
                    // Formula drafts open the schema-2 part of the section;
                    // ScanAndValidateActorSection records FormulaOffset at this count.
                    writer.Write(actor.Formulas.Count);
                    for (int formulaIndex = 0; formulaIndex < actor.Formulas.Count; formulaIndex++)
                    {
                        AbilityFormulaSaveState f = actor.Formulas[formulaIndex];
                        writer.Write(f.Id.Value); writer.Write(f.Revision);
                        // WriteString refuses an empty string, so every formula in the image needs
                        // a display name of at least one byte.
                        WriteString(writer, f.DisplayName);
                        // One-byte marker, 0 or 1, followed by the template key only when it is 1;
                        // readers reject any other marker value.
                        writer.Write((byte)(f.SourceTemplateKey.HasValue ? 1 : 0));
                        if (f.SourceTemplateKey.HasValue) WriteString(writer, f.SourceTemplateKey.Value.Value);
                        // Compiler version and compiled hash are copied from the image; the scan
                        // later rejects a compiler version of 0.
                        writer.Write(f.CompilerVersion); SaveGenerationCodec.WriteHash(writer, f.CompiledHash, hash);
                        writer.Write(f.Cells.Count);
                        for (int cellIndex = 0; cellIndex < f.Cells.Count; cellIndex++)
                        {
                            // The reader expects 11 bytes per cell: X byte, Y byte, 4-byte piece
                            // handle, quarter-turns byte, 4-byte literal.
                            // ValidateFormulaGraphAndTicksFromStream skips cells as 11 * count, so
                            // the two sides must change together.
                            writer.Write(f.Cells[cellIndex].X); writer.Write(f.Cells[cellIndex].Y);
                            writer.Write(f.Cells[cellIndex].Piece.Value); writer.Write(f.Cells[cellIndex].QuarterTurns);
                            writer.Write(f.Cells[cellIndex].LiteralValue);
                        }
                    }
                    writer.Write(actor.Loadouts.Count);
                    for (int loadoutIndex = 0; loadoutIndex < actor.Loadouts.Count; loadoutIndex++)
                    {
                        AbilityLoadoutSaveState load = actor.Loadouts[loadoutIndex];
                        // Loadout layout: slot byte, authored flag, authored handle, formula ID,
                        // formula revision, disabled-reason byte. LoadoutOffset on the read side
                        // points at this list's count.
                        writer.Write(load.Slot); writer.Write(load.IsAuthored); writer.Write(load.AuthoredAbility.Value);
                        writer.Write(load.FormulaId.Value); writer.Write(load.FormulaRevision); writer.Write((byte)load.DisabledReason);
                    }
                    // Formula cooldowns are the last schema-2 list; FormulaCooldownOffset points
                    // at this count and decode adds each remaining value to the restore tick.
                    writer.Write(actor.FormulaCooldowns.Count);
                    for (int cooldownIndex = 0; cooldownIndex < actor.FormulaCooldowns.Count; cooldownIndex++)
                    {
                        writer.Write(actor.FormulaCooldowns[cooldownIndex].FormulaId.Value);
                        writer.Write(actor.FormulaCooldowns[cooldownIndex].RemainingTicks);
                    }
                    // Creature block: 0/1 marker, then creature key, position as three doubles,
                    // corruption, interaction revision and resolution byte. The scan treats this
                    // position as the actor's persisted pose and refuses an agent or owner pose
                    // next to it.
                    writer.Write((byte)(actor.Creature != null ? 1 : 0)); if (actor.Creature != null) { CreatureActorSaveState c=actor.Creature; WriteString(writer,c.CreatureKey.Value); writer.Write(c.Position.X); writer.Write(c.Position.Y); writer.Write(c.Position.Z); writer.Write(c.Corruption); writer.Write(c.InteractionRevision); writer.Write((byte)c.Resolution); }
                    // Agent pose: 0/1 marker and three doubles. The scan accepts a set agent pose
                    // only in Save scope and never together with a creature.
                    writer.Write((byte)(actor.AgentPosition.HasValue ? 1 : 0)); if (actor.AgentPosition.HasValue) { AbilityVector p=actor.AgentPosition.Value; writer.Write(p.X); writer.Write(p.Y); writer.Write(p.Z);}
                    // The owner pose exists only from schema 10, so schema-8 reconnect blobs omit
                    // it; readers require it to be the only pose and the scope to be Save.
                    if (encodedSchema >= 10) { writer.Write((byte)(actor.OwnerPosition.HasValue ? 1 : 0)); if (actor.OwnerPosition.HasValue) { var o=actor.OwnerPosition.Value;writer.Write(o.X);writer.Write(o.Y);writer.Write(o.Z);} }
                }

                // Checkpoint sections follow the last actor. Flushing before finalizing puts every
                // buffered byte into the stream that gets hashed and trailed.
                WriteEmbeddedCheckpoints(stream, writer, encodedSchema, image.Projectiles, image.Attachments, image.Drops, image.Templates, image.Workstations, image.Structures, image.Parked, hash, image.Household, image.Appearance); writer.Flush(); return SaveGenerationCodec.FinalizeBodyWithSha256Trailer(stream);
            }
        }

        /// <summary>
        /// Builds a schema-15 Save blob directly from live authorities at captureTick. Every actor
        /// is checked against the frozen registry and active definitions before its bytes are
        /// written, and any failure throws, discarding the partial stream. The out parameters
        /// return the actor ID set and the attachment and template checkpoints that were captured,
        /// so the caller sees exactly what was serialized. Workstations, structures, parked
        /// dimensions, household and appearance are always written as absent.
        /// </summary>
        internal static byte[] EncodeFromAuthorities(
            ContentKey gamePackId,
            SemanticVersion gamePackVersion,
            Hash256 packSetHash,
            FrozenContentRegistry content,
            ActiveWorldPackSet definitions,
            AbilityAuthority abilities,
            ulong captureTick,
            AbilityFormulaAuthority formulaAuthority,
            AbilityLoadoutStore loadoutStore,
            TimedProjectileItemAuthority projectiles,
            SurfaceAttachmentAuthority attachments,
            DroppedItemCheckpoint drops,
            CreatureInteractionAuthority creatures,
            EntityId creatureOwner,
            System.Collections.Generic.IReadOnlyCollection<EntityId> admittedAgents,
            VoxelTemplateAuthority templates,
            InventoryStore inventories,
            ProgressionStore progressions,
            out VoxelTemplateCheckpoint capturedTemplates,
            out HashSet<EntityId> capturedActorIds,
            out SurfaceAttachmentCheckpoint capturedAttachments)
        {
            // Only content, definitions and abilities are required; every other authority or store
            // is optional and its part of the output becomes empty or absent when null.
            if (content == null) throw new ArgumentNullException("content");
            if (definitions == null) throw new ArgumentNullException("definitions");
            if (abilities == null) throw new ArgumentNullException("abilities");
            // The same pack-identity preconditions EncodeEmpty applies.
            if (!gamePackId.IsValid) throw new ArgumentException("Game-pack ID must be valid.", "gamePackId");
            if (packSetHash.IsZero) throw new ArgumentException("Pack-set hash must be non-zero.", "packSetHash");
            // Compared by reference, not by contents: a template authority built over another
            // registry instance is refused even if that registry holds the same declarations.
            if (templates != null && !ReferenceEquals(templates.Content, content))
                throw new ArgumentException("Template capture requires the same frozen registry.", "templates");
            // The projectile authority must report itself bound to this same ability authority;
            // the second argument is passed as null.
            if (projectiles != null && !projectiles.IsBoundTo(abilities, null))
                throw new ArgumentException("Projectile capture requires save scope and the same actor authority.", "projectiles");
            // Runs the same header and definition check the decoder uses, on a header with the
            // schema, scope, pack identity and registry hashes that WriteHeader writes further
            // down.
            AbilitySaveCompatibilityError compatibility = AbilitySaveCompatibility.ValidateHeaderAndDefinitions(
                new AbilitySaveHeader(
                    15,
                    AbilityPersistenceScope.Save,
                    gamePackId,
                    gamePackVersion,
                    packSetHash,
                    content.MappingHash,
                    content.ContentHash),
                false,
                gamePackId,
                gamePackVersion,
                packSetHash,
                content,
                definitions);
            // Any non-None result becomes an AbilitySaveException with IncompatibleContent, and
            // the enum value is named in the message.
            if (compatibility != AbilitySaveCompatibilityError.None)
                throw new AbilitySaveException(AbilitySaveError.IncompatibleContent,
                    "Ability save compatibility failed: " + compatibility + ".");
            // Creature context exists when a creature authority is supplied or at least one agent
            // is admitted; without it no admission set is built and no agent pose is ever written.
            bool hasCreatureContext = creatures != null || (admittedAgents != null && admittedAgents.Count > 0);
            HashSet<EntityId> admissionSet = hasCreatureContext
                ? CreatureAbilityPersistence.AgentAdmission(creatureOwner, admittedAgents)
                : null;
            // An admission set that comes back empty needs neither store. A non-empty one needs
            // both, and when both are null the exception names inventories.
            if (admissionSet != null && admissionSet.Count > 0 && (inventories == null || progressions == null))
                throw new ArgumentNullException(inventories == null ? "inventories" : "progressions");
            if (admissionSet != null && admissionSet.Count > 0)
            {
                // Every admitted agent must own records in both stores; a missing one throws
                // InvalidOperationException before any capture happens.
                foreach (EntityId agent in admissionSet)
                    if (!inventories.ContainsOwner(agent) || !progressions.ContainsOwner(agent))
                        throw new InvalidOperationException(
                            "Every admitted agent requires its own inventory and progression records.");
            }

            // This single capture drives the rest: the ID set, the creature mappings and every
            // per-actor write come from the same snapshot list.
            IReadOnlyList<AbilityActorRuntimeSnapshot> allActors = abilities.CaptureActors();
            if (allActors.Count > MaximumActorCount)
                throw Limit("Ability actor count exceeds the encode limit.");
            // A null map is treated below as no creature for any actor.
            Dictionary<EntityId, CreatureInteractionSnapshot> mappings = CreatureAbilityPersistence
                .CaptureAndValidateCreatureMappings(definitions, abilities, creatures, allActors);
            // Owner-scope validation runs only with creature context, against the same mappings
            // and admission set that decide what is written.
            if (hasCreatureContext)
                CreatureAbilityPersistence.ValidateOwnerScopeFromAuthorities(
                    allActors, mappings, creatureOwner, admissionSet);
            // Filled from the snapshot and returned to the caller; ValidateCheckpointsForEncode
            // also uses it to join checkpoint owners to saved actors.
            capturedActorIds = new HashSet<EntityId>(allActors.Count);
            for (int index = 0; index < allActors.Count; index++)
                capturedActorIds.Add(allActors[index].AbilityState.Actor);

            // Projectiles are captured at captureTick, while attachments and templates take no
            // tick. All three captures happen before the stream is opened, so validation sees the
            // same data that is serialized.
            TimedProjectileCheckpoint capturedProjectiles =
                projectiles == null ? null : projectiles.CaptureCheckpoint(captureTick);
            capturedAttachments = attachments == null ? null : attachments.CaptureCheckpoint();
            capturedTemplates = templates == null ? null : templates.CaptureCheckpoint();
            // Checkpoint joins and item handles are checked before any byte is written, so a bad
            // checkpoint throws with nothing written.
            ValidateCheckpointsForEncode(content, capturedActorIds, capturedProjectiles,
                capturedAttachments, drops, capturedTemplates);

            // Drafts and formula cooldowns are fetched once for all owners and filtered per actor
            // in the loop below, which costs one pass over each list per actor.
            IReadOnlyList<(AbilityFormulaId Id, uint Revision, EntityId Owner, AbilityFormulaBlueprint Blueprint)> allDrafts
                = formulaAuthority == null ? null : formulaAuthority.GetAllDrafts();
            IReadOnlyList<(AbilityFormulaId Id, ulong ReadyAt)> allCooldowns
                = formulaAuthority == null ? null : formulaAuthority.GetAllCooldowns();
            // Scratch lists are reused across actors and cleared before each fill, so no entry
            // carries over from the previous actor. The index lists exist only when their source
            // authority or store is present.
            List<(AbilityCooldownRuntimeState Entry, uint Remaining)> cooldownScratch = null;
            List<(AbilityStatusRuntimeState Entry, uint Remaining)> statusScratch = null;
            List<int> draftIndexScratch = formulaAuthority != null ? new List<int>() : null;
            List<int> loadoutIndexScratch = loadoutStore != null ? new List<int>() : null;
            List<int> cooldownIndexScratch = formulaAuthority != null ? new List<int>() : null;
            // hashScratch receives each compiled formula hash in turn; zeroHashScratch is never
            // written to and is emitted for drafts that have no compiled formula.
            byte[] hashScratch = new byte[HashLength];
            byte[] zeroHashScratch = formulaAuthority != null ? new byte[HashLength] : null;
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                // The header is always schema 15 and Save scope here; pack identity comes from the
                // arguments and the two registry hashes from content.
                writer.Write(Magic);
                WriteHeader(writer, 15, AbilityPersistenceScope.Save,
                    gamePackId, gamePackVersion, packSetHash, content.MappingHash, content.ContentHash, hashScratch);
                // Every captured actor gets a section, so this count equals allActors.Count,
                // already checked against MaximumActorCount.
                writer.Write(allActors.Count);
                for (int actorIndex = 0; actorIndex < allActors.Count; actorIndex++)
                {
                    AbilityActorRuntimeSnapshot actor = allActors[actorIndex];
                    EntityId ownerId = actor.AbilityState.Actor;
                    CreatureInteractionSnapshot creatureSnapshot = default(CreatureInteractionSnapshot);
                    // A creature mapping takes priority: an actor with one never gets an agent
                    // pose even when it is also admitted, matching the scan rule that refuses both
                    // together.
                    bool hasCreature = mappings != null && mappings.TryGetValue(ownerId, out creatureSnapshot);
                    bool hasAgentPosition = !hasCreature && admissionSet != null && admissionSet.Contains(ownerId);
                    // The creature's key, corruption, revision and resolution must fit the
                    // definitions together with the actor's resources, otherwise the save is
                    // refused as RuntimeBoundsViolation.
                    if (hasCreature && !CreatureActorSaveState.IsCompatible(definitions, creatureSnapshot.CreatureKey,
                        creatureSnapshot.Corruption, creatureSnapshot.Revision, creatureSnapshot.Resolution,
                        actor.Resources))
                        throw new AbilitySaveException(AbilitySaveError.IncompatibleContent,
                            "Ability save compatibility failed: RuntimeBoundsViolation.");
                    // Only resources and unlocks are bounded on the raw snapshot; cooldowns and
                    // statuses are bounded after filtering, because only the kept entries are
                    // written.
                    EnsureLimit(actor.Resources.Count, "resource");
                    EnsureLimit(actor.UnlockedAbilities.Count, "unlock");
                    // Each resource handle must name a Stat in this registry, and its value must
                    // lie in the stat's inclusive range; a stat ranging 0..100 accepts 100 and
                    // refuses 101. EvaluateActorsCompatibility applies the same rule on load.
                    for (int index = 0; index < actor.Resources.Count; index++)
                    {
                        AbilityResourceRuntimeState resource = actor.Resources[index];
                        if (!AbilitySaveCompatibility.IsKind(content, resource.Resource, ContentKind.Stat))
                            throw new AbilitySaveException(AbilitySaveError.IncompatibleContent,
                                "Ability save compatibility failed: InvalidContentHandle.");
                        WorldStatDefinition stat = definitions.GetStat(content.GetDeclaration(resource.Resource).Key);
                        if (resource.Value < stat.Minimum || resource.Value > stat.Maximum)
                            throw new AbilitySaveException(AbilitySaveError.IncompatibleContent,
                                "Ability save compatibility failed: RuntimeBoundsViolation.");
                    }
                    // Every unlocked handle must resolve to an ability definition, or the save is
                    // refused with InvalidContentHandle.
                    for (int index = 0; index < actor.UnlockedAbilities.Count; index++)
                    {
                        ResolvedAbilityDefinition unlock;
                        if (!definitions.TryGetAbility(actor.UnlockedAbilities[index], out unlock))
                            throw new AbilitySaveException(AbilitySaveError.IncompatibleContent,
                                "Ability save compatibility failed: InvalidContentHandle.");
                    }

                    // A cooldown is kept only if its ability still resolves, its persistence
                    // policy allows Save scope and it is still running (ReadyAtTick greater than
                    // captureTick). An unknown ability raises InvalidOperationException rather
                    // than AbilitySaveException.
                    if (cooldownScratch == null) cooldownScratch = new List<(AbilityCooldownRuntimeState, uint)>();
                    cooldownScratch.Clear();
                    IReadOnlyList<AbilityCooldownRuntimeState> allCds = actor.AbilityState.Cooldowns;
                    for (int index = 0; index < allCds.Count; index++)
                    {
                        AbilityCooldownRuntimeState entry = allCds[index];
                        ResolvedAbilityDefinition ability;
                        if (!definitions.TryGetAbility(entry.Ability, out ability))
                            throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                                "Ability snapshot contains unknown cooldown '{0}'.", entry.Ability));
                        if (!AbilitySaveCompatibility.Allowed(AbilityPersistenceScope.Save, ability.Cooldown.Persistence))
                            continue;
                        if (entry.ReadyAtTick <= captureTick) continue;
                        uint remaining = AbilityPersistenceService.Remaining(captureTick, entry.ReadyAtTick);
                        // The bound adds the cast and cooldown durations as ulong so the sum
                        // cannot wrap. For example, cast 20 and cooldown 100 allow up to 120
                        // remaining ticks and 121 fails; the loader applies the same bound.
                        ulong maximumReadyOffset = (ulong)ability.Cast.DurationTicks
                                                   + (ulong)ability.Cooldown.DurationTicks;
                        if (remaining > maximumReadyOffset)
                            throw new AbilitySaveException(AbilitySaveError.IncompatibleContent,
                                "Ability save compatibility failed: RuntimeBoundsViolation.");
                        cooldownScratch.Add((entry, remaining));
                    }
                    // The cap applies to the filtered count, which is what is actually written.
                    EnsureLimit(cooldownScratch.Count, "cooldown");

                    // Status filtering: an unknown definition, or runtime persistence that differs
                    // from the definition, throws InvalidOperationException. Entries whose policy
                    // excludes Save scope or that expire by captureTick are skipped.
                    if (statusScratch == null) statusScratch = new List<(AbilityStatusRuntimeState, uint)>();
                    statusScratch.Clear();
                    IReadOnlyList<AbilityStatusRuntimeState> allSts = actor.AbilityState.Statuses;
                    for (int index = 0; index < allSts.Count; index++)
                    {
                        AbilityStatusRuntimeState entry = allSts[index];
                        ResolvedStatusEffectDefinition status;
                        if (!definitions.TryGetStatusEffect(entry.Status, out status))
                            throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                                "Ability snapshot contains unknown status '{0}'.", entry.Status));
                        if (entry.Persistence != status.Persistence)
                            throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                                "Ability status '{0}' persistence no longer matches its active definition.", entry.Status));
                        if (!AbilitySaveCompatibility.Allowed(AbilityPersistenceScope.Save, entry.Persistence)) continue;
                        if (entry.ExpiresAtTick <= captureTick) continue;
                        ResolvedAbilityDefinition sourceAbility;
                        // Authored sources must resolve to an ability; formula sources need a
                        // valid ID and a non-zero revision. The link from a formula source to a
                        // draft's owner and revision is checked on load by
                        // ValidateFormulaGraphAndTicksFromStream.
                        if (entry.SourceInvocation.IsAuthored)
                        {
                            if (!definitions.TryGetAbility(entry.SourceInvocation.AuthoredAbility, out sourceAbility))
                                throw new AbilitySaveException(AbilitySaveError.IncompatibleContent,
                                    "Ability save compatibility failed: InvalidContentHandle.");
                        }
                        else if (!entry.SourceInvocation.FormulaId.IsValid || entry.SourceInvocation.FormulaRevision == 0U)
                            throw new AbilitySaveException(AbilitySaveError.IncompatibleContent,
                                "Ability save compatibility failed: InvalidContentHandle.");
                        uint remaining = AbilityPersistenceService.Remaining(captureTick, entry.ExpiresAtTick);
                        // Stacks may not exceed the definition's maximum, and the remaining time
                        // may not exceed its duration; with duration 300, 300 remaining is
                        // accepted and 301 is refused.
                        if (entry.Stacks > status.MaximumStacks || remaining > status.DurationTicks)
                            throw new AbilitySaveException(AbilitySaveError.IncompatibleContent,
                                "Ability save compatibility failed: RuntimeBoundsViolation.");
                        statusScratch.Add((entry, remaining));
                    }
                    EnsureLimit(statusScratch.Count, "status");

                    // This actor's drafts and running formula cooldowns are gathered as indexes
                    // into the shared lists and sorted by formula ID, so output order does not
                    // depend on the authority's enumeration order.
                    if (formulaAuthority != null)
                    {
                        draftIndexScratch.Clear();
                        for (int i = 0; i < allDrafts.Count; i++) if (allDrafts[i].Owner == ownerId) draftIndexScratch.Add(i);
                        if (draftIndexScratch.Count > 1) draftIndexScratch.Sort((int left, int right) =>
                            allDrafts[left].Id.Value.CompareTo(allDrafts[right].Id.Value));

                        cooldownIndexScratch.Clear();
                        for (int i = 0; i < allCooldowns.Count; i++)
                        {
                            AbilityFormulaId fId = allCooldowns[i].Id;
                            EntityId fOwner;
                            uint fRev;
                            AbilityFormulaBlueprint fBlueprint;
                            // A formula cooldown belongs to an actor only through its draft's
                            // owner. Cooldowns whose formula has no draft, or that are already
                            // ready at captureTick, are left out; the loader requires each written
                            // cooldown to reference a draft in the same actor's section.
                            if (formulaAuthority.TryGetDraft(fId, out fOwner, out fRev, out fBlueprint) &&
                                fOwner == ownerId && allCooldowns[i].ReadyAt > captureTick)
                                cooldownIndexScratch.Add(i);
                        }
                        if (cooldownIndexScratch.Count > 1)
                            cooldownIndexScratch.Sort((int left, int right) =>
                                allCooldowns[left].Id.Value.CompareTo(allCooldowns[right].Id.Value));
                    }

                    // Loadout entries are ordered by slot; an actor without a stored loadout
                    // writes a zero count below.
                    AbilityLoadoutSnapshot loadoutSnapshot = null;
                    if (loadoutStore != null && loadoutStore.TryGet(ownerId, out loadoutSnapshot))
                    {
                        loadoutIndexScratch.Clear();
                        for (int i = 0; i < loadoutSnapshot.Entries.Count; i++) loadoutIndexScratch.Add(i);
                        if (loadoutIndexScratch.Count > 1)
                            loadoutIndexScratch.Sort((int left, int right) =>
                                loadoutSnapshot.Entries[left].Slot.CompareTo(loadoutSnapshot.Entries[right].Slot));
                    }

                    // Writing for this actor starts only after all of its checks passed; an
                    // exception from a later actor still discards the whole stream.
                    writer.Write(ownerId.Value); writer.Write(actor.AbilityState.Revision);
                    writer.Write(actor.Resources.Count);
                    for (int index = 0; index < actor.Resources.Count; index++)
                    {
                        writer.Write(actor.Resources[index].Resource.Value);
                        writer.Write(actor.Resources[index].Value);
                    }
                    writer.Write(actor.UnlockedAbilities.Count);
                    for (int index = 0; index < actor.UnlockedAbilities.Count; index++)
                        writer.Write(actor.UnlockedAbilities[index].Value);
                    // Cooldowns and statuses carry the remaining ticks computed during filtering,
                    // not the absolute ready or expiry tick.
                    writer.Write(cooldownScratch.Count);
                    for (int index = 0; index < cooldownScratch.Count; index++)
                    {
                        writer.Write(cooldownScratch[index].Entry.Ability.Value);
                        writer.Write(cooldownScratch[index].Remaining);
                    }
                    writer.Write(statusScratch.Count);
                    for (int index = 0; index < statusScratch.Count; index++)
                    {
                        AbilityStatusRuntimeState entry = statusScratch[index].Entry;
                        writer.Write(entry.Status.Value);
                        // All four invocation fields are written exactly as held on the runtime
                        // entry.
                        writer.Write(entry.SourceInvocation.IsAuthored);
                        writer.Write(entry.SourceInvocation.AuthoredAbility.Value);
                        writer.Write(entry.SourceInvocation.FormulaId.Value);
                        writer.Write(entry.SourceInvocation.FormulaRevision);
                        writer.Write(entry.SourceActor.Value);
                        writer.Write(entry.Stacks);
                        writer.Write(statusScratch[index].Remaining);
                        writer.Write((byte)entry.Persistence);
                    }

                    if (formulaAuthority != null)
                    {
                        // Draft count, then each draft in ID order, in the layout the scan and
                        // DecodeIntoAuthorities read.
                        writer.Write(draftIndexScratch.Count);
                        for (int i = 0; i < draftIndexScratch.Count; i++)
                        {
                            var d = allDrafts[draftIndexScratch[i]];
                            // The name is trimmed before both the 48-character check and writing.
                            // A null or all-space name trims to empty, which WriteString then
                            // refuses with LimitExceeded.
                            string name = (d.Blueprint.DisplayName ?? string.Empty).Trim();
                            if (name.Length > 48)
                                throw new ArgumentException("Formula display name cannot exceed 48 characters.");
                            writer.Write(d.Id.Value);
                            writer.Write(d.Revision);
                            WriteString(writer, name);
                            writer.Write((byte)(d.Blueprint.SourceTemplateKey.HasValue ? 1 : 0));
                            if (d.Blueprint.SourceTemplateKey.HasValue) WriteString(writer, d.Blueprint.SourceTemplateKey.Value.Value);
                            // The compiler version is always written as 1 on this path; the scan
                            // rejects 0.
                            writer.Write((ushort)1); // CompilerVersion

                            CompiledAbilityFormula compiled;
                            // A compiled draft contributes its hash as converted by
                            // WriteFormulaHashBytes, an uncompiled one writes 32 zero bytes. On
                            // load the stored hash travels with the draft into
                            // TryCompileRestoredFormula.
                            if (formulaAuthority.TryGetCompiled(d.Id, out compiled))
                            {
                                AbilityPersistenceService.WriteFormulaHashBytes(compiled.CompiledHash, hashScratch);
                                writer.Write(hashScratch, 0, HashLength);
                            }
                            else
                            {
                                writer.Write(zeroHashScratch, 0, HashLength);
                            }

                            IReadOnlyList<AbilityFormulaCell> cells = d.Blueprint.Cells;
                            // At most 24 cells, X and Y each 0..8, a valid piece and quarter turns
                            // 0..3: the same ranges ScanAndValidateActorSection enforces on load.
                            if (cells.Count > 24)
                                throw new ArgumentException("Formula save cannot exceed 24 cells.");
                            writer.Write(cells.Count);
                            for (int c = 0; c < cells.Count; c++)
                            {
                                AbilityFormulaCell cell = cells[c];
                                if (cell.Coordinate.X > 8 || cell.Coordinate.Y > 8 || !cell.Piece.IsValid || cell.QuarterTurns > 3)
                                    throw new ArgumentException("Formula cell contains out-of-range fields.");
                                writer.Write(cell.Coordinate.X);
                                writer.Write(cell.Coordinate.Y);
                                writer.Write(cell.Piece.Value);
                                writer.Write(cell.QuarterTurns);
                                writer.Write(cell.LiteralValue);
                            }
                        }
                    }
                    else
                    {
                        // Without a formula authority the formula count is 0; the schema-2 layout
                        // still needs the count to be present.
                        writer.Write(0);
                    }

                    if (loadoutSnapshot != null)
                    {
                        // Entries are written in slot order through the sorted index list.
                        writer.Write(loadoutIndexScratch.Count);
                        for (int i = 0; i < loadoutIndexScratch.Count; i++)
                        {
                            AbilityLoadoutEntry entry = loadoutSnapshot.Entries[loadoutIndexScratch[i]];
                            writer.Write(entry.Slot);
                            writer.Write(entry.Invocation.IsAuthored);
                            // Fields that do not belong to the invocation kind are written as
                            // zero, so authored entries carry no formula data and formula entries
                            // no ability handle.
                            writer.Write(entry.Invocation.IsAuthored ? (uint)entry.Invocation.AuthoredAbility.Value : 0U);
                            writer.Write(entry.Invocation.IsAuthored ? 0UL : entry.Invocation.FormulaId.Value);
                            writer.Write(entry.Invocation.IsAuthored ? 0U : entry.Invocation.FormulaRevision);
                            writer.Write((byte)entry.DisabledReason);
                        }
                    }
                    else
                    {
                        // No stored loadout writes an empty list rather than omitting it, keeping
                        // the section layout fixed.
                        writer.Write(0);
                    }

                    if (formulaAuthority != null)
                    {
                        writer.Write(cooldownIndexScratch.Count);
                        for (int i = 0; i < cooldownIndexScratch.Count; i++)
                        {
                            var fc = allCooldowns[cooldownIndexScratch[i]];
                            writer.Write(fc.Id.Value);
                            // Remaining ticks from captureTick to ReadyAt; every entry reaching
                            // here is strictly in the future because of the filter above.
                            writer.Write(AbilityPersistenceService.Remaining(captureTick, fc.ReadyAt));
                        }
                    }
                    else
                    {
                        // Without a formula authority the formula-cooldown count is 0, as with
                        // drafts.
                        writer.Write(0);
                    }

                    // Creature actors write the creature block, with the runtime position,
                    // followed by two zero markers for agent and owner pose. Other actors write a
                    // zero creature marker, then the agent marker with a pose for admitted agents,
                    // then a zero owner marker, so this path never produces an owner pose.
                    writer.Write((byte)(hasCreature ? 1 : 0)); if (hasCreature) { WriteString(writer,creatureSnapshot.CreatureKey.Value); writer.Write(actor.Position.X);writer.Write(actor.Position.Y);writer.Write(actor.Position.Z);writer.Write(creatureSnapshot.Corruption);writer.Write(creatureSnapshot.Revision);writer.Write((byte)creatureSnapshot.Resolution);writer.Write((byte)0);writer.Write((byte)0); }else{writer.Write((byte)(hasAgentPosition?1:0)); if(hasAgentPosition){writer.Write(actor.Position.X);writer.Write(actor.Position.Y);writer.Write(actor.Position.Z);} writer.Write((byte)0);}
                }

                // Only projectile, attachment, drop and template sections can be present here; the
                // rest are passed as null and written as zero markers.
                WriteEmbeddedCheckpoints(stream, writer, 15, capturedProjectiles,
                    capturedAttachments, drops, capturedTemplates, null, null, null, hashScratch, null, null);
                writer.Flush();
                return SaveGenerationCodec.FinalizeBodyWithSha256Trailer(stream);
            }
        }

        /// <summary>
        /// Appends one presence byte per section in a fixed order and, for each present section, a
        /// 4-byte length followed by the payload. Projectile, attachment and drop markers are
        /// always written; later markers only when encodedSchema reaches their version. This order
        /// must match ReadEmbeddedCheckpoints and the zero-actor presence loop in
        /// ValidateMetaAndCompatibilityRangeCore.
        /// </summary>
        private static void WriteEmbeddedCheckpoints(MemoryStream body, BinaryWriter writer,
            ushort encodedSchema, TimedProjectileCheckpoint projectiles,
            SurfaceAttachmentCheckpoint attachments, DroppedItemCheckpoint drops, VoxelTemplateCheckpoint templates,
            WorkstationCheckpoint workstations, StructurePlacementCheckpoint structures, WorldParkedDimensionCheckpoint parked, byte[] hashScratch, HouseholdCheckpoint household = null, CharacterAppearanceCheckpoint appearance = null)
        {
            // A present checkpoint below its schema throws before any marker from this method is
            // written.
            if (appearance != null && encodedSchema < 15) throw new AbilitySaveException(AbilitySaveError.UnsupportedSchema, "Appearance checkpoints cannot be written below schema 15.");
            if (household != null && encodedSchema < 14) throw new AbilitySaveException(AbilitySaveError.UnsupportedSchema, "Household checkpoints cannot be written below schema 14.");
            if (parked != null && encodedSchema < 13) throw new AbilitySaveException(AbilitySaveError.UnsupportedSchema, "Parked dimension checkpoints cannot be written below schema 13.");
            if (workstations != null && encodedSchema < 11) throw new AbilitySaveException(AbilitySaveError.UnsupportedSchema, "Workstation checkpoints cannot be written below schema 11.");
            if (structures != null && encodedSchema < 12) throw new AbilitySaveException(AbilitySaveError.UnsupportedSchema, "Structure placement checkpoints cannot be written below schema 12.");
            // Extra 1024-byte scratch shared by the streaming sub-codecs, allocated only when one
            // of them will run; the parked, household and appearance encoders return byte arrays
            // and do not take it.
            byte[] zeroHashScratch = projectiles != null || attachments != null || drops != null || templates != null || workstations != null || structures != null
                ? new byte[1024] : null;
            writer.Write((byte)(projectiles != null ? 1 : 0));
            if (projectiles != null)
            {
                // Begin reserves the length, the codec writes through both the stream and the
                // writer, and End back-patches the length once the payload is complete.
                long projectileSectionPos = BeginLengthPrefixedSection(body, writer);
                TimedProjectileCheckpointCodec.WriteEncoded(body, writer, projectiles, hashScratch, zeroHashScratch);
                EndLengthPrefixedSection(body, writer, projectileSectionPos);
            }

            writer.Write((byte)(attachments != null ? 1 : 0));
            if (attachments != null)
            {
                long attachmentSectionPos = BeginLengthPrefixedSection(body, writer);
                SurfaceAttachmentCheckpointCodec.WriteEncoded(body, writer, attachments, hashScratch, zeroHashScratch);
                EndLengthPrefixedSection(body, writer, attachmentSectionPos);
            }

            writer.Write((byte)(drops != null ? 1 : 0));
            if (drops != null)
            {
                long dropSectionPos = BeginLengthPrefixedSection(body, writer);
                DroppedItemCheckpointCodec.WriteEncoded(body, writer, drops, hashScratch, zeroHashScratch, null);
                EndLengthPrefixedSection(body, writer, dropSectionPos);
            }
            // The template marker exists only from schema 9, so schema-8 output has no template
            // marker.
            if (encodedSchema >= 9)
            {
                writer.Write((byte)(templates != null ? 1 : 0));
                if (templates != null)
                {
                    long templateSectionPos = BeginLengthPrefixedSection(body, writer);
                    VoxelTemplateCheckpointCodec.WriteEncoded(body, writer, templates, hashScratch, zeroHashScratch);
                    EndLengthPrefixedSection(body, writer, templateSectionPos);
                }
            }
            // Workstation marker from schema 11.
            if (encodedSchema >= 11)
            {
                writer.Write((byte)(workstations != null ? 1 : 0));
                if (workstations != null)
                {
                    long workstationSectionPos = BeginLengthPrefixedSection(body, writer);
                    WorkstationCheckpointCodec.WriteEncoded(body, writer, workstations,
                        hashScratch, zeroHashScratch, null);
                    EndLengthPrefixedSection(body, writer, workstationSectionPos);
                }
            }
            // Structure placement marker from schema 12.
            if (encodedSchema >= 12)
            {
                writer.Write((byte)(structures != null ? 1 : 0));
                if (structures != null)
                {
                    long placementSectionPos = BeginLengthPrefixedSection(body, writer);
                    StructurePlacementCheckpointCodec.WriteEncoded(
                        body, writer, structures, hashScratch, zeroHashScratch, null);
                    EndLengthPrefixedSection(body, writer, placementSectionPos);
                }
            }
            // Parked-dimension marker from schema 13.
            if (encodedSchema >= 13)
            {
                writer.Write((byte)(parked != null ? 1 : 0));
                if (parked != null)
                {
                    long parkedSectionPos = BeginLengthPrefixedSection(body, writer);
                    // Encode returns the whole payload, and Write(byte[]) copies it raw with no
                    // extra prefix, so the section length alone frames it. The flush makes
                    // body.Position include those bytes.
                    writer.Write(WorldParkedDimensionCheckpointCodec.Encode(parked));
                    writer.Flush();
                    EndLengthPrefixedSection(body, writer, parkedSectionPos);
                }
            }
            // Household marker from schema 14.
            if (encodedSchema >= 14)
            {
                writer.Write((byte)(household != null ? 1 : 0));
                if (household != null)
                {
                    long householdSectionPos = BeginLengthPrefixedSection(body, writer);
                    writer.Write(HouseholdCheckpointCodec.Encode(household));
                    writer.Flush();
                    EndLengthPrefixedSection(body, writer, householdSectionPos);
                }
            }
            // Appearance marker from schema 15.
            if (encodedSchema >= 15)
            {
                writer.Write((byte)(appearance != null ? 1 : 0));
                if (appearance != null)
                {
                    long appearanceSectionPos = BeginLengthPrefixedSection(body, writer);
                    writer.Write(CharacterAppearanceCheckpointCodec.Encode(appearance));
                    writer.Flush();
                    EndLengthPrefixedSection(body, writer, appearanceSectionPos);
                }
            }
        }

        /// <summary>
        /// Encode-time counterpart of ValidateCheckpointJoins with item checks added. Owners must
        /// be saved actors, entity IDs must not collide across actors, attachments, drops and
        /// template receipts, chunk edges must agree, and every item and template key must resolve
        /// to the expected content kind.
        /// </summary>
        private static void ValidateCheckpointsForEncode(FrozenContentRegistry content,
            HashSet<EntityId> actorIds, TimedProjectileCheckpoint projectiles,
            SurfaceAttachmentCheckpoint attachments, DroppedItemCheckpoint drops,
            VoxelTemplateCheckpoint templates, WorkstationCheckpoint workstations = null)
        {
            // Workstations must share the chunk edge of every other grid-based checkpoint present,
            // and their content is checked through ValidateCheckpointContent with every other slot
            // null.
            if (workstations != null)
            {
                if (attachments != null && attachments.ChunkEdge != workstations.ChunkEdge)
                    throw new ArgumentException("Workstation/attachment grid mismatch.", "workstations");
                if (drops != null && drops.ChunkEdge != workstations.ChunkEdge)
                    throw new ArgumentException("Workstation/drop grid mismatch.", "workstations");
                if (templates != null && templates.ChunkEdge != workstations.ChunkEdge)
                    throw new ArgumentException("Workstation/template grid mismatch.", "workstations");
                if (AbilitySaveCompatibility.ValidateCheckpointContent(
                        content, null, null, null, null, workstations, null, null, null) != AbilitySaveCompatibilityError.None)
                    throw new AbilitySaveException(AbilitySaveError.IncompatibleContent,
                        "Ability save compatibility failed: InvalidContentHandle.");
            }
            // ids starts as a copy of the actor IDs and grows with attachment, drop and receipt
            // IDs, so each later section is checked against all earlier ones; it is built only
            // when a section that uses it is present.
            HashSet<EntityId> ids = attachments != null || drops != null || templates != null
                ? new HashSet<EntityId>(actorIds) : null;
            if (projectiles != null)
            {
                // Every projectile use must belong to a saved actor.
                for (int index = 0; index < projectiles.Uses.Count; index++)
                    if (!actorIds.Contains(projectiles.Uses[index].Owner))
                        throw new ArgumentException("Projectile owner is absent from the saved actor set.", "projectiles");
                for (int index = 0; index < projectiles.Projectiles.Count; index++)
                {
                    ContentHandle item;
                    // Each projectile's item key must resolve to an Item declaration in this
                    // registry.
                    if (!content.TryResolve(projectiles.Projectiles[index].ItemKey, out item) ||
                        !AbilitySaveCompatibility.IsKind(content, item, ContentKind.Item))
                        throw new AbilitySaveException(AbilitySaveError.IncompatibleContent,
                            "Ability save compatibility failed: InvalidContentHandle.");
                }
            }
            if (attachments != null)
            {
                // Attachment sequence owners must be actors, while attachment object IDs must not
                // be actor IDs; object IDs join ids only in the drop and template branches.
                foreach (EntityId owner in attachments.Sequences.Keys)
                    if (!actorIds.Contains(owner))
                        throw new ArgumentException("Attachment owner is absent from saved actors.", "attachments");
                for (int index = 0; index < attachments.Objects.Count; index++)
                {
                    SurfaceAttachmentObject attachment = attachments.Objects[index];
                    if (actorIds.Contains(attachment.Id))
                        throw new ArgumentException("Attachment ID collides with a saved actor.", "attachments");
                    ContentHandle item;
                    if (!content.TryResolve(attachment.ItemKey, out item) ||
                        !AbilitySaveCompatibility.IsKind(content, item, ContentKind.Item))
                        throw new AbilitySaveException(AbilitySaveError.IncompatibleContent,
                            "Ability save compatibility failed: InvalidContentHandle.");
                }
            }
            if (drops != null)
            {
                // With attachments present, drops must share their chunk edge, and attachment IDs
                // join ids before drops are checked.
                if (attachments != null)
                {
                    if (attachments.ChunkEdge != drops.ChunkEdge)
                        throw new ArgumentException("Drop/attachment grid mismatch.", "drops");
                    for (int index = 0; index < attachments.Objects.Count; index++)
                        ids.Add(attachments.Objects[index].Id);
                }
                // HashSet.Add returns false for an ID already present, so this one call refuses
                // collisions with actors, attachments and earlier drops.
                for (int index = 0; index < drops.Items.Count; index++)
                {
                    DroppedItemSaveState dropped = drops.Items[index];
                    if (!ids.Add(dropped.Entity))
                        throw new ArgumentException("Drop ID collides with a saved actor or attachment.", "drops");
                    ContentHandle item;
                    if (!content.TryResolve(dropped.ItemKey, out item) ||
                        !AbilitySaveCompatibility.IsKind(content, item, ContentKind.Item))
                        throw new AbilitySaveException(AbilitySaveError.IncompatibleContent,
                            "Ability save compatibility failed: InvalidContentHandle.");
                }
            }
            if (templates != null)
            {
                // Template sequence owners must be saved actors.
                foreach (EntityId owner in templates.Sequences.Keys)
                    if (!actorIds.Contains(owner))
                        throw new ArgumentException("Template owner is absent from saved actors.", "templates");
                if (attachments != null)
                {
                    if (attachments.ChunkEdge != templates.ChunkEdge)
                        throw new ArgumentException("Template/attachment grid mismatch.");
                    // Adding attachment IDs again after the drop branch does nothing harmful,
                    // since HashSet ignores repeats.
                    for (int index = 0; index < attachments.Objects.Count; index++)
                        ids.Add(attachments.Objects[index].Id);
                }
                if (drops != null && drops.ChunkEdge != templates.ChunkEdge)
                    throw new ArgumentException("Template/drop grid mismatch.");
                for (int index = 0; index < templates.Receipts.Count; index++)
                {
                    TemplatePlacementReceipt receipt = templates.Receipts[index];
                    // Receipt IDs must be unique against actors, attachments, drops and earlier
                    // receipts.
                    if (!ids.Add(receipt.Id))
                        throw new ArgumentException("Template ID collides with a saved actor, attachment or drop.");
                    ContentHandle profile;
                    ContentHandle itemHandle;
                    // The profile must be a VoxelTemplate declaration and the placed item an Item
                    // declaration.
                    if (!content.TryResolve(receipt.Profile, out profile) ||
                        !AbilitySaveCompatibility.IsKind(content, profile, ContentKind.VoxelTemplate) ||
                        !content.TryResolve(receipt.Item, out itemHandle) ||
                        !AbilitySaveCompatibility.IsKind(content, itemHandle, ContentKind.Item))
                        throw new AbilitySaveException(AbilitySaveError.IncompatibleContent,
                            "Ability save compatibility failed: InvalidContentHandle.");
                    // The placed item and every cost key must appear among the profile's declared
                    // references; a receipt whose costs list an item the profile does not
                    // reference fails with InvalidContentHandle.
                    ContentDeclaration profileDeclaration = content.GetDeclaration(profile);
                    if (!AbilitySaveCompatibility.ContainsReference(profileDeclaration.References, receipt.Item))
                        throw new AbilitySaveException(AbilitySaveError.IncompatibleContent,
                            "Ability save compatibility failed: InvalidContentHandle.");
                    foreach (ContentKey key in receipt.Costs.Keys)
                    {
                        ContentHandle costItem;
                        if (!content.TryResolve(key, out costItem) ||
                            !AbilitySaveCompatibility.IsKind(content, costItem, ContentKind.Item) ||
                            !AbilitySaveCompatibility.ContainsReference(profileDeclaration.References, key))
                            throw new AbilitySaveException(AbilitySaveError.IncompatibleContent,
                                "Ability save compatibility failed: InvalidContentHandle.");
                    }
                }
            }
        }

        /// <summary>
        /// Flushes so body.Position is exact, remembers that position, writes a four-byte zero that
        /// EndLengthPrefixedSection later overwrites, and returns where that zero sits.
        /// </summary>
        private static long BeginLengthPrefixedSection(MemoryStream body, BinaryWriter writer)
        {
            writer.Flush();
            long lengthPos = body.Position;
            writer.Write(0);
            writer.Flush();
            return lengthPos;
        }

        /// <summary>
        /// The length covers only the payload: lengthPos 100 and a position of 150 afterwards give
        /// 150 - 104 = 46. After patching, the stream returns to the end so later writes append.
        /// The checked cast throws OverflowException for a payload above int.MaxValue bytes.
        /// </summary>
        private static void EndLengthPrefixedSection(MemoryStream body, BinaryWriter writer, long lengthPos)
        {
            writer.Flush();
            long afterPayload = body.Position;
            int length = checked((int)(afterPayload - (lengthPos + sizeof(int))));
            body.Position = lengthPos;
            writer.Write(length);
            writer.Flush();
            body.Position = afterPayload;
        }

        /// <summary>
        /// Writes a header, a zero actor count and a zero presence byte for every section the
        /// chosen schema defines: three bytes for schema 8 (Reconnect), nine for schema 15. The
        /// decoder's zero-actor fast path accepts exactly this shape.
        /// </summary>
        internal static byte[] EncodeEmpty(ContentKey gamePackId, SemanticVersion gamePackVersion,
            Hash256 packSetHash, FrozenContentRegistry content,
            AbilityPersistenceScope scope = AbilityPersistenceScope.Save)
        {
            // Same preconditions as EncodeFromAuthorities, but no definitions are needed because
            // no actor or checkpoint is written.
            if (content == null) throw new ArgumentNullException("content");
            if (!gamePackId.IsValid) throw new ArgumentException("Game-pack ID must be valid.", "gamePackId");
            if (packSetHash.IsZero) throw new ArgumentException("Pack-set hash must be non-zero.", "packSetHash");
            var hash = new byte[HashLength];
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write(Magic); ushort encodedSchema = scope == AbilityPersistenceScope.Reconnect ? (ushort)8 : (ushort)15;
                WriteHeader(writer, encodedSchema, scope, gamePackId, gamePackVersion, packSetHash, content.MappingHash, content.ContentHash, hash);
                writer.Write(0); writer.Write((byte)0); writer.Write((byte)0); writer.Write((byte)0);
                if (encodedSchema >= 9) writer.Write((byte)0);
                if (encodedSchema >= 11) writer.Write((byte)0);
                if (encodedSchema >= 12) writer.Write((byte)0);
                if (encodedSchema >= 13) writer.Write((byte)0);
                if (encodedSchema >= 14) writer.Write((byte)0);
                if (encodedSchema >= 15) writer.Write((byte)0);
                writer.Flush(); return SaveGenerationCodec.FinalizeBodyWithSha256Trailer(stream);
            }
        }

        /// <summary>
        /// Header layout after the magic; ReadHeader consumes the same fields in the same order.
        /// The pack version is stored as its string form and parsed back with
        /// SemanticVersion.Parse.
        /// </summary>
        private static void WriteHeader(BinaryWriter writer, ushort encodedSchema, AbilityPersistenceScope scope,
            ContentKey gamePackId, SemanticVersion gamePackVersion, Hash256 packSetHash,
            Hash256 mappingHash, Hash256 contentHash, byte[] hashScratch)
        {
            writer.Write(encodedSchema);
            writer.Write((byte)scope);
            WriteString(writer, gamePackId.Value);
            WriteString(writer, gamePackVersion.ToString());
            SaveGenerationCodec.WriteHash(writer, packSetHash, hashScratch);
            SaveGenerationCodec.WriteHash(writer, mappingHash, hashScratch);
            SaveGenerationCodec.WriteHash(writer, contentHash, hashScratch);
        }

        /// <summary>
        /// Decodes a whole array as one blob, trailer included, through DecodeRange, so the
        /// checksum is always verified.
        /// </summary>
        public static AbilitySaveImage Decode(byte[] bytes)
        {
            if (bytes == null) throw new ArgumentNullException("bytes");
            return DecodeRange(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Always verifies the checksum and discards the schema number and actor slices; a content
        /// mismatch comes back through compatibilityError instead of being thrown.
        /// </summary>
        internal static AbilitySaveStructureSummary ValidateMetaAndCompatibilityRange(byte[] bytes,
            int offset, int count,
            ContentKey expectedGamePackId, SemanticVersion expectedGamePackVersion,
            Hash256 expectedPackSetHash, FrozenContentRegistry validationContent,
            ActiveWorldPackSet definitions, out AbilitySaveCompatibilityError compatibilityError,
            SHA256Managed reusableHasher = null)
        {
            ushort dummySchema;
            ActorStreamSlice[] dummySlices;
            return ValidateMetaAndCompatibilityRangeCore(bytes, offset, count,
                expectedGamePackId, expectedGamePackVersion, expectedPackSetHash,
                validationContent, definitions, true, out compatibilityError, out dummySchema, out dummySlices, reusableHasher);
        }

        /// <summary>
        /// Restores ability actors, formula drafts, formula cooldowns and loadouts from a blob
        /// range into live authorities at restoreTick. The structural, content, formula-link and
        /// tick checks all run, and every position is resolved, before the first authority call, so
        /// a blob refused by them leaves the authorities as they were. Blobs carrying projectile,
        /// attachment, drop, template, workstation, structure or parked-dimension sections are
        /// refused here.
        /// </summary>
        internal static void DecodeIntoAuthorities(byte[] bytes, int offset, int count,
            ContentKey expectedGamePackId, SemanticVersion expectedGamePackVersion,
            Hash256 expectedPackSetHash, FrozenContentRegistry content, ActiveWorldPackSet definitions,
            AbilityAuthority authority, ulong restoreTick, Func<EntityId, AbilityVector> positionResolver = null,
            AbilityFormulaAuthority formulaAuthority = null, AbilityLoadoutStore loadoutStore = null,
            Func<EntityId, FormulaCompileContext> formulaCompileContextProvider = null,
            SHA256Managed reusableHasher = null)
        {
            if (definitions == null) throw new ArgumentNullException("definitions");
            if (authority == null) throw new ArgumentNullException("authority");

            AbilitySaveCompatibilityError compatibility;
            ushort encodedSchema;
            ActorStreamSlice[] actorSlices;
            // Full scan with checksum; actorSlices come back sorted by actor ID with their stream
            // offsets.
            AbilitySaveStructureSummary summary = ValidateMetaAndCompatibilityRangeCore(
                bytes, offset, count, expectedGamePackId, expectedGamePackVersion, expectedPackSetHash,
                content, definitions, true, out compatibility, out encodedSchema, out actorSlices, reusableHasher);
            if (compatibility != AbilitySaveCompatibilityError.None)
                throw new AbilitySaveException(AbilitySaveError.IncompatibleContent,
                    "Ability save compatibility failed: " + compatibility + ".");
            if (summary.HasProjectiles || summary.HasAttachments || summary.HasDrops || summary.HasTemplates || summary.HasWorkstations || summary.HasStructures || summary.HasParked)
                throw new InvalidOperationException("Use coordinated gameplay restore for projectile or attachment state.");

            // With no actors the ability authority is left untouched, but a supplied loadout store
            // is still emptied by replacing its contents with an empty set.
            if (actorSlices.Length == 0)
            {
                if (loadoutStore != null)
                    loadoutStore.ReplaceAll(Array.Empty<AbilityLoadoutSnapshot>());
                return;
            }

            // This stream covers the same body bytes as the scanning stream, so each slice's
            // recorded offsets point at the same fields here.
            int bodyBytes = count - HashLength;
            byte[] decodeHashScratch = new byte[HashLength];
            AbilityVector[] resolvedPositions = new AbilityVector[actorSlices.Length];

            using (var stream = new MemoryStream(bytes, offset, bodyBytes, false))
            using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
            {
                // Runs before any restore call, so a broken formula reference or a failure inside
                // AddTicks refuses the blob with nothing applied.
                ValidateFormulaGraphAndTicksFromStream(stream, reader, encodedSchema, actorSlices, restoreTick);

                // Position priority: the pose persisted in the blob, then positionResolver, then
                // the actor's current position in the authority, then the default vector.
                // Whichever source is used, the result must be finite.
                for (int index = 0; index < actorSlices.Length; index++)
                {
                    ActorStreamSlice slice = actorSlices[index];
                    if (slice.HasPersistedPosition)
                    {
                        resolvedPositions[index] = slice.PersistedPosition;
                    }
                    else if (positionResolver != null)
                    {
                        resolvedPositions[index] = positionResolver(slice.Actor);
                    }
                    else if (authority.TryGetActor(slice.Actor, out AbilityActorRuntimeSnapshot snapshot))
                    {
                        resolvedPositions[index] = snapshot.Position;
                    }
                    else
                    {
                        resolvedPositions[index] = default(AbilityVector);
                    }
                        
                    if (!resolvedPositions[index].IsFinite)
                        throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                            "Restore position for ability actor '{0}' is not finite.", slice.Actor));
                }

                // Drafts are restored before actors and loadouts, so IsRestoredFormulaLoadoutValid
                // below can see them; schema 1 has no drafts.
                if (formulaAuthority != null && encodedSchema >= 2)
                {
                    // Restore formula drafts
                    List<(AbilityFormulaBlueprint Blueprint, uint Revision, Hash256 Hash, ushort Compiler)> draftsScratch = new List<(AbilityFormulaBlueprint, uint, Hash256, ushort)>();
                    for (int index = 0; index < actorSlices.Length; index++)
                    {
                        ActorStreamSlice slice = actorSlices[index];
                        // Jump to the recorded formula count. The scan already validated these
                        // fields, which is why the key below uses Parse and the marker is compared
                        // only with 1.
                        stream.Position = slice.FormulaOffset;
                        int formulaCount = reader.ReadInt32();
                        if (formulaCount == 0) continue;
                        
                        draftsScratch.Clear();
                        if (draftsScratch.Capacity < formulaCount) draftsScratch.Capacity = formulaCount;
                        for (int i = 0; i < formulaCount; i++)
                        {
                            AbilityFormulaId id = new AbilityFormulaId(reader.ReadUInt64());
                            uint formulaRevision = reader.ReadUInt32();
                            string displayName = ReadString(reader, "formula display name").Trim();
                            // v3: source-template reference back-compat 读取。
                            // v2 格式 entry 后无这一段, 走 null 路径保持原行为。
                            ContentKey? sourceTemplateKey = null;
                            if (encodedSchema >= 3) {
                                byte hasSource = reader.ReadByte();
                                if (hasSource == 1)
                                    sourceTemplateKey = ContentKey.Parse(
                                        ReadString(reader, "formula source-template key"));
                            }
                            ushort compileVersion = reader.ReadUInt16();
                            // The stored hash and compiler version travel with the blueprint to
                            // TryCompileRestoredFormula.
                            Hash256 storedHash = ReadHash(reader, decodeHashScratch);

                            int cCount = reader.ReadInt32();
                            // Cells are rebuilt in stored order; coordinates, handles and quarter
                            // turns were range-checked by the scan.
                            AbilityFormulaCell[] cells = cCount == 0 ? Array.Empty<AbilityFormulaCell>() : new AbilityFormulaCell[cCount];
                            for (int j = 0; j < cCount; j++)
                            {
                                cells[j] = new AbilityFormulaCell(
                                    new FormulaCoordinate(reader.ReadByte(), reader.ReadByte()),
                                    new ContentHandle(reader.ReadUInt32()),
                                    reader.ReadByte(),
                                    reader.ReadInt32());
                            }

                            AbilityFormulaBlueprint blueprint = new AbilityFormulaBlueprint(
                                id, slice.Actor, formulaRevision, displayName, cells, sourceTemplateKey);

                            draftsScratch.Add((blueprint, formulaRevision, storedHash, compileVersion));
                        }

                        // Sorting by ID makes the RestoreDraft order independent of how drafts
                        // were ordered in the blob.
                        if (draftsScratch.Count > 1)
                            draftsScratch.Sort((left, right) => left.Blueprint.Id.Value.CompareTo(right.Blueprint.Id.Value));

                        for (int i = 0; i < draftsScratch.Count; i++)
                        {
                            var d = draftsScratch[i];
                            CompiledAbilityFormula compiled = AbilityPersistenceService.TryCompileRestoredFormula(
                                slice.Actor, d.Blueprint, d.Hash, d.Compiler, formulaCompileContextProvider);
                            formulaAuthority.RestoreDraft(slice.Actor, d.Blueprint, d.Revision, compiled);
                        }
                    }

                    // Restore formula cooldowns
                    List<(AbilityFormulaId Id, uint Remaining)> ffScratch = new List<(AbilityFormulaId, uint)>();
                    // Formula cooldowns are applied after all drafts for all actors are restored.
                    for (int index = 0; index < actorSlices.Length; index++)
                    {
                        ActorStreamSlice slice = actorSlices[index];
                        stream.Position = slice.FormulaCooldownOffset;
                        int fcCount = reader.ReadInt32();
                        if (fcCount == 0) continue;

                        ffScratch.Clear();
                        if (ffScratch.Capacity < fcCount) ffScratch.Capacity = fcCount;
                        for (int i = 0; i < fcCount; i++)
                        {
                            AbilityFormulaId id = new AbilityFormulaId(reader.ReadUInt64());
                            uint remaining = reader.ReadUInt32();
                            ffScratch.Add((id, remaining));
                        }

                        if (ffScratch.Count > 1)
                            ffScratch.Sort((left, right) => left.Id.Value.CompareTo(right.Id.Value));

                        for (int i = 0; i < ffScratch.Count; i++)
                        {
                            var fc = ffScratch[i];
                            // Remaining ticks become an absolute ready tick through AddTicks from
                            // restoreTick.
                            formulaAuthority.RestoreCooldown(fc.Id, AbilityPersistenceService.AddTicks(restoreTick, fc.Remaining));
                        }
                    }
                }

                // One snapshot per actor slice, including actors with no entries, so ReplaceAll
                // receives the complete set.
                List<AbilityLoadoutSnapshot> loadoutSnapshots = loadoutStore != null ? new List<AbilityLoadoutSnapshot>(actorSlices.Length) : null;
                for (int index = 0; index < actorSlices.Length; index++)
                {
                    ActorStreamSlice slice = actorSlices[index];
                    // Actor bodies are re-read from BodyOffset. Because the slices are sorted by
                    // actor ID, actors are restored in ascending ID order.
                    stream.Position = slice.BodyOffset;

                    int resourceCount = reader.ReadInt32();
                    AbilityResourceRuntimeState[] resources = resourceCount == 0
                        ? Array.Empty<AbilityResourceRuntimeState>()
                        : new AbilityResourceRuntimeState[resourceCount];
                    for (int resourceIndex = 0; resourceIndex < resourceCount; resourceIndex++)
                        resources[resourceIndex] = new AbilityResourceRuntimeState(
                            new ContentHandle(reader.ReadUInt32()), reader.ReadInt32());
                    // Resources, unlocks, cooldowns and statuses are each sorted by handle before
                    // RestoreActor.
                    if (resources.Length > 1)
                        Array.Sort(resources, (left, right) => left.Resource.CompareTo(right.Resource));

                    int unlockCount = reader.ReadInt32();
                    ContentHandle[] unlocks = unlockCount == 0
                        ? Array.Empty<ContentHandle>()
                        : new ContentHandle[unlockCount];
                    for (int unlockIndex = 0; unlockIndex < unlockCount; unlockIndex++)
                        unlocks[unlockIndex] = new ContentHandle(reader.ReadUInt32());
                    if (unlocks.Length > 1)
                        Array.Sort(unlocks, (left, right) => left.CompareTo(right));

                    int cooldownCount = reader.ReadInt32();
                    AbilityCooldownRuntimeState[] cooldowns = cooldownCount == 0
                        ? Array.Empty<AbilityCooldownRuntimeState>()
                        : new AbilityCooldownRuntimeState[cooldownCount];
                    for (int cooldownIndex = 0; cooldownIndex < cooldownCount; cooldownIndex++)
                    {
                        cooldowns[cooldownIndex] = new AbilityCooldownRuntimeState(
                            new ContentHandle(reader.ReadUInt32()),
                            AbilityPersistenceService.AddTicks(restoreTick, reader.ReadUInt32()));
                    }
                    if (cooldowns.Length > 1)
                        Array.Sort(cooldowns, (left, right) => left.Ability.CompareTo(right.Ability));

                    int statusCount = reader.ReadInt32();
                    AbilityStatusRuntimeState[] statuses = statusCount == 0
                        ? Array.Empty<AbilityStatusRuntimeState>()
                        : new AbilityStatusRuntimeState[statusCount];
                    for (int statusIndex = 0; statusIndex < statusCount; statusIndex++)
                    {
                        ContentHandle status;
                        AbilityInvocation invocation;
                        EntityId sourceActor;
                        byte stacks;
                        uint remainingTicks;
                        AbilityStatePersistence persistence;
                        ReadStatusEntry(reader, encodedSchema, out status, out invocation,
                            out sourceActor, out stacks, out remainingTicks, out persistence);
                        statuses[statusIndex] = new AbilityStatusRuntimeState(
                            status, invocation, sourceActor, stacks,
                            AbilityPersistenceService.AddTicks(restoreTick, remainingTicks), persistence);
                    }
                    if (statuses.Length > 1)
                        Array.Sort(statuses, (left, right) => left.Status.CompareTo(right.Status));

                    // The revision comes from the slice, which the scan read right after the actor
                    // ID.
                    authority.RestoreActor(
                        slice.Actor,
                        resolvedPositions[index],
                        resources,
                        unlocks,
                        cooldowns,
                        statuses,
                        slice.Revision,
                        restoreTick);

                    if (loadoutStore != null)
                    {
                        if (encodedSchema >= 2)
                        {
                            stream.Position = slice.LoadoutOffset;
                            int loadoutCount = reader.ReadInt32();
                            List<AbilityLoadoutEntry> entries = new List<AbilityLoadoutEntry>(loadoutCount);
                            for (int i = 0; i < loadoutCount; i++)
                            {
                                byte slot;
                                AbilityInvocation invocation;
                                LoadoutSlotDisabledReason reason;
                                ReadLoadoutEntry(reader, out slot, out invocation, out reason);

                                // A formula entry whose formula is not valid for this actor after
                                // restore keeps its slot but gets FormulaInvalidForCreature;
                                // authored entries keep their stored reason.
                                if (!invocation.IsAuthored && !AbilityPersistenceService.IsRestoredFormulaLoadoutValid(
                                    slice.Actor, invocation.FormulaId, invocation.FormulaRevision, formulaAuthority))
                                {
                                    reason = LoadoutSlotDisabledReason.FormulaInvalidForCreature;
                                }

                                entries.Add(new AbilityLoadoutEntry(slot, invocation, reason));
                            }
                            // Entries are ordered by slot before being stored.
                            if (entries.Count > 1)
                                entries.Sort((left, right) => left.Slot.CompareTo(right.Slot));
                            // Every restored loadout snapshot carries revision 0.
                            loadoutSnapshots.Add(new AbilityLoadoutSnapshot(slice.Actor, 0, entries));
                        }
                        else
                        {
                            // Schema 1 has no loadout list, so each actor gets an empty loadout.
                            loadoutSnapshots.Add(new AbilityLoadoutSnapshot(slice.Actor, 0, Array.Empty<AbilityLoadoutEntry>()));
                        }
                    }
                }

                // All loadouts replace the store's contents in one call, after every actor is
                // restored.
                if (loadoutStore != null)
                    loadoutStore.ReplaceAll(loadoutSnapshots);
            }
        }

        /// <summary>
        /// Validates a blob range and summarizes it. Structural problems such as bad magic,
        /// truncation, bad markers, duplicates, out-of-range fields and broken joins throw
        /// AbilitySaveException. Content mismatches against the registry and definitions are
        /// returned through compatibilityError, with the first failing check winning. schemaVersion
        /// and actorSlices let DecodeIntoAuthorities revisit actor fields without scanning again.
        /// </summary>
        private static AbilitySaveStructureSummary ValidateMetaAndCompatibilityRangeCore(byte[] bytes,
            int offset, int count,
            ContentKey expectedGamePackId, SemanticVersion expectedGamePackVersion,
            Hash256 expectedPackSetHash, FrozenContentRegistry validationContent,
            ActiveWorldPackSet definitions, bool verifyChecksum, out AbilitySaveCompatibilityError compatibilityError,
            out ushort schemaVersion, out ActorStreamSlice[] actorSlices,
            SHA256Managed reusableHasher = null)
        {
            if (bytes == null) throw new ArgumentNullException("bytes");
            if (validationContent == null) throw new ArgumentNullException("validationContent");
            // Written as offset > bytes.Length - count so the range check cannot overflow int;
            // with length 10 and offset 4, count may be at most 6.
            if (offset < 0 || offset > bytes.Length) throw new ArgumentOutOfRangeException("offset");
            if (count < 0 || offset > bytes.Length - count) throw new ArgumentOutOfRangeException("count");
            // Inputs shorter than 139 bytes are refused as truncated before any hashing.
            if (count < 139)
                throw Format("Ability save is truncated.");

            // The last 32 bytes are the trailer; everything before them is the body.
            int bodyLength = count - HashLength;
            // The trailer must equal the hash ComputeRangeHash produces over the body;
            // reusableHasher lets callers reuse one SHA256Managed across calls.
            if (verifyChecksum && SaveGenerationCodec.ComputeRangeHash(bytes, offset, bodyLength, reusableHasher) != Hash256.FromBytes(bytes, offset + bodyLength))
                throw new AbilitySaveException(AbilitySaveError.ChecksumMismatch,
                    "Ability save checksum does not match its body.");

            try
            {
                byte[] hashScratch = new byte[HashLength];
                using (var stream = new MemoryStream(bytes, offset, bodyLength, false))
                using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
                {
                    int actorCount;
                    AbilitySaveHeader header = ReadHeader(reader, hashScratch, out schemaVersion, out actorCount);
                    // Fast path for blobs without actors: read the presence bytes the schema
                    // defines and, when none is set, return an empty summary without decoding any
                    // section. If any marker is 1 the stream is rewound and the general path below
                    // decodes the sections.
                    if (actorCount == 0)
                    {
                        long presencePos = stream.Position;
                        // Each schema reads only the markers it has, and missing ones count as 0,
                        // so the all-zero test works for every version.
                        int projectilePresence = schemaVersion >= 5 ? reader.ReadByte() : 0;
                        if (projectilePresence > 1) throw Format("Projectile presence marker must be 0 or 1.");
                        byte attachmentPresence = schemaVersion >= 6 ? reader.ReadByte() : (byte)0;
                        if (attachmentPresence > 1) throw Format("Attachment presence marker must be 0 or 1.");
                        byte dropPresence = schemaVersion >= 7 ? reader.ReadByte() : (byte)0;
                        if (dropPresence > 1) throw Format("Drop presence marker must be 0 or 1.");
                        byte templatePresence = schemaVersion >= 9 ? reader.ReadByte() : (byte)0;
                        if (templatePresence > 1) throw Format("Template presence marker must be 0 or 1.");
                        byte workstationPresence = schemaVersion >= 11 ? reader.ReadByte() : (byte)0;
                        if (workstationPresence > 1) throw Format("Workstation presence marker must be 0 or 1.");
                        byte structurePresence = schemaVersion >= 12 ? reader.ReadByte() : (byte)0;
                        if (structurePresence > 1) throw Format("Structure placement presence marker must be 0 or 1.");
                        byte parkedPresence = schemaVersion >= 13 ? reader.ReadByte() : (byte)0;
                        if (parkedPresence > 1) throw Format("Parked dimension presence marker must be 0 or 1.");
                        byte householdPresence = schemaVersion >= 14 ? reader.ReadByte() : (byte)0;
                        if (householdPresence > 1) throw Format("Household presence marker must be 0 or 1.");
                        byte appearancePresence = schemaVersion >= 15 ? reader.ReadByte() : (byte)0;
                        if (appearancePresence > 1) throw Format("Appearance presence marker must be 0 or 1.");
                        if (projectilePresence == 0 && attachmentPresence == 0 && dropPresence == 0
                            && templatePresence == 0 && workstationPresence == 0 && structurePresence == 0
                            && parkedPresence == 0 && householdPresence == 0 && appearancePresence == 0)
                        {
                            // Even on the fast path nothing may follow the last marker.
                            if (stream.Position != stream.Length)
                                throw Format("Ability save body contains trailing bytes.");
                            // false for definition validation matches what
                            // needsDefinitionValidation below would be with no actors and no
                            // checkpoints.
                            compatibilityError = AbilitySaveCompatibility.ValidateHeaderAndDefinitions(
                                header, false, expectedGamePackId, expectedGamePackVersion,
                                expectedPackSetHash, validationContent, definitions);
                            actorSlices = Array.Empty<ActorStreamSlice>();
                            return new AbilitySaveStructureSummary(header, 0, false, false, false, false, false,
                                Array.Empty<EntityId>(), Array.Empty<EntityId>(), Array.Empty<AbilityActorRoleSummary>(), false, false, false);
                        }
                        stream.Position = presencePos;
                    }

                    actorSlices = actorCount == 0 ? Array.Empty<ActorStreamSlice>() : new ActorStreamSlice[actorCount];
                    // The scratch lists are shared by the scan and by EvaluateActorsCompatibility.
                    ActorScanScratch scratch = actorCount > 0 ? new ActorScanScratch() : null;
                    // Each call advances the stream past one actor section and records its
                    // offsets; sections must sit back to back in blob order.
                    for (int index = 0; index < actorCount; index++)
                    {
                        actorSlices[index] = ScanAndValidateActorSection(stream, reader,
                            header.Scope, schemaVersion, hashScratch, scratch);
                    }
                    // Sorting by actor ID puts repeated IDs next to each other; everything later,
                    // restore included, sees the slices in this order.
                    if (actorCount > 1)
                    {
                        Array.Sort(actorSlices, (left, right) => left.Actor.Value.CompareTo(right.Actor.Value));
                        for (int index = 1; index < actorCount; index++)
                            if (actorSlices[index].Actor == actorSlices[index - 1].Actor)
                                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,
                                    "Ability actor '{0}' appears more than once.", actorSlices[index].Actor));
                    }
                    TimedProjectileCheckpoint projectiles;
                    SurfaceAttachmentCheckpoint attachments;
                    DroppedItemCheckpoint drops;
                    VoxelTemplateCheckpoint templates;
                    WorkstationCheckpoint workstations;
                    StructurePlacementCheckpoint structures;
                    WorldParkedDimensionCheckpoint parked;
                    HouseholdCheckpoint household;
                    CharacterAppearanceCheckpoint appearance;
                    // Checkpoint sections follow the last actor; each is decoded by its own codec
                    // from the original array.
                    ReadEmbeddedCheckpoints(bytes, offset, stream, reader, schemaVersion,
                        reusableHasher, out projectiles, out attachments, out drops, out templates, out workstations, out structures, out parked, out household, out appearance);
                    // The last section must end exactly at the body's end.
                    if (stream.Position != stream.Length)
                        throw Format("Ability save body contains trailing bytes.");
                    // Joins need the complete actor ID set, so they run only after every section
                    // has been decoded.
                    ValidateCheckpointJoins(header, schemaVersion, actorSlices, projectiles,
                        attachments, drops, templates, workstations, structures, parked);
                    ValidateHousehold(header, household, attachments, drops, workstations);
                    // Appearance needs schema 15 or later and Save scope.
                    if (appearance != null && (header.SchemaVersion < 15 || header.Scope != AbilityPersistenceScope.Save)) throw new ArgumentException("Appearance checkpoints require save scope and schema 15 or later.", "appearance");

                    bool hasCreatures = false;
                    List<EntityId> agentActors = null;
                    AbilityActorRoleSummary[] actorSummaries = actorSlices.Length == 0
                        ? Array.Empty<AbilityActorRoleSummary>()
                        : new AbilityActorRoleSummary[actorSlices.Length];
                    // Role flags come from the scan; a slice holds at most one of creature, agent
                    // pose and owner pose, since the scan refuses every combination.
                    for (int index = 0; index < actorSlices.Length; index++)
                    {
                        ActorStreamSlice actor = actorSlices[index];
                        if (actor.HasCreature) hasCreatures = true;
                        if (actor.HasAgentPosition)
                        {
                            if (agentActors == null) agentActors = new List<EntityId>();
                            agentActors.Add(actor.Actor);
                        }
                        actorSummaries[index] = new AbilityActorRoleSummary(
                            actor.Actor, actor.HasCreature, actor.HasAgentPosition, actor.HasOwnerPosition);
                    }
                    // Receipt IDs are listed in the summary in checkpoint order.
                    EntityId[] receiptIds = Array.Empty<EntityId>();
                    if (templates != null && templates.Receipts.Count > 0)
                    {
                        receiptIds = new EntityId[templates.Receipts.Count];
                        for (int index = 0; index < templates.Receipts.Count; index++)
                            receiptIds[index] = templates.Receipts[index].Id;
                    }

                    // Definition validation is requested whenever anything beyond the header is
                    // present.
                    bool needsDefinitionValidation = actorCount > 0 || projectiles != null ||
                        attachments != null || drops != null || templates != null || workstations != null || structures != null || parked != null || household != null || appearance != null;
                    // Checks run in the order header, checkpoint content, actor content; each runs
                    // only while the previous one returned None, so compatibilityError holds the
                    // first failure.
                    compatibilityError = AbilitySaveCompatibility.ValidateHeaderAndDefinitions(
                        header, needsDefinitionValidation, expectedGamePackId, expectedGamePackVersion,
                        expectedPackSetHash, validationContent, definitions);
                    if (compatibilityError == AbilitySaveCompatibilityError.None)
                        compatibilityError = AbilitySaveCompatibility.ValidateCheckpointContent(
                            validationContent, projectiles, attachments, drops, templates, workstations, structures, parked, household);
                    // The actor pass re-reads the stream from each slice's BodyOffset and reuses
                    // the scan's scratch lists.
                    if (compatibilityError == AbilitySaveCompatibilityError.None && actorCount > 0)
                        compatibilityError = EvaluateActorsCompatibility(
                            stream, reader, header.Scope, schemaVersion, actorSlices,
                            validationContent, definitions, scratch);
                    return new AbilitySaveStructureSummary(header, actorCount, hasCreatures,
                        drops != null, attachments != null, templates != null, projectiles != null, 
                        agentActors == null ? Array.Empty<EntityId>() : agentActors.ToArray(), receiptIds,
                        actorSummaries, workstations != null, structures != null, parked != null);
                }
            }
            catch (AbilitySaveException) { throw; }
            catch (InvalidDataException ex) { throw Format("Ability section is invalid: " + ex.Message); }
            catch (Exception ex) when (ex is EndOfStreamException || ex is IOException ||
                                       ex is ArgumentException || ex is FormatException ||
                                       ex is OverflowException)
            {
                // ArgumentException includes the ArgumentOutOfRangeException thrown by the scan,
                // so every structural failure raised as an argument error surfaces as
                // InvalidFormat with the original as inner exception. AbilitySaveException passes
                // through unchanged, and InvalidDataException keeps its message.
                throw new AbilitySaveException(AbilitySaveError.InvalidFormat,
                    "Ability save body could not be decoded.", ex);
            }
        }

        /// <summary>
        /// Range form of Decode; it always verifies the checksum.
        /// </summary>
        internal static AbilitySaveImage DecodeRange(byte[] bytes, int offset, int count,
            SHA256Managed reusableHasher = null)
        {
            return DecodeRangeCore(bytes, offset, count, reusableHasher, true);
        }

        /// <summary>
        /// Materializes every actor and checkpoint into an AbilitySaveImage. Unlike the validation
        /// path it runs no ScanAndValidateActorSection, join check or content check: it bounds
        /// counts, checks presence and source-template markers, parses keys and refuses trailing
        /// bytes. Cooldown and status ticks stay relative, as stored.
        /// </summary>
        private static AbilitySaveImage DecodeRangeCore(byte[] bytes, int offset, int count,
            SHA256Managed reusableHasher, bool verifyChecksum)
        {
            if (bytes == null) throw new ArgumentNullException("bytes");
            if (offset < 0 || offset > bytes.Length) throw new ArgumentOutOfRangeException("offset");
            if (count < 0 || offset > bytes.Length - count) throw new ArgumentOutOfRangeException("count");
            if (count < 139)
                throw Format("Ability save is truncated.");

            int bodyLength = count - HashLength;
            if (verifyChecksum && SaveGenerationCodec.ComputeRangeHash(bytes, offset, bodyLength, reusableHasher) != Hash256.FromBytes(bytes, offset + bodyLength))
                throw new AbilitySaveException(AbilitySaveError.ChecksumMismatch,
                    "Ability save checksum does not match its body.");

            try
            {
                byte[] hashScratch = new byte[HashLength];
                using (var stream = new MemoryStream(bytes, offset, bodyLength, false))
                using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
                {
                    ushort schemaVersion;
                    int actorCount;
                    AbilitySaveHeader header = ReadHeader(reader, hashScratch, out schemaVersion,
                        out actorCount);
                    // The capacity comes from actorCount, which ReadHeader already capped at
                    // MaximumActorCount.
                    var actors = new List<AbilityActorSaveState>(actorCount);
                    for (int index = 0; index < actorCount; index++)
                    {
                        var actor = new EntityId(reader.ReadUInt64());
                        uint revision = reader.ReadUInt32();
                        int resourceCount = ReadCount(reader, MaximumEntryCount, "resource");
                        var resources = new AbilityResourceRuntimeState[resourceCount];
                        for (int resourceIndex = 0; resourceIndex < resourceCount; resourceIndex++)
                            resources[resourceIndex] = new AbilityResourceRuntimeState(
                                new ContentHandle(reader.ReadUInt32()), reader.ReadInt32());
                        int unlockCount = ReadCount(reader, MaximumEntryCount, "unlock");
                        var unlocks = new ContentHandle[unlockCount];
                        for (int unlockIndex = 0; unlockIndex < unlockCount; unlockIndex++)
                            unlocks[unlockIndex] = new ContentHandle(reader.ReadUInt32());
                        int cooldownCount = ReadCount(reader, MaximumEntryCount, "cooldown");
                        var cooldowns = new AbilityCooldownSaveState[cooldownCount];
                        for (int cooldownIndex = 0; cooldownIndex < cooldownCount; cooldownIndex++)
                            cooldowns[cooldownIndex] = new AbilityCooldownSaveState(
                                new ContentHandle(reader.ReadUInt32()), reader.ReadUInt32());
                        int statusCount = ReadCount(reader, MaximumEntryCount, "status");
                        var statuses = new AbilityStatusSaveState[statusCount];
                        for (int statusIndex = 0; statusIndex < statusCount; statusIndex++)
                        {
                            ContentHandle status; AbilityInvocation invocation; EntityId sourceActor; byte stacks; uint ticks; AbilityStatePersistence p;
                            ReadStatusEntry(reader, schemaVersion, out status, out invocation, out sourceActor, out stacks, out ticks, out p);
                            statuses[statusIndex] = new AbilityStatusSaveState(status, invocation, sourceActor, stacks, ticks, p);
                        }


                        var formulas = new List<AbilityFormulaSaveState>();
                        var loadouts = new List<AbilityLoadoutSaveState>();
                        var formulaCooldowns = new List<AbilityFormulaCooldownSaveState>();
                        // Schema 1 has no formula, loadout or formula-cooldown lists, so those
                        // stay empty.
                        if (schemaVersion >= 2)
                        {
                            int fCount = ReadCount(reader, MaximumEntryCount, "formula");
                            for (int fi = 0; fi < fCount; fi++)
                            {
                                AbilityFormulaId id = new AbilityFormulaId(reader.ReadUInt64());
                                uint fRev = reader.ReadUInt32();
                                string name = ReadString(reader, "formula display name");
                                // v3: source-template reference marker (1 byte + 可选 ContentKey).
                                // v2 format 直接跳过此读取;ContentKey? 默认 null。
                                ContentKey? sourceTemplateKey = null;
                                if (schemaVersion >= 3)
                                {
                                    byte marker = reader.ReadByte();
                                    // A marker other than 0 or 1 is InvalidFormat; an unparsable
                                    // template key is InvalidFormat too.
                                    if (marker > 1) throw Format("Ability formula source-template marker is invalid.");
                                    if (marker == 1)
                                    {
                                        ContentKey parsed;
                                        if (!ContentKey.TryParse(ReadString(reader, "formula source-template key"), out parsed))
                                            throw Format("Ability formula source-template key is invalid.");
                                        sourceTemplateKey = parsed;
                                    }
                                }
                                ushort compVer = reader.ReadUInt16();
                                Hash256 fHash = ReadHash(reader, hashScratch);
                                // The cell count is capped at 24 and, below, the loadout count at
                                // 6, the same limits the encoder and the scan use.
                                int cCount = ReadCount(reader, 24, "cell");
                                var cells = new List<AbilityFormulaCellSaveState>(cCount);
                                for (int ci = 0; ci < cCount; ci++)
                                {
                                    cells.Add(new AbilityFormulaCellSaveState(reader.ReadByte(), reader.ReadByte(),
                                        new ContentHandle(reader.ReadUInt32()), reader.ReadByte(), reader.ReadInt32()));
                                }
                                formulas.Add(new AbilityFormulaSaveState(id, fRev, name, cells, fHash, compVer, sourceTemplateKey));
                            }

                            int lCount = ReadCount(reader, 6, "loadout");
                            for (int li = 0; li < lCount; li++)
                            {
                                byte slot; AbilityInvocation invocation; LoadoutSlotDisabledReason reason;
                                ReadLoadoutEntry(reader, out slot, out invocation, out reason);
                                // The save state keeps only the fields of the invocation's kind;
                                // the others are set to their defaults.
                                loadouts.Add(new AbilityLoadoutSaveState(slot, invocation.IsAuthored,
                                    invocation.IsAuthored ? invocation.AuthoredAbility : default(ContentHandle),
                                    invocation.IsAuthored ? default(AbilityFormulaId) : invocation.FormulaId,
                                    invocation.IsAuthored ? 0U : invocation.FormulaRevision, reason));
                            }

                            int fCooldownCount = ReadCount(reader, MaximumEntryCount, "formula cooldown");
                            for (int fci = 0; fci < fCooldownCount; fci++)
                            {
                                AbilityFormulaId id = new AbilityFormulaId(reader.ReadUInt64());
                                uint rem = reader.ReadUInt32();
                                formulaCooldowns.Add(new AbilityFormulaCooldownSaveState(id, rem));
                            }
                        }
                        // Schema 4 added the creature block, schema 8 the agent pose and schema 10
                        // the owner pose; each starts with a 0/1 marker.
                        CreatureActorSaveState creature=null; if (schemaVersion>=4){byte mk=reader.ReadByte();if(mk>1)throw Format("Creature presence marker must be 0 or 1.");if(mk==1)creature=new CreatureActorSaveState(ContentKey.Parse(ReadString(reader,"creature key")),new AbilityVector(reader.ReadDouble(),reader.ReadDouble(),reader.ReadDouble()),reader.ReadInt32(),reader.ReadInt32(),(CreatureInteractionResolution)reader.ReadByte());}
                        AbilityVector? agentPosition=null; if(schemaVersion>=8){byte mk=reader.ReadByte();if(mk>1)throw Format("Agent presence marker must be 0 or 1.");if(mk==1)agentPosition=new AbilityVector(reader.ReadDouble(),reader.ReadDouble(),reader.ReadDouble());}
                        AbilityVector? ownerPosition=null; if(schemaVersion>=10){byte mk=reader.ReadByte();if(mk>1)throw Format("Owner presence marker must be 0 or 1.");if(mk==1)ownerPosition=new AbilityVector(reader.ReadDouble(),reader.ReadDouble(),reader.ReadDouble());}
                        actors.Add(new AbilityActorSaveState(
                            actor, revision, resources, unlocks, cooldowns, statuses, formulas, loadouts, formulaCooldowns, creature, agentPosition, ownerPosition));
                    }
                    TimedProjectileCheckpoint projectiles;
                    SurfaceAttachmentCheckpoint attachments;
                    DroppedItemCheckpoint drops;
                    VoxelTemplateCheckpoint templates;
                    WorkstationCheckpoint workstations;
                    StructurePlacementCheckpoint structures;
                    WorldParkedDimensionCheckpoint parked;
                    HouseholdCheckpoint household;
                    CharacterAppearanceCheckpoint appearance;
                    ReadEmbeddedCheckpoints(bytes, offset, stream, reader, schemaVersion,
                        reusableHasher, out projectiles, out attachments, out drops, out templates, out workstations, out structures, out parked, out household, out appearance);
                    if (stream.Position != stream.Length)
                        throw Format("Ability save body contains trailing bytes.");
                    // The image carries every decoded checkpoint, household and appearance
                    // included, or null for each absent one.
                    return new AbilitySaveImage(header, actors, projectiles, attachments, drops, templates, workstations, structures, parked, household, appearance);
                }
            }
            catch (AbilitySaveException) { throw; }
            catch (InvalidDataException ex) { throw Format("Ability section is invalid: " + ex.Message); }
            catch (Exception ex) when (ex is EndOfStreamException || ex is IOException ||
                                       ex is ArgumentException || ex is FormatException ||
                                       ex is OverflowException)
            {
                throw new AbilitySaveException(AbilitySaveError.InvalidFormat,
                    "Ability save body could not be decoded.", ex);
            }
        }

        /// <summary>
        /// Result of scanning one actor section: identity, revision, the body-stream offsets of the
        /// resource count and of the formula, loadout and formula-cooldown counts, and the role
        /// data needed later without re-reading. The three schema-2 offsets stay -1 below schema 2.
        /// </summary>
        private readonly struct ActorStreamSlice
        {
            internal readonly EntityId Actor;
            internal readonly uint Revision;
            internal readonly long BodyOffset;
            internal readonly long FormulaOffset;
            internal readonly long LoadoutOffset;
            internal readonly long FormulaCooldownOffset;
            internal readonly bool HasCreature;
            internal readonly bool HasAgentPosition;
            internal readonly bool HasOwnerPosition;
            /// <summary>
            /// Set when the section carries a creature, agent or owner pose; PersistedPosition is
            /// that pose and takes priority during restore.
            /// </summary>
            internal readonly bool HasPersistedPosition;
            internal readonly AbilityVector PersistedPosition;
            /// <summary>
            /// The creature fields feed CreatureActorSaveState.IsCompatible in
            /// EvaluateActorsCompatibility.
            /// </summary>
            internal readonly ContentKey CreatureKey;
            internal readonly int CreatureCorruption;
            internal readonly int CreatureInteractionRevision;
            internal readonly CreatureInteractionResolution CreatureResolution;

            internal ActorStreamSlice(EntityId actor, uint revision, long bodyOffset, long formulaOffset, long loadoutOffset, long formulaCooldownOffset,
                bool hasCreature, bool hasAgentPosition, bool hasOwnerPosition, bool hasPersistedPosition,
                AbilityVector persistedPosition,
                ContentKey creatureKey, int creatureCorruption, int creatureInteractionRevision,
                CreatureInteractionResolution creatureResolution)
            {
                Actor = actor;
                Revision = revision;
                BodyOffset = bodyOffset;
                FormulaOffset = formulaOffset;
                LoadoutOffset = loadoutOffset;
                FormulaCooldownOffset = formulaCooldownOffset;
                HasCreature = hasCreature;
                HasAgentPosition = hasAgentPosition;
                HasOwnerPosition = hasOwnerPosition;
                HasPersistedPosition = hasPersistedPosition;
                PersistedPosition = persistedPosition;
                CreatureKey = creatureKey;
                CreatureCorruption = creatureCorruption;
                CreatureInteractionRevision = creatureInteractionRevision;
                CreatureResolution = creatureResolution;
            }
        }

        /// <summary>
        /// Lists reused across every actor of one validation call. ClearForActor leaves CellCoords
        /// alone because the formula loop clears it for each formula.
        /// </summary>
        private sealed class ActorScanScratch
        {
            internal readonly List<AbilityResourceRuntimeState> Resources =
                new List<AbilityResourceRuntimeState>();
            internal readonly List<ContentHandle> Unlocks = new List<ContentHandle>();
            internal readonly List<AbilityCooldownSaveState> Cooldowns =
                new List<AbilityCooldownSaveState>();
            internal readonly List<AbilityStatusSaveState> Statuses =
                new List<AbilityStatusSaveState>();
            /// <summary>
            /// Holds formula draft IDs during the scan, then is cleared and reused for the same
            /// actor's formula-cooldown IDs.
            /// </summary>
            internal readonly List<AbilityFormulaId> FormulaIds = new List<AbilityFormulaId>();
            internal readonly List<int> CellCoords = new List<int>();
            internal readonly List<byte> LoadoutSlots = new List<byte>();

            internal void ClearForActor()
            {
                Resources.Clear();
                Unlocks.Clear();
                Cooldowns.Clear();
                Statuses.Clear();
                FormulaIds.Clear();
                LoadoutSlots.Clear();
            }
        }

        // v2 formula → owner actor map，供 v2 status source-$formulaId 校验。
        // 在 v2 drafts 段先于 actors 扫描并填充，actors body 解码时只读。
        private readonly struct FormulaSaveReference
        {
            /// <summary>
            /// Owner is compared with a formula-sourced status's source actor and with the actor
            /// whose section holds a formula cooldown; Revision is compared with the status's
            /// formula revision.
            /// </summary>
            internal readonly EntityId Owner;
            internal readonly uint Revision;

            internal FormulaSaveReference(EntityId owner, uint revision)
            {
                Owner = owner;
                Revision = revision;
            }
        }

        // 每个 actor section 的角色摘要（creature / agent pose）。
        internal readonly struct AbilityActorRoleSummary
        {
            internal readonly EntityId Actor;
            /// <summary>
            /// Bit 1 is creature, bit 2 agent pose, bit 4 owner pose; creature and owner would pack
            /// as 1 | 4 = 5, a combination the scan never produces.
            /// </summary>
            private readonly byte _flags;

            internal AbilityActorRoleSummary(EntityId actor, bool hasCreature,
                bool hasAgentPosition, bool hasOwnerPosition)
            {
                Actor = actor;
                _flags = (byte)((hasCreature ? 1 : 0) | (hasAgentPosition ? 2 : 0)
                    | (hasOwnerPosition ? 4 : 0));
            }

            internal bool HasCreature { get { return (_flags & 1) != 0; } }
            internal bool HasAgentPosition { get { return (_flags & 2) != 0; } }
            internal bool HasOwnerPosition { get { return (_flags & 4) != 0; } }
        }

        // 轻量文件结构摘要（drop / template / agent / creature）。
        internal readonly struct AbilitySaveStructureSummary
        {
            /// <summary>
            /// True only when built through the constructor; a default instance reads false, which
            /// tells an absent summary from an empty one.
            /// </summary>
            internal readonly bool HasValue;
            internal readonly AbilitySaveHeader Header;
            internal readonly int ActorCount;
            internal readonly bool HasCreatures;
            internal readonly bool HasDrops;
            internal readonly bool HasAttachments;
            internal readonly bool HasTemplates;
            internal readonly bool HasProjectiles;
            internal readonly bool HasWorkstations;
            internal readonly bool HasStructures;
            internal readonly bool HasParked;
            internal readonly EntityId[] AgentActors;
            internal readonly EntityId[] TemplateReceiptIds;
            internal readonly AbilityActorRoleSummary[] Actors;

            internal AbilitySaveStructureSummary(AbilitySaveHeader header, int actorCount,
                bool hasCreatures, bool hasDrops, bool hasAttachments, bool hasTemplates,
                bool hasProjectiles, EntityId[] agentActors, EntityId[] templateReceiptIds,
                AbilityActorRoleSummary[] actors = null, bool hasWorkstations = false, bool hasStructures = false, bool hasParked = false)
            {
                HasValue = true;
                HasParked = hasParked;
                HasWorkstations = hasWorkstations; HasStructures = hasStructures; Header = header;
                ActorCount = actorCount;
                HasCreatures = hasCreatures;
                HasDrops = hasDrops;
                HasAttachments = hasAttachments;
                HasTemplates = hasTemplates;
                HasProjectiles = hasProjectiles;
                // Null arrays become empty arrays, so readers of the summary never see null.
                AgentActors = agentActors ?? Array.Empty<EntityId>();
                TemplateReceiptIds = templateReceiptIds ?? Array.Empty<EntityId>();
                Actors = actors ?? Array.Empty<AbilityActorRoleSummary>();
            }

            /// <summary>
            /// True when anything besides the header is present; household and appearance have no
            /// flag here and do not count.
            /// </summary>
            internal bool HasActorsOrCheckpoints
            {
                get
                {
                    return ActorCount > 0 || HasProjectiles || HasAttachments
                        || HasDrops || HasTemplates || HasWorkstations || HasStructures || HasParked;
                }
            }

            /// <summary>
            /// Builds from a decoded image the same summary the validation path builds from the
            /// scan.
            /// </summary>
            internal static AbilitySaveStructureSummary FromImage(AbilitySaveImage image)
            {
                bool hasCreatures = false;
                List<EntityId> agents = null;
                var actorSummaries = image.Actors.Count == 0
                    ? Array.Empty<AbilityActorRoleSummary>()
                    : new AbilityActorRoleSummary[image.Actors.Count];
                for (int i = 0; i < image.Actors.Count; i++)
                {
                    AbilityActorSaveState actor = image.Actors[i];
                    bool creature = actor.Creature != null;
                    bool agent = actor.AgentPosition.HasValue;
                    bool owner = actor.OwnerPosition.HasValue;
                    if (creature) hasCreatures = true;
                    if (agent)
                    {
                        if (agents == null) agents = new List<EntityId>();
                        agents.Add(actor.Actor);
                    }
                    actorSummaries[i] = new AbilityActorRoleSummary(
                        actor.Actor, creature, agent, owner);
                }
                EntityId[] receipts = Array.Empty<EntityId>();
                if (image.Templates != null && image.Templates.Receipts.Count > 0)
                {
                    receipts = new EntityId[image.Templates.Receipts.Count];
                    for (int i = 0; i < image.Templates.Receipts.Count; i++)
                        receipts[i] = image.Templates.Receipts[i].Id;
                }
                return new AbilitySaveStructureSummary(image.Header, image.Actors.Count,
                    hasCreatures, image.Drops != null, image.Attachments != null,
                    image.Templates != null, image.Projectiles != null,
                    agents == null ? Array.Empty<EntityId>() : agents.ToArray(),
                    receipts, actorSummaries, image.Workstations != null, image.Structures != null, image.Parked != null);
            }
        }

        /// <summary>
        /// Reads one actor section from the current position and checks its structure without
        /// consulting content: valid handles and IDs, capped counts, non-zero ticks, stacks and
        /// revisions, defined enums, no duplicate handle, formula, coordinate or slot, and poses
        /// consistent with each other and with scope. Lists are sorted and neighbours compared to
        /// find duplicates; unlocks 7, 3, 7 sort to 3, 7, 7 and the second 7 throws. The stream
        /// ends just past the section.
        /// </summary>
        private static ActorStreamSlice ScanAndValidateActorSection(
            MemoryStream stream, BinaryReader reader,
            AbilityPersistenceScope scope, ushort schemaVersion,
            byte[] hashScratch, ActorScanScratch scratch)
        {
            EntityId actor = new EntityId(reader.ReadUInt64());
            // A zero actor ID is refused before anything else is read.
            if (!actor.IsValid) throw new ArgumentException("Ability actor must be valid.");
            uint revision = reader.ReadUInt32();
            // BodyOffset points at the resource count, the first field every later pass re-reads.
            long bodyOffset = stream.Position;

            scratch.ClearForActor();
            int resourceCount = ReadCount(reader, MaximumEntryCount, "resource");
            for (int index = 0; index < resourceCount; index++)
            {
                var handle = new ContentHandle(reader.ReadUInt32());
                int value = reader.ReadInt32();
                // Invalid handles are refused as they are read; duplicates only after the sort
                // below.
                if (!handle.IsValid) throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,
                    "Ability save contains an invalid or duplicate resource handle '{0}'.", handle));
                scratch.Resources.Add(new AbilityResourceRuntimeState(handle, value));
            }
            if (scratch.Resources.Count > 1)
            {
                scratch.Resources.Sort((left, right) => left.Resource.CompareTo(right.Resource));
                for (int index = 1; index < scratch.Resources.Count; index++)
                    if (scratch.Resources[index].Resource == scratch.Resources[index - 1].Resource)
                        throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,
                            "Ability save contains an invalid or duplicate resource handle '{0}'.",
                            scratch.Resources[index].Resource));
            }

            int unlockCount = ReadCount(reader, MaximumEntryCount, "unlock");
            for (int index = 0; index < unlockCount; index++)
            {
                var unlock = new ContentHandle(reader.ReadUInt32());
                if (!unlock.IsValid) throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,
                    "Ability save contains an invalid or duplicate unlocked ability handle '{0}'.", unlock));
                scratch.Unlocks.Add(unlock);
            }
            if (scratch.Unlocks.Count > 1)
            {
                scratch.Unlocks.Sort((left, right) => left.CompareTo(right));
                for (int index = 1; index < scratch.Unlocks.Count; index++)
                    if (scratch.Unlocks[index] == scratch.Unlocks[index - 1])
                        throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,
                            "Ability save contains an invalid or duplicate unlocked ability handle '{0}'.",
                            scratch.Unlocks[index]));
            }

            int cooldownCount = ReadCount(reader, MaximumEntryCount, "cooldown");
            for (int index = 0; index < cooldownCount; index++)
            {
                var ability = new ContentHandle(reader.ReadUInt32());
                uint remainingTicks = reader.ReadUInt32();
                if (!ability.IsValid) throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,
                    "Ability save contains an invalid or duplicate cooldown handle '{0}'.", ability));
                // Zero remaining ticks is refused, matching the encode-side filter that drops
                // cooldowns already ready at captureTick.
                if (remainingTicks == 0U) throw new ArgumentOutOfRangeException("remTicks");
                scratch.Cooldowns.Add(new AbilityCooldownSaveState(ability, remainingTicks));
            }
            if (scratch.Cooldowns.Count > 1)
            {
                scratch.Cooldowns.Sort((left, right) => left.Ability.CompareTo(right.Ability));
                for (int index = 1; index < scratch.Cooldowns.Count; index++)
                    if (scratch.Cooldowns[index].Ability == scratch.Cooldowns[index - 1].Ability)
                        throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,
                            "Ability save contains an invalid or duplicate cooldown handle '{0}'.",
                            scratch.Cooldowns[index].Ability));
            }

            int statusCount = ReadCount(reader, MaximumEntryCount, "status");
            for (int index = 0; index < statusCount; index++)
            {
                ContentHandle status; AbilityInvocation invocation; EntityId sourceActor;
                byte stacks; uint remainingTicks; AbilityStatePersistence persistence;
                ReadStatusEntry(reader, schemaVersion, out status, out invocation,
                    out sourceActor, out stacks, out remainingTicks, out persistence);
                if (!status.IsValid) throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,
                    "Ability save contains an invalid or duplicate status handle '{0}'.", status));
                // Authored sources need a valid ability handle; formula sources need a valid ID
                // and a non-zero revision.
                if (invocation.IsAuthored)
                {
                    if (!invocation.AuthoredAbility.IsValid) throw new ArgumentException("Source ability handle must be valid.");
                }
                else if (!invocation.FormulaId.IsValid || invocation.FormulaRevision == 0U)
                {
                    throw new ArgumentException("Source formula identity and revision must be valid.");
                }
                if (!sourceActor.IsValid) throw new ArgumentException("Source actor must be valid.");
                // Zero stacks and zero remaining ticks are refused, as is a persistence byte
                // outside the enum.
                if (stacks == 0) throw new ArgumentOutOfRangeException("stacks");
                if (remainingTicks == 0U) throw new ArgumentOutOfRangeException("remainingTicks");
                if (!Enum.IsDefined(typeof(AbilityStatePersistence), persistence)) throw new ArgumentOutOfRangeException("persistence");
                scratch.Statuses.Add(new AbilityStatusSaveState(status, invocation, sourceActor,
                    stacks, remainingTicks, persistence));
            }
            if (scratch.Statuses.Count > 1)
            {
                scratch.Statuses.Sort((left, right) => left.Status.CompareTo(right.Status));
                for (int index = 1; index < scratch.Statuses.Count; index++)
                    if (scratch.Statuses[index].Status == scratch.Statuses[index - 1].Status)
                        throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,
                            "Ability save contains an invalid or duplicate status handle '{0}'.",
                            scratch.Statuses[index].Status));
            }

            // These stay -1 for schema 1, which has no formula, loadout or formula-cooldown lists.
            long formulaOffset = -1;
            long loadoutOffset = -1;
            long formulaCooldownOffset = -1;

            if (schemaVersion >= 2)
            {
                formulaOffset = stream.Position;
                int formulaCount = ReadCount(reader, MaximumEntryCount, "formula");
                for (int index = 0; index < formulaCount; index++)
                {
                    AbilityFormulaId id = new AbilityFormulaId(reader.ReadUInt64());
                    if (!id.IsValid) throw new ArgumentException("Formula ID must be valid.");
                    // A zero formula revision is refused.
                    if (reader.ReadUInt32() == 0U) throw new ArgumentOutOfRangeException("fRev");
                    // Only the trimmed length is checked; DecodeIntoAuthorities trims the name
                    // again when restoring.
                    if (ReadString(reader, "formula display name").Trim().Length > 48) throw new ArgumentException("Formula display name cannot exceed 48 characters.");

                    // v3: skip 或 读取 source-template 引用 marker
                    if (schemaVersion >= 3)
                    {
                        byte marker = reader.ReadByte();
                        if (marker > 1) throw Format("Ability formula source-template marker is invalid.");
                        ContentKey parsed;
                        if (marker == 1 && !ContentKey.TryParse(ReadString(reader, "formula source-template key"), out parsed))
                            throw Format("Ability formula source-template key is invalid.");
                    }
                    ushort compVer = reader.ReadUInt16();
                    // Compiler version 0 is refused.
                    if (compVer == 0) throw new ArgumentOutOfRangeException("compilerVersion");

                    // The hash is read only to move past it.
                    ReadHash(reader, hashScratch);

                    int cCount = ReadCount(reader, 24, "cell");
                    scratch.CellCoords.Clear();
                    for (int ci = 0; ci < cCount; ci++)
                    {
                        byte cx = reader.ReadByte();
                        byte cy = reader.ReadByte();
                        ContentHandle piece = new ContentHandle(reader.ReadUInt32());
                        byte qTurns = reader.ReadByte();
                        // The literal has no range rule here; it is read to keep the stream
                        // aligned.
                        reader.ReadInt32();

                        if (cx > 8) throw new ArgumentOutOfRangeException("cx", "Formula grid X coordinate must be 0..8.");
                        if (cy > 8) throw new ArgumentOutOfRangeException("cy", "Formula grid Y coordinate must be 0..8.");
                        if (!piece.IsValid) throw new ArgumentException("Formula piece handle must be valid.");
                        if (qTurns > 3) throw new ArgumentOutOfRangeException("quarterTurns", "Quarter turns must be 0..3.");

                        // Coordinates pack into one int for the duplicate check; (x 3, y 5)
                        // becomes 5 << 8 | 3 = 1283. With at most 24 cells the linear search stays
                        // small.
                        int coord = (cy << 8) | cx;
                        for (int ic = 0; ic < scratch.CellCoords.Count; ic++)
                            if (scratch.CellCoords[ic] == coord)
                                throw new ArgumentException("Formula save contains duplicate coordinates.");
                        scratch.CellCoords.Add(coord);
                    }
                    scratch.FormulaIds.Add(id);
                }
                if (scratch.FormulaIds.Count > 1)
                {
                    scratch.FormulaIds.Sort((left, right) => left.Value.CompareTo(right.Value));
                    // Formula IDs must be unique within the actor;
                    // ValidateFormulaGraphAndTicksFromStream later requires uniqueness across all
                    // actors.
                    for (int index = 1; index < scratch.FormulaIds.Count; index++)
                        if (scratch.FormulaIds[index] == scratch.FormulaIds[index - 1])
                            throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,
                                "Ability save contains a duplicate formula '{0}'.", scratch.FormulaIds[index]));
                }

                // Parse Loadout Section
                loadoutOffset = stream.Position;
                int loadoutCount = ReadCount(reader, 6, "loadout");
                for (int index = 0; index < loadoutCount; index++)
                {
                    byte slot; AbilityInvocation invocation; LoadoutSlotDisabledReason reason;
                    ReadLoadoutEntry(reader, out slot, out invocation, out reason);
                    // Slots run 0..5, matching the cap of six entries.
                    if (slot >= 6) throw new ArgumentOutOfRangeException("slot");
                    if (!Enum.IsDefined(typeof(LoadoutSlotDisabledReason), reason)) throw new ArgumentOutOfRangeException("disabledReason");

                    if (invocation.IsAuthored)
                    {
                        if (!invocation.AuthoredAbility.IsValid) throw new ArgumentException("Authored loadout entries must contain only an authored ability handle.");
                    }
                    else
                    {
                        if (!invocation.FormulaId.IsValid || invocation.FormulaRevision == 0U)
                            throw new ArgumentException("Formula loadout entries must contain only a valid formula ID and revision.");
                    }

                    // Linear duplicate search over at most six slots.
                    for (int j = 0; j < scratch.LoadoutSlots.Count; j++)
                        if (scratch.LoadoutSlots[j] == slot)
                            throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,
                                "Ability save contains a duplicate loadout slot '{0}'.", slot));
                    scratch.LoadoutSlots.Add(slot);
                }

                // Parse Formula Cooldowns
                formulaCooldownOffset = stream.Position;
                int formulaCooldownCount = ReadCount(reader, MaximumEntryCount, "formula cooldown");
                // FormulaIds is reused for cooldown IDs, so the draft IDs collected above are
                // discarded here.
                scratch.FormulaIds.Clear();
                for (int index = 0; index < formulaCooldownCount; index++)
                {
                    AbilityFormulaId id = new AbilityFormulaId(reader.ReadUInt64());
                    uint remTicks = reader.ReadUInt32();
                    if (!id.IsValid) throw new ArgumentException("Formula cooldown ID must be valid.");
                    if (remTicks == 0U) throw new ArgumentOutOfRangeException("remTicks");
                    scratch.FormulaIds.Add(id);
                }
                if (scratch.FormulaIds.Count > 1)
                {
                    scratch.FormulaIds.Sort((left, right) => left.Value.CompareTo(right.Value));
                    for (int index = 1; index < scratch.FormulaIds.Count; index++)
                        if (scratch.FormulaIds[index] == scratch.FormulaIds[index - 1])
                            throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,
                                "Ability save contains a duplicate formula cooldown '{0}'.", scratch.FormulaIds[index]));
                }
                    
            }

                // Pose defaults for sections without creature, agent or owner data.
                bool hasCreature = false; ContentKey creatureKey = default; int creatureCorruption = 0; int creatureInteractionRevision = 0; CreatureInteractionResolution creatureResolution = default; bool hasPersistedPosition = false; AbilityVector persistedPosition = default(AbilityVector);
                // A creature's stored position becomes the persisted pose; corruption and
                // interaction revision must be non-negative and the resolution a defined enum
                // value. Whether the creature fits its definitions is left to
                // EvaluateActorsCompatibility.
                if(schemaVersion >= 4){byte mk=reader.ReadByte();if(mk>1)throw Format("Creature presence marker must be 0 or 1.");if(mk==1){hasCreature=true;creatureKey=ContentKey.Parse(ReadString(reader,"creature key"));AbilityVector p=new AbilityVector(reader.ReadDouble(),reader.ReadDouble(),reader.ReadDouble());creatureCorruption=reader.ReadInt32();creatureInteractionRevision=reader.ReadInt32();creatureResolution=(CreatureInteractionResolution)reader.ReadByte();if(!p.IsFinite)throw new ArgumentException("Creature position must be finite.");if(creatureCorruption<0)throw new ArgumentOutOfRangeException("creatureCorruption");if(creatureInteractionRevision<0)throw new ArgumentOutOfRangeException("creatureInteractionRevision");if(!Enum.IsDefined(typeof(CreatureInteractionResolution),creatureResolution))throw new ArgumentOutOfRangeException("creatureResolution");persistedPosition=p;hasPersistedPosition=true;}}
                // An agent pose must be finite, cannot sit next to a creature and needs Save
                // scope.
                bool hasAgentPosition=false; if(schemaVersion>=8){byte mk=reader.ReadByte();if(mk>1)throw Format("Agent presence marker must be 0 or 1.");if(mk==1){AbilityVector p=new AbilityVector(reader.ReadDouble(),reader.ReadDouble(),reader.ReadDouble());if(!p.IsFinite||hasCreature)throw new ArgumentException("Agent pose must be finite and cannot share a creature mapping.");if(scope!=AbilityPersistenceScope.Save)throw new ArgumentException("Agent poses require save scope and schema 8 or later.");hasAgentPosition=true;persistedPosition=p;hasPersistedPosition=true;}}
                // An owner pose must be finite, must be the only pose and needs Save scope.
                bool hasOwnerPosition = false; if(schemaVersion>=10){byte mk=reader.ReadByte();if(mk>1)throw Format("Owner presence marker must be 0 or 1.");if(mk==1){AbilityVector p=new AbilityVector(reader.ReadDouble(),reader.ReadDouble(),reader.ReadDouble());if(!p.IsFinite||hasCreature||hasAgentPosition)throw new ArgumentException("Owner pose must be finite and cannot share agent or creature metadata.");if(scope!=AbilityPersistenceScope.Save)throw new ArgumentException("Owner poses require save scope and schema 10 or later.");hasOwnerPosition=true;persistedPosition=p;hasPersistedPosition=true;}}
                return new ActorStreamSlice(actor, revision, bodyOffset, formulaOffset, loadoutOffset, formulaCooldownOffset, hasCreature, hasAgentPosition, hasOwnerPosition, hasPersistedPosition,persistedPosition,creatureKey, creatureCorruption, creatureInteractionRevision, creatureResolution);
        }

        /// <summary>
        /// Second pass over each slice that checks content rather than structure and returns the
        /// first failure as an error code instead of throwing. Counts are read directly with
        /// ReadInt32, relying on the scan having bounded them. Resources must be in-range Stats,
        /// unlocks and cooldown abilities must resolve, cooldowns and statuses must respect the
        /// scope's persistence policy and the definitions' limits, and creatures must fit their
        /// definitions.
        /// </summary>
        private static AbilitySaveCompatibilityError EvaluateActorsCompatibility(MemoryStream stream,
            BinaryReader reader, AbilityPersistenceScope scope, ushort schemaVersion,
            ActorStreamSlice[] slices, FrozenContentRegistry content,
            ActiveWorldPackSet definitions, ActorScanScratch scratch)
        {
            for (int actorIndex = 0; actorIndex < slices.Length; actorIndex++)
            {
                ActorStreamSlice slice = slices[actorIndex];
                stream.Position = slice.BodyOffset;
                scratch.ClearForActor();

                int resourceCount = reader.ReadInt32();
                // The combat profile's health handle, if any, is tracked so creature compatibility
                // learns whether the actor carries a health resource.
                ContentHandle healthHandle = definitions.CombatProfile == null
                    ? default(ContentHandle)
                    : definitions.CombatProfile.Health;
                bool hasHealthResource = false;
                for (int i = 0; i < resourceCount; i++)
                {
                    ContentHandle resource = new ContentHandle(reader.ReadUInt32());
                    int value = reader.ReadInt32();
                    if (healthHandle.IsValid && resource == healthHandle) hasHealthResource = true;
                    scratch.Resources.Add(new AbilityResourceRuntimeState(resource, value));
                }
                // Creature compatibility receives the resource count and the health flag before
                // the resources are sorted or range-checked.
                if (slice.HasCreature && !CreatureActorSaveState.IsCompatible(definitions,
                    slice.CreatureKey, slice.CreatureCorruption, slice.CreatureInteractionRevision,
                    slice.CreatureResolution, resourceCount, hasHealthResource))
                    return AbilitySaveCompatibilityError.RuntimeBoundsViolation;

                if (scratch.Resources.Count > 1)
                    scratch.Resources.Sort((left, right) => left.Resource.CompareTo(right.Resource));

                for (int i = 0; i < scratch.Resources.Count; i++)
                {
                    var resource = scratch.Resources[i];
                    // Same Stat-kind and inclusive-range rule as on encode.
                    if (!AbilitySaveCompatibility.IsKind(content, resource.Resource, ContentKind.Stat))
                        return AbilitySaveCompatibilityError.InvalidContentHandle;
                    WorldStatDefinition stat = definitions.GetStat(content.GetDeclaration(resource.Resource).Key);
                    if (resource.Value < stat.Minimum || resource.Value > stat.Maximum)
                        return AbilitySaveCompatibilityError.RuntimeBoundsViolation;
                }

                int unlockCount = reader.ReadInt32();
                for (int i = 0; i < unlockCount; i++)
                    scratch.Unlocks.Add(new ContentHandle(reader.ReadUInt32()));
                if (scratch.Unlocks.Count > 1)
                    scratch.Unlocks.Sort((left, right) => left.CompareTo(right));
                for (int i = 0; i < scratch.Unlocks.Count; i++)
                {
                    ResolvedAbilityDefinition unlock;
                    if (!definitions.TryGetAbility(scratch.Unlocks[i], out unlock))
                        return AbilitySaveCompatibilityError.InvalidContentHandle;
                }

                int cooldownCount = reader.ReadInt32();
                for (int i = 0; i < cooldownCount; i++)
                    scratch.Cooldowns.Add(new AbilityCooldownSaveState(
                        new ContentHandle(reader.ReadUInt32()), reader.ReadUInt32()));
                if (scratch.Cooldowns.Count > 1)
                    scratch.Cooldowns.Sort((left, right) => left.Ability.CompareTo(right.Ability));

                for (int i = 0; i < scratch.Cooldowns.Count; i++)
                {
                    AbilityCooldownSaveState entry = scratch.Cooldowns[i];
                    ResolvedAbilityDefinition ability;
                    if (!definitions.TryGetAbility(entry.Ability, out ability))
                        return AbilitySaveCompatibilityError.InvalidContentHandle;
                    // On load a cooldown whose policy excludes the scope is an error; on save such
                    // entries are filtered out instead.
                    if (!AbilitySaveCompatibility.Allowed(scope, ability.Cooldown.Persistence))
                        return AbilitySaveCompatibilityError.PersistencePolicyMismatch;
                    // Cast plus cooldown duration as ulong, the same bound used on encode.
                    ulong maximumReadyOffset = (ulong)ability.Cast.DurationTicks
                        + (ulong)ability.Cooldown.DurationTicks;
                    if (entry.RemainingTicks > maximumReadyOffset)
                        return AbilitySaveCompatibilityError.RuntimeBoundsViolation;
                }

                int statusCount = reader.ReadInt32();
                for (int i = 0; i < statusCount; i++)
                {
                    ContentHandle status; AbilityInvocation invocation; EntityId sourceActor;
                    byte stacks; uint remainingTicks; AbilityStatePersistence persistence;
                    ReadStatusEntry(reader, schemaVersion, out status, out invocation,
                        out sourceActor, out stacks, out remainingTicks, out persistence);
                    scratch.Statuses.Add(new AbilityStatusSaveState(status, invocation,
                        sourceActor, stacks, remainingTicks, persistence));
                }
                if (scratch.Statuses.Count > 1)
                    scratch.Statuses.Sort((left, right) => left.Status.CompareTo(right.Status));

                for (int i = 0; i < scratch.Statuses.Count; i++)
                {
                    AbilityStatusSaveState status = scratch.Statuses[i];
                    ResolvedStatusEffectDefinition definition;
                    if (!definitions.TryGetStatusEffect(status.Status, out definition))
                        return AbilitySaveCompatibilityError.InvalidContentHandle;
                    // Authored sources must resolve to an ability; formula sources need a valid ID
                    // and a non-zero revision.
                    if (status.SourceInvocation.IsAuthored)
                    {
                        if (!definitions.TryGetAbility(status.SourceAbility, out ResolvedAbilityDefinition sa))
                            return AbilitySaveCompatibilityError.InvalidContentHandle;
                    }
                    else if (!status.SourceInvocation.FormulaId.IsValid || status.SourceInvocation.FormulaRevision == 0U)
                    {
                        return AbilitySaveCompatibilityError.InvalidContentHandle;
                    }
                    // The saved persistence must equal the current definition's and be allowed in
                    // this scope.
                    if (status.Persistence != definition.Persistence
                        || !AbilitySaveCompatibility.Allowed(scope, definition.Persistence))
                        return AbilitySaveCompatibilityError.PersistencePolicyMismatch;
                    // Stacks up to the definition's maximum, remaining ticks up to its duration.
                    if (status.Stacks > definition.MaximumStacks ||
                        status.RemainingTicks > definition.DurationTicks)
                        return AbilitySaveCompatibilityError.RuntimeBoundsViolation;
                }
            }
            return AbilitySaveCompatibilityError.None;
        }

        /// <summary>
        /// Runs before any restore. The first pass maps every formula draft ID to its owning actor
        /// and revision and refuses an ID seen twice anywhere. The second walks each actor's
        /// cooldowns, statuses and formula cooldowns, calling AddTicks with restoreTick and each
        /// remaining value; formula-sourced statuses must match a draft owned by the status's
        /// source actor with the same revision, and formula cooldowns must reference a draft owned
        /// by their own actor.
        /// </summary>
        private static void ValidateFormulaGraphAndTicksFromStream(
            MemoryStream stream, BinaryReader reader,
            ushort schemaVersion, ActorStreamSlice[] slices, ulong restoreTick)
        {
            // 先构造 v2 formula → owner/revision map 以校验 status $formulaId 引用
            Dictionary<AbilityFormulaId, FormulaSaveReference> formulaMap = schemaVersion >= 2
                ? new Dictionary<AbilityFormulaId, FormulaSaveReference>() : null;
            if (schemaVersion >= 2)
            {
                for (int index = 0; index < slices.Length; index++)
                {
                    ActorStreamSlice slice = slices[index];
                    // Field skipping relies on the scan having already validated lengths and
                    // markers.
                    stream.Position = slice.FormulaOffset;
                    int fCount = reader.ReadInt32();
                    for (int fi = 0; fi < fCount; fi++)
                    {
                        AbilityFormulaId id = new AbilityFormulaId(reader.ReadUInt64());
                        uint fRev = reader.ReadUInt32();
                        SkipLengthPrefixedString(stream, reader);
                        if (schemaVersion >= 3 && reader.ReadByte() == 1)
                            SkipLengthPrefixedString(stream, reader);
                        // Skips the 2-byte compiler version and the 32-byte hash, then 11 bytes
                        // per cell.
                        stream.Position += 2 + 32;
                        int cCount = reader.ReadInt32();
                        stream.Position += 11L * cCount;
                        // TryAdd fails for a second draft with the same ID, whether in the same
                        // actor or another.
                        if (!formulaMap.TryAdd(id, new FormulaSaveReference(slice.Actor, fRev)))
                            throw new AbilitySaveException(AbilitySaveError.InvalidFormat,
                                string.Format(CultureInfo.InvariantCulture,
                                    "Formula draft '{0}' appears under more than one ability actor.", id));
                    }
                }
            }
            for (int index = 0; index < slices.Length; index++)
            {
                ActorStreamSlice slice = slices[index];
                stream.Position = slice.BodyOffset;
                int resourceCount = reader.ReadInt32();
                // 8 bytes per resource, 4 per unlock.
                stream.Position += 8L * resourceCount;
                int unlockCount = reader.ReadInt32();
                stream.Position += 4L * unlockCount;
                int cooldownCount = reader.ReadInt32();
                for (int cooldownIndex = 0; cooldownIndex < cooldownCount; cooldownIndex++)
                {
                    reader.ReadUInt32();
                    // The sum is discarded; only the checks inside AddTicks matter here.
                    AbilityPersistenceService.AddTicks(restoreTick, reader.ReadUInt32());
                }
                int statusCount = reader.ReadInt32();
                for (int statusIndex = 0; statusIndex < statusCount; statusIndex++)
                {
                    ContentHandle st; AbilityInvocation invocation; EntityId sa; byte sk; uint rem; AbilityStatePersistence pe;
                    ReadStatusEntry(reader, schemaVersion, out st, out invocation, out sa, out sk, out rem, out pe);
                    AbilityPersistenceService.AddTicks(restoreTick, rem);
                    // v2 formula status 校验: FormulaId 必须匹配已恢复的草稿 Owner/Revision
                    if (!invocation.IsAuthored)
                    {
                        FormulaSaveReference referenced;
                        // For schema 1 the map is null, but ReadStatusEntry makes every schema-1
                        // invocation authored, so this test never runs for them.
                        if (formulaMap == null || !formulaMap.TryGetValue(invocation.FormulaId, out referenced) ||
                            referenced.Owner != sa || referenced.Revision != invocation.FormulaRevision)
                            throw new AbilitySaveException(AbilitySaveError.InvalidFormat,
                                string.Format(CultureInfo.InvariantCulture,
                                    "Formula status source '{0}' does not match a persisted draft owner and revision.",
                                    invocation));
                    }
                }
                if (schemaVersion >= 2)
                {
                    stream.Position = slice.FormulaCooldownOffset;
                    int fcCount = reader.ReadInt32();
                    for (int fci = 0; fci < fcCount; fci++)
                    {
                        AbilityFormulaId id = new AbilityFormulaId(reader.ReadUInt64());
                        AbilityPersistenceService.AddTicks(restoreTick, reader.ReadUInt32());
                        FormulaSaveReference referenced;
                        // A formula cooldown must point at a draft owned by the same actor;
                        // revisions are not compared here.
                        if (!formulaMap.TryGetValue(id, out referenced) || referenced.Owner != slice.Actor)
                            throw new AbilitySaveException(AbilitySaveError.InvalidFormat,
                                string.Format(CultureInfo.InvariantCulture,
                                    "Formula cooldown '{0}' does not reference a persisted draft owned by ability actor '{1}'.",
                                    id, slice.Actor));
                    }
                }
            }
        }

        /// <summary>
        /// The length is not bounded here; callers reach this only after the scan bounded every
        /// string.
        /// </summary>
        private static void SkipLengthPrefixedString(MemoryStream stream, BinaryReader reader)
        {
            int len = reader.ReadInt32();
            stream.Position += len;
        }

        /// <summary>
        /// Decode-time structural joins between actors and checkpoints. Each checkpoint needs Save
        /// scope and a schema floor, grid-based checkpoints must share a chunk edge, owners must be
        /// saved actors, and entity IDs must not collide across actors, attachments, drops and
        /// template receipts. Content checks for the same checkpoints are done separately by
        /// ValidateCheckpointContent.
        /// </summary>
        private static void ValidateCheckpointJoins(AbilitySaveHeader header, ushort schemaVersion,
            ActorStreamSlice[] slices, TimedProjectileCheckpoint projectiles,
            SurfaceAttachmentCheckpoint attachments, DroppedItemCheckpoint drops, VoxelTemplateCheckpoint templates,
            WorkstationCheckpoint workstations = null, StructurePlacementCheckpoint structures = null, WorldParkedDimensionCheckpoint parked = null)
        {
            // Parked dimensions validate their own joins against the actor set and the other
            // checkpoints, before the early return below, which does not consider them.
            if (parked != null)
            {
                if (header.SchemaVersion < 13 || header.Scope != AbilityPersistenceScope.Save)
                    throw new ArgumentException("Parked dimension checkpoints require save scope and schema 13 or later.", "parked");
                HashSet<EntityId> actors = new HashSet<EntityId>(slices.Length);
                for (int i = 0; i < slices.Length; i++) actors.Add(slices[i].Actor);
                parked.ValidateJoins(actors, attachments, drops, templates);
            }

            if (projectiles == null && attachments == null && drops == null && templates == null
                && workstations == null && structures == null)
                return;
            if (structures != null)
            {
                if (header.SchemaVersion < 12 || header.Scope != AbilityPersistenceScope.Save)
                    throw new ArgumentException("Structure placement checkpoints require save scope and schema 12 or later.", "structures");
                if (attachments != null && attachments.ChunkEdge != structures.ChunkEdge)
                    throw new ArgumentException("Structure/attachment grid mismatch.", "structures");
                if (drops != null && drops.ChunkEdge != structures.ChunkEdge)
                    throw new ArgumentException("Structure/drop grid mismatch.", "structures");
                if (templates != null && templates.ChunkEdge != structures.ChunkEdge)
                    throw new ArgumentException("Structure/template grid mismatch.", "structures");
                if (workstations != null && workstations.ChunkEdge != structures.ChunkEdge)
                    throw new ArgumentException("Structure/workstation grid mismatch.", "structures");
            }

            if (workstations != null)
            {
                if (header.SchemaVersion < 11 || header.Scope != AbilityPersistenceScope.Save)
                    throw new ArgumentException("Workstation checkpoints require save scope and schema 11 or later.",
                        "workstations");
                if (attachments != null && attachments.ChunkEdge != workstations.ChunkEdge)
                    throw new ArgumentException("Workstation/attachment grid mismatch.", "workstations");
                if (drops != null && drops.ChunkEdge != workstations.ChunkEdge)
                    throw new ArgumentException("Workstation/drop grid mismatch.", "workstations");
                if (templates != null && templates.ChunkEdge != workstations.ChunkEdge)
                    throw new ArgumentException("Workstation/template grid mismatch.", "workstations");
            }
            // actorIds starts as the actor set and grows with attachment and drop IDs, so later
            // collision checks cover earlier sections.
            HashSet<EntityId> actorIds = new HashSet<EntityId>(slices.Length);
            for (int index = 0; index < slices.Length; index++)
                actorIds.Add(slices[index].Actor);

            if (projectiles != null)
            {
                if (header.SchemaVersion < 5 || header.Scope != AbilityPersistenceScope.Save)
                    throw new ArgumentException("Projectile checkpoints require save scope and schema 5 or later.",
                        "projectiles");
                for (int index = 0; index < projectiles.Uses.Count; index++)
                    if (!actorIds.Contains(projectiles.Uses[index].Owner))
                        throw new ArgumentException("Projectile owner is absent from the saved actor set.",
                            "projectiles");
            }
            if (attachments != null)
            {
                if (header.SchemaVersion < 6 || header.Scope != AbilityPersistenceScope.Save)
                    throw new ArgumentException("Attachment checkpoints require save scope and schema 6.",
                        "attachments");
                foreach (EntityId owner in attachments.Sequences.Keys)
                    if (!actorIds.Contains(owner))
                        throw new ArgumentException("Attachment owner is absent from saved actors.",
                            "attachments");
                for (int index = 0; index < attachments.Objects.Count; index++)
                    if (actorIds.Contains(attachments.Objects[index].Id))
                        throw new ArgumentException("Attachment ID collides with a saved actor.",
                            "attachments");
            }
            if (drops != null)
            {
                if (header.SchemaVersion < 7 || header.Scope != AbilityPersistenceScope.Save)
                    throw new ArgumentException("Drop checkpoints require save scope and schema 7 or later.",
                        "drops");
                if (attachments != null)
                {
                    if (attachments.ChunkEdge != drops.ChunkEdge)
                        throw new ArgumentException("Drop/attachment grid mismatch.", "drops");
                    for (int index = 0; index < attachments.Objects.Count; index++)
                        actorIds.Add(attachments.Objects[index].Id);
                }
                // Add returning false refuses a drop ID already used by an actor, an attachment or
                // an earlier drop.
                for (int index = 0; index < drops.Items.Count; index++)
                    if (!actorIds.Add(drops.Items[index].Entity))
                        throw new ArgumentException("Drop ID collides with a saved actor or attachment.",
                            "drops");
            }
            if (templates != null)
            {
                if (header.SchemaVersion < 9 || header.Scope != AbilityPersistenceScope.Save)
                    throw new ArgumentException("Template checkpoints require save scope and schema 9.",
                        "templates");
                for (int index = 0; index < slices.Length; index++)
                    actorIds.Add(slices[index].Actor);
                // Template owners must be actors only, so a separate set is built: by now actorIds
                // may also hold attachment and drop IDs.
                HashSet<EntityId> templateOwners = new HashSet<EntityId>(slices.Length);
                for (int index = 0; index < slices.Length; index++)
                    templateOwners.Add(slices[index].Actor);
                foreach (EntityId owner in templates.Sequences.Keys)
                    if (!templateOwners.Contains(owner))
                        throw new ArgumentException("Template owner is absent from saved actors.", "templates");
                if (attachments != null)
                {
                    if (attachments.ChunkEdge != templates.ChunkEdge)
                        throw new ArgumentException("Template/attachment grid mismatch.");
                    for (int index = 0; index < attachments.Objects.Count; index++)
                        actorIds.Add(attachments.Objects[index].Id);
                }
                if (drops != null && drops.ChunkEdge != templates.ChunkEdge)
                    throw new ArgumentException("Template/drop grid mismatch.");
                // Receipt IDs must be unique against every ID gathered so far.
                for (int index = 0; index < templates.Receipts.Count; index++)
                    if (!actorIds.Add(templates.Receipts[index].Id))
                        throw new ArgumentException("Template ID collides with a saved actor, attachment or drop.");
            }
        }

        /// <summary>
        /// Mirrors WriteEmbeddedCheckpoints: each section the schema defines has a 0/1 presence
        /// byte and, when 1, a capped int32 length and that many payload bytes handed to the
        /// section's codec as a range of the original array. Sections absent from the schema or
        /// marked 0 come back null. Byte caps: projectile and attachment 2097152, drop and
        /// workstation 8388608, template and structure 4194304, parked 16777216, household 8392704,
        /// appearance 1768.
        /// </summary>
        private static void ReadEmbeddedCheckpoints(byte[] bytes, int offset, MemoryStream stream,
            BinaryReader reader, ushort schemaVersion, SHA256Managed reusableHasher,
            out TimedProjectileCheckpoint projectiles, out SurfaceAttachmentCheckpoint attachments,
            out DroppedItemCheckpoint drops, out VoxelTemplateCheckpoint templates,
            out WorkstationCheckpoint workstations,
            out StructurePlacementCheckpoint structures,
            out WorldParkedDimensionCheckpoint parked, out HouseholdCheckpoint household, out CharacterAppearanceCheckpoint appearance)
        {
            parked = null;
            household = null;
            appearance = null;
            workstations = null;
            structures = null;
            projectiles = null;
            if (schemaVersion >= 5)
            {
                byte presence = reader.ReadByte();
                if (presence > 1) throw Format("Projectile presence marker must be 0 or 1.");
                if (presence == 1)
                {
                    int payloadLength = ReadCount(reader, 2097152,
                        "projectile payload bytes");
                    // ReadSectionRange confirms the payload fits and skips it; adding offset turns
                    // the body-relative position back into an index into bytes, since the body
                    // stream starts at offset.
                    int payloadOffset = ReadSectionRange(stream, payloadLength, "Projectile");
                    projectiles = TimedProjectileCheckpointCodec.DecodeRange(
                        bytes, offset + payloadOffset, payloadLength);
                }
            }
            attachments = null;
            if (schemaVersion >= 6)
            {
                byte presence = reader.ReadByte();
                if (presence > 1) throw Format("Attachment presence marker must be 0 or 1.");
                if (presence == 1)
                {
                    int payloadLength = ReadCount(reader,
                        2097152, "attachment payload bytes");
                    int payloadOffset = ReadSectionRange(stream, payloadLength, "Attachment");
                    attachments = SurfaceAttachmentCheckpointCodec.DecodeRange(
                        bytes, offset + payloadOffset, payloadLength);
                }
            }
            drops = null;
            if (schemaVersion >= 7)
            {
                byte presence = reader.ReadByte();
                if (presence > 1) throw Format("Drop presence marker must be 0 or 1.");
                if (presence == 1)
                {
                    int payloadLength = ReadCount(reader,
                        8388608, "drop payload bytes");
                    int payloadOffset = ReadSectionRange(stream, payloadLength, "Drop");
                    drops = DroppedItemCheckpointCodec.DecodeRange(bytes, offset + payloadOffset,
                        payloadLength, reusableHasher);
                }
            }
            templates = null;
            if (schemaVersion >= 9)
            {
                byte presence = reader.ReadByte();
                if (presence > 1) throw Format("Template presence marker must be 0 or 1.");
                if (presence == 1)
                {
                    int payloadLength = ReadCount(reader,
                        4194304, "template payload bytes");
                    int payloadOffset = ReadSectionRange(stream, payloadLength, "Template");
                    templates = VoxelTemplateCheckpointCodec.DecodeRange(bytes, offset + payloadOffset, payloadLength);
                }
            }
            if (schemaVersion >= 11)
            {
                byte presence = reader.ReadByte();
                if (presence > 1) throw Format("Workstation presence marker must be 0 or 1.");
                if (presence == 1)
                {
                    int payloadLength = ReadCount(reader,
                        8388608, "workstation payload bytes");
                    int payloadOffset = ReadSectionRange(stream, payloadLength, "Workstation");
                    workstations = WorkstationCheckpointCodec.DecodeRange(
                        bytes, offset + payloadOffset, payloadLength, reusableHasher);
                }
            }
            if (schemaVersion >= 12)
            {
                byte presence = reader.ReadByte();
                if (presence > 1) throw Format("Structure placement presence marker must be 0 or 1.");
                if (presence == 1)
                {
                    int payloadLength = ReadCount(reader,
                        4194304,
                        "structure placement payload bytes");
                    int payloadOffset = ReadSectionRange(stream, payloadLength, "Structure placement");
                    structures = StructurePlacementCheckpointCodec.DecodeRange(
                        bytes, offset + payloadOffset, payloadLength, reusableHasher);
                }
            }
            if (schemaVersion >= 13)
            {
                byte presence = reader.ReadByte();
                if (presence > 1) throw Format("Parked dimension presence marker must be 0 or 1.");
                if (presence == 1)
                {
                    int payloadLength = ReadCount(reader,
                        16777216,
                        "parked dimension payload bytes");
                    int payloadOffset = ReadSectionRange(stream, payloadLength, "Parked dimension");
                    parked = WorldParkedDimensionCheckpointCodec.DecodeRange(
                        bytes, offset + payloadOffset, payloadLength);
                }
            }
            if (schemaVersion >= 14)
            {
                byte presence = reader.ReadByte();
                if (presence > 1) throw Format("Household presence marker must be 0 or 1.");
                if (presence == 1)
                {
                    int payloadLength = ReadCount(reader,
                        8392704,
                        "household payload bytes");
                    int payloadOffset = ReadSectionRange(stream, payloadLength, "Household");
                    household = HouseholdCheckpointCodec.DecodeRange(
                        bytes, offset + payloadOffset, payloadLength);
                }
            }
            if (schemaVersion >= 15)
            {
                byte presence = reader.ReadByte();
                if (presence > 1) throw Format("Appearance presence marker must be 0 or 1.");
                if (presence == 1)
                {
                    int payloadLength = ReadCount(reader,
                        1768,
                        "appearance payload bytes");
                    int payloadOffset = ReadSectionRange(stream, payloadLength, "Appearance");
                    appearance = CharacterAppearanceCheckpointCodec.DecodeRange(
                        bytes, offset + payloadOffset, payloadLength);
                }
            }
        }

        /// <summary>
        /// Household checkpoints need Save scope, schema 14 or later, and the same chunk edge as
        /// any attachment, drop or workstation checkpoint present.
        /// </summary>
        private static void ValidateHousehold(AbilitySaveHeader header, HouseholdCheckpoint household,
            SurfaceAttachmentCheckpoint attachments, DroppedItemCheckpoint drops, WorkstationCheckpoint workstations)
        {
            if (household == null) return;
            if (header.SchemaVersion < 14 || header.Scope != AbilityPersistenceScope.Save)
                throw new ArgumentException("Household checkpoints require save scope and schema 14 or later.", "household");
            if (attachments != null && attachments.ChunkEdge != household.ChunkEdge)
                throw new ArgumentException("Household/attachment grid mismatch.", "household");
            if (drops != null && drops.ChunkEdge != household.ChunkEdge)
                throw new ArgumentException("Household/drop grid mismatch.", "household");
            if (workstations != null && workstations.ChunkEdge != household.ChunkEdge)
                throw new ArgumentException("Household/workstation grid mismatch.", "household");
        }
        /// <summary>
        /// Reads magic, schema, scope, pack ID, pack version and three hashes, then the actor count
        /// capped at MaximumActorCount; schemas outside 1..15 raise UnsupportedSchema. The returned
        /// header carries 15 in its schema field, and the version actually read is reported through
        /// schemaVersion, which callers use to pick the layout.
        /// </summary>
        private static AbilitySaveHeader ReadHeader(BinaryReader reader, byte[] hashScratch, out ushort schemaVersion, out int actorCount)
        {
            if (reader.ReadUInt32() != Magic)
                throw Format("Ability save magic is invalid.");
            schemaVersion = reader.ReadUInt16();
            if (schemaVersion < 1 || schemaVersion > 15)
                throw new AbilitySaveException(AbilitySaveError.UnsupportedSchema,
                    string.Format(CultureInfo.InvariantCulture, "Ability schema v{0} is not supported.", schemaVersion));

            var header = new AbilitySaveHeader(15,
                (AbilityPersistenceScope)reader.ReadByte(), ContentKey.Parse(ReadString(reader, "game-pack ID")),
                SemanticVersion.Parse(ReadString(reader, "game-pack version")), ReadHash(reader, hashScratch),
                ReadHash(reader, hashScratch), ReadHash(reader, hashScratch));
            actorCount = ReadCount(reader, MaximumActorCount, "actor");
            return header;
        }

        /// <summary>
        /// Returns the payload's start and leaves the stream just past it; at position 500 with
        /// length 40 the stream moves to 540 and 500 is returned. A length reaching past the
        /// stream's end throws InvalidFormat.
        /// </summary>
        private static int ReadSectionRange(MemoryStream stream, int length, string sectionLabel)
        {
            long payloadOffset = stream.Position;
            if (stream.Length - payloadOffset < length)
                throw Format(sectionLabel + " payload is truncated.");
            stream.Position = payloadOffset + length;
            return checked((int)payloadOffset);
        }

        /// <summary>
        /// Reads one status entry as the encoders write it: status handle, the source invocation
        /// (authored flag, authored handle, formula id, formula revision), source actor, stacks,
        /// remaining ticks and persistence. Schema 1 predates formulas, so its entries carry only
        /// the authored source handle. Zero handles read as invalid, for the callers to reject.
        /// </summary>
        private static void ReadStatusEntry(BinaryReader reader, ushort schemaVersion, out ContentHandle status,
            out AbilityInvocation invocation, out EntityId sourceActor, out byte stacks, out uint remainingTicks,
            out AbilityStatePersistence persistence)
        {
            status = ReadHandle(reader);
            if (schemaVersion >= 2)
                invocation = ReadInvocation(reader);
            else
                invocation = AbilityInvocation.Authored(ReadHandle(reader));
            ulong actor = reader.ReadUInt64();
            // A zero source actor reads as EntityId.Invalid, which the scan refuses.
            sourceActor = actor == 0UL ? EntityId.Invalid : new EntityId(actor);
            stacks = reader.ReadByte();
            remainingTicks = reader.ReadUInt32();
            persistence = (AbilityStatePersistence)reader.ReadByte();
        }

        /// <summary>
        /// Reads one loadout entry: slot, the invocation and the disabled reason.
        /// </summary>
        private static void ReadLoadoutEntry(BinaryReader reader, out byte slot, out AbilityInvocation invocation,
            out LoadoutSlotDisabledReason reason)
        {
            slot = reader.ReadByte();
            invocation = ReadInvocation(reader);
            reason = (LoadoutSlotDisabledReason)reader.ReadByte();
        }

        /// <summary>
        /// Always consumes all four fields (flag, handle, formula ID, revision) so the stream stays
        /// aligned, then keeps only the fields of the chosen kind.
        /// </summary>
        private static AbilityInvocation ReadInvocation(BinaryReader reader)
        {
            bool authored = reader.ReadBoolean();
            ContentHandle ability = ReadHandle(reader);
            var formula = new AbilityFormulaId(reader.ReadUInt64());
            uint revision = reader.ReadUInt32();
            return authored ? AbilityInvocation.Authored(ability) : AbilityInvocation.Formula(formula, revision);
        }

        private static ContentHandle ReadHandle(BinaryReader reader)
        {
            uint value = reader.ReadUInt32();
            return value == 0U ? ContentHandle.Invalid : new ContentHandle(value);
        }

        /// <summary>
        /// Both factories return the exception rather than throw it, so call sites write throw
        /// Format(...) and the compiler sees the throw.
        /// </summary>
        private static AbilitySaveException Format(string message)
        {
            return new AbilitySaveException(AbilitySaveError.InvalidFormat, message);
        }

        private static AbilitySaveException Limit(string message)
        {
            return new AbilitySaveException(AbilitySaveError.LimitExceeded, message);
        }

        /// <summary>
        /// Reads a signed count and refuses negatives and values above maximum with LimitExceeded;
        /// with maximum 6, a count of 7 fails before any entry is read, which keeps allocations
        /// bounded.
        /// </summary>
        private static int ReadCount(BinaryReader reader, int maximum, string label)
        {
            int count = reader.ReadInt32();
            if (count < 0 || count > maximum)
                throw Limit(string.Format(CultureInfo.InvariantCulture,
                    "Ability {0} count {1} exceeds the decode limit.", label, count));
            return count;
        }

        /// <summary>
        /// Encode-side check; only counts above MaximumEntryCount fail, since in-memory counts are
        /// never negative.
        /// </summary>
        private static void EnsureLimit(int count, string label)
        {
            if (count > MaximumEntryCount)
                throw Limit("Ability " + label + " count exceeds the encode limit.");
        }

        /// <summary>
        /// A short read becomes InvalidFormat.
        /// </summary>
        private static Hash256 ReadHash(BinaryReader reader, byte[] scratch32)
        {
            Hash256 value;
            if (!SaveGenerationCodec.TryReadHash(reader, scratch32, out value))
                throw Format("An ability hash field is truncated.");
            return value;
        }

        /// <summary>
        /// Writes a 4-byte byte count and the UTF-8 bytes, not BinaryWriter's own string format,
        /// and ReadString reads the same layout. Empty strings and strings over 256 bytes throw
        /// LimitExceeded; 48 three-byte characters make 144 bytes and fit.
        /// </summary>
        private static void WriteString(BinaryWriter writer, string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            if (bytes.Length == 0 || bytes.Length > MaximumIdentityStringBytes)
                throw Limit(string.Format(CultureInfo.InvariantCulture,
                    "Ability identity length {0} is invalid.", bytes.Length));
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        /// <summary>
        /// Lengths 1..256 are accepted; fewer bytes than announced is InvalidFormat.
        /// </summary>
        private static string ReadString(BinaryReader reader, string field)
        {
            int length = reader.ReadInt32();
            if (length <= 0 || length > MaximumIdentityStringBytes)
                throw Limit(string.Format(CultureInfo.InvariantCulture,
                    "Ability {0} length {1} is invalid.", field, length));
            byte[] bytes = reader.ReadBytes(length);
            if (bytes.Length != length) throw Format("Ability " + field + " is truncated.");
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
