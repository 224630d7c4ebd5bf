/*
 * Builds an immutable journal row from a chunk's resolved state and its originally accepted state.
 * Session identity and historical publication fields come from imported lineage when there is one,
 * and otherwise from the current session and the original state. The row also refuses to let an
 * already resolved outcome change. A second struct copies a light source's fields and packs a
 * liveness code for each Unity object it references into one integer.
 */
using System;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.World;
using IxdeZa.Core.Kernel;
using IxdeZa.Integrations.VoxelPlay4;
namespace IxdeZa.Bootstrap
{
    internal readonly struct NativeRecoveredJournalRow
    {
        public NativeChunkImage Image { get; }
        public Hash256 SourceSessionDigest { get; }
        public ulong SourceEpoch { get; }
        public ulong TransactionId { get; }
        public uint Revision { get; }
        public bool Dirty { get; }
        public uint BeforeRevision { get; }
        public bool BeforeDirty { get; }
        public bool HasBeforeState { get; }
        public NativeAcceptedPublicationState HistoricalPublication { get; }
        public bool HistoricalRevisionFinalized { get; }
        public NativeBeforeImageLineage HistoricalBeforeImageLineage { get; }
        public ulong HistoricalBeforeImageTransactionId { get; }
        public VoxelMutationRecoveryEvidence HistoricalEvidence { get; }
        public bool HasResolvedOutcome { get; }
        public VoxelDurablePublicationOutcome ResolvedOutcome { get; }

        internal NativeRecoveredJournalRow(
            NativeResolvedChunkState selected,
            NativeAcceptedChunkState original,
            bool resolved,
            VoxelDurablePublicationOutcome outcome,
            NativeSessionIdentity sourceIdentity)
        {
            // Current image, transaction, revision and dirty flag come from the selected state,
            // while the before-state fields come from the original accepted state.
            Image = selected.Image;
            TransactionId = selected.TransactionId;
            Revision = selected.Revision;
            Dirty = selected.Dirty;
            BeforeRevision = original.BeforeRevision;
            BeforeDirty = original.BeforeDirty;
            HasBeforeState = original.HasBeforeState;
            // Lineage fields are write-once across an explicit recovery chain.
            // A logical operation resolved into NotPublished in one Hybrid restart
            // can still contain a newly alive before-image during a later restart.
            // Re-recovering into its final Published/NotPublished outcome must
            // therefore preserve the immutable source-session alias and the
            // imported durable/historical seams, while accepting the genuinely new
            // before-image bytes and durable evidence as additional proof.
            NativeImportedJournalLineage imported = original.ImportedLineage;
            // With no imported lineage, digest and epoch come from the current session identity.
            // Once lineage has been imported, its first source alias is carried through every
            // later recovery.
            SourceSessionDigest = imported?.SourceSessionDigest ?? sourceIdentity.SessionDigest;
            SourceEpoch = imported?.SourceEpoch ?? sourceIdentity.Epoch;
            HistoricalPublication = imported?.HistoricalPublication ?? original.Publication;
            HistoricalRevisionFinalized = imported?.HistoricalRevisionFinalized
                ?? original.RevisionFinalized;
            HistoricalBeforeImageLineage = imported?.HistoricalBeforeImageLineage
                ?? original.BeforeImageLineage;
            HistoricalBeforeImageTransactionId = imported?.HistoricalBeforeImageTransactionId
                ?? original.BeforeImageTransactionId;
            // Evidence is read from the original state even when lineage was imported, so evidence
            // gathered in this session is what the row keeps.
            HistoricalEvidence = original.DurableEvidence;
            // This throws only when both this call and the imported lineage carry a resolution and
            // the two outcomes differ. Resolving again to the same outcome passes.
            if (resolved && imported?.HasResolvedOutcome == true
                && imported.ResolvedOutcome != outcome)
            {
                throw new InvalidOperationException(
                    "An already resolved logical operation cannot change outcome.");
            }
            // A resolution is never lost: an unresolved call keeps the imported outcome. With
            // neither a resolution nor imported lineage, the outcome stays at its default value.
            HasResolvedOutcome = resolved || (imported?.HasResolvedOutcome ?? false);
            ResolvedOutcome = resolved
                ? outcome
                : imported?.ResolvedOutcome
                    ?? default(VoxelDurablePublicationOutcome);
        }
    }
}
namespace IxdeZa.Bootstrap
{
internal struct NativeLightSourceValue
{
    internal GameObject GameObject;
    internal int Index;
    internal VoxelHitInfo Hit;
    internal ItemDefinition Item;
    internal byte Intensity;
    internal Color Color;
    internal int State;
    /// <summary>
    /// Returns 0 for a null reference, 2 for an object Unity's overloaded equality reports as null
    /// (such as a destroyed one), and 1 otherwise.
    /// </summary>
    private static int ObjectState(UnityEngine.Object value) { return ReferenceEquals(value, null) ? 0 : value == null ? 2 : 1; }
    /// <summary>
    /// Each code takes two bits: GameObject in bits 0-1, Item in 2-3, then the hit's chunk,
    /// collider, placeholder, item and debris. An alive GameObject with a destroyed Item and all
    /// else null gives 1 | 2&lt;&lt;2 = 9.
    /// </summary>
    internal static NativeLightSourceValue Read(LightSource s)
    { NativeLightSourceValue r=new NativeLightSourceValue{GameObject=s.gameObject,Index=s.voxelIndex,Hit=s.hitInfo,Item=s.itemDefinition,Intensity=s.lightIntensity,Color=s.lightColor}; r.State=ObjectState(r.GameObject)|ObjectState(r.Item)<<2|ObjectState(r.Hit.chunk)<<4|ObjectState(r.Hit.collider)<<6|ObjectState(r.Hit.placeholder)<<8|ObjectState(r.Hit.item)<<10|ObjectState(r.Hit.debris)<<12; return r; }
}
}
