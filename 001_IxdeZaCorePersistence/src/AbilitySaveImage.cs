/*
 * Holds one ability save as a header, a sorted set of actor states and optional world checkpoints,
 * and enforces at construction the structural rules that need no content definitions. Each
 * checkpoint is admitted only with Save scope and at least the schema version that introduced it.
 * Entity ids must be unique across actors, attachments, drops and template receipts. Grid-based
 * checkpoints must share the chunk edge of each other checkpoint they are compared with. The With
 * methods rebuild through the same constructor, so a replaced checkpoint is validated again
 * against the rest.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Core.Persistence;

public sealed class AbilitySaveImage
{
    /// <summary>
    /// Once construction finishes, this holds no duplicates and is sorted by actor id. It is
    /// exposed read-only through Actors.
    /// </summary>
    private readonly AbilityActorSaveState[] _actors;
    public AbilitySaveImage(AbilitySaveHeader header, IEnumerable<AbilityActorSaveState> actors,
        TimedProjectileCheckpoint? projectiles = null, SurfaceAttachmentCheckpoint? attachments = null,
        DroppedItemCheckpoint? drops = null, VoxelTemplateCheckpoint? templates = null,
        WorkstationCheckpoint? workstations = null, StructurePlacementCheckpoint? structures = null,
        WorldParkedDimensionCheckpoint? parked = null, HouseholdCheckpoint? household = null,
        CharacterAppearanceCheckpoint? appearance = null)
    {
        Header = header; _actors = AbilityActorSaveState.CopyToArray(actors);
        // Null entries throw before sorting, because the sort comparison reads each entry's Actor.
        for (int i = 0; i < _actors.Length; i++) if (_actors[i] is null) throw new ArgumentException("Ability saves cannot contain null actor states.", nameof(actors));
        // Sorting gives the image the same actor order whatever order the caller supplied.
        if (_actors.Length > 1) Array.Sort(_actors, (a, b) => a.Actor.CompareTo(b.Actor));
        // A shared id space that starts with actor ids and grows with attachment, drop and receipt
        // ids, so each later checkpoint can detect collisions with anything admitted before it.
        var allocated = new HashSet<EntityId>();
        for (int i = 0; i < _actors.Length; i++)
        {
            var actor = _actors[i];
            // Agent poses need schema 8 and owner poses need schema 10, and both need Save scope.
            if (actor.AgentPosition is not null && (header.SchemaVersion < 8 || header.Scope != AbilityPersistenceScope.Save)) throw new ArgumentException("Agent poses require save scope and schema 8 or later.", nameof(actors));
            if (actor.OwnerPosition is not null && (header.SchemaVersion < 10 || header.Scope != AbilityPersistenceScope.Save)) throw new ArgumentException("Owner poses require save scope and schema 10 or later.", nameof(actors));
            // Add returns false for a repeated id, so two states for the same actor throw.
            if (!allocated.Add(actor.Actor)) throw new ArgumentException($"Ability actor '{actor.Actor}' appears more than once.", nameof(actors));
        }
        if (projectiles is not null)
        {
            if (header.SchemaVersion < 5 || header.Scope != AbilityPersistenceScope.Save) throw new ArgumentException("Projectile checkpoints require save scope and schema 5 or later.", nameof(projectiles));
            // Every projectile use must belong to a saved actor.
            foreach (var use in projectiles.Uses) if (!allocated.Contains(use.Owner)) throw new ArgumentException("Projectile owner is absent from the saved actor set.", nameof(projectiles));
        }
        Projectiles = projectiles;
        if (attachments is not null)
        {
            if (header.SchemaVersion < 6 || header.Scope != AbilityPersistenceScope.Save) throw new ArgumentException("Attachment checkpoints require save scope and schema 6.", nameof(attachments));
            foreach (var owner in attachments.Sequences.Keys) if (!allocated.Contains(owner)) throw new ArgumentException("Attachment owner is absent from saved actors.", nameof(attachments));
            // Attachment ids are only tested against actors here, not added. The drop and template
            // blocks add them when they need the comparison.
            foreach (var obj in attachments.Objects) if (allocated.Contains(obj.Id)) throw new ArgumentException("Attachment ID collides with a saved actor.", nameof(attachments));
        }
        Attachments = attachments;
        if (drops is not null)
        {
            if (header.SchemaVersion < 7 || header.Scope != AbilityPersistenceScope.Save) throw new ArgumentException("Drop checkpoints require save scope and schema 7 or later.", nameof(drops));
            if (attachments is not null)
            {
                if (attachments.ChunkEdge != drops.ChunkEdge) throw new ArgumentException("Drop/attachment grid mismatch.", nameof(drops));
                // Attachment ids join the set now so that a drop reusing one is rejected below.
                // With actor 1 and attachment 5, a drop with id 5 throws.
                foreach (var obj in attachments.Objects) allocated.Add(obj.Id);
            }
            // Drop ids are added as they are checked, so two drops sharing an id also throw.
            foreach (var item in drops.Items) if (!allocated.Add(item.Entity)) throw new ArgumentException("Drop ID collides with a saved actor or attachment.", nameof(drops));
        }
        Drops = drops;
        if (templates is not null)
        {
            if (header.SchemaVersion < 9 || header.Scope != AbilityPersistenceScope.Save) throw new ArgumentException("Template checkpoints require save scope and schema 9.", nameof(templates));
            // A separate actor-only set is needed because allocated may already hold attachment
            // and drop ids, which cannot own template sequences.
            var actorIds = new HashSet<EntityId>(_actors.Length);
            for (int i = 0; i < _actors.Length; i++)
                actorIds.Add(_actors[i].Actor);
            foreach (var owner in templates.Sequences.Keys) if (!actorIds.Contains(owner)) throw new ArgumentException("Template owner is absent from saved actors.", nameof(templates));
            if (attachments is not null)
            {
                if (attachments.ChunkEdge != templates.ChunkEdge) throw new ArgumentException("Template/attachment grid mismatch.");
                // If drops already added these ids, HashSet.Add returns false and the result is
                // ignored, so repeating the additions is harmless.
                foreach (var obj in attachments.Objects) allocated.Add(obj.Id);
            }
            if (drops is not null && drops.ChunkEdge != templates.ChunkEdge) throw new ArgumentException("Template/drop grid mismatch.");
            // Receipt ids must be new across actors, attachments, drops and earlier receipts.
            foreach (var receipt in templates.Receipts) if (!allocated.Add(receipt.Id)) throw new ArgumentException("Template ID collides with a saved actor, attachment or drop.");
        }
        Templates = templates;
        if (workstations is not null)
        {
            if (header.SchemaVersion < 11 || header.Scope != AbilityPersistenceScope.Save)
                throw new ArgumentException("Workstation checkpoints require save scope and schema 11 or later.", nameof(workstations));
            // Workstations are compared for chunk edge with each earlier grid checkpoint that is
            // present, but they add nothing to the id space.
            if (attachments is not null && attachments.ChunkEdge != workstations.ChunkEdge) throw new ArgumentException("Workstation/attachment grid mismatch.", nameof(workstations));
            if (drops is not null && drops.ChunkEdge != workstations.ChunkEdge) throw new ArgumentException("Workstation/drop grid mismatch.", nameof(workstations));
            if (templates is not null && templates.ChunkEdge != workstations.ChunkEdge) throw new ArgumentException("Workstation/template grid mismatch.", nameof(workstations));
        }
        Workstations = workstations;
        if (structures is not null)
        {
            if (header.SchemaVersion < 12 || header.Scope != AbilityPersistenceScope.Save)
                throw new ArgumentException("Structure placement checkpoints require save scope and schema 12 or later.", nameof(structures));
            if (attachments is not null && attachments.ChunkEdge != structures.ChunkEdge) throw new ArgumentException("Structure/attachment grid mismatch.", nameof(structures));
            if (drops is not null && drops.ChunkEdge != structures.ChunkEdge) throw new ArgumentException("Structure/drop grid mismatch.", nameof(structures));
            if (templates is not null && templates.ChunkEdge != structures.ChunkEdge) throw new ArgumentException("Structure/template grid mismatch.", nameof(structures));
            // Structures must match the chunk edge of every earlier grid checkpoint present,
            // workstations included.
            if (workstations is not null && workstations.ChunkEdge != structures.ChunkEdge) throw new ArgumentException("Structure/workstation grid mismatch.", nameof(structures));
        }
        Structures = structures;
        if (parked is not null)
        {
            if (header.SchemaVersion < 13 || header.Scope != AbilityPersistenceScope.Save)
                throw new ArgumentException("Parked dimension checkpoints require save scope and schema 13 or later.", nameof(parked));
            var actorIds = new HashSet<EntityId>(_actors.Length);
            for (int i = 0; i < _actors.Length; i++) actorIds.Add(_actors[i].Actor);
            // Parked dimensions check their own joins, given the actor-only id set and the
            // top-level attachment, drop and template checkpoints.
            parked.ValidateJoins(actorIds, attachments, drops, templates);
        }
        Parked = parked;
        if (household is not null)
        {
            if (header.SchemaVersion < 14 || header.Scope != AbilityPersistenceScope.Save)
                throw new ArgumentException("Household checkpoints require save scope and schema 14 or later.", nameof(household));
            if (attachments is not null && attachments.ChunkEdge != household.ChunkEdge) throw new ArgumentException("Household/attachment grid mismatch.", nameof(household));
            if (drops is not null && drops.ChunkEdge != household.ChunkEdge) throw new ArgumentException("Household/drop grid mismatch.", nameof(household));
            if (workstations is not null && workstations.ChunkEdge != household.ChunkEdge) throw new ArgumentException("Household/workstation grid mismatch.", nameof(household));
        }
        Household = household;
        if (appearance is not null)
        {
            // Appearance needs only Save scope and schema 15. It is not cross-checked against
            // other checkpoints.
            if (header.SchemaVersion < 15 || header.Scope != AbilityPersistenceScope.Save)
                throw new ArgumentException("Appearance checkpoints require save scope and schema 15 or later.", nameof(appearance));
        }
        Appearance = appearance;
    }
    public AbilitySaveHeader Header { get; }
    /// <summary>
    /// Returns the internal array typed as a read-only list.
    /// </summary>
    public IReadOnlyList<AbilityActorSaveState> Actors => _actors;
    public TimedProjectileCheckpoint? Projectiles { get; }
    public SurfaceAttachmentCheckpoint? Attachments { get; }
    public DroppedItemCheckpoint? Drops { get; }
    public VoxelTemplateCheckpoint? Templates { get; }
    public WorkstationCheckpoint? Workstations { get; }
    /// <summary>
    /// Builds a new image with the workstations replaced. The constructor reruns every check, so a
    /// checkpoint that conflicts with the others throws ArgumentException.
    /// </summary>
    public AbilitySaveImage WithWorkstations(WorkstationCheckpoint? workstations) =>
        new(Header, _actors, Projectiles, Attachments, Drops, Templates, workstations,
            Structures, Parked, Household, Appearance);
    public StructurePlacementCheckpoint? Structures { get; }
    /// <summary>
    /// Same rebuild as WithWorkstations, with structures replaced and every check rerun.
    /// </summary>
    public AbilitySaveImage WithStructures(StructurePlacementCheckpoint? structures) =>
        new(Header, _actors, Projectiles, Attachments, Drops, Templates, Workstations, structures,
            Parked, Household, Appearance);
    public WorldParkedDimensionCheckpoint? Parked { get; }
    /// <summary>
    /// Parked joins are checked again against the current actors, attachments, drops and templates.
    /// </summary>
    public AbilitySaveImage WithParked(WorldParkedDimensionCheckpoint? parked) =>
        new(Header, _actors, Projectiles, Attachments, Drops, Templates, Workstations, Structures,
            parked, Household, Appearance);
    public HouseholdCheckpoint? Household { get; }
    /// <summary>
    /// The replacement household is checked again for chunk edge against attachments, drops and
    /// workstations.
    /// </summary>
    public AbilitySaveImage WithHousehold(HouseholdCheckpoint? household) =>
        new(Header, _actors, Projectiles, Attachments, Drops, Templates, Workstations, Structures,
            Parked, household, Appearance);
    public CharacterAppearanceCheckpoint? Appearance { get; }
    /// <summary>
    /// Appearance is checked again only for schema and scope.
    /// </summary>
    public AbilitySaveImage WithAppearance(CharacterAppearanceCheckpoint? appearance) =>
        new(Header, _actors, Projectiles, Attachments, Drops, Templates, Workstations, Structures,
            Parked, Household, appearance);
}
